// Stand-in for K3 Cloud's data access layer (Kingdee.BOS.App.Data): runs the plug-ins' KSQL
// (SQL Server dialect) on the PostgreSQL stand-in database through Npgsql.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Npgsql;
using NpgsqlTypes;

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        public static int Execute(Context ctx, string sql, params SqlParam[] parameters)
        {
            using (NpgsqlConnection conn = Open(ctx))
            using (NpgsqlCommand cmd = CreateCommand(conn, sql, parameters))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public static int Execute(Context ctx, string sql, List<SqlParam> parameters)
        {
            return Execute(ctx, sql, parameters == null ? null : parameters.ToArray());
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] parameters)
        {
            NpgsqlConnection conn = Open(ctx);
            return CreateCommand(conn, sql, parameters).ExecuteReader(CommandBehavior.CloseConnection);
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> parameters)
        {
            return ExecuteReader(ctx, sql, parameters.ToArray());
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, DynamicObjectType type = null,
            Dictionary<string, string> map = null, CommandType commandType = CommandType.Text, params SqlParam[] parameters)
        {
            DynamicObjectCollection rows = new DynamicObjectCollection();
            using (IDataReader reader = ExecuteReader(ctx, sql, parameters))
            {
                DynamicObjectType rowType = new DynamicObjectType("Row");
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    rowType.RegisterSimpleProperty(reader.GetName(i));
                }
                while (reader.Read())
                {
                    DynamicObject row = new DynamicObject(rowType);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] parameters)
        {
            using (NpgsqlConnection conn = Open(ctx))
            using (NpgsqlCommand cmd = CreateCommand(conn, sql, parameters))
            {
                object value = cmd.ExecuteScalar();
                return value == null || value is DBNull ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
            }
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql)
        {
            DataTable table = new DataTable();
            using (IDataReader reader = ExecuteReader(ctx, sql))
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                }
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }

        /// <summary>
        /// The batchSize argument is ignored in this stub: each statement runs by itself through
        /// Execute, on its own connection, one after another, whereas K3 Cloud's DBUtils sends the
        /// list in groups of batchSize.
        /// </summary>
        public static void ExecuteBatch(Context ctx, List<string> sqls, int batchSize)
        {
            foreach (string sql in sqls)
            {
                Execute(ctx, sql);
            }
        }

        public static void BatchUpdate(Context ctx, BatchSqlParam param, string whereSql = "")
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat("UPDATE {0} SET ", param.TableName);
            sql.Append(string.Join(", ", param.SetExpressions.Select((s, i) => string.Format("{0}=@S{1}", s.Item3, i))));
            sql.Append(" WHERE ");
            sql.Append(string.Join(" AND ", param.WhereExpressions.Select((w, i) => string.Format("{0}=@W{1}", w.Item3, i))));
            foreach (DataRow row in param.Data.Rows)
            {
                List<SqlParam> values = new List<SqlParam>();
                values.AddRange(param.SetExpressions.Select((s, i) => new SqlParam("@S" + i, s.Item2, row[s.Item1])));
                values.AddRange(param.WhereExpressions.Select((w, i) => new SqlParam("@W" + i, w.Item2, row[w.Item1])));
                Execute(ctx, sql.ToString(), values.ToArray());
            }
        }

        /// <summary>
        /// 创建会话临时表，返回实际表名
        /// </summary>
        public static string CreateSessionTemplateTable(Context ctx, string tableName, string createFieldsSql)
        {
            string name = tableName + "_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Execute(ctx, string.Format("CREATE TABLE {0} {1}", name, createFieldsSql));
            return name;
        }

        public static void DropSessionTemplateTable(Context ctx, string tableName)
        {
            Execute(ctx, string.Format("DROP TABLE IF EXISTS {0}", tableName));
        }

        private static NpgsqlConnection Open(Context ctx)
        {
            NpgsqlConnection conn = new NpgsqlConnection(ctx.ConnectionString);
            conn.Open();
            return conn;
        }

        private static NpgsqlCommand CreateCommand(NpgsqlConnection conn, string sql, IEnumerable<SqlParam> parameters)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(Translate(sql), conn);
            foreach (SqlParam param in parameters ?? Enumerable.Empty<SqlParam>())
            {
                cmd.Parameters.Add(ToNpgsql(param));
            }
            return cmd;
        }

        private static NpgsqlParameter ToNpgsql(SqlParam param)
        {
            string name = param.Name.Trim().TrimStart('@');
            object value = param.Value is DBNull ? null : param.Value;
            switch (param.KDDbType)
            {
                case KDDbType.Int64Item:
                case KDDbType.udt_intList:
                case KDDbType.udt_inttable:
                case KDDbType.Udt_inttable:
                    return new NpgsqlParameter(name, NpgsqlDbType.Array | NpgsqlDbType.Bigint)
                    {
                        Value = ((IEnumerable)value).Cast<object>().Select(Convert.ToInt64).ToArray()
                    };
                case KDDbType.udt_varchartable:
                    return new NpgsqlParameter(name, NpgsqlDbType.Array | NpgsqlDbType.Text)
                    {
                        Value = ((IEnumerable)value).Cast<object>().Select(Convert.ToString).ToArray()
                    };
                case KDDbType.Int32:
                case KDDbType.Int64:
                    return new NpgsqlParameter(name, NpgsqlDbType.Bigint) { Value = value == null ? DBNull.Value : Convert.ToInt64(value) };
                case KDDbType.Decimal:
                    return new NpgsqlParameter(name, NpgsqlDbType.Numeric) { Value = value == null ? DBNull.Value : Convert.ToDecimal(value) };
                case KDDbType.DateTime:
                    return new NpgsqlParameter(name, NpgsqlDbType.Timestamp)
                    {
                        Value = value == null ? DBNull.Value : DateTime.SpecifyKind(Convert.ToDateTime(value), DateTimeKind.Unspecified)
                    };
                default:
                    // 字符串参数不定类型，由 PostgreSQL 按上下文推断（如与整数列比较）
                    return new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = value == null ? DBNull.Value : Convert.ToString(value) };
            }
        }

        /// <summary>
        /// 将 PostgreSQL 不能解析的 KSQL 写法改写为 PostgreSQL 写法（其余由数据库中的函数与转换承担）
        /// </summary>
        internal static string Translate(string sql)
        {
            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            Match block = Regex.Match(sql, @"^\s*begin\s+(.*?)\s*end;\s*$", options);
            if (block.Success)
            {
                sql = block.Groups[1].Value;
            }
            sql = Regex.Replace(sql, @"\{ts\s*'([^']*)'\}", "TIMESTAMP '$1'", options);
            sql = Regex.Replace(sql, @"TABLE\(\s*fn_StrSplit\(\s*(@\w+)\s*,\s*','\s*,\s*\d+\s*\)\s*\)", "(SELECT UNNEST($1) AS FID)", options);
            sql = Regex.Replace(sql, @"\bNVARCHAR\b", "VARCHAR", options);
            sql = Regex.Replace(sql, @"\bDATETIME\b", "TIMESTAMP", options);
            sql = Regex.Replace(sql, @"\bDATEDIFF\(\s*D\s*,", "DATEDIFF('D',", options);
            sql = Regex.Replace(sql,
                @"stuff\(\(\s*select\s+'([^']*)'\s*\+\s*(\w+)\s+(from\s.*?)\s+for\s+xml\s+path\(''\)\s*\)\s*,\s*1\s*,\s*1\s*,\s*''\s*\)",
                "(select string_agg($2, '$1') $3)", options);
            sql = ReplaceConvert(sql);
            if (Regex.IsMatch(sql, @"^\s*(/\*.*?\*/\s*)?MERGE\b", options))
            {
                int set = sql.IndexOf("UPDATE SET", StringComparison.OrdinalIgnoreCase);
                sql = sql.Substring(0, set) + Regex.Replace(sql.Substring(set), @"(SET|,)(\s*)\w+\.(\w+\s*=)", "$1$2$3", options);
            }
            return ReplaceTop(sql);
        }

        // CONVERT(type, x) → CAST(x AS type)
        private static string ReplaceConvert(string sql)
        {
            Match m;
            while ((m = Regex.Match(sql, @"\bCONVERT\(", RegexOptions.IgnoreCase)).Success)
            {
                int start = m.Index + m.Length;
                int comma = FindLevelEnd(sql, start, ',');
                int end = FindLevelEnd(sql, comma + 1, ')');
                sql = sql.Substring(0, m.Index) + "CAST(" + sql.Substring(comma + 1, end - comma - 1).Trim()
                    + " AS " + sql.Substring(start, comma - start).Trim() + sql.Substring(end);
            }
            return sql;
        }

        // SELECT TOP n ... → SELECT ... LIMIT n（LIMIT 放在同一层查询的末尾）
        private static string ReplaceTop(string sql)
        {
            Match m;
            while ((m = Regex.Match(sql, @"\bSELECT\s+(DISTINCT\s+)?(TOP\s+(\d+)\s+)", RegexOptions.IgnoreCase)).Success)
            {
                Group top = m.Groups[2];
                sql = sql.Remove(top.Index, top.Length);
                int end = FindLevelEnd(sql, top.Index, ')');
                sql = sql.Insert(end, "\nLIMIT " + m.Groups[3].Value + "\n");
            }
            return sql;
        }

        // 从 start 起找到同一括号层级上的 stop 字符（跳过字符串与行注释），找不到时返回串尾
        private static int FindLevelEnd(string sql, int start, char stop)
        {
            int depth = 0;
            for (int i = start; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    i = sql.IndexOf('\'', i + 1);
                    if (i < 0) return sql.Length;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    i = sql.IndexOf('\n', i);
                    if (i < 0) return sql.Length;
                }
                else if (depth == 0 && c == stop)
                {
                    return i;
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    if (depth == 0) return i;
                    depth--;
                }
            }
            return sql.Length;
        }
    }

    /// <summary>
    /// 会话范围：替身中会话临时表为普通表，由插件自行删除
    /// </summary>
    public class SessionScope : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// 事务范围：替身的每条语句自动提交
    /// </summary>
    public class KDTransactionScope : IDisposable
    {
        public KDTransactionScope(System.Transactions.TransactionScopeOption option)
        {
        }

        public void Complete()
        {
        }

        /// <summary>
        /// Nothing is rolled back here when Complete was not called, unlike K3 Cloud's transaction
        /// scope, which undoes the statements run inside it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
