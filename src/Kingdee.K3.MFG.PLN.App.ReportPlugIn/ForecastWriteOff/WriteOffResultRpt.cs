/*
 * Builds the forecast write-off result report. Initialize sets the report's properties, the
 * bill-link column names and the decimal control. BuilderReportSqlAndTempTable then runs one
 * SELECT ... INTO statement that fills the platform-supplied temp table. That statement joins
 * T_PLN_WRITEOFF rows to material, unit, customer and forecast data, and the custom filter is
 * turned into its WHERE clause. GetReportTitles reads the same custom filter to build the title
 * lines shown above the grid.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.MFG.App;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Kingdee.K3.MFG.PLN.App.ReportPlugIn.WriteOff
{
    /// <summary>
    /// 预测冲销结果
    /// </summary>
    [Description("冲销结果表服务端插件"), DisplayName("冲销结果表")]
    public class WriteOffResultRpt : BaseControlRpt
    {
        /// <summary>
        /// 设置报表属性
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            // A normal, ungrouped report whose columns come from the UI designer. The three bill
            // field names must match the aliases foformid, fobilltypeid and foid produced by
            // GetSelectFieldSQL, so that a row can link to its forecast bill.
            this.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
            this.ReportProperty.ReportName = new LocaleValue(ResManager.LoadKDString("预测冲销结果表", "015096000002994", SubSystemType.MFG, new object[0]), this.Context.UserLocale.LCID);
            this.ReportProperty.IsUIDesignerColumns = true; //使用界面设计器自定义的列。
            this.ReportProperty.IsGroupSummary = false;
            this.ReportProperty.SimpleAllCols = true;
            this.ReportProperty.FormIdFieldName = "foformid";
            this.ReportProperty.BillTypeFieldName = "fobilltypeid";
            this.ReportProperty.BillKeyFieldName = "foid";
            // Registers the per-row precision control for the quantity columns. It reads the
            // fprecision column selected in GetSelectFieldSQL.
            SetDecimalControl();
        }

        /// <summary>
        /// 获取报表标题头
        /// </summary>
        /// <param name="filter">过滤条件</param>
        /// <returns></returns>
        public override ReportTitles GetReportTitles(IRptParams filter)
        {
            DynamicObject filterParam = filter.FilterParameter.CustomFilter;
            // Title building only needs the filter object. An empty organization yields an empty
            // title set.
            return BuildRptTitle(filter);
        }

        /// <summary>
        /// 生成报表取数临时表
        /// </summary>
        /// <param name="filter">过滤条件</param>
        /// <param name="tableName">已经存在的报表临时表名</param>
        public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
            StringBuilder strSql = new StringBuilder();
            // Fills the placeholder in the inherited KSQL_SEQ expression with t1.FId. The result
            // is appended as an extra column after the selected fields.
            KSQL_SEQ = string.Format(KSQL_SEQ, "t1.FId");
            strSql.AppendLine(" select ");
            strSql.AppendLine(GetSelectFieldSQL(filter));
            // The final statement has the form "select <fields> , <seq> INTO <tableName> from ...
            // where ...". The platform gives the table name, and this statement creates and fills
            // that table in one step.
            strSql.AppendLine(string.Format(" , {0} INTO {1} {2} ", KSQL_SEQ, tableName, GetFromWhereSQL(filter)));
            AppServiceContext.DbUtils.Execute(this.Context, strSql.ToString());
        }

        #region 私有方法

        /// <summary>
        /// 查询报表数据的SQL
        /// </summary>
        /// <returns></returns>
        protected string GetSelectFieldSQL(IRptParams filter)
        {
            StringBuilder strSql = new StringBuilder();
            // distinct collapses identical result rows, so a write-off record repeated by the
            // joins appears once.
            strSql.Append(" distinct t1.FId");
            strSql.Append(",t1.FSoNo");
            strSql.Append(",t5.fname FCustId");
            // A sequence of 0 is returned as null, so the cell shows blank instead of 0.
            // FFoEntrySeq below is handled the same way.
            strSql.Append(",case when t1.FSoEntrySeq=0 then null else t1.FSoEntrySeq end FSoEntrySeq");
            // Maps the one-letter status code to a localized label. For example, 'C' becomes the
            // "已审核" text and 'A' becomes "创建". Any other code, including null, yields an empty
            // string. The column keeps the name FSoDocumentStatus.
            strSql.AppendFormat(",case when t1.{0}='C' then '{1}' when t1.{0}='A' then '{2}' when t1.{0}='B' then '{3}'  when t1.{0}='D' then '{4}' else '' end {0}"
                ,"FSoDocumentStatus"
                ,ResManager.LoadKDString("已审核", "015096000002995", SubSystemType.MFG, new object[0])
                ,ResManager.LoadKDString("创建", "015096000002996", SubSystemType.MFG, new object[0])
                ,ResManager.LoadKDString("审核中", "015096000002997", SubSystemType.MFG, new object[0])
                ,ResManager.LoadKDString("重新审核", "015096000002998", SubSystemType.MFG, new object[0]));
            strSql.Append(",t1.FFoNo");
            strSql.Append(",case when t1.FFoEntrySeq=0 then null else t1.FFoEntrySeq end FFoEntrySeq");
            strSql.Append(",t3.fname FMaterialName");
            strSql.Append(",t2.Fnumber FMaterialNo");
            strSql.Append(",t3.fspecification FSpecification");
            strSql.Append(",t4.fname FBaseUnitId");
            // The base unit's decimal precision. SetDecimalControl names it as the precision
            // source for each quantity column.
            strSql.Append(",t6.fprecision "); //获取基本单位的精度
            strSql.Append(",t1.FWriteOffQty");
            strSql.Append(",t1.FUnWriteOffSoQty");
            strSql.Append(",t1.FUnWriteOffFoQty");
            strSql.Append(",t1.FExcuteQty");
            strSql.Append(",t1.FDeliCommitQty");
            strSql.Append(",t1.FDemandDate");
            // Forecast bill form, bill type and id for drill-through. Because t7 is left joined,
            // these are null when the write-off row has no matching forecast.
            strSql.Append(",t7.fformid foformid,t7.fbilltypeid fobilltypeid,t7.fid foid ");

            return strSql.ToString();
        }

        /// <summary>
        /// 对应表数据来源SQL
        /// </summary>
        /// <returns></returns>
        protected string GetFromWhereSQL(IRptParams filter)
        {
            StringBuilder sql = new StringBuilder();

            sql.AppendLine("from T_PLN_WRITEOFF t1 ");
            // The inner joins on t_bd_material and t_bd_unit drop write-off rows whose material or
            // base unit has no master record. The other joins are left joins and keep the row.
            sql.AppendLine("inner join t_bd_material t2 on t1.FMaterialId=t2.fmaterialid ");
            // Localized names are matched on the user's LCID. A missing translation gives a null
            // name but keeps the row.
            sql.AppendFormat("left join t_bd_material_l t3 on t1.FMaterialId=t3.fmaterialid and t3.flocaleid='{0}' ", this.Context.UserLocale.LCID.ToString());
            sql.AppendFormat("left join t_bd_unit_l t4 on t4.funitid=t1.FBaseUnitId and t4.flocaleid='{0}' ", this.Context.UserLocale.LCID.ToString());
            sql.AppendLine(" inner join t_bd_unit t6 on t6.funitid =t1.FBaseUnitId ");
            sql.AppendFormat(" left join t_bd_customer_l t5 on t5.fcustid=t1.FCustId and t5.flocaleid='{0}' ", this.Context.UserLocale.LCID.ToString());
            sql.AppendLine(" left join t_pln_forecast t7 on t1.ffoid=t7.fid ");
            // t8 is joined only so that GetFilterString can test the forecast entry's FStartDate
            // and FEndDate.
            sql.AppendLine(" left join t_pln_forecastentry t8 on t1.ffoentryid=t8.fentryid ");

            // 过滤条件
            sql.AppendLine(GetFilterString(filter));

            return sql.ToString();
        }

        /// <summary>
        /// 构建标题头
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private ReportTitles BuildRptTitle(IRptParams filter)
        {
            ReportTitles reportTitles = new ReportTitles();
            DynamicObject customFilter = filter.FilterParameter.CustomFilter;
            var orgObj = (DynamicObject)customFilter["FOrgId"];
            if (orgObj == null)
            {
                // Without an organization no titles are added at all, not even the date or number
                // ranges.
                return reportTitles;
            }

            reportTitles.AddTitle("FOrgId", Convert.ToString(orgObj["Number"]) + "(" + Convert.ToString(orgObj["Name"]) + ")");
            reportTitles.AddTitle("FDeliveryDate", this.GetDateTitleScope(customFilter, "DeliveryStartDate", "DeliveryEndDate"));
            reportTitles.AddTitle("FFoStartDate", this.GetDateTitleScope(customFilter, "FoBeginStartDate", "FoBeginEndDate"));
            reportTitles.AddTitle("FFoEndDate", this.GetDateTitleScope(customFilter, "FoEndStartDate", "FoEndEndDate"));
            reportTitles.AddTitle("FMaterialScope", this.GetTitleScope((DynamicObject)customFilter["MaterialBegin"], (DynamicObject)customFilter["MaterialEnd"]));
            reportTitles.AddTitle("FSoScope", this.GetTitleScope(Convert.ToString(customFilter["SoNoBegin"]), Convert.ToString(customFilter["SoNoEnd"])));
            reportTitles.AddTitle("FFoScope", this.GetTitleScope(Convert.ToString(customFilter["FoNoBegin"]), Convert.ToString(customFilter["FoNoEnd"])));
            return reportTitles;
        }

        /// <summary>
        /// 构建过滤条件
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private string GetFilterString(IRptParams filter)
        {
            StringBuilder strString = new StringBuilder();
            DynamicObject customFilter = filter.FilterParameter.CustomFilter;
            long orgid = Convert.ToInt64(customFilter["FOrgId_Id"]);
            if (orgid == 0)
            {
                // With no organization selected the clause "where 1=0" is returned, so the report
                // fills with no rows, and no other filter is applied.
                strString.AppendLine(" where 1=0 ");
                return strString.ToString();
            }
            strString.AppendFormat(" where  t1.FWriteOffOrgId = {0}", orgid);

            //起始交货日期
            if (customFilter["DeliveryStartDate"] != null)
            {
                // Each date bound also lets rows with a null date through. For example, a start
                // date filter still keeps write-offs that have no FDemandDate.
                strString.AppendLine(String.Format(" and (t1.FDemandDate >= {0} or t1.FDemandDate is null ) ", GetKsqlDatetime(Convert.ToDateTime(customFilter["DeliveryStartDate"]))));
            }

            //截至交货日期
            if (customFilter["DeliveryEndDate"] != null)
            {
                strString.AppendLine(String.Format(" and (t1.FDemandDate <= {0} or t1.FDemandDate is null ) ", GetKsqlDatetime(Convert.ToDateTime(customFilter["DeliveryEndDate"]))));
            }

            //起始计划开始日期
            if (customFilter["FoBeginStartDate"] != null)
            {
                // These bounds test the forecast entry's plan dates through t8. Rows with no
                // forecast entry have null dates and therefore pass.
                strString.AppendLine(String.Format(" and (t8.FStartDate >= {0} or t8.FStartDate is null ) ", GetKsqlDatetime(Convert.ToDateTime(customFilter["FoBeginStartDate"]))));
            }

            //截至计划开始日期
            if (customFilter["FoBeginEndDate"] != null)
            {
                strString.AppendLine(String.Format(" and (t8.FStartDate <= {0} or t8.FStartDate is null ) ", GetKsqlDatetime(Convert.ToDateTime(customFilter["FoBeginEndDate"]))));
            }

            //起始计划完工日期
            if (customFilter["FoEndStartDate"] != null)
            {
                strString.AppendLine(String.Format(" and (t8.FEndDate >= {0} or t8.FEndDate is null ) ", GetKsqlDatetime(Convert.ToDateTime(customFilter["FoEndStartDate"]))));
            }

            //截至计划完工日期
            if (customFilter["FoEndEndDate"] != null)
            {
                strString.AppendLine(String.Format(" and (t8.FEndDate <= {0} or t8.FEndDate is null ) ", GetKsqlDatetime(Convert.ToDateTime(customFilter["FoEndEndDate"]))));
            }

            //销售订单号开始
            if (Convert.ToString(customFilter["SoNoBegin"]).Trim() != string.Empty)
            {
                // Order numbers are compared as strings, so under an ordinary collation 'SO10'
                // sorts before 'SO9'. Single quotes are doubled so the value stays inside the SQL
                // literal.
                strString.AppendFormat(" and t1.FSoNo >='{0}'", Convert.ToString(customFilter["SoNoBegin"]).Trim().Replace("'", "''"));
            }
            //销售订单号结束
            if (Convert.ToString(customFilter["SoNoEnd"]).Trim() != string.Empty)
            {
                strString.AppendFormat(" and t1.FSoNo <='{0}'", Convert.ToString(customFilter["SoNoEnd"]).Trim().Replace("'", "''"));
            }

            //预测单号开始
            if (Convert.ToString(customFilter["FoNoBegin"]).Trim() != string.Empty)
            {
                strString.AppendFormat(" and t1.FFoNo >='{0}'", Convert.ToString(customFilter["FoNoBegin"]).Trim().Replace("'", "''"));
            }
            //预测单号结束
            if (Convert.ToString(customFilter["FoNoEnd"]).Trim() != string.Empty)
            {
                strString.AppendFormat(" and t1.FFoNo <='{0}'", Convert.ToString(customFilter["FoNoEnd"]).Trim().Replace("'", "''"));
            }

            // Material bounds are lookup objects rather than text. Only their Number value takes
            // part in the range test on t2.fnumber.
            var materialBegin = (DynamicObject)customFilter["MaterialBegin"];
            var materialEnd = (DynamicObject)customFilter["MaterialEnd"];

            //物料编号开始
            if (GetDataByKey(materialBegin, "Number").Length > 0)
            {
                strString.AppendFormat(" and t2.fnumber >='{0}'", GetDataByKey(materialBegin, "Number").Replace("'", "''"));
            }
            //物料编号结束
            if (GetDataByKey(materialEnd, "Number").Length > 0)
            {
                strString.AppendFormat(" and t2.fnumber <='{0}'", GetDataByKey(materialEnd, "Number").Replace("'", "''"));
            }

            return strString.ToString();
        }

        /// <summary>
        /// Pairs each of the five quantity columns with the fprecision column, so each row's
        /// quantities use the precision of that row's base unit.
        /// </summary>
        private void SetDecimalControl()
        {
            var decLst = new List<DecimalControlField>();
            var decField = new DecimalControlField { ByDecimalControlFieldName = "FWriteOffQty", DecimalControlFieldName = "fprecision" };
            decLst.Add(decField);
            decField = new DecimalControlField { ByDecimalControlFieldName = "FUnWriteOffSoQty", DecimalControlFieldName = "fprecision" };
            decLst.Add(decField);
            decField = new DecimalControlField { ByDecimalControlFieldName = "FUnWriteOffFoQty", DecimalControlFieldName = "fprecision" };
            decLst.Add(decField);
            decField = new DecimalControlField { ByDecimalControlFieldName = "FExcuteQty", DecimalControlFieldName = "fprecision" };
            decLst.Add(decField);
            decField = new DecimalControlField { ByDecimalControlFieldName = "FDeliCommitQty", DecimalControlFieldName = "fprecision" };
            decLst.Add(decField);

            this.ReportProperty.DecimalControlFieldList = decLst;
        }

        #endregion
    }
}
