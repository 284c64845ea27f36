// Stand-in for K3 Cloud's MFG application service context (Kingdee.K3.MFG.App): the service locator
// the plug-ins reach the platform and MFG/BD services through, and the MFG data/report helpers.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.ServiceHelper;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;
using Kingdee.K3.MFG.Contracts;
using Kingdee.K3.MFG.Contracts.ENG;
using Kingdee.K3.MFG.Contracts.PLN;
using Kingdee.K3.MFG.Contracts.PRD;

namespace Kingdee.K3.MFG.App
{
    public static class AppServiceContext
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>
        {
            { typeof(ISupplyDemandStateRptService), new SupplyDemandStateRptService() },
            { typeof(IOrderDSStateService), new OrderDSStateService() },
            { typeof(IMrpComputeService), new MrpComputeService() },
            { typeof(IMTOINVAdjustService), new MTOINVAdjustService() },
            { typeof(IBomExpandMemService), new BomExpandMemService() }
        };

        public static DBService DBService { get; } = new DBService();

        public static MFGDbUtils DbUtils { get; } = new MFGDbUtils();

        public static MetadataService MetadataService { get; } = new MetadataService();

        public static MetadataService MetaDataService
        {
            get { return MetadataService; }
        }

        public static ViewService ViewService { get; } = new ViewService();

        public static QueryService QueryService { get; } = new QueryService();

        public static Kingdee.BOS.Contracts.IPermissionService PermissionService { get; } = new PermissionService();

        public static AuxService AuxService { get; } = new AuxService();

        public static BDService BDService { get; } = new BDService();

        public static CommonService CommonService { get; } = new CommonService();

        public static MFGCommonUtils Utils { get; } = new MFGCommonUtils();

        public static T GetService<T>()
        {
            return (T)services[typeof(T)];
        }

