// Stand-in for K3 Cloud's MFG/BD business entities and helpers (Kingdee.K3.Core.*, Kingdee.K3.MFG.Common.*,
// Kingdee.K3.BD.ServiceHelper): dynamic-object extensions, report parameter helpers, views over MRP
// exception rows, BOM expansion arguments and unit conversion.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;

namespace Kingdee.K3.Core.MFG.EntityHelper
{
    public static class DynamicObjectExtension
    {
        public static T GetDynamicValue<T>(this DynamicObject obj, string key, T defaultValue = default(T))
        {
            return obj == null ? defaultValue : ObjectUtils.ConvertTo(obj[key], defaultValue);
        }

        public static T GetDynamicObjectItemValue<T>(this DynamicObject obj, string key, T defaultValue = default(T))
        {
            return GetDynamicValue(obj, key, defaultValue);
        }

        public static void SetDynamicObjectItemValue(this DynamicObject obj, string key, object value)
        {
            obj[key] = value;
        }
    }

    /// <summary>
    /// 联查时上级报表的过滤条件与当前行（宿主放在 CustomParams 中）
    /// </summary>
    public static class RptParamsExtension
    {
        public static FilterParameter GetParentReportFilter(this IRptParams filter)
        {
            object parent;
            return filter.CustomParams.TryGetValue("ParentReportFilter", out parent) ? parent as FilterParameter : null;
        }

        public static Dictionary<string, object> GetParentReportCurrentRow(this IRptParams filter)
        {
            object row;
            return filter.CustomParams.TryGetValue("ParentReportCurrentRow", out row) ? row as Dictionary<string, object> : null;
        }
    }
}

namespace Kingdee.K3.Core.MFG.EnumConst
{
    public class Enums
    {
        public class PLN_MrpException
        {
            public enum MrpExceptionGroup
            {
                提前推迟调整 = 10
            }
        }
    }
}

namespace Kingdee.K3.MFG.Common.BusinessEntity.PLN.MrpCalcBillView
{
    /// <summary>
    /// MRP 运算例外信息行（PLN_MRPCALCBILL 的 FExceptionEntity）的视图
    /// </summary>
    public class ExceptionData
    {
        public ExceptionData(DynamicObject dataEntity)
        {
            this.DataEntity = dataEntity;
        }

        public DynamicObject DataEntity { get; }

        public string ExceptionType { get { return this.Get<string>("ExceptionType"); } }

        public string RelationFormId_Id { get { return this.Get("RelationFormId_Id", string.Empty); } }

        public string RelationInterId { get { return this.Get("RelationInterId", string.Empty); } }

        public string RelationEntryId { get { return this.Get("RelationEntryId", string.Empty); } }

        public string RelationBillNo { get { return this.Get<string>("RelationBillNo"); } }

        public long MaterialId { get { return this.Get<long>("MaterialId"); } }

        public long OrgId { get { return this.Get<long>("OrgId"); } }

        public string MTONO { get { return this.Get<string>("MTONO"); } }

        public long BaseUnitId { get { return this.Get<long>("BaseUnitId"); } }

        public long AuxPropId { get { return this.Get<long>("AuxPropId"); } }

        public long BomId { get { return this.Get<long>("BomId"); } }

        public decimal BaseBillQty { get { return this.Get<decimal>("BaseBillQty"); } }

        public List<MrpAdjustData> MrpAdjustDataList
        {
            get { return ((DynamicObjectCollection)this.DataEntity["MrpAdjustData"] ?? new DynamicObjectCollection()).Select(a => new MrpAdjustData(a)).ToList(); }
        }

        public static implicit operator ExceptionData(DynamicObject dataEntity)
        {
            return new ExceptionData(dataEntity);
        }

        private T Get<T>(string key, T defaultValue = default(T))
        {
            return ObjectUtils.ConvertTo(this.DataEntity[key], defaultValue);
        }
    }

    /// <summary>
    /// 例外信息的提前/推迟调整行（T_MRP_NETADJUSTDATA）的视图
    /// </summary>
    public class MrpAdjustData
    {
        public MrpAdjustData(DynamicObject dataEntity)
        {
            this.DataEntity = dataEntity;
        }

        public DynamicObject DataEntity { get; }

        public string AdjType { get { return Convert.ToString(this.DataEntity["AdjType"]); } }

        public DateTime? StartDate { get { return (DateTime?)this.DataEntity["StartDate"]; } }

        public DateTime? AdjStartDate { get { return (DateTime?)this.DataEntity["AdjStartDate"]; } }

        public DateTime? Datetime { get { return (DateTime?)this.DataEntity["Datetime"]; } }

        public DateTime? AdjDatetime { get { return (DateTime?)this.DataEntity["AdjDatetime"]; } }

