// Stand-in for K3 Cloud's MFG services (Kingdee.K3.MFG.Contracts.*) the reports call: material group
// tree, reserve-link source bills, latest MRP compute, the plan's MTO parameter and BOM expansion,
// each computed from the stand-in database.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.PRD.ParamOption;
using Kingdee.K3.MFG.App;

namespace Kingdee.K3.MFG.Contracts
{
    public interface ISupplyDemandStateRptService
    {
        List<long> GetMtrlSubGroupIds(Context ctx, List<long> groupIds);
    }

    /// <summary>
    /// 物料分组及其全部下级分组（T_BD_MATERIALGROUP.FPARENTID）
    /// </summary>
    public class SupplyDemandStateRptService : ISupplyDemandStateRptService
    {
        public List<long> GetMtrlSubGroupIds(Context ctx, List<long> groupIds)
        {
            List<long> result = new List<long>(groupIds);
            List<long> parents = groupIds;
            while (parents.Count > 0)
            {
                string sql = "SELECT FID FROM T_BD_MATERIALGROUP WHERE FPARENTID IN (SELECT UNNEST(@Ids))";
                parents = DBUtils.ExecuteDynamicObject(ctx, sql, parameters: new SqlParam("@Ids", KDDbType.Int64Item, parents.ToArray()))
                    .Select(g => Convert.ToInt64(g["FID"])).Where(id => !result.Contains(id)).ToList();
                result.AddRange(parents);
            }
            return result;
        }
    }
}

namespace Kingdee.K3.MFG.Contracts.PLN
{
    public interface IOrderDSStateService
    {
        DynamicObjectCollection GetReserveLinkSrcInfos(Context ctx, DynamicObjectCollection reserveLinks);
    }

    public interface IMrpComputeService
    {
        Dictionary<string, string> GetLatestMrpResultId(Context ctx);
    }

