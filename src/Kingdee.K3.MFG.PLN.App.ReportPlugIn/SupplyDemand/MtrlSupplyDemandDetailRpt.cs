/*
 * Builds the material supply-demand detail report for one MRP computation. Filter values come from
 * open parameters, a parent report row or the report's own filter. Matching rows of
 * T_PLN_MTRLDSDETAILDATA, with localized names, are inserted into a session temp table, which is
 * then enriched in place with auxiliary property names, a per-demand ordering key and the current
 * document status. The rows are copied with the sort expression into the framework's report table,
 * which gets an identity column. Source document numbers, stock location text and optionally
 * unit-converted quantities are then written back by identity id, and the row-scoped filter fields
 * are reset.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Permission.Objects;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.MFG.App;
using Kingdee.K3.MFG.Contracts.PLN;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.MFG.PLN.App.ReportPlugIn.SupplyDemand
{
    /// <summary>
    /// 物料供需明细表
    /// </summary>
    [Description("物料供需明细表_服务端插件")]
    public class MtrlSupplyDemandDetailRpt : BaseControlRpt
    {
        /// <summary>
        /// Name of the session temp table that holds rows before they are copied into the report
        /// table. It is created and dropped inside BuilderReportSqlAndTempTable.
        /// </summary>
        private string TempTableName { get; set; }
        /// <summary>
        /// MRP computation id. When non-blank it limits detail rows by FCOMPUTEID, picks the
        /// reserve link table in UpdateRptSrcData and drives the plan scheme title.
        /// </summary>
        private string ComputeId { get; set; }
        /// <summary>
        /// Material master id from the parent report's current row. When above zero it restricts
        /// rows to that master and switches off every condition built by BuildCustomFilterString.
        /// </summary>
        private long CurrentMtrlMasterId { get; set; }
        private string MtoNo { get; set; }
        /// <summary>
        /// Taken from the parent row's FBOMID and matched against DD.FBOMMASTERID; zero adds no
        /// condition.
        /// </summary>
        private long BomMasterId { get; set; }
        /// <summary>
        /// Auxiliary property group from the parent row; zero adds no condition.
        /// </summary>
        private long AuxPropGroupId { get; set; }
        /// <summary>
        /// When true, UnitConvertQtys rewrites FDSQTY and the unit columns after the report table
        /// is built; otherwise quantities stay in base units.
        /// </summary>
        private bool DisBusUnitQty { get; set; }
        /// <summary>
        /// Set only when the open parameter QueryConnAll equals "TRUE" in any casing.
        /// GetReportTitles then always shows the parent filter's material range instead of the
        /// drilled row's material.
        /// </summary>
        private bool IsQueryAll { get; set; }

        public override void Initialize()
        {
            // Base initialization runs first so that ReportProperty exists before it is configured
            // below.
            base.Initialize();
            // 先设置报表属性
            this.SetReportProperty();
            // 再设置精度
            this.SetDecimalControl();
            // 将查询域过滤字段定义设置为:
            this.ReportProperty.FormIdFieldName = "FDSFORMID";
            // Together with FormIdFieldName, these columns tell the framework which form and which
            // document each report row belongs to, so a row can be linked to its document.
            this.ReportProperty.BillKeyFieldName = "FDSBILLID";
            // 禁用级联查询的影响因素数量限制
            this.ReportProperty.DisabledQueryContext = true;
        }

        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            // AnalyzeFilter has to run before the temp table is filled, because BuildTempTableData
            // and BuildCustomFilterString read the fields it sets.
            base.BuilderReportSqlAndTempTable(filter, tableName);
            // 解析过滤条件
            this.AnalyzeFilter(filter);
            // 构建所需临时表
            using (new Kingdee.BOS.App.Data.SessionScope())
            {
                // 构建存储数据表临时表
                this.TempTableName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_PLN_MTRLDSDETAILRPT", this.GetCreateTableFieldsSql());
                // 填充临时表数据
                this.BuildTempTableData(filter);
                // 构建排序SQL
                this.KSQL_SEQ = string.Format(KSQL_SEQ,"FDEMANDPRIORITY DESC, FORDERBY, FDSTYPE, FDSDATE, FMATERIALNUMBER, FBOMNUMBER, FMTONO, FAUXPROPNAME");
                // SELECT INTO creates tableName from the temp table, so tableName must not exist
                // yet. The formatted KSQL_SEQ, which now carries the sort list starting with
                // FDEMANDPRIORITY DESC then FORDERBY, is selected as an extra column.
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("SELECT");
                sql.AppendLine(this.GetTempTableFieldsSql());
                sql.AppendFormat(", {0}", this.KSQL_SEQ).AppendLine();
                sql.AppendFormat("INTO {0} FROM {1}", tableName, this.TempTableName).AppendLine();
                // After this copy the temp table is no longer read; every later step works on
                // tableName.
                DBUtils.Execute(this.Context, sql.ToString());
                // 存储报表临时表表名
                this.SysRptTmpTbl = tableName;
                // 新建临时表自增列
                string identitySql = base.GetIdentityFieldIndexSQL(tableName);
                // base is called directly rather than the override, because SysRptTmpTbl was just
                // set to tableName and the override returns an empty string for that table. The
                // FIDENTITYID column that the following steps select and match on is not among the
                // copied columns and comes from this statement, so it must run before them.
                DBUtils.Execute(this.Context, identitySql);
                // 这里是针对结果数据的冗余性能优化处理
                // 更新结果单据源单据编号，行号
                this.UpdateRptSrcData(tableName);
                // 计算当前库存
                this.GetStockLoc(tableName);
                // 更新库位字段显示值
                this.UpdateStockLocName(tableName);
                // 单位转换
                if (this.DisBusUnitQty)
                {
                    // Conversion runs after the source, stock and location updates and only when
                    // DisBusUnitQty was set by AnalyzeFilter.
                    this.UnitConvertQtys(tableName);
                }
                // 删除数据表
                DBUtils.DropSessionTemplateTable(this.Context, this.TempTableName);
            }
            // 消耗过滤条件
            this.ClearParentFilter();
        }
        /// <summary>
        /// Returns no statement for the report table this class already gave an identity column, so
        /// a later framework request for the same table adds nothing. Any other table gets the base
        /// statement.
        /// </summary>
        protected override string GetIdentityFieldIndexSQL(string tableName)
        {
            // 返回附加查询临时表自增列为空(前端附加查询调用)
            if (StringUtils.EqualsIgnoreCase(tableName, this.SysRptTmpTbl))
            {
                return string.Empty;
            }
            // 返回正常查询临时表自增列语句
            return base.GetIdentityFieldIndexSQL(tableName);
        }
        /// <summary>
        /// Fills FSRCBILLNO, FSRCSEQ and FSRCMATERIALID on report rows that carry a reserve link.
        /// Link ids are resolved against the reserve link table of the current computation. The
        /// resulting source form, document and entry triples go to IOrderDSStateService, and
        /// matches are batch-updated by FIDENTITYID. Each empty stage returns early and leaves the
        /// NULL/0 placeholders written by the insert.
        /// </summary>
        private void UpdateRptSrcData(string tableName)
        {
            // Rows whose detail link was 0 hold int.MaxValue here (see GetDetailDataFieldsSql), so
            // they also pass this test; they only get source data if the link query below returns
            // that id.
            string sql = $" SELECT FIDENTITYID, FRESERVELINKID, FSRCBILLNO, FSRCSEQ FROM {tableName} WHERE FRESERVELINKID>0 ";
            DynamicObjectCollection objs = DBUtils.ExecuteDynamicObject(this.Context, sql);
            if (objs.IsEmpty())
            {
                return;
            }
            // 通过需求链接Id批量获取关联的源单信息
            SqlParam computeIdParam = new SqlParam("@ComputeId", KDDbType.AnsiString, this.ComputeId);
            // 判断是否为模拟需求链接
            sql = " SELECT FISSIMUMRP FROM T_PLN_MRPLOG WHERE FCOMPUTEID=@ComputeId ";
            // ExecuteScalar falls back to "0" when the log has no row for the computation. Only a
            // value of exactly "1" selects T_SIM_RESERVELINK; anything else reads
            // T_MRP_RESERVELINK.
            string isSimumRp = DBUtils.ExecuteScalar(this.Context, sql, "0", computeIdParam);
            string reservelink = isSimumRp.Equals("1") ? "T_SIM_RESERVELINK" : "T_MRP_RESERVELINK";
            // Distinct link ids are sent as one table-valued parameter. GetSqlWithCardinality
            // yields the table expression that is joined as TT on its FID column.
            long[] reservelinkIds = objs.Select(s => s.GetDynamicValue<long>("FRESERVELINKID", 0)).Distinct().ToArray();
            string in_Ids = reservelinkIds.Length.GetSqlWithCardinality("@ReservelinkIds");
            sql = $@" 
SELECT TRE.FID, TRE.FSRCFORMID, TRE.FSRCINTERID, TRE.FSRCENTRYID 
FROM {reservelink} TRE INNER JOIN {in_Ids} TT ON TT.FID=TRE.FID AND TRE.FGENERATEID=@ComputeId 
";
            List<SqlParam> paras = new List<SqlParam>();
            paras.Add(new SqlParam("@ReservelinkIds", KDDbType.Udt_inttable, reservelinkIds));
            paras.Add(computeIdParam);
            // The FGENERATEID condition keeps only links generated by this computation, even if
            // another computation reused the same link id.
            var reserveLinks = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, paras.ToArray());
            if (reserveLinks.IsEmpty())
            {
                return;
            }
            // 查询源单数据
            IOrderDSStateService service = AppServiceContext.GetService<IOrderDSStateService>();
            var srcInfos = service.GetReserveLinkSrcInfos(this.Context, reserveLinks);
            if (srcInfos.IsEmpty())
            {
                return;
            }
            // 更新源单信息
            DataTable dt = new DataTable();
            dt.Columns.Add("FIDENTITYID", typeof(long));
            dt.Columns.Add("FSRCBILLNO", typeof(string));
            dt.Columns.Add("FSRCSEQ", typeof(long));
            dt.Columns.Add("FSRCMATERIALID", typeof(long));
            DataRow worker = null;
            // When several link rows share an FID, only the first is kept. Source infos sharing a
            // form|document|entry key are likewise reduced to their first row.
            var linkDict = reserveLinks.GroupBy(g => g.GetDynamicValue<long>("FID", 0)).ToDictionary(d => d.Key, v => v.First());
            var srcDict = srcInfos.GroupBy(g => $"{g.GetDynamicValue<string>("FSRCFORMID")}|{g.GetDynamicValue<string>("FSRCINTERID")}|{g.GetDynamicValue<string>("FSRCENTRYID")}")
                                    .ToDictionary(d => d.Key, v => v.First());
            DynamicObject linkInfo;
            foreach (DynamicObject obj in objs)
            {
                long reservelinkId = obj.GetDynamicValue<long>("FRESERVELINKID");
                if (linkDict.TryGetValue(reservelinkId, out linkInfo))
                {
                    // 有效链接才会建立源单
                    string entryId = linkInfo.GetDynamicValue<string>("FSRCENTRYID").IsNullOrEmptyOrWhiteSpace() ? "0" : linkInfo.GetDynamicValue<string>("FSRCENTRYID");
                    // A blank FSRCENTRYID becomes "0" before the key is built. For example, form
                    // F1, document 10 and a blank entry give "F1|10|0", which must equal a key
                    // built from the service result.
                    string key = $"{linkInfo.GetDynamicValue<string>("FSRCFORMID")}|{linkInfo.GetDynamicValue<string>("FSRCINTERID")}|{entryId}";
                    DynamicObject srcInfo = null;
                    if (srcDict.TryGetValue(key, out srcInfo))
                    {
                        worker = dt.NewRow();
                        worker["FIDENTITYID"] = obj.GetDynamicValue<long>("FIDENTITYID"); // 自增列
                        worker["FSRCBILLNO"] = srcInfo.GetDynamicValue<string>("FSRCBILLNO");
                        worker["FSRCSEQ"] = srcInfo.GetDynamicValue<long>("FSRCSEQ");
                        worker["FSRCMATERIALID"] = srcInfo.GetDynamicValue<long>("FSRCMATERIALID");
                        dt.Rows.Add(worker);
                    }
                }
            }
            // No matched row means no update statement is issued.
            if (dt.Rows.Count == 0)
            {
                return;
            }
            // BatchUpdate matches the report table, aliased U1, on FIDENTITYID and sets the three
            // source columns from the DataTable columns of the same names.
            BatchSqlParam param = new BatchSqlParam(tableName, dt);
            param.TableAliases = "U1";
            param.AddWhereExpression("FIDENTITYID", KDDbType.Int64, "FIDENTITYID", "U1");
            param.AddSetExpression("FSRCBILLNO", KDDbType.AnsiString, "FSRCBILLNO");
            param.AddSetExpression("FSRCSEQ", KDDbType.Int64, "FSRCSEQ");
            param.AddSetExpression("FSRCMATERIALID", KDDbType.Int64, "FSRCMATERIALID");
            DBUtils.BatchUpdate(this.Context, param);
        }
        /// <summary>
        /// Builds the header titles. The material scope comes from the parent report's filter when
        /// drilled, otherwise from this report's own filter, followed by the plan scheme and the
        /// MRP number.
        /// </summary>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            ReportTitles title = new ReportTitles();  
            // 获取远端上级Filter的过滤值 begin
            FilterParameter parentFilter = filter.GetParentReportFilter();
            DynamicObject beginMtrl, endMtrl;
            string mrpNo;
            if (parentFilter != null)
            {
                DynamicObject customFilter = parentFilter.CustomFilter;
                mrpNo = Convert.ToString(customFilter["MrpBillNo"]);
                //物料
                beginMtrl = customFilter["MaterialBegin"] as DynamicObject;
                endMtrl = customFilter["MaterialEnd"] as DynamicObject;
                // When not opened with QueryConnAll and the parent filter lacks either end of the
                // material range, the drilled row's single material is shown as both ends. For
                // example, number M01 named Bolt gives "M01(Bolt)--M01(Bolt)". If the row has no
                // FMATERIALNUMBER, no scope title is added.
                if (!this.IsQueryAll
                    && (beginMtrl.IsNullOrEmpty()
                    || endMtrl.IsNullOrEmpty()))
                {
                    var row = filter.GetParentReportCurrentRow();
                    object mtrlNum, mtrlName;
                    if (!row.IsNullOrEmpty()
                        && row.TryGetValue("FMATERIALNUMBER", out mtrlNum))
                    {
                        // A missing FMATERIALNAME leaves mtrlName null, which string interpolation
                        // renders as empty, giving "M01()--M01()".
                        row.TryGetValue("FMATERIALNAME", out mtrlName);
                        string materialNumberRange = $"{mtrlNum}({mtrlName})--{mtrlNum}({mtrlName})";
                        title.AddTitle("FMaterialScope", materialNumberRange);
                    }
                }
                else
                {
                    title.AddTitle("FMaterialScope", this.GetTitleScope(beginMtrl, endMtrl));
                }
            }
            else
            {
                var curFilter = filter.FilterParameter.CustomFilter;
                mrpNo = Convert.ToString(curFilter["MrpBillNo"]);
                //物料
                beginMtrl = curFilter["MaterialBegin"] as DynamicObject;
                endMtrl = curFilter["MaterialEnd"] as DynamicObject;
                // 物料范围
                title.AddTitle("FMaterialScope", this.GetTitleScope(beginMtrl, endMtrl));
            }
            // 获取远端上级Filter的过滤值 end

            // 方案和计算Id标题
            var computeIdFromParams = ((Dictionary<string, object>)filter.CustomParams)["OpenParameter"] as Dictionary<string, object>;
            // A ComputerNo open parameter overrides the MRP number read from either filter.
            if (!computeIdFromParams.IsEmpty() && computeIdFromParams.Keys.Contains("ComputerNo"))
            {
                mrpNo = Convert.ToString(computeIdFromParams["ComputerNo"]);
            }
            if (mrpNo != null)
            {
                // The plan scheme name is looked up through ComputeId as set by AnalyzeFilter, not
                // through the MRP number shown next to it.
                title.AddTitle("FPlanSchemeId", this.GetPlanSchemeName());
                title.AddTitle("FMrpBillNo", mrpNo);
            }
            return title;
        }
        /// <summary>
        /// Reads the name, in the user's locale, of the MRP option that the compute bill with FID =
        /// ComputeId points to through FPLANSCHEMAID. Returns an empty string when there is no
        /// match.
        /// </summary>
        private string GetPlanSchemeName()
        {
            StringBuilder sqlBox = new StringBuilder();
            sqlBox.AppendLine("SELECT FNAME");
            sqlBox.AppendLine("FROM T_PLN_MRPOPTION_L MOL");
            sqlBox.AppendLine("JOIN T_MRP_COMPUTEBILL CB");
            sqlBox.AppendLine("ON CB.FPLANSCHEMAID = MOL.FID");
            sqlBox.AppendLine("AND CB.FID = @ComputeId");
            sqlBox.AppendFormat("AND MOL.FLOCALEID = {0}", this.Context.UserLocale.LCID).AppendLine();
            return DBUtils.ExecuteScalar(this.Context, sqlBox.ToString(), string.Empty, new SqlParam("@ComputeId", KDDbType.AnsiString, this.ComputeId));
        }
        #region 初始化参数
        /// <summary>
        /// Fixed report layout: a plain report without group summaries, with columns taken from the
        /// UI designer and a localized report name.
        /// </summary>
        private void SetReportProperty()
        {
            this.ReportProperty.IsGroupSummary = false;
            this.ReportProperty.IsUIDesignerColumns = true;
            this.ReportProperty.SimpleAllCols = true;
            this.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
            this.ReportProperty.ReportName = new LocaleValue(ResManager.LoadKDString("物料供需明细表", "015096000002990", Kingdee.BOS.Resource.SubSystemType.MFG), this.Context.UserLocale.LCID);
            // 替换字段(用后面的字段替换前面字段显示)，不加会有本地化数据显示大量的字段
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FBASEUNITID", "FBASEUNITNAME");
            // Each pair displays the name or number column in place of the id column; for example,
            // FMATERIALID cells show FMATERIALNUMBER.
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FBOMID", "FBOMNUMBER");
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FAUXPROPID", "FAUXPROPNAME");
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FDSORGID", "FDSORGNAME");
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FDSFORMID", "FDSFORMNAME");
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FMATERIALID", "FMATERIALNUMBER");
            this.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FSTOCKID", "FSTOCKNAME");
        }

        /// <summary>
        /// FDSQTY is shown with the decimals held in the same row's FPRECISION, which the insert
        /// takes from the base unit's T_BD_UNIT precision. Another quantity column only needs its
        /// name added to dcFields.
        /// </summary>
        private void SetDecimalControl()
        {
            this.ReportProperty.DecimalControlFieldList = new List<DecimalControlField>();
            List<string> dcFields = new List<string>();
            dcFields.Add("FDSQTY");
            DecimalControlField dcField;
            foreach (string field in dcFields)
            {
                dcField = new DecimalControlField();
                dcField.ByDecimalControlFieldName = field;
                dcField.DecimalControlFieldName = "FPRECISION";
                this.ReportProperty.DecimalControlFieldList.Add(dcField);
            }
        }
        #endregion

        #region 参数解析
        /// <summary>
        /// Resolves the filter state from three sources, and the first that applies wins. Open
        /// parameters carrying ComputeId come first; the parent report's filter and current row
        /// come next when drilled; the report's own filter is last. Only the parent-row path sets
        /// the material, MTO, BOM and aux group restrictions.
        /// </summary>
        private void AnalyzeFilter(IRptParams filter)
        {
            // 优先提取从计算传递进来的计算ID和是否查询全部
            var fromParam = ((Dictionary<string, object>)filter.CustomParams)["OpenParameter"] as Dictionary<string, object>;
            if (!fromParam.IsEmpty() && fromParam.Keys.Contains("ComputeId"))
            {
                // On this path the drilled-row fields keep their current values, which
                // ClearParentFilter resets to zero or empty after each build.
                // BuildCustomFilterString therefore applies the full filter.
                this.ComputeId = Convert.ToString(fromParam["ComputeId"]);
                // 是否单据行转BOM基本单位
                this.DisBusUnitQty = filter.FilterParameter.CustomFilter.GetDynamicValue<bool>("DisBusUnitQty");
                // 是否已转入预留的需求需联动也查询出来
                object queryConnAll;
                if (fromParam.TryGetValue("QueryConnAll", out queryConnAll))
                {
                    // Any casing of "true" sets the flag. Other values leave IsQueryAll unchanged,
                    // and ClearParentFilter does not reset it.
                    if (StringUtils.EqualsIgnoreCase(Convert.ToString(queryConnAll), "TRUE"))
                    {
                        this.IsQueryAll = true;
                    }
                }
                return;
            }
            // 中间态计算
            FilterParameter parentFilter = filter.GetParentReportFilter();
            if (parentFilter != null)
            {
                DynamicObject customFilter = parentFilter.CustomFilter;
                this.ComputeId = customFilter.GetDynamicObjectItemValue<string>("ComputeId", string.Empty);
                // The parent row is read four times by column name. A nonzero FMATERIALMASTERID
                // switches off every condition in BuildCustomFilterString, because the row already
                // pins the material.
                this.CurrentMtrlMasterId = Convert.ToInt64(filter.GetParentReportCurrentRow()["FMATERIALMASTERID"]);
                this.MtoNo = Convert.ToString(filter.GetParentReportCurrentRow()["FMTONO"]);
                this.BomMasterId = Convert.ToInt64(filter.GetParentReportCurrentRow()["FBOMID"]);
                this.AuxPropGroupId = Convert.ToInt64(filter.GetParentReportCurrentRow()["FAUXPROPGROUPID"]);
                this.DisBusUnitQty = customFilter.GetDynamicValue<bool>("DisBusUnitQty");
            }
            else
            {
                // 物料供需明细表
                this.ComputeId = filter.FilterParameter.CustomFilter.GetDynamicObjectItemValue<string>("ComputeId", string.Empty);
                this.DisBusUnitQty = filter.FilterParameter.CustomFilter.GetDynamicValue<bool>("DisBusUnitQty");
            }
        }

        /// <summary>
        /// Resets the drilled-row filters and the unit option after each build. ComputeId and
        /// IsQueryAll keep their values, and GetReportTitles reads them.
        /// </summary>
        private void ClearParentFilter()
        {
            this.CurrentMtrlMasterId = 0;
            this.MtoNo = string.Empty;
            this.BomMasterId = 0;
            this.AuxPropGroupId = 0;
            this.DisBusUnitQty = false;
        }
        #endregion

        #region 填充临时表
        /// <summary>
        /// Inserts the detail rows into the temp table with one INSERT ... SELECT, then runs three
        /// in-place updates. The select list is matched to GetTempTableFieldsSql by position, not
        /// by name. For example, the unaliased reserve link CASE expression lands in FRESERVELINKID
        /// only because it is the last detail column, so all three lists must keep the same order.
        /// </summary>
        private void BuildTempTableData(IRptParams filter)
        {
            StringBuilder sqlBox = new StringBuilder();
            List<SqlParam> sqlParas = new List<SqlParam>();
            string joinSql = string.Empty;

            sqlBox.AppendFormat("INSERT INTO {0}", this.TempTableName).AppendLine();
            sqlBox.AppendLine("(");
            sqlBox.AppendLine(this.GetTempTableFieldsSql());
            sqlBox.AppendLine(")");
            sqlBox.AppendLine("SELECT");
            // FAUXPROPNAME and FCURRENTSTATUS start as empty strings and are filled by
            // UpdateAuxName and UpdateCurrentStatus. FSRCBILLNO, FSRCSEQ, FSRCMATERIALID,
            // FSTOCKLOC and FORDERBY are placeholders filled by later steps.
            sqlBox.AppendLine("ISNULL(B.FNUMBER,'') AS FBOMNUMBER,");
            sqlBox.AppendLine("'' AS FAUXPROPNAME,");
            sqlBox.AppendLine("ISNULL(OL.FNAME,'') AS FDSORGNAME,");
            sqlBox.AppendLine("ISNULL(TL.FNAME,'') AS FDSFORMNAME,");
            sqlBox.AppendLine("ISNULL(UL.FNAME,'') AS FBASEUNITNAME,");
            sqlBox.AppendLine("'' AS FCURRENTSTATUS,");
            // The customer name comes from the sales order when FDEMANDTYPE is '1' and from the
            // forecast entry when it is '2'; any other type, including no demand row, gives a
            // single space.
            sqlBox.AppendLine(" CASE WHEN DDF.FDEMANDTYPE='1' THEN ISNULL(CL.FNAME,'') WHEN DDF.FDEMANDTYPE='2' THEN ISNULL(CLL.FNAME,'') ELSE N' ' END AS FCUSTNAME,");
            sqlBox.AppendLine(" DD.FEXCEPTIONINFO AS FEXCEPTIONINFO,");
            sqlBox.AppendLine("U.FPRECISION AS FPRECISION,");
            sqlBox.AppendFormat("{0}", this.GetDetailDataFieldsSql("DD.")).AppendLine();
            sqlBox.AppendLine(",ISNULL(ML.FNAME,'') AS FMATERIALNAME,");
            sqlBox.AppendLine("ISNULL(M.FNUMBER,'') AS FMATERIALNUMBER,");
            sqlBox.AppendLine("ISNULL(ML.FSPECIFICATION,'') AS FMATERIALMODEL,");
            sqlBox.AppendLine("NULL AS FSRCBILLNO,");
            sqlBox.AppendLine("0 AS FSRCSEQ,");
            sqlBox.AppendLine("ISNULL(TINV.FSTOCKID, 0) AS FSTOCKID,");
            sqlBox.AppendLine("ISNULL(TSTKL.FNAME, N' ') AS FSTOCKNAME,");
            sqlBox.AppendLine("ISNULL(TINV.FSTOCKLOCID, 0) AS FSTOCKLOCID,");
            sqlBox.AppendLine("NULL AS FSTOCKLOC,");
            sqlBox.AppendLine("0 AS FSRCMATERIALID, 0 AS FORDERBY ");
            sqlBox.AppendLine("FROM T_PLN_MTRLDSDETAILDATA DD");
            sqlBox.AppendLine("LEFT JOIN T_ENG_BOM B");
            sqlBox.AppendLine("ON B.FID = DD.FBOMID");
            sqlBox.AppendLine("LEFT JOIN T_ORG_ORGANIZATIONS_L OL");
            sqlBox.AppendFormat("ON OL.FORGID = DD.FORGID AND OL.FLOCALEID = {0}", this.Context.UserLocale.LCID).AppendLine();
            sqlBox.AppendLine("LEFT JOIN T_META_OBJECTTYPE_L TL");
            sqlBox.AppendFormat("ON TL.FID = DD.FBILLFORMID AND TL.FLOCALEID = {0}", this.Context.UserLocale.LCID).AppendLine();
            sqlBox.AppendLine("LEFT JOIN T_BD_UNIT_L UL");
            sqlBox.AppendFormat("ON UL.FUNITID = DD.FBASEUNITID AND UL.FLOCALEID = {0}", this.Context.UserLocale.LCID).AppendLine();
            // Plain JOINs on T_BD_UNIT and T_BD_MATERIAL drop detail rows whose unit or material
            // row is absent. The other lookups are LEFT JOINs whose missing names become empty
            // strings through ISNULL.
            sqlBox.AppendLine("JOIN T_BD_UNIT U");
            sqlBox.AppendLine("ON U.FUNITID = DD.FBASEUNITID");
            sqlBox.AppendLine("LEFT JOIN T_MRP_DEMANDDATA_F DDF ON DDF.FENTRYID = DD.FMRPDEMANDENTRYID ");
            sqlBox.AppendLine("LEFT JOIN T_PLN_FORECASTENTRY FOE ON FOE.FID = DD.FSALEORDERID AND FOE.FENTRYID=DDF.FSALEORDERENTRYID ");
            sqlBox.AppendLine("LEFT JOIN T_SAL_ORDER S ON S.FID = DD.FSALEORDERID");
            sqlBox.AppendFormat("LEFT JOIN T_BD_CUSTOMER_L CL ON CL.FCUSTID = S.FCUSTID AND CL.FLOCALEID = {0}", this.Context.UserLocale.LCID).AppendLine();
            sqlBox.AppendFormat("LEFT JOIN T_BD_CUSTOMER_L CLL ON CLL.FCUSTID = FOE.FCUSTID AND CLL.FLOCALEID = {0}", this.Context.UserLocale.LCID).AppendLine();
            sqlBox.AppendLine(" JOIN T_BD_MATERIAL M ON M.FMATERIALID=DD.FMATERIALID ");
            sqlBox.AppendLine(" LEFT JOIN T_BD_MATERIALPLAN MP ON MP.FMATERIALID=M.FMATERIALID ");
            sqlBox.AppendLine("LEFT JOIN T_BD_MATERIAL_L ML");
            sqlBox.AppendFormat("ON ML.FMATERIALID=DD.FMATERIALID AND ML.FLOCALEID={0}", this.Context.UserLocale.LCID).AppendLine();
            // Stock id and stock name are filled only for rows whose form is STK_Inventory,
            // matched by FBILLID. Other rows get stock id 0, location id 0 and a single-space
            // stock name.
            sqlBox.AppendFormat(" LEFT JOIN T_STK_INVENTORY TINV ON TINV.FID=DD.FBILLID AND FBILLFORMID='{0}' ", "STK_Inventory").AppendLine();
            sqlBox.AppendFormat(" LEFT JOIN T_BD_STOCK_L TSTKL ON TSTKL.FSTOCKID=TINV.FSTOCKID AND TSTKL.FLOCALEID={0} ", this.Context.UserLocale.LCID).AppendLine();

            // Built before WHERE is appended, because joinSql may hold INNER JOINs to table-valued
            // parameters that must come before the WHERE clause. The returned conditions are
            // appended after the fixed ones.
            string customFilterString = this.BuildCustomFilterString(filter, ref sqlParas, ref joinSql);
            if (!(string.IsNullOrWhiteSpace(joinSql)))
            {
                sqlBox.AppendLine(joinSql);
            }
            sqlBox.AppendLine("WHERE 1=1 ");
            if (!(string.IsNullOrWhiteSpace(this.ComputeId)))
            {
                sqlBox.AppendLine("AND DD.FCOMPUTEID = @ComputeId");
                sqlParas.Add(new SqlParam("@ComputeId", KDDbType.AnsiString, this.ComputeId));
            }
            // The numeric drill filters are formatted into the SQL text directly, while the MTO
            // number goes through a parameter.
            if (this.CurrentMtrlMasterId > 0)
            {
                sqlBox.AppendFormat("AND DD.FMATERIALMASTERID = {0}", this.CurrentMtrlMasterId).AppendLine();
            }
            if (!(string.IsNullOrWhiteSpace(this.MtoNo)))
            {
                sqlBox.AppendLine("AND DD.FMTONO = @MtoNo");
                sqlParas.Add(new SqlParam("@MtoNo", KDDbType.String, this.MtoNo));
            }
            if (this.BomMasterId > 0)
            {
                sqlBox.AppendFormat("AND DD.FBOMMASTERID = {0}", this.BomMasterId).AppendLine();
            }
            if (this.AuxPropGroupId > 0)
            {
                sqlBox.AppendFormat("AND DD.FAUXPROPGROUPID = {0}", this.AuxPropGroupId).AppendLine();
            }
            sqlBox.AppendLine("AND DD.FDATATYPE IN ('D4', 'I3', 'S3', 'P3', 'R3','E1','E2','E3','E4','E5','E6')");
            // Only rows with a positive base quantity are kept, so zero or negative detail rows
            // never reach the report.
            sqlBox.AppendLine("AND DD.FBASEQTY > 0");
            sqlBox.AppendLine(customFilterString);

            // The parameterless overload is used when neither ComputeId nor any custom filter
            // added a parameter.
            if (sqlParas.IsEmpty())
            {
                DBUtils.Execute(this.Context, sqlBox.ToString());
            }
            else
            {
                DBUtils.Execute(this.Context, sqlBox.ToString(), sqlParas.ToArray());
            }
            // Each update reads the filled temp table. UpdateOrderBy must follow the insert
            // because it reads FRESERVELINKID and FDSDATE from it.
            this.UpdateAuxName();
            this.UpdateOrderBy();
            this.UpdateCurrentStatus();
        }

        /// <summary>
        /// Returns extra AND conditions for the WHERE clause. Through joinSql it also returns INNER
        /// JOINs to table-valued parameters, and it adds any parameters it needs to sqlParas.
        /// Nothing is produced when CurrentMtrlMasterId is set, so a drilled row ignores the
        /// organization, material, category, strategy, MTO, base-data and date filters.
        /// </summary>
        private string BuildCustomFilterString(IRptParams filter, ref List<SqlParam> sqlParas, ref string joinSql)
        {
            StringBuilder sqlBox = new StringBuilder();
            StringBuilder joinSqlBox = new StringBuilder();
            var filterParams = filter.FilterParameter.CustomFilter;
            if (this.CurrentMtrlMasterId == 0)
            {
                // 组织
                var mulOrgIds = filterParams.GetDynamicValue<DynamicObjectCollection>("MulOrgId");
                if (!mulOrgIds.IsEmpty())
                {
                    // One organization becomes an equality test; several become a literal IN list
                    // of ids.
                    var org = mulOrgIds.Select(s => s.GetDynamicValue<long>("MulOrgId_Id")).ToList();
                    // 只有一个时进行等于匹配
                    if (org.Count == 1)
                    {
                        sqlBox.AppendFormat(" AND DD.FORGID={0} ", org.First()).AppendLine();
                    }
                    else
                    {
                        sqlBox.AppendFormat(" AND DD.FORGID IN({0}) ", string.Join(",", org)).AppendLine();
                    }
                }
                #region 物料过滤条件 begin
                /* PS:
                 * 按物料过滤的情况很复杂，因为物料是由物料分组、物料分类、物料多个字段组成，且加上分组、分类是树形,过滤会带出多层级的情况
                 * 使用临时表来处理比较复杂、且没必要，所以采取拼接SQL IN的方式来处理
                 */
                var param = ((Dictionary<string, object>)filter.CustomParams)["OpenParameter"] as Dictionary<string, object>;
                // An LstMaterialId open parameter replaces the material range, group and
                // material-list filters entirely.
                if (!param.IsEmpty() && param.Keys.Contains("LstMaterialId"))
                {
                    List<string> mtrls = param.GetValue<List<string>>("LstMaterialId");
                    if (!mtrls.IsEmpty())
                    {
                        // Ids are parsed as longs and expanded through FMASTERID. Any
                        // organization-specific copy of a listed material therefore matches, not
                        // only the listed id itself.
                        long[] mtrlIdValues = mtrls.Select(s => Convert.ToInt64(s)).Distinct().ToArray();
                        sqlBox.AppendFormat(" AND DD.FMATERIALID IN (SELECT TMM2.FMATERIALID FROM T_BD_MATERIAL TMM2 INNER JOIN T_BD_MATERIAL TMM1 ON TMM1.FMASTERID=TMM2.FMASTERID AND TMM1.FMATERIALID IN({0})) ", string.Join(",", mtrlIdValues)).AppendLine();
                    }
                }
                else
                {
                    var beginMtrl = filterParams.GetDynamicObjectItemValue<DynamicObject>("MaterialBegin", null);
                    var endMtrl = filterParams.GetDynamicObjectItemValue<DynamicObject>("MaterialEnd", null);
                    if (beginMtrl != null || endMtrl != null)
                    {
                        // An empty number skips that bound, so giving only one end yields an open
                        // range. The comparison is string order on FMATERIALNUMBER; for example,
                        // "1.10" sorts before "1.9".
                        string startCode = this.GetDataByKey(beginMtrl, "Number");
                        string endCode = this.GetDataByKey(endMtrl, "Number");

                        if (startCode.Length > 0)
                        {
                            sqlBox.AppendLine("AND DD.FMATERIALNUMBER >= @MaterialNumberBegin");
                            sqlParas.Add(new SqlParam("@MaterialNumberBegin", KDDbType.String, startCode));
                        }
                        if (endCode.Length > 0)
                        {
                            sqlBox.AppendLine("AND DD.FMATERIALNUMBER <= @MaterialNumberEnd");
                            sqlParas.Add(new SqlParam("@MaterialNumberEnd", KDDbType.String, endCode));
                        }
                    }

                    // 物料分组
                    var lstMaterialGroupId = this.GetMtrlGroupIds(filterParams, "MaterialGroups");
                    if (!lstMaterialGroupId.IsEmpty())
                    {
                        // Group ids are deduplicated first. One id becomes an equality test and 2
                        // to 10 become a literal IN list. More than 10, for example 12 groups,
                        // become an INNER JOIN on a table-valued parameter aliased TTMG, appended
                        // to joinSql.
                        long[] values = lstMaterialGroupId.Distinct().ToArray();
                        if (values.Length == 1)
                        {
                            sqlBox.AppendFormat(" AND M.FMATERIALGROUP={0} ", values.First()).AppendLine();
                        }
                        else if (values.Length <= 10)
                        {
                            sqlBox.AppendFormat(" AND M.FMATERIALGROUP IN ({0}) ", string.Join(",", values)).AppendLine();
                        }
                        else
                        {
                            string in_Mtrl_PG = values.Length.GetSqlWithCardinality("@MaterialGroup");
                            joinSqlBox.AppendFormat(" INNER JOIN {0} TTMG ON TTMG.FID=M.FMATERIALGROUP ", in_Mtrl_PG).AppendLine();
                            sqlParas.Add(new SqlParam("@MaterialGroup", KDDbType.Udt_inttable, values));
                        }
                    }

                    // 物料
                    DynamicObjectCollection mtrlIds = filterParams.GetDynamicValue<DynamicObjectCollection>("MaterialIds");
                    List<long> mIds = new List<long>();

                    if (!mtrlIds.IsEmpty())
                    {
                        // Each selected material is reduced to the "MsterId" of its referenced
                        // object, so the filter matches by master and covers every organization's
                        // copy. The same 1, up-to-10 and above-10 thresholds apply, with the join
                        // aliased TTMM.
                        mIds = mtrlIds.Select(s => s.GetDynamicValue<DynamicObject>("MaterialIds").GetDynamicValue<long>("MsterId")).Distinct().ToList();
                    }
                    if (!mIds.IsEmpty())
                    {
                        var array = mIds.Distinct().ToArray();
                        if (array.Length == 1)
                        {
                            sqlBox.AppendFormat(" AND M.FMASTERID={0} ", array.First()).AppendLine();
                        }
                        else if (array.Length <= 10)
                        {
                            sqlBox.AppendFormat(" AND M.FMASTERID IN ({0}) ", string.Join(",", array)).AppendLine();
                        }
                        else
                        {
                            string in_Mid = array.Length.GetSqlWithCardinality("@MaterialMasterId");
                            joinSqlBox.AppendFormat(" INNER JOIN {0} TTMM ON TTMM.FID=M.FMASTERID ", in_Mid).AppendLine();
                            sqlParas.Add(new SqlParam("@MaterialMasterId", KDDbType.Udt_inttable, array));
                        }
                    }
                }
                #endregion 物料过滤条件 end

                #region 特定条件过滤 begin
                // 物料分类只匹配当前分类
                string mtrlCategorys = this.GetDataByKey(filterParams, "MtrlCategory");
                if (!mtrlCategorys.IsNullOrEmptyOrWhiteSpace())
                {
                    var array = mtrlCategorys.Split(',');
                    // Category codes are split on commas, single quotes are doubled, and the codes
                    // are matched as literals. For example, "1,2" becomes IN('1','2').
                    sqlBox.AppendFormat("AND DD.FMATERIALERPCLSID IN('{0}')", string.Join("','", array.Select(s => s.Replace("'", "''")))).AppendLine();
                }

                // 计划策略_增加MRP了确定是否参与MRP计算,因为物料供需明细表不区分MRP
                var planStrategys = filterParams.GetDynamicValue<string>("PlanStrategy");
                if (!planStrategys.IsNullOrEmptyOrWhiteSpace())
                {
                    // Plan strategy codes are handled the same way. Because MP is a LEFT JOIN,
                    // materials without a T_BD_MATERIALPLAN row are excluded whenever this filter
                    // is set, since NULL fails the comparison.
                    var items = planStrategys.Split(',');
                    if (items.Length == 1)
                    {
                        sqlBox.AppendFormat(" AND MP.FPLANNINGSTRATEGY='{0}' ", items.First().Replace("'", "''")).AppendLine();
                    }
                    else if (items.Length > 1)
                    {
                        sqlBox.AppendFormat(" AND MP.FPLANNINGSTRATEGY IN('{0}') ", string.Join("','", items.Select(s => s.Replace("'", "''")))).AppendLine();
                    }
                }

                // 跟单号
                string startMtoNo = filterParams.GetDynamicValue<string>("MtoNoBegin");
                string endMtoNo = filterParams.GetDynamicValue<string>("MtoNoEnd");
                // MTO bounds are compared as strings and each applies on its own, so either bound
                // alone gives an open range.
                if (!startMtoNo.IsNullOrEmptyOrWhiteSpace())
                {
                    sqlBox.Append(" AND DD.FMTONO >= @MtoNoBegin ");
                    sqlParas.Add(new SqlParam("@MtoNoBegin", KDDbType.String, startMtoNo));
                }
                if (!endMtoNo.IsNullOrEmptyOrWhiteSpace())
                {
                    sqlBox.Append(" AND DD.FMTONO <= @MtoNoEnd ");
                    sqlParas.Add(new SqlParam("@MtoNoEnd", KDDbType.String, endMtoNo));
                }

                // 过滤基础资料临时表
                if (!filter.BaseDataTempTable.IsEmpty())
                {
                    var dictionary = new Dictionary<string, string>()
                    {
                        { "ORG_Organizations", "OL"},
                        { "BD_UNIT", "UL"},
                        { "ENG_BOM", "B" },
                        { "BOS_ObjectType", "TL" },
                        { "BD_MATERIAL", "M"},
                        { "BD_STOCK", "TSTKL"}
                    };
                    string aliasName = string.Empty;
                    foreach (var item in filter.BaseDataTempTable)
                    {
                        if (dictionary.TryGetValue(item.BaseDataFormId, out aliasName))
                        {
                            string sqlWhere = string.Format("AND {0}.{1} IN (SELECT {2} FROM {3})", aliasName, item.PKFieldName.ToString(), item.PKFieldName.ToString(), item.TempTable);
                            sqlBox.AppendLine(sqlWhere);
                        }
                    }
                }
                #endregion 特定条件过滤 end

                #region 日期过滤begin
                // 根据当前日期过滤
                var param1 = ((Dictionary<string, object>)filter.CustomParams)["OpenParameter"] as Dictionary<string, object>;
                // DATEDIFF counts whole days, so the begin bound keeps rows whose FDATE falls on
                // or after the begin date's calendar day regardless of time. A row at 08:00 on the
                // same day as a 10:30 begin still qualifies. The end bound keeps rows on or before
                // the end day.
                if (!param1.IsEmpty() && param1.Keys.Contains("OpenBeginDate"))
                {
                    DateTime openBeginDate = param1.GetValue<DateTime>("OpenBeginDate");
                    if (!openBeginDate.IsNullOrEmpty())
                    {
                        string strBeginDate = "{ts'" + openBeginDate.ToString("yyyy-MM-dd HH:mm:ss") + "'}";
                        sqlBox.AppendFormat(" AND (DATEDIFF(D, {0}, DD.FDATE)>=0) ", strBeginDate);
                    }
                }

                if (!param1.IsEmpty() && param1.Keys.Contains("OpenEndDate"))
                {
                    DateTime openEndDate = param1.GetValue<DateTime>("OpenEndDate");
                    if (!openEndDate.IsNullOrEmpty())
                    {
                        string strEnDate = "{ts'" + openEndDate.ToString("yyyy-MM-dd HH:mm:ss") + "'}";
                        sqlBox.AppendFormat(" AND (DATEDIFF(D, {0}, DD.FDATE)<=0) ", strEnDate);
                    }
                }
                #endregion 日期过滤end
            }

            // joinSql is always overwritten, so it becomes empty when no list needed a
            // table-valued join.
            joinSql = joinSqlBox.ToString();
            return sqlBox.ToString();
        }
        #endregion

        #region 构建临时表
        /// <summary>
        /// Column definitions of the session temp table. FRESERVELINKID is INT, which is wide
        /// enough for the int.MaxValue marker used for unlinked rows. A new column must also be
        /// added at the same position in GetTempTableFieldsSql and in the insert's select list in
        /// BuildTempTableData.
        /// </summary>
        private string GetCreateTableFieldsSql()
        {
            StringBuilder sqlBox = new StringBuilder();
            sqlBox.AppendLine("(");
            sqlBox.AppendLine("FMATERIALID INT,");
            sqlBox.AppendLine("FBOMID INT,");
            sqlBox.AppendLine("FBOMNUMBER NVARCHAR(80),");
            sqlBox.AppendLine("FMTONO NVARCHAR(255),");
            sqlBox.AppendLine("FAUXPROPID INT,");
            sqlBox.AppendLine("FAUXPROPNAME NVARCHAR(2000),");
            sqlBox.AppendLine("FDEMANDPRIORITY INT,");
            sqlBox.AppendLine("FDSTYPE VARCHAR(20),");
            sqlBox.AppendLine("FDSORGID INT,");
            sqlBox.AppendLine("FDSORGNAME NVARCHAR(255),");
            sqlBox.AppendLine("FDSDATE DATETIME,");
            sqlBox.AppendLine("FDSFORMID VARCHAR(36),");
            sqlBox.AppendLine("FDSFORMNAME NVARCHAR(255),");
            sqlBox.AppendLine("FDSBILLNO NVARCHAR(80),");
            sqlBox.AppendLine("FDSBILLID VARCHAR(36),");
            sqlBox.AppendLine("FDSBILLENTRYID VARCHAR(36),");
            sqlBox.AppendLine("FDSBILLENTRYSEQ INT,");
            sqlBox.AppendLine("FDSBILLENTITYKEY VARCHAR(36),");
            sqlBox.AppendLine("FDSQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sqlBox.AppendLine("FBASEUNITID INT,");
            sqlBox.AppendLine("FBASEUNITNAME NVARCHAR(255),");
            sqlBox.AppendLine("FPRECISION INT,");
            sqlBox.AppendLine("FCURRENTSTATUS VARCHAR(20),");
            sqlBox.AppendLine("FSALEORDERID INT,");
            sqlBox.AppendLine("FCUSTNAME NVARCHAR(255),");
            sqlBox.AppendLine("FEXCEPTIONINFO NVARCHAR(255),");
            sqlBox.AppendLine("FRESERVELINKID INT,");
            sqlBox.AppendLine("FMATERIALNAME NVARCHAR(255),");
            sqlBox.AppendLine("FMATERIALNUMBER NVARCHAR(255),");
            sqlBox.AppendLine("FMATERIALMODEL NVARCHAR(510),");
            sqlBox.AppendLine("FSRCBILLNO NVARCHAR(100),");
            sqlBox.AppendLine("FSRCSEQ INT,");
            sqlBox.AppendLine("FSTOCKID INT,");
            sqlBox.AppendLine("FSTOCKNAME NVARCHAR(80),");
            sqlBox.AppendLine("FSTOCKLOCID INT,");
            sqlBox.AppendLine("FSTOCKLOC NVARCHAR(1000),");
            sqlBox.AppendLine("FSRCMATERIALID INT,");
            sqlBox.AppendLine("FORDERBY INT");
            sqlBox.AppendLine(")");
            return sqlBox.ToString();
        }
        /// <summary>
        /// Serves both as the INSERT target list in BuildTempTableData and as the select list of
        /// the SELECT INTO copy. Its order is what the positional insert relies on.
        /// </summary>
        private string GetTempTableFieldsSql()
        {
            StringBuilder str = new StringBuilder();
            str.AppendLine("FBOMNUMBER,");
            str.AppendLine("FAUXPROPNAME,");
            str.AppendLine("FDSORGNAME,");
            str.AppendLine("FDSFORMNAME,");
            str.AppendLine("FBASEUNITNAME,");
            str.AppendLine("FCURRENTSTATUS,");
            str.AppendLine("FCUSTNAME,");
            str.AppendLine("FEXCEPTIONINFO,");
            str.AppendLine("FPRECISION,");
            str.AppendLine("FMATERIALID,");
            str.AppendLine("FBOMID,");
            str.AppendLine("FMTONO,");
            str.AppendLine("FAUXPROPID,");
            str.AppendLine("FDEMANDPRIORITY,");
            str.AppendLine("FDSTYPE,");
            str.AppendLine("FDSORGID,");
            str.AppendLine("FDSDATE,");
            str.AppendLine("FDSFORMID,");
            str.AppendLine("FDSBILLNO,");
            str.AppendLine("FDSBILLID,");
            str.AppendLine("FDSBILLENTRYID,");
            str.AppendLine("FDSBILLENTRYSEQ,");
            str.AppendLine("FDSBILLENTITYKEY,");
            str.AppendLine("FDSQTY,");
            str.AppendLine("FBASEUNITID,");
            str.AppendLine("FSALEORDERID,");
            str.AppendLine("FRESERVELINKID,");
            str.AppendLine("FMATERIALNAME,");
            str.AppendLine("FMATERIALNUMBER,");
            str.AppendLine("FMATERIALMODEL,");
            str.AppendLine("FSRCBILLNO,");
            str.AppendLine("FSRCSEQ,");
            str.AppendLine("FSTOCKID,");
            str.AppendLine("FSTOCKNAME,");
            str.AppendLine("FSTOCKLOCID,");
            str.AppendLine("FSTOCKLOC,");
            str.AppendLine("FSRCMATERIALID,");
            str.AppendLine("FORDERBY");
            return str.ToString();
        }
        /// <summary>
        /// Lists the detail data columns in the order the insert expects, with FBASEQTY landing in
        /// FDSQTY. The default empty alias yields unqualified names.
        /// </summary>
        private string GetDetailDataFieldsSql(string tableAlias = "")
        {
            StringBuilder str = new StringBuilder();
            str.AppendFormat("{0}FMATERIALID,", tableAlias).AppendLine();
            str.AppendFormat("{0}FBOMID,", tableAlias).AppendLine();
            str.AppendFormat("{0}FMTONO,", tableAlias).AppendLine();
            str.AppendFormat("{0}FAUXPROPID,", tableAlias).AppendLine();
            str.AppendFormat("{0}FDEMANDPRIORITY,", tableAlias).AppendLine();
            str.AppendFormat("{0}FDSTYPE,", tableAlias).AppendLine();
            str.AppendFormat("{0}FORGID,", tableAlias).AppendLine();
            str.AppendFormat("{0}FDATE,", tableAlias).AppendLine();
            str.AppendFormat("{0}FBILLFORMID,", tableAlias).AppendLine();
            str.AppendFormat("{0}FBILLNUMBER,", tableAlias).AppendLine();
            str.AppendFormat("{0}FBILLID,", tableAlias).AppendLine();
            str.AppendFormat("{0}FBILLENTRYID,", tableAlias).AppendLine();
            str.AppendFormat("{0}FBILLENTRYSEQ,", tableAlias).AppendLine();
            str.AppendFormat("{0}FBILLENTITYKEY,", tableAlias).AppendLine();
            str.AppendFormat("{0}FBASEQTY,", tableAlias).AppendLine();
            str.AppendFormat("{0}FBASEUNITID,", tableAlias).AppendLine();
            str.AppendFormat("{0}FSALEORDERID,", tableAlias).AppendLine();
            // A zero reserve link becomes int.MaxValue (2147483647), so unlinked rows later keep
            // that value as FORDERBY and sort after every linked demand. The expression carries no
            // trailing comma, because the caller starts the next line with one.
            str.AppendFormat("case when {0}FRESERVELINKID=0 then {1} else {0}FRESERVELINKID end ", tableAlias, int.MaxValue);
            return str.ToString();
        }

        /// <summary>
        /// Writes FAUXPROPNAME for rows with a positive aux property id whose material has at least
        /// one auxiliary property flagged as affecting planning. Each name is built by
        /// AuxService.GetAuxName from the row's aux id and only those flagged property ids. Rows of
        /// other materials keep the empty string.
        /// </summary>
        private void UpdateAuxName()
        {
            StringBuilder sqlBox = new StringBuilder();
            sqlBox.AppendLine("SELECT DISTINCT");
            sqlBox.AppendLine("T.FMATERIALID, A.FAUXPROPERTYID");
            sqlBox.AppendFormat("FROM {0} T", this.TempTableName).AppendLine();
            sqlBox.AppendLine("JOIN T_BD_MATERIALAUXPTY A");
            sqlBox.AppendLine("ON A.FMATERIALID = T.FMATERIALID");
            sqlBox.AppendLine("WHERE A.FISAFFECTPLAN = '1'");

            var lstMtrlAuxs = new List<Tuple<long, long>>();
            using (IDataReader reader = DBUtils.ExecuteReader(this.Context, sqlBox.ToString()))
            {
                while (reader.Read())
                {
                    lstMtrlAuxs.Add(new Tuple<long, long>(
                        Convert.ToInt64(reader[0]),
                        Convert.ToInt64(reader[1])));
                }
            }
            if (lstMtrlAuxs.Count <= 0)
            {
                return;
            }
            // Maps each material to its plan-affecting property ids. For example, material 5 with
            // properties 11 and 12 gives 5 -> [11, 12].
            var mtrlAuxDict = lstMtrlAuxs.GroupBy(g => g.Item1).ToDictionary(k => k.Key, v => v.Select(s => s.Item2).ToList());
            List<long> auxPropIds;
            string key, auxPropName;
            DataRow row;
            sqlBox = new StringBuilder();
            sqlBox.AppendFormat("SELECT DISTINCT FMATERIALID, FAUXPROPID FROM {0} WHERE FAUXPROPID > 0", this.TempTableName);
            var fromTempTab = new List<Tuple<long, long>>();
            using (IDataReader reader = DBUtils.ExecuteReader(this.Context, sqlBox.ToString()))
            {
                while (reader.Read())
                {
                    fromTempTab.Add(new Tuple<long, long>(
                        Convert.ToInt64(reader[0]),
                        Convert.ToInt64(reader[1])
                    ));
                }
            }
            if (fromTempTab.Count <= 0)
            {
                return;
            }
            var table = new DataTable();
            table.Columns.Add("FAuxPropName");
            table.Columns.Add("FMaterialId");
            table.Columns.Add("FAuxPropId");
            // 先写入数据，再执行更新
            BatchSqlParam param = new BatchSqlParam(this.TempTableName, table);
            param.TableAliases = "T";
            param.AddSetExpression("FAuxPropName", KDDbType.AnsiString, "FAUXPROPNAME");
            param.AddWhereExpression("FMaterialId", KDDbType.Int64, "FMATERIALID", "T");
            param.AddWhereExpression("FAuxPropId", KDDbType.Int64, "FAUXPROPID", "T");
            // Names are cached per "material_auxid" key, so GetAuxName is called at most once for
            // each pair.
            var auxInfoDict = new Dictionary<string, string>();
            foreach (var item in fromTempTab)
            {
                if (mtrlAuxDict.TryGetValue(item.Item1, out auxPropIds) && !auxPropIds.IsEmpty())
                {
                    key = $"{item.Item1}_{item.Item2}";
                    auxPropName = string.Empty;
                    if (!auxInfoDict.TryGetValue(key, out auxPropName))
                    {
                        auxPropName = AppServiceContext.AuxService.GetAuxName(this.Context, item.Item2, auxPropIds);
                        auxInfoDict.Add(key, auxPropName);
                    }
                    row = table.NewRow();
                    row[0] = auxPropName;
                    row[1] = item.Item1;
                    row[2] = item.Item2;
                    table.Rows.Add(row);
                }
            }
            // The update matches on both FMATERIALID and FAUXPROPID, so every temp row sharing a
            // pair receives the same name.
            DBUtils.BatchUpdate(this.Context, param);
        }

        /// <summary>
        /// Looks up each row's FSTOCKLOCID in dctLocVal, a map from location id to display text,
        /// and writes the text to FSTOCKLOC by FIDENTITYID. Ids missing from the map leave
        /// FSTOCKLOC NULL. In BuilderReportSqlAndTempTable it runs after GetStockLoc.
        /// </summary>
        private void UpdateStockLocName(string tableName)
        {
            string sql = $" SELECT DISTINCT T.FIDENTITYID, T.FSTOCKLOCID FROM {tableName} T WHERE T.FSTOCKLOCID>0 ";
            Dictionary<long, string> dictLocVals = new Dictionary<long, string>();
            long stockLoc_Id;
            string sLoc;
            long iden;
            using (IDataReader dataReader = DBUtils.ExecuteReader(this.Context, sql))
            {
                while (dataReader.Read())
                {
                    stockLoc_Id = Convert.ToInt64(dataReader["FSTOCKLOCID"]);
                    sLoc = string.Empty;
                    if (dctLocVal.TryGetValue(stockLoc_Id, out sLoc))
                    {
                        iden = Convert.ToInt64(dataReader["FIDENTITYID"]);
                        // The indexer is used rather than Add, so a repeated identity id cannot
                        // throw.
                        dictLocVals[iden] = sLoc;
                    }
                }
            }
            if (dictLocVals.IsEmpty())
            {
                return;
            }
            DataTable dt = new DataTable();
            dt.Columns.Add("FIDENTITYID");
            dt.Columns.Add("FSTOCKLOC");
            BatchSqlParam paraSql = new BatchSqlParam(tableName, dt);
            paraSql.TableAliases = "T";
            paraSql.AddSetExpression("FSTOCKLOC", KDDbType.String, "FSTOCKLOC");
            paraSql.AddWhereExpression("FIDENTITYID", KDDbType.Int64, "FIDENTITYID", "T");
            dt.BeginInit();
            DataRow item;
            foreach(var locVal in dictLocVals)
            {
                item = dt.NewRow();
                item["FIDENTITYID"] = locVal.Key;
                item["FSTOCKLOC"] = locVal.Value;
                dt.Rows.Add(item);
            }
            dt.EndInit();
            DBUtils.BatchUpdate(this.Context, paraSql);
        }
        /// <summary>
        /// Fills FCURRENTSTATUS per source form. Each distinct form's metadata is loaded, and for
        /// forms that have a bill status field, one MERGE copies that status into the temp rows
        /// whose FDSBILLID equals the header's primary key. Forms without a status field leave the
        /// empty string in place.
        /// </summary>
        private void UpdateCurrentStatus()
        {
            Dictionary<string, Tuple<string, string, string>> formStateDicts = new Dictionary<string, Tuple<string, string, string>>();
            List<string> formIdLst = new List<string>();
            string sql = string.Format("SELECT DISTINCT FDSFORMID FROM {0}", this.TempTableName);
            using (IDataReader dataReader = DBUtils.ExecuteReader(this.Context, sql))
            {
                while (dataReader.Read())
                {
                    formIdLst.Add(Convert.ToString(dataReader[0]));
                }
            }
            // 获取关联单据类型状态字段信息
            BusinessInfo busInfo;
            BillStatusField bsf;
            string entityKey;
            foreach (string formId in formIdLst)
            {
                // PS:使用 AppServiceContext.MetadataService 特别注意：传入的formID一定是真实存在的formId，否则将是动态创建新的并加入缓存
                busInfo = (AppServiceContext.MetadataService.Load(Context, formId, true) as FormMetadata).BusinessInfo;
                bsf = busInfo.GetBillStatusField();
                if (bsf != null)
                {
                    // The join key is the header entity's primary key field, so the status always
                    // comes from the document header.
                    entityKey = busInfo.GetEntity("FBillHead").EntryPkFieldName;
                    formStateDicts.Add(formId, new Tuple<string, string, string>(bsf.TableName, bsf.FieldName, entityKey));
                }
            }

            // Template placeholders are {0} form id, {1} status table, {2} status field and {3}
            // header key column; they are filled once per form in the loop below.
            StringBuilder sqlBox = new StringBuilder();
            sqlBox.AppendFormat("MERGE INTO {0} T", this.TempTableName).AppendLine();
            sqlBox.AppendLine("USING (");
            sqlBox.AppendLine("SELECT");
            sqlBox.AppendLine("{3}, {2}");
            sqlBox.AppendLine("FROM");
            sqlBox.AppendLine("{1}");
            sqlBox.AppendLine(") V");
            sqlBox.AppendLine("ON (T.FDSFORMID = '{0}' AND V.{3} = T.FDSBILLID)");
            sqlBox.AppendLine("WHEN MATCHED");
            sqlBox.AppendLine("THEN");
            sqlBox.AppendLine("UPDATE SET");
            sqlBox.AppendLine("T.FCURRENTSTATUS = V.{2}");
            sql = sqlBox.ToString();
            foreach (string s in formStateDicts.Keys)
            {
                var tuple = formStateDicts[s];
                var execSql = string.Format(sql, s, tuple.Item1, tuple.Item2, tuple.Item3);
                DBUtils.Execute(this.Context, execSql);
            }
        }

        /// <summary>
        /// Gives rows of the same demand the same FORDERBY, so the report's secondary sort keeps
        /// them together. Linked ids are numbered from 100001 in order of their earliest FDSDATE,
        /// while unlinked rows keep int.MaxValue and sort last. The index and statistics are built
        /// first because the batch update matches on FRESERVELINKID.
        /// </summary>
        private void UpdateOrderBy()
        {
            // 根据reservelinkId建立一个排序字段，相同需求的行的序号相同,避免接单行记录乱序
            // 先建立Index减轻整张表不具有索引时的情况下update速度
            AppServiceContext.DbUtils.BuildTemplateTableIndexSql(this.Context, this.TempTableName, "FRESERVELINKID", "IDX_TM_PLN_MTRLDSDRPT_RLID");
            if (this.Context.DatabaseType != Kingdee.BOS.DatabaseType.Oracle)
            {
                // 重新统计一下索引
                HashSet<string> tabNames = new HashSet<string>(){ this.TempTableName };
                // Statistics for the temp table are refreshed only on databases other than Oracle.
                var sqlOpt = AppServiceContext.DBService.GetTableOptimizationSql(this.Context, tabNames, false, true, false);
                AppServiceContext.DBService.ExecuteBatch(this.Context, sqlOpt.StatisticsSql);
            }
            // The int.MaxValue marker rows are excluded here; the fixed mapping row added below
            // carries them over.
            string sql = $@" 
SELECT T1.FRESERVELINKID FROM {this.TempTableName} T1 
WHERE T1.FRESERVELINKID>0 AND T1.FRESERVELINKID<{int.MaxValue} 
ORDER BY FDSDATE,FRESERVELINKID ASC ";
            DynamicObjectCollection dyns = DBUtils.ExecuteDynamicObject(this.Context, sql);
            if (dyns.IsEmpty())
            {
                return;
            }
            
            // Example: ordered rows with links 57 (day 1), 12 (day 2) and 57 (day 3) give 57 ->
            // 100001 and 12 -> 100002. The second 57 is skipped through existIds.
            long newReservelinkId = 100001;
            HashSet<long> existIds = new HashSet<long>();
            
            DataTable dt = new DataTable();
            dt.Columns.Add(new DataColumn("FOLDRESERVELINKID", typeof(long)));
            dt.Columns.Add(new DataColumn("FNEWRESERVELINKID", typeof(long)));
            dt.BeginInit();
            // Fixed mapping 0 -> 0, so any row whose FRESERVELINKID is 0 also gets FORDERBY set to
            // 0.
            DataRow row = dt.NewRow();
            row["FOLDRESERVELINKID"] = 0;
            row["FNEWRESERVELINKID"] = 0;
            dt.Rows.Add(row);
            long reservelinkId;
            foreach (DynamicObject dyn in dyns)
            {
                reservelinkId = dyn.GetDynamicValue<long>("FRESERVELINKID");
                if (existIds.Contains(reservelinkId))
                {
                    continue;
                }
                existIds.Add(reservelinkId);
                row = dt.NewRow();
                row["FOLDRESERVELINKID"] = reservelinkId;
                row["FNEWRESERVELINKID"] = newReservelinkId++;
                dt.Rows.Add(row);
            }

            row = dt.NewRow();
            // int.MaxValue maps to itself, so unlinked rows receive FORDERBY = int.MaxValue
            // instead of keeping the 0 placeholder from the insert.
            row["FOLDRESERVELINKID"] = int.MaxValue;
            row["FNEWRESERVELINKID"] = int.MaxValue;
            dt.Rows.Add(row);
            dt.EndInit();

            BatchSqlParam param = new BatchSqlParam(this.TempTableName, dt);
            param.TableAliases = "T0";
            // The batch update sets FORDERBY to the new number wherever FRESERVELINKID equals the
            // old id.
            param.AddSetExpression("FNEWRESERVELINKID", KDDbType.Int64, "FORDERBY");
            param.AddWhereExpression("FOLDRESERVELINKID", KDDbType.Int64, "FRESERVELINKID", "T0");
            DBUtils.BatchUpdate(this.Context, param);
        }

        /// <summary>
        /// Converts FDSQTY and rewrites the unit id and name on report rows whose material has
        /// conversion info from GetMtrlUCInfoById. Request arguments are collected per row through
        /// BuildUCParas, all rates come from one GetUnitConvertRateList call, and rows are updated
        /// by FIDENTITYID. Any empty stage returns early and leaves base-unit values untouched.
        /// </summary>
        private void UnitConvertQtys(string tableName)
        {
            var lstMtrlId = this.GetMtrlIdByTableName(tableName, "FMATERIALID");
            if (lstMtrlId.IsEmpty())
            {
                return;
            }
            var lstMtrlInfo = this.GetMtrlUCInfoById(lstMtrlId);
            if (lstMtrlInfo.IsEmpty())
            {
                return;
            }

            string sql = $" SELECT FIDENTITYID, FMATERIALID, FBASEUNITID, FBASEUNITNAME, FDSQTY FROM {tableName}";
            var objs = DBUtils.ExecuteDynamicObject(this.Context, sql);
            if (objs.IsEmpty())
            {
                return;
            }
            // 需要转换的字段
            var dsQtys = new List<string>();
            dsQtys.Add("FDSQTY");

            // 匹配数据
            var dictMtrlInfo = lstMtrlInfo.GroupBy(g => g.GetDynamicValue<long>("FMATERIALID")).ToDictionary(d => d.Key, v => v.First());
            DynamicObject row;
            // 单据行的单位转换因子
            var dictUnitKey2UCMtrlId = new Dictionary<string, long>();

            var ucParas = new List<GetUnitConvertRateArgs>();
            // Counter passed by ref to BuildUCParas. The ids that end up in dictUnitKey2UCMtrlId
            // are the keys looked up in the rate result below.
            long fakeMtrlId = 1;
            long materialId;
            foreach (DynamicObject obj in objs)
            {
                materialId = obj.GetDynamicValue<long>("FMATERIALID");
                if (dictMtrlInfo.TryGetValue(materialId, out row))
                {
                    this.BuildUCParas(row, ucParas, dictUnitKey2UCMtrlId, ref fakeMtrlId);
                }
            }
            if (ucParas.IsEmpty())
            {
                return;
            }

            var rules = AppServiceContext.BDService.GetUnitConvertRateList(this.Context, ucParas);

            DataTable dt = new DataTable();
            dt.Columns.Add("FIDENTITYID", typeof(long));
            dt.Columns.Add("FBASEUNITID", typeof(long));
            dt.Columns.Add("FBASEUNITNAME", typeof(string));
            // 将需转换的字段添加到DataTable
            dsQtys.ForEach(i => dt.Columns.Add(i, typeof(decimal)));
            UnitConvert rule;
            string ucKey;
            long ucMtrlId;
            DataRow newRow;
            string[] parts;
            decimal oriValue, newValue;
            foreach (DynamicObject rp in objs)
            {
                // 先处理单位转换
                materialId = rp.GetDynamicValue<long>("FMATERIALID");
                if (!dictMtrlInfo.TryGetValue(materialId, out row))
                {
                    continue;
                }
                // GetUcKey yields a '|'-separated key whose third and fourth parts become the new
                // unit id and name. Rows with a blank key, no mapped id or no returned rate keep
                // their original quantity and unit.
                ucKey = this.GetUcKey(row);
                if (ucKey.IsNullOrEmptyOrWhiteSpace())
                {
                    continue;
                }
                if (!dictUnitKey2UCMtrlId.TryGetValue(ucKey, out ucMtrlId)
                    || !rules.TryGetValue(ucMtrlId, out rule))
                {
                    continue;
                }
                newRow = dt.NewRow();
                // 更新单位转换数量
                parts = ucKey.Split('|');
                newRow["FBASEUNITID"] = parts[2];
                newRow["FBASEUNITNAME"] = parts[3];
                foreach (string dsQty in dsQtys)
                {
                    oriValue = rp.GetDynamicValue<decimal>(dsQty);
                    // Every column listed in dsQtys is converted with the same rule, so adding a
                    // quantity column only needs its name in dsQtys.
                    newValue = rule.ConvertQty(oriValue);
                    newRow[dsQty] = newValue;
                }
                newRow["FIDENTITYID"] = rp["FIDENTITYID"];
                dt.Rows.Add(newRow);
                // Rows are flushed every 10000 to bound memory. For example, 25000 rows update at
                // 10000 and 20000, and the final 5000 are written after the loop.
                if (dt.Rows.Count % 10000 == 0)
                {
                    this.UpdateRptUCQtysByDt(tableName, dt, dsQtys);
                    dt.Rows.Clear();
                }
            }
            if (dt.Rows.Count > 0)
            {
                this.UpdateRptUCQtysByDt(tableName, dt, dsQtys);
                dt.Rows.Clear();
            }
        }
        #endregion

        #region Common
        /// <summary>
        /// Name of the report table built last; it stays empty until the first build.
        /// GetIdentityFieldIndexSQL compares against it.
        /// </summary>
        private string SysRptTmpTbl = string.Empty;
        #endregion
    }
}
