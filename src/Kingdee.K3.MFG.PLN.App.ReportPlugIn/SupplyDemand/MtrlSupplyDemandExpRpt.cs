/*
 * Builds the MRP exception report: it gathers the exception records of one MRP run, keeps those
 * that pass the user's filter, and shows one row per exception or adjustment together with its
 * source document, material, unit, BOM, supplier, buyer and document status.
 * BuilderReportSqlAndTempTable drives the build. AnalyzeFilter first rewrites the filter when the
 * report is drilled into from the supply-demand report. BuildBillArea and GetFilterSql then pick
 * the matching document keys, BuildBillInfo expands them into rows in a session table, and several
 * SQL MERGE passes fill in names before the report SQL copies the rows into the report table.
 * GetFilterSql sets ExRptComputeId, ExRptComputeNo and FilterExceptionTypes, and the row builders
 * and the title read them afterwards. GetReportData then serves the rows page by page and rewrites
 * the bill number column for display.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.K3.MFG.App;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.Core.MFG.EnumConst;
using Kingdee.K3.MFG.Common.BusinessEntity.PLN.MrpCalcBillView;
using Kingdee.K3.MFG.Contracts.PLN;

namespace Kingdee.K3.MFG.PLN.App.ReportPlugIn.SupplyDemand
{
    /// <summary>
    /// 物料供需例外信息表服务端插件
    /// </summary>
    [System.ComponentModel.Description("物料供需例外表服务端插件"), System.ComponentModel.DisplayName("物料供需例外表")]
    public class MtrlSupplyDemandExpRpt : BaseControlRpt
    {
        /// <summary>
        /// 单据对应的单据体标识
        /// 说明：
        /// Key：表单Id；
        /// Value：单据体标识[0]，为空表示不取分录序号
        /// </summary>
        private Dictionary<string, List<string>> SelectedFields { get
            {
                // Built on first use only. It maps each source form id to the key of the entry
                // entity whose row sequence is appended to the bill number. UpdateBillSeq is the
                // reader: a form that is missing here, or mapped to an empty key, shows only its
                // bill number.
                if (this._selectedFields == null)
                {
                    this._selectedFields = new Dictionary<string, List<string>>();

                    this._selectedFields.Add("PRD_MO",                  new List<string>() { "FTreeEntity" });
                    this._selectedFields.Add("SUB_SUBREQORDER",         new List<string>() { "FTreeEntity" });
                    this._selectedFields.Add("PRD_PPBOM",               new List<string>() { "FEntity" });
                    this._selectedFields.Add("SUB_PPBOM",               new List<string>() { "FEntity" });

                    this._selectedFields.Add("PUR_PurchaseOrder",       new List<string>() { "FPOOrderEntry" });
                    this._selectedFields.Add("PUR_Requisition",         new List<string>() { "FEntity" });
                    this._selectedFields.Add("PLN_PLANORDER",           new List<string>() { "" });
                    this._selectedFields.Add("SIM_PLANORDER",           new List<string>() { "" });
                    this._selectedFields.Add("SAL_SaleOrder",           new List<string>() { "FSaleOrderEntry" });
                    this._selectedFields.Add("PLN_FORECAST",            new List<string>() { "FEntity" });
                    this._selectedFields.Add("PRD_FeedMtrl",            new List<string>() { "FEntity" });
                    this._selectedFields.Add("PRD_ReturnMtrl",          new List<string>() { "FEntity" });
                    this._selectedFields.Add("PLN_REQUIREMENTORDER",    new List<string>() { "" });
                    this._selectedFields.Add("SIM_REQUIREMENTORDER",    new List<string>() { "" });
                    this._selectedFields.Add("STK_MISCELLANEOUS",       new List<string>() { "FEntity" });
                }

                return this._selectedFields;
            }
        }
        #region 本地变量

        /// <summary>
        /// 覆盖字段
        /// </summary>
        private Dictionary<string, List<string>> _selectedFields = null;
        /// <summary>
        /// 父报表过滤信息
        /// </summary>
        private DynamicObject dyParentReportFilter = null;
        /// <summary>
        ///  父报表选中行数据
        /// </summary>
        private Dictionary<string, object> dicParentReportCurrentRow = null;
        /// <summary>
        /// 动态表名
        /// </summary>
        string tmpRptTbl = string.Empty;
        /// <summary>
        /// 运算Id
        /// </summary>
        string ExRptComputeId = string.Empty;
        /// <summary>
        /// 源数据表
        /// </summary>
        string SysRptTmpTbl = string.Empty;
        /// <summary>
        /// 过滤的例外代码
        /// </summary>
        HashSet<string> FilterExceptionTypes = new HashSet<string>() { "10", "11", "15", "16", "20", "21", "06", "07", "08", "50", "25", "96" };
        /// <summary>
        /// 运算编号
        /// </summary>
        string ExRptComputeNo = string.Empty;
        #endregion

        /// <summary>
        /// 界面初始化
        /// </summary>
        public override void Initialize()
        {

            // The base class is initialised first, so the report properties it creates exist
            // before they are set below.
            base.Initialize();
            //初始化界面为简单列表报表，即表格式报表
            this.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
            this.ReportProperty.ReportName = new LocaleValue(ResManager.LoadKDString("例外信息查询表", "015096000003313", SubSystemType.MFG), base.Context.UserLocale.LCID);
            //主要体现在过滤界面上，直接显示字段用户界面。
            this.ReportProperty.IsUIDesignerColumns = true;
            //分组统计，默认为不显示。
            this.ReportProperty.IsGroupSummary = false;
            // Supplier and buyer ids are displayed through their name columns. The names are
            // filled by UpdateSupplyName and UpdatePurcherName.
            this.ReportProperty.SimpleAllCols = true;

            // 替代字段定义
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FSUPPLYID", "FSUPPLYNAME");
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FPURCHERID",
                "FPURCHERNAME");

            // 根据主键(FRelationFormId FRelationInterId FRelationEntryId)打开单据启用界面的快速查看
            this.ReportProperty.FormIdFieldName = "FRELATIONFORMID";
            // FRELATIONFORMID and FRELATIONINTERID together identify the source document of a row,
            // so the platform can open that document from the report.
            this.ReportProperty.BillKeyFieldName = "FRELATIONINTERID";
            this.ReportProperty.DisabledQueryContext = true;
            // 设置金额、数量的小数控制
            this.SetDecimalControl();
        }

        /// <summary>
        /// Both quantity columns are rounded using the FPRECISION column of the same row.
        /// UpdateReferenceProperty copies that value from the base unit into each row.
        /// </summary>
        public void SetDecimalControl()
        {
            // FPlanQty
            List<DecimalControlField> dcFieldList = new List<DecimalControlField>();
            DecimalControlField dcField = new DecimalControlField();
            dcField.ByDecimalControlFieldName = "FPlanQty";
            dcField.DecimalControlFieldName = "FPRECISION";

            dcFieldList.Add(dcField);

            dcField = new DecimalControlField();
            dcField.ByDecimalControlFieldName = "FProposalQty";
            dcField.DecimalControlFieldName = "FPRECISION";

            dcFieldList.Add(dcField);

            this.ReportProperty.DecimalControlFieldList = dcFieldList;
        }

        /// <summary>
        /// The title is built from the current custom filter. The MRP bill number in it comes from
        /// ExRptComputeNo, which is only set once GetFilterSql has run during a data build.
        /// </summary>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            return BuildRptTitle(filter);
        }

        /// <summary>
        /// 构建报表头部显示信息(标题，过滤条件等等)。
        /// </summary>
        /// <param name="filter">过滤参数。</param>
        private ReportTitles BuildRptTitle(IRptParams filter)
        {
            // Adds one title entry per header field: organizations, exception types, queried
            // documents, material range and MRP bill number.
            ReportTitles reportTitles = new ReportTitles();
            DynamicObject dyFilter = filter.FilterParameter.CustomFilter;

            reportTitles.AddTitle("FOrgId", this.BuildHeadOrg(dyFilter));

            if (!ObjectUtils.IsNullOrEmpty(dyFilter["ExceptionType"]))
            {
                // The stored value is a comma-separated list of codes, and each code is mapped
                // through MFGReportUtil.AdjustEnum to its display text. For example, "10,20"
                // becomes the two texts joined by ";". A code missing from that map throws a
                // KeyNotFoundException.
                string exceptionType = Convert.ToString(dyFilter["ExceptionType"]);
                string[] exceptionTypeAy = exceptionType.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                exceptionType = string.Join(";", exceptionTypeAy.Select(o => MFGReportUtil.AdjustEnum[o]));

                reportTitles.AddTitle("FExceptionType", exceptionType);
            }

            reportTitles.AddTitle("FQueryObject", this.BuildQueryObject(dyFilter));

            // 物料范围
            string materialScope = this.GetTitleScope(dyFilter["MaterialBegin"] as DynamicObject, dyFilter["MaterialEnd"] as DynamicObject);
            reportTitles.AddTitle("FMaterialScope", materialScope);
            reportTitles.AddTitle("FHeadMrpBillNo", this.ExRptComputeNo);

            return reportTitles;
        }
        /// <summary>
        /// 构建标题行组织信息
        /// </summary>
        /// <param name="dyFilter">过滤信息实体</param>
        /// <returns>结果</returns>
        private string BuildHeadOrg(DynamicObject dyFilter)
        {
            // An empty organization list produces the "all organizations" text. Otherwise the
            // names are given in the user's locale and joined by ";".
            DynamicObjectCollection dycOrgList = dyFilter["OrgId"] as DynamicObjectCollection;
            if (ListUtils.IsEmpty(dycOrgList))
            {
                return ResManager.LoadKDString("全部组织", "015096000003303", SubSystemType.MFG);
            }
            else
            {
                return string.Join(";", dycOrgList.Select(e => ((e["OrgId"] as DynamicObject)["Name"]
                    as LocaleValue)[this.Context.UserLocale.LCID]));
            }
        }
        /// <summary>
        /// 构建标题行查询单据
        /// </summary>
        /// <param name="dyFilter">过滤信息实体</param>
        /// <returns>结果</returns>
        private string BuildQueryObject(DynamicObject dyFilter)
        {
            // With no document type selected, the "all documents" text is returned. Otherwise the
            // names of the selected document types are joined by ";".
            DynamicObjectCollection queryObjectList = dyFilter["QueryObject"] as DynamicObjectCollection;
            if (ListUtils.IsEmpty(queryObjectList))
            {
                return ResManager.LoadKDString("全部单据", "015096000003314", SubSystemType.MFG);
            }
            else
            {
                return string.Join(";", queryObjectList.Select(o =>
                    (o["QueryObject"] as DynamicObject)["Name"]));
            }
        }

        #region 从数据库中取数据

        /// <summary>
        /// 动态建表和写入数据库。
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="tableName"></param>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            // AnalyzeFilter must run before BuildBillArea, because it writes the compute id and
            // the material range into the same custom filter that GetFilterSql reads.
            base.BuilderReportSqlAndTempTable(filter, tableName);

            // 参数预分析Filter
            AnalyzeFilter(filter);

            // Everything in this scope works on the intermediate session table. The table is
            // dropped at the end, once its rows have been copied into the report table.
            using (new SessionScope())
            {
                // 组织编码、物料编码、单据类型、单据编号、单据日期、行号、供应商、采购员、物料例外代码、需求日期、物料、规格型号、需求数量、单位、物料日限量、物料批量、物料批对批/固定时间段、物料偏差编号、物料偏差日、物料偏差批量
                // 创建物料供需中间表
                string tmpRptTbl = DBUtils.CreateSessionTemplateTable(base.Context, "TM_PLN_MTRLSUPDMEXPRPT", GetCreateDataTableSql());

                //插入数据
                IEnumerable<DynamicObject> reportDatas = BuildBillArea(filter);
                // The intermediate table is filled by a bulk insert, with FSEQ numbered 1..n. FSEQ
                // is the key that UpdateReferenceProperty matches on.
                BuildBillInfo(reportDatas, tmpRptTbl);

                //为临时表建立索引
                AppServiceContext.DbUtils.BuildTemplateTableIndexSql(base.Context, tmpRptTbl,
                    "FMaterialId", "IDX_TM_MTRLSUPDMEXPRPT_ITEM");

                //更新物料、单位、单据、组织、BOM等引用信息
                UpdateReferenceProperty(tmpRptTbl);

                //根据报表SQL将中间表数据拷贝到报表临时表中
                KSQL_SEQ = string.Format(KSQL_SEQ, " FSEQ ");
                // The report SQL stored in the form metadata receives three values: {0} the
                // sequence expression built from FSEQ, {1} the report table and {2} the
                // intermediate table.
                string sql = (string)(this.BusinessInfo.GetForm() as SysReportForm).ReportSQL;
                sql = string.Format(sql, KSQL_SEQ, tableName, tmpRptTbl);
                AppServiceContext.DBService.Execute(base.Context, sql);
                //记录原始数据
                SysRptTmpTbl = tableName;

                //为临时表建立唯一索引（ID是排序字段，必须建立唯一索引，因为是分页显示，在取翻页数据，会出现数据不正确的情况！）
                string indexSQL = base.GetIdentityFieldIndexSQL(tableName);
                // SysRptTmpTbl is set just before this, and the base method is called directly.
                // The override below returns an empty string for this table, so the direct call is
                // what actually builds its identity index here.
                DBUtils.Execute(base.Context, indexSQL);

                //更新供应商、采购员、单据状态
                UpdateRptSrcData(filter, tableName);

                // 删除SeesionTemplateTable
                DBUtils.DropSessionTemplateTable(base.Context, tmpRptTbl);
            }
        }

        /// <summary>
        /// 为临时表建立唯一索引（因为是分页显示，在取翻页数据，会出现数据不正确的情况）
        /// </summary>
        /// <param name="tableName">需要取数的表。</param>
        /// <returns></returns>
        protected override string GetIdentityFieldIndexSQL(string tableName)
        {
            // A call made through this override for the table recorded in SysRptTmpTbl gets an
            // empty string, so no second identity index is built for it. Any other table falls
            // back to the base SQL.
            if (StringUtils.EqualsIgnoreCase(tableName, SysRptTmpTbl))
            {
                return string.Empty;
            }

            return base.GetIdentityFieldIndexSQL(tableName);
        }

        /// <summary>
        /// Fills supplier id, buyer id and document status on the report table in one MERGE keyed
        /// on FIDENTITYID. The supplier and buyer parts are included only when those columns are
        /// among the report's columns. Names are resolved afterwards by separate MERGE statements.
        /// </summary>
        private void UpdateRptSrcData(IRptParams filter, string tableName)
        {
            bool hasSupplyField = filter.FilterParameter.ColumnInfo.Any(w => StringUtils.EqualsIgnoreCase(w.Key, "FSUPPLYID"));
            bool hasPurcherField = filter.FilterParameter.ColumnInfo.Any(w => StringUtils.EqualsIgnoreCase(w.Key, "FPURCHERID"));
            StringBuilder sbSqlUpdateRptData = new StringBuilder();

            // The SQL fragments are appended in a fixed order. The supplier and buyer expressions
            // end in a comma and FDOCUMENTSTATUS does not, so the status column must stay last in
            // both the SELECT list and the SET list.
            sbSqlUpdateRptData.AppendFormat(@" 
MERGE INTO {0} U1 USING ( 
SELECT T0.FIDENTITYID AS FIDENTITYID, ", tableName)
                .AppendLine();

            // 带出供应商信息
            if (hasSupplyField)
            {
                // Each CASE branch reads the table joined for that form id. Plan orders and
                // purchase orders give the header supplier, while requisitions and subcontract
                // requisitions give the supplier from the entry row. Any other form yields NULL.
                sbSqlUpdateRptData.AppendLine(@" 
    CASE ISNULL(T0.FRELATIONFORMID, ' ')
        WHEN 'PLN_PLANORDER' THEN T2.FSUPPLIERID
        WHEN 'SIM_PLANORDER' THEN T22.FSUPPLIERID
        WHEN 'PUR_Requisition' THEN T3E.FSUGGESTSUPPLIERID
        WHEN 'PUR_PurchaseOrder' THEN T7.FSUPPLIERID
        WHEN 'SUB_SUBREQORDER' THEN T4E.FSUPPLIERID
    END AS FSUPPLYID, ");
            }

            // 带出采购员信息
            if (hasPurcherField)
            {
                // Buyer ids are taken from the plan order detail tables, the requisition entry
                // tables or the purchase order header. Every other form yields NULL.
                sbSqlUpdateRptData.AppendLine(@" 
	CASE ISNULL(T0.FRELATIONFORMID, ' ')
		WHEN 'PLN_PLANORDER' THEN T2_B.FBUYERID
		WHEN 'SIM_PLANORDER' THEN T22_B.FBUYERID
		WHEN 'PUR_Requisition' THEN T3E_S.FPURCHASERID
		WHEN 'PUR_PurchaseOrder' THEN T7.FPURCHASERID
	END AS FPURCHERID, ");
            }

            // Document status is read from the header table of the form that owns the row. Forms
            // not listed here get a NULL status.
            sbSqlUpdateRptData.AppendLine(@" 
    CASE ISNULL(T0.FRELATIONFORMID, ' ')
		WHEN 'PRD_MO' THEN T1.FDOCUMENTSTATUS
		WHEN 'PLN_PLANORDER' THEN T2.FDOCUMENTSTATUS
		WHEN 'SIM_PLANORDER' THEN T22.FDOCUMENTSTATUS
		WHEN 'PUR_Requisition' THEN T3.FDOCUMENTSTATUS
		WHEN 'SUB_SUBREQORDER' THEN T4.FDOCUMENTSTATUS
		WHEN 'STK_MISCELLANEOUS' THEN T5.FDOCUMENTSTATUS
		WHEN 'STK_TRANSFERIN' THEN T6.FDOCUMENTSTATUS
		WHEN 'PUR_PurchaseOrder' THEN T7.FDOCUMENTSTATUS
		WHEN 'PLN_REQUIREMENTORDER' THEN T8.FDOCUMENTSTATUS
		WHEN 'SIM_REQUIREMENTORDER' THEN T88.FDOCUMENTSTATUS
		WHEN 'PRD_PPBOM' THEN T9.FDOCUMENTSTATUS
		WHEN 'SUB_PPBOM' THEN T10.FDOCUMENTSTATUS
	END AS FDOCUMENTSTATUS ");

            // Each LEFT JOIN also tests the form id. A row therefore matches only the table of its
            // own document type, and ids that happen to be equal across different bill tables
            // cannot cross-match.
            sbSqlUpdateRptData.AppendFormat(@" 
    FROM {0} T0
    LEFT JOIN T_PRD_MO T1 ON T0.FRELATIONINTERID = T1.FID AND T0.FRELATIONFORMID = 'PRD_MO' 
    LEFT JOIN T_PLN_PLANORDER T2 ON T0.FRELATIONINTERID = T2.FID AND T0.FRELATIONFORMID = 'PLN_PLANORDER' 
    LEFT JOIN T_SIM_PLANORDER T22 ON T0.FRELATIONINTERID = T22.FID AND T0.FRELATIONFORMID = 'SIM_PLANORDER' 
    LEFT JOIN T_PUR_Requisition T3 ON T0.FRELATIONINTERID = T3.FID AND T0.FRELATIONFORMID = 'PUR_Requisition' 
    LEFT JOIN T_SUB_REQORDER T4 ON T0.FRELATIONINTERID = T4.FID AND T0.FRELATIONFORMID = 'SUB_SUBREQORDER' 
    LEFT JOIN T_STK_MISCELLANEOUS T5 ON T0.FRELATIONINTERID = T5.FID AND T0.FRELATIONFORMID = 'STK_MISCELLANEOUS' 
    LEFT JOIN T_STK_STKTRANSFERIN T6 ON T0.FRELATIONINTERID = T6.FID AND T0.FRELATIONFORMID = 'STK_TRANSFERIN' 
    LEFT JOIN t_PUR_POOrder T7 ON T0.FRELATIONINTERID = T7.FID AND T0.FRELATIONFORMID = 'PUR_PurchaseOrder' 
    LEFT JOIN T_PLN_REQUIREMENTORDER T8 ON T0.FRELATIONINTERID = T8.FID AND T0.FRELATIONFORMID = 'PLN_REQUIREMENTORDER' 
    LEFT JOIN T_SIM_REQUIREMENTORDER T88 ON T0.FRELATIONINTERID = T88.FID AND T0.FRELATIONFORMID = 'SIM_REQUIREMENTORDER' 
    LEFT JOIN T_PRD_PPBOM T9 ON T0.FRELATIONINTERID = T9.FID AND T0.FRELATIONFORMID = 'PRD_PPBOM' 
    LEFT JOIN T_SUB_PPBOM T10 ON T0.FRELATIONINTERID = T10.FID AND T0.FRELATIONFORMID = 'SUB_PPBOM' 
", tableName).AppendLine();

            // These entry-level joins are needed only by the supplier CASE. They must be added
            // under the same flag that added that CASE, or the SQL would refer to aliases that do
            // not exist.
            if (hasSupplyField)
            {
                sbSqlUpdateRptData.AppendLine(@" 
    LEFT JOIN T_PUR_ReqEntry T3E ON T0.FRELATIONENTRYID = T3E.FENTRYID AND T0.FRELATIONFORMID = 'PUR_Requisition' 
    LEFT JOIN T_SUB_REQORDERENTRY T4E ON T0.FRELATIONENTRYID = T4E.FENTRYID AND T0.FRELATIONFORMID = 'SUB_SUBREQORDER' ");
            }

            // These joins are needed only by the buyer CASE and follow the same rule: they are
            // added under the same flag as that CASE.
            if (hasPurcherField)
            {
                sbSqlUpdateRptData.AppendLine(@" 
    LEFT JOIN T_PLN_PLANORDER_B T2_B ON T0.FRELATIONINTERID = T2_B.FID AND T0.FRELATIONFORMID = 'PLN_PLANORDER' 
	LEFT JOIN T_SIM_PLANORDER_B T22_B ON T0.FRELATIONINTERID = T22_B.FID AND T0.FRELATIONFORMID = 'SIM_PLANORDER' 
    LEFT JOIN T_PUR_ReqEntry_S T3E_S ON T0.FRELATIONENTRYID = T3E_S.FENTRYID AND T0.FRELATIONFORMID = 'PUR_Requisition' ");
            }

            sbSqlUpdateRptData.AppendLine(@" 
    ) U2 ON U2.FIDENTITYID = U1.FIDENTITYID 
    WHEN MATCHED THEN UPDATE SET ");

            if (hasSupplyField)
            {
                sbSqlUpdateRptData.AppendLine(@" 
    U1.FSUPPLYID = U2.FSUPPLYID, ");
            }
            if (hasPurcherField)
            {
                sbSqlUpdateRptData.AppendLine(@" 
    U1.FPURCHERID = U2.FPURCHERID, ");
            }

            sbSqlUpdateRptData.AppendLine(@" 
    U1.FDOCUMENTSTATUS = U2.FDOCUMENTSTATUS ");

            // Only rows present in the report table are updated, since MATCHED rows are the only
            // ones changed.
            DBUtils.Execute(base.Context, sbSqlUpdateRptData.ToString());

            // 供应商名称
            if (hasSupplyField)
            {
                // Resolving names in a second pass lets the lookup read the supplier id just
                // written by the MERGE above.
                UpdateSupplyName(tableName);
            }

            // 采购员名称
            if (hasPurcherField)
            {
                UpdatePurcherName(tableName);
            }
        }

        /// <summary>
        /// 更新供应商名称
        /// </summary>
        /// <param name="tmpTblName">源数据表</param>
        private void UpdateSupplyName(string tmpTblName)
        {
            // Only rows with a positive supplier id take part. A supplier that has no name in the
            // user's locale gets a NULL name because of the LEFT JOIN.
            string sqlUpdateFSupplyName = string.Format(@" 
MERGE INTO {0} U1 USING ( 
    SELECT T0.FIDENTITYID, TSL.FNAME AS FSUPPLYNAME 
    FROM {0} T0 
    LEFT JOIN T_BD_SUPPLIER_L TSL ON TSL.FSUPPLIERID=T0.FSUPPLYID AND TSL.FLOCALEID={1} 
    WHERE T0.FSUPPLYID>0 
) U2 ON U2.FIDENTITYID=U1.FIDENTITYID 
WHEN MATCHED THEN UPDATE SET 
    U1.FSUPPLYNAME=U2.FSUPPLYNAME 
", tmpTblName, this.Context.UserLocale.LCID);

            DBUtils.Execute(base.Context, sqlUpdateFSupplyName);
        }

        /// <summary>
        /// 更新采购员名称
        /// </summary>
        /// <param name="tmpTblName">源数据表</param>
        private void UpdatePurcherName(string tmpTblName)
        {
            // Only rows with a positive buyer id take part. The name comes from the buyer view in
            // the user's locale, and is NULL when the view has no entry for that locale.
            string sqlUpdateFPurcName = string.Format(@" 
MERGE INTO {0} U1 USING ( 
    SELECT T0.FIDENTITYID, TBL.FNAME AS FPURCHERNAME 
    FROM {0} T0 
    LEFT JOIN V_BD_BUYER_L TBL ON TBL.FID=T0.FPURCHERID AND TBL.FLOCALEID={1} 
    WHERE T0.FPURCHERID>0 
) U2 ON U2.FIDENTITYID=U1.FIDENTITYID 
WHEN MATCHED THEN UPDATE SET 
    U1.FPURCHERNAME=U2.FPURCHERNAME 
", tmpTblName, this.Context.UserLocale.LCID);

            DBUtils.Execute(base.Context, sqlUpdateFPurcName);
        }

        /// <summary>
        /// Fills the descriptive columns of the intermediate table with a MERGE keyed on FSeq,
        /// which is unique because BuildInsertTableRow numbers the rows 1..n. Material name and
        /// model, unit precision and name, and form name come from INNER JOINs, so a row missing
        /// any of those localized records is not in the source and keeps NULL values. The
        /// organization name and BOM number come from LEFT JOINs.
        /// </summary>
        private void UpdateReferenceProperty(string tempTable)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat("/*dialect*/ MERGE INTO {0} DEST USING(SELECT T0.FSeq, T0.FRELATIONFORMID,T0.FRELATIONINTERID,T0.FRELATIONENTRYID,", tempTable);
            sql.AppendLine($"TM.FSPECIFICATION AS FMATERIALMODEL,TM.FNAME AS FMATERIALNAME,U.FPRECISION AS FPRECISION,");
            sql.AppendLine(" TU.FNAME AS FUNITNAME,META.FNAME AS FBILLNAME,T_ORG.FNAME AS FSupplyOrg,TB.FNUMBER AS FBomNumber");
            sql.AppendFormat(" FROM {0} T0 ", tempTable);
            sql.AppendFormat(" INNER JOIN T_BD_MATERIAL_L TM ON T0.FMATERIALID = TM.FMATERIALID AND TM.FLOCALEID = {0} ", this.Context.UserLocale.LCID).AppendLine();
            sql.AppendLine(" INNER JOIN T_BD_UNIT U ON T0.FUNITID = U.FUNITID ");
            sql.AppendFormat(" INNER JOIN T_BD_UNIT_L TU ON T0.FUNITID = TU.FUNITID AND TU.FLOCALEID = {0} ", this.Context.UserLocale.LCID).AppendLine();
            sql.AppendFormat(" INNER JOIN T_META_OBJECTTYPE_L META ON T0.FRELATIONFORMID = META.FID AND META.FLOCALEID = {0} ", this.Context.UserLocale.LCID).AppendLine();
            sql.AppendFormat(" LEFT JOIN T_ORG_ORGANIZATIONS_L T_ORG ON T0.FORGID = T_ORG.FORGID AND T_ORG.FLOCALEID = {0} ", this.Context.UserLocale.LCID).AppendLine();
            sql.AppendLine(" LEFT JOIN T_ENG_BOM TB ON T0.FBOMID = TB.FID) SRC ");
            sql.AppendLine(" ON (DEST.FSeq = SRC.FSeq) ");
            sql.AppendLine(" WHEN MATCHED THEN UPDATE SET ");
            sql.AppendLine(" DEST.FMATERIALMODEL = SRC.FMATERIALMODEL,");
            sql.AppendLine(" DEST.FMATERIALNAME = SRC.FMATERIALNAME, ");
            sql.AppendLine(" DEST.FPRECISION = SRC.FPRECISION, ");
            sql.AppendLine(" DEST.FUNITNAME = SRC.FUNITNAME, ");
            sql.AppendLine(" DEST.FBILLNAME = SRC.FBILLNAME, ");
            sql.AppendLine(" DEST.FSupplyOrg = SRC.FSupplyOrg, ");
            // A trailing semicolon is appended only when the database is Oracle. Other databases
            // get the MERGE with no terminator.
            sql.AppendFormat(" DEST.FBomNumber = SRC.FBomNumber{0}",
                this.Context.DatabaseType == Kingdee.BOS.DatabaseType.Oracle ? ";" : "");
            AppServiceContext.DbUtils.Execute(this.Context, sql.ToString());
        }

        /// <summary>
        /// Turns the stored composite "formId``billNo``entryId" into the text shown to the user.
        /// For example, "PUR_PurchaseOrder``CG001``5002" becomes "CG001/3" when entry 5002 has
        /// sequence 3 in FPOOrderEntry. Rows with no composite are left untouched.
        /// </summary>
        private void UpdateBillSeq(DataRow dr)
        {
            if (dr == null)
            {
                return;
            }

            string valBillNOAndSeq = dr["FBillNOAndSeq"].ToString();
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(valBillNOAndSeq))
            {
                return;
            }

            // The composite is written by BuildInsertTableRow, where the doubled backtick
            // separates the three parts.
            string[] bs = valBillNOAndSeq.Split(new[] { "``" }, StringSplitOptions.None);
            string DocName = bs[0];
            string RealBillNO = bs[1];
            string FEntryInterId = bs[2];

            FormMetadata fm = (FormMetadata)AppServiceContext.MetadataService.Load(this.Context, DocName, true);

            List<string> lstEntityField = new List<string>();
            // A form with no entry mapping shows the bill number alone.
            if (this.SelectedFields.TryGetValue(DocName, out lstEntityField) == false)
            {
                dr["FBillNOAndSeq"] = string.Format("{0}", RealBillNO);
                return;
            }

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(lstEntityField[0]))
            {
                dr["FBillNOAndSeq"] = string.Format("{0}", RealBillNO);
                return;
            }
            var entryEntity = fm.BusinessInfo.GetEntryEntity(lstEntityField[0]);
            // When the entry id is blank or the form has no entity under the mapped key, the
            // method returns and leaves the composite value as it is.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(FEntryInterId) || entryEntity == null)
            {
                return;
            }
            // 加载行
            var entryRows = MFGDataManagerUtil.LoadDataWithCache(Context, new object[] { FEntryInterId }, entryEntity.DynamicObjectType, false);
            // An entry id that loads no row, such as the "0" written for a missing entry id, falls
            // back to the bill number alone.
            if (ListUtils.IsEmpty(entryRows))
            {
                dr["FBillNOAndSeq"] = string.Format("{0}", RealBillNO);
                return;
            }
            // The row number comes from the entity's sequence property on the first loaded row.
            int seqValue = entryEntity.SeqDynamicProperty.GetValue<int>(entryRows.First());

            dr["FBillNOAndSeq"] = string.Format("{0}/{1}", RealBillNO, seqValue);
        }

        /// <summary>
        /// 组织生成报表数据临时表的SQL语句
        /// </summary>
        /// <returns>SQL语句</returns>
        private string GetCreateDataTableSql()
        {
            // Column list for the intermediate session table. The DataTable from BuildInsertTable
            // must use a subset of these names. Columns that exist only here, such as FPrecision,
            // FDOCUMENTSTATUS and the supplier and buyer fields, are filled later by SQL.
            StringBuilder sql = new StringBuilder();
            sql.AppendLine($@" ( 
FRELATIONFORMID	varchar(36),
FRELATIONINTERID varchar(36),
FRELATIONENTRYID varchar(36),
FSEQ int,
FOrgId int,
FSupplyOrg nvarchar(255),
FBillName nvarchar(255),
FBillNO nvarchar(80),
FBillNOAndSeq nvarchar(100),
FMaterialId int,
FMaterialNumber nvarchar(80),
FMaterialName nvarchar(255),
FMaterialModel nvarchar(510),
FUnitId int,
FPrecision int,
FUnitName varchar(80),
FBomId int,
FBomNumber nvarchar(255),
FMtoNo nvarchar(255),
FAuxPropId int,
FAuxPropName nvarchar(255),
FDOCUMENTSTATUS char(1),
FSUPPLYID int,
FSUPPLYNAME nvarchar(255),
FPURCHERID int,
FPURCHERNAME nvarchar(255),
FPlanQty decimal(23,10),
FExpCode varchar(36),
FExpInfoDescription nvarchar(510),
FPlanDate datetime,
FProposalDate datetime,
FPlanFinishDate datetime,
FAdjustDay int,
FProposalFinishDate datetime,
FProposalQty decimal(23,10)
) ");
            return sql.ToString();
        }

        /// <summary>
        /// 生成表
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <returns></returns>
        private DataTable BuildInsertTable(string tableName)
        {
            // The DataTable is named after the session table, and BulkInserts receives only this
            // table, so the name is what tells it where to insert. Integer ids use long and
            // quantities use decimal, matching the int and decimal columns of the SQL definition.
            DataTable table = new DataTable(tableName);
            DataColumn column = new DataColumn("FRELATIONFORMID", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FRELATIONINTERID", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FRELATIONENTRYID", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FSEQ", typeof(long));
            table.Columns.Add(column);
            column = new DataColumn("FOrgId", typeof(long));
            table.Columns.Add(column);
            column = new DataColumn("FSupplyOrg", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FBillName", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FBillNO", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FBillNOAndSeq", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FMaterialId", typeof(long));
            table.Columns.Add(column);
            column = new DataColumn("FMaterialNumber", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FMaterialName", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FMaterialModel", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FUnitId", typeof(long));
            table.Columns.Add(column);
            column = new DataColumn("FUnitName", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FBomId", typeof(long));
            table.Columns.Add(column);
            column = new DataColumn("FBomNumber", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FMtoNo", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FAuxPropId", typeof(long));
            table.Columns.Add(column);
            column = new DataColumn("FAuxPropName", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FPlanQty", typeof(decimal));
            table.Columns.Add(column);
            column = new DataColumn("FExpCode", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FExpInfoDescription", typeof(string));
            table.Columns.Add(column);
            column = new DataColumn("FPlanDate", typeof(DateTime));
            table.Columns.Add(column);
            column = new DataColumn("FProposalDate", typeof(DateTime));
            table.Columns.Add(column);
            column = new DataColumn("FPlanFinishDate", typeof(DateTime));
            table.Columns.Add(column);
            column = new DataColumn("FAdjustDay", typeof(long));
            table.Columns.Add(column);
            column = new DataColumn("FProposalFinishDate", typeof(DateTime));
            table.Columns.Add(column);
            column = new DataColumn("FProposalQty", typeof(decimal));
            table.Columns.Add(column);
            return table;
        }

        /// <summary>
        ///     构建单据所在区域
        /// </summary>
        /// <param name="filter">报表过滤信息</param>
        private IEnumerable<DynamicObject> BuildBillArea(IRptParams filter)
        {
            // Returns the distinct source-document keys (form, header id, entry id) of the
            // exception records that pass the filter. GetFilterSql must run first: it sets
            // ExRptComputeId, which the next line reads.
            string tmpTblSql = string.Empty;
            List<SqlParam> sqlParams = new List<SqlParam>();

            string filterSql = GetFilterSql(filter, out sqlParams, out tmpTblSql);
            // The compute-id condition goes inside the subquery on T0. When a compute id was
            // chosen by the user, GetFilterSql also adds one on the outer T.FCOMPUTEID. When no
            // run is found at all, neither condition exists and every run's exceptions qualify.
            string exCompID = (ObjectUtils.IsNullOrEmptyOrWhiteSpace(ExRptComputeId) ? "" : " AND T0.FCOMPUTEID=@ExComputeId");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(ExRptComputeId))
            {
                sqlParams.Add(new SqlParam("@ExComputeId", KDDbType.String, ExRptComputeId));
            }

            var sbSql = new StringBuilder();
            sbSql.AppendLine(" select distinct T.FRELATIONFORMID,T.FRELATIONINTERID,T.FRELATIONENTRYID,T.FMATERIALNUMBER,T.FMATERIALMASTERID ");
            sbSql.AppendLine(" from (select T0.FRELATIONFORMID,T0.FRELATIONINTERID,T0.FRELATIONENTRYID,TM.FUSEORGID as FORGID, ");
            // For exception type '10', the adjustment type of the joined net-adjust row is used,
            // so both type '10' rows and plain exception rows can be matched by one FADJTYPE IN
            // filter.
            sbSql.AppendLine(" CASE WHEN T0.FEXCEPTIONTYPE = '10' THEN T1.FADJTYPE ELSE T0.FEXCEPTIONTYPE END AS FADJTYPE,TM.FMASTERID AS FMATERIALMASTERID, ");
            sbSql.AppendLine(" TM.FNUMBER AS FMATERIALNUMBER,T0.FCOMPUTEID  from T_MRP_EXCEPTIONDATA T0 ");
            sbSql.AppendLine(" left join T_MRP_NETADJUSTDATA T1 ON T0.FENTRYID = T1.FENTRYID ");
            sbSql.AppendLine(" LEFT JOIN T_BD_MATERIAL TM ON T0.FMATERIALID = TM.FMATERIALID ");
            // When more than ten material masters are selected, this adds the join to the
            // table-valued parameter. It must come after the T_BD_MATERIAL join because it refers
            // to TM.FMASTERID.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(tmpTblSql))
            {
                sbSql.AppendLine(tmpTblSql);
            }
            // The ISNULL keeps exceptions that have no net-adjust row, while excluding those whose
            // adjustment belongs to MRP_PLANORDER.
            sbSql.AppendFormat(" where ISNULL(T1.FRelationFormId, ' ') <> 'MRP_PLANORDER' {0} ) T ", exCompID);
            sbSql.AppendFormat(" where 1=1 {0}", filterSql);
            return AppServiceContext.DbUtils.ExecuteDynamicObject(Context, sbSql.ToString(), sqlParams.ToArray());
        }

        /// <summary>
        /// 加载并插入例外记录到中间表
        /// </summary>
        /// <param name="reportData">例外记录 </param>
        /// <param name="tableName">中间表名</param>
        private void BuildBillInfo(IEnumerable<DynamicObject> reportData, string tableName)
        {
            //加载例外表
            FormMetadata exceptionMetaData = (FormMetadata)AppServiceContext.MetadataService.Load(Context, "PLN_MRPCALCBILL", true);
            // Loads the exception entries of the chosen run (every run when ExRptComputeId is
            // empty) as ExceptionData views. It groups them by source document and appends one
            // DataTable row per exception, or per adjustment, for each key returned by
            // BuildBillArea. All rows then go in through one bulk insert.
            Entity entity = exceptionMetaData.BusinessInfo.GetEntity("FExceptionEntity");
            // The compute id is placed in the SQL text with its single quotes doubled, since this
            // load call takes only a SQL string.
            string strWhere = (ObjectUtils.IsNullOrEmptyOrWhiteSpace(ExRptComputeId)) ? "" : $" WHERE FCOMPUTEID='{ExRptComputeId.Replace("'", "''")}'";
            string strSql = $"SELECT FENTRYID FROM T_MRP_EXCEPTIONDATA {strWhere} ";
            var exceptionDatas = MFGDataManagerUtil.LoadDataWithCache(Context, entity.DynamicObjectType,
                strSql, false);

            //按关联单据分组例外记录
            Dictionary<string, IGrouping<string, DynamicObject>> exceptionDataDict = exceptionDatas.GroupBy((DynamicObject o) =>
            {
                // The key is "formId_interId_entryId" with each part trimmed, for example
                // "PRD_MO_100001_100002". It must be built exactly like the lookup key below, or
                // no document would find its exceptions.
                ExceptionData exceptionRowView = (ExceptionData)o;
                return $"{exceptionRowView.RelationFormId_Id.Trim()}_{exceptionRowView.RelationInterId.Trim()}_{exceptionRowView.RelationEntryId.Trim()}";
            }).ToDictionary((IGrouping<string, DynamicObject> o) => o.Key);

            DataTable table = BuildInsertTable(tableName);
            foreach (DynamicObject reportRow in reportData)
            {
                //重构例外报表头表
                string reportRelationInterId = reportRow["FRELATIONINTERID"].ToString().Trim();
                // Report keys with no header id, or with the id "0", point to no generated
                // document and are skipped.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(reportRelationInterId)
                    || reportRelationInterId == "0")//没有生成需求单
                {
                    continue;
                }

                IGrouping<string, DynamicObject> exceptionData;
                string key = $"{reportRow["FRELATIONFORMID"].ToString().Trim()}_{reportRelationInterId}_{reportRow["FRELATIONENTRYID"].ToString().Trim()}";
                if (exceptionDataDict.TryGetValue(key, out exceptionData))
                {
                    // Exceptions of one document are written in ExceptionType order, so rows of
                    // the same type sit next to each other in FSEQ order.
                    IList<DynamicObject> exceptionDatasOrdered = exceptionData.OrderBy(o => o.GetDynamicValue<string>("ExceptionType")).ToList();// 此处排序以后便于对比差异。
                    foreach (ExceptionData exceptionRowView in exceptionDatasOrdered)
                    {
                        BuildInsertTableRow(reportRow, exceptionRowView, table);
                    }
                }
            }
            // FSEQ values were given while the rows were appended, so after this insert they run
            // 1..n in the intermediate table.
            AppServiceContext.DbUtils.BulkInserts(base.Context, table);// Bulk BCP
        }

        /// <summary>
        /// 构建一个插入表的行DataRow。
        /// </summary>
        /// <param name="reportRow">例外报表记录</param>
        /// <param name="exceptionRowView">例外记录</param>
        /// <param name="table">缓存表</param>
        private void BuildInsertTableRow(DynamicObject reportRow, ExceptionData exceptionRowView, DataTable table)
        {
            // 报表扩展行头数据
            string relationFormId = reportRow["FRELATIONFORMID"].ToString().Trim();
            // Copies the document key from the report row and the material, organization, unit,
            // BOM, aux property, quantity and MTO number from the exception. These values are the
            // same for every row this call adds.
            string reportRelationInterId = reportRow["FRELATIONINTERID"].ToString().Trim();
            // A missing entry id is stored as "0", so the composite in FBillNOAndSeq always has
            // three parts.
            string FRELATIONENTRYID = ObjectUtils.IsNullOrEmptyOrWhiteSpace(reportRow["FRELATIONENTRYID"])
                ? "0" : reportRow["FRELATIONENTRYID"].ToString().Trim();
            // 例外记录扩展行头数据
            long materialId = exceptionRowView.MaterialId;
            long orgId = exceptionRowView.OrgId;
            string materialNumber = reportRow["FMATERIALNUMBER"].ToString();
            string mtoNo = exceptionRowView.MTONO;
            string FBillNO = exceptionRowView.RelationBillNo;
            // Packs the form id, bill number and entry id with a doubled backtick. UpdateBillSeq
            // splits on that separator to rebuild "billNo/seq" when the page is read.
            string FBillNOAndSeq = $"{reportRow["FRELATIONFORMID"].ToString().Trim()}``{exceptionRowView.RelationBillNo}``{FRELATIONENTRYID}";
            //例外记录扩展行体数据
            long baseUnitId = exceptionRowView.BaseUnitId;
            long auxPropId = exceptionRowView.AuxPropId;
            long bomId = exceptionRowView.BomId;
            decimal planQty = exceptionRowView.BaseBillQty;

            //FExceptionType
            string FExpInfoDescription;
            string FExpCode;

            // An exception with adjustment records produces one row per record, ordered by
            // AdjType. An exception without them produces a single row.
            if (!ListUtils.IsEmpty(exceptionRowView.MrpAdjustDataList)) // 有调整记录的例外单据，其他类型的例外单据MrpAdjustDataList为空。
            {
                //生成提前、推迟的例外行
                List<MrpAdjustData> mrpAdjustDataList = exceptionRowView.MrpAdjustDataList.OrderBy(o => o.AdjType).ToList();
                foreach (MrpAdjustData mrpAdjustData in mrpAdjustDataList)
                {
                    // Only for the advance/delay adjustment group is the code and text taken from
                    // each adjustment record. Every other exception takes them from the exception
                    // itself, so its adjustment rows share one code and differ only in dates, days
                    // and quantities.
                    if (exceptionRowView.ExceptionType.Equals(Enums.PLN_MrpException.MrpExceptionGroup.提前推迟调整.ToString("d")))
                    {
                        FExpInfoDescription = MFGReportUtil.GetExceptionShowForReport(mrpAdjustData.DataEntity, out FExpCode, true);
                    }
                    else
                    {
                        FExpInfoDescription = MFGReportUtil.GetExceptionShowForReport(exceptionRowView.DataEntity, out FExpCode);
                    }

                    //用于报表标题filter，需要报表过滤例外信息返回空
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(FExpCode)
                        && !FilterExceptionTypes.Contains(FExpCode))
                    {
                        continue;
                    }

                    DataRow dataRow = table.NewRow();
                    dataRow.BeginEdit();
                    dataRow["FRELATIONFORMID"] = relationFormId;
                    dataRow["FRELATIONINTERID"] = reportRelationInterId;
                    dataRow["FRELATIONENTRYID"] = FRELATIONENTRYID;
                    // Rows.Count is read before the row is added, so the table's rows are numbered
                    // 1, 2, 3, … in the order they are appended across every call.
                    dataRow["FSEQ"] = table.Rows.Count + 1;
                    dataRow["FMaterialId"] = materialId;
                    dataRow["FMaterialNumber"] = materialNumber;
                    dataRow["FPlanQty"] = planQty;
                    dataRow["FMtoNo"] = mtoNo;
                    dataRow["FOrgId"] = orgId;
                    dataRow["FBillNO"] = FBillNO;
                    dataRow["FBillNOAndSeq"] = FBillNOAndSeq;
                    dataRow["FUnitId"] = baseUnitId;
                    dataRow["FAuxPropId"] = auxPropId;
                    dataRow["FBomId"] = bomId;
                    // Dates that are not set are left as DBNull in the DataTable instead of being
                    // given a default value.
                    if (mrpAdjustData.StartDate != null)
                    {
                        dataRow["FPlanDate"] = mrpAdjustData.StartDate;
                    }
                    if (mrpAdjustData.AdjStartDate != null)
                    {
                        dataRow["FProposalDate"] = mrpAdjustData.AdjStartDate;
                    }
                    if (mrpAdjustData.Datetime != null)
                    {
                        dataRow["FPlanFinishDate"] = mrpAdjustData.Datetime;
                    }
                    if (mrpAdjustData.AdjDatetime != null)
                    {
                        dataRow["FProposalFinishDate"] = mrpAdjustData.AdjDatetime;
                    }
                    dataRow["FAdjustDay"] = mrpAdjustData.AdjDays;
                    dataRow["FProposalQty"] = mrpAdjustData.BaseAdjQty;
                    dataRow["FExpCode"] = FExpCode;
                    dataRow["FExpInfoDescription"] = FExpInfoDescription;
                    dataRow.EndEdit();
                    table.Rows.Add(dataRow);
                }
            }
            // 没有提前推迟这种调整记录的情况，只有一条例外记录。
            else
            {
                // 普通单据的例外信息
                FExpInfoDescription = MFGReportUtil.GetExceptionShowForReport(exceptionRowView.DataEntity, out FExpCode);

                //用于报表标题filter，需要报表过滤例外信息返回空
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(FExpCode)
                    && !FilterExceptionTypes.Contains(FExpCode))
                {
                    // The single exception row is skipped when its code is filtered out. There is
                    // nothing else to add for this exception.
                    return;
                }

                DataRow dataRow = table.NewRow();
                dataRow.BeginEdit();
                dataRow["FRELATIONFORMID"] = relationFormId;
                dataRow["FRELATIONINTERID"] = reportRelationInterId;
                dataRow["FRELATIONENTRYID"] = FRELATIONENTRYID;
                // The same running numbering as the adjustment branch, so FSEQ stays unique across
                // the whole table.
                dataRow["FSEQ"] = table.Rows.Count + 1;
                dataRow["FPlanQty"] = planQty;
                dataRow["FMaterialId"] = materialId;
                dataRow["FMaterialNumber"] = materialNumber;
                dataRow["FMtoNo"] = mtoNo;
                dataRow["FOrgId"] = orgId;
                dataRow["FBillNO"] = FBillNO;
                dataRow["FBillNOAndSeq"] = FBillNOAndSeq;
                dataRow["FUnitId"] = baseUnitId;
                dataRow["FAuxPropId"] = auxPropId;
                dataRow["FBomId"] = bomId;
                dataRow["FExpCode"] = FExpCode;
                dataRow["FExpInfoDescription"] = FExpInfoDescription;
                dataRow.EndEdit();
                table.Rows.Add(dataRow);
            }
        }
        #endregion

        #region 从数据表取数据动态拼接SQL

        /// <summary>
        /// 加载报表数据
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        protected override DataTable GetReportData(string tablename, IRptParams filter)
        {
            // Each page request reads only its own rows from the report table.
            return GetThisRptPageData(tablename, filter);
        }

        /// <summary>
        /// 取当前分页的数据
        /// </summary>
        /// <param name="tablename">数据表</param>
        /// <param name="filter">过滤参数</param>
        /// <returns>报表结果集</returns>
        private DataTable GetThisRptPageData(string tablename, IRptParams filter)
        {
            // 取出数据
            string sqlDataPage = string.Format(@" SELECT * FROM {0} WHERE {1}  {2} ORDER BY {1} ASC ",
                tablename,// 表名
                this.ReportProperty.IdentityFieldName,// "FIDENTITYID"
                (filter.EndRow == -1 ? string.Format(" >={0} ", filter.StartRow) : string.Format(" BETWEEN {0} AND {1} ", filter.StartRow, filter.EndRow)));

            // The rows are selected by identity field. For example, StartRow 51 and EndRow 100
            // give "FIDENTITYID BETWEEN 51 AND 100", while EndRow -1 reads every row from StartRow
            // on.
            DataSet ds = AppServiceContext.DbUtils.ExecuteDataSet(this.Context, sqlDataPage);
            DataTable res = ds.Tables[0];

            if (res == null || res.Rows.Count == 0)
            {
                return res;
            }

            // 逐行填写辅助属性名称并更新单据编号/分录序号
            for (int i = 0; i < res.Rows.Count; i++)
            {
                DataRow row = res.Rows[i];
                // Aux property names are looked up row by row, and only for positive ids. Rows
                // with id 0 keep their stored name.
                long auxPropId = Convert.ToInt64(row["FAuxPropId"]);
                if (auxPropId > 0)
                {
                    string auxPropName = AppServiceContext.AuxService.GetAuxName(this.Context, auxPropId, null);
                    row["FAuxPropName"] = auxPropName;
                }

                // The composite bill number is rewritten only in this page's DataTable. The stored
                // table keeps the composite, so every page read converts it again.
                UpdateBillSeq(row);
            }

            return res;
        }

        /// <summary>
        /// 清空重复行的某些字段的数据
        /// </summary>
        /// <param name="dataRow">报表数据</param>
        private void ClearRepeatRowField(DataRow dataRow)
        {
            // Blanks the descriptive text of a row and zeroes its aux property and planned
            // quantity. FMaterialName and FMaterialModel are cleared twice, with the same result.
            dataRow["FSupplyOrg"] = string.Empty;
            dataRow["FBillName"] = string.Empty;
            dataRow["FBillNOAndSeq"] = string.Empty;
            dataRow["FMaterialNumber"] = string.Empty;
            dataRow["FMaterialName"] = string.Empty;
            dataRow["FMaterialModel"] = string.Empty;
            dataRow["FUnitName"] = string.Empty;
            dataRow["FBomNumber"] = string.Empty;
            dataRow["FMtoNo"] = string.Empty;
            dataRow["FMaterialName"] = string.Empty;
            dataRow["FMaterialModel"] = string.Empty;

            dataRow["FAuxPropId"] = 0;
            dataRow["FPlanQty"] = 0m;
        }
        /// <summary>
        /// 取过滤SQL
        /// </summary>
        /// <param name="filter">报表过滤参数</param>
        /// <param name="sqlParams">SQL参数</param>
        /// <param name="tmpTblSql">SQLTMP</param>
        /// <returns></returns>
        private string GetFilterSql(IRptParams filter, out List<SqlParam> sqlParams, out string tmpTblSql)
        {
            // Builds the outer WHERE clauses on the subquery alias T, plus any extra join text for
            // the material masters. It also sets ExRptComputeId, ExRptComputeNo and possibly
            // FilterExceptionTypes, which BuildBillArea, BuildBillInfo, BuildInsertTableRow and
            // the title read afterwards.
            DynamicObject dyFilter = filter.FilterParameter.CustomFilter;
            StringBuilder sbSql = new StringBuilder();
            sqlParams = new List<SqlParam>();
            StringBuilder sbTmpTbl = new StringBuilder(); //用于数据量较大时处理关联查询
            tmpTblSql = string.Empty;

            // 组织过滤
            IEnumerable<object> dycOrgList = (dyFilter["OrgId"] as DynamicObjectCollection).Select(e => e["OrgId_Id"]);
            if (!ListUtils.IsEmpty(dycOrgList))
            {
                // Organization ids are joined straight into an IN list, for example "AND T.FORGID
                // IN (1,100)".
                sbSql.AppendFormat(" AND T.FORGID IN ({0}) ", string.Join(",", dycOrgList));
            }

            // 查询单据过滤
            IEnumerable<object> queryObjList = (dyFilter["QueryObject"] as DynamicObjectCollection).Select(e => $"'{Convert.ToString(e["QueryObject_Id"]).Replace("'", "''")}'");
            if (!ListUtils.IsEmpty(queryObjList))
            {
                sbSql.AppendFormat(" AND T.FRELATIONFORMID IN ({0}) ", string.Join(",", queryObjList));
            }
            // 物料范围
            if (!ObjectUtils.IsNullOrEmpty(dyFilter["MaterialBegin"]))
            {
                // The material range compares material numbers as strings through parameters.
                // AnalyzeFilter sets both ends to the first and last number of one master when
                // drilling down.
                sbSql.Append(" AND T.FMATERIALNUMBER >= @MaterialBegin ");
                sqlParams.Add(new SqlParam("@MaterialBegin", KDDbType.String, ((dyFilter["MaterialBegin"] as DynamicObject)["Number"]).ToString()));
            }
            if (!ObjectUtils.IsNullOrEmpty(dyFilter["MaterialEnd"]))
            {
                sbSql.Append(" AND T.FMATERIALNUMBER <= @MaterialEnd ");
                sqlParams.Add(new SqlParam("@MaterialEnd", KDDbType.String, ((dyFilter["MaterialEnd"] as DynamicObject)["Number"]).ToString()));
            }
            DynamicObjectCollection dycMtrlList = dyFilter.GetDynamicValue<DynamicObjectCollection>("MaterialIds");
            List<long> mtrlMasterIds = new List<long>();
            if (!ListUtils.IsEmpty(dycMtrlList))
            {
                // 成品物料主Id
                mtrlMasterIds = dycMtrlList.Select(s => s.GetDynamicValue<DynamicObject>("MaterialIds").GetDynamicValue<long>("MsterId")).Distinct().ToList();
            }

            if (!ListUtils.IsEmpty(mtrlMasterIds))
            {
                long[] arrayMtrlMasterIds = mtrlMasterIds.Distinct().ToArray();

                // 物料主Id过滤
                if (arrayMtrlMasterIds.Length == 1)
                {
                    sbSql.AppendFormat(" AND T.FMATERIALMASTERID={0} ", arrayMtrlMasterIds.First()).AppendLine();
                }
                else if (arrayMtrlMasterIds.Length <= 10)
                {
                    sbSql.AppendFormat(" AND T.FMATERIALMASTERID IN ({0}) ", string.Join(",", arrayMtrlMasterIds)).AppendLine();
                }
                else
                {
                    string tbl = StringUtils.GetSqlWithCardinality(arrayMtrlMasterIds.Length, "@MaterialMasterId", 1, true);
                    sbTmpTbl.AppendFormat(" INNER JOIN {0} TTMM ON TTMM.FID=TM.FMASTERID ", tbl).AppendLine();

                    sqlParams.Add(new SqlParam("@MaterialMasterId", KDDbType.udt_inttable, arrayMtrlMasterIds));
                }
            }
            // Stays empty unless the table-parameter branch ran. BuildBillArea appends it only
            // when it is not empty.
            tmpTblSql = sbTmpTbl.ToString();
            // 例外类型过滤
            string val = dyFilter["ExceptionType"].ToString();
            if (!string.IsNullOrWhiteSpace(val))
            {
                string[] exceptionTypes = val.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                // For example, "10,20" becomes " AND T.FADJTYPE IN ('10','20')", and the same
                // codes replace FilterExceptionTypes for the row-level check.
                sbSql.AppendFormat(" AND T.FADJTYPE IN ('{0}') ", string.Join("','", exceptionTypes.Select(s => s.Replace("'", "''"))));
                this.FilterExceptionTypes = new HashSet<string>(exceptionTypes);
            }

            // 按运算取值
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dyFilter["ComputeId"]))
            {
                // An explicit run is filtered on the outer query here and on the inner query in
                // BuildBillArea. Its bill number becomes the title's MRP bill number.
                this.ExRptComputeId = dyFilter.GetDynamicValue<string>("ComputeId");
                this.ExRptComputeNo = dyFilter.GetDynamicValue<string>("MrpBillNo");
                sbSql.Append(" AND T.FCOMPUTEID = @ComputeId ");
                sqlParams.Add(new SqlParam("@ComputeId", KDDbType.String, Convert.ToString(dyFilter["ComputeId"])));
            }
            else
            {
                // 最近运算
                Dictionary<string, string> dicLastComputeIds = AppServiceContext.GetService<IMrpComputeService>().GetLatestMrpResultId(Context);
                if (!ListUtils.IsEmpty(dicLastComputeIds))
                {
                    // With no run chosen, the first entry of the latest-results map supplies the
                    // run id and bill number. If the map is empty, both stay as they were and no
                    // run condition is applied.
                    var dicLastComputeId = dicLastComputeIds.FirstOrDefault();
                    this.ExRptComputeId = dicLastComputeId.Key;
                    this.ExRptComputeNo = dicLastComputeId.Value;
                }
            }
            return sbSql.ToString();
        }

        #endregion
        /// <summary>
        /// 参数预分析Filter
        /// </summary>
        /// <param name="filter"></param>
        private void AnalyzeFilter(IRptParams filter)
        {
            // 从供需报表钻取时，按父报表的运算和选中物料更改查询条件
            if (filter.CustomParams != null && filter.CustomParams.Count > 0
            && filter.CustomParams.ContainsKey("ParentFormId")
            && object.Equals("PLN_MtrlSupplyDemandRpt", filter.CustomParams["ParentFormId"]) //非供需报表不处理
            && filter.CustomParams.ContainsKey("ParentReportCurrentRow") //双击钻取功能
                )
            {
                // Runs only when drilled into from PLN_MtrlSupplyDemandRpt with a selected parent
                // row. The parent filter and row are read once and kept in fields. The run id and
                // bill number are copied into this report's filter, and the material range is set
                // to the selected material's master.
                if (dyParentReportFilter == null && filter.CustomParams.ContainsKey("ParentReportFilter"))
                {

                    dyParentReportFilter = filter.GetParentReportFilter().CustomFilter;
                }
                if (dicParentReportCurrentRow == null && filter.CustomParams.ContainsKey("ParentReportCurrentRow"))
                {
                    dicParentReportCurrentRow = filter.GetParentReportCurrentRow();
                }
                DynamicObject dyFilter = filter.FilterParameter.CustomFilter;
                // GetFilterSql then sees this compute id and filters on that run instead of the
                // latest one.
                dyFilter["ComputeId"] = dyParentReportFilter.GetDynamicObjectItemValue<string>("ComputeId", string.Empty);
                dyFilter["MrpBillNo"] = dyParentReportFilter.GetDynamicObjectItemValue<string>("MrpBillNo", string.Empty);


                if (dicParentReportCurrentRow == null) return;
                // The parent row carries the material master id. The lowest and highest material
                // numbers under that master become the begin and end of the range.
                long materialMasterId = Convert.ToInt64(dicParentReportCurrentRow["FMATERIALMASTERID"]);
                DynamicObjectType dynamicObjectType = ((AppServiceContext.MetadataService.Load(this.Context, "BD_MATERIAL", true) as FormMetadata)).BusinessInfo.GetDynamicObjectType();
                string firstMaterialSql = $"SELECT TOP 1 FMATERIALID FROM T_BD_MATERIAL WHERE FMASTERID = {materialMasterId} ORDER BY FNUMBER";
                string lastMaterialSql = $"SELECT TOP 1 FMATERIALID FROM T_BD_MATERIAL WHERE FMASTERID = {materialMasterId} ORDER BY FNUMBER DESC";
                // Each query returns the first material id under that master, ordered by number
                // ascending or descending, with 0 as the default when nothing is found.
                long materialBeginId = DBUtils.ExecuteScalar<long>(this.Context, firstMaterialSql, 0);
                long materialEndId = DBUtils.ExecuteScalar<long>(this.Context, lastMaterialSql, 0);
                DynamicObject materialBegin = AppServiceContext.ViewService.LoadSingle(this.Context, materialBeginId, dynamicObjectType);
                DynamicObject materialEnd = AppServiceContext.ViewService.LoadSingle(this.Context, materialEndId, dynamicObjectType);
                // The objects and their _Id fields are both set, so BuildRptTitle and GetFilterSql
                // read the same material range.
                dyFilter["MaterialBegin"] = materialBegin;
                dyFilter["MaterialBegin_Id"] = materialBegin.GetDynamicObjectItemValue<long>("Id");
                dyFilter["MaterialEnd"] = materialEnd;
                dyFilter["MaterialEnd_Id"] = materialEnd.GetDynamicObjectItemValue<long>("Id");
            }
        }
    }
}
