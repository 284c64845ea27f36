// Stand-in for K3 Cloud's BOS platform services (Kingdee.BOS.Contracts interfaces, Kingdee.BOS.App
// implementations): database service, metadata, view loading, queries and permissions, all computed
// from the stand-in database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Permission
{
    public class BusinessObject
    {
        public string Id { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IPermissionService
    {
        List<long> GetPermissionOrg(Context ctx, BusinessObject businessObject, string permissionItemId);
    }
}

namespace Kingdee.BOS.App
{
    public class TableOptimizationSql
    {
        public List<string> StatisticsSql { get; } = new List<string>();
    }

    public class DBService
    {
        public string CreateTemporaryTableName(Context ctx)
        {
            return "TMP" + Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
        }

        public int Execute(Context ctx, string sql, List<SqlParam> parameters = null)
        {
            return DBUtils.Execute(ctx, sql, parameters);
        }

        public void ExecuteBatch(Context ctx, List<string> sqls)
        {
            DBUtils.ExecuteBatch(ctx, sqls, sqls.Count);
        }

        public DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, params SqlParam[] parameters)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql, parameters: parameters);
        }

        public IDataReader ExecuteReader(Context ctx, string sql)
        {
            return DBUtils.ExecuteReader(ctx, sql);
        }

        public T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] parameters)
        {
            return DBUtils.ExecuteScalar(ctx, sql, defaultValue, parameters);
        }

        /// <summary>
        /// 表统计信息的更新语句
        /// </summary>
        public TableOptimizationSql GetTableOptimizationSql(Context ctx, HashSet<string> tableNames, bool rebuildIndex, bool updateStatistics, bool shrink)
        {
            TableOptimizationSql result = new TableOptimizationSql();
            result.StatisticsSql.AddRange(tableNames.Select(t => "ANALYZE " + t));
            return result;
        }

        public void LoadReferenceObject(Context ctx, DynamicObject[] objs, DynamicObjectType type, bool loadAll)
        {
            OrmLoader.LoadReferences(ctx, objs, type);
        }
    }

    public class MetadataService
    {
        public FormMetadata Load(Context ctx, string formId, bool loadReference)
        {
            return FormMetadata.Load(ctx, formId);
        }
    }

    public class ViewService
    {
        public DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type)
        {
            return OrmLoader.Load(ctx, new[] { pk }, type, true).FirstOrDefault();
        }
    }

    public class QueryService
    {
        /// <summary>
        /// 按字段标识查询表单主表（多语言字段取自 _L 表），过滤条件也用字段标识
        /// </summary>
        public DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter param)
        {
            BusinessInfo info = FormMetadata.Load(ctx, param.FormId).BusinessInfo;
            DynamicObjectType head = info.GetDynamicObjectType();
            List<string> columns = new List<string>();
            foreach (var item in param.SelectItems)
            {
                Field field = info.GetField(item.Key);
                string column = field == null ? "T0." + head.Find("Id").Column
                    : (field.DynamicProperty.Kind == 'L' ? "L." : "T0.") + field.FieldName;
                columns.Add(string.Format("{0} AS {1}", column, item.Key));
            }
            string sql = string.Format("SELECT * FROM (SELECT {0} FROM {1} T0 LEFT JOIN {1}_L L ON L.{2}=T0.{2} AND L.FLOCALEID={3}) Q WHERE {4}",
                string.Join(",", columns), head.TableName, head.PkColumn, ctx.UserLocale.LCID, param.FilterClauseWihtKey);
            return DBUtils.ExecuteDynamicObject(ctx, sql);
        }
    }

    public class PermissionService : Kingdee.BOS.Contracts.IPermissionService
    {
        /// <summary>
        /// 替身不做权限控制：所有组织都有权限
        /// </summary>
        public List<long> GetPermissionOrg(Context ctx, BusinessObject businessObject, string permissionItemId)
        {
            // The business object and permission item are ignored here, and every organization in
            // T_ORG_ORGANIZATIONS is returned in ascending FORGID order. The platform's permission
            // service instead limits the list to the organizations where the current user holds
            // that permission item for that business object.
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT FORGID FROM T_ORG_ORGANIZATIONS ORDER BY FORGID")
                .Select(o => Convert.ToInt64(o["FORGID"])).ToList();
        }
    }
}