    /// <summary>
    /// 预留链接的源单：单据编号（FBillNo）、物料（FMaterialId）所在分录的序号与物料，按表单元数据取数
    /// </summary>
    public class OrderDSStateService : IOrderDSStateService
    {
        public DynamicObjectCollection GetReserveLinkSrcInfos(Context ctx, DynamicObjectCollection reserveLinks)
        {
            DynamicObjectCollection result = new DynamicObjectCollection();
            DynamicObjectType type = new DynamicObjectType("SrcInfo");
            foreach (DynamicObject link in reserveLinks)
            {
                string formId = Convert.ToString(link["FSRCFORMID"]);
                string entryId = ObjectUtils.IsNullOrEmptyOrWhiteSpace(link["FSRCENTRYID"]) ? "0" : Convert.ToString(link["FSRCENTRYID"]);
                BusinessInfo info = FormMetadata.Load(ctx, formId).BusinessInfo;
                Field billNo = info.GetField("FBillNo");
                Field material = info.GetField("FMaterialId");
                if (billNo == null || material == null)
                {
                    continue;
                }
                DynamicObjectType head = info.GetDynamicObjectType();
                DynamicObjectType owner = material.Entity.DynamicObjectType;
                string sql = owner == head
                    ? string.Format("SELECT H.{0} AS FSRCBILLNO, 0 AS FSRCSEQ, H.{1} AS FSRCMATERIALID FROM {2} H WHERE H.{3}=@InterId",
                        billNo.FieldName, material.FieldName, head.TableName, head.PkColumn)
                    : string.Format("SELECT H.{0} AS FSRCBILLNO, E.{1} AS FSRCSEQ, E.{2} AS FSRCMATERIALID FROM {3} H INNER JOIN {4} E ON E.{5}=H.{6} AND E.{7}=@EntryId WHERE H.{6}=@InterId",
                        billNo.FieldName, owner.Find("Seq").Column, material.FieldName, head.TableName, owner.TableName, owner.FkColumn, head.PkColumn, owner.PkColumn);
                DynamicObject src = DBUtils.ExecuteDynamicObject(ctx, sql, parameters: new[]
                {
                    new SqlParam("@InterId", KDDbType.String, link["FSRCINTERID"]),
                    new SqlParam("@EntryId", KDDbType.String, entryId)
                }).FirstOrDefault();
                if (src != null)
                {
                    DynamicObject info2 = new DynamicObject(type);
                    info2["FSRCFORMID"] = formId;
                    info2["FSRCINTERID"] = Convert.ToString(link["FSRCINTERID"]);
                    info2["FSRCENTRYID"] = entryId;
                    info2["FSRCBILLNO"] = src["FSRCBILLNO"];
                    info2["FSRCSEQ"] = src["FSRCSEQ"];
                    info2["FSRCMATERIALID"] = src["FSRCMATERIALID"];
                    result.Add(info2);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// 最近一次 MRP 运算：运算日志中创建日期最晚的运算（运算 Id → 运算编号）
    /// </summary>
    public class MrpComputeService : IMrpComputeService
    {
        public Dictionary<string, string> GetLatestMrpResultId(Context ctx)
        {
            string sql = "SELECT TOP 1 CB.FID, CB.FBILLNO FROM T_MRP_COMPUTEBILL CB INNER JOIN T_PLN_MRPLOG L ON L.FCOMPUTEID=CB.FID ORDER BY L.FCREATEDATE DESC";
            return DBUtils.ExecuteDynamicObject(ctx, sql).ToDictionary(c => Convert.ToString(c["FID"]), c => Convert.ToString(c["FBILLNO"]));
        }
    }
}

namespace Kingdee.K3.MFG.Contracts.PRD
{
    public interface IMTOINVAdjustService
    {
        DynamicObject GetPlanScheduleMtoParam(Context ctx, string computeId);
    }

    /// <summary>
    /// 运算所用计划方案的 MTO 参数（T_PLN_MRPOPTION）
    /// </summary>
    public class MTOINVAdjustService : IMTOINVAdjustService
    {
        public DynamicObject GetPlanScheduleMtoParam(Context ctx, string computeId)
        {
            string sql = "SELECT MO.FMTOINVEMPTYMAPANY FROM T_MRP_COMPUTEBILL CB INNER JOIN T_PLN_MRPOPTION MO ON MO.FID=CB.FPLANSCHEMAID WHERE CB.FID=@ComputeId";
            return DBUtils.ExecuteDynamicObject(ctx, sql, parameters: new SqlParam("@ComputeId", KDDbType.AnsiString, computeId)).FirstOrDefault();
        }
    }
}

namespace Kingdee.K3.MFG.Contracts.ENG
{
    public interface IBomExpandMemService
    {
        DynamicObject ExpandBomForward(Context ctx, List<DynamicObject> sourceRows, MemMoConfirmOption option);
    }

    /// <summary>
    /// BOM 正向展开：逐层取 BOM 子项（T_ENG_BOMCHILD），子项按其默认 BOM 继续展开，
    /// 结果 BomExpandResult 为各层子项（MaterialId / MaterialId_Id / BomId_Id）
    /// </summary>
    public class BomExpandMemService : IBomExpandMemService
    {
        public DynamicObject ExpandBomForward(Context ctx, List<DynamicObject> sourceRows, MemMoConfirmOption option)
        {
            DynamicObjectType materialType = FormMetadata.Load(ctx, "BD_MATERIAL").BusinessInfo.GetDynamicObjectType();
            DynamicObjectType rowType = new DynamicObjectType("BomExpandResult");
            DynamicObjectCollection rows = new DynamicObjectCollection();
            HashSet<long> expanded = new HashSet<long>();
            Queue<Tuple<long, int>> boms = new Queue<Tuple<long, int>>(sourceRows.Select(s => Tuple.Create(ObjectUtils.ConvertTo(s["BomId_Id"], 0L), 1)));
            while (boms.Count > 0)
            {
                Tuple<long, int> bom = boms.Dequeue();
                if (bom.Item1 <= 0 || !expanded.Add(bom.Item1) || (option.ExpandLevelTo > 0 && bom.Item2 > option.ExpandLevelTo))
                {
                    continue;
                }
                string sql = @"SELECT C.FMATERIALID, M.FMASTERID, M.FUSEORGID FROM T_ENG_BOMCHILD C
INNER JOIN T_BD_MATERIAL M ON M.FMATERIALID=C.FMATERIALID WHERE C.FID=@BomId ORDER BY C.FENTRYID";
                foreach (DynamicObject child in DBUtils.ExecuteDynamicObject(ctx, sql, parameters: new SqlParam("@BomId", KDDbType.Int64, bom.Item1)))
                {
                    long childBomId = MFGBomHelperUtil.GetDefaultStandBomIdByOrgId(ctx, Convert.ToInt64(child["FMASTERID"]), Convert.ToInt64(child["FUSEORGID"]));
                    DynamicObject row = new DynamicObject(rowType);
                    row["MaterialId_Id"] = Convert.ToInt64(child["FMATERIALID"]);
                    row["MaterialId"] = AppServiceContext.ViewService.LoadSingle(ctx, child["FMATERIALID"], materialType);
                    row["BomId_Id"] = childBomId;
                    rows.Add(row);
                    boms.Enqueue(Tuple.Create(childBomId, bom.Item2 + 1));
                }
            }
            DynamicObject result = new DynamicObject(new DynamicObjectType("BomExpandResultData"));
            result["BomExpandResult"] = rows;
            return result;
        }
    }
}