        public static T GetMFGService<T>()
        {
            return GetService<T>();
        }
    }

    /// <summary>
    /// MFG 数据库工具：转到 DBUtils
    /// </summary>
    public class MFGDbUtils
    {
        public int Execute(Context ctx, string sql, List<SqlParam> parameters = null)
        {
            return DBUtils.Execute(ctx, sql, parameters);
        }

        public void ExecuteBatch(Context ctx, List<string> sqls, int batchSize)
        {
            DBUtils.ExecuteBatch(ctx, sqls, batchSize);
        }

        public DataSet ExecuteDataSet(Context ctx, string sql)
        {
            return DBUtils.ExecuteDataSet(ctx, sql);
        }

        public DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, params SqlParam[] parameters)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql, parameters: parameters);
        }

        public void BuildTemplateTableIndexSql(Context ctx, string tableName, string fieldName, string indexName)
        {
            DBUtils.Execute(ctx, string.Format("CREATE INDEX {0}_{1} ON {1}({2})", indexName, tableName, fieldName));
        }

        /// <summary>
        /// 按数据表名（TableName）逐行插入同名列
        /// </summary>
        public void BulkInserts(Context ctx, DataTable table)
        {
            List<DataColumn> columns = table.Columns.Cast<DataColumn>().ToList();
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table.TableName,
                string.Join(",", columns.Select(c => c.ColumnName)), string.Join(",", columns.Select((c, i) => "@P" + i)));
            foreach (DataRow row in table.Rows)
            {
                DBUtils.Execute(ctx, sql, columns.Select((c, i) => new SqlParam("@P" + i, ToKDDbType(c.DataType), row[c])).ToArray());
            }
        }

        public void TruncateAndDropTmpTbl(Context ctx, List<string> tableNames)
        {
            tableNames.ForEach(t => DBUtils.Execute(ctx, "DROP TABLE IF EXISTS " + t));
        }

        private static KDDbType ToKDDbType(Type type)
        {
            return type == typeof(long) ? KDDbType.Int64 : type == typeof(decimal) ? KDDbType.Decimal
                : type == typeof(DateTime) ? KDDbType.DateTime : KDDbType.String;
        }
    }

    /// <summary>
    /// 辅助属性名称：辅助属性值（BD_FLEXSITEMDETAILV）中指定维度的值，以分号连接
    /// </summary>
    public class AuxService
    {
        public string GetAuxName(Context ctx, long auxPropId, List<long> auxPropertyIds)
        {
            BusinessInfo info = FormMetadata.Load(ctx, "BD_FLEXSITEMDETAILV").BusinessInfo;
            DynamicObject value = AppServiceContext.ViewService.LoadSingle(ctx, auxPropId, info.GetDynamicObjectType());
            if (value == null)
            {
                return string.Empty;
            }
            List<string> columns = DBUtils.ExecuteDynamicObject(ctx, "SELECT FID, FFLEXNUMBER FROM T_BD_FLEXAUXPROPERTY ORDER BY FID")
                .Where(p => auxPropertyIds == null || auxPropertyIds.Contains(Convert.ToInt64(p["FID"])))
                .Select(p => Convert.ToString(p["FFLEXNUMBER"])).ToList();
            List<string> names = new List<string>();
            foreach (string column in columns)
            {
                DynamicProperty property = value.DynamicObjectType.Properties
                    .FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.Column, column) && !p.Name.EndsWith("_Id"));
                object item = property == null ? null : value[property.Name];
                if (item is DynamicObject)
                {
                    names.Add(Convert.ToString(((DynamicObject)item)["FDataValue"]));
                }
                else if (item is bool)
                {
                    names.Add((bool)item ? ResManager.LoadKDString("是", "015096000003300", SubSystemType.MFG) : ResManager.LoadKDString("否", "015096000003301", SubSystemType.MFG));
                }
                else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(item))
                {
                    names.Add(Convert.ToString(item));
                }
            }
            return string.Join(";", names);
        }
    }

    public class BDService
    {
        public Dictionary<long, UnitConvert> GetUnitConvertRateList(Context ctx, List<GetUnitConvertRateArgs> args)
        {
            Dictionary<long, UnitConvert> rates = new Dictionary<long, UnitConvert>();
            foreach (GetUnitConvertRateArgs arg in args)
            {
                UnitConvert rate = UnitConvertServiceHelper.GetUnitConvertRate(ctx, arg);
                if (rate != null)
                {
                    rates[arg.PrimaryKey] = rate;
                }
            }
            return rates;
        }
    }

    /// <summary>
    /// 系统参数：取自参数表 T_BAS_SYSPROFILE
    /// </summary>
    public class CommonService
    {
        public T GetSystemProfile<T>(Context ctx, long orgId, string category, string key, T defaultValue)
        {
            string sql = "SELECT FVALUE FROM T_BAS_SYSPROFILE WHERE FORGID=@OrgId AND FCATEGORY=@Category AND FKEY=@Key";
            string value = DBUtils.ExecuteScalar<string>(ctx, sql, null, new SqlParam("@OrgId", KDDbType.Int64, orgId),
                new SqlParam("@Category", KDDbType.String, category), new SqlParam("@Key", KDDbType.String, key));
            return ObjectUtils.ConvertTo(value, defaultValue);
        }
    }

    public class MFGCommonUtils
    {
        public T GetMfgCommonParamByMeta<T>(Context ctx, string formId, string entityKey, string fieldKey, T defaultValue)
        {
            return AppServiceContext.CommonService.GetSystemProfile(ctx, 0L, formId, fieldKey, defaultValue);
        }
    }

    public static class MFGDataManagerUtil
    {
        public static DynamicObject[] LoadData(Context ctx, object[] ids, DynamicObjectType type)
        {
            return OrmLoader.Load(ctx, ids, type, false);
        }

        /// <summary>
        /// useCache is ignored in this stub: every call reads the objects from the database, unlike
        /// the MFG helper, which can serve them from its cache.
        /// </summary>
        public static DynamicObject[] LoadDataWithCache(Context ctx, object[] ids, DynamicObjectType type, bool useCache = true)
        {
            return OrmLoader.Load(ctx, ids, type, false);
        }

        /// <summary>
        /// 按 SQL 取得主键（第一列）后加载
        /// </summary>
        public static DynamicObject[] LoadDataWithCache(Context ctx, DynamicObjectType type, string sql, bool useCache)
        {
            List<object> ids = new List<object>();
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    ids.Add(reader[0]);
                }
            }
            return OrmLoader.Load(ctx, ids, type, false);
        }
    }

    public static class MFGBomHelperUtil
    {
        /// <summary>
        /// 物料在使用组织下的默认 BOM：编号最小的一个
        /// </summary>
        public static long GetDefaultStandBomIdByOrgId(Context ctx, long materialMasterId, long orgId)
        {
            string sql = @"SELECT TOP 1 B.FID FROM T_ENG_BOM B INNER JOIN T_BD_MATERIAL M ON M.FMATERIALID=B.FMATERIALID
WHERE M.FMASTERID=@MasterId AND B.FUSEORGID=@OrgId ORDER BY B.FNUMBER";
            return DBUtils.ExecuteScalar(ctx, sql, 0L, new SqlParam("@MasterId", KDDbType.Int64, materialMasterId),
                new SqlParam("@OrgId", KDDbType.Int64, orgId));
        }
    }

    /// <summary>
    /// 例外信息的显示：例外类型（或调整类型）及其名称
    /// </summary>
    public static class MFGReportUtil
    {
        public static Dictionary<string, string> AdjustEnum { get; } = new Dictionary<string, string>
        {
            { "06", "最晚开工日期" },
            { "07", "最晚完工日期" },
            { "08", "建议延后完工日期" },
            { "10", "提前供" },
            { "11", "提前需" },
            { "15", "延后需" },
            { "16", "延后供" },
            { "20", "全部取消" },
            { "21", "部分取消" },
            { "50", "无BOM" },
            // 报表列出的例外类型 25、96 在插件里没有名称，以代码本身显示，同 GetExceptionShowForReport 对未知代码的显示
            { "25", "25" },
            { "96", "96" }
        };

        public static string GetExceptionShowForReport(DynamicObject data, out string exceptionCode, bool isAdjust = false)
        {
            exceptionCode = Convert.ToString(data[isAdjust ? "AdjType" : "ExceptionType"]);
            string name;
            return AdjustEnum.TryGetValue(exceptionCode, out name) ? name : exceptionCode;
        }
    }
}
