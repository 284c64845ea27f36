/*
 * Builds an inventory reservation analysis report in a session staging table. Reservation links
 * whose supply is on-hand inventory are grouped and inserted first, and then, unless only
 * transfer-needing rows are requested, one row per inventory record marked with reserve type '9'.
 * The report SQL from the form metadata copies the staged rows into the report table in a fixed
 * sort order. Issue stock names and a running available quantity per inventory record are then
 * written back. When a page is read, GetThisRptPageData fills display values such as auxiliary
 * property names, location names, entry sequence numbers and customer names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.MFG.App;
using System.Data;
using Kingdee.K3.Core.BD.ServiceArgs;
using Kingdee.K3.BD.ServiceHelper;
using Kingdee.K3.Core.BD;

namespace Kingdee.K3.MFG.PLN.App.ReportPlugIn
{
    /// <summary>
    /// 库存预留分析表
    /// </summary>
    [Description("库存预留分析表服务端插件"), DisplayName("库存预留分析表")]
    public class InvReserveAnalyzeRpt : BaseControlRpt
    {
        /// <summary>
        /// 后面会临时生成模板表，这个是报表本身的模板表
        /// </summary>
        private string SysRptTmpTbl = string.Empty;

        /// <summary>
        /// 单据类型 与 明细表名称
        /// </summary>
        private Dictionary<string, List<string>> _selectedFields;

        /// <summary>
        /// 单据类型 与 明细表名称
        /// </summary>
        private Dictionary<string, List<string>> SelectedFields
        {
            get
            {
                // Built on first access and reused for the life of the instance. Each key is a
                // form id, and the first list element is the key of the entry entity whose
                // sequence number is shown. An empty key marks a form reserved at header level,
                // for which UpdateBillSeq and UpdateSrcBillSeq write sequence 0. A form id missing
                // from this map makes those methods return without touching the row, so its column
                // keeps the raw entry id that the SQL put there.
                if (this._selectedFields == null)
                {
                    this._selectedFields = new Dictionary<string, List<string>>();
                    this._selectedFields.Add("PRD_MO", new List<string> { "FTreeEntity" });
                    this._selectedFields.Add("SUB_SUBREQORDER", new List<string> { "FTreeEntity" });
                    this._selectedFields.Add("PRD_PPBOM", new List<string> { "FEntity" });
                    this._selectedFields.Add("SUB_PPBOM", new List<string> { "FEntity" });
                    this._selectedFields.Add("PUR_PurchaseOrder", new List<string> { "FPOOrderEntry" });
                    this._selectedFields.Add("PUR_Requisition", new List<string> { "FEntity" });
                    this._selectedFields.Add("PLN_PLANORDER", new List<string> { "" });
                    this._selectedFields.Add("SAL_SaleOrder", new List<string> { "FSaleOrderEntry" });
                    this._selectedFields.Add("PLN_FORECAST", new List<string> { "FEntity" });
                    this._selectedFields.Add("PRD_FeedMtrl", new List<string> { "FEntity" });
                    this._selectedFields.Add("PRD_ReturnMtrl", new List<string> { "FEntity" });
                    this._selectedFields.Add("PLN_REQUIREMENTORDER", new List<string> { "" });
                    this._selectedFields.Add("STK_MISCELLANEOUS", new List<string> { "FEntity" });
                    this._selectedFields.Add("PLN_RESERVE", new List<string> { "FEntity" });
                }

                return this._selectedFields;
            }
        }

        /// <summary>
        /// Sets a normal, non-tree report with a localized name and with columns taken from the UI
        /// designer. Group summaries are switched on; the columns they sum come from
        /// GetSummaryColumnInfo.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            base.ReportProperty.ReportType = ReportType.REPORT_NORMAL;
            base.ReportProperty.ReportName = new LocaleValue(ResManager.LoadKDString("库存预留分析表", "0151515153519000014258", SubSystemType.MFG, new object[0]), base.Context.UserLocale.LCID);
            base.ReportProperty.IsUIDesignerColumns = true;
            base.ReportProperty.IsGroupSummary = true;
        }

        /// <summary>
        /// The title row is built entirely from the custom filter by BuildRptTitle.
        /// </summary>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            DynamicObject customFilter = filter.FilterParameter.CustomFilter;
            return this.BuildRptTitle(filter);
        }

        /// <summary>
        /// Fills tableName, the report table passed in, in a fixed order. It stages data, copies it
        /// into the report table, indexes that table, names the issue stocks, and then computes
        /// running available quantities. The staging table must be filled before the copy, and the
        /// copy must finish before the running balance, which reads rows by FIDENTITYID.
        /// </summary>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            using (new SessionScope())
            {
                DynamicObject filterParam = filter.FilterParameter.CustomFilter;
                // 报表临时表
                string sqlCreateTableString = this.GetCreateTableString();
                // The session table is only a staging area. The TRUNCATE queued by SendDataSql
                // empties it, and it is dropped at the end of this method.
                string existRptTmpTbl = DBUtils.CreateSessionTemplateTable(this.Context, "TM_PLN_INVRESERVEANALYZERPT", sqlCreateTableString);

                // 1.插入报表明细数据
                List<SqlParam> sqlParams = new List<SqlParam>();
                // Detail rows come from reservation links. The parameters that GetRptFilter adds
                // while building the WHERE clause go into sqlParams and must be executed with this
                // same SQL.
                string reportDataSql = this.GetDetailDataSql(filter, existRptTmpTbl, sqlParams);
                AppServiceContext.DbUtils.Execute(this.Context, reportDataSql, sqlParams);

                // 2.插入(合计)
                if (!Convert.ToBoolean(filterParam["NeedTransOnly"]))
                {
                    List<SqlParam> sqlParamsInv = new List<SqlParam>();
                    // Inventory rows get their own parameter list because GetRptFilter adds
                    // parameters with the same names, such as @BeginLot, for both queries. With
                    // NeedTransOnly set, no inventory row is inserted, so UpdateRptCalData starts
                    // every balance at zero: a reservation of 30 then shows an available quantity
                    // of -30.
                    string reportInvSql = this.GetInventoryDataSql(filter, existRptTmpTbl, sqlParamsInv);
                    AppServiceContext.DbUtils.Execute(this.Context, reportInvSql, sqlParamsInv);
                }

                // 临时代码修正（调用统一代码问题）
                this.GetStockLoc(existRptTmpTbl);

                // 获取 当前临时表中 发料仓库、预设发料仓位
                var sqlGetStockLoc = string.Format(" SELECT DISTINCT FISSUESTOCKLOCID FROM {0} WHERE FISSUESTOCKLOCID>0 ", existRptTmpTbl);
                // DISTINCT keeps each issue location id once, and only positive ids are read. An
                // empty result skips the lookup step below.
                DynamicObjectCollection stockLocInfo = AppServiceContext.DBService.ExecuteDynamicObject(this.Context, sqlGetStockLoc, null);
                if (!ListUtils.IsEmpty(stockLocInfo))
                {
                    // Each id is read as a long, with 0 as the default for a missing value; the
                    // WHERE clause has already removed non-positive ids.
                    var idList = stockLocInfo.Select(s => s.GetDynamicValue<long>("FISSUESTOCKLOCID", 0)).ToList();

                    // The distinct issue location ids are passed to GetStockLocMap. Later,
                    // GetThisRptPageData looks up location ids in dctLocVal to fill FSTOCKLOC and
                    // FISSUESTOCKLOC.
                    this.GetStockLocMap(idList);
                }

                List<string> lstSql = new List<string>();
                // SendDataSql queues two statements in order: the report SQL that copies the
                // staged rows into tableName, and then a TRUNCATE of the staging table.
                this.SendDataSql(filter, tableName, lstSql, existRptTmpTbl);

                // Statements run in batches of 200. With the two statements queued here, the list
                // order is kept, so the copy runs before the truncate.
                AppServiceContext.DbUtils.ExecuteBatch(this.Context, lstSql, 200);

                // 系统报表表名
                this.SysRptTmpTbl = tableName;

                // 索引需要放在上面的数据插入后面，否则很慢
                var sqlIndex = base.GetIdentityFieldIndexSQL(tableName);
                // Calls the base method directly, which bypasses this class's override, so the
                // identity index is built once, after the bulk copy. Once SysRptTmpTbl holds this
                // table name, the override returns an empty statement for it.
                DBUtils.Execute(this.Context, sqlIndex);

                // 更新发料仓库名称
                string updateStockName = string.Format(@"MERGE INTO {0} S USING(
                SELECT A.FIDENTITYID,B.FNAME FROM {0} A LEFT JOIN T_BD_STOCK_L B ON A.FISSUESTOCK=B.FSTOCKID AND B.FLOCALEID={1}
                ) T ON S.FIDENTITYID=T.FIDENTITYID
                WHEN MATCHED THEN UPDATE SET S.FISSUESTOCKNAME=T.FNAME", tableName, this.Context.UserLocale.LCID.ToString());
                // The MERGE joins the report table to itself on FIDENTITYID, so every row is
                // matched. A row with no issue stock, or with no stock name in the user's
                // language, gets a null FISSUESTOCKNAME through the left join.
                AppServiceContext.DbUtils.Execute(this.Context, updateStockName);

                // 报表计算（累计可用量）
                this.UpdateRptCalData(tableName);

                // The staging table is dropped only after its rows have been copied and truncated
                // and the balances have been written to the report table.
                DBUtils.DropSessionTemplateTable(this.Context, existRptTmpTbl);
            }
        }

        /// <summary>
        /// Returns no index statement for the report table recorded in SysRptTmpTbl, because
        /// BuilderReportSqlAndTempTable builds that index itself after loading. Any other table
        /// name gets the base index SQL, compared case-insensitively.
        /// </summary>
        protected override string GetIdentityFieldIndexSQL(string tableName)
        {
            // 报表模板表不需要再次处理每条SQL
            if (StringUtils.EqualsIgnoreCase(tableName, this.SysRptTmpTbl))
            {
                return string.Empty;
            }

            return base.GetIdentityFieldIndexSQL(tableName);
        }

        /// <summary>
        /// 累计可用量计算
        /// </summary>
        /// <param name="tableName"></param>
        private void UpdateRptCalData(string tableName)
        {
            // 1.如果没记录直接,返回
            string sqlquery = string.Format("SELECT * FROM {0} ORDER BY FIDENTITYID", tableName);
            // Reads every report row in FIDENTITYID order and walks the rows once, keeping a
            // running available quantity per FINVENTORYID. The results are then written back in
            // one batch update.
            DataSet dsData = AppServiceContext.DbUtils.ExecuteDataSet(this.Context, sqlquery);
            // An empty DataSet and an empty table both end the calculation with nothing updated.
            if (dsData.Tables.Count <= 0)
            {
                return;
            }

            DataTable dtable = dsData.Tables[0];
            if (dtable.Rows.Count <= 0)
            {
                return;
            }

            // 2.已经根据预留类型、需求单据内码排序
            decimal totalAvbQty = new decimal(0);
            // inventoryId starts as null. Convert.ToString never returns null for a row value, so
            // the first row always resets the balance. Ids are compared as strings, matching the
            // VARCHAR column.
            string inventoryId = null;
            // Only the two recomputed quantities and the row identity are collected, so the batch
            // update touches nothing else.
            var dtBatch = new DataTable();
            dtBatch.Columns.Add("FBASEAVBQTY", typeof(decimal));
            dtBatch.Columns.Add("FSECAVBQTY", typeof(decimal));
            dtBatch.Columns.Add("fidentityid", typeof(long));
            foreach (DataRow dr in dtable.Rows)
            {
                DataRow row = dtBatch.NewRow();

                // 每个库存行重新累计
                if (Convert.ToString(dr["FINVENTORYID"]) != inventoryId)
                {
                    // A new inventory id starts a fresh balance at zero. The running total depends
                    // on the rows of one inventory record being consecutive, with the '9' row
                    // first. The sort string in SendDataSql lists FINVENTORYID and then
                    // FRESERVETYPE DESC.
                    inventoryId = Convert.ToString(dr["FINVENTORYID"]);
                    totalAvbQty = new decimal(0);
                }

                // 是即时库存一行
                if (Convert.ToString(dr["FRESERVETYPE"]) == "9")
                {
                    // The inventory row seeds the balance with its own FBASEAVBQTY and is not
                    // added to the batch, so it keeps the value that was inserted.
                    totalAvbQty = Convert.ToDecimal(dr["FBASEAVBQTY"]);
                    continue;
                }

                // Each reservation row shows what remains after its own demand is subtracted.
                // Example: inventory of 100 with demands of 30, 50 and 40 in that order gives 70,
                // 20 and -20. The balance may go negative and is not clamped.
                row["FBASEAVBQTY"] = totalAvbQty - Convert.ToDecimal(dr["FBASEDEMANDQTY"]);
                totalAvbQty = totalAvbQty - Convert.ToDecimal(dr["FBASEDEMANDQTY"]);
                GetUnitConvertRateArgs convertArgs = new GetUnitConvertRateArgs();
                convertArgs.MaterialId = Convert.ToInt64(dr["FMATERIALID"]);
                convertArgs.SourceUnitId = Convert.ToInt64(dr["FBASEUNITID"]);
                convertArgs.DestUnitId = Convert.ToInt64(dr["FSTOCKUNITID"]);
                // The unit service is called once for every reservation row, converting from the
                // material's base unit to its stock unit. The rate is applied to the base balance
                // just computed, so the FSECAVBQTY selected in SQL is replaced.
                UnitConvert unitConvertRate = UnitConvertServiceHelper.GetUnitConvertRate(this.Context, convertArgs);
                row["FSECAVBQTY"] = unitConvertRate.ConvertQty(Convert.ToDecimal(row["FBASEAVBQTY"]));
                row["fidentityid"] = Convert.ToInt64(dr["fidentityid"]);
                dtBatch.Rows.Add(row);
            }

            // 3.最后批量更新所有的累计可用量
            if (dtBatch.Rows.Count > 0)
            {
                // Each collected row is matched to the report table by fidentityid under alias U1,
                // and only FBASEAVBQTY and FSECAVBQTY are set.
                var batchParam = new BatchSqlParam(tableName, dtBatch);
                batchParam.TableAliases = "U1";

                batchParam.AddWhereExpression("fidentityid", KDDbType.Int64, "fidentityid", "U1");
                batchParam.AddSetExpression("FBASEAVBQTY", KDDbType.Decimal, "FBASEAVBQTY");
                batchParam.AddSetExpression("FSECAVBQTY", KDDbType.Decimal, "FSECAVBQTY");

                DBUtils.BatchUpdate(this.Context, batchParam);
            }
        }

        /// <summary>
        /// 覆写该方法，实现相关附加属性新名称的编辑
        /// </summary>
        /// <param name="tbl"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        protected override DataTable GetReportData(string tablename, IRptParams filter)
        {
            // The base class returns the current page of rows. Display values are filled for that
            // page only, so the per-row lookups below run once per page read, not once for the
            // whole report.
            var rptData = base.GetReportData(tablename, filter);

            return GetThisRptPageData(rptData);
        }

        private DataTable GetThisRptPageData(DataTable dtPageData)
        {
            // A null or empty page is returned unchanged, which also skips loading the customer
            // metadata.
            if (dtPageData == null || dtPageData.Rows.Count == 0)
            {
                return dtPageData;
            }

            // Customer names for sales-order and reserve-bill sources are fetched with two set
            // queries up front rather than once per row.
            Dictionary<string, string> SOcustNames = this.GetSOCustNames(dtPageData);

            // The customer object type is loaded once per page. It is passed to the row methods
            // that load single customers by id.
            Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType dtCustType = ((Kingdee.BOS.Core.Metadata.FormMetadata)AppServiceContext.MetadataService.Load(this.Context, "BD_Customer", true)).BusinessInfo.GetDynamicObjectType();

            // 1.翻译基本数据
            for (int i = 0; i < dtPageData.Rows.Count; i++)
            {
                // 2.1.翻译辅助属性
                if (dtPageData.Rows[i]["FAUXPROPID"] != DBNull.Value)
                {
                    // Only positive auxiliary property ids are translated. The SQL turns a missing
                    // auxiliary property into 0 through ISNULL, and such rows keep FAUXPROPNAME
                    // null.
                    long auxpropId = Convert.ToInt64(dtPageData.Rows[i]["FAUXPROPID"]);
                    if (auxpropId > 0)
                    {
                        string auxName = AppServiceContext.AuxService.GetAuxName(this.Context, Convert.ToInt64(dtPageData.Rows[i]["FAUXPROPID"]), null);
                        dtPageData.Rows[i]["FAUXPROPNAME"] = auxName;
                    }
                }

                // 1.2.手工锁库需求单据类型直接赋值显示
                if (dtPageData.Rows[i]["FDEMANDFORMID"].Equals("STK_Inventory"))
                {
                    // A demand form of STK_Inventory gets the localized manual-lock label in place
                    // of the object type name joined in SQL. Inventory rows have no demand form;
                    // their DBNull does not equal the string, so they are not relabelled.
                    dtPageData.Rows[i]["FDEMANDTYPENAME"] = ResManager.LoadKDString("手工锁库", "0151515153519000019633", SubSystemType.MFG, new object[0]);
                }
                //1.3.自动计算仓位名称
                if (dtPageData.Rows[i]["FSTOCKLOCID"] != DBNull.Value && Convert.ToInt64(dtPageData.Rows[i]["FSTOCKLOCID"]) > 0)
                {
                    // The location text is set only when dctLocVal holds the id; otherwise
                    // FSTOCKLOC stays null as it was inserted.
                    if (dctLocVal.ContainsKey(Convert.ToInt64(dtPageData.Rows[i]["FSTOCKLOCID"])))
                        dtPageData.Rows[i]["FSTOCKLOC"] = dctLocVal[Convert.ToInt64(dtPageData.Rows[i]["FSTOCKLOCID"])];
                }
                if (dtPageData.Rows[i]["FISSUESTOCKLOCID"] != DBNull.Value && Convert.ToInt64(dtPageData.Rows[i]["FISSUESTOCKLOCID"]) > 0)
                {
                    // Issue locations follow the same rule and read from the same dctLocVal map.
                    if (dctLocVal.ContainsKey(Convert.ToInt64(dtPageData.Rows[i]["FISSUESTOCKLOCID"])))
                        dtPageData.Rows[i]["FISSUESTOCKLOC"] = dctLocVal[Convert.ToInt64(dtPageData.Rows[i]["FISSUESTOCKLOCID"])];
                }

                // 3.是即时库存一行,不更新
                if (Convert.ToString(dtPageData.Rows[i]["FRESERVETYPE"]) == "9")
                {
                    // Inventory rows have their '9' marker blanked for display. They skip the
                    // sequence and customer steps because their insert leaves the demand and
                    // source columns empty.
                    dtPageData.Rows[i]["FRESERVETYPE"] = "";
                    continue;
                }

                // 4.处理需求单据的类型+序号
                this.UpdateBillSeq(dtPageData.Rows[i], SOcustNames, dtCustType);

                // 5.处理来源单据的类型+序号
                this.UpdateSrcBillSeq(dtPageData.Rows[i], dtCustType);
            }

            return dtPageData;
        }

        private Dictionary<string, string> GetSOCustNames(DataTable dtable)
        {
            // Returns a map from bill number to customer name for rows whose source form is a
            // sales order or a reserve bill. Both sources share one dictionary keyed by bill
            // number, and the first name found for a number wins.
            Dictionary<string, string> SOcustNames = new Dictionary<string, string>();
            // 1.计算需要补充的销售订单客户名称
            DataRow[] rowSO = dtable.Select(@"FSRCFORMID = 'SAL_SaleOrder'");
            var soFid = new List<string>();
            foreach (DataRow dr in rowSO)
            {
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(dr["FSRCBILLNO"])))
                {
                    soFid.Add(Convert.ToString(dr["FSRCBILLNO"]));
                }
            }

            // 补充客户名称
            if (!ListUtils.IsEmpty(soFid))
            {
                StringBuilder sbCustSqlSO = new StringBuilder();
                // The distinct bill numbers are passed as one table-valued parameter and joined as
                // B.FID, so the SQL text does not grow with the number of bills. The left join
                // keeps a bill whose customer has no name in the user's language, and gives that
                // bill a null name.
                sbCustSqlSO.AppendFormat(" SELECT SAL.FBILLNO, CUSTL.FNAME FROM T_SAL_ORDER SAL INNER JOIN {0} B ON SAL.FBILLNO = B.FID", StringUtils.GetSqlWithCardinality(soFid.Distinct().Count(), "@FBILLNO", 2, true));
                sbCustSqlSO.AppendFormat(" LEFT JOIN T_BD_CUSTOMER_L CUSTL ON SAL.FCUSTID = CUSTL.FCUSTID AND CUSTL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString());

                List<SqlParam> sqlParamsSO = new List<SqlParam>();
                // The parameter name must match the name given to GetSqlWithCardinality above, and
                // the array must hold the same distinct values.
                sqlParamsSO.Add(new SqlParam("@FBILLNO", KDDbType.udt_varchartable, soFid.Distinct().ToArray()));
                var custNameSO = DBUtils.ExecuteDynamicObject(this.Context, sbCustSqlSO.ToString(), null, null, CommandType.Text, sqlParamsSO.ToArray());
                foreach (DynamicObject s in custNameSO)
                {
                    // If several rows come back for one bill, only the first one returned is kept.
                    if (!SOcustNames.ContainsKey(Convert.ToString(s["FBILLNO"])))
                    {
                        SOcustNames.Add(Convert.ToString(s["FBILLNO"]), Convert.ToString(s["FNAME"]));
                    }
                }
            }

            // 2.计算需要补充的滚动销售订单客户名称
            var billFid = new List<string>();
            // Reserve-bill rows are collected separately, because their customer is stored as a
            // usage object rather than as a customer field.
            rowSO = dtable.Select(@"FSRCFORMID = 'PLN_RESERVE'");
            foreach (DataRow dr in rowSO)
            {
                string reserveFBillNo = Convert.ToString(dr["FSRCBILLNO"]);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(reserveFBillNo))
                {
                    billFid.Add(reserveFBillNo);
                }
            }

            // 补充客户名称
            if (!ListUtils.IsEmpty(billFid))
            {
                StringBuilder sbCustSqlReserve = new StringBuilder();
                // Reserve bills are matched by bill number. Only those whose usage object type is
                // BD_Customer are kept, and FUSEOBJID is read as the customer id.
                sbCustSqlReserve.AppendFormat(" SELECT SAL.FBILLNO, CUSTL.FNAME FROM T_PLN_RESERVEBILL SAL INNER JOIN {0} B ON SAL.FBILLNO = B.FID", StringUtils.GetSqlWithCardinality(billFid.Distinct().Count(), "@FNo", 2, true));
                sbCustSqlReserve.AppendFormat(" LEFT JOIN T_BD_CUSTOMER_L CUSTL ON SAL.FUSEOBJID = CUSTL.FCUSTID AND CUSTL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString());
                sbCustSqlReserve.AppendLine(" WHERE SAL.FUSEOBJTYPEID = 'BD_Customer' ");
                List<SqlParam> sqlParamsReserve = new List<SqlParam>();
                sqlParamsReserve.Add(new SqlParam("@FNo", KDDbType.udt_varchartable, billFid.Distinct().ToArray()));
                var custNameReserve = DBUtils.ExecuteDynamicObject(this.Context, sbCustSqlReserve.ToString(), null, null, CommandType.Text, sqlParamsReserve.ToArray());
                foreach (DynamicObject s in custNameReserve)
                {
                    // A reserve bill number that is already present from the sales-order query
                    // keeps the sales-order name.
                    if (!SOcustNames.ContainsKey(Convert.ToString(s["FBILLNO"])))
                    {
                        SOcustNames.Add(Convert.ToString(s["FBILLNO"]), Convert.ToString(s["FNAME"]));
                    }
                }
            }

            return SOcustNames;
        }

        /// <summary>
        /// Replaces the raw demand entry id in FDEMANDBILLNOENTRYSEQ with that entry's sequence
        /// number and fills FCUSTNAME. The SQL stores RL.FINTDEMANDENTRYID in that column, so
        /// entryid holds an entry id. Rows without a demand bill number get 0. Rows whose form is
        /// not in SelectedFields, or whose entry entity or id is missing, keep the raw id.
        /// </summary>
        private void UpdateBillSeq(DataRow dr, Dictionary<string, string> SOcustNames, Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType dtCustType)
        {
            if (dr == null)
            {
                return;
            }
            string demandFormId = Convert.ToString(dr["FDEMANDFORMID"]);
            string demandBillNo = Convert.ToString(dr["FDEMANDBILLNO"]);
            string srcBillNo = Convert.ToString(dr["FSRCBILLNO"]);
            string srcFormId = Convert.ToString(dr["FSRCFORMID"]);
            string entryid = Convert.ToString(dr["FDEMANDBILLNOENTRYSEQ"]);

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(demandBillNo))
            {
                dr["FDEMANDBILLNOENTRYSEQ"] = 0;
                return;
            }

            // 获取预留需求单的明细表
            FormMetadata needBillFrom = (FormMetadata)AppServiceContext.MetadataService.Load(this.Context, demandFormId, true);
            // The form metadata is loaded before the SelectedFields check, so it is loaded even
            // for forms that then return early.
            List<string> selectedFields = new List<string>();
            if (!this.SelectedFields.TryGetValue(demandFormId, out selectedFields))
            {
                return;
            }

            // An empty entity key marks a header-level form such as PLN_PLANORDER or
            // PLN_REQUIREMENTORDER, whose sequence is shown as 0.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(selectedFields[0]))
            {
                // 需求单主单据类型，序号为0
                dr["FDEMANDBILLNOENTRYSEQ"] = 0;
                return;
            }

            EntryEntity needBillEntity = needBillFrom.BusinessInfo.GetEntryEntity(selectedFields[0]);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(entryid) || needBillEntity == null)
            {
                return;
            }

            // 根据分录内码批量加载需求分录数据
            var srcBilldatalist = MFGDataManagerUtil.LoadData(this.Context, new string[] { entryid }, needBillEntity.DynamicObjectType).OfType<DynamicObject>();
            // The entry is loaded by its id with the entry entity's own object type. An id that no
            // longer matches any entry gives an empty result and sequence 0.
            if (ListUtils.IsEmpty(srcBilldatalist))
            {
                dr["FDEMANDBILLNOENTRYSEQ"] = 0;
                return;
            }
            // The entry's sequence property gives the number shown. For example, the third line of
            // a bill shows 3, whatever its internal entry id is.
            var srcBilldata = needBillEntity.SeqDynamicProperty.GetValue<int>(srcBilldatalist.First());
            dr["FDEMANDBILLNOENTRYSEQ"] = srcBilldata;

            // 3.补充客户名称
            if (StringUtils.EqualsIgnoreCase(srcFormId, "SAL_SaleOrder") || StringUtils.EqualsIgnoreCase(srcFormId, "PLN_RESERVE"))
            {
                // Sales-order and reserve-bill sources take the customer from the names collected
                // by GetSOCustNames. A blank source bill number, or one missing from that map,
                // leaves FCUSTNAME unchanged.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(srcBillNo))
                {
                    string custName = string.Empty;
                    if (SOcustNames.TryGetValue(srcBillNo, out custName))
                    {
                        dr["FCUSTNAME"] = custName;
                    }
                }
            }
            else
            {
                // 其他单据需要补充源单的客户
                DynamicObject srcData = srcBilldatalist.First();
                // For any other source, the customer comes from the loaded demand entry, and only
                // when that entry type has a CustID_Id property whose value is not 0. That
                // customer is loaded by id and its Name is written.
                if (DynamicObjectUtils.Contains(srcData, "CustID_Id")
                    && Convert.ToString(srcData["CustID_Id"]) != "0")
                {
                    var custinfo = AppServiceContext.ViewService.LoadSingle(this.Context, srcData["CustID_Id"], dtCustType);
                    dr["FCUSTNAME"] = custinfo["Name"];
                }
            }
        }

        /// <summary>
        /// Replaces the raw source entry id in FSRCENTRYSEQ with the source entry's sequence
        /// number. It follows the same rules as UpdateBillSeq but is keyed by FSRCFORMID, and rows
        /// with no source form or bill number get 0. It runs after UpdateBillSeq for the same row,
        /// so a customer found here for a forecast source overwrites one set there.
        /// </summary>
        private void UpdateSrcBillSeq(DataRow dr, Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType dtCustType)
        {
            string srcBillNo = Convert.ToString(dr["FSRCBILLNO"]);
            string entryid = Convert.ToString(dr["FSRCENTRYSEQ"]);
            string srcFormId = Convert.ToString(dr["FSRCFORMID"]);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(srcFormId) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(srcBillNo))
            {
                dr["FSRCENTRYSEQ"] = 0;
                return;
            }

            // 获取预留需求单的明细表
            FormMetadata srcBillFrom = (FormMetadata)AppServiceContext.MetadataService.Load(this.Context, srcFormId, true);
            List<string> selectedFields = new List<string>();
            if (!this.SelectedFields.TryGetValue(srcFormId, out selectedFields))
            {
                return;
            }

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(selectedFields[0]))
            {
                // 需求单主单据类型，序号为0
                dr["FSRCENTRYSEQ"] = 0;
                return;
            }

            EntryEntity needBillEntity = srcBillFrom.BusinessInfo.GetEntryEntity(selectedFields[0]);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(entryid) || needBillEntity == null)
            {
                return;
            }

            // The entry id is passed as an object array to LoadDataWithCache. An empty result
            // writes sequence 0, as in UpdateBillSeq.
            var srcBilldatalist = MFGDataManagerUtil.LoadDataWithCache(this.Context, new object[] { entryid }, needBillEntity.DynamicObjectType);
            if (ListUtils.IsEmpty(srcBilldatalist))
            {
                dr["FSRCENTRYSEQ"] = 0;
                return;
            }
            var srcBilldata = needBillEntity.SeqDynamicProperty.GetValue<int>(srcBilldatalist.First());
            dr["FSRCENTRYSEQ"] = srcBilldata;

            // 需要补充客户名称
            if (StringUtils.EqualsIgnoreCase(srcFormId, "PLN_FORECAST"))
            {
                // 补充客户名称
                DynamicObject srcData = srcBilldatalist.First();
                // Only forecast sources add a customer here. It is read from the forecast entry's
                // CustID_Id when that property exists and is not 0.
                if (DynamicObjectUtils.Contains(srcBilldatalist.First(), "CustID_Id")
                    && Convert.ToString(srcData["CustID_Id"]) != "0")
                {
                    var custinfo = AppServiceContext.ViewService.LoadSingle(this.Context, srcBilldatalist.First()["CustID_Id"], dtCustType);
                    dr["FCUSTNAME"] = custinfo["Name"];
                }
            }
        }

        /// <summary>
        /// Totals sum FSecQty and FBaseDemandQty. The inventory insert never sets these columns, so
        /// they hold the table default of 0 and do not change the totals.
        /// </summary>
        public override List<SummaryField> GetSummaryColumnInfo(IRptParams filter)
        {
            // 返回合计列
            return new List<SummaryField>
            {
                new SummaryField("FSecQty",Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM),
                new SummaryField("FBaseDemandQty",Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType.SUM)
            };
        }

        #region 报表头处理
        /// <summary>
        /// 构建报表头
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private ReportTitles BuildRptTitle(IRptParams filter)
        {
            // Titles are added in a fixed order, and the demand-type title is found later by its
            // position. Any new title must go after it, or the index used below must change.
            ReportTitles rt = new ReportTitles();
            DynamicObject filterParam = filter.FilterParameter.CustomFilter;

            // The stock organization filter value is passed as text to GetEnumName, together with
            // the organization table and its id and name columns.
            string ormId = Convert.ToString(filterParam["StockOrgId"]);
            //供应组织
            rt.AddTitle("FStockOrgId", this.GetEnumName("ORG_Organizations", "FORGID", "FNAME", ormId));
            //物料范围
            rt.AddTitle("FMaterialScope", GetTitleScope(filterParam["BeginMaterialId"] as DynamicObject, filterParam["EndMaterialId"] as DynamicObject));
            //仓库范围
            rt.AddTitle("FStockScope", GetTitleScope(filterParam["BeginStockId"] as DynamicObject, filterParam["EndStockId"] as DynamicObject));
            //批号范围
            rt.AddTitle("FLotNoScope", GetTitleScope(filterParam["BeginLotNo"] as DynamicObject, filterParam["EndLotNo"] as DynamicObject));
            //预留类型
            string DemandType = Convert.ToString(filterParam["DemandType"]);
            // getSplitResult turns the comma list of form ids into quoted SQL literals. For
            // example, PRD_PPBOM,STK_Inventory becomes 'PRD_PPBOM','STK_Inventory', which is what
            // GetEnumName receives.
            string demandTypeSplit = getSplitResult(DemandType);
            rt.AddTitle("FDemandType", GetEnumName("BOS_ObjectType", "FID", "FNAME", demandTypeSplit));
            // The title at index 4 is FDemandType, the fifth one added. When STK_Inventory is
            // among the chosen types, its on-hand inventory label is replaced by the manual-lock
            // label, matching the label GetThisRptPageData puts on such demand rows.
            if (demandTypeSplit.Contains("STK_Inventory"))
            {
                rt.ToList()[4].TitleValue = rt.ToList()[4].TitleValue.Replace(ResManager.LoadKDString("即时库存", "0151515153519000019537", SubSystemType.MFG),
                    ResManager.LoadKDString("手工锁库", "0151515153519000019633", SubSystemType.MFG));
            }

            return rt;
        }

        /// <summary>
        /// Wraps each comma-separated item in single quotes, doubles any quote inside an item, and
        /// drops the trailing comma. For example, A,B gives 'A','B' and O'K gives 'O''K'.
        /// </summary>
        private string getSplitResult(string splits)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            string s = "";
            string[] temp = splits.Split(',');
            for (int i = 0; i < temp.Length; i++)
            {
                builder.Append("'" + temp[i].Replace("'", "''") + "',");
            }
            // Split returns at least one element, so the loop always appends at least one trailing
            // comma for this line to remove.
            builder.Remove(builder.Length - 1, 1);
            s = builder.ToString();
            return s;
        }

        /// <summary>
        /// 获取基础资料名称
        /// </summary>
        /// <param name="dy"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string getName(DynamicObject dy, string key)
        {
            // Reads the Name of a referenced base data object stored under key, or an empty
            // string.
            return getElementInKey(dy, key, "Name");
        }

        /// <summary>
        /// 取字段中的值
        /// </summary>
        /// <param name="dy"></param>
        /// <param name="key"></param>
        /// <param name="pointName"></param>
        /// <returns></returns>
        private string getElementInKey(DynamicObject dy, string key, string pointName)
        {
            // Returns dy[key][pointName] as text only when dy is not null, the key holds a
            // non-blank value that is a DynamicObject, and that object's pointName value is not
            // blank. Every other case returns an empty string, never null.
            DynamicObject insideObj = null;
            if (dy != null && dy[key] != null && !string.IsNullOrWhiteSpace(dy[key].ToString()))
            {
                insideObj = dy[key] as DynamicObject;
            }

            if (insideObj != null && insideObj[pointName] != null && !string.IsNullOrWhiteSpace(insideObj[pointName].ToString()))
            {
                return insideObj[pointName].ToString();
            }

            return "";
        }
        #endregion Report Title

        #region 设置数量精度
        private void SetDecimalControl()
        {
            // Each of the four quantity columns takes its displayed decimal places from the
            // FPRDUNITDIGIT field. The new list replaces any earlier setting on ReportProperty.
            List<DecimalControlField> list = new List<DecimalControlField>();
            DecimalControlField dcf = new DecimalControlField();
            dcf.ByDecimalControlFieldName = "FSecQty";
            dcf.DecimalControlFieldName = "FPRDUNITDIGIT";
            list.Add(dcf);

            dcf = new DecimalControlField();
            dcf.ByDecimalControlFieldName = "FSecAVBQty";
            dcf.DecimalControlFieldName = "FPRDUNITDIGIT";
            list.Add(dcf);

            dcf = new DecimalControlField();
            dcf.ByDecimalControlFieldName = "FBaseDemandQty";
            dcf.DecimalControlFieldName = "FPRDUNITDIGIT";
            list.Add(dcf);

            dcf = new DecimalControlField();
            dcf.ByDecimalControlFieldName = "FBaseAVBQty";
            dcf.DecimalControlFieldName = "FPRDUNITDIGIT";
            list.Add(dcf);

            this.ReportProperty.DecimalControlFieldList = list;
        }
        #endregion
        #region 构建SQL
        private string GetCreateTableString()
        {
            // Returns only the parenthesized column list; the table name is passed separately to
            // CreateSessionTemplateTable. The quantity and digit columns are NOT NULL with a
            // default of 0, so the inventory insert, which omits FSECQTY and FBASEDEMANDQTY,
            // stores 0 in them.
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("  ( ");
            sbSql.AppendLine("	FMATERIALID INT,");

            sbSql.AppendLine("  FSTOCKUNITDIGIT INT NOT NULL DEFAULT(0), ");
            sbSql.AppendLine("  FBASEUNITDIGIT INT NOT NULL DEFAULT(0), ");
            sbSql.AppendLine("  FMATERIALNUMBER NVARCHAR(80) NULL,");
            sbSql.AppendLine("  FMATERIALNAME NVARCHAR(255),");
            sbSql.AppendLine("  FMATERIALMODEL NVARCHAR(510),");
            sbSql.AppendLine("  FERPCLSID VARCHAR(2),");
            sbSql.AppendLine("  FMATERIALTYPEID INT,");
            sbSql.AppendLine("  FMATERIALTYPENAME NVARCHAR(255),");
            sbSql.AppendLine("  FAUXPROPID INT,");
            sbSql.AppendLine("  FAUXPROPNAME NVARCHAR(1000) NULL,");

            sbSql.AppendLine("	FBOMID INT,");
            sbSql.AppendLine("	FBOMNUMBER NVARCHAR(255),");
            sbSql.AppendLine("  FLOTNO NVARCHAR (255),");
            sbSql.AppendLine("  FPRODUCEDATE DATETIME NULL,");
            sbSql.AppendLine("	FEXPIRYDATE DATETIME NULL,");
            sbSql.AppendLine("	FMTONO NVARCHAR(255),");

            sbSql.AppendLine("	FSTOCKSTATUSID INT,");
            sbSql.AppendLine("  FSTOCKSTATUSNAME NVARCHAR(255),");
            sbSql.AppendLine("	FOWNERTYPEID VARCHAR(36),");
            sbSql.AppendLine("  FOWNERTYPENAME NVARCHAR(255),");
            sbSql.AppendLine("	FOWNERID NVARCHAR(255),");
            sbSql.AppendLine("	FOWNERNAME NVARCHAR(255),");
            sbSql.AppendLine("	FKEEPERTYPENAME NVARCHAR(255),");
            sbSql.AppendLine("	FKEEPERNAME NVARCHAR(255),");

            sbSql.AppendLine("  FSTOCKORGID INT,");
            sbSql.AppendLine("  FSTOCKORGNAME NVARCHAR(255),");
            sbSql.AppendLine("	FSTOCKID INT,");
            sbSql.AppendLine("  FSTOCKNAME NVARCHAR(255),");
            sbSql.AppendLine("  FSTOCKLOCID INT,");
            sbSql.AppendLine("  FSTOCKLOC NVARCHAR(255),");
            sbSql.AppendLine("  FSTOCKUNITID INT,");
            sbSql.AppendLine("  FSTOCKUNITNAME NVARCHAR(255),");
            sbSql.AppendLine("  FBASEUNITID INT,");
            sbSql.AppendLine("  FBASEUNITNAME NVARCHAR(255),");
            sbSql.AppendLine("  FDEMANDFORMID VARCHAR(36),");
            sbSql.AppendLine("  FSUPPLYTYPENAME VARCHAR(36),");
            sbSql.AppendLine("  FDEMANDTYPENAME VARCHAR(36),");
            sbSql.AppendLine("  FDEMANDORGID INT,");
            sbSql.AppendLine("  FDEMANDORGNAME NVARCHAR(255),");
            sbSql.AppendLine("  FDEMANDBILLNO NVARCHAR(255),");
            sbSql.AppendLine("  FDEMANDBILLNOENTRYSEQ INT,");
            sbSql.AppendLine("  FINTDEMANDID INT,");
            sbSql.AppendLine("  FINTDEMANDENTRYID INT,");
            sbSql.AppendLine("  FDEMANDDATE DATETIME,");
            // FRESERVETYPE is one character. '9' marks the inventory rows written by
            // GetInventoryDataSql, and UpdateRptCalData and GetThisRptPageData test for it.
            sbSql.AppendLine("  FRESERVETYPE CHAR(1),");
            sbSql.AppendLine("	FPRIORITY INT,");
            sbSql.AppendLine("	FSECQTY DECIMAL(23,10) NOT NULL DEFAULT(0),");
            sbSql.AppendLine("  FSECAVBQTY DECIMAL(23,10) NOT NULL DEFAULT(0), ");
            sbSql.AppendLine("  FBASEDEMANDQTY DECIMAL(23,10) NOT NULL DEFAULT(0),");
            sbSql.AppendLine("	FBASEAVBQTY DECIMAL(23,10) NOT NULL DEFAULT(0),");
            sbSql.AppendLine("  FSRCFORMID VARCHAR(36),");
            sbSql.AppendLine("	FSRCBILLNO NVARCHAR(255),");
            sbSql.AppendLine("  FSRCENTRYSEQ INT,");
            // FINVENTORYID is text, so the running balance compares it as a string.
            sbSql.AppendLine("  FINVENTORYID VARCHAR(36) NULL,");
            sbSql.AppendLine("  FMATERIALGROUP NVARCHAR(255) NULL,");
            sbSql.AppendLine("  FCUSTNAME NVARCHAR(255) NULL,");
            sbSql.AppendLine("  FRESERVELINKID INT,");
            sbSql.AppendLine("  FRESERVELINKENTRYID INT,");
            sbSql.AppendLine("	FISSUESTOCK INT,");
            sbSql.AppendLine(" FIssueStockName NVARCHAR(255),");
            sbSql.AppendLine(" FISSUESTOCKLOCID INT,");
            sbSql.AppendLine(" FIssueStockLoc NVARCHAR(255)");
            sbSql.AppendLine("  ) ");

            return sbSql.ToString();
        }

        /// <summary>
        /// Builds the WHERE clause shared by the detail and inventory queries and adds named
        /// parameters to sqlparams. When isInvfilter is true, lots are compared on the lot master
        /// alias LL. In that case the demand-type, supply-form and transfer conditions are replaced
        /// by a check that keeps inventory with a non-zero base or secondary quantity, including
        /// negative balances. The aliases each branch uses must exist in the query that calls it.
        /// </summary>
        private string GetRptFilter(IRptParams filter, List<SqlParam> sqlparams, bool isInvfilter)
        {
            DynamicObject customfilter = filter.FilterParameter.CustomFilter;
            StringBuilder sbSql = new StringBuilder();
            // Organization ids arrive as a comma list and are written inline as quoted literals
            // after single quotes are doubled. For example, 1,2 becomes IN ('1','2').
            var orgId = Convert.ToString(customfilter["StockOrgId"]).Replace("'", "''").Replace(",", "','");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(orgId))
            {
                sbSql.AppendLine(string.Format(" WHERE INV.FSTOCKORGID IN ('{0}') ", orgId));
            }

            if (!ObjectUtils.IsNullOrEmpty(customfilter["BeginMaterialId"]))
            {
                var matNumber = Convert.ToString(((DynamicObject)customfilter["BeginMaterialId"])["Number"]);
                // The material range compares material numbers, not ids, with inclusive bounds in
                // number order.
                sbSql.AppendLine(" AND TM.FNUMBER>=@BEGINMATERIALNUMBER ");
                sqlparams.Add(new SqlParam("@BEGINMATERIALNUMBER", KDDbType.String, matNumber));
            }

            if (!ObjectUtils.IsNullOrEmpty(customfilter["EndMaterialId"]))
            {
                var matNumber = Convert.ToString(((DynamicObject)customfilter["EndMaterialId"])["Number"]);
                sbSql.AppendLine(" AND TM.FNUMBER<=@ENDMATERIALNUMBER ");
                sqlparams.Add(new SqlParam("@ENDMATERIALNUMBER", KDDbType.String, matNumber));
            }

            // 库存范围
            if (!ObjectUtils.IsNullOrEmpty(customfilter["BeginStockId"]))
            {
                var stockNumber = Convert.ToString(((DynamicObject)customfilter["BeginStockId"])["Number"]);
                // The stock range compares stock numbers through an IN subquery on T_BD_STOCK, and
                // each bound adds its own subquery.
                sbSql.AppendLine(" AND INV.FSTOCKID IN (SELECT FSTOCKID FROM T_BD_STOCK WHERE FNUMBER>=@BEGINSTOCKNUMBER) ");
                sqlparams.Add(new SqlParam("@BEGINSTOCKNUMBER", KDDbType.String, stockNumber));
            }

            if (!ObjectUtils.IsNullOrEmpty(customfilter["EndStockId"]))
            {
                var stockNumber = Convert.ToString(((DynamicObject)customfilter["EndStockId"])["Number"]);
                sbSql.AppendLine(" AND INV.FSTOCKID IN (SELECT FSTOCKID FROM T_BD_STOCK WHERE FNUMBER<=@ENDSTOCKNUMBER) ");
                sqlparams.Add(new SqlParam("@ENDSTOCKNUMBER", KDDbType.String, stockNumber));
            }

            DynamicObjectCollection MulStockIds = customfilter.GetDynamicValue<DynamicObjectCollection>("MulStockId", null);
            if (!ListUtils.IsEmpty(MulStockIds))
            {
                IEnumerable<long> mulStockId = MulStockIds.Select(s => s.GetDynamicValue<long>("MulStockId_Id", 0));
                // Multiple selected stocks are written inline as a list of numeric ids. An entry
                // with no id reads as 0.
                sbSql.AppendFormat(" AND INV.FSTOCKID IN ({0}) ", string.Join(",", mulStockId));
            }

            // 批号范围(库存)
            if (isInvfilter)
            {
                // The inventory query compares lot master numbers with inclusive bounds.
                if (!ObjectUtils.IsNullOrEmpty(customfilter.GetDynamicValue<DynamicObject>("BeginLotNo", null)))
                {
                    string begintext = customfilter.GetDynamicValue<DynamicObject>("BeginLotNo", null).GetDynamicValue<string>("Number", null);
                    sbSql.AppendLine(" AND LL.FNUMBER >= @BeginLot ");
                    sqlparams.Add(new SqlParam("@BeginLot", KDDbType.String, begintext));
                }

                if (!ObjectUtils.IsNullOrEmpty(customfilter.GetDynamicValue<DynamicObject>("EndLotNo", null)))
                {
                    string endtext = customfilter.GetDynamicValue<DynamicObject>("EndLotNo", null).GetDynamicValue<string>("Number", null);
                    sbSql.AppendLine(" AND LL.FNUMBER <= @EndLot ");
                    sqlparams.Add(new SqlParam("@EndLot", KDDbType.String, endtext));
                }
            }
            else
            {
                // 批号字段(预留关系)
                if (!ObjectUtils.IsNullOrEmpty(customfilter.GetDynamicValue<DynamicObject>("BeginLotNo", null)))
                {
                    // Reservation rows compare the lot text stored on the reservation entry, while
                    // the lot shown prefers the lot master number.
                    string begintext = customfilter.GetDynamicValue<DynamicObject>("BeginLotNo", null).GetDynamicValue<string>("Number", null);
                    sbSql.AppendLine(" AND RLE.FLOT_TEXT >= @BeginLot ");
                    sqlparams.Add(new SqlParam("@BeginLot", KDDbType.String, begintext));
                }

                if (!ObjectUtils.IsNullOrEmpty(customfilter.GetDynamicValue<DynamicObject>("EndLotNo", null)))
                {
                    string endtext = customfilter.GetDynamicValue<DynamicObject>("EndLotNo", null).GetDynamicValue<string>("Number", null);
                    sbSql.AppendLine(" AND RLE.FLOT_TEXT <= @EndLot ");
                    sqlparams.Add(new SqlParam("@EndLot", KDDbType.String, endtext));
                }
            }

            // 预留需求日期
            if (!ObjectUtils.IsNullOrEmpty(customfilter["StartDate"]))
            {
                // Both date bounds are inclusive and apply to the reservation's demand date. In
                // the inventory query, RL comes from a left join.
                DateTime dtStartdate = customfilter["StartDate"] == null ? DateTime.MinValue : (DateTime)customfilter["StartDate"];
                sbSql.AppendLine(" AND RL.FDEMANDDATE >= @BEGINDATE ");
                sqlparams.Add(new SqlParam("@BEGINDATE", KDDbType.DateTime, dtStartdate));
            }

            if (!ObjectUtils.IsNullOrEmpty(customfilter["EndDate"]))
            {
                DateTime dtEndDate = customfilter["EndDate"] == null ? DateTime.MaxValue : (DateTime)customfilter["EndDate"];
                sbSql.AppendLine(" AND RL.FDEMANDDATE <= @ENDDATE ");
                sqlparams.Add(new SqlParam("@ENDDATE", KDDbType.DateTime, dtEndDate));
            }

            // 非库存过滤
            if (!isInvfilter)
            {
                // 预留类型
                var demandFormId = Convert.ToString(customfilter["DemandType"]);
                // Demand form ids from the filter are written inline as quoted literals through
                // getSplitResult. Only reservation entries supplied from STK_Inventory are then
                // kept.
                sbSql.AppendLine(string.Format(" AND RL.FDEMANDFORMID IN ({0}) ", getSplitResult(demandFormId)));

                // 只包含预留类型为库存的预留关系行
                sbSql.AppendLine(string.Format(" AND RLE.FSUPPLYFORMID = '{0}'", "STK_Inventory"));

                // 过滤不需要在途库存的预留关系行
                if (Convert.ToBoolean(customfilter["NeedTransOnly"]))
                {
                    // With NeedTransOnly, a reservation is kept only when its inventory is in a
                    // different organization or stock than the one set on the demand entry. This
                    // is checked for production and subcontract material lists and for sales order
                    // entries, and ISNULL(...,0)>0 ignores entries that are unjoined or unset.
                    // Example: inventory in stock 5 reserved for a list entry with issue stock 7
                    // is kept, while issue stock 0 is not compared.
                    sbSql.AppendLine(" AND (((INV.FSTOCKORGID<>ISNULL(PPBOMC.FSUPPLYORG,0) AND ISNULL(PPBOMC.FSUPPLYORG,0)>0) ");
                    sbSql.Append(" OR (INV.FSTOCKORGID<>ISNULL(SPBOMC.FSUPPLYORG,0) AND ISNULL(SPBOMC.FSUPPLYORG,0)>0) ");
                    sbSql.Append(" OR (INV.FSTOCKORGID<>ISNULL(SALE.FSTOCKORGID,0) AND ISNULL(SALE.FSTOCKORGID,0)>0)) ");
                    sbSql.AppendLine(" OR ((INV.FSTOCKID<>ISNULL(PPBOMC.FSTOCKID,0) AND ISNULL(PPBOMC.FSTOCKID,0)>0) ");
                    sbSql.Append(" OR (INV.FSTOCKID<>ISNULL(SPBOMC.FSTOCKID,0) AND ISNULL(SPBOMC.FSTOCKID,0)>0) ");
                    sbSql.Append(" OR (INV.FSTOCKID<>ISNULL(SALE.FSOSTOCKID,0) AND ISNULL(SALE.FSOSTOCKID,0)>0))) ");
                }
            }
            else
            {
                // 库存行只包含可用量>0的行
                sbSql.AppendLine(" AND (INV.FBASEQTY <> 0 OR INV.FSECQTY <> 0) ");
            }

            return sbSql.ToString();
        }

        /// <summary>
        /// Builds an INSERT...SELECT that groups reservation entries by every descriptive column
        /// and sums the four quantities, so entries with identical descriptive values become one
        /// report row. The outer select list, GetRptFieldSql and GetGroupSql must name the same
        /// columns in the same order.
        /// </summary>
        private string GetDetailDataSql(IRptParams filter, string tmpRptTbl, List<SqlParam> sqlparams)
        {
            DynamicObject customfilter = filter.FilterParameter.CustomFilter;
            StringBuilder sbSql = new StringBuilder();

            #region 插入临时表
            // The staging table name comes from CreateSessionTemplateTable, and the column list
            // from GetRptFieldSql.
            sbSql.AppendLine(string.Format(" INSERT /*+append*/ INTO {0} ( ", tmpRptTbl));
            sbSql.AppendLine(this.GetRptFieldSql());
            sbSql.AppendLine(" )");

            sbSql.AppendLine(" select  FINVENTORYID,  fmaterialid,  fmaterialnumber,  fmaterialname,  fmaterialmodel, ");
            sbSql.AppendLine(" ferpclsid, fmaterialtypeid,  fmaterialtypename,  fmaterialgroup,  fauxpropid,  fauxpropname,  fbomnumber,  ");
            sbSql.AppendLine(" flotno,  fproducedate, fexpirydate,  fmtono,  fstockstatusid,  fstockstatusname,  fownertypeid,  fownertypename, ");
            sbSql.AppendLine(" fownerid, fownername, fkeepertypename, fkeepername,  fstockorgid,  fstockorgname,  fstockid, fstockname,   ");
            sbSql.AppendLine(" fstocklocid,  fstockloc,  fstockunitid,  fstockunitname, fbaseunitid, fbaseunitname,  fdemandformid,  fdemandtypename,  fdemandorgid,  ");
            sbSql.AppendLine(" fdemandorgname,  fdemandbillno,  fdemandbillnoentryseq,  fintdemandid, fintdemandentryid, fdemanddate,  freservetype,  ");
            sbSql.AppendLine(" fpriority,SUM(fsecqty) as fsecqty,  ");
            sbSql.AppendLine(" SUM(fsecavbqty) as fsecavbqty, SUM( fbasedemandqty) as fbasedemandqty, SUM( fbaseavbqty) as fbaseavbqty,  ");
            sbSql.AppendLine(" fsrcformid, fsrcbillno, fsrcentryseq,freservelinkid, freservelinkentryid, fissuestock,  fissuestocklocid,  fissuestockloc ");

            sbSql.AppendLine("  from( ");

            sbSql.AppendLine(" SELECT INV.FID AS FINVENTORYID, ");
            sbSql.AppendLine(" RL.FMATERIALID AS FMATERIALID,TM.FNUMBER AS FMATERIALNUMBER,TML.FNAME AS FMATERIALNAME,TML.FSPECIFICATION AS FMATERIALMODEL,");
            sbSql.AppendLine(" TMB.FERPCLSID AS FERPCLSID,TMB.FCATEGORYID AS FMATERIALTYPEID,TMCL.FNAME AS FMATERIALTYPENAME,TGL.FNAME AS FMATERIALGROUP,ISNULL(RLE.FAUXPROPID,0) AS FAUXPROPID,NULL AS FAUXPROPNAME,BOM.FNUMBER AS FBOMNUMBER,");
            // The lot shown prefers the lot master number and falls back to the reservation
            // entry's lot text. Production and expiry dates are cut to the day by formatting them
            // as YYYY-MM-DD and converting back.
            sbSql.AppendLine(" ISNULL(TLOT.FNUMBER,RLE.FLOT_TEXT) AS FLOTNO,TO_DATE(TO_CHAR(INV.FPRODUCEDATE,'YYYY-MM-DD')) AS FPRODUCEDATE,TO_DATE(TO_CHAR(INV.FEXPIRYDATE,'YYYY-MM-DD')) AS FEXPIRYDATE,");
            if (Convert.ToBoolean(customfilter["NeedTransOnly"]))
            {
                // With NeedTransOnly, the MTO number comes from the demand entry whenever that
                // entry has an issue stock set; otherwise it comes from the reservation entry.
                sbSql.AppendLine(" CASE WHEN (RL.FDEMANDFORMID = 'PRD_PPBOM' AND PPBOMC.FSTOCKID != 0) THEN PPBOM.FMTONO");
                sbSql.AppendLine(" WHEN (RL.FDEMANDFORMID = 'SUB_PPBOM' AND SPBOMC.FSTOCKID != 0) THEN SPBOM.FMTONO");
                sbSql.AppendLine(" WHEN (RL.FDEMANDFORMID = 'SAL_SaleOrder' AND SALE.FSOSTOCKID != 0) THEN SALE.FMTONO");
                sbSql.AppendLine(" ELSE RLE.FMTONO END AS FMTONO, ");
            }
            else
            {
                sbSql.AppendLine(" RLE.FMTONO AS FMTONO, ");
            }
            sbSql.AppendLine(" INV.FSTOCKSTATUSID AS FSTOCKSTATUSID,TSSL.FNAME AS FSTOCKSTATUSNAME,INV.FOWNERTYPEID AS FOWNERTYPEID,TMOL.FNAME AS FOWNERTYPENAME,INV.FOWNERID AS FOWNERID,VOL.FNAME AS FOWNERNAME,TMOLE.FNAME AS FKEEPERTYPENAME,");
            sbSql.AppendLine(" VKL.FNAME AS FKEEPERNAME,INV.FSTOCKORGID AS FSTOCKORGID,TOL.FNAME AS FSTOCKORGNAME, INV.FSTOCKID AS FSTOCKID, TSL.FNAME AS FSTOCKNAME, INV.FSTOCKLOCID AS FSTOCKLOCID,NULL AS FSTOCKLOC,INV.FSTOCKUNITID AS FSTOCKUNITID,TUL.FNAME AS FSTOCKUNITNAME,");
            sbSql.AppendLine(" INV.FBASEUNITID AS FBASEUNITID,TUPLPE.FNAME AS FBASEUNITNAME,");
            sbSql.AppendLine(" RL.FDEMANDFORMID AS FDEMANDFORMID, TMOBL.FNAME AS FDEMANDTYPENAME, RL.FDEMANDORGID AS FDEMANDORGID,TOLD.FNAME AS FDEMANDORGNAME,");
            // FDEMANDBILLNOENTRYSEQ is first filled with the demand entry id, and UpdateBillSeq
            // replaces it with the sequence number when a page is read. FSRCENTRYSEQ receives the
            // source entry id in the same way.
            sbSql.AppendLine(" RL.FDEMANDBILLNO AS FDEMANDBILLNO,RL.FINTDEMANDENTRYID AS FDEMANDBILLNOENTRYSEQ,RL.FINTDEMANDID AS FINTDEMANDID,RL.FINTDEMANDENTRYID AS FINTDEMANDENTRYID,RL.FDEMANDDATE AS FDEMANDDATE,RL.FRESERVETYPE AS FRESERVETYPE,");

            // The secondary quantity is derived from the base quantity using the material's
            // stock-unit ratio and fixed to 23 digits with 10 decimals. Example: base 24 with
            // FSTOREURNOM 1 and FSTOREURNUM 12 gives 2.
            sbSql.AppendLine(" RL.FPRIORITY AS FPRIORITY,TO_DECIMAL(RLE.FBASEQTY * TMS.FSTOREURNOM / TMS.FSTOREURNUM, 23, 10) AS FSECQTY,");
            // UpdateRptCalData recomputes FBASEAVBQTY and FSECAVBQTY for every reservation row, so
            // the values selected here are replaced.
            sbSql.AppendLine(" RLE.FSECQTY AS FSECAVBQTY,RLE.FBASEQTY AS FBASEDEMANDQTY,RLE.FSECQTY AS FBASEAVBQTY,RL.FSRCFORMID AS FSRCFORMID,RL.FSRCBILLNO AS FSRCBILLNO, RL.FINTSRCENTRYID AS FSRCENTRYSEQ,");
            sbSql.AppendLine(" RL.FID AS FRESERVELINKID, 0 AS FRESERVELINKENTRYID,");
            // The issue stock comes from the demand entry for production lists, subcontract lists
            // and sales orders when it is non-zero. Any other demand form, or a zero value, leaves
            // it null because the CASE has no ELSE. The issue location follows the same rule.
            sbSql.AppendLine(" CASE WHEN (RL.FDEMANDFORMID = 'PRD_PPBOM' AND PPBOMC.FSTOCKID != 0) THEN PPBOMC.FSTOCKID");
            sbSql.AppendLine(" WHEN (RL.FDEMANDFORMID = 'SUB_PPBOM' AND SPBOMC.FSTOCKID != 0) THEN SPBOMC.FSTOCKID");
            sbSql.AppendLine(" WHEN (RL.FDEMANDFORMID = 'SAL_SaleOrder' AND SALE.FSOSTOCKID != 0) THEN SALE.FSOSTOCKID");
            sbSql.AppendLine(" END AS FISSUESTOCK,");
            sbSql.AppendLine(" CASE WHEN (RL.FDEMANDFORMID = 'PRD_PPBOM' AND PPBOMC.FSTOCKLOCID != 0) THEN PPBOMC.FSTOCKLOCID");
            sbSql.AppendLine(" WHEN (RL.FDEMANDFORMID = 'SUB_PPBOM' AND SPBOMC.FSTOCKLOCID != 0) THEN SPBOMC.FSTOCKLOCID");
            sbSql.AppendLine(" WHEN (RL.FDEMANDFORMID = 'SAL_SaleOrder' AND SALE.FSOSTOCKLOCALID != 0) THEN SALE.FSOSTOCKLOCALID");
            sbSql.AppendLine(" END AS FIssueStockLocId, NULL AS FIssueStockLoc ");

            sbSql.AppendLine(" FROM T_PLN_RESERVELINK RL ");
            // Each reservation entry becomes its own row before grouping. The inner join to
            // T_STK_INVENTORY below drops entries whose supply is not inventory or whose inventory
            // record is gone.
            sbSql.AppendLine(" INNER JOIN T_PLN_RESERVELINKENTRY RLE ON RLE.FID = RL.FID");

            // 没库存的行丢弃
            // 供应单据类型
            sbSql.AppendLine(" INNER JOIN T_STK_INVENTORY INV ON INV.FID = RLE.FSUPPLYINTERID AND RLE.FSUPPLYFORMID='STK_Inventory' ");

            sbSql.AppendLine(" LEFT JOIN T_BD_LOTMASTER TLOT ON INV.FLOT = TLOT.FLOTID ");
            // Only inventory in a stock status flagged as available for MRP is reported, the same
            // as in the inventory query. The inner join to T_BD_MATERIALSTOCK below also drops
            // materials that have no stock data.
            sbSql.AppendLine(" INNER JOIN T_BD_STOCKSTATUS STOCKST ON INV.FSTOCKSTATUSID = STOCKST.FSTOCKSTATUSID AND STOCKST.FAVAILABLEMRP = '1' ");

            // 提前带出转换率，否则SQL会报错
            sbSql.AppendLine(" INNER JOIN T_BD_MATERIALSTOCK TMS ON RL.FMATERIALID = TMS.FMATERIALID");
            // 预留关系表的BOMID，不是 PRD_PPBOM 和 SUB_PPBOM 下的BOMID
            sbSql.AppendLine(" LEFT JOIN T_ENG_BOM BOM ON RLE.FBOMID = BOM.FID");

            sbSql.AppendLine(" LEFT JOIN T_BD_MATERIAL TM ON RL.FMATERIALID=TM.FMATERIALID ");
            sbSql.AppendLine(" LEFT JOIN T_BD_MATERIALBASE TMB ON TM.FMATERIALID=TMB.FMATERIALID ");
            sbSql.AppendLine(" LEFT JOIN T_BD_MATERIALGROUP TG ON TM.FMATERIALGROUP=TG.FID");
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_MATERIALGROUP_L TGL ON TG.FID = TGL.FID AND TGL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_MATERIAL_L TML ON TML.FMATERIALID=TM.FMATERIALID AND TML.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_STOCK_L TSL ON INV.FSTOCKID=TSL.FSTOCKID AND TSL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_UNIT_L TUL ON INV.FSTOCKUNITID = TUL.FUNITID AND TUL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_UNIT_L TUPLPE ON INV.FBASEUNITID=TUPLPE.FUNITID AND TUPLPE.FLOCALEID={0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_ORG_ORGANIZATIONS_L TOL ON INV.FSTOCKORGID = TOL.FORGID AND TOL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_ORG_ORGANIZATIONS_L TOLD ON RL.FDEMANDORGID = TOLD.FORGID AND TOLD.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_MATERIALCATEGORY_L TMCL ON TMB.FCATEGORYID = TMCL.FCATEGORYID AND TMCL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_STOCKSTATUS_L TSSL ON  INV.FSTOCKSTATUSID = TSSL.FSTOCKSTATUSID AND TSSL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_META_OBJECTTYPE_L  TMOL ON INV.FOWNERTYPEID = TMOL.FID AND TMOL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN V_ITEMCLASS_OWNER_L  VOL ON INV.FOWNERID = VOL.FITEMID AND VOL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_META_OBJECTTYPE_L  TMOLE ON INV.FKEEPERTYPEID = TMOLE.FID AND TMOLE.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN V_ITEMCLASS_KEEPER_L VKL ON INV.FKEEPERID = VKL.FITEMID AND VKL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_META_OBJECTTYPE_L  TMOBL ON RL.FDEMANDFORMID = TMOBL.FID AND TMOBL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            // Each of the PPBOM, SPBOM, PPBOMC, SPBOMC and SALE joins matches only when the demand
            // form is the one named in its ON clause. At most one of these groups supplies values
            // for a reservation.
            sbSql.AppendLine(" LEFT JOIN T_PRD_PPBOMENTRY PPBOM ON RL.FDEMANDFORMID = 'PRD_PPBOM' AND RL.FINTDEMANDENTRYID = PPBOM.FENTRYID ");
            sbSql.AppendLine(" LEFT JOIN T_SUB_PPBOMENTRY SPBOM ON RL.FDEMANDFORMID = 'SUB_PPBOM' AND RL.FINTDEMANDENTRYID = SPBOM.FENTRYID ");
            sbSql.AppendLine(" LEFT JOIN T_PRD_PPBOMENTRY_C PPBOMC ON RL.FDEMANDFORMID = 'PRD_PPBOM' AND RL.FINTDEMANDENTRYID = PPBOMC.FENTRYID ");
            sbSql.AppendLine(" LEFT JOIN T_SUB_PPBOMENTRY_C SPBOMC ON RL.FDEMANDFORMID = 'SUB_PPBOM' AND RL.FINTDEMANDENTRYID = SPBOMC.FENTRYID ");
            sbSql.AppendLine(" LEFT JOIN T_SAL_ORDERENTRY SALE ON RL.FDEMANDFORMID = 'SAL_SaleOrder' AND RL.FINTDEMANDENTRYID = SALE.FENTRYID ");

            //根据过滤条件格式化条件
            sbSql.AppendLine(string.Format(" {0} ", this.GetRptFilter(filter, sqlparams, false)));

            // The grouped inner query is aliased U1, and its group-by list comes from GetGroupSql.
            sbSql.AppendLine(" ) U1 ");

            sbSql.AppendLine(string.Format("  group by {0} ", this.GetGroupSql()));

            #endregion
            return sbSql.ToString();
        }

        /// <summary>
        /// Inserts one row for each on-hand inventory record that matches the filter. Each row is
        /// marked with reserve type '9' and carries its base quantity as the starting available
        /// quantity for UpdateRptCalData.
        /// </summary>
        private string GetInventoryDataSql(IRptParams filter, string tmpRptTbl, List<SqlParam> invSQLParams)
        {
            StringBuilder sbSql = new StringBuilder();

            sbSql.AppendLine(string.Format(" INSERT /*+append*/ INTO {0} ( ", tmpRptTbl));
            sbSql.AppendLine(this.GetRptInvFieldSql());
            sbSql.AppendLine(" )");

            // DISTINCT is needed because the left joins to reservation entries repeat an inventory
            // record once per reservation. Every selected column comes from the inventory record
            // or its lookups, so the repeats are identical.
            sbSql.AppendLine(" SELECT DISTINCT INV.FID AS FINVENTORYID, ");
            sbSql.AppendLine(" INV.FMATERIALID AS FMATERIALID,TM.FNUMBER AS FMATERIALNUMBER,TML.FNAME AS FMATERIALNAME,TML.FSPECIFICATION AS FMATERIALMODEL,");
            sbSql.AppendLine(" TMB.FERPCLSID AS FERPCLSID,TMB.FCATEGORYID AS FMATERIALTYPEID,TMCL.FNAME AS FMATERIALTYPENAME,TGL.FNAME AS FMATERIALGROUP,ISNULL(INV.FAUXPROPID,0) AS FAUXPROPID,NULL AS FAUXPROPNAME,BOM.FNUMBER AS FBOMNUMBER,");
            sbSql.AppendLine(" LL.FNUMBER AS FLOTNO,TO_DATE(TO_CHAR(INV.FPRODUCEDATE,'YYYY-MM-DD')) AS FPRODUCEDATE,TO_DATE(TO_CHAR(INV.FEXPIRYDATE,'YYYY-MM-DD')) AS FEXPIRYDATE,");
            sbSql.AppendLine(" INV.FMTONO AS FMTONO,INV.FSTOCKSTATUSID AS FSTOCKSTATUSID,TSSL.FNAME AS FSTOCKSTATUSNAME,INV.FOWNERTYPEID AS FOWNERTYPEID,TMOL.FNAME AS FOWNERTYPENAME,INV.FOWNERID AS FOWNERID,VOL.FNAME AS FOWNERNAME,TMOLE.FNAME AS FKEEPERTYPENAME,");
            sbSql.AppendLine(" VKL.FNAME AS FKEEPERNAME,INV.FSTOCKORGID AS FSTOCKORGID,TOL.FNAME AS FSTOCKORGNAME, INV.FSTOCKID AS FSTOCKID,TSL.FNAME AS FSTOCKNAME, INV.FSTOCKLOCID AS FSTOCKLOCID,NULL AS FSTOCKLOC,INV.FSTOCKUNITID AS FSTOCKUNITID,TUL.FNAME AS FSTOCKUNITNAME,");
            sbSql.AppendLine(" INV.FBASEUNITID AS FBASEUNITID,TUPLPE.FNAME AS FBASEUNITNAME,");
            // The supply type name is the localized on-hand inventory label, written inline as a
            // literal.
            sbSql.AppendLine(string.Format(" '{0}' AS FSUPPLYTYPENAME,", ResManager.LoadKDString("即时库存", "0151515153519000019537", SubSystemType.MFG)));
            sbSql.AppendLine(" '9' AS FRESERVETYPE, ");
            // The secondary available quantity uses the same stock-unit ratio as the detail query,
            // but through a left join.
            sbSql.AppendLine(" TO_DECIMAL(INV.FBASEQTY * TMS.FSTOREURNOM / TMS.FSTOREURNUM, 23, 10) AS FSECAVBQTY, ");
            sbSql.AppendLine(" INV.FBASEQTY AS FBASEAVBQTY, ");
            sbSql.AppendLine(" 0 AS FRESERVELINKID, 0 AS FRESERVELINKENTRYID");

            sbSql.AppendLine(" FROM T_STK_INVENTORY INV ");
            sbSql.AppendLine(" INNER JOIN T_BD_STOCKSTATUS STOCKST ON INV.FSTOCKSTATUSID = STOCKST.FSTOCKSTATUSID AND STOCKST.FAVAILABLEMRP = '1' ");
            // RL and RLE are not selected here; they are joined so that the demand-date conditions
            // GetRptFilter adds on RL have a table to refer to.
            sbSql.AppendLine(" LEFT JOIN T_PLN_RESERVELINKENTRY RLE ON INV.FID = RLE.FSUPPLYINTERID");
            sbSql.AppendLine(" LEFT JOIN T_PLN_RESERVELINK RL ON RLE.FID = RL.FID");
            sbSql.AppendLine(" LEFT JOIN T_BD_MATERIALSTOCK TMS ON INV.FMATERIALID = TMS.FMATERIALID");
            sbSql.AppendLine(" LEFT JOIN T_ENG_BOM BOM ON INV.FBOMID = BOM.FID");
            sbSql.AppendLine(" LEFT JOIN T_BD_MATERIAL TM ON INV.FMATERIALID = TM.FMATERIALID ");
            sbSql.AppendLine(" LEFT JOIN T_BD_MATERIALBASE TMB ON TM.FMATERIALID = TMB.FMATERIALID ");
            sbSql.AppendLine(" LEFT JOIN T_BD_MATERIALGROUP TG ON TM.FMATERIALGROUP = TG.FID");
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_MATERIALGROUP_L TGL ON TG.FID = TGL.FID AND TGL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_MATERIAL_L TML ON TML.FMATERIALID=TM.FMATERIALID AND TML.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_STOCK_L TSL ON INV.FSTOCKID=TSL.FSTOCKID AND TSL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_UNIT_L TUL ON INV.FSTOCKUNITID = TUL.FUNITID AND TUL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_UNIT_L TUPLPE ON INV.FBASEUNITID=TUPLPE.FUNITID AND TUPLPE.FLOCALEID={0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_ORG_ORGANIZATIONS_L TOL ON INV.FSTOCKORGID = TOL.FORGID AND TOL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(" LEFT JOIN T_BD_LOTMASTER LL ON INV.FLOT = LL.FLOTID ");
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_MATERIALCATEGORY_L TMCL ON TMB.FCATEGORYID = TMCL.FCATEGORYID AND TMCL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_BD_STOCKSTATUS_L TSSL ON  INV.FSTOCKSTATUSID = TSSL.FSTOCKSTATUSID AND TSSL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_META_OBJECTTYPE_L  TMOL ON INV.FOWNERTYPEID = TMOL.FID AND TMOL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN V_ITEMCLASS_OWNER_L  VOL ON INV.FOWNERID = VOL.FITEMID AND VOL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN T_META_OBJECTTYPE_L  TMOLE ON INV.FKEEPERTYPEID = TMOLE.FID AND TMOLE.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            sbSql.AppendLine(string.Format(" LEFT JOIN V_ITEMCLASS_KEEPER_L VKL ON INV.FKEEPERID = VKL.FITEMID AND VKL.FLOCALEID = {0}", this.Context.UserLocale.LCID.ToString()));
            // 根据过滤条件格式化条件
            sbSql.AppendLine(string.Format(" {0} ", this.GetRptFilter(filter, invSQLParams, true)));
            return sbSql.ToString();
        }

        /// <summary>
        /// 发送外挂标准SQL进行数据组装
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="sb"></param>
        private void SendDataSql(IRptParams filter, string tableName, List<string> lstSql, string tmpRptTbl)
        {
            // Formats the report SQL stored in the report form metadata with the sort clause, the
            // report table and the staging table. It appends the user's filter after an AND and
            // then queues a TRUNCATE of the staging table.
            StringBuilder sbSql = new StringBuilder();
            // The fixed sort orders rows by material, inventory record, reserve type descending,
            // lot and date details, priority descending and then demand date. The user's sort is
            // appended after these keys, so it only orders rows that tie on all of them.
            string KSQL_SEQ_BAK = " FMATERIALNUMBER, FINVENTORYID, FRESERVETYPE DESC, FAUXPROPNAME, FLOTNO, FEXPIRYDATE, FPRODUCEDATE, FBOMNUMBER, FPRIORITY DESC, FDEMANDDATE";

            if (filter.FilterParameter.SortString.Trim().Length > 0)
            {
                // KSQL_SEQ is used as a format string whose placeholder receives the sort keys,
                // and the result is stored back into KSQL_SEQ.
                KSQL_SEQ = string.Format(KSQL_SEQ, KSQL_SEQ_BAK + "," + filter.FilterParameter.SortString);
            }
            else
            {
                KSQL_SEQ = string.Format(KSQL_SEQ, KSQL_SEQ_BAK);
            }

            // The report SQL placeholders receive, in order, the sort clause, the report table
            // name and the staging table name.
            string reportSql = (string)((this.BusinessInfo.GetForm() as SysReportForm).ReportSQL);
            ////因为挟制有字符串替换处理，这里不需要处理，避免报错
            sbSql.AppendLine(string.Format(reportSql, new object[] { KSQL_SEQ, tableName, tmpRptTbl }));

            if (filter.FilterParameter.FilterString.Trim().Length > 0)
            {
                // 要拼接在AND后面的语句，这里要特殊处理一下
                sbSql.AppendLine(" AND ");
                // Empty string literals in the user's filter are rewritten: each pair of single
                // quotes becomes quote, space, quote, so FX = '' is sent as FX = ' '.
                sbSql.AppendLine(filter.FilterParameter.FilterString.Replace("''", "' '"));
            }

            lstSql.Add(sbSql.ToString());
            sbSql.Clear();
            // The TRUNCATE is queued after the copy, so the staging table is emptied only once its
            // rows are in the report table.
            sbSql.AppendLine(string.Format(" TRUNCATE TABLE {0} ", tmpRptTbl));
            lstSql.Add(sbSql.ToString());
        }

        /// <summary>
        /// 临时表插入字段
        /// </summary>
        /// <returns></returns>
        private string GetRptFieldSql()
        {
            // The column order must match the outer select of GetDetailDataSql, position by
            // position.
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine(" FINVENTORYID,FMATERIALID,FMATERIALNUMBER,FMATERIALNAME,FMATERIALMODEL,FERPCLSID,FMATERIALTYPEID,FMATERIALTYPENAME,FMATERIALGROUP,FAUXPROPID,FAUXPROPNAME,");
            sbSql.AppendLine(" FBOMNUMBER,FLOTNO,FPRODUCEDATE,FEXPIRYDATE,FMTONO,FSTOCKSTATUSID,FSTOCKSTATUSNAME,");
            sbSql.AppendLine(" FOWNERTYPEID,FOWNERTYPENAME,FOWNERID,FOWNERNAME,FKEEPERTYPENAME,FKEEPERNAME,FSTOCKORGID,FSTOCKORGNAME,FSTOCKID,FSTOCKNAME,");
            sbSql.AppendLine(" FSTOCKLOCID,FSTOCKLOC,FSTOCKUNITID,FSTOCKUNITNAME,FBASEUNITID,FBASEUNITNAME,FDEMANDFORMID,FDEMANDTYPENAME,FDEMANDORGID,FDEMANDORGNAME,");
            sbSql.AppendLine(" FDEMANDBILLNO,FDEMANDBILLNOENTRYSEQ,FINTDEMANDID,FINTDEMANDENTRYID,FDEMANDDATE,FRESERVETYPE,FPRIORITY,");
            sbSql.AppendLine(" FSECQTY,FSECAVBQTY,FBASEDEMANDQTY,FBASEAVBQTY,FSRCFORMID,FSRCBILLNO,FSRCENTRYSEQ,");
            sbSql.AppendLine(" FRESERVELINKID,FRESERVELINKENTRYID,FISSUESTOCK");
            sbSql.AppendLine(", FIssueStockLocId, FIssueStockLoc");

            return sbSql.ToString();
        }

        /// <summary>
        /// 临时表分组字段,group by
        /// </summary>
        /// <returns></returns>
        private string GetGroupSql()
        {
            // Every non-summed column of the detail select must appear here. The four quantity
            // columns are left out because they are summed.
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("   FINVENTORYID,  fmaterialid,  fmaterialnumber,  fmaterialname,  fmaterialmodel, ferpclsid, fmaterialtypeid,   ");
            sbSql.AppendLine("  fmaterialtypename,  fmaterialgroup,  fauxpropid,  fauxpropname,  fbomnumber, flotno,  fproducedate, fexpirydate,  fmtono,  fstockstatusid,   ");
            sbSql.AppendLine("   fstockstatusname,  fownertypeid,  fownertypename, fownerid, fownername, fkeepertypename, fkeepername,  fstockorgid,  fstockorgname,  fstockid,  ");
            sbSql.AppendLine("   fstockname,  fstocklocid,  fstockloc,  fstockunitid,  fstockunitname, fbaseunitid, fbaseunitname,  fdemandformid,  fdemandtypename,  fdemandorgid,   ");
            sbSql.AppendLine("   fdemandorgname,  fdemandbillno,  fdemandbillnoentryseq,  fintdemandid, fintdemandentryid, fdemanddate,  freservetype,  fpriority, fsrcformid, fsrcbillno, ");
            sbSql.AppendLine("   fsrcentryseq,freservelinkid,  freservelinkentryid, fissuestock,  fissuestocklocid,  fissuestockloc ");
            return sbSql.ToString();
        }

        /// <summary>
        /// 临时表插入字段(库存)
        /// </summary>
        /// <returns></returns>
        private string GetRptInvFieldSql()
        {
            // The column order must match the select in GetInventoryDataSql. The demand and source
            // columns are not listed, so they stay null, and the omitted quantity columns take
            // their table default of 0.
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine(" FINVENTORYID,FMATERIALID,FMATERIALNUMBER,FMATERIALNAME,FMATERIALMODEL,FERPCLSID,FMATERIALTYPEID,FMATERIALTYPENAME,FMATERIALGROUP,FAUXPROPID,FAUXPROPNAME,");
            sbSql.AppendLine(" FBOMNUMBER,FLOTNO,FPRODUCEDATE,FEXPIRYDATE,FMTONO,FSTOCKSTATUSID,FSTOCKSTATUSNAME,");
            sbSql.AppendLine(" FOWNERTYPEID,FOWNERTYPENAME,FOWNERID,FOWNERNAME,FKEEPERTYPENAME,FKEEPERNAME,FSTOCKORGID,FSTOCKORGNAME,FSTOCKID,FSTOCKNAME,");
            sbSql.AppendLine(" FSTOCKLOCID,FSTOCKLOC,FSTOCKUNITID,FSTOCKUNITNAME,FBASEUNITID,FBASEUNITNAME,FSUPPLYTYPENAME,FRESERVETYPE, ");
            sbSql.AppendLine(" FSECAVBQTY, FBASEAVBQTY, ");
            sbSql.AppendLine(" FRESERVELINKID,FRESERVELINKENTRYID");
            return sbSql.ToString();
        }

        #endregion
    }
}