        public long AdjDays { get { return ObjectUtils.ConvertTo(this.DataEntity["AdjDays"], 0L); } }

        public decimal BaseAdjQty { get { return ObjectUtils.ConvertTo(this.DataEntity["BaseAdjQty"], 0m); } }
    }
}

namespace Kingdee.K3.Core.MFG.PRD.ParamOption
{
    public class MemMoConfirmOption
    {
        public MemMoConfirmOption(FormMetadata formMetadata)
        {
        }

        public string BomExpandId { get; set; }

        public int ExpandLevelTo { get; set; }

        public bool DeleteVirtualMaterial { get; set; }

        public bool CsdSubstitution { get; set; }
    }
}

namespace Kingdee.K3.Core.MFG.ENG.BomExpand
{
    /// <summary>
    /// BOM 正向展开的源行
    /// </summary>
    public class BomForwardSourceDynamicRow
    {
        private BomForwardSourceDynamicRow(DynamicObject dataEntity)
        {
            this.DataEntity = dataEntity;
        }

        public DynamicObject DataEntity { get; }

        public long MaterialId_Id { get { return (long)this.DataEntity["MaterialId_Id"]; } set { this.DataEntity["MaterialId_Id"] = value; } }

        public long UnitId_Id { get { return (long)this.DataEntity["UnitId_Id"]; } set { this.DataEntity["UnitId_Id"] = value; } }

        public long BomId_Id { get { return (long)this.DataEntity["BomId_Id"]; } set { this.DataEntity["BomId_Id"] = value; } }

        public decimal NeedQty { get { return (decimal)this.DataEntity["NeedQty"]; } set { this.DataEntity["NeedQty"] = value; } }

        public string TimeUnit { get { return (string)this.DataEntity["TimeUnit"]; } set { this.DataEntity["TimeUnit"] = value; } }

        public static object CreateInstance()
        {
            return new BomForwardSourceDynamicRow(new DynamicObject(new DynamicObjectType("BomForwardSource")));
        }
    }
}

namespace Kingdee.K3.Core.BD
{
    /// <summary>
    /// 单位换算：目标数量 = 源数量 × 分子 / 分母
    /// </summary>
    public class UnitConvert
    {
        private readonly decimal numerator;
        private readonly decimal denominator;

        public UnitConvert(decimal numerator, decimal denominator)
        {
            this.numerator = numerator;
            this.denominator = denominator;
        }

        public decimal ConvertQty(decimal qty)
        {
            return qty * this.numerator / this.denominator;
        }
    }
}

namespace Kingdee.K3.Core.BD.ServiceArgs
{
    public class GetUnitConvertRateArgs
    {
        public long PrimaryKey { get; set; }

        public long MasterId { get; set; }

        public long MaterialId { get; set; }

        public long SourceUnitId { get; set; }

        public long DestUnitId { get; set; }
    }
}

namespace Kingdee.K3.BD.ServiceHelper
{
    public static class UnitConvertServiceHelper
    {
        /// <summary>
        /// 换算率：同一单位为 1；否则取换算率表中本物料（或通用，物料为 0）的正向或反向换算；没有时为 null
        /// </summary>
        public static UnitConvert GetUnitConvertRate(Context ctx, GetUnitConvertRateArgs args)
        {
            if (args.SourceUnitId == args.DestUnitId)
            {
                return new UnitConvert(1, 1);
            }
            string sql = @"SELECT TOP 1 CASE WHEN FCURRENTUNITID=@SourceUnitId THEN FCONVERTNUMERATOR ELSE FCONVERTDENOMINATOR END AS FNUMERATOR,
CASE WHEN FCURRENTUNITID=@SourceUnitId THEN FCONVERTDENOMINATOR ELSE FCONVERTNUMERATOR END AS FDENOMINATOR
FROM T_BD_UNITCONVERTRATE WHERE FMATERIALID IN (@MaterialId, 0)
AND ((FCURRENTUNITID=@SourceUnitId AND FDESTUNITID=@DestUnitId) OR (FCURRENTUNITID=@DestUnitId AND FDESTUNITID=@SourceUnitId))
ORDER BY FMATERIALID DESC";
            DynamicObject rate = DBUtils.ExecuteDynamicObject(ctx, sql, parameters: new[]
            {
                new SqlParam("@SourceUnitId", KDDbType.Int64, args.SourceUnitId),
                new SqlParam("@DestUnitId", KDDbType.Int64, args.DestUnitId),
                new SqlParam("@MaterialId", KDDbType.Int64, args.MaterialId != 0 ? args.MaterialId : args.MasterId)
            }).FirstOrDefault();
            return rate == null ? null : new UnitConvert(Convert.ToDecimal(rate["FNUMERATOR"]), Convert.ToDecimal(rate["FDENOMINATOR"]));
        }
    }
}
