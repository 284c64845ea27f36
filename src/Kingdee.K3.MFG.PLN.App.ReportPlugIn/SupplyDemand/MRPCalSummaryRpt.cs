/*
 * Builds the MRP calculation summary report for one compute run. BuilderReportSqlAndTempTable
 * copies the run's demand and supply rows into temporary tables and reshapes them in a session
 * table, where FISGROUP marks raw rows ('0'), per-document sums ('2') and display rows ('1'). Only
 * the '1' rows are copied into the framework's report table. GetFilterString turns the user's
 * filter into joins and AND-prefixed conditions that every insert query shares. Display rows then
 * get attribute captions, master ids and a running stock balance per dimension from
 * UpdateRptCalData. ComputeId, IsExpandLower and ExpMtrlMasterIds are instance state read by later
 * steps, so the call order in BuildDatasSql matters.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using static Kingdee.BOS.Core.Enums.BOSEnums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.ServiceHelper;
using Kingdee.K3.Core.MFG.ENG.BomExpand;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.Core.MFG.PRD.ParamOption;
using Kingdee.K3.MFG.App;
using Kingdee.K3.MFG.Contracts.ENG;
using Kingdee.K3.MFG.Contracts.PLN;
using Kingdee.K3.MFG.Contracts.PRD;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.MFG.PLN.App.ReportPlugIn.SupplyDemand
{
    /// <summary>
    /// MRP运算结果汇总表服务端插件
    /// </summary>
    [DisplayName("MRP运算结果汇总表")]
    [Description("MRP运算结果汇总表服务端插件")]
    public class MRPCalSummaryRpt : BaseControlRpt
    {
        #region 参数
        /// <summary>
        /// 临时需求表
        /// </summary>
        private string TmpMrpDemandTbl = string.Empty;

        /// <summary>
        /// 临时供应表
        /// </summary>
        private string TmpMrpSupplyTbl = string.Empty;

        /// <summary>
        /// Name of the session table created in BuilderReportSqlAndTempTable. Every Fill and Update
        /// step in BuildDatasSql writes into it, and GetSafeStock reads it. It is dropped at the
        /// end of the same SessionScope, so nothing may use it after that point.
        /// </summary>
        private string tmpDetailTbl = string.Empty;
        /// <summary>
        /// Name of the framework's report table. It is recorded right after the SELECT INTO and
        /// before the index SQL runs, so the GetIdentityFieldIndexSQL override can recognise this
        /// table and return no SQL for it.
        /// </summary>
        private string SysRptTmpTbl = string.Empty;
        /// <summary>
        /// 运算标识
        /// </summary>
        private string ComputeId { get; set; }
        /// <summary>
        /// 汇总类型
        /// </summary>
        private string SumType = string.Empty;
        /// <summary>
        /// 是否展开子件
        /// </summary>
        private bool IsExpandLower = false;

        /// <summary>
        /// 仅显示汇总行
        /// </summary>
        private bool IsOnlyShowSumLine = false;

        /// <summary>
        ///  安全库存
        /// </summary>
        private Dictionary<string, DynamicObject> DicSafeStock
        {
            // Filled by GetSafeStock with keys shaped material_bom_mto_aux_ with an empty date
            // segment, so UpdateRptCalData looks it up with GetDimensionKey(row, false). There is
            // one entry per key, and duplicate safe-stock rows are already summed into it.
            get; set;
        }

        /// <summary>
        /// 展开子件获取的物料
        /// </summary>
        private List<long> ExpMtrlMasterIds = new List<long>();

        /// <summary>
        /// 是否显示无汇总行
        /// </summary>
        private bool ShowNoDemandMtrl
        {
            // Read from the filter with a default of true. When false, GetSelectWhereSqlByDemand
            // fills HasDemandMtrlIds, and only those materials reach the '2' rows built by
            // FillDetailMidTempTblData.
            get; set;
        }

        /// <summary>
        /// 有汇总物料
        /// </summary>
        private long[] HasDemandMtrlIds { get; set; }

        /// <summary>
        /// 是否显示所有计算的物料
        /// </summary>
        private bool ShowAllCalMtrl
        {
            // Defaults to false. When true, FillDetailTblData runs GetSelectWhereSqlByMtrl last,
            // which adds zero-quantity rows for calculated materials of the run that still have no
            // demand or supply row.
            get; set;
        }

        /// <summary>
        /// Cache behind InvDateKsqlStr. It stays blank until the first read.
        /// </summary>
        private string _InvDateKsqlStr { get; set; }

        /// <summary>
        /// KSQL timestamp literal used as the date of inventory-type rows: demand sources 'C' and
        /// 'D', supply source 'R' and MTO inventory rows. UpdateDetailTblStockRowDemandDate also
        /// uses it as the value to skip when it looks for the earliest real date of a dimension.
        /// </summary>
        private string InvDateKsqlStr
        {
            get
            {
                // Computed on the first read and reused afterwards. ComputeId must already be set
                // at that point, because the log lookup below uses it, and a later change of
                // ComputeId does not refresh the cached text.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(_InvDateKsqlStr))
                {
                    // With this planning parameter on, inventory rows are dated at the creation
                    // date of the run's MRP log. With it off, they all get one fixed literal.
                    bool invSupplyDateSetCD = AppServiceContext.CommonService.GetSystemProfile<bool>(this.Context, 0L, "MFG_PLNParam", "InvSupplyDateSetCD", false);
                    if (invSupplyDateSetCD)
                    {
                        string strSql = " SELECT FCREATEDATE FROM T_PLN_MRPLOG WHERE FCOMPUTEID=@ComputeId ";
                        SqlParam para = new SqlParam("@ComputeId", Kingdee.BOS.KDDbType.AnsiString, ComputeId);
                        // Falls back to today when the log has no row for this compute id. The
                        // format below keeps only the date part, so the time of day is dropped.
                        DateTime invDate = AppServiceContext.DBService.ExecuteScalar<DateTime>(this.Context, strSql, DateTime.Today, para);
                        _InvDateKsqlStr = "{ts'" + invDate.ToString("yyyy-MM-dd") + "'}";
                    }
                    else
                    {
                        // Fixed literal used when the parameter is off. GetFilterString measures
                        // its inventory day shift from this same base date.
                        _InvDateKsqlStr = "{ts'1993-08-08'}";
                    }
                }
                return _InvDateKsqlStr;
            }
        }
        #endregion

        /// <summary>
        /// 报表初始化
        /// </summary>
        public override void Initialize()
        {
            // Base setup runs first. The assignments below only override individual report
            // properties.
            base.Initialize();

            //报表基础属性
            this.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
            //设置是否简单报表
            this.ReportProperty.SimpleAllCols = true;
            //指定联查报表及编号
            this.ReportProperty.DetailReportType = ReportType.REPORTTYPE_NORMAL;
            // Drill-through from a row of this summary opens the report with this id.
            this.ReportProperty.DetailReportId = "PLN_MRPCalDetailRpt";

            //禁用查询方案
            this.ReportProperty.DisabledQueryContext = true;

            // The grid shows the number or name column in place of the id column for material, BOM
            // and unit. The id columns are filled by UpdateMaterialId and UpdateBomId after
            // grouping has written 0 there.
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FMATERIALID", "FMATERIALNUMBER");
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FBOMID", "FBOMNUMBER");
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FBASEUNITID", "FBASEUNITIDNAME");

            // Each quantity column added below is rounded by the FPRECISION column. The final
            // SELECT takes FPRECISION from T_BD_UNIT for the row's base unit.
            this.ReportProperty.DecimalControlFieldList = new List<DecimalControlField>();
            DecimalControlField fieldInfo = new DecimalControlField();
            fieldInfo.ByDecimalControlFieldName = "FOPENSTOCKQTY";
            fieldInfo.DecimalControlFieldName = "FPRECISION";
            this.ReportProperty.DecimalControlFieldList.Add(fieldInfo);
            fieldInfo = new DecimalControlField();
            fieldInfo.ByDecimalControlFieldName = "FSafeStockQty";
            fieldInfo.DecimalControlFieldName = "FPRECISION";
            this.ReportProperty.DecimalControlFieldList.Add(fieldInfo);
            fieldInfo = new DecimalControlField();
            fieldInfo.ByDecimalControlFieldName = "FGROSSREQUIREQTY";
            fieldInfo.DecimalControlFieldName = "FPRECISION";
            this.ReportProperty.DecimalControlFieldList.Add(fieldInfo);
            fieldInfo = new DecimalControlField();
            fieldInfo.ByDecimalControlFieldName = "FALLOWSTOCKQTY";
            fieldInfo.DecimalControlFieldName = "FPRECISION";
            this.ReportProperty.DecimalControlFieldList.Add(fieldInfo);
            fieldInfo = new DecimalControlField();
            fieldInfo.ByDecimalControlFieldName = "FNETCALCQTY";
            fieldInfo.DecimalControlFieldName = "FPRECISION";
            this.ReportProperty.DecimalControlFieldList.Add(fieldInfo);
            fieldInfo = new DecimalControlField();
            fieldInfo.ByDecimalControlFieldName = "FAllocatedQty";
            fieldInfo.DecimalControlFieldName = "FPRECISION";
            this.ReportProperty.DecimalControlFieldList.Add(fieldInfo);
            fieldInfo = new DecimalControlField();
            fieldInfo.ByDecimalControlFieldName = "FPLANORDERQTY";
            fieldInfo.DecimalControlFieldName = "FPRECISION";
            this.ReportProperty.DecimalControlFieldList.Add(fieldInfo);
            fieldInfo = new DecimalControlField();
            fieldInfo.ByDecimalControlFieldName = "FROQty";
            fieldInfo.DecimalControlFieldName = "FPRECISION";
            this.ReportProperty.DecimalControlFieldList.Add(fieldInfo);
            fieldInfo = new DecimalControlField();
            fieldInfo.ByDecimalControlFieldName = "FCLOSESTOCKQTY";
            fieldInfo.DecimalControlFieldName = "FPRECISION";
            this.ReportProperty.DecimalControlFieldList.Add(fieldInfo);
        }

        #region 报表表头

        /// <summary>
        /// Columns bind by FieldName to the report table. FAuxPropId shows the aux property name,
        /// because the final SELECT aliases FAUXPROPNAME to FAUXPROPID. FDemandDate holds text in
        /// yyyy-mm-dd form, or is empty for the undated total rows.
        /// </summary>
        public override ReportHeader GetReportHeaders(IRptParams filter)
        {
            ReportHeader header = new ReportHeader();
            //新增字段
            //本表字段
            ListHeader column = header.AddChild();
            column.ColIndex = 1;
            column.FieldName = "FMaterialId";
            column.Key = "FMaterialId";
            column.Caption = new LocaleValue(ResManager.LoadKDString("物料编码", "015096000002992", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 20;
            column.FieldName = "FMaterialName";
            column.Key = "FMaterialName";
            column.Caption = new LocaleValue(ResManager.LoadKDString("物料名称", "015096000018292", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 30;
            column.FieldName = "FMaterialModel";
            column.Key = "FMaterialModel";
            column.Caption = new LocaleValue(ResManager.LoadKDString("规格型号", "015096000018293", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 35;
            column.FieldName = "FMaterialClsId";
            column.Key = "FMaterialClsId";
            // The column receives the caption text that UpdateMaterialClsId writes over the stored
            // attribute code.
            column.Caption = new LocaleValue("物料属性");
            column = header.AddChild();
            column.ColIndex = 40;
            column.FieldName = "FBASEUNITID";
            column.Key = "FBASEUNITID";
            column.Caption = new LocaleValue(ResManager.LoadKDString("基本单位", "015096000018297", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 50;
            column.FieldName = "FDemandDate";
            column.Key = "FDemandDate";
            column.Caption = new LocaleValue(ResManager.LoadKDString("日期", "015096000002993", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 60;
            column.FieldName = "FBomId";
            column.Key = "FBomId";
            column.Caption = new LocaleValue(ResManager.LoadKDString("BOM版本", "015096000018298", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 70;
            column.FieldName = "FMtoNo";
            column.Key = "FMtoNo";
            column.Caption = new LocaleValue(ResManager.LoadKDString("计划跟踪号", "015096000018299", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 80;
            column.FieldName = "FAuxPropId";
            column.Key = "FAuxPropId";
            column.Caption = new LocaleValue(ResManager.LoadKDString("辅助属性", "015096000018300", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 90;
            // Opening stock, and closing stock below, are written per row by UpdateRptCalData's
            // running balance rather than taken as plain sums.
            column.FieldName = "FOpenStockQty";
            column.Key = "FOpenStockQty";
            column.ColType = Kingdee.BOS.SqlStorageType.SqlDecimal;
            column.Caption = new LocaleValue(ResManager.LoadKDString("期初库存量", "015096000018307", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 100;
            column.ColType = Kingdee.BOS.SqlStorageType.SqlDecimal;
            column.FieldName = "FSafeStockQty";
            column.Key = "FSafeStockQty";
            column.Caption = new LocaleValue(ResManager.LoadKDString("安全库存", "015096000018306", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 110;
            column.FieldName = "FGrossRequireQty";
            column.Key = "FGrossRequireQty";
            column.ColType = Kingdee.BOS.SqlStorageType.SqlDecimal;
            column.Caption = new LocaleValue(ResManager.LoadKDString("毛需求量", "015096000018308", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 120;
            column.FieldName = "FAllowStockQty";
            column.Key = "FAllowStockQty";
            column.ColType = Kingdee.BOS.SqlStorageType.SqlDecimal;
            column.Caption = new LocaleValue(ResManager.LoadKDString("预计入库量", "015096000018302", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 130;
            column.FieldName = "FAllocatedQty";
            column.Key = "FAllocatedQty";
            column.ColType = Kingdee.BOS.SqlStorageType.SqlDecimal;
            column.Caption = new LocaleValue(ResManager.LoadKDString("已分配量", "015096000018310", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 140;
            column.FieldName = "FNetcalcQty";
            column.Key = "FNetcalcQty";
            column.ColType = Kingdee.BOS.SqlStorageType.SqlDecimal;
            column.Caption = new LocaleValue(ResManager.LoadKDString("净需求量", "015096000018309", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 150;
            column.FieldName = "FPlanOrderQty";
            column.Key = "FPlanOrderQty";
            column.ColType = Kingdee.BOS.SqlStorageType.SqlDecimal;
            column.Caption = new LocaleValue(ResManager.LoadKDString("计划订单量", "015096000018303", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 160;
            column.FieldName = "FROQty";
            column.Key = "FROQty";
            column.ColType = Kingdee.BOS.SqlStorageType.SqlDecimal;
            column.Caption = new LocaleValue(ResManager.LoadKDString("组织间需求量", "015096000018304", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 170;
            column.FieldName = "FCloseStockQty";
            column.Key = "FCloseStockQty";
            column.ColType = Kingdee.BOS.SqlStorageType.SqlDecimal;
            column.Caption = new LocaleValue(ResManager.LoadKDString("期末库存量", "015096000018311", SubSystemType.MFG));
            column = header.AddChild();
            column.ColIndex = 180;
            // Hidden flag. It is '1' on the first row of each dimension, whose opening stock comes
            // from the data, and '0' on later rows, whose opening stock is the previous row's
            // closing stock.
            column.FieldName = "FIsIncludeStock";
            column.Key = "FIsIncludeStock";
            column.Visible = false;
            column.ColType = Kingdee.BOS.SqlStorageType.Sqlchar;
            column.Caption = new LocaleValue(ResManager.LoadKDString("是否包含库存", "015096000018312", SubSystemType.MFG));

            return header;
        }
        #endregion

        #region 报表筛选头
        /// <summary>
        /// Title building also reloads ComputeId and the two show flags from the filter, as a side
        /// effect of BuildRptTitle.
        /// </summary>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            DynamicObject customFilter = filter.FilterParameter.CustomFilter;
            return BuildRptTitle(filter);
        }
        #endregion

        #region 汇总列
        /// <summary>
        /// 报表汇总列
        /// </summary>
        /// <param name="filter">过滤</param>
        /// <returns></returns>
        public override List<SummaryField> GetSummaryColumnInfo(IRptParams filter)
        {
            //需要汇总显示的字段，汇总只支持数字类型的字段
            List<SummaryField> fields = new List<SummaryField>();
            // Opening and closing stock are left out of this list, so they get no total line.
            // Every other quantity column is summed.
            fields.Add(new SummaryField("FSafeStockQty", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            fields.Add(new SummaryField("FGrossRequireQty", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            fields.Add(new SummaryField("FAllowStockQty", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            fields.Add(new SummaryField("FAllocatedQty", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            fields.Add(new SummaryField("FNetcalcQty", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            fields.Add(new SummaryField("FPlanOrderQty", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            fields.Add(new SummaryField("FROQty", Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM));
            return fields;
        }
        #endregion

        #region 构建报表SQL

        /// <summary>
        /// 构建报表SQL
        /// </summary>
        /// <param name="filter">过滤</param>
        /// <param name="tableName">临时表名</param>
        /// <returns></returns>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            // Base preparation runs first. SetParentFormFilter then overwrites filter values when
            // the report is opened from another form, and it must run before anything reads
            // ComputeId or the material range.
            base.BuilderReportSqlAndTempTable(filter, tableName);
            SetParentFormFilter(filter);
            // SqlSelect查询字段
            List<string> lstSqlSelectFields = new List<string>();
            DynamicObject dyFilter = filter.FilterParameter.CustomFilter;
            // Every later query is scoped by this compute id. InvDateKsqlStr and GetFilterString
            // both read it from the property.
            ComputeId = dyFilter.GetDynamicObjectItemValue<string>("ComputeId", "");
            string sCollectMaterialCountMethod = AppServiceContext.Utils.GetMfgCommonParamByMeta<string>(this.Context, "MFG_COMMONPARAMSET", "PLNRptParamSet", "DSCollectMemoryModel", "0");
            //是否允许物料项目未匹配MTO时，跟随组织(库存使用组织)的分布式存储
            DynamicObject dyMtoParam = AppServiceContext.GetService<IMTOINVAdjustService>().GetPlanScheduleMtoParam(base.Context, ComputeId);
            // True only when the run's MTO parameter row exists and its flag is '1'. It moves
            // inventory rows out of the plain supply query and into GetSelectMtoInvSqlBySupply.
            this.MTOINVEmptyMapAny = !ObjectUtils.IsNullOrEmpty(dyMtoParam) && Convert.ToString(dyMtoParam["FMTOINVEMPTYMAPANY"]).Equals("1");

            this.ShowNoDemandMtrl = (bool)dyFilter.GetDynamicObjectItemValue<bool>("ShowNoDemandMtrl", true);
            this.ShowAllCalMtrl = (bool)dyFilter.GetDynamicObjectItemValue<bool>("ShowAllCalMtrl", false);
            // Material number range as join text for the temp-table builders. It is empty when
            // expanding children, because expanded child materials can lie outside the entered
            // range.
            string tmpFilter = GetInitMtrlScopeFilter(dyFilter);
            //创建T_Mrp_DemandEntryData临时表
            TmpMrpDemandTbl = AppServiceContext.DBService.CreateTemporaryTableName(this.Context);
            PrepareDSDataService prepareDataServer = new PrepareDSDataService();
            // Demand rows of this run go into their own temporary table. The table is indexed and
            // then passed to RepairMrpDemandData before the report queries read it.
            prepareDataServer.CreateMrpDemandDataTable(base.Context, TmpMrpDemandTbl, ComputeId, tmpFilter);
            prepareDataServer.CreateMrpDemandTableIndex(base.Context, TmpMrpDemandTbl);
            prepareDataServer.RepairMrpDemandData(base.Context, TmpMrpDemandTbl, ComputeId);

            //创建T_Mrp_SupplyEntryData临时表
            TmpMrpSupplyTbl = AppServiceContext.DBService.CreateTemporaryTableName(this.Context);
            // Supply rows of this run go into a second temporary table with the same
            // material-range join, and that table is indexed too.
            prepareDataServer.CreateMrpSupplyDataTable(base.Context, TmpMrpSupplyTbl, ComputeId, tmpFilter);
            prepareDataServer.CreateMrpSupplyTableIndex(base.Context, TmpMrpSupplyTbl);
            // The session table lives only inside this scope. Every step that uses tmpDetailTbl,
            // including its drop, has to stay inside it.
            using (new SessionScope())
            {
                tmpDetailTbl = DBUtils.CreateSessionTemplateTable(this.Context, "TM_PLN_MTRLSUPDEMANDRPT", GetCreateDetailTableString());
                // Fills tmpDetailTbl with raw, per-document and display rows. GetSafeStock then
                // reads the raw safe-stock rows that are still in the table.
                BuildDatasSql(filter);
                this.DicSafeStock = GetSafeStock();

                StringBuilder sbSql = new StringBuilder();
                // Inserts the sort order into the base's sequence template. UpdateRptCalData walks
                // rows in FIDENTITYID order, so this order decides which row of a dimension comes
                // first and carries the opening stock: material number, MTO, aux name, BOM number,
                // then date.
                KSQL_SEQ = string.Format(KSQL_SEQ, @"FMATERIALNUMBER,ISNULL(FMTONO, ' '),ISNULL(FAUXPROPNAME, ' '),ISNULL(FBOMNUMBER, ' '),FDEMANDDATE");

                sbSql.AppendLine(" SELECT ");
                sbSql.AppendLine(@"FMATERIALID,FBASEUNITID,FBASEUNITIDNAME,T_BD_UNIT.FPRECISION,
FMATERIALNAME,FMATERIALMODEL,FMATERIALNUMBER,");
                // Total rows carry the far-future marker date and leave here with an empty date.
                // GetDimensionKey turns that empty date into the '_0' key segment.
                sbSql.AppendLine(@"FMATERIALCLSID,
FBOMID,FBOMNUMBER,FMTONO,FAUXPROPNAME AS FAUXPROPID,
(CASE FDEMANDDATE WHEN {ts'9999-12-31'} THEN NULL ELSE  to_char(FDEMANDDATE,'yyyy-mm-dd') END )  AS  FDEMANDDATE ,
FSAFESTOCKQTY,
FOPENSTOCKQTY,
FGROSSREQUIREQTY,
FALLOWSTOCKQTY, 
FNETCALCQTY,
FALLOCATEDQTY,
FPLANORDERQTY,
FROQTY,
FCLOSESTOCKQTY,
'0' as FIsIncludeStock");
                // SELECT INTO creates the framework table from the session table. The row sequence
                // column comes from the KSQL_SEQ expression.
                sbSql.AppendLine(string.Format(" , {0} INTO {1} from {2} ", KSQL_SEQ, tableName, this.tmpDetailTbl));
                // Only display rows (FISGROUP '1') are copied. The inner join supplies FPRECISION
                // and drops any row whose base unit has no T_BD_UNIT entry.
                sbSql.AppendLine("inner join T_BD_UNIT on FBASEUNITID=T_BD_UNIT.FUNITID WHERE FISGROUP='1'");
                AppServiceContext.DbUtils.Execute(base.Context, sbSql.ToString());
                SysRptTmpTbl = tableName;
                // Calls the base version directly, because the override returns nothing for this
                // table now that SysRptTmpTbl is set.
                string strIndexSql = base.GetIdentityFieldIndexSQL(tableName);
                DBUtils.Execute(this.Context, strIndexSql);

                // Post-processing on the report table. Attribute captions come first. Then master
                // ids for material and BOM are restored, since grouping wrote 0 there. The running
                // quantities are computed last.
                UpdateMaterialClsId(tableName);
                UpdateMaterialId(tableName);
                UpdateBomId(tableName);
                UpdateRptCalData(tableName);
                // Dropped here while the session scope is still open.
                DBUtils.DropSessionTemplateTable(this.Context, this.tmpDetailTbl);
            }
            //清除临时数据
            List<string> lstDelTmps = new List<string>() { TmpMrpDemandTbl, TmpMrpSupplyTbl };
            // The demand and supply temp tables are removed only after the report table has been
            // filled from them.
            AppServiceContext.DbUtils.TruncateAndDropTmpTbl(base.Context, lstDelTmps);
            return;
        }
        /// <summary>
        /// Applies OpenParameter values from a calling form onto the custom filter. Without that
        /// dictionary, the filter stays exactly as the user set it.
        /// </summary>
        private void SetParentFormFilter(IRptParams filter)
        {
            DynamicObject dyFilter = filter.FilterParameter.CustomFilter;
            Dictionary<string, object> openParameter = (filter.CustomParams["OpenParameter"] as Dictionary<string, object>);
            if (ListUtils.IsEmpty(openParameter))
            {
                return;
            }
            if (openParameter.ContainsKey("ComputeId"))
            {
                // The ComputeId key goes to ComputeId, and ComputerNo goes to MrpBillNo, which
                // BuildRptTitle shows.
                dyFilter.SetDynamicObjectItemValue("ComputeId", Convert.ToString(openParameter["ComputeId"]));
            }
            if (openParameter.ContainsKey("ComputerNo"))
            {
                dyFilter.SetDynamicObjectItemValue("MrpBillNo", Convert.ToString(openParameter["ComputerNo"]));
            }
            if (openParameter.ContainsKey("LstMaterialId"))
            {
                // Only the first and last entries of the list are used, in list order rather than
                // smallest and largest, as the begin and end of the material range. Entries in
                // between play no part.
                List<string> lstMaterialId = openParameter.GetValue<List<string>>("LstMaterialId");
                if (!ListUtils.IsEmpty(lstMaterialId))
                {
                    FormMetadata meta = AppServiceContext.MetaDataService.Load(this.Context, "PLN_MRPCalSummaryFilter", true) as FormMetadata;
                    FormMetadata material = AppServiceContext.MetaDataService.Load(this.Context, "BD_MATERIAL", true) as FormMetadata;

                    long firstMaterialId = 0;
                    if (long.TryParse(lstMaterialId.First(), out firstMaterialId))
                    {
                        // Both the id and the loaded material object are set. GetFilterString,
                        // GetInitMtrlScopeFilter and the titles read Number from the MaterialBegin
                        // object, not the id.
                        dyFilter.SetDynamicObjectItemValue("MaterialBegin_Id", firstMaterialId);
                        BaseDataField bf = meta.BusinessInfo.GetField("FMaterialBegin") as BaseDataField;
                        DynamicObject firstMaterial = AppServiceContext.ViewService.LoadSingle(this.Context, firstMaterialId, material.BusinessInfo.GetDynamicObjectType());
                        bf.DynamicProperty.SetValue(dyFilter, firstMaterial);
                    }
                    long lastMaterialId = 0;
                    // An entry that does not parse as a long leaves that bound unchanged.
                    if (long.TryParse(lstMaterialId.Last(), out lastMaterialId))
                    {
                        dyFilter.SetDynamicObjectItemValue("MaterialEnd_Id", lastMaterialId);
                        BaseDataField bf = meta.BusinessInfo.GetField("FMaterialEnd") as BaseDataField;
                        DynamicObject lastMaterial = AppServiceContext.ViewService.LoadSingle(this.Context, lastMaterialId, material.BusinessInfo.GetDynamicObjectType());
                        bf.DynamicProperty.SetValue(dyFilter, lastMaterial);
                    }
                }
            }
        }
        /// <summary>
        /// 重写基类创建完会重建索引的方法，因为基类没有返回index定义无法识别，会导致每次查询都会重建索引
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        protected override string GetIdentityFieldIndexSQL(string tableName)
        {
            // Returns nothing for the report table, which BuilderReportSqlAndTempTable already
            // indexed through the base method. Any other table gets the base SQL.
            if (StringUtils.EqualsIgnoreCase(tableName, SysRptTmpTbl))
            {
                return string.Empty;
            }
            return base.GetIdentityFieldIndexSQL(tableName);
        }
        /// <summary>
        /// Computes safe stock, opening stock, net requirement and closing stock for each row in
        /// C#. Each dimension's closing stock carries into its next row. The values are written
        /// back in batches keyed by FIdentityId.
        /// </summary>
        private void UpdateRptCalData(string tableName)
        {
            // Ordering by FIDENTITYID is required, because the balance of one row becomes the
            // opening stock of the next row in the same dimension.
            var selectSql = string.Format(" SELECT * FROM {0} ORDER BY FIDENTITYID ASC ", tableName);
            DataSet dsDetail = DBUtils.ExecuteDataSet(this.Context, selectSql);
            if (dsDetail.Tables.Count <= 0)
            {
                return;
            }
            DataTable dt = dsDetail.Tables[0];
            if (dt.Rows.Count <= 0)
            {
                return;
            }
            decimal closBalQty = 0;
            //记录维度
            Dictionary<string, decimal> dicOpenStockQty = new Dictionary<string, decimal>();
            //构建临时表
            DataTable tempDt = new DataTable();
            // These column names must match the set and where expressions in UpdateRptDataByDt.
            tempDt.Columns.Add("FIdentityId", typeof(long));
            tempDt.Columns.Add("FIsIncludeStock", typeof(string));
            tempDt.Columns.Add("FOPENSTOCKQTY", typeof(decimal));
            tempDt.Columns.Add("FSafeStockQty", typeof(decimal));
            tempDt.Columns.Add("FNETCALCQTY", typeof(decimal));
            tempDt.Columns.Add("FCLOSESTOCKQTY", typeof(decimal));
            foreach (DataRow reportRow in dt.Rows)
            {
                DataRow newRow = tempDt.NewRow();
                //维度
                var dimension = GetDimensionKey(reportRow);
                //安全库存
                var safeStockQty = 0m;
                DynamicObject safeStock = null;
                // The safe-stock key ignores the date segment. One safe-stock amount therefore
                // applies to every row of the dimension, dated rows and the total row alike.
                string key = GetDimensionKey(reportRow, false);
                if (DicSafeStock.TryGetValue(key, out safeStock))
                {
                    safeStockQty = Convert.ToDecimal(safeStock["FSafeStockQty"]);
                }

                //期初库存量
                var openQty = 0m;
                // The first row seen for a dimension takes its own FOPENSTOCKQTY and is flagged
                // '1'. Later rows take the closing stock that the previous row stored for the
                // dimension.
                if (!dicOpenStockQty.TryGetValue(dimension, out openQty))
                {
                    //第一条数据
                    newRow["FIsIncludeStock"] = "1";
                    openQty = Convert.ToDecimal(reportRow["FOPENSTOCKQTY"]);
                    dicOpenStockQty.Add(dimension, openQty);
                }
                else
                {
                    //其他
                    newRow["FIsIncludeStock"] = "0";
                }
                newRow["FSafeStockQty"] = safeStockQty;
                newRow["FOPENSTOCKQTY"] = openQty;

                var GROSSREQUIREQTY = Convert.ToDecimal(reportRow["FGROSSREQUIREQTY"]);
                var ALLOCATION = Convert.ToDecimal(reportRow["FAllocatedQty"]);
                var ALLOWQty = Convert.ToDecimal(reportRow["FALLOWSTOCKQTY"]);
                var PLANORDERQTY = Convert.ToDecimal(reportRow["FPLANORDERQTY"]);
                var ToagentQty = Convert.ToDecimal(reportRow["FROQTY"]);
                // Net requirement = (safe + gross) - (scheduled receipts + (opening - allocated)),
                // floored at 0. Example: safe 10, gross 50, receipts 20, opening 30 and allocated
                // 5 give 60 - 45 = 15.
                var temQty = (safeStockQty + GROSSREQUIREQTY) - (ALLOWQty + (openQty - ALLOCATION));

                newRow["FNETCALCQTY"] = temQty < 0 ? 0 : temQty;
                // Closing = opening + receipts + planned orders + FROQTY - gross - allocated. With
                // the numbers above plus planned 15 and FROQTY 0, this gives 65 - 55 = 10, which
                // becomes the next row's opening stock.
                closBalQty = (openQty + ALLOWQty + PLANORDERQTY + ToagentQty) - (GROSSREQUIREQTY + ALLOCATION);
                // Writes the closing stock into the row and into the dimension dictionary in one
                // step.
                newRow["FCLOSESTOCKQTY"] = dicOpenStockQty[dimension] = closBalQty;
                newRow["FIdentityId"] = reportRow["FIdentityId"];
                tempDt.Rows.Add(newRow);
                // Flushes every 10000 rows and clears the buffer, so the DataTable never holds
                // more than that many rows.
                if (tempDt.Rows.Count % 10000 == 0)
                {
                    UpdateRptDataByDt(tableName, tempDt);
                    tempDt.Rows.Clear();
                }
            }
            // Writes the remaining rows, fewer than the batch size.
            if (tempDt.Rows.Count > 0)
            {
                UpdateRptDataByDt(tableName, tempDt);
                tempDt.Rows.Clear();
            }
        }

        /// <summary>
        /// Batch update of the report table aliased U1. FIdentityId selects the row, and the other
        /// five columns are overwritten from the DataTable.
        /// </summary>
        private void UpdateRptDataByDt(string tableName, DataTable dt)
        {
            var SqlParam = new Kingdee.BOS.BatchSqlParam(tableName, dt);
            SqlParam.TableAliases = "U1";
            SqlParam.AddWhereExpression("FIdentityId", KDDbType.Int64, "FIdentityId", "U1");
            SqlParam.AddSetExpression("FIsIncludeStock", KDDbType.String, "FIsIncludeStock");
            SqlParam.AddSetExpression("FOPENSTOCKQTY", KDDbType.Decimal, "FOPENSTOCKQTY");
            SqlParam.AddSetExpression("FSafeStockQty", KDDbType.Decimal, "FSafeStockQty");
            SqlParam.AddSetExpression("FNETCALCQTY", KDDbType.Decimal, "FNETCALCQTY");
            SqlParam.AddSetExpression("FCLOSESTOCKQTY", KDDbType.Decimal, "FCLOSESTOCKQTY");
            DBUtils.BatchUpdate(this.Context, SqlParam);
        }

        /// <summary>
        /// Builds material_bom_mto_aux_suffix from a report row. A database null in FBOMNUMBER,
        /// FMTONO or FAUXPROPID becomes an empty segment through ToString.
        /// </summary>
        private string GetDimensionKey(DataRow reportRow, bool containsDate = true)
        {
            var bomCode = reportRow["FBOMNUMBER"] == null ? string.Empty : reportRow["FBOMNUMBER"].ToString();
            var mtoNo = reportRow["FMTONO"] == null ? string.Empty : reportRow["FMTONO"].ToString();
            var auxptyName = reportRow["FAUXPROPID"] == null ? string.Empty : reportRow["FAUXPROPID"].ToString();
            // The suffix is '0' for rows without a date (total rows, and rows added for materials
            // with no data) and empty otherwise. Undated rows therefore run their own balance,
            // e.g. key M1_B1_X_A_0 versus M1_B1_X_A_ for the dated rows.
            var invDate = ObjectUtils.IsNullOrEmptyOrWhiteSpace(reportRow["FDEMANDDATE"]) ? "0" : string.Empty;
            // With containsDate false the suffix is always empty, which matches the keys
            // GetSafeStock builds.
            invDate = containsDate ? invDate : string.Empty;
            return string.Format("{0}_{1}_{2}_{3}_{4}", reportRow["FMATERIALNUMBER"].ToString(), bomCode, mtoNo, auxptyName, invDate);
        }
        /// <summary>
        /// 安全库存
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, DynamicObject> GetSafeStock()
        {
            var SafeStockQtysql = string.Format("SELECT FMATERIALNUMBER,FBOMNUMBER,FMTONO,FAUXPROPNAME,FSafeStockQty FROM {0} WHERE FSUPPLYFORMID = '{1}' AND FISGROUP = 0 ", this.tmpDetailTbl, "BD_SAFESTOCKBILL");
            var SafeStockList = AppServiceContext.DbUtils.ExecuteDynamicObject(this.Context, SafeStockQtysql);
            DicSafeStock = new Dictionary<string, DynamicObject>();
            foreach (var item in SafeStockList)
            {
                // The key has the same shape as GetDimensionKey(row, false). The FAUXPROPNAME used
                // here corresponds to the report's FAUXPROPID column, because the final SELECT
                // aliases one to the other.
                var key = string.Format("{0}_{1}_{2}_{3}_{4}", item["FMATERIALNUMBER"], item["FBOMNUMBER"], item["FMTONO"], item["FAUXPROPNAME"], "");
                if (DicSafeStock.Keys.Contains(key))
                {
                    // Duplicates are added into the object stored first. Two rows of 10 and 5 give
                    // 15.
                    var dy = DicSafeStock[key];
                    var qty = dy.GetDynamicValue<decimal>("FSafeStockQty", 0);
                    dy.SetDynamicObjectItemValue("FSafeStockQty", qty + item.GetDynamicValue<decimal>("FSafeStockQty", 0));
                }
                else
                {
                    DicSafeStock.Add(key, item);
                }
            }
            return DicSafeStock;
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 标题
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private ReportTitles BuildRptTitle(IRptParams filter)
        {
            ReportTitles titles = new ReportTitles();
            DynamicObject dyFilter = filter.FilterParameter.CustomFilter;
            DynamicObjectCollection dyOrgCol = dyFilter.GetDynamicObjectItemValue<DynamicObjectCollection>("MulOrgId", null);//计划组织
            // This text is shown when no organisation is picked. Otherwise the organisation names
            // are joined with ';'.
            string strOrg = ResManager.LoadKDString("全部", "015096000002988", SubSystemType.MFG);
            if (!ListUtils.IsEmpty(dyOrgCol))
            {
                strOrg = string.Join(";", dyOrgCol.Select(e => e["MulOrgId"])
                    .Select(o => (o as DynamicObject)["Name"].ToString()));
            }
            titles.AddTitle("FOrgId", strOrg);
            DynamicObjectCollection dyCol = dyFilter["PlannerID"] as DynamicObjectCollection;
            if (!ListUtils.IsEmpty(dyCol))
            {
                var dyPlanner = dyFilter.GetDynamicValue<DynamicObjectCollection>("PlannerID", null);
                var lstPlanner = dyPlanner.Select(s =>
                {
                    var dyItem = s.GetDynamicValue<DynamicObject>("PlannerID", null);
                    // A planner is shown as Number(Name), with the name in the user's locale.
                    // Purchasers below use the same form, and entries are joined with ';'.
                    return string.Format("{0}({1})", dyItem.GetDynamicValue<string>("Number", null), dyItem.GetDynamicValue<LocaleValue>("Name", null)[this.Context.UserLocale.LCID]);
                }).ToList();
                titles.AddTitle("FPlannerID", string.Join(";", lstPlanner));

            }
            dyCol = dyFilter["PurchaserId"] as DynamicObjectCollection;
            if (!ListUtils.IsEmpty(dyCol))
            {
                var dyPurchaser = dyFilter.GetDynamicValue<DynamicObjectCollection>("PurchaserId", null);
                var lstPurchaser = dyPurchaser.Select(s =>
                {
                    var dyItem = s.GetDynamicValue<DynamicObject>("PurchaserId", null);

                    return string.Format("{0}({1})", dyItem.GetDynamicValue<string>("Number", null), dyItem.GetDynamicValue<LocaleValue>("Name", null)[this.Context.UserLocale.LCID]);
                }).ToList();
                titles.AddTitle("FPurchaserId", string.Join(";", lstPurchaser));
            }
            if (GetDataByKey(dyFilter, "ExpandSubordinateMtrl").Equals("True"))
            {
                titles.AddTitle("FExpandSubordinateMtrl", ResManager.LoadKDString("是", "015096000003300", SubSystemType.MFG));
            }
            else
            {
                titles.AddTitle("FExpandSubordinateMtrl", ResManager.LoadKDString("否", "015096000003301", SubSystemType.MFG));
            }
            // SummarizeType '1' gets the material-code title, and any other value gets the date
            // title. BuildDatasSql adds undated total rows only for '1'.
            if (GetDataByKey(dyFilter, "SummarizeType").Equals("1"))
            {
                titles.AddTitle("FSummarizeType", ResManager.LoadKDString("物料编码", "015096000002992", SubSystemType.MFG));

            }
            else
            {
                titles.AddTitle("FSummarizeType", ResManager.LoadKDString("日期", "015096000002993", SubSystemType.MFG));
            }
            titles.AddTitle("FMaterialScope", GetTitleScope((DynamicObject)dyFilter["MaterialBegin"],
                (DynamicObject)dyFilter["MaterialEnd"]));
            titles.AddTitle("FDateScope", GetDateTitleScope(dyFilter, "StartDate", "EndDate"));
            if (dyFilter["MrpBillNo"] != null)
            {
                titles.AddTitle("FMrpBillNo", dyFilter["MrpBillNo"].ToString());
            }
            // Side effect: the run id and the two show flags are loaded here as well as in
            // BuilderReportSqlAndTempTable.
            ComputeId = dyFilter.GetDynamicObjectItemValue<string>("ComputeId", "");
            ShowNoDemandMtrl = (bool)dyFilter.GetDynamicObjectItemValue<bool>("ShowNoDemandMtrl", true);
            ShowAllCalMtrl = (bool)dyFilter.GetDynamicObjectItemValue<bool>("ShowAllCalMtrl", false);
            return titles;
        }
        /// <summary>
        /// 组织汇总SQL
        /// </summary>
        private void BuildDatasSql(IRptParams filter)
        {
            IsExpandLower = StringUtils.EqualsIgnoreCase(GetDataByKey(filter.FilterParameter.CustomFilter, "ExpandSubordinateMtrl").ToString(), "true");
            IsOnlyShowSumLine = StringUtils.EqualsIgnoreCase(GetDataByKey(filter.FilterParameter.CustomFilter, "OnlyDisplaySummaryRow").ToString(), "true");
            SumType = GetDataByKey(filter.FilterParameter.CustomFilter, "SummarizeType").ToString();
            if (this.IsExpandLower)
            {
                // IsExpandLower is cleared during the expansion. That way GetFilterString, called
                // from GetMtrlScopeInfos, filters by the material number range instead of the
                // expanded list, which is not filled yet. The flag is restored before the fill
                // queries run.
                IsExpandLower = false;
                GetExpandMtrls(filter);
                IsExpandLower = true;
            }

            // Raw rows come first, then aux names, then inventory dates, which match on aux name.
            // The '2' sums come last, because they group by the final names and dates.
            FillDetailTblData(filter);
            UpdateDetailTblDataForAuxp();
            UpdateDetailTblStockRowDemandDate();
            FillDetailMidTempTblData();

            // Dated display rows are written only when the report is not limited to summary rows.
            if (!IsOnlyShowSumLine)
            {
                FillGroupTblData();
            }

            // Summary by material adds one undated total row per dimension. When only summary rows
            // are requested and the type is not '1', no '1' rows are written at all.
            if (SumType == "1")
            {
                FillGroupTblDataForDateGroupRow();
            }
        }
        /// <summary>
        /// 获取建表脚本
        /// </summary>
        /// <returns></returns>
        private string GetCreateDetailTableString()
        {
            var stSql = new StringBuilder();
            stSql.AppendLine(" ( ");
            stSql.AppendLine("	FMATERIALID INT,");

            stSql.AppendLine("  FBASEUNITID  INT ,");
            stSql.AppendLine("  FBASEUNITIDNAME NVARCHAR(100),");
            stSql.AppendLine("  FMATERIALNAME NVARCHAR(255),");
            stSql.AppendLine("  FMATERIALMODEL NVARCHAR(510),");
            stSql.AppendLine("  FMATERIALNUMBER NVARCHAR(80),");
            stSql.AppendLine("  FMATERIALCLSID NVARCHAR(80),");
            stSql.AppendLine("	FBOMID INT,");
            stSql.AppendLine("	FBOMNUMBER NVARCHAR(100),");
            stSql.AppendLine("	FMTONO NVARCHAR(255),");
            stSql.AppendLine("	FAUXPROPID INT,");
            stSql.AppendLine("	FAUXPROPNAME NVARCHAR(2000),");
            stSql.AppendLine("	FDEMANDDATE DATETIME,");
            stSql.AppendLine("	FSAFESTOCKQTY DECIMAL(23,10)  NULL DEFAULT(0),");
            stSql.AppendLine("	FOPENSTOCKQTY DECIMAL(23,10)  NULL DEFAULT(0),");
            stSql.AppendLine("	FGROSSREQUIREQTY DECIMAL(23,10)  NULL DEFAULT(0),");
            stSql.AppendLine("  FALLOWSTOCKQTY DECIMAL(23,10)  NULL DEFAULT(0), ");
            stSql.AppendLine("  FNETCALCQTY DECIMAL(23,10)  NULL DEFAULT(0),");
            stSql.AppendLine("	FALLOCATEDQTY DECIMAL(23,10)  NULL DEFAULT(0),");
            stSql.AppendLine("	FPLANORDERQTY DECIMAL(23,10)  NULL DEFAULT(0),");
            stSql.AppendLine("	FROQTY DECIMAL(23,10)  NULL DEFAULT(0),");
            stSql.AppendLine("	FCLOSESTOCKQTY DECIMAL(23,10)  NULL DEFAULT(0),");
            stSql.AppendLine("	FIsIncludeStock char(1),");
            stSql.AppendLine("	FMASTERID INT,");
            stSql.AppendLine("	FUSEORGID INT,");
            stSql.AppendLine("	FSUPPLYFORMID NVARCHAR(100),");
            stSql.AppendLine("	FSUPPLYINTERID NVARCHAR(100),");
            stSql.AppendLine("	FSUPPLYENTRYID NVARCHAR(100),");
            // FISGROUP values: '0' for raw rows, '2' for per-document sums, '1' for display rows
            // copied to the report.
            stSql.AppendLine("  FISGROUP CHAR(1)");
            stSql.AppendLine(" ) ");
            return stSql.ToString();
        }
        /// <summary>
        /// 填充临时表TMTRLSUPDEMANDRPT
        /// </summary>
        /// <param name="filter"></param>
        private void FillDetailTblData(IRptParams filter)
        {
            // 子查询1：临时需求表
            // 子查询2：临时供应表
            // 子查询3：期初即期末的子查询(只有不取临时供应、需求表才存在期初即期末)
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendFormat(@"INSERT INTO {0} (", tmpDetailTbl).AppendLine();
            sbSql.AppendLine(@"FMATERIALID,FMATERIALNUMBER,
FMATERIALNAME,FMATERIALMODEL,FMATERIALCLSID,
FDEMANDDATE,
FBASEUNITID,FBASEUNITIDNAME,
FBOMID,FBOMNUMBER,
FMTONO,FAUXPROPID,
FSafeStockQty,FOPENSTOCKQTY,FGROSSREQUIREQTY,FALLOWSTOCKQTY,FNETCALCQTY,FAllocatedQty,FPLANORDERQTY,FROQTY,
FMASTERID,FUSEORGID,FSUPPLYFORMID,FSUPPLYINTERID,FSUPPLYENTRYID,FISGROUP) ");
            // Demand must go first. GetSelectWhereSqlByDemand computes HasDemandMtrlIds from the
            // rows present right after its own insert, so only demand rows count toward it.
            string insertSql = sbSql.ToString();
            //子查询1
            GetSelectWhereSqlByDemand(filter, insertSql);
            //子查询2
            GetSelectWhereSqlBySupply(filter, insertSql);
            //MTO物料用库存数据，根据规则重新组供应项次（订单编号-单据类型-单据编号，按物料属性计算的分组）
            if (MTOINVEmptyMapAny)
            {
                // With the flag on, inventory rows come only from this query, because the main
                // supply query then leaves out source 'R'.
                GetSelectMtoInvSqlBySupply(filter, insertSql);
            }
            // Indexes FMATERIALID before GetSelectWhereSqlByMtrl runs, since that query left-joins
            // this table on that column to find materials still missing.
            AppServiceContext.DbUtils.BuildTemplateTableIndexSql(this.Context, tmpDetailTbl, "FMATERIALID", "IDX_TM_MTRLSUPDEMANDRPT_ITEM");
            //子查询3
            if (ShowAllCalMtrl)
            {
                // Runs last, so its anti-join sees every demand, supply and inventory row already
                // inserted.
                GetSelectWhereSqlByMtrl(filter, insertSql);
            }
        }

        /// <summary>
        /// Adds '2' rows summing the raw rows per dimension, organisation and source document line.
        /// Safe-stock rows are left out, because UpdateRptCalData applies safe stock later from
        /// DicSafeStock.
        /// </summary>
        private void FillDetailMidTempTblData()
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("begin");
            sbSql.AppendFormat(@"INSERT INTO {0} ", tmpDetailTbl).AppendLine();
            sbSql.AppendLine(@"(FMASTERID,FMATERIALNUMBER,
FMATERIALNAME,FMATERIALMODEL,FMATERIALCLSID,
FDEMANDDATE,
FBASEUNITID,FBASEUNITIDNAME,
FBOMID,FBOMNUMBER,
FMTONO,FAUXPROPNAME,
FGROSSREQUIREQTY,FALLOWSTOCKQTY,FOPENSTOCKQTY,FAllocatedQty,FPLANORDERQTY,FROQTY,FUSEORGID,FISGROUP)");
            sbSql.AppendLine(@"SELECT
T1.FMASTERID,T1.FMATERIALNUMBER,
ISNULL(TML.FNAME,' ') AS FMATERIALNAME,ISNULL(TML.FSPECIFICATION,' ') AS FMATERIALMODEL,T1.FMATERIALCLSID,
T1.FDEMANDDATE,
T1.FBASEUNITID,T1.FBASEUNITIDNAME,
T1.FBOMID,T1.FBOMNUMBER,
T1.FMTONO,T1.FAUXPROPNAME,
SUM(T1.FGROSSREQUIREQTY),SUM(T1.FALLOWSTOCKQTY),SUM(T1.FOPENSTOCKQTY),SUM(T1.FAllocatedQty), SUM(T1.FPLANORDERQTY),SUM(T1.FROQTY),T1.FUSEORGID,'2' as FISGROUP");
            sbSql.AppendFormat(" FROM {0} T1 ", tmpDetailTbl).AppendLine();
            var lstSqlParam = new List<SqlParam>();
            // When HasDemandMtrlIds is set, an inner join with it drops materials without demand.
            // An empty array drops every material.
            if (HasDemandMtrlIds != null)
            {
                var mtrlTableSql = StringUtils.GetSqlWithCardinality(HasDemandMtrlIds.Length, "@MaterialIds");
                sbSql.AppendLine();
                sbSql.AppendFormat(" INNER JOIN {0} TT ON TT.FID=T1.FMATERIALID ", mtrlTableSql).AppendLine();
                lstSqlParam.Add(new SqlParam("@MaterialIds", KDDbType.Int64Item, HasDemandMtrlIds));
            }
            // Material name and specification come from the user's locale. They are replaced by '
            // ' when missing, with the same expression in the GROUP BY.
            sbSql.AppendFormat(" LEFT JOIN T_BD_MATERIAL_L TML ON TML.FMATERIALID=T1.FMASTERID AND TML.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();
            sbSql.AppendFormat(" WHERE T1.FSUPPLYFORMID<>'{0}' ", "BD_SAFESTOCKBILL").AppendLine();
            // Grouping also by FSUPPLYFORMID, FSUPPLYINTERID and FSUPPLYENTRYID keeps one '2' row
            // per source line. FMATERIALID is not inserted, so '2' rows carry only FMASTERID.
            sbSql.AppendLine(" GROUP BY ");
            sbSql.AppendLine(@"T1.FMASTERID,T1.FMATERIALNUMBER,
ISNULL(TML.FNAME,' '),ISNULL(TML.FSPECIFICATION,' '),T1.FMATERIALCLSID,
T1.FDEMANDDATE,
T1.FBASEUNITID,T1.FBASEUNITIDNAME,
T1.FBOMID,T1.FBOMNUMBER,
T1.FMTONO,T1.FAUXPROPNAME,
T1.FUSEORGID,T1.FSUPPLYFORMID,T1.FSUPPLYINTERID,T1.FSUPPLYENTRYID");
            sbSql.AppendLine("end;");
            // The parameterised overload is used only when the material list parameter was added.
            if (!ListUtils.IsEmpty(lstSqlParam))
            {
                AppServiceContext.DbUtils.Execute(base.Context, sbSql.ToString(), lstSqlParam);
            }
            else
            {
                AppServiceContext.DbUtils.Execute(base.Context, sbSql.ToString());
            }
        }

        /// <summary>
        /// 获取子查询需求的物料及时间范围
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private DynamicObjectCollection GetMtrlScopeInfos(IRptParams filter)
        {
            StringBuilder sbSql = new StringBuilder();
            StringBuilder sbTables = new StringBuilder();
            List<SqlParam> lstSqlParams = new List<SqlParam>();
            lstSqlParams.Add(new SqlParam("@FCOMPUTEID", KDDbType.AnsiString, ComputeId));
            //物料范围在外面处理
            string strWhere = GetFilterString(filter, string.Empty, sbTables, lstSqlParams);
            sbSql.AppendLine("SELECT ");
            sbSql.AppendLine(@"TM.FMATERIALID AS FMATERIALID,
T1.FBASEUNITID AS FBASEUNITID,
T1.FBOMID,
 TM.FMASTERID,TM.FUSEORGID ");
            sbSql.AppendLine(@"FROM T_MRP_MATERIALDATA T1 
INNER JOIN T_BD_MATERIAL TM ON T1.FMATERIALID=TM.FMATERIALID 
INNER JOIN T_BD_MATERIALPLAN TMPLN ON TMPLN.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendLine(sbTables.ToString());
            sbSql.AppendLine(" WHERE t1.FCOMPUTEID = @FCOMPUTEID ");
            sbSql.AppendLine(strWhere);
            var dyCol = AppServiceContext.DBService.ExecuteDynamicObject(base.Context, sbSql.ToString(),
                parameters: lstSqlParams.ToArray());
            return dyCol;
        }
        /// <summary>
        /// 获取供应子SQL
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="insertSql"></param>
        /// <returns></returns>
        private void GetSelectWhereSqlBySupply(IRptParams filter, string insertSql)
        {
            StringBuilder sbSql = new StringBuilder();
            StringBuilder sbTables = new StringBuilder();
            List<SqlParam> lstSqlParams = new List<SqlParam>();
            lstSqlParams.Add(new SqlParam("@FCOMPUTEID", KDDbType.AnsiString, ComputeId));
            // sbTables must be filled before it is appended. The SELECT reads TMB.FERPCLSID, and
            // only GetFilterString adds the TMB join.
            var strWhere = GetFilterString(filter, "T1.FSUPPLYDATE", sbTables, lstSqlParams);

            sbSql.AppendLine(insertSql);
            sbSql.AppendLine(@" SELECT TM.FMATERIALID AS FMATERIALID,TM.FNUMBER AS FMATERIALNUMBER, T3.FNAME AS FMATERIALNAME,T3.FSPECIFICATION AS FMATERIALMODEL, TMB.FERPCLSID AS FMATERIALCLSID,");
            // Inventory source 'R' gets the inventory date literal, and other sources keep their
            // supply date.
            sbSql.AppendFormat(" (CASE T1.FDATASOURCE WHEN 'R' THEN {0} ELSE T1.FSUPPLYDATE END) AS FDEMANDDATE, ", InvDateKsqlStr).AppendLine();
            // BOM id and number are blanked unless the material has inventory property 10003
            // flagged as affecting planning. The MTO number likewise depends on property 10006.
            // Rows of materials without those properties therefore fall into one dimension
            // regardless of BOM or MTO.
            sbSql.AppendLine(@" T1.FBASEUNITID AS FBASEUNITID,TUPL.FNAME AS FBASEUNITIDNAME,
 CASE WHEN TMIPB.FMATERIALID IS NULL THEN 0 ELSE BOM.FMASTERID END AS FBOMID, CASE WHEN TMIPB.FMATERIALID IS NULL THEN N' ' ELSE BOM.FNUMBER END AS FBOMNUMBER, 
 CASE WHEN TMIPM.FMATERIALID IS NULL THEN N' ' ELSE T1.FMTONO END AS FMTONO, 
T1.FAUXPROPID AS FAUXPROPID, 
 0 AS FSafeStockQty, 
 (CASE WHEN T1.FDATASOURCE='R' THEN T1.FBASETOTALQTY ELSE 0 END) AS FOPENSTOCKQTY, 
 0 AS FGROSSREQUIREQTY, 
 0 AS FALLOWSTOCKQTY, 
 0 AS FNETCALCQTY, 
 0 AS FAllocatedQty, 
 (CASE WHEN T1.FDATASOURCE='P' THEN T1.FBASETOTALQTY ELSE 0 END) AS FPLANORDERQTY, 
 (CASE WHEN T1.FDATASOURCE='Q' THEN T1.FBASETOTALQTY ELSE 0 END) AS FROQTY, 
 TM.FMASTERID,TM.FUSEORGID, 
 T1.FRELATIONFORMID as FSUPPLYFORMID,T1.FRELATIONINTERID as FSUPPLYINTERID,T1.FRELATIONENTRYID as FSUPPLYENTRYID,'0' as FISGROUP ");
            sbSql.AppendFormat(" FROM {0} T1 ", this.TmpMrpSupplyTbl).AppendLine();
            sbSql.AppendLine(" LEFT JOIN T_ENG_BOM BOM ON T1.FBOMID=BOM.FID ");
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIAL TM ON T1.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendFormat(" LEFT JOIN T_BD_MATERIAL_L T3 ON TM.FMATERIALID=T3.FMATERIALID AND T3.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIALPRODUCE TMP ON TM.FMATERIALID=TMP.FMATERIALID ");
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIALSTOCK TMS ON TM.FMATERIALID=TMS.FMATERIALID ");
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIALPLAN TMPLN ON TMPLN.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendLine(sbTables.ToString());
            sbSql.AppendFormat(" LEFT JOIN T_BD_UNIT_L TUPL ON T1.FBASEUNITID=TUPL.FUNITID AND TUPL.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();
            sbSql.AppendFormat(@" LEFT JOIN T_BD_MATERIALINVPTY TMIPB ON TMIPB.FMATERIALID=TM.FMATERIALID AND TMIPB.FINVPTYID=10003 AND TMIPB.FISAFFECTPLAN='1' ","10003").AppendLine();
            sbSql.AppendFormat(@" LEFT JOIN T_BD_MATERIALINVPTY TMIPM ON TMIPM.FMATERIALID=TM.FMATERIALID AND TMIPM.FINVPTYID=10006 AND TMIPM.FISAFFECTPLAN='1' ","10006").AppendLine();
            sbSql.AppendLine(" WHERE t1.FCOMPUTEID = @FCOMPUTEID ");
            // Only positive quantities are taken.
            sbSql.AppendLine(" AND T1.FBASETOTALQTY>0 ");
            // With MTOINVEmptyMapAny set, 'R' rows are left to GetSelectMtoInvSqlBySupply, so
            // inventory is inserted once.
            if (MTOINVEmptyMapAny)
            {
                sbSql.AppendLine(" AND T1.FDATASOURCE IN('P','Q') ");
            }
            else
            {
                sbSql.AppendLine(" AND T1.FDATASOURCE IN('P','Q','R') ");
            }
            sbSql.AppendLine(strWhere);
            sbSql.AppendLine(" UNION ALL");
            // DISTINCT in this part collapses 'O' rows that are identical in every selected
            // column, including the source form and line ids.
            sbSql.AppendLine(@" SELECT DISTINCT TM.FMATERIALID AS FMATERIALID,TM.FNUMBER AS FMATERIALNUMBER, T3.FNAME AS FMATERIALNAME,T3.FSPECIFICATION AS FMATERIALMODEL, TMB.FERPCLSID AS FMATERIALCLSID,");
            sbSql.AppendLine(" T1.FSUPPLYDATE AS FDEMANDDATE, ");
            sbSql.AppendLine(@" T1.FBASEUNITID AS FBASEUNITID,TUPL.FNAME AS FBASEUNITIDNAME,
 CASE WHEN TMIPB.FMATERIALID IS NULL THEN 0 ELSE BOM.FMASTERID END AS FBOMID, CASE WHEN TMIPB.FMATERIALID IS NULL THEN N' ' ELSE BOM.FNUMBER END AS FBOMNUMBER, 
 CASE WHEN TMIPM.FMATERIALID IS NULL THEN N' ' ELSE T1.FMTONO END AS FMTONO, 
T1.FAUXPROPID AS FAUXPROPID, 
 0 AS FSafeStockQty, 
 0 AS FOPENSTOCKQTY, 
 0 AS FGROSSREQUIREQTY, 
 T1.FBASETOTALQTY AS FALLOWSTOCKQTY, 
 0 AS FNETCALCQTY, 
 0 AS FAllocatedQty, 
 0 AS FPLANORDERQTY, 
 0 AS FROQTY,
 TM.FMASTERID,TM.FUSEORGID, 
 T1.FRELATIONFORMID as FSUPPLYFORMID,T1.FRELATIONINTERID as FSUPPLYINTERID,T1.FRELATIONENTRYID as FSUPPLYENTRYID,'0' as FISGROUP ");
            sbSql.AppendFormat(" FROM {0} T1 ", this.TmpMrpSupplyTbl).AppendLine();
            sbSql.AppendLine(" LEFT JOIN T_ENG_BOM BOM ON T1.FBOMID=BOM.FID ");
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIAL TM ON T1.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendFormat(" LEFT JOIN T_BD_MATERIAL_L T3 ON TM.FMATERIALID=T3.FMATERIALID AND T3.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIALPRODUCE TMP ON TM.FMATERIALID=TMP.FMATERIALID ");
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIALSTOCK TMS ON TM.FMATERIALID=TMS.FMATERIALID ");
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIALPLAN TMPLN ON TMPLN.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendLine(sbTables.ToString());
            sbSql.AppendFormat(" LEFT JOIN T_BD_UNIT_L TUPL ON T1.FBASEUNITID=TUPL.FUNITID AND TUPL.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();
            sbSql.AppendFormat(@" LEFT JOIN T_BD_MATERIALINVPTY TMIPB ON TMIPB.FMATERIALID=TM.FMATERIALID AND TMIPB.FINVPTYID=10003 AND TMIPB.FISAFFECTPLAN='1' ","10003").AppendLine();
            sbSql.AppendFormat(@" LEFT JOIN T_BD_MATERIALINVPTY TMIPM ON TMIPM.FMATERIALID=TM.FMATERIALID AND TMIPM.FINVPTYID=10006 AND TMIPM.FISAFFECTPLAN='1' ","10006").AppendLine();
            sbSql.AppendLine(" WHERE t1.FCOMPUTEID = @FCOMPUTEID ");
            sbSql.AppendLine(" AND T1.FBASETOTALQTY>0 AND T1.FDATASOURCE='O' ");
            sbSql.AppendLine(strWhere);
            AppServiceContext.DBService.Execute(base.Context, sbSql.ToString(), lstSqlParams);
        }
        /// <summary>
        /// 获取MTO物料用供应子SQL
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="insertSql"></param>
        /// <returns></returns> 
        protected void GetSelectMtoInvSqlBySupply(IRptParams filter, string insertSql)
        {
            StringBuilder sbSql = new StringBuilder();
            StringBuilder sbTables = new StringBuilder();
            List<SqlParam> lstSqlParams = new List<SqlParam>();
            lstSqlParams.Add(new SqlParam("@FCOMPUTEID", KDDbType.AnsiString, ComputeId));
            var strWhere = GetFilterString(filter, "T1.FSUPPLYDATE", sbTables, lstSqlParams);
            string mtoInvsql = GetMtoInvTableSql(TmpMrpSupplyTbl, ComputeId);

            sbSql.AppendLine(insertSql);
            sbSql.AppendLine(@" SELECT TM.FMATERIALID AS FMATERIALID,TM.FNUMBER AS FMATERIALNUMBER, T3.FNAME AS FMATERIALNAME,T3.FSPECIFICATION AS FMATERIALMODEL, TMB.FERPCLSID AS FMATERIALCLSID,");
            sbSql.AppendFormat(" {0} AS FDEMANDDATE, ", InvDateKsqlStr).AppendLine();
            sbSql.AppendLine(@" T1.FBASEUNITID AS FBASEUNITID,TUPL.FNAME AS FBASEUNITIDNAME,
 CASE WHEN TMIPB.FMATERIALID IS NULL THEN 0 ELSE BOM.FMASTERID END AS FBOMID, CASE WHEN TMIPB.FMATERIALID IS NULL THEN N' ' ELSE BOM.FNUMBER END AS FBOMNUMBER, 
 CASE WHEN TMIPM.FMATERIALID IS NULL THEN N' ' ELSE T1.FMTONO END AS FMTONO, 
T1.FAUXPROPID AS FAUXPROPID, 
 0.0 AS FSafeStockQty, 
  T1.FBASETOTALQTY AS FOPENSTOCKQTY, 
 0.0 AS FGROSSREQUIREQTY, 
 0.0 AS FALLOWSTOCKQTY, 
 0.0 AS FNETCALCQTY, 
 0.0 AS FAllocatedQty, 
 0.0 AS FPLANORDERQTY, 
 0.0 AS FROQTY, 
 TM.FMASTERID,TM.FUSEORGID, 
 T1.FRELATIONFORMID as FSUPPLYFORMID,T1.FRELATIONINTERID as FSUPPLYINTERID,T1.FRELATIONENTRYID as FSUPPLYENTRYID,'0' as FISGROUP ");
            // The derived table gets alias T1, so the shared joins and the WHERE text from
            // GetFilterString apply unchanged.
            sbSql.AppendFormat(" FROM ({0}) T1 ", mtoInvsql).AppendLine();
            sbSql.AppendLine(" LEFT JOIN T_ENG_BOM BOM ON T1.FBOMID=BOM.FID ");
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIAL TM ON T1.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendFormat(" LEFT JOIN T_BD_MATERIAL_L T3 ON TM.FMATERIALID=T3.FMATERIALID AND T3.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIALPRODUCE TMP ON TM.FMATERIALID=TMP.FMATERIALID ");
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIALSTOCK TMS ON TM.FMATERIALID=TMS.FMATERIALID ");
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIALPLAN TMPLN ON TMPLN.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendLine(sbTables.ToString());
            sbSql.AppendFormat(" LEFT JOIN T_BD_UNIT_L TUPL ON T1.FBASEUNITID=TUPL.FUNITID AND TUPL.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();
            sbSql.AppendFormat(@" LEFT JOIN T_BD_MATERIALINVPTY TMIPB ON TMIPB.FMATERIALID=TM.FMATERIALID AND TMIPB.FINVPTYID=10003 AND TMIPB.FISAFFECTPLAN='1' ","10003").AppendLine();
            sbSql.AppendFormat(@" LEFT JOIN T_BD_MATERIALINVPTY TMIPM ON TMIPM.FMATERIALID=TM.FMATERIALID AND TMIPM.FINVPTYID=10006 AND TMIPM.FISAFFECTPLAN='1' ","10006").AppendLine();
            sbSql.AppendLine(" WHERE t1.FCOMPUTEID = @FCOMPUTEID ");
            sbSql.AppendLine(" AND T1.FBASETOTALQTY>0 ");
            sbSql.AppendLine(strWhere);
            AppServiceContext.DBService.Execute(base.Context, sbSql.ToString(), lstSqlParams);
        }
        /// <summary>
        /// 获取需求子SQL
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="insertSql"></param>
        /// <returns></returns>
        private void GetSelectWhereSqlByDemand(IRptParams filter, string insertSql)
        {
            StringBuilder sbSql = new StringBuilder();
            StringBuilder sbTables= new StringBuilder();
            List<SqlParam> lstSqlParams = new List<SqlParam>();
            // There is no compute id condition here, since the demand temp table was built for
            // ComputeId. WHERE 1=1 lets the AND-prefixed filter text follow directly.
            var strWhere = GetFilterString(filter, "T1.FDEMANDDATE", sbTables, lstSqlParams);
            sbSql.AppendLine(insertSql);
            sbSql.AppendLine("SELECT ");
            sbSql.AppendLine(@" 
TM.FMATERIALID AS FMATERIALID,TM.FNUMBER AS FMATERIALNUMBER,
T3.FNAME AS FMATERIALNAME,T3.FSPECIFICATION AS FMATERIALMODEL,TMB.FERPCLSID AS FMATERIALCLSID,");
            // Sources 'D' and 'C' take the inventory date literal, and other sources keep the
            // demand date.
            sbSql.AppendFormat("(CASE T1.FDATASOURCE WHEN 'D' THEN {0} WHEN 'C' THEN {0} ELSE T1.FDEMANDDATE END) AS FDEMANDDATE,", InvDateKsqlStr).AppendLine();
            sbSql.AppendLine(@"T1.FBASEUNITID AS FBASEUNITID,TUPL.FNAME AS FBASEUNITIDNAME ,
 CASE WHEN TMIPB.FMATERIALID IS NULL THEN 0 ELSE BOM.FMASTERID END AS FBOMID, CASE WHEN TMIPB.FMATERIALID IS NULL THEN N' ' ELSE BOM.FNUMBER END AS FBOMNUMBER, 
 CASE WHEN TMIPM.FMATERIALID IS NULL THEN N' ' ELSE T1.FMTONO END AS FMTONO, 

T1.FAUXPROPID AS FAUXPROPID,");
            // 'C' rows give safe stock. 'D' rows give negative opening stock: a gross of 8 becomes
            // -8.
            sbSql.AppendLine("(CASE T1.FDATASOURCE WHEN 'C' THEN T1.FBASEGROSSQTY ELSE 0 END) AS FSafeStockQty,");
            sbSql.AppendLine("(CASE T1.FDATASOURCE WHEN 'D' THEN 0-T1.FBASEGROSSQTY ELSE 0 END) AS FOPENSTOCKQTY,");
            // Gross requirement: forecast rows ('A' with PLN_FORECAST) count gross less write-off,
            // with a null write-off taken as 0, e.g. 100 - 30 = 70. Other 'A' rows, and 'B' rows
            // from planned orders, count at full gross.
            sbSql.AppendLine(" (CASE WHEN T1.FDATASOURCE='A' AND T1.FRELATIONFORMID='PLN_FORECAST' THEN T1.FBASEGROSSQTY-ISNULL(T1.FBASEWRITEOFFQTY,0) ");
            sbSql.AppendLine(" WHEN ((T1.FDATASOURCE='A') OR (T1.FDATASOURCE='B' AND T1.FRELATIONFORMID='PLN_PLANORDER')) THEN T1.FBASEGROSSQTY ELSE 0 END) AS FGROSSREQUIREQTY, ");
            sbSql.AppendLine("0 AS FALLOWSTOCKQTY,");
            sbSql.AppendLine("0 AS FNETCALCQTY,");
            // Allocated: 'B' rows from requirement orders use FBASEDEMANDQTY, and other 'B' rows
            // not from planned orders use gross. 'B' rows from planned orders land in gross
            // requirement instead.
            sbSql.AppendLine(" (CASE WHEN T1.FDATASOURCE='B' AND T1.FRELATIONFORMID='PLN_REQUIREMENTORDER' THEN T1.FBASEDEMANDQTY ");
            sbSql.AppendLine(" WHEN (T1.FDATASOURCE='B' AND T1.FRELATIONFORMID<>'PLN_PLANORDER') THEN T1.FBASEGROSSQTY ELSE 0 END) AS FAllocatedQty, ");
            // ORDERQTY 
            sbSql.AppendLine("0 AS FPLANORDERQTY,");
            // ROQTY 
            sbSql.AppendLine("0 AS FROQTY,");
            sbSql.AppendLine("TM.FMASTERID,TM.FUSEORGID,");
            sbSql.AppendLine("FRELATIONFORMID as FSUPPLYFORMID,FRELATIONINTERID as FSUPPLYINTERID,FRELATIONENTRYID as FSUPPLYENTRYID,'0' as FISGROUP ");
            sbSql.AppendFormat("FROM {0} T1  ", TmpMrpDemandTbl).AppendLine();
            sbSql.AppendLine("LEFT JOIN T_ENG_BOM BOM ON T1.FBOMID=BOM.FID ");
            sbSql.AppendLine("INNER JOIN T_BD_MATERIAL TM ON T1.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendFormat("LEFT JOIN T_BD_MATERIAL_L T3 ON TM.FMATERIALID=T3.FMATERIALID AND T3.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();
            sbSql.AppendLine("INNER JOIN T_BD_MATERIALPRODUCE TMP ON TM.FMATERIALID=TMP.FMATERIALID ");
            sbSql.AppendLine("INNER JOIN T_BD_MATERIALSTOCK TMS ON TM.FMATERIALID=TMS.FMATERIALID ");
            sbSql.AppendLine("INNER JOIN T_BD_MATERIALPLAN TMPLN ON TMPLN.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendLine(sbTables.ToString());
            sbSql.AppendFormat("LEFT JOIN T_BD_UNIT_L TUPL ON T1.FBASEUNITID=TUPL.FUNITID AND TUPL.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();
            sbSql.AppendFormat(@" LEFT JOIN T_BD_MATERIALINVPTY TMIPB ON TMIPB.FMATERIALID=TM.FMATERIALID AND TMIPB.FINVPTYID=10003 AND TMIPB.FISAFFECTPLAN='1' ","10003").AppendLine();
            sbSql.AppendFormat(@" LEFT JOIN T_BD_MATERIALINVPTY TMIPM ON TMIPM.FMATERIALID=TM.FMATERIALID AND TMIPM.FINVPTYID=10006 AND TMIPM.FISAFFECTPLAN='1' ","10006").AppendLine();
            sbSql.AppendLine(" WHERE 1=1 ");
            sbSql.AppendFormat("{0}", strWhere);
            AppServiceContext.DBService.Execute(base.Context, sbSql.ToString(), lstSqlParams);
            // Runs right after the demand insert, so the test sees only demand rows. A material
            // counts when safe + gross + allocated is not 0.
            if (!ShowNoDemandMtrl)
            {
                sbSql.Clear();
                sbSql.AppendFormat(" SELECT DISTINCT FMATERIALID FROM {0} ", this.tmpDetailTbl).AppendLine();
                sbSql.AppendLine(" WHERE (FSAFESTOCKQTY+FGROSSREQUIREQTY+FALLOCATEDQTY)<>0 ");
                var matLs = new List<long>();
                using (var reader = AppServiceContext.DBService.ExecuteReader(base.Context, sbSql.ToString()))
                {
                    while (reader.Read())
                    {
                        long mid = Convert.ToInt64(reader["FMATERIALID"]);
                        matLs.Add(mid);
                    }
                }
                HasDemandMtrlIds = matLs.ToArray();
            }
            else
            {
                // Null means no material restriction in FillDetailMidTempTblData.
                HasDemandMtrlIds = null;
            }
        }
        /// <summary>
        /// 获取临时表里没有需求数据的物料
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="insertSql"></param>
        private void GetSelectWhereSqlByMtrl(IRptParams filter, string insertSql)
        {
            StringBuilder sbSql = new StringBuilder();
            StringBuilder sbTables = new StringBuilder();
            List<SqlParam> lstSqlParams = new List<SqlParam>();
            lstSqlParams.Add(new SqlParam("@FCOMPUTEID", KDDbType.AnsiString, ComputeId));
            var strWhere = GetFilterString(filter, string.Empty, sbTables, lstSqlParams);
            sbSql.AppendLine(insertSql);
            sbSql.AppendLine("SELECT DISTINCT ");
            sbSql.AppendLine(@"TM.FMATERIALID AS FMATERIALID,TM.FNUMBER AS FMATERIALNUMBER,
T3.FNAME AS FMATERIALNAME,T3.FSPECIFICATION AS FMATERIALMODEL,TMB.FERPCLSID AS FMATERIALCLSID,");
            sbSql.AppendLine("NULL AS FDEMANDDATE,");
            sbSql.AppendLine(@"T1.FBASEUNITID AS FBASEUNITID,TUPL.FNAME AS FBASEUNITIDNAME ,
 0 AS FBOMID, N' ' AS FBOMNUMBER, 
 N' ' AS FMTONO, 
T1.FAUXPROPID AS FAUXPROPID,");
            sbSql.AppendLine("0 AS FSafeStockQty,");
            sbSql.AppendLine("0 AS FOPENSTOCKQTY,");
            sbSql.AppendLine("0 AS FGROSSREQUIREQTY,");
            sbSql.AppendLine("0 AS FALLOWSTOCKQTY,");
            sbSql.AppendLine("0 AS FNETCALCQTY,");
            sbSql.AppendLine("0 AS FAllocatedQty,");
            sbSql.AppendLine("0 AS FPLANORDERQTY,");
            sbSql.AppendLine("0 AS FROQTY,");
            sbSql.AppendLine("TM.FMASTERID,TM.FUSEORGID,");
            sbSql.AppendLine("' ' as FSUPPLYFORMID,' ' as FSUPPLYINTERID,' ' as FSUPPLYENTRYID,'0' as FISGROUP ");
            sbSql.AppendFormat("FROM {0} T1  ", "T_MRP_MATERIALDATA").AppendLine();
            sbSql.AppendLine("INNER JOIN T_BD_MATERIAL TM ON T1.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendFormat("LEFT JOIN T_BD_MATERIAL_L T3 ON TM.FMATERIALID=T3.FMATERIALID AND T3.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();
            sbSql.AppendLine("INNER JOIN T_BD_MATERIALPLAN TMPLN ON TMPLN.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendLine(sbTables.ToString());
            sbSql.AppendFormat("LEFT JOIN T_BD_UNIT_L TUPL ON T1.FBASEUNITID=TUPL.FUNITID AND TUPL.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();
            // The left join plus IS NULL keeps only materials absent from tmpDetailTbl. DISTINCT
            // then removes repeats coming from the material data table.
            sbSql.AppendFormat("LEFT JOIN {0} TMPDT ON TMPDT.FMATERIALID=T1.FMATERIALID ", this.tmpDetailTbl).AppendLine();
            sbSql.AppendLine(" WHERE t1.FCOMPUTEID = @FCOMPUTEID AND TMPDT.FMATERIALID IS NULL ");
            sbSql.AppendFormat("{0}", strWhere);
            AppServiceContext.DBService.Execute(base.Context, sbSql.ToString(), lstSqlParams);
        }

        #region 子表行记录触发更新
        /// <summary>
        /// 组织子表行记录触发更新
        /// </summary>
        private void UpdateDetailTblDataForAuxp()
        {
            Dictionary<long, List<long>> matAuxPtyInfo = new Dictionary<long, List<long>>();
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendFormat("select distinct t1.FMATERIALID,t2.FAUXPROPERTYID from {0} t1 ", this.tmpDetailTbl).AppendLine();
            sbSql.AppendLine("inner join t_BD_MaterialAuxPty t2 on t1.FMATERIALID=t2.FMATERIALID");
            sbSql.AppendLine("where t2.FISAFFECTPLAN='1' AND T1.FISGROUP='0' ");
            var dyCol = AppServiceContext.DBService.ExecuteDynamicObject(base.Context, sbSql.ToString(),
                parameters: new List<Kingdee.BOS.SqlParam>().ToArray());
            if (ListUtils.IsEmpty(dyCol))
            {
                return;
            }
            // Groups the property rows by material id. Each group becomes the list passed to
            // GetAuxName.
            var dyMatAuxPty = dyCol.GroupBy(c => new key<long>(Convert.ToInt64(c["FMATERIALID"])));

            if (dyMatAuxPty.Count() < 1)
            {
                return;
            }
            List<long> auxItmIs;
            foreach (var item in dyMatAuxPty)
            {
                auxItmIs = item.Select(c => Convert.ToInt64(c["FAUXPROPERTYID"])).ToList();
                matAuxPtyInfo.Add(item.Key.materialId, auxItmIs);
            }
            StringBuilder updateAuxPropSql = new StringBuilder();

            // Only raw rows with an aux value above 0 are named. Other rows keep a null name.
            var sql = string.Format(@" select distinct FMATERIALID,FAUXPROPID from {0} where FAUXPROPID>0 AND FISGROUP='0'", tmpDetailTbl);
            var auxDs = AppServiceContext.DBService.ExecuteDynamicObject(this.Context, sql);
            if (ListUtils.IsEmpty(auxDs))
            {
                return;
            }
            DataTable tempDt = new DataTable();
            tempDt.Columns.Add("FAUXPROPNAME");
            tempDt.Columns.Add("FMATERIALID");
            tempDt.Columns.Add("FAUXPROPID");
            tempDt.Columns.Add("FISGROUP");
            long itemMaterialId;
            long itemAuxPropId;
            List<long> lstMtrlAuxPtys;

            Dictionary<string, string> dicNames = new Dictionary<string, string>();
            foreach (var auxRow in auxDs)
            {
                itemMaterialId = Convert.ToInt64(auxRow["FMATERIALID"]);
                itemAuxPropId = Convert.ToInt64(auxRow["FAUXPROPID"]);
                // Materials without plan-affecting aux properties get no list and are skipped, so
                // their rows keep a null name.
                matAuxPtyInfo.TryGetValue(itemMaterialId, out lstMtrlAuxPtys);

                if (!ListUtils.IsEmpty(lstMtrlAuxPtys))
                {
                    var auxpName = string.Empty;
                    var dicKey = itemMaterialId.ToString() + "_" + itemAuxPropId.ToString();
                    // Names are cached under the key materialId_auxPropId.
                    if (!dicNames.TryGetValue(dicKey, out auxpName))
                    {
                        auxpName = AppServiceContext.AuxService.GetAuxName(base.Context, itemAuxPropId, lstMtrlAuxPtys);
                        dicNames.Add(dicKey, auxpName);
                    }
                    DataRow newRow = tempDt.NewRow();
                    newRow[0] = auxpName;
                    newRow[1] = itemMaterialId;
                    newRow[2] = itemAuxPropId;
                    newRow[3] = 0;
                    tempDt.Rows.Add(newRow);
                }
            }
            if (tempDt.Rows.Count <= 0)
            {
                return;
            }
            BatchSqlParam SqlParam = new BatchSqlParam(tmpDetailTbl, tempDt);
            SqlParam.AddSetExpression("FAUXPROPNAME", KDDbType.AnsiString, "FAUXPROPNAME");
            SqlParam.AddWhereExpression("FMATERIALID", KDDbType.Int32, "FMATERIALID", "");
            SqlParam.AddWhereExpression("FAUXPROPID", KDDbType.Int32, "FAUXPROPID", "");
            // FISGROUP 0 limits the update to raw rows.
            SqlParam.AddWhereExpression("FISGROUP", KDDbType.Int32, "FISGROUP", "");
            DBUtils.BatchUpdate(base.Context, SqlParam);
        }
        /// <summary>
        /// 更新库存行的需求日期
        /// </summary>
        private void UpdateDetailTblStockRowDemandDate()
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendFormat(" merge into {0} u1 using( ", this.tmpDetailTbl);
            sbSql.AppendLine("select FMASTERID,min(FDEMANDDATE) as FDEMANDDATE,FBOMID,FMTONO,FAUXPROPNAME,FUSEORGID ");
            sbSql.AppendFormat("from {0} ", this.tmpDetailTbl);
            // Rows still carrying the inventory literal are excluded from the minimum. A dimension
            // that has only such rows produces no match, so its inventory rows keep the literal
            // date.
            sbSql.AppendFormat("where fdemanddate <> {0} group by FMASTERID,FBOMID,FMTONO,FAUXPROPNAME,FUSEORGID) u2 ", InvDateKsqlStr).AppendLine();
            // Matching uses '=', which is never true for NULL. Rows with a null aux name or
            // another null key column are not updated.
            sbSql.AppendLine(@"on (u1.FMASTERID = u2.FMASTERID and u1.FBOMID = u2.FBOMID 
and u1.FMTONO = u2.FMTONO and u1.FAUXPROPNAME = u2.FAUXPROPNAME ");
            sbSql.AppendFormat("and u1.FUSEORGID = u2.FUSEORGID and u1.FSUPPLYFORMID = '{0}') ", "STK_Inventory");
            sbSql.AppendLine("when matched then update set u1.fdemanddate = u2.FDEMANDDATE");
            AppServiceContext.DbUtils.Execute(base.Context, sbSql.ToString());
        }

        /// <summary>
        /// 更新物料属性
        /// </summary>
        /// <param name="tableName"></param>
        private void UpdateMaterialClsId(string tableName)
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendFormat(" MERGE INTO {0} U1 USING( ", tableName);
            sbSql.AppendLine("SELECT A.FIDENTITYID,A.FMATERIALCLSID,L.FCAPTION ");
            sbSql.AppendFormat(@"FROM {0} A INNER JOIN T_META_FORMENUMITEM B ON A.FMATERIALCLSID=B.FVALUE AND B.FID='{1}' ", tableName,"ac14913e-bd72-416d-a50b-2c7432bbff63");
            sbSql.AppendFormat("LEFT JOIN T_META_FORMENUMITEM_L L ON B.FENUMID=L.FENUMID AND L.FLOCALEID={0} ", this.Context.UserLocale.LCID);
            sbSql.AppendLine(") U2 ON U1.FIDENTITYID=U2.FIDENTITYID ");
            sbSql.AppendLine("WHEN MATCHED THEN UPDATE SET U1.FMATERIALCLSID = U2.FCAPTION");
            AppServiceContext.DbUtils.Execute(base.Context, sbSql.ToString());
        }


        /// <summary>
        /// Adds dated display rows ('1') by summing '2' rows across organisations and source lines.
        /// The grouping is by name, number, model, attribute, date, unit, BOM number, MTO and aux
        /// name. Material and BOM ids are written as 0 and restored later by UpdateMaterialId and
        /// UpdateBomId.
        /// </summary>
        private void FillGroupTblData()
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("");
            sbSql.AppendFormat("INSERT INTO {0}", this.tmpDetailTbl).AppendLine();
            sbSql.AppendLine(@"(FMATERIALID,FMATERIALNAME,
FMATERIALNUMBER,FMATERIALMODEL,FMATERIALCLSID,
FBOMID,FBASEUNITID,FBASEUNITIDNAME,FBOMNUMBER,
FMTONO,FAUXPROPNAME,
FDEMANDDATE,
FOPENSTOCKQTY,FGROSSREQUIREQTY,FALLOWSTOCKQTY,FAllocatedQty,FPLANORDERQTY,FROQTY,FISGROUP)");
            sbSql.AppendLine(@"SELECT 0 AS FMATERIALID,A.FMATERIALNAME,A.FMATERIALNUMBER,A.FMATERIALMODEL,FMATERIALCLSID,
0 AS FBOMID,A.FBASEUNITID,A.FBASEUNITIDNAME,A.FBOMNUMBER,A.FMTONO,A.FAUXPROPNAME,
A.FDEMANDDATE,
SUM(A.FOPENSTOCKQTY) AS FOPENSTOCKQTY,
SUM(A.FGROSSREQUIREQTY) as FGROSSREQUIREQTY,
SUM(A.FALLOWSTOCKQTY) AS FALLOWSTOCKQTY,
SUM(A.FAllocatedQty) AS FAllocatedQty,
SUM(A.FPLANORDERQTY) AS FPLANORDERQTY,
SUM(A.FROQTY) AS FROQTY,
 '1' AS FISGROUP ");
            sbSql.AppendFormat("FROM {0} A", this.tmpDetailTbl).AppendLine();
            sbSql.AppendLine(" WHERE FISGROUP='2' ");
            sbSql.AppendLine(@"GROUP BY A.FMATERIALNAME,A.FMATERIALNUMBER,A.FMATERIALMODEL,A.FMATERIALCLSID,A.FDEMANDDATE,
A.FBASEUNITID,A.FBASEUNITIDNAME,A.FBOMNUMBER,A.FMTONO,A.FAUXPROPNAME");
            AppServiceContext.DbUtils.Execute(base.Context, sbSql.ToString());
        }
        /// <summary>
        /// 按日填充物料组行记录
        /// </summary>
        private void FillGroupTblDataForDateGroupRow()
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("");
            sbSql.AppendFormat("INSERT INTO {0}", this.tmpDetailTbl).AppendLine();
            sbSql.AppendLine(@"(FMATERIALID,FMATERIALNAME,
FMATERIALNUMBER,FMATERIALMODEL,
FBOMID,FBASEUNITID,FBASEUNITIDNAME,FBOMNUMBER,
FMTONO,FAUXPROPNAME,
FDEMANDDATE,
FOPENSTOCKQTY,FGROSSREQUIREQTY,FALLOWSTOCKQTY,FAllocatedQty,FPLANORDERQTY,FROQTY,FISGROUP)");
            sbSql.AppendLine(@"SELECT 0 AS FMATERIALID,A.FMATERIALNAME,A.FMATERIALNUMBER,A.FMATERIALMODEL,
0 AS FBOMID,A.FBASEUNITID,A.FBASEUNITIDNAME,A.FBOMNUMBER,A.FMTONO,A.FAUXPROPNAME,
{ts'9999-12-31'} as FDEMANDDATE,
SUM(A.FOPENSTOCKQTY) AS FOPENSTOCKQTY,
SUM(A.FGROSSREQUIREQTY) as FGROSSREQUIREQTY,
SUM(A.FALLOWSTOCKQTY) AS FALLOWSTOCKQTY,
SUM(A.FAllocatedQty) AS FAllocatedQty,
SUM(A.FPLANORDERQTY) AS FPLANORDERQTY,
SUM(A.FROQTY) AS FROQTY,
 '1' AS FISGROUP ");
            sbSql.AppendFormat("FROM {0} A", this.tmpDetailTbl).AppendLine();
            sbSql.AppendLine(" WHERE FISGROUP='2' ");
            sbSql.AppendLine(@"GROUP BY A.FMATERIALNAME,A.FMATERIALNUMBER,A.FMATERIALMODEL,
A.FBASEUNITID,A.FBASEUNITIDNAME,A.FBOMNUMBER,A.FMTONO,A.FAUXPROPNAME");
            AppServiceContext.DbUtils.Execute(base.Context, sbSql.ToString());
        }

        /// <summary>
        /// 更新物料ID
        /// </summary>
        /// <param name="tableName"></param>
        private void UpdateMaterialId(string tableName)
        {
            string sql = string.Format(@" 
MERGE INTO {0} U1 USING ( 
    SELECT MIN(TM.FMASTERID) AS FMASTERID, T1.FIDENTITYID FROM {0} T1 
    INNER JOIN T_BD_MATERIAL TM ON TM.FNUMBER=T1.FMATERIALNUMBER AND TM.FMASTERID=TM.FMATERIALID 
    GROUP BY T1.FIDENTITYID 
) U2 ON U2.FIDENTITYID=U1.FIDENTITYID 
WHEN MATCHED THEN UPDATE SET 
FMATERIALID=U2.FMASTERID 
",tableName);
            AppServiceContext.DbUtils.Execute(base.Context, sql);
        }
        /// <summary>
        /// 更新BOMID
        /// </summary>
        /// <param name="tableName"></param>
        private void UpdateBomId(string tableName)
        {
            string sql = string.Format(@" 
MERGE INTO {0} U1 USING ( 
    SELECT MIN(TM.FMASTERID) AS FMASTERID, T1.FIDENTITYID FROM {0} T1 
    INNER JOIN T_ENG_BOM TM ON TM.FNUMBER=T1.FBOMNUMBER AND TM.FMASTERID=TM.FID 
    GROUP BY T1.FIDENTITYID 
) U2 ON U2.FIDENTITYID=U1.FIDENTITYID 
WHEN MATCHED THEN UPDATE SET 
FBOMID=U2.FMASTERID 
",tableName);
            AppServiceContext.DbUtils.Execute(base.Context, sql);
        }
        #endregion

        /// <summary>
        /// 获取展开的物料
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private void GetExpandMtrls(IRptParams filter)
        {
            ExpMtrlMasterIds.Clear();
            DynamicObjectCollection dyMtrl = GetMtrlScopeInfos(filter);
            if (ListUtils.IsEmpty(dyMtrl))
            {
                return;
            }
            var dyMtrls = dyMtrl.Select(s => s.GetDynamicValue<long>("FMASTERID", 0)).Distinct().ToList();
            ExpMtrlMasterIds.AddRange(dyMtrls);

            FormMetadata bopObj = AppServiceContext.MetadataService.Load(this.Context, "PRD_PPBOM", true) as FormMetadata;
            var expOption = new MemMoConfirmOption(bopObj);
            expOption.ExpandLevelTo = 0;
            expOption.DeleteVirtualMaterial = false;
            expOption.BomExpandId = SequentialGuid.NewGuid().ToString();
            expOption.CsdSubstitution = true;
            var lstSource = BuildBomExpandSourceData(dyMtrl);
            // With no source rows, only the root materials remain in the list.
            if (ListUtils.IsEmpty(lstSource))
            {
                return;
            }
            IBomExpandMemService bomExpandService = AppServiceContext.GetMFGService<IBomExpandMemService>();

            var dyResult = bomExpandService.ExpandBomForward(base.Context, lstSource, expOption);
            var dyBomExpand = dyResult.GetDynamicObjectItemValue<DynamicObjectCollection>("BomExpandResult", null);
            // Child master ids are read from each result's MATERIALID object under the key
            // MsterId, spelled as it stands.
            dyMtrls = dyBomExpand.Select(s => s.GetDynamicValue<DynamicObject>("MATERIALID", null)
                .GetDynamicValue<long>("MsterId", 0)).Distinct().ToList();
            ExpMtrlMasterIds.AddRange(dyMtrls);
        }
        /// <summary>
        /// Builds one source row per root material with a need quantity of 0. A row without a BOM
        /// takes the default standard BOM for its master id and use organisation.
        /// </summary>
        protected virtual List<DynamicObject> BuildBomExpandSourceData(DynamicObjectCollection bomExpandOriginalInfos)
        {
            var lst = new List<DynamicObject>();
            foreach (var item in bomExpandOriginalInfos)
            {
                long materialId = item.GetDynamicObjectItemValue<long>("FMATERIALID", 0);
                long unitId = item.GetDynamicObjectItemValue<long>("FBASEUNITID", 0);
                long bomId = item.GetDynamicObjectItemValue<long>("FBOMID", 0);
                decimal needQty = 0M;
                var bomInfoRow = (BomForwardSourceDynamicRow)BomForwardSourceDynamicRow.CreateInstance();
                bomInfoRow.UnitId_Id = unitId;
                bomInfoRow.MaterialId_Id = materialId;
                bomInfoRow.BomId_Id = bomId;
                bomInfoRow.NeedQty = needQty;
                bomInfoRow.TimeUnit = "1";
                //获取BOM
                if (bomInfoRow.BomId_Id <= 0)
                {
                    bomInfoRow.BomId_Id = MFGBomHelperUtil.GetDefaultStandBomIdByOrgId(base.Context, item.GetDynamicObjectItemValue<long>("FMASTERID", 0),
                        item.GetDynamicObjectItemValue<long>("FUSEORGID", 0));
                }
                lst.Add(bomInfoRow.DataEntity);
            }
            return lst;
        }
        /// <summary>
        /// 获取筛选的物料范围
        /// </summary>
        /// <param name="dyFilter"></param>
        /// <returns></returns>
        private string GetInitMtrlScopeFilter(DynamicObject dyFilter)
        {
            string mtrlScopeFilter = string.Empty;
            bool isExpandMtrl = StringUtils.EqualsIgnoreCase(GetDataByKey(dyFilter, "ExpandSubordinateMtrl").ToString(), "true");
            if (!isExpandMtrl)
            {
                var mtrlBegin = (DynamicObject)dyFilter["MaterialBegin"];
                var mtrlEnd = (DynamicObject)dyFilter["MaterialEnd"];
                string mtrlWhere = string.Empty;
                if (GetDataByKey(mtrlBegin, "Number").Length > 0)
                {
                    mtrlWhere = string.Format(" AND TM.FNUMBER>='{0}' ", GetDataByKey(mtrlBegin, "Number").Replace("'", "''"));
                }
                if (GetDataByKey(mtrlEnd, "Number").Length > 0)
                {
                    mtrlWhere += string.Format(" AND TM.FNUMBER<='{0}' ", GetDataByKey(mtrlEnd, "Number").Replace("'", "''"));
                }
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(mtrlWhere))
                {
                    mtrlScopeFilter = string.Format(" INNER JOIN T_BD_MATERIAL TM ON TM.FMATERIALID=T1.FMATERIALID {0} ", mtrlWhere);
                }
            }
            return mtrlScopeFilter;
        }
        /// <summary>
        /// 获取过滤字符串
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="dsDateField"></param>
        /// <param name="sbTables"></param>
        /// <param name="sqlParams"></param>
        /// <returns></returns>
        private string GetFilterString(IRptParams filter, string dsDateField, StringBuilder sbTables, List<SqlParam> sqlParams)
        {
            StringBuilder sbSql = new StringBuilder();
            DynamicObject dyFilter = filter.FilterParameter.CustomFilter;
            DynamicObjectCollection dyMulOrgCol = dyFilter.GetDynamicObjectItemValue<DynamicObjectCollection>("MulOrgId", null);
            // Several organisations go into an IN list of ids, one organisation uses a parameter,
            // and none adds no condition.
            if (dyMulOrgCol.Count > 1)
            {
                sbSql.AppendFormat(" AND TM.FUSEORGID IN ({0})", string.Join(
                    ",", dyMulOrgCol.Select(e => e["MulOrgId_Id"])));
            }
            else if (dyMulOrgCol.Count == 1)
            {
                sbSql.AppendLine(" AND TM.FUSEORGID = @MTRLUSEORGID ");
                long mtrlUseOrgId = Convert.ToInt64(dyMulOrgCol[0]["MulOrgId_Id"]);
                sqlParams.Add(new SqlParam("@MTRLUSEORGID", KDDbType.Int64, mtrlUseOrgId));
            }

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dsDateField))
            {
                // A date condition is added only for queries that pass a date field.
                if (dyFilter["StartDate"] != null || dyFilter["EndDate"] != null)
                {
                    string strSql = "SELECT TLOG.FCREATEDATE FROM T_PLN_MRPLOG TLOG WHERE TLOG.FCOMPUTEID=@ComputeId ";
                    // Counts whole days from the fixed base date to the run's log date, or to
                    // today when the log row is missing. Inventory rows are compared with the
                    // bounds moved back by that many days. For an inventory row dated at the base,
                    // this equals testing the run's date against the bounds.
                    DateTime lastComputeDate = AppServiceContext.DBService.ExecuteScalar<DateTime>(this.Context, strSql, DateTime.Today.Date, new SqlParam("@ComputeId", KDDbType.AnsiString, ComputeId));
                    DateTime minDate = new DateTime(1993, 8, 8);
                    System.TimeSpan lastComDay = lastComputeDate - minDate;
                    int lastComDays = lastComDay.Days;
                    if (dyFilter["StartDate"] != null)
                    {
                        DateTime startDate = Convert.ToDateTime(dyFilter["StartDate"]);
                        string startKsqlDate = GetKsqlDatetime(startDate);
                        string startKsqlOpenStockDate = GetKsqlDatetime(startDate.AddDays(-lastComDays));
                        sbSql.AppendFormat(" AND ( (T1.FRELATIONFORMID<>'STK_Inventory' AND {0} >= {1}) OR (T1.FRELATIONFORMID='STK_Inventory' AND {0} >= {2}) ) ", dsDateField, startKsqlDate, startKsqlOpenStockDate).AppendLine();
                    }
                    if (dyFilter["EndDate"] != null)
                    {
                        // 取EndDate的23:59:59
                        DateTime endDate = Convert.ToDateTime(Convert.ToDateTime(dyFilter["EndDate"]).ToString("yyyy-MM-dd 23:59:59"));
                        // 将DateTime转为ksql的yyyy-MM-ddHH:mm:ss格式
                        string endKsqlDate = GetKsqlDatetime(endDate);
                        string endKsqlOpenStockDate = GetKsqlDatetime(endDate.AddDays(-lastComDays));
                        sbSql.AppendFormat(" AND ( (T1.FRELATIONFORMID<>'STK_Inventory' AND {0} <= {1}) OR (T1.FRELATIONFORMID='STK_Inventory' AND {0} <= {2}) ) ", dsDateField, endKsqlDate, endKsqlOpenStockDate).AppendLine();
                    }
                }
            }
            //物料属性
            string mtrlClsSql = dyFilter["MtrlCategory"].ToString();
            // This join is always added, because every caller's SELECT reads TMB.FERPCLSID and
            // this is its only join.
            sbTables.AppendLine("INNER JOIN T_BD_MATERIALBASE TMB ON TMB.FMATERIALID=TM.FMATERIALID ");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(mtrlClsSql))
            {
                // Comma-separated attribute codes with quotes doubled, e.g. 1,2 becomes
                // IN('1','2').
                var strClssIds = mtrlClsSql.Split(',').Select(s => s.Replace("'", "''"));
                sbSql.AppendFormat(" AND TMB.FERPCLSID IN('{0}')", string.Join("','", strClssIds));
            }
            if (this.IsExpandLower)
            {
                // An empty expansion list turns into a condition on material id 0 in place of the
                // join.
                if (ListUtils.IsEmpty(ExpMtrlMasterIds))
                {
                    sbSql.AppendLine(" AND T1.FMATERIALID=0 ");
                }
                else
                {
                    var expMtrlIds = ExpMtrlMasterIds.Distinct().ToArray();
                    // The expanded ids are passed as one list parameter and joined as a table on
                    // TM.FMASTERID.
                    var stMtrlTable = StringUtils.GetSqlWithCardinality(expMtrlIds.Length, "@MATERIALIDS");
                    sbTables.AppendFormat("INNER JOIN {0} TTM ON TTM.FID=TM.FMASTERID ", stMtrlTable).AppendLine();
                    sqlParams.Add(new SqlParam("@MATERIALIDS", KDDbType.Int64Item, expMtrlIds));
                }
            }
            else
            {
                var mtrlBegin = (DynamicObject)dyFilter["MaterialBegin"];
                var mtrlEnd = (DynamicObject)dyFilter["MaterialEnd"];
                if (GetDataByKey(mtrlBegin, "Number").Length > 0)
                {
                    sbSql.AppendLine(" AND TM.FNUMBER >= @MATERIALBEGIN ");
                    sqlParams.Add(new SqlParam("@MATERIALBEGIN", KDDbType.String, GetDataByKey(mtrlBegin, "Number")));
                }
                if (GetDataByKey(mtrlEnd, "Number").Length > 0)
                {
                    sbSql.AppendLine(" AND TM.FNUMBER <= @MATERIALEND ");
                    sqlParams.Add(new SqlParam("@MATERIALEND", KDDbType.String, GetDataByKey(mtrlEnd, "Number")));
                }
            }

            DynamicObjectCollection dyPlannerIds = dyFilter.GetDynamicValue<DynamicObjectCollection>("PlannerID", null);
            if (!ListUtils.IsEmpty(dyPlannerIds))
            {
                var lstPlannerIds = dyPlannerIds.Select(s => s.GetDynamicValue<long>("PlannerID_Id", 0))
                    .Distinct().ToArray();
                // Planner ids join TMPLN.FPLANERID through a list parameter.
                sbTables.AppendFormat("INNER JOIN {0} T1T ON T1T.FID=TMPLN.FPLANERID ",
                    StringUtils.GetSqlWithCardinality(lstPlannerIds.Count(), "@FPLANERID")).AppendLine();
                sqlParams.Add(new SqlParam("@FPLANERID", KDDbType.Int64Item, lstPlannerIds));
            }
            DynamicObjectCollection dyPurchaserIds = dyFilter.GetDynamicValue<DynamicObjectCollection>("PurchaserId", null);
            if (!ListUtils.IsEmpty(dyPurchaserIds))
            {
                var lstPurchaserIds = dyPurchaserIds.Select(s => s.GetDynamicValue<long>("PurchaserId_Id", 0))
                    .Distinct().ToArray();
                // The purchaser filter adds the material purchase table and joins its FPURCHASERID
                // to the id list.
                sbTables.AppendLine("INNER JOIN T_BD_MATERIALPURCHASE TMPUR ON TMPUR.FMATERIALID=TM.FMATERIALID ");
                sbTables.AppendFormat("INNER JOIN {0} T2T ON T2T.FID=TMPUR.FPURCHASERID",
                    StringUtils.GetSqlWithCardinality(lstPurchaserIds.Count(), "@FPURCHASERID")).AppendLine();
                sqlParams.Add(new SqlParam("@FPURCHASERID", KDDbType.Int64Item, lstPurchaserIds));
            }
            string planStrategySql = dyFilter.GetDynamicValue<string>("PlanStrategy", null);
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(planStrategySql))
            {
                var strStrategy = planStrategySql.Split(',').Select(s => s.Replace("'", "''")).ToArray();
                // One strategy uses '=', and several use an IN list, with quotes doubled.
                if (strStrategy.Length == 1)
                {
                    sbSql.AppendFormat(" AND TMPLN.FPLANNINGSTRATEGY='{0}' ", strStrategy.First()).AppendLine();
                }
                else if (strStrategy.Length > 1)
                {
                    sbSql.AppendFormat(" AND TMPLN.FPLANNINGSTRATEGY IN('{0}') ", string.Join("','", strStrategy)).AppendLine();
                }
            }
            string mtoNoBegin = dyFilter.GetDynamicValue<string>("MtoNoBegin", null);
            string mtoNoEnd = dyFilter.GetDynamicValue<string>("MtoNoEnd", null);
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(mtoNoBegin))
            {
                // The MTO range compares T1.FMTONO as text, with both bounds passed as parameters.
                sbSql.Append(" AND T1.FMTONO >= @MTONOBEGIN ");
                sqlParams.Add(new SqlParam("@MTONOBEGIN", KDDbType.String, mtoNoBegin));
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(mtoNoEnd))
            {
                sbSql.Append(" AND T1.FMTONO <= @MTONOEND ");
                sqlParams.Add(new SqlParam("@MTONOEND", KDDbType.String, mtoNoEnd));
            }
            return sbSql.ToString();
        }
        #endregion
    }
}
