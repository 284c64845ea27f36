// Stand-in for K3 Cloud's BOS core types (Kingdee.BOS): the session context, KSQL parameters,
// batch updates and localized values, as the report plug-ins use them.
using System;
using System.Collections.Generic;
using System.Data;

namespace Kingdee.BOS
{
    public enum DatabaseType
    {
        MS_SQL_Server,
        Oracle
    }

    public enum KDDbType
    {
        AnsiString,
        String,
        Int32,
        Int64,
        Decimal,
        DateTime,
        Int64Item,
        udt_intList,
        udt_inttable,
        Udt_inttable,
        udt_varchartable
    }

    public enum SqlStorageType
    {
        SqlDecimal,
        Sqlchar
    }

    public class UserLocale
    {
        public int LCID { get; set; }
    }

    /// <summary>
    /// 会话上下文：语言 2052，SQL Server 方言（由数据库替身翻译），以及替身自用的连接串
    /// </summary>
    public class Context
    {
        public Context(string connectionString)
        {
            this.ConnectionString = connectionString;
        }

        /// <summary>
        /// Fixed at 2052 in this stub, whereas the real context takes the locale from the logged-in
        /// session.
        /// </summary>
        public UserLocale UserLocale { get; } = new UserLocale { LCID = 2052 };

        /// <summary>
        /// Always SQL Server here, even though the stub's data sits in PostgreSQL.
        /// </summary>
        public DatabaseType DatabaseType { get; } = DatabaseType.MS_SQL_Server;

        public string ConnectionString { get; }
    }

    public class LocaleValue
    {
        private readonly Dictionary<int, string> values = new Dictionary<int, string>();

        public LocaleValue(string value, int lcid = 2052)
        {
            this.values[lcid] = value;
        }

        public string this[int lcid]
        {
            get { string value; return this.values.TryGetValue(lcid, out value) ? value : null; }
        }

        public override string ToString()
        {
            return this[2052];
        }
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value)
        {
            this.Name = name;
            this.KDDbType = type;
            this.Value = value;
        }

        public SqlParam(string name, DbType type, object value)
            : this(name, type == DbType.DateTime ? KDDbType.DateTime : KDDbType.String, value)
        {
        }

        public string Name { get; }

        public KDDbType KDDbType { get; }

        public object Value { get; }
    }

    /// <summary>
    /// 批量更新参数：按数据表的每一行，以 Where 列定位，更新 Set 列
    /// </summary>
    public class BatchSqlParam
    {
        public BatchSqlParam(string tableName, DataTable data, string whereSql = "")
        {
            this.TableName = tableName;
            this.Data = data;
        }

        public string TableName { get; }

        public DataTable Data { get; }

        public string TableAliases { get; set; }

        internal List<Tuple<string, KDDbType, string>> SetExpressions { get; } = new List<Tuple<string, KDDbType, string>>();

        internal List<Tuple<string, KDDbType, string>> WhereExpressions { get; } = new List<Tuple<string, KDDbType, string>>();

        public void AddSetExpression(string columnName, KDDbType type, string fieldName)
        {
            this.SetExpressions.Add(Tuple.Create(columnName, type, fieldName));
        }

        public void AddWhereExpression(string columnName, KDDbType type, string fieldName, string tableAlias)
        {
            this.WhereExpressions.Add(Tuple.Create(columnName, type, fieldName));
        }
    }
}
