/*
 * Builds the material supply-and-demand summary report for one MRP computation. Each query first
 * reads the computation id, bill number and show-no-demand flag from the filter and the open
 * parameters. It then works out which material master ids are in range, optionally adding the
 * materials found by expanding their BOMs forward, and inserts the matching summary rows into a
 * session temp table. Next it colours row signals by exception type and fills auxiliary property
 * names. Finally it copies the rows, with a sequence column, into the framework's report table,
 * can convert quantities to business units there, and drops the temp table.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission.Objects;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.Core.MFG.ENG.BomExpand;
using Kingdee.K3.Core.MFG.PRD.ParamOption;
using Kingdee.K3.MFG.App;
using Kingdee.K3.MFG.Contracts;
using Kingdee.K3.MFG.Contracts.ENG;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.MFG.PLN.App.ReportPlugIn.SupplyDemand
{
    /// <summary>
    /// Server-side report plug-in. The report data is produced entirely in
    /// BuilderReportSqlAndTempTable; the other public overrides read state that method leaves
    /// behind.
    /// </summary>
    [Description("物料供需汇总表_服务端插件")]
    public class MtrlSupplyDemandRpt : BaseControlRpt
    {
        /// <summary>
        /// Name of the framework report table filled by the last build. The
        /// GetIdentityFieldIndexSQL override compares against it.
        /// </summary>
        private string SysRptTmpTbl = string.Empty;

        /// <summary>
        /// 初始化
        /// </summary>
        public override void Initialize()
        {
            // The report properties and rounding rules are set after base.Initialize, so the
            // values set here are the ones left in ReportProperty.
            base.Initialize();
            base.ReportProperty.DisabledQueryContext = true;
            SetReportProperty();
            SetDecimalControl();
        }

        /// <summary>
        /// Session temp table that holds the summary rows while they are built. It is created and
        /// dropped within one BuilderReportSqlAndTempTable call.
        /// </summary>
        private string TempTableName { get; set; }

        /// <summary>
        /// Computation id whose summary, detail and supply data are read. It is set from the filter
        /// by AnalyzeFilter and can be overridden by the open parameters.
        /// </summary>
        private string ComputeId { get; set; }

        /// <summary>
        /// Bill number passed in the open parameters under the key ComputerNo. When present it
        /// replaces the filter's MrpBillNo in the report title.
        /// </summary>
        private string ComputeNo { get; set; }

        /// <summary>
        /// When false, only rows with a positive total demand are inserted into the temp table.
        /// </summary>
        private bool ShowNoDemandMtrl { get; set; }

        /// <summary>
        /// Order matters here. AnalyzeFilter must run before BuildTempTableData, because ComputeId
        /// and ShowNoDemandMtrl are read while the rows are selected. The rows must be in the temp
        /// table before they are copied into tableName, and unit conversion works on tableName only
        /// after that copy.
        /// </summary>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            base.BuilderReportSqlAndTempTable(filter, tableName);
            //解析过滤参数
            AnalyzeFilter(filter);

            // The temp table is created through DBUtils as a session table inside this scope and
            // dropped at the end of it. Every query on TempTableName therefore happens between
            // those two calls.
            using (new SessionScope())
            {
                //1、创建临时表
                TempTableName = DBUtils.CreateSessionTemplateTable(this.Context, "TM_PLN_MTRLDSSUMMARYRPT",
                    GetCreateTableFieldsSql());

                //2、构建临时表的数据
                BuildTempTableData(filter);

                // Fills the placeholder in the base class's KSQL_SEQ with FMATERIALNUMBER. The
                // expression is appended as the last select column. The temp table has no
                // FIDENTITYID column, yet UnitConvertQtys later reads FIDENTITYID from tableName,
                // so that column comes from this expression.
                KSQL_SEQ = string.Format(KSQL_SEQ, "FMATERIALNUMBER");
                StringBuilder sbFactSQL = new StringBuilder();
                sbFactSQL.AppendLine("SELECT");
                sbFactSQL.AppendLine(GetTempTableFieldsSql());
                sbFactSQL.AppendFormat(",{0}", KSQL_SEQ).AppendLine();
                // SELECT INTO creates tableName with the same column list used for the INSERT,
                // plus the sequence column. The report table therefore has exactly the temp
                // table's columns in that order.
                sbFactSQL.AppendFormat("INTO {0} FROM {1}", tableName, TempTableName).AppendLine();
                DBUtils.Execute(this.Context, sbFactSQL.ToString());

                // Recorded before the index SQL is built so the override below can recognise the
                // report table.
                SysRptTmpTbl = tableName;

                // 正式表添加主键索引
                var idxSql = base.GetIdentityFieldIndexSQL(tableName);
                // The index SQL is obtained through base.GetIdentityFieldIndexSQL directly, so it
                // bypasses this class's override, which would return an empty string for this
                // table name.
                DBUtils.Execute(Context, idxSql);

                //2.1 如果单位转换数量
                if (!ObjectUtils.IsNullOrEmpty(filter.FilterParameter.CustomFilter)
                    && filter.FilterParameter.CustomFilter.GetDynamicValue<bool>("DisBusUnitQty", false))
                {
                    // Converts quantities in tableName in place. It reads and updates rows by
                    // FIDENTITYID, so it has to follow the SELECT INTO and the index step.
                    UnitConvertQtys(tableName);
                }

                //3. 删除临时表, session绑定的临时表无需指定数据库
                DBUtils.DropSessionTemplateTable(Context, TempTableName);
            }
        }

        // 如果不用主键索引的话，会导致没有做单位转换的数据，单位查询跟数量显示不正常
        protected override string GetIdentityFieldIndexSQL(string tableName)
        {
            // For the report table recorded in SysRptTmpTbl the override returns an empty string,
            // so callers that go through the virtual method get no index SQL for it. Any other
            // table name falls through to the base behaviour.
            if (StringUtils.EqualsIgnoreCase(tableName, SysRptTmpTbl)) // 不能包含自己，不然会导致键无法生成
            {
                return string.Empty;
            }

            return base.GetIdentityFieldIndexSQL(tableName);
        }

        /// <summary>
        /// 报表标题
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            // Titles are built from the custom filter plus ComputeNo and ComputeId, which
            // AnalyzeFilter sets during the data build.
            ReportTitles result = new ReportTitles();
            DynamicObject dyFilter = filter.FilterParameter.CustomFilter;
            object objNo = dyFilter["MrpBillNo"];
            // A bill number from the open parameters takes priority over the MrpBillNo entered in
            // the filter.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(ComputeNo)) // 模拟计算时，显示对应的虚体计算编号
            {
                objNo = this.ComputeNo;
            }
            // The plan scheme and bill number titles are added together, and only when some bill
            // number exists. GetPlanSchemeName looks the scheme up through ComputeId, which is an
            // empty string if it was never set.
            if (objNo != null) 
            {
                result.AddTitle("FPlanSchemeId", GetPlanSchemeName());
                result.AddTitle("FMrpBillNo", System.Convert.ToString(objNo));
            }
            
            // The material range title is built from the begin and end materials, either of which
            // may be null when not chosen.
            DynamicObject materialBegin = dyFilter["MaterialBegin"] as DynamicObject;
            DynamicObject materialEnd = dyFilter["MaterialEnd"] as DynamicObject;
            result.AddTitle("FMaterialScope", GetTitleScope(materialBegin, materialEnd));
            string strIsExpandSubordinateMtrl = string.Empty;
            // GetDataByKey returns the flag as text, so the check compares against "True". Any
            // other value, including a missing one, gives the localized "No".
            if (string.Equals("True", GetDataByKey(dyFilter, "ExpandSubordinateMtrl")))
            {
                strIsExpandSubordinateMtrl = ResManager.LoadKDString("是", "015096000003300", SubSystemType.MFG);
            }
            else
            {
                strIsExpandSubordinateMtrl = ResManager.LoadKDString("否", "015096000003301", SubSystemType.MFG);
            }
            result.AddTitle("FExpandSubordinateMtrl", strIsExpandSubordinateMtrl);

            return result;
        }

        /// <summary>
        /// Fixed report layout settings. They are not affected by the filter.
        /// </summary>
        private void SetReportProperty()
        {
            // 分组汇总行
            base.ReportProperty.IsGroupSummary = false;
            // UI列
            base.ReportProperty.IsUIDesignerColumns = true;
            // UI列中的字段都是现存的，且此属性为true时允许为false的列显示和隐藏
            base.ReportProperty.SimpleAllCols = true;
            // Drill-down opens this detail report, also as a normal report type.
            base.ReportProperty.DetailReportId = @"PLN_MtrlSupplyDemandDetailRpt";
            base.ReportProperty.DetailReportFormIdFieldName = string.Empty;
            base.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
            base.ReportProperty.DetailReportType = ReportType.REPORTTYPE_NORMAL;
            base.ReportProperty.ReportName = new LocaleValue(ResManager.LoadKDString("物料供需汇总表", "015096000002991", SubSystemType.MFG), base.Context.UserLocale.LCID);
            // 字段参照ID与参照显示文本字段映射关系
            base.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FMATERIALMASTERID", "FMATERIALNUMBER");
            // Each mapping tells the framework to show the text column in place of the id column.
            // The text columns are filled by the insert in BuildTempTableData and, for auxiliary
            // properties, by UpdateAuxName.
            base.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FBASEUNITID", "FBASEUNITNAME");
            base.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FBOMID", "FBOMNUMBER");
            base.ReportProperty.DspInsteadColumnsInfo.DefaultDspInsteadColumns.Add("FAUXPROPGROUPID", "FAUXPROPNAME");
        }

        /// <summary>
        /// Every quantity column listed below is rounded by the row's own FPRECISION, which the
        /// insert takes from the base unit in T_BD_UNIT. FORDERCOUNT is not in the list, so it is
        /// not rounded this way.
        /// </summary>
        private void SetDecimalControl()
        {
            // The list is replaced rather than appended to, so only the fourteen fields added here
            // carry this rounding rule.
            base.ReportProperty.DecimalControlFieldList = new List<DecimalControlField>();

            // 根据单位对数据进行舍入
            foreach (string fieldKeyName in new List<string>{"FSAFESTOCKQTY", "FINDDEMANDQTY", "FRELDEMANDQTY", "FSUBDEMANDQTY", "FINVTOTALQTY", "FINVAVAILQTY",
                "FINVDISTRQTY", "FSCHRECTOTALQTY", "FSCHRECAVAILQTY", "FSCHRECDISTRQTY", "FSUBSTITUTEDQTY", "FORDERTOTALQTY", "FORDERDISTRQTY", "FENDINGAVAILQTY" })
            {
                // Each entry links one quantity column to the precision column that controls its
                // decimals.
                DecimalControlField decimalControlField = new DecimalControlField();
                decimalControlField.ByDecimalControlFieldName = fieldKeyName;
                decimalControlField.DecimalControlFieldName = "FPRECISION";
                base.ReportProperty.DecimalControlFieldList.Add(decimalControlField);
            }
        }

        /// <summary>
        /// Collects the values the build depends on. The precedence is: open parameters over the
        /// custom filter for ComputeId, and ComputerNo from the open parameters over the entered
        /// MrpBillNo.
        /// </summary>
        private void AnalyzeFilter(IRptParams filter)
        {
            // Defaults to an empty string when the filter has no ComputeId.
            ComputeId = filter.FilterParameter.CustomFilter.GetDynamicObjectItemValue<string>("ComputeId", string.Empty);
            Dictionary<string, object> openParameter = (filter.CustomParams["OpenParameter"] as Dictionary<string, object>);
            if (!ListUtils.IsEmpty(openParameter))
            {
                if (openParameter.ContainsKey("ComputeId"))
                {
                    // The id from the open parameters is also written back into the custom filter,
                    // so later readers of the filter see the same computation.
                    ComputeId = Convert.ToString(openParameter["ComputeId"]);
                    filter.FilterParameter.CustomFilter.SetDynamicObjectItemValue("ComputeId", ComputeId);
                }
                if (openParameter.ContainsKey("ComputerNo"))
                {
                    // The key is read as ComputerNo. The value is copied into MrpBillNo, so
                    // GetReportTitles picks it up either through ComputeNo or through the filter.
                    ComputeNo = Convert.ToString(openParameter["ComputerNo"]);
                    filter.FilterParameter.CustomFilter.SetDynamicObjectItemValue("MrpBillNo", ComputeNo);
                }
            }
            // Defaults to false, which means materials without demand are left out.
            ShowNoDemandMtrl = filter.FilterParameter.CustomFilter.GetDynamicObjectItemValue<bool>("ShowNoDemandMtrl", false);
        }

        /// <summary>
        /// Fills the temp table for the current computation. The steps are: insert the filtered
        /// summary rows with default signal 'G', upgrade signals by exception type, then write
        /// auxiliary property names. The last two steps work on the rows already inserted.
        /// </summary>
        private void BuildTempTableData(IRptParams filter)
        {
            Tuple<string, SqlParam> tupMtrlRangeJoin = BuildMtrlRangeJoinStatement(filter);
            // With no material range join, Item2 is null and so is the parameter list, and the
            // insert runs without parameters.
            List<SqlParam> sqlParams = tupMtrlRangeJoin.Item2 != null ? new List<SqlParam> { tupMtrlRangeJoin.Item2 } : null;
            StringBuilder sb = new StringBuilder();

            // The INSERT column list comes from GetTempTableFieldsSql. The SELECT supplies seven
            // display values followed by GetSummaryDataFieldsSql, whose first column is FGROUPID.
            // Columns match by position, so the three lists must stay in the same order.
            sb.AppendFormat("INSERT INTO {0}", TempTableName).AppendLine();
            sb.AppendLine("(");
            sb.AppendLine(GetTempTableFieldsSql());
            sb.AppendLine(")");
            sb.AppendLine("SELECT");
            // Every row starts with signal 'G'. LightUpSignals later changes it to 'Y' or 'R'.
            sb.AppendLine("'G' AS FSIGNAL,");
            sb.AppendLine("ISNULL(ML.FNAME,'') AS FMATERIALNAME,");
            sb.AppendLine("ISNULL(ML.FSPECIFICATION,'') AS FMATERIALMODEL,");
            sb.AppendLine("ISNULL(UL.FNAME,'') AS FBASEUNITNAME,");
            sb.AppendLine("ISNULL(B.FNUMBER,'') AS FBOMNUMBER,");
            sb.AppendLine("'' AS FAUXPROPNAME,");
            // Precision comes from the base unit and drives the decimal control set up in
            // SetDecimalControl.
            sb.AppendLine("U.FPRECISION AS FPRECISION,");
            sb.AppendFormat("{0}", GetSummaryDataFieldsSql("SD.")).AppendLine();
            sb.AppendLine("FROM T_PLN_MTRLDSSUMMARYDATA SD");
            // Inner joins to T_BD_MATERIAL and T_BD_UNIT drop summary rows whose material or base
            // unit is not found. The LEFT JOINs for names and BOM keep the row and fall back to ''
            // through ISNULL.
            sb.AppendLine("JOIN T_BD_MATERIAL M");
            sb.AppendLine("ON M.FMATERIALID = SD.FMATERIALMASTERID");
            sb.AppendLine("LEFT JOIN T_BD_MATERIAL_L ML");
            sb.AppendFormat("ON ML.FMATERIALID = SD.FMATERIALMASTERID AND ML.FLOCALEID = {0}", Context.UserLocale.LCID).AppendLine();
            // The material plan table is joined only so BuildCustomFilterString can filter on
            // MP.FPLANNINGSTRATEGY.
            sb.AppendLine("LEFT JOIN T_BD_MATERIALPLAN MP ON MP.FMATERIALID=M.FMATERIALID ");
            sb.AppendLine("LEFT JOIN T_BD_UNIT_L UL");
            sb.AppendFormat("ON UL.FUNITID = SD.FBASEUNITID AND UL.FLOCALEID = {0}", Context.UserLocale.LCID).AppendLine();
            sb.AppendLine("LEFT JOIN T_ENG_BOM B");
            sb.AppendLine("ON B.FID = SD.FBOMID");
            sb.AppendLine("JOIN T_BD_UNIT U");
            sb.AppendLine("ON U.FUNITID = SD.FBASEUNITID");
            // Either an empty string or an inner join to the list of in-range master ids. It must
            // come before WHERE because it is a join clause.
            sb.Append(tupMtrlRangeJoin.Item1);//Join
            // The computation id is embedded as a literal with single quotes doubled. For example,
            // ab'c becomes 'ab''c'. A null id becomes ''.
            sb.AppendFormat("WHERE SD.FCOMPUTEID = '{0}'", (ComputeId ?? string.Empty).Replace("'", "''")).AppendLine();
            if (!ShowNoDemandMtrl)
            {
                // Keeps rows whose independent, related, substitute and safety stock demand add up
                // to more than zero. For example, 0+0+0+5 is kept and 0+0+0+0 is not.
                sb.AppendLine("AND FINDDEMANDQTY+FRELDEMANDQTY+FSUBDEMANDQTY+FSAFESTOCKQTY > 0").AppendLine();
            }

            // The extra conditions all start with AND, so they extend the WHERE clause above.
            sb.Append(BuildCustomFilterString(filter));
            // The range parameter, when present, is passed here. LightUpSignals and UpdateAuxName
            // run only after this insert has filled the table.
            DBUtils.Execute(this.Context, sb.ToString(), sqlParams);
            // 点亮信号
            LightUpSignals(filter);
            // 更新辅助属性
            UpdateAuxName();
        }

        /// <summary>
        /// Returns the join text and its single parameter. Both are empty or null when no range
        /// applies. That happens when the report is opened from PLN_SIMUMRPBILL, or when no range
        /// filter was entered, and then all materials of the computation are reported.
        /// </summary>
        private Tuple<string, SqlParam> BuildMtrlRangeJoinStatement(IRptParams filter)
        {
            string strJoinSql = string.Empty;
            SqlParam sqlParam = null;
            DynamicObject dyFilter = filter.FilterParameter.CustomFilter;
            Dictionary<string, object> openParameter = (filter.CustomParams["OpenParameter"] as Dictionary<string, object>);
            string strFromFormId = string.Empty;
            // Only the ParentFormId in the open parameters decides which branch builds the
            // material list.
            if (filter.CustomParams != null && filter.CustomParams.Count > 0 && openParameter != null && openParameter.ContainsKey("ParentFormId"))
            {
                strFromFormId = Convert.ToString(openParameter["ParentFormId"]);
            }
            // When opened from a plan order or requirement order, the material ids in
            // LstMaterialId define the range and the filter's own range fields are ignored.
            if (StringUtils.EqualsIgnoreCase(strFromFormId, "PLN_PLANORDER") || StringUtils.EqualsIgnoreCase(strFromFormId, "PLN_REQUIREMENTORDER"))
            {
                // These are material ids. The query below maps them to distinct master ids through
                // T_BD_MATERIAL.FMATERIALID.
                List<string> lstMaterialMasterIds = DictionaryUtils.GetValue<List<string>>(openParameter, "LstMaterialId");
                //1、根据物料版本获取物料内码
                string sqlBuilder = string.Format(@"SELECT DISTINCT FMASTERID FROM T_BD_MATERIAL A 
                             INNER JOIN {0} B ON A.FMATERIALID = B.FID ", StringUtils.GetSqlWithCardinality(lstMaterialMasterIds.Distinct().Count(), "@FID ", 1, true));
                List<SqlParam> paramnew = new List<SqlParam>();
                // The distinct ids are passed as a table-valued parameter, matching the
                // cardinality count used when the join text was built.
                paramnew.Add(new SqlParam("@FID", KDDbType.udt_inttable, lstMaterialMasterIds.Distinct().ToArray()));
                List<long> lstMasterIds = new List<long>();
                using (IDataReader dr = DBUtils.ExecuteReader(this.Context, sqlBuilder, paramnew))
                {
                    while (dr.Read())
                    {
                        lstMasterIds.Add(Convert.ToInt64(dr[0]));
                    }
                }
                // Applies the optional subordinate-material expansion and turns the master ids
                // into the join.
                ExtBuildMtrlRangeJoinStatement(ref strJoinSql, ref sqlParam, dyFilter, lstMasterIds);
            }
            else if (!StringUtils.EqualsIgnoreCase(strFromFormId, "PLN_SIMUMRPBILL"))//模拟MRP计算采用默认过滤，不走以下判断
            {
                // The range comes from the filter: material number bounds, use organizations,
                // material groups and chosen materials, all combined with AND.
                DynamicObjectCollection mulOrgId = dyFilter.GetDynamicValue<DynamicObjectCollection>("MulOrgId");
                DynamicObject materialBegin = dyFilter.GetDynamicObjectItemValue<DynamicObject>("MaterialBegin");
                DynamicObject materialEnd = dyFilter.GetDynamicObjectItemValue<DynamicObject>("MaterialEnd");

                List<long> materialGroupIds = this.GetMtrlGroupIds(dyFilter, "MaterialGroups");
                DynamicObjectCollection dycMaterials = dyFilter.GetDynamicValue<DynamicObjectCollection>("MaterialIds");
                // Each chosen material row holds a material object, and its MsterId field, with
                // the key spelled that way, supplies the master id.
                List<long> materialMasterIds =
                    ListUtils.IsEmpty(dycMaterials) ? new List<long>() : dycMaterials.Select(s => s.GetDynamicValue<DynamicObject>("MaterialIds").GetDynamicValue<long>("MsterId")).Distinct().ToList();
                // Any one of the range fields being set is enough to restrict the report. If none
                // is set, strJoinSql stays empty.
                if (materialBegin != null || materialEnd != null || !ListUtils.IsEmpty(mulOrgId) || !ListUtils.IsEmpty(materialGroupIds) || !ListUtils.IsEmpty(materialMasterIds))
                {
                    string numberBegin = GetDataByKey(materialBegin, "Number");
                    string numberEnd = GetDataByKey(materialEnd, "Number");
                    List<SqlParam> sqlParams = new List<SqlParam>();
                    StringBuilder whereParameters = new StringBuilder();
                    StringBuilder joinStatement = new StringBuilder();

                    // Number bounds are inclusive string comparisons on TM.FNUMBER with quotes
                    // doubled. An empty bound adds nothing.
                    if (numberBegin.Length > 0)
                    {
                        whereParameters.AppendFormat(" AND TM.FNUMBER >= '{0}' ", numberBegin.Replace("'", "''")).AppendLine();
                    }

                    if (numberEnd.Length > 0)
                    {
                        whereParameters.AppendFormat(" AND TM.FNUMBER <= '{0}' ", numberEnd.Replace("'", "''")).AppendLine();
                    }

                    // One organization gives an equality test, several give an IN list, and none
                    // gives no organization condition.
                    List<long> useOrgIds = mulOrgId.Select(s => s.GetDynamicValue<long>("MulOrgId_Id")).ToList();
                    // For example, organizations 100 and 101 produce AND TM.FUSEORGID IN(100,101).
                    if (useOrgIds.Count == 1)
                    {
                        whereParameters.AppendFormat(" AND TM.FUSEORGID={0} ", useOrgIds.First()).AppendLine();
                    }
                    else if (useOrgIds.Count > 1)
                    {
                        whereParameters.AppendFormat(" AND TM.FUSEORGID IN({0}) ", string.Join(",", useOrgIds)).AppendLine();
                    }

                    if (!ListUtils.IsEmpty(materialGroupIds))
                    {
                        long[] arrMaterialGroupIds = materialGroupIds.Distinct().ToArray();
                        // One group gives an equality test, two to ten give a literal IN list, and
                        // more than ten become an inner join to a table-valued parameter. For
                        // example, twelve groups produce INNER JOIN on @MaterialGroup.
                        if (arrMaterialGroupIds.Length == 1)
                        {
                            whereParameters.AppendFormat(" AND TM.FMATERIALGROUP={0} ", arrMaterialGroupIds.First()).AppendLine();
                        }
                        else if (arrMaterialGroupIds.Length <= 10)
                        {
                            whereParameters.AppendFormat(" AND TM.FMATERIALGROUP IN ({0}) ", string.Join(",", arrMaterialGroupIds)).AppendLine();
                        }
                        else
                        {
                            // The join text is built for the exact number of distinct ids that the
                            // parameter carries.
                            var sqlCondition = StringUtils.GetSqlWithCardinality(arrMaterialGroupIds.Length, "@MaterialGroup", 1, true);
                            joinStatement.AppendFormat(" INNER JOIN {0} TTMG ON TTMG.FID=TM.FMATERIALGROUP ", sqlCondition).AppendLine();
                            sqlParams.Add(new SqlParam("@MaterialGroup", KDDbType.udt_inttable, arrMaterialGroupIds));
                        }
                    }

                    if (!ListUtils.IsEmpty(materialMasterIds))
                    {
                        // Same one, up-to-ten, or join rule as the groups, applied to the chosen
                        // master ids with the parameter @MaterialMasterId.
                        long[] arrMaterialMasterIds = materialMasterIds.Distinct().ToArray();
                        if (arrMaterialMasterIds.Length == 1)
                        {
                            whereParameters.AppendFormat(" AND TM.FMASTERID={0} ", arrMaterialMasterIds.First()).AppendLine();
                        }
                        else if (arrMaterialMasterIds.Length <= 10)
                        {
                            whereParameters.AppendFormat(" AND TM.FMASTERID IN ({0}) ", string.Join(",", arrMaterialMasterIds)).AppendLine();
                        }
                        else
                        {
                            var sqlCondition = StringUtils.GetSqlWithCardinality(arrMaterialMasterIds.Length, "@MaterialMasterId", 1, true);
                            joinStatement.AppendFormat(" INNER JOIN {0} TTMM ON TTMM.FID=TM.FMASTERID ", sqlCondition).AppendLine();
                            sqlParams.Add(new SqlParam("@MaterialMasterId", KDDbType.udt_inttable, arrMaterialMasterIds));
                        }
                    }

                    //13物料编码范围、13.2--13.6物料类别
                    StringBuilder sbSql = new StringBuilder();
                    // All conditions are ANDed, so a material must satisfy every range entered.
                    // DISTINCT collapses the per-organization copies that share one master id.
                    sbSql.AppendLine(" SELECT DISTINCT TM.FMASTERID ");
                    sbSql.AppendLine(" FROM T_BD_MATERIAL TM ");
                    sbSql.AppendLine(joinStatement.ToString());
                    // WHERE 1 = 1 lets every built condition start with AND.
                    sbSql.AppendLine(" WHERE 1 = 1");
                    sbSql.AppendLine(whereParameters.ToString());

                    List<long> lstMasterIds = new List<long>();
                    // The two reader calls differ only in whether parameters are passed.
                    // Parameters exist only when a group or material list was large enough to need
                    // a join.
                    if (ListUtils.IsEmpty(sqlParams))
                    {
                        using (IDataReader dr = DBUtils.ExecuteReader(this.Context, sbSql.ToString()))
                        {
                            while (dr.Read())
                            {
                                lstMasterIds.Add(Convert.ToInt64(dr[0]));
                            }
                        }
                    }
                    else
                    {
                        using (IDataReader dr = DBUtils.ExecuteReader(this.Context, sbSql.ToString(), sqlParams))
                        {
                            while (dr.Read())
                            {
                                lstMasterIds.Add(Convert.ToInt64(dr[0]));
                            }
                        }
                    }
                    // Even when the query finds nothing, this still produces a join, so an entered
                    // range that matches no material does not widen the report to all materials.
                    ExtBuildMtrlRangeJoinStatement(ref strJoinSql, ref sqlParam, dyFilter, lstMasterIds);
                }
            }
            return new Tuple<string, SqlParam>(strJoinSql, sqlParam);
        }

        /// <summary>
        /// Adds the subordinate materials when ExpandSubordinateMtrl is on and there are source
        /// ids, then builds the join and its parameter through the ref arguments.
        /// </summary>
        private void ExtBuildMtrlRangeJoinStatement(ref string strJoinSql, ref SqlParam sqlParam, DynamicObject dyFilter, List<long> lstMtrlMasterIds)
        {
            bool expandSubordinateMtrl = dyFilter.GetDynamicObjectItemValue<bool>("ExpandSubordinateMtrl", false);
            // Expanded ids are appended to the caller's list. Duplicates are removed when the
            // parameter is built.
            if (expandSubordinateMtrl && lstMtrlMasterIds.Count > 0)
            {
                var lstExpandMtrlMasterIds = GetExpandMtrlMasterIds(lstMtrlMasterIds);
                lstMtrlMasterIds.AddRange(lstExpandMtrlMasterIds);
            }
            // An empty list becomes the single id 0, so the join stays in place and only rows with
            // master id 0 could match, instead of the restriction disappearing.
            if (lstMtrlMasterIds.Count <= 0)
            {
                lstMtrlMasterIds.Add(0);
            }

            StringBuilder sbJoin = new StringBuilder();
            // The join limits summary rows to the listed master ids through fn_StrSplit over the
            // parameter.
            sbJoin.AppendLine("JOIN TABLE(fn_StrSplit(@MtrlMasterIds,',',1)) SP");
            sbJoin.AppendLine("ON SP.FID = SD.FMATERIALMASTERID");
            strJoinSql = sbJoin.ToString();
            // The parameter carries the distinct ids. For example, [5, 7, 5] is sent as [5, 7].
            sqlParam = new SqlParam("@MtrlMasterIds", KDDbType.udt_inttable, lstMtrlMasterIds.Distinct().ToArray());
        }

        /// <summary>
        /// Finds materials reached by expanding the BOMs of the source materials in the current
        /// computation. It returns only the ids found this way, not the source ids. It returns an
        /// empty list when any step finds nothing.
        /// </summary>
        private List<long> GetExpandMtrlMasterIds(List<long> lstSourceMtrlIds)
        {
            List<long> lstMtrlMasterIds = new List<long>();
            // Returning early skips all queries for an empty or null source list.
            if (ListUtils.IsEmpty(lstSourceMtrlIds))
            {
                return lstMtrlMasterIds;
            }

            //1、查询需求件的物料ID、物料内码、单位ID
            long[] arrSourceMtrlIds = lstSourceMtrlIds.Distinct().ToArray();
            // Same cardinality join pattern as in the range filter, sized to the distinct source
            // ids.
            string strCondition = StringUtils.GetSqlWithCardinality(arrSourceMtrlIds.Length, "@MtrlMasterIds", 1, true);

            List<SqlParam> sqlParams = new List<SqlParam>();
            // The computation id is passed as a parameter here, and the same parameter object is
            // reused in the second query.
            SqlParam computeIdParam = new SqlParam("@ComputeId", KDDbType.AnsiString, ComputeId);
            sqlParams.Add(new SqlParam("@MtrlMasterIds", KDDbType.udt_inttable, arrSourceMtrlIds));
            sqlParams.Add(computeIdParam);

            StringBuilder sbBuilder = new StringBuilder();

            sbBuilder.AppendLine(" SELECT DISTINCT D.FMATERIALID, D.FMATERIALMASTERID, D.FBASEUNITID ");
            sbBuilder.AppendLine(" FROM T_PLN_MTRLDSDETAILDATA D ");
            // Step one reads the material id, master id and base unit of each source material's
            // detail rows in this computation.
            sbBuilder.AppendFormat(" INNER JOIN {0} TT ON TT.FID=D.FMATERIALMASTERID AND D.FCOMPUTEID=@ComputeId ", strCondition).AppendLine();
            DynamicObjectCollection dycDemands = DBUtils.ExecuteDynamicObject(Context, sbBuilder.ToString(), null, null, CommandType.Text, sqlParams.ToArray());
            if (ListUtils.IsEmpty(dycDemands))
            {
                return lstMtrlMasterIds;
            }
            //2、根据物料ID获取其BOMID、用量
            long[] arrMtrlIds = dycDemands.Select(s => s.GetDynamicValue<long>("FMATERIALID")).Distinct().ToArray();
            // Step two finds the BOM recorded for those materials in this computation's supply
            // data. Rows with no BOM (FBOMID 0 or less) are excluded.
            strCondition = StringUtils.GetSqlWithCardinality(arrMtrlIds.Length, "@MtrlIds", 1, true);
            sqlParams.Clear();
            sqlParams.Add(new SqlParam("@MtrlIds", KDDbType.udt_inttable, arrMtrlIds));
            sqlParams.Add(computeIdParam);

            sbBuilder.Clear();
            sbBuilder.AppendLine(" SELECT DISTINCT S.FMATERIALID, S.FBOMID ");
            sbBuilder.AppendLine(" FROM T_MRP_SUPPLYDATA S ");
            // Materials without a BOM drop out here, because their demand rows find no supply
            // entry in the loop below.
            sbBuilder.AppendFormat(" INNER JOIN {0} TT ON TT.FID=S.FMATERIALID AND S.FCOMPUTEID=@ComputeId AND S.FBOMID>0 ", strCondition).AppendLine();
            DynamicObjectCollection dycSupplys = DBUtils.ExecuteDynamicObject(Context, sbBuilder.ToString(), null, null, CommandType.Text, sqlParams.ToArray());
            if (ListUtils.IsEmpty(dycSupplys))
            {
                return lstMtrlMasterIds;
            }

            // Only the first row returned for each material is kept. A material with several BOMs
            // in the supply data therefore contributes just one of them.
            Dictionary<long, DynamicObject> dicSupplys = dycSupplys.GroupBy(g => g.GetDynamicValue<long>("FMATERIALID")).ToDictionary(d => d.Key, v => v.First());

            DynamicObject dyTempSupply = null;
            List<Tuple<long, long, long>> lstForwardSources = new List<Tuple<long, long, long>>();
            HashSet<string> mHashSet = new HashSet<string>();//去重
            foreach (DynamicObject dyDemand in dycDemands)
            {
                long materialId = dyDemand.GetDynamicValue<long>("FMATERIALID");
                if (!dicSupplys.TryGetValue(materialId, out dyTempSupply))
                {
                    continue;
                }
                long materialMasterId = dyDemand.GetDynamicValue<long>("FMATERIALMASTERID");
                long unitId = dyDemand.GetDynamicValue<long>("FBASEUNITID");
                long bomId = dyTempSupply.GetDynamicValue<long>("FBOMID");
                // Demand rows for different material ids of the same master can share master, unit
                // and BOM. The key, for example "100|2|300", makes each combination expand only
                // once.
                string key = $"{materialMasterId}|{unitId}|{bomId}";
                if (!mHashSet.Contains(key))
                {
                    mHashSet.Add(key);
                    lstForwardSources.Add(new Tuple<long, long, long>(materialMasterId, unitId, bomId));
                }
            }
            // No demand row had a matching BOM, so there is nothing to expand.
            if (lstForwardSources.Count <= 0)
            {
                return lstMtrlMasterIds;
            }

            //3、bom反展
            List<DynamicObject> bomForwardSourceData = new List<DynamicObject>();
            foreach (Tuple<long, long, long> item in lstForwardSources)
            {
                // Each expansion source is one master id, unit and BOM with a required quantity of
                // 1. Only the materials in the result are used, not the quantities.
                var bomForwardSourceDynamicRow = (BomForwardSourceDynamicRow)BomForwardSourceDynamicRow.CreateInstance();
                bomForwardSourceDynamicRow.MaterialId_Id = item.Item1;
                bomForwardSourceDynamicRow.UnitId_Id = item.Item2;
                bomForwardSourceDynamicRow.BomId_Id = item.Item3;
                bomForwardSourceDynamicRow.NeedQty = 1;
                bomForwardSourceDynamicRow.TimeUnit = "1";
                bomForwardSourceData.Add(bomForwardSourceDynamicRow.DataEntity);
            }
            var formMetaData = AppServiceContext.MetadataService.Load(Context, "PRD_PPBOM", true) as FormMetadata;
            IBomExpandMemService bomExpandMemService = AppServiceContext.GetMFGService<IBomExpandMemService>();
            MemMoConfirmOption memMoConfirmOption = new MemMoConfirmOption(formMetaData);
            // A new sequential GUID gives this expansion its own id.
            memMoConfirmOption.BomExpandId = SequentialGuid.NewGuid().ToString();
            memMoConfirmOption.ExpandLevelTo = 0;
            memMoConfirmOption.DeleteVirtualMaterial = false;
            memMoConfirmOption.CsdSubstitution = true;
            // The expansion runs in memory through the BOM expand service, using the PRD_PPBOM
            // form metadata loaded above.
            DynamicObject bomForwardResult = bomExpandMemService.ExpandBomForward(Context, bomForwardSourceData, memMoConfirmOption);
            DynamicObjectCollection dycBomForwards = bomForwardResult.GetDynamicObjectItemValue<DynamicObjectCollection>("BomExpandResult");
            // The result rows hold material ids, which are mapped back to master ids below.
            List<long> lstTempMaterials = dycBomForwards.Select(s => Convert.ToInt64(s["MaterialId_Id"])).ToList();
            sbBuilder.Clear();
            sbBuilder.AppendLine("SELECT DISTINCT FMASTERID");
            sbBuilder.AppendLine("FROM T_BD_MATERIAL M");
            sbBuilder.AppendLine("JOIN TABLE(fn_StrSplit(@MtrlIds,',',1)) V");
            sbBuilder.AppendLine("ON V.FID = M.FMATERIALID");
            // Duplicate material ids are removed before they are sent as the parameter.
            SqlParam mtrlIdsParam = new SqlParam("@MtrlIds", KDDbType.udt_inttable, lstTempMaterials.Distinct().ToArray());

            using (IDataReader dr = DBUtils.ExecuteReader(this.Context, sbBuilder.ToString(), mtrlIdsParam))
            {
                while (dr.Read())
                {
                    lstMtrlMasterIds.Add(Convert.ToInt64(dr[0]));
                }
            }
            // Master ids are added in reader order and may repeat source ids. The caller removes
            // duplicates when it builds the join parameter.
            return lstMtrlMasterIds;
        }

        /// <summary>
        /// Builds the extra AND conditions for the insert. They use aliases SD, MP, U, B and M, so
        /// they only work inside the query from BuildTempTableData.
        /// </summary>
        private string BuildCustomFilterString(IRptParams filter)
        {
            StringBuilder sb = new StringBuilder();

            DynamicObject dyFilter = filter.FilterParameter.CustomFilter;
            // 物料分类
            string mtrlCategory = GetDataByKey(dyFilter, "MtrlCategory");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(mtrlCategory))
            {
                // Quotes are doubled before the comma list is split, and each part becomes a
                // quoted literal. For example, 1,2 gives IN('1','2').
                string[] categoryArr = mtrlCategory.Replace("'", "''").Split(',');
                sb.AppendFormat("AND SD.FMATERIALERPCLSID IN('{0}')", string.Join("','", categoryArr)).AppendLine();
            }
            // 计划策略
            string planStrategy = dyFilter.GetDynamicValue<string>("PlanStrategy");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(planStrategy))
            {
                // A single strategy gives an equality test and several give an IN list, both
                // compared as quoted strings.
                string[] arr = planStrategy.Replace("'", "''").Split(',');
                // 非Demo数据，手工修改数据出现BUG，FPLANNINGSTRATEGY的类型和调入的类型会导致SQL错误，暂时这样改下
                if (arr.Length == 1)
                {
                    sb.AppendFormat(" AND MP.FPLANNINGSTRATEGY='{0}' ", arr.First()).AppendLine();
                }
                else if (arr.Length > 1)
                {
                    sb.AppendFormat(" AND MP.FPLANNINGSTRATEGY IN('{0}') ", string.Join("','", arr)).AppendLine();
                }
            }
            // 销售订单分录号码范围
            string mtoNoBegin = dyFilter.GetDynamicValue<string>("MtoNoBegin");
            string mtoNoEnd = dyFilter.GetDynamicValue<string>("MtoNoEnd");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(mtoNoBegin))
            {
                // The sales order number bounds are inclusive string comparisons on SD.FMTONO.
                // Either bound can be used alone.
                sb.AppendFormat(" AND SD.FMTONO >= '{0}' ", mtoNoBegin.Replace("'", "''"));
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(mtoNoEnd))
            {
                sb.AppendFormat(" AND SD.FMTONO <= '{0}' ", mtoNoEnd.Replace("'", "''"));
            }
            // 权限过滤
            if (!ListUtils.IsEmpty(filter.BaseDataTempTable))
            {
                // Permission temp tables are applied only for units, BOMs and materials. Entries
                // for any other base-data form are skipped.
                Dictionary<string, string> formTableAlias = new Dictionary<string, string>();
                formTableAlias.Add("BD_UNIT", "U");
                formTableAlias.Add("ENG_BOM", "B");
                formTableAlias.Add("BD_MATERIAL", "M");

                string strTableAlias = string.Empty;
                foreach (BaseDataTempTable btt in filter.BaseDataTempTable)
                {
                    if (formTableAlias.TryGetValue(btt.BaseDataFormId, out strTableAlias))
                    {
                        // For example, a BD_MATERIAL entry with key FMATERIALID gives AND
                        // M.FMATERIALID IN (SELECT FMATERIALID FROM its temp table).
                        string strCondition = string.Format(" AND {0}.{1} IN (SELECT {2} FROM {3}) ", strTableAlias, btt.PKFieldName, btt.PKFieldName, btt.TempTable);
                        sb.AppendLine(strCondition);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Changes row signals from 'G' by exception type. The report parameters map each exception
        /// code to "Y" (green) or "R" (red); codes with any other value leave the signal as it is.
        /// </summary>
        private void LightUpSignals(IRptParams filter)
        {
            var signalDefine = GetSignalDefine(filter.ParameterData);

            #region 点亮眼睛信号（绿色）
            // Collects the exception codes whose configured value is "Y".
            string[] greenSignals = signalDefine.Where(w => string.Equals("Y", w.Value)).Select(s => s.Key).Distinct().ToArray();
            #endregion

            #region 点亮闪光信号（红色）
            // Collects the exception codes whose configured value is "R".
            string[] redSignals = signalDefine.Where(w => string.Equals("R", w.Value)).Select(s => s.Key).Distinct().ToArray();
            #endregion

            #region 构建点亮信号的SQL
            StringBuilder sqlBuilder = new StringBuilder();
            // The MERGE updates every row in a group once any row of that group has a listed
            // exception type.
            sqlBuilder.AppendFormat("MERGE INTO {0} T", TempTableName).AppendLine();
            sqlBuilder.AppendLine("USING (");
            sqlBuilder.AppendLine("SELECT TM.FGROUPID");
            sqlBuilder.AppendFormat("FROM {0} TM", TempTableName).AppendLine();
            sqlBuilder.AppendLine("JOIN TABLE(fn_StrSplit(@ExpTypeIds,',',2)) SP");
            // {0}, {1} and {2} are not filled here. They stay in the text and are replaced per
            // pass by string.Format below.
            sqlBuilder.AppendLine("ON SP.FID = TM.FEXCEPTIONTYPE{0}{1}");
            sqlBuilder.AppendLine(") V");
            sqlBuilder.AppendLine("ON (V.FGROUPID = T.FGROUPID)");
            sqlBuilder.AppendLine("WHEN MATCHED");
            sqlBuilder.AppendLine("THEN");
            sqlBuilder.AppendLine("UPDATE SET");
            sqlBuilder.AppendLine("T.FSIGNAL = '{2}'");

            // One pass for each of the three exception type columns, with up to two MERGE
            // statements per pass.
            for (int i = 1; i <= 3; i++)
            {
                if (greenSignals.Length > 0)
                {
                    // For example, when i=2 the condition becomes FEXCEPTIONTYPE2 AND TM.FSIGNAL =
                    // 'G' and the update sets 'Y'. Only groups still at 'G' turn green, so a group
                    // already set to 'R' stays red.
                    string sql = string.Format(sqlBuilder.ToString(), i, " AND TM.FSIGNAL = 'G'", "Y");
                    SqlParam para = new SqlParam("@ExpTypeIds", KDDbType.udt_varchartable, greenSignals);
                    DBUtils.Execute(this.Context, sql, para);
                }
                if (redSignals.Length > 0)
                {
                    // The red pass has no signal condition, so red overrides green from this or
                    // any earlier pass.
                    string sql = string.Format(sqlBuilder.ToString(), i, string.Empty, "R");
                    SqlParam para = new SqlParam("@ExpTypeIds", KDDbType.udt_varchartable, redSignals);
                    DBUtils.Execute(this.Context, sql, para);
                }
            }
            #endregion
        }

        /// <summary>
        /// 点亮信号定义
        /// 10-提前供，所有单据提前供、部分单据提前供
        /// 11-提前需，所有单据提前需、部分单据提前需
        /// 16-延后供，所有单据延后供、部分单据延后供
        /// 15-延后需，所有单据延后需、部分单据延后需
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetSignalDefine(DynamicObject param)
        {
            // Values are read from the report parameter object by name. A code whose value is
            // neither "Y" nor "R" is ignored by LightUpSignals.
            return new Dictionary<string, string>()
            {
                { "10", param.GetDynamicObjectItemValue<string>("PartAhead")},
                { "11", param.GetDynamicObjectItemValue<string>("AllAhead")},
                { "16", param.GetDynamicObjectItemValue<string>("PartDelay")},
                { "15", param.GetDynamicObjectItemValue<string>("AllDelay")},
                { "21", param.GetDynamicObjectItemValue<string>("PartCancel")},
                { "20", param.GetDynamicObjectItemValue<string>("AllCancel")},
                { "06", param.GetDynamicObjectItemValue<string>("LastBeginDate")},
                { "07", param.GetDynamicObjectItemValue<string>("LastFinishDate")},
                { "08", param.GetDynamicObjectItemValue<string>("SugDelayFinishDate")},
                { "50", param.GetDynamicObjectItemValue<string>("NoBom")},
            };
        }

        /// <summary>
        /// 获取方案名称
        /// </summary>
        /// <returns></returns>
        private string GetPlanSchemeName()
        {
            // Looks up the localized name of the plan scheme used by the compute bill whose id is
            // ComputeId.
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine("SELECT FNAME");
            sqlBuilder.AppendLine("FROM T_PLN_MRPOPTION_L MOL");
            sqlBuilder.AppendLine("JOIN T_MRP_COMPUTEBILL CB");
            sqlBuilder.AppendLine("ON CB.FPLANSCHEMAID = MOL.FID");
            // The id is embedded as a literal with single quotes doubled, the same way as in the
            // main insert.
            sqlBuilder.AppendFormat("AND CB.FID = '{0}'", (ComputeId ?? string.Empty).Replace("'", "''")).AppendLine();
            sqlBuilder.AppendFormat("AND MOL.FLOCALEID = {0}", Context.UserLocale.LCID).AppendLine();

            // Returns an empty string when no row matches, for example when ComputeId is empty.
            return DBUtils.ExecuteScalar<string>(this.Context, sqlBuilder.ToString(), string.Empty);
        }

        /// <summary>
        /// 获取创建表和字段脚本
        /// </summary>
        /// <returns></returns>
        private string GetCreateTableFieldsSql()
        {
            // Column definitions for the session temp table. The quantity columns are
            // DECIMAL(23,10) with default 0, and the three exception type columns are what
            // LightUpSignals matches against.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("(");
            sb.AppendLine("FSIGNAL VARCHAR(20),");
            sb.AppendLine("FGROUPID NVARCHAR(80),");
            sb.AppendLine("FMATERIALMASTERID INT,");
            sb.AppendLine("FMATERIALNUMBER NVARCHAR(80),");
            sb.AppendLine("FMATERIALNAME NVARCHAR(255),");
            sb.AppendLine("FMATERIALMODEL NVARCHAR(510),");
            sb.AppendLine("FMATERIALERPCLSID VARCHAR(20),");
            sb.AppendLine("FBASEUNITID INT,");
            sb.AppendLine("FBASEUNITNAME NVARCHAR(255),");
            sb.AppendLine("FPRECISION INT,");
            sb.AppendLine("FMTONO NVARCHAR(255),");
            sb.AppendLine("FBOMID INT,");
            sb.AppendLine("FBOMNUMBER NVARCHAR(255),");
            sb.AppendLine("FAUXPROPGROUPID INT,");
            sb.AppendLine("FAUXPROPNAME NVARCHAR(2000),");
            // Defaults of 0 apply only to inserts that leave these columns out. The insert in
            // BuildTempTableData lists them all.
            sb.AppendLine("FSAFESTOCKQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FINDDEMANDQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FRELDEMANDQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FSUBDEMANDQTY DECIMAL(23,10) NULL DEFAULT(0), ");
            sb.AppendLine("FINVTOTALQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FINVAVAILQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FINVDISTRQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FSCHRECTOTALQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FSCHRECAVAILQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FSCHRECDISTRQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FSUBSTITUTEDQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FORDERTOTALQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FORDERCOUNT DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FORDERDISTRQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FENDINGAVAILQTY DECIMAL(23,10) NULL DEFAULT(0),");
            sb.AppendLine("FEXCEPTIONTYPE1 VARCHAR(20),");
            sb.AppendLine("FEXCEPTIONTYPE2 VARCHAR(20),");
            sb.AppendLine("FEXCEPTIONTYPE3 VARCHAR(20)");
            sb.AppendLine(")");

            return sb.ToString();
        }

        /// <summary>
        /// 获取临时表字段脚本
        /// </summary>
        /// <returns></returns>
        private string GetTempTableFieldsSql()
        {
            // Column order shared by the temp table INSERT and the SELECT INTO of the report
            // table. Both statements depend on this order.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("FSIGNAL,");
            sb.AppendLine("FMATERIALNAME,");
            sb.AppendLine("FMATERIALMODEL,");
            sb.AppendLine("FBASEUNITNAME,");
            sb.AppendLine("FBOMNUMBER,");
            sb.AppendLine("FAUXPROPNAME,");
            sb.AppendLine("FPRECISION,");
            sb.AppendLine("FGROUPID,");
            sb.AppendLine("FMATERIALMASTERID,");
            sb.AppendLine("FMATERIALNUMBER,");
            sb.AppendLine("FMATERIALERPCLSID,");
            sb.AppendLine("FBASEUNITID,");
            sb.AppendLine("FMTONO,");
            sb.AppendLine("FBOMID,");
            sb.AppendLine("FAUXPROPGROUPID,");
            sb.AppendLine("FSAFESTOCKQTY,");
            sb.AppendLine("FINDDEMANDQTY,");
            sb.AppendLine("FRELDEMANDQTY,");
            sb.AppendLine("FSUBDEMANDQTY,");
            sb.AppendLine("FINVTOTALQTY,");
            sb.AppendLine("FINVAVAILQTY,");
            sb.AppendLine("FINVDISTRQTY,");
            sb.AppendLine("FSCHRECTOTALQTY,");
            sb.AppendLine("FSCHRECAVAILQTY,");
            sb.AppendLine("FSCHRECDISTRQTY,");
            sb.AppendLine("FSUBSTITUTEDQTY,");
            sb.AppendLine("FORDERTOTALQTY,");
            sb.AppendLine("FORDERCOUNT,");
            sb.AppendLine("FORDERDISTRQTY,");
            sb.AppendLine("FENDINGAVAILQTY,");
            sb.AppendLine("FEXCEPTIONTYPE1,");
            sb.AppendLine("FEXCEPTIONTYPE2,");
            sb.Append("FEXCEPTIONTYPE3");

            return sb.ToString();
        }

        /// <summary>
        /// 获取数据表字段String
        /// </summary>
        /// <returns></returns>
        private string GetSummaryDataFieldsSql(string tableAlias = "")
        {
            // Source columns from the summary data, prefixed with the given alias. Their order
            // must match the part of GetTempTableFieldsSql that starts at FGROUPID.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}FGROUPID,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FMATERIALMASTERID,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FMATERIALNUMBER,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FMATERIALERPCLSID,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FBASEUNITID,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FMTONO,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FBOMID,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FAUXPROPGROUPID,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FSAFESTOCKQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FINDDEMANDQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FRELDEMANDQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FSUBDEMANDQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FINVTOTALQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FINVAVAILQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FINVDISTRQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FSCHRECTOTALQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FSCHRECAVAILQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FSCHRECDISTRQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FSUBSTITUTEDQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FORDERTOTALQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FORDERCOUNT,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FORDERDISTRQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FENDINGAVAILQTY,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FEXCEPTIONTYPE1,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FEXCEPTIONTYPE2,", tableAlias).AppendLine();
            sb.AppendFormat("{0}FEXCEPTIONTYPE3", tableAlias);

            return sb.ToString();
        }

        /// <summary>
        /// 更新辅助属性
        /// </summary>
        private void UpdateAuxName()
        {
            // Fills FAUXPROPNAME for rows with an auxiliary property group. The name is built from
            // the material's plan-affecting auxiliary properties.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("SELECT DISTINCT");
            sb.AppendLine("T.FMATERIALMASTERID, A.FAUXPROPERTYID");
            sb.AppendFormat("FROM {0} T", TempTableName).AppendLine();
            sb.AppendLine("JOIN T_BD_MATERIALAUXPTY A");
            sb.AppendLine("ON A.FMATERIALID = T.FMATERIALMASTERID");
            // Only auxiliary properties flagged as affecting planning take part in the name.
            sb.AppendLine("WHERE A.FISAFFECTPLAN = '1'");

            List<Tuple<long, long>> tupMasterAux = new List<Tuple<long, long>>();
            using (IDataReader dr = DBUtils.ExecuteReader(this.Context, sb.ToString()))
            {
                while (dr.Read())
                {
                    tupMasterAux.Add(new Tuple<long, long>(Convert.ToInt64(dr[0]), Convert.ToInt64(dr[1])));
                }
            }
            if (tupMasterAux.Count <= 0)
            {
                return;
            }
            // Groups the property ids by material master. For example, rows (10,1) and (10,2) give
            // 10 → [1, 2].
            Dictionary<long, List<long>> dicMasterAux = tupMasterAux.GroupBy(g => g.Item1).ToDictionary(k => k.Key, v => v.Select(s => s.Item2).ToList());

            sb.Clear();
            // Rows with FAUXPROPGROUPID of 0 or less keep the empty name set by the insert.
            sb.AppendFormat("SELECT DISTINCT FMATERIALMASTERID, FAUXPROPGROUPID FROM {0} WHERE FAUXPROPGROUPID > 0", TempTableName);

            List<Tuple<long, long>> tupAuxProps = new List<Tuple<long, long>>();
            using (IDataReader dr = DBUtils.ExecuteReader(this.Context, sb.ToString()))
            {
                while (dr.Read())
                {
                    tupAuxProps.Add(new Tuple<long, long>(Convert.ToInt64(dr[0]), Convert.ToInt64(dr[1])));
                }
            }
            if (tupAuxProps.Count <= 0)
            {
                return;
            }
            // 数据表
            DataTable dt = new DataTable();
            dt.Columns.Add("FAuxPropName");
            dt.Columns.Add("FMaterialMasterId");
            dt.Columns.Add("FAuxPropGroupId");
            BatchSqlParam bsp = new BatchSqlParam(TempTableName, dt, string.Empty);
            bsp.TableAliases = "T";
            // Each DataTable row becomes one update that sets FAUXPROPNAME where both master id
            // and property group id match, so all rows sharing that pair get the same name.
            bsp.AddSetExpression("FAuxPropName", KDDbType.AnsiString, "FAUXPROPNAME");
            bsp.AddWhereExpression("FMaterialMasterId", KDDbType.Int64, "FMATERIALMASTERID", "T");
            bsp.AddWhereExpression("FAuxPropGroupId", KDDbType.Int64, "FAUXPROPGROUPID", "T");

            Dictionary<string, string> dicAuxNames = new Dictionary<string, string>();
            List<long> lstTempAux = null;
            string mstKey = string.Empty;
            string sKey = string.Empty;
            foreach (Tuple<long, long> masterAux in tupAuxProps)
            {
                // Pairs for materials without plan-affecting properties are skipped and keep their
                // empty name.
                if (!dicMasterAux.TryGetValue(masterAux.Item1, out lstTempAux) || ListUtils.IsEmpty(lstTempAux))
                {
                    continue;
                }
                mstKey = string.Format("{0}_{1}", masterAux.Item1, masterAux.Item2);
                var name = string.Empty;
                if (!dicAuxNames.TryGetValue(mstKey, out name))
                {
                    // The name comes from the auxiliary service for the property group and the
                    // material's property id list, and is cached by the master_group key.
                    name = AppServiceContext.AuxService.GetAuxName(this.Context, masterAux.Item2, lstTempAux);
                    dicAuxNames.Add(mstKey, name);
                }
                DataRow drNew = dt.NewRow();
                drNew[0] = name;
                drNew[1] = masterAux.Item1;
                drNew[2] = masterAux.Item2;
                dt.Rows.Add(drNew);
            }

            // Runs all collected updates against the temp table in one batch.
            DBUtils.BatchUpdate(this.Context, bsp);
        }

        #region 单位转换数量
        /// <summary>
        /// 单位转换数量
        /// </summary>
        private void UnitConvertQtys(string tableName)
        {
            // Converts the report table's quantities to the unit given for each material by
            // GetUcKey. Each of the early returns leaves the quantities in base units.
            List<long> lstMtrlIds = this.GetMtrlIdByTableName(tableName, "FMATERIALMASTERID");
            if (ListUtils.IsEmpty(lstMtrlIds))
            {
                return;
            }
            // 获取对应的物料单位信息
            IEnumerable<DynamicObject> dycMtrlUCInfo = this.GetMtrlUCInfoById(lstMtrlIds);
            // No unit conversion info for the listed materials means nothing to convert.
            if (ListUtils.IsEmpty(dycMtrlUCInfo))
            {
                return;
            }
            // 获取需要单位转换的数据信息
            string sql = $@" 
SELECT FIDENTITYID, FMATERIALMASTERID, FBASEUNITID, FBASEUNITNAME, FMATERIALERPCLSID, FSAFESTOCKQTY, FINDDEMANDQTY, FRELDEMANDQTY, FSUBDEMANDQTY, FINVTOTALQTY, 
FINVAVAILQTY, FINVDISTRQTY, FSCHRECTOTALQTY, FSCHRECAVAILQTY, FSCHRECDISTRQTY, FSUBSTITUTEDQTY, FORDERTOTALQTY, FORDERDISTRQTY, FENDINGAVAILQTY 
FROM {tableName}";
            // Reads every report row with its FIDENTITYID, which is the key used to write the
            // converted values back.
            DynamicObjectCollection dycAllData = DBUtils.ExecuteDynamicObject(Context, sql);
            if (ListUtils.IsEmpty(dycAllData))
            {
                return;
            }
            // Only the first conversion record per material id is kept.
            Dictionary<long, DynamicObject> dicMUCInfo = dycMtrlUCInfo.GroupBy(g =>
                g.GetDynamicValue<long>("FMATERIALID")).ToDictionary(d => d.Key, v => v.First());
            DynamicObject mtrlUCItem = null;
            Dictionary<string, long> dicUcInfo = new Dictionary<string, long>();
            List<GetUnitConvertRateArgs> lstGetUCRateArgs = new List<GetUnitConvertRateArgs>();
            // BuildUCParas adds rate requests to lstGetUCRateArgs and records each unit key's
            // index in dicUcInfo, advancing index through the ref argument.
            long index = 1;
            foreach (DynamicObject itemData in dycAllData)
            {
                long materialMasterId = itemData.GetDynamicValue<long>("FMATERIALMASTERID");
                if (!dicMUCInfo.TryGetValue(materialMasterId, out mtrlUCItem))
                {
                    continue;
                }
                // Rows whose material has no conversion record add no request.
                this.BuildUCParas(mtrlUCItem, lstGetUCRateArgs, dicUcInfo, ref index);
            }
            if (ListUtils.IsEmpty(lstGetUCRateArgs))
            {
                return;
            }
            #region 数据表初始化
            // The same fourteen quantity columns that decimal control rounds are converted here.
            // FORDERCOUNT is left unchanged.
            List<string> lstFields = new List<string>();
            lstFields.Add("FSAFESTOCKQTY");
            lstFields.Add("FINDDEMANDQTY");
            lstFields.Add("FRELDEMANDQTY");
            lstFields.Add("FSUBDEMANDQTY");
            lstFields.Add("FINVTOTALQTY");
            lstFields.Add("FINVAVAILQTY");
            lstFields.Add("FINVDISTRQTY");
            lstFields.Add("FSCHRECTOTALQTY");
            lstFields.Add("FSCHRECAVAILQTY");
            lstFields.Add("FSCHRECDISTRQTY");
            lstFields.Add("FSUBSTITUTEDQTY");
            lstFields.Add("FORDERTOTALQTY");
            lstFields.Add("FORDERDISTRQTY");
            lstFields.Add("FENDINGAVAILQTY");
            DataTable dtUPTemp = new DataTable();
            dtUPTemp.Columns.Add("FIDENTITYID", typeof(long));
            dtUPTemp.Columns.Add("FBASEUNITID", typeof(long));
            dtUPTemp.Columns.Add("FBASEUNITNAME", typeof(string));
            lstFields.ForEach(i =>
            {
                dtUPTemp.Columns.Add(i, typeof(decimal));
            });
            #endregion

            // The rates come back keyed by the index BuildUCParas assigned. They are found through
            // dicUcInfo using the same unit key string.
            Dictionary<long, UnitConvert> dicUCs = AppServiceContext.BDService.GetUnitConvertRateList(this.Context, lstGetUCRateArgs);
            foreach (DynamicObject itemData in dycAllData)// 更新单位转换后的数量
            {
                long materialMasterId = itemData.GetDynamicValue<long>("FMATERIALMASTERID");
                if (!dicMUCInfo.TryGetValue(materialMasterId, out mtrlUCItem))
                {
                    continue;
                }
                // A row is skipped when its key is blank, unknown, or has no rate, and it then
                // keeps its base-unit values.
                string strUCKey = this.GetUcKey(mtrlUCItem);
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(strUCKey) || !dicUcInfo.TryGetValue(strUCKey, out index) ||
                    !dicUCs.TryGetValue(index, out UnitConvert ucItem))
                {
                    continue;
                }
                DataRow newRow = dtUPTemp.NewRow();
                string[] arrUCKeys = strUCKey.Split('|');
                // The unit key is split on '|'. Its third and fourth parts become the row's unit
                // id and unit name.
                newRow["FBASEUNITID"] = arrUCKeys[2];
                newRow["FBASEUNITNAME"] = arrUCKeys[3];
                foreach (string itemKey in lstFields)
                {
                    decimal decValue = itemData.GetDynamicValue<decimal>(itemKey);
                    // Each quantity goes through the rate object's ConvertQty one field at a time.
                    decimal decConvert = ucItem.ConvertQty(decValue);
                    newRow[itemKey] = decConvert;
                }
                newRow["FIDENTITYID"] = itemData["FIDENTITYID"];
                dtUPTemp.Rows.Add(newRow);
                // Updates are flushed every 10,000 rows. For example, 25,000 rows flush at 10,000
                // and 20,000, and the last 5,000 are written after the loop.
                if (dtUPTemp.Rows.Count % 10000 == 0)
                {
                    this.UpdateRptUCQtysByDt(tableName, dtUPTemp, lstFields);
                    dtUPTemp.Rows.Clear();
                }
            }
            // Writes the rows left after the last full batch.
            if (dtUPTemp.Rows.Count > 0)
            {
                this.UpdateRptUCQtysByDt(tableName, dtUPTemp, lstFields);
                dtUPTemp.Rows.Clear();
            }
        }
        #endregion
    }
}
