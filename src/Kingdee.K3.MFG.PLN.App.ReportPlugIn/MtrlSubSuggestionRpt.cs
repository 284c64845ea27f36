/*
 * Builds a material-substitution suggestion report for replace groups in which a main material
 * (FMATERIALTYPE '1') sits alongside substitute materials ('3'). Without a compute id, rows come
 * from live production material lists, outsourcing material lists and planned orders. With one,
 * they come from stored T_PLN_MTRLSUBSUGRPT rows. BuilderReportSqlAndTempTable first lets
 * AnalyzeFilter fill the filter from open parameters or from a parent supply-demand report, then
 * stages rows into a session temp table, and then collapses them into the report table, joining
 * several root bill numbers with ';'. GetReportData later pages that table and fills in
 * auxiliary-property names; the header builders turn the same custom filter into title text.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.MFG.App;
using Kingdee.K3.MFG.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
namespace Kingdee.K3.MFG.PLN.App.ReportPlugIn
{
/// <summary>
/// Server-side data provider for the report. It overrides the base report's initialisation, titles,
/// summary, table building and paging.
/// </summary>
[Description("物料替代建议表服务端取数插件")]
	public class MtrlSubSuggestionRpt : BaseControlRpt
	{
		/// <summary>
		/// Sets the report as a plain, ungrouped report with designer-defined columns.
		/// FormIdFieldName and BillKeyFieldName point at FBILLFORMID and FBILLID, which the final
		/// SQL aliases from the staged form id (FBILLNAME) and bill FID, so each row carries the
		/// bill it came from.
		/// </summary>
		public override void Initialize()
		{
			base.Initialize();
			base.ReportProperty.ReportType = ReportType.REPORTTYPE_NORMAL;
			base.ReportProperty.ReportName = new LocaleValue(ResManager.LoadKDString("物料替代建议报表", "015096000003302", SubSystemType.MFG, new object[0]), base.Context.UserLocale.LCID);
			base.ReportProperty.IsUIDesignerColumns = true;
			base.ReportProperty.IsGroupSummary = false;
			base.ReportProperty.SimpleAllCols = true;
			base.ReportProperty.FormIdFieldName = "FBILLFORMID";
			base.ReportProperty.BillKeyFieldName = "FBILLID";
			base.ReportProperty.DisabledQueryContext = true;
		}

		/// <summary>
		/// Each header value comes from the custom filter. The range builders fall back to a
		/// localized "all" text when neither end is set, and the material builder is called twice:
		/// false for main materials, true for substitutes.
		/// </summary>
		public override ReportTitles GetReportTitles(IRptParams filter)
		{
			ReportTitles reportTitles = new ReportTitles();
			DynamicObject filterObject = filter.FilterParameter.CustomFilter;
			reportTitles.AddTitle("FHeadForeBillNo", this.BuildHeadForeBill(filterObject));
			reportTitles.AddTitle("FHeadMainMtrl", this.BuildMtrlScope(filterObject, false));
			reportTitles.AddTitle("FHeadOrgIds", this.BuildHeadOrg(filterObject));
			reportTitles.AddTitle("FHeadSaleBillNo", this.BuildHeadSaleBill(filterObject));
			reportTitles.AddTitle("FHeadStartDate", this.BuildDate(filterObject));
			reportTitles.AddTitle("FHeadSubMtrl", this.BuildMtrlScope(filterObject, true));
			reportTitles.AddTitle("FHeadMrpBillNo", this.BuildHeadMrpBillNo(filterObject));
			return reportTitles;
		}

		/// <summary>
		/// Only the demand quantity column is totalled. Other numeric columns, such as the selected
		/// quantity, get no summary row.
		/// </summary>
		public override List<SummaryField> GetSummaryColumnInfo(IRptParams filter)
		{
			return new List<SummaryField>
			{
				new SummaryField("FDemandQty", BOSEnums.Enu_SummaryType.SUM)
			};
		}

		/// <summary>
		/// Fills the report table named tableName in two passes: first into a session temp table,
		/// then a grouped copy into tableName. The temp table is dropped at the end, so only
		/// tableName survives for GetReportData.
		/// </summary>
		public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
		{
			base.BuilderReportSqlAndTempTable(filter, tableName);
			// Must run before ComputeId and the material ranges are read below, because it can
			// write both into the custom filter.
			this.AnalyzeFilter(filter);
			using (new SessionScope())
			{
				// Bill types queried when no compute id is given. Each id selects a matching case
				// in GetSelectedField, GetFilterSql and GetJoinTableSql.
				List<string> formIds = new List<string>
				{
					"PRD_PPBOM",
					"SUB_PPBOM",
					"PLN_PLANORDER"
				};
				// The temp table uses the 21-column layout from GetCreateTempTableSql. Both INSERT
				// statements below fill it by position, with no column list.
				string templateTableName = DBUtils.CreateSessionTemplateTable(base.Context, "TM_PLN_MTRLSUBSUGRPT", this.GetCreateTempTableSql());
				// The FENTRYID index serves the SQL Server STUFF subquery, which looks up rows of
				// the temp table by fentryid.
				AppServiceContext.DbUtils.BuildTemplateTableIndexSql(base.Context, templateTableName, "FENTRYID", "IDX_TM_MTRLSUBSUGRPT_ENTRYID");
				StringBuilder stringBuilder = new StringBuilder();
				List<SqlParam> sqlParams;
				// The filter refers to the wrapper alias TY and to the columns FORGID,
				// fdemanddate, FSRCFORMID and FSRCBILLNO, so every inner select must expose them.
				// The same parameter list (@startDate, @endDate) is passed to every INSERT.
				string totalFilter = this.GetTotalFilter(filter, out sqlParams);
				DynamicObject customFilter = filter.FilterParameter.CustomFilter;
				// Copies the four material range bounds into fields. Only the compute-id branch
				// reads those fields; the live branch rebuilds its ranges through GetMtrlFilter.
				this.SetZTMtrlNumber(customFilter);
				// Single quotes are doubled because the id is written into the SQL as a string
				// literal rather than as a parameter.
				string computeId = Convert.ToString(customFilter["ComputeId"]).Replace("'", "''");
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(computeId))
				{
					foreach (string formId in formIds)
					{
						StringBuilder selectSql = new StringBuilder();
						string selectedField = this.GetSelectedField(formId);
						string filterSql = this.GetFilterSql(filter, formId, false);
						string joinTableSql = this.GetJoinTableSql(formId);
						// An empty select list means the form id has no case in GetSelectedField,
						// and that form is skipped. All three ids in the list have a case.
						if (!string.IsNullOrWhiteSpace(selectedField))
						{
							// The WHERE 1=1 lets the AND-prefixed output of GetFilterSql be
							// appended unchanged.
							selectSql.AppendFormat("SELECT {0} FROM {1} WHERE 1=1 {2}", selectedField, joinTableSql, filterSql);
							stringBuilder = new StringBuilder();
							stringBuilder.AppendFormat("INSERT /*+append*/ INTO {0} ", templateTableName);
							// The form id is written as the literal fbillname, replacing the
							// localized META.FNAME picked by the inner select, so the final CASE
							// can map it to a name and FBILLFORMID keeps the raw id. fauxPropName
							// is staged as '' and filled only during paging.
							stringBuilder.AppendFormat("SELECT TY.FID,TY.FENTRYID,TY.fbillno, '{2}' as fbillname,TY.fmtrlname,TY.fmtrlnumber,TY.fmtrlspecial,TY.funitid,\r\n                                    TY.fAuxPropId,'' as fauxPropName,TY.fbomid,TY.fselqty,TY.fmtono,TY.fdemandqty,TY.fdemanddate,TY.fiskey,TY.FREPLACEGROUP,\r\n                                    TY.FREPLACEPRIORITY,TY.FMATERIALTYPE,TY.frootbillno,TY.fparentbillno FROM ({0}) TY WHERE 1=1 {1}", selectSql.ToString(), totalFilter, formId);
							AppServiceContext.DbUtils.Execute(base.Context, stringBuilder.ToString(), sqlParams);
						}
					}
				}
				else
				{
					// Reads pre-computed rows for one compute run. FBILLNO joins bill number and
					// entry sequence, for example FBILLNO PPBOM001 with FBILLSEQ 3 gives
					// PPBOM001/3.
					StringBuilder computeRowsSql = new StringBuilder();
					computeRowsSql.AppendLine(" SELECT T1.FSRCBILLNO,T1.FSRCFORMID,T1.FID,T1.FENTRYID,T1.FORGID,CONCAT(T1.FBILLNO, CONCAT('/', LTRIM(T1.FBILLSEQ))) AS FBILLNO, T1.FFORMID as FBillName, ");
					computeRowsSql.AppendLine(" MT.FNUMBER AS FMtrlNumber,MTL.FNAME AS FMtrlName,MTL.FSPECIFICATION AS FMtrlSpecial,UNIT.FNAME AS FUnitId, ");
					computeRowsSql.AppendLine(" T1.FAUXPROPID,BOM.FNUMBER AS FBomId,T1.FSECQTY AS FSELQTY,T1.FMTONO,T1.FDEMANDQTY,T1.FDEMANDDATE,T1.FISKEY, ");
					computeRowsSql.AppendLine(" T1.FREPLACEGROUP,T1.FREPLACEPRIORITY,T1.FMATERIALTYPE, ");
					// The "/seq" suffix is added only for a non-null, non-zero sequence. For
					// example, SO01 with sequence 0 or NULL gives SO01, and with sequence 2 gives
					// SO01/2. The parent bill number on the next line follows the same rule.
					computeRowsSql.AppendLine(" CONCAT(T1.FSRCBILLNO, CASE ISNULL(T1.FSRCBILLSEQ,0) WHEN 0 THEN '' ELSE CONCAT('/', LTRIM(T1.FSRCBILLSEQ)) END) AS FROOTBILLNO, ");
					computeRowsSql.AppendLine(" CONCAT(T1.FPARENTBILLNO, CASE ISNULL(T1.FPARENTBILLSEQ,0) WHEN 0 THEN '' ELSE CONCAT('/', LTRIM(T1.FPARENTBILLSEQ)) END) AS FPARENTBILLNO ");
					computeRowsSql.AppendLine(" FROM T_PLN_MTRLSUBSUGRPT T1 ");
					// This is an inner join, so a stored row whose material no longer exists in
					// T_BD_MATERIAL is dropped. Names, unit and specification are left joins in
					// the user's locale and may be NULL.
					computeRowsSql.AppendLine(" INNER JOIN T_BD_MATERIAL MT ON MT.FMATERIALID=T1.FMATERIALID ");
					computeRowsSql.AppendFormat(" LEFT JOIN T_BD_MATERIAL_L MTL ON MTL.FMATERIALID=T1.FMATERIALID AND MTL.FLOCALEID={0} ", base.Context.UserLocale.LCID).AppendLine();
					computeRowsSql.AppendFormat(" LEFT JOIN T_BD_UNIT_L UNIT ON UNIT.FUNITID=T1.FUNITID AND UNIT.FLOCALEID={0} ", base.Context.UserLocale.LCID).AppendLine();
					computeRowsSql.AppendLine(" LEFT JOIN T_ENG_BOM BOM ON BOM.FID=T1.FBOMID ");
					// When any main or substitute bound is set, only rows whose FKEY belongs to a
					// replace group that passes both ranges are kept. Without bounds, every row of
					// the compute run is taken.
					if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.BeginZMtrlNumber) || !ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.EndZMtrlNumber) || !ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.BeginTMtrlNumber) || !ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.EndTMtrlNumber))
					{
						computeRowsSql.AppendLine(" INNER JOIN ( ");
						// Yields the FKEY values of rows whose (FID, FREPLACEGROUP) has at least
						// one main-material row within the main range and at least one substitute
						// row within the substitute range, all in the same compute run.
						computeRowsSql.AppendLine("     SELECT DISTINCT TT1.FKEY ");
						computeRowsSql.AppendLine("     FROM T_PLN_MTRLSUBSUGRPT TT1 ");
						computeRowsSql.AppendLine("     INNER JOIN ( --关联主料子查询 ");
						computeRowsSql.AppendLine("         SELECT DISTINCT G1.FID, G1.FREPLACEGROUP ");
						computeRowsSql.AppendLine("         FROM T_PLN_MTRLSUBSUGRPT G1 ");
						computeRowsSql.AppendLine("         INNER JOIN T_BD_MATERIAL TMZ ON TMZ.FMATERIALID=G1.FMATERIALID ");
						// Main-material rows of this compute run. The begin and end bounds below
						// are compared as text against the material number.
						computeRowsSql.AppendFormat("         WHERE G1.FCOMPUTEID='{0}' AND G1.FMATERIALTYPE='1' ", computeId);
						if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.BeginZMtrlNumber))
						{
							computeRowsSql.AppendFormat(" AND TMZ.FNUMBER>='{0}' ", this.BeginZMtrlNumber.Replace("'", "''"));
						}
						if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.EndZMtrlNumber))
						{
							computeRowsSql.AppendFormat(" AND TMZ.FNUMBER<='{0}' ", this.EndZMtrlNumber.Replace("'", "''"));
						}
						computeRowsSql.AppendLine("     ) TZL ON TZL.FID=TT1.FID AND TZL.FREPLACEGROUP=TT1.FREPLACEGROUP ");
						computeRowsSql.AppendLine("     INNER JOIN ( --关联替料子查询 ");
						computeRowsSql.AppendLine("         SELECT DISTINCT G1.FID, G1.FREPLACEGROUP ");
						computeRowsSql.AppendLine("         FROM T_PLN_MTRLSUBSUGRPT G1 ");
						computeRowsSql.AppendLine("         INNER JOIN T_BD_MATERIAL TMT ON TMT.FMATERIALID=G1.FMATERIALID ");
						// Substitute rows of this compute run, with the substitute range applied
						// in the same way.
						computeRowsSql.AppendFormat("         WHERE G1.FCOMPUTEID='{0}' AND G1.FMATERIALTYPE='3' ", computeId);
						if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.BeginTMtrlNumber))
						{
							computeRowsSql.AppendFormat(" AND TMT.FNUMBER>='{0}' ", this.BeginTMtrlNumber.Replace("'", "''"));
						}
						if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.EndTMtrlNumber))
						{
							computeRowsSql.AppendFormat(" AND TMT.FNUMBER<='{0}' ", this.EndTMtrlNumber.Replace("'", "''"));
						}
						computeRowsSql.AppendLine("     ) TTL ON TTL.FID=TZL.FID AND TTL.FREPLACEGROUP=TZL.FREPLACEGROUP ");
						// Joining on FKEY keeps every stored row that shares a qualifying key, not
						// only the main and substitute rows that matched a range.
						computeRowsSql.AppendLine(" ) TZT ON TZT.FKEY=T1.FKEY ");
					}
					computeRowsSql.AppendFormat(" WHERE T1.FCOMPUTEID='{0}' ", computeId).AppendLine();
					stringBuilder = new StringBuilder();
					stringBuilder.AppendFormat("INSERT /*+append*/ INTO {0} ", templateTableName);
					// Here fbillname passes through T1.FFORMID from the stored row, while the live
					// branch substitutes a literal form id.
					stringBuilder.AppendFormat("SELECT TY.FID,TY.FENTRYID,TY.fbillno,TY.fbillname,TY.fmtrlname,TY.fmtrlnumber,TY.fmtrlspecial,TY.funitid,\r\n                                    TY.fAuxPropId,'' as fauxPropName,TY.fbomid,TY.FSELQTY,TY.fmtono,TY.fdemandqty,TY.fdemanddate,TY.fiskey,TY.FREPLACEGROUP,\r\n                                    TY.FREPLACEPRIORITY,TY.FMATERIALTYPE,TY.frootbillno,TY.fparentbillno FROM ({0}) TY WHERE 1=1 {1}", computeRowsSql.ToString(), totalFilter);
					AppServiceContext.DbUtils.Execute(base.Context, stringBuilder.ToString(), sqlParams);
				}
				// Fills the placeholder of the inherited KSQL_SEQ template with GetOrderBy's text.
				// The result is placed in the select list of both final statements below.
				this.KSQL_SEQ = string.Format(this.KSQL_SEQ, this.GetOrderBy());
				if (base.Context.DatabaseType == DatabaseType.MS_SQL_Server)
				{
					stringBuilder = new StringBuilder();
					stringBuilder.AppendLine("/*dialect*/");
					stringBuilder.AppendFormat("SELECT FBILLNAME AS FBILLFORMID, FID AS FBILLID,fbillno, ", new object[0]).AppendLine();
					// Maps the staged form id to a localized bill name. A form id outside the
					// three cases gives NULL, while FBILLFORMID still holds the raw id.
					stringBuilder.AppendFormat(" CASE WHEN FBILLNAME='PRD_PPBOM' THEN N'{0}' ELSE CASE WHEN FBILLNAME='SUB_PPBOM' THEN N'{1}' ELSE CASE WHEN FBILLNAME='PLN_PLANORDER' THEN N'{2}' END END END AS FBillName, ", ResManager.LoadKDString("生产用料清单", "015096000019747", SubSystemType.MFG, new object[0]), ResManager.LoadKDString("委外用料清单", "015096000019748", SubSystemType.MFG, new object[0]), ResManager.LoadKDString("计划订单", "015096000019749", SubSystemType.MFG, new object[0])).AppendLine();
					stringBuilder.AppendFormat("fmtrlname,fmtrlnumber,fmtrlspecial,funitid,", new object[0]);
					stringBuilder.AppendFormat("fAuxPropId,fauxPropName,fbomid,fselqty,fmtono,fdemandqty,fdemanddate,fiskey,FREPLACEGROUP,", new object[0]);
					stringBuilder.AppendFormat("FREPLACEPRIORITY,FMATERIALTYPE,fparentbillno,", new object[0]);
					// The correlated subquery concatenates frootbillno over all temp rows with the
					// same fentryid, fbillname and fid, each prefixed with ';'. STUFF then removes
					// the first character. For example, SO01/1 and FC02/3 become SO01/1;FC02/3.
					stringBuilder.AppendFormat("stuff((select ';'+frootbillno from {2} where fentryid = ty.fentryid and fbillname = ty.fbillname and fid = ty.fid for xml path('')),1,1,'') as frootbillno, \r\n                                        {0} INTO {1} FROM {2} TY ", this.KSQL_SEQ, tableName, templateTableName);
					// The GROUP BY lists every staged column except frootbillno. Rows that differ
					// only in root bill, such as one entry with several reserve links, collapse
					// into one report row.
					stringBuilder.AppendFormat("GROUP BY fid,fentryid,fbillno,fbillname,fmtrlname,fmtrlnumber,fmtrlspecial,funitid,", new object[0]);
					stringBuilder.AppendFormat("fAuxPropId,fauxPropName,fbomid,fselqty,fmtono,fdemandqty,fdemanddate,fiskey,FREPLACEGROUP,", new object[0]);
					stringBuilder.AppendFormat("FREPLACEPRIORITY,FMATERIALTYPE,fparentbillno ", new object[0]);
				}
				else
				{
					stringBuilder = new StringBuilder();
					stringBuilder.AppendLine("/*dialect*/");
					stringBuilder.AppendFormat("CREATE TABLE {0} AS ", tableName);
					stringBuilder.AppendFormat("SELECT FBILLNAME AS FBILLFORMID, FID AS FBILLID, fbillno, ", new object[0]).AppendLine();
					stringBuilder.AppendFormat(" CASE WHEN FBILLNAME='PRD_PPBOM' THEN N'{0}' ELSE CASE WHEN FBILLNAME='SUB_PPBOM' THEN N'{1}' ELSE CASE WHEN FBILLNAME='PLN_PLANORDER' THEN N'{2}' END END END AS FBillName, ", ResManager.LoadKDString("生产用料清单", "015096000019747", SubSystemType.MFG, new object[0]), ResManager.LoadKDString("委外用料清单", "015096000019748", SubSystemType.MFG, new object[0]), ResManager.LoadKDString("计划订单", "015096000019749", SubSystemType.MFG, new object[0])).AppendLine();
					stringBuilder.AppendFormat("fmtrlname,fmtrlnumber,fmtrlspecial,funitid,", new object[0]);
					stringBuilder.AppendFormat("fAuxPropId,fauxPropName,fbomid,fselqty,fmtono,fdemandqty,fdemanddate,fiskey,FREPLACEGROUP,", new object[0]);
					stringBuilder.AppendFormat("FREPLACEPRIORITY,FMATERIALTYPE,fparentbillno,", new object[0]);
					// LISTAGG produces the same ';'-joined list of root bill numbers for each
					// group that the SQL Server branch builds with STUFF.
					stringBuilder.AppendFormat("LISTAGG(frootbillno,';') WITHIN GROUP (order by fid,fentryid )  as frootbillno, \r\n                                        {0} FROM {1} TY ", this.KSQL_SEQ, templateTableName);
					stringBuilder.AppendFormat("GROUP BY fid,fentryid,fbillno,fbillname,fmtrlname,fmtrlnumber,fmtrlspecial,funitid,", new object[0]);
					stringBuilder.AppendFormat("fAuxPropId,fauxPropName,fbomid,fselqty,fmtono,fdemandqty,fdemanddate,fiskey,FREPLACEGROUP,", new object[0]);
					stringBuilder.AppendFormat("FREPLACEPRIORITY,FMATERIALTYPE,fparentbillno ", new object[0]);
				}
				// No parameters are needed here, because the date filter was already applied when
				// the temp table was filled.
				AppServiceContext.DbUtils.Execute(base.Context, stringBuilder.ToString());
				// The temp table is dropped only after tableName has been created from it.
				DBUtils.DropSessionTemplateTable(base.Context, templateTableName);
			}
		}

		/// <summary>
		/// For each of the four filter keys, a present material object supplies its Number. An
		/// absent one leaves the matching field at its current value, which starts as an empty
		/// string and then means no bound.
		/// </summary>
		private void SetZTMtrlNumber(DynamicObject dyFilter)
		{
			DynamicObject beginMtrl = dyFilter["MtrlNumber"] as DynamicObject;
			if (!ObjectUtils.IsNullOrEmpty(beginMtrl))
			{
				this.BeginZMtrlNumber = beginMtrl.GetDynamicValue<string>("Number", null);
			}
			DynamicObject endMtrl = dyFilter["EndMtrlNumber"] as DynamicObject;
			if (!ObjectUtils.IsNullOrEmpty(endMtrl))
			{
				this.EndZMtrlNumber = endMtrl.GetDynamicValue<string>("Number", null);
			}
			DynamicObject beginSubMtrl = dyFilter["SubMtrlNumber"] as DynamicObject;
			if (!ObjectUtils.IsNullOrEmpty(beginSubMtrl))
			{
				this.BeginTMtrlNumber = beginSubMtrl.GetDynamicValue<string>("Number", null);
			}
			DynamicObject endSubMtrl = dyFilter["EndSubMtrl"] as DynamicObject;
			if (!ObjectUtils.IsNullOrEmpty(endSubMtrl))
			{
				this.EndTMtrlNumber = endSubMtrl.GetDynamicValue<string>("Number", null);
			}
		}

		/// <summary>
		/// Builds the column list passed to CreateSessionTemplateTable. The order matters: both
		/// INSERT … SELECT statements in BuilderReportSqlAndTempTable supply values positionally in
		/// exactly this sequence of 21 columns.
		/// </summary>
		private string GetCreateTempTableSql()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendFormat("(", new object[0]);
			stringBuilder.AppendFormat("FID INT,", new object[0]);
			stringBuilder.AppendFormat("FENTRYID INT,", new object[0]);
			stringBuilder.AppendFormat("FBILLNO NVARCHAR(100),", new object[0]);
			stringBuilder.AppendFormat("FBILLNAME NVARCHAR(255),", new object[0]);
			stringBuilder.AppendFormat("FMTRLNAME NVARCHAR(255),", new object[0]);
			stringBuilder.AppendFormat("FMTRLNUMBER NVARCHAR(80),", new object[0]);
			stringBuilder.AppendFormat("FMTRLSPECIAL NVARCHAR(510),", new object[0]);
			stringBuilder.AppendFormat("FUNITID NVARCHAR(80),", new object[0]);
			stringBuilder.AppendFormat("FAUXPROPID INT,", new object[0]);
			stringBuilder.AppendFormat("FAUXPROPNAME NVARCHAR(255),", new object[0]);
			stringBuilder.AppendFormat("FBOMID NVARCHAR(80),", new object[0]);
			stringBuilder.AppendFormat("FSELQTY DECIMAL(23,10),", new object[0]);
			stringBuilder.AppendFormat("FMTONO NVARCHAR(255),", new object[0]);
			stringBuilder.AppendFormat("FDEMANDQTY DECIMAL(23,10),", new object[0]);
			stringBuilder.AppendFormat("FDEMANDDATE DATETIME,", new object[0]);
			stringBuilder.AppendFormat("FISKEY CHAR(1),", new object[0]);
			stringBuilder.AppendFormat("FREPLACEGROUP INT,", new object[0]);
			stringBuilder.AppendFormat("FREPLACEPRIORITY VARCHAR(36),", new object[0]);
			stringBuilder.AppendFormat("FMATERIALTYPE CHAR(1),", new object[0]);
			stringBuilder.AppendFormat("FROOTBILLNO NVARCHAR(100),", new object[0]);
			stringBuilder.AppendFormat("FPARENTBILLNO NVARCHAR(100)", new object[0]);
			stringBuilder.AppendFormat(")", new object[0]);
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Paging is handled by GetThisRptPageData instead of the base implementation.
		/// </summary>
		protected override DataTable GetReportData(string tablename, IRptParams filter)
		{
			return this.GetThisRptPageData(tablename, filter);
		}

		public MtrlSubSuggestionRpt()
		{
		}

		/// <summary>
		/// Returns the inner select list for one bill type. All three share column names, so the
		/// wrapper select and GetTotalFilter can treat them alike. An unknown form id returns an
		/// empty string.
		/// </summary>
		private string GetSelectedField(string formId)
		{
			StringBuilder stringBuilder = new StringBuilder();
			switch (formId)
			{
			case "PRD_PPBOM":
				// The organisation comes from the production organisation, outsourcing
				// organisation or supply organisation, depending on the bill type. T3 supplies the
				// selected-picked quantity.
				stringBuilder.AppendLine("T4.FSRCBILLNO,T4.FSRCFORMID,T0.FPRDORGID AS FORGID,T1.FID,T1.FENTRYID,CONCAT(CONCAT(T0.FBILLNO,'/'),LTRIM(T1.FSEQ)) AS FBillNo,META.FNAME AS FBillName,MT.FNUMBER AS FMtrlNumber,");
				stringBuilder.AppendLine("MTL.FNAME AS FMtrlName,MTL.FSPECIFICATION AS FMtrlSpecial,UNIT.FNAME as FUnitId,T1.FAUXPROPID AS FAuxPropId,");
				stringBuilder.AppendLine("BOM.FNUMBER AS FBomId,T1.FMTONO as FMTONo,T1.FMUSTQTY AS FDemandQty,T3.FSELPICKEDQTY AS FSelQty,T1.FNEEDDATE as FDemandDate,");
				stringBuilder.AppendLine("T1.FISKEYITEM AS FIsKey,T1.FREPLACEGROUP,T2.FREPLACEPRIORITY,T1.FMATERIALTYPE,");
				// The root bill sequence comes from whichever source entry the reserve link T4
				// points to: sales order (T6), forecast (T7), production order (T8), or otherwise
				// the reserve bill (T9). T4 to T9 are left joins defined in GetJoinTableSql.
				stringBuilder.AppendLine("CONCAT(CONCAT(T4.FSRCBILLNO,'/'),LTRIM(CASE T4.FSRCFORMID WHEN 'SAL_SaleOrder' THEN T6.FSEQ ELSE (CASE T4.FSRCFORMID WHEN 'PLN_FORECAST' THEN T7.FSEQ ELSE (CASE T4.FSRCFORMID WHEN 'PRD_MO' THEN T8.FSEQ ELSE T9.FSEQ END) END) END)) AS FRootBillNo,");
				stringBuilder.AppendLine("CONCAT(CONCAT(T4.FPARENTBILLNO,'/'),LTRIM(T5.FSEQ)) AS FParentBillNo");
				break;
			case "SUB_PPBOM":
				stringBuilder.AppendLine("T4.FSRCBILLNO,T4.FSRCFORMID,T0.FSUBORGID AS FORGID,T1.FID,T1.FENTRYID,CONCAT(CONCAT(T0.FBILLNO,'/'),LTRIM(T1.FSEQ)) AS FBillNo,META.FNAME AS FBillName,MT.FNUMBER AS FMtrlNumber,");
				stringBuilder.AppendLine("MTL.FNAME AS FMtrlName,MTL.FSPECIFICATION AS FMtrlSpecial,UNIT.FNAME AS FUnitId,T1.FAUXPROPID AS FAuxPropId,");
				stringBuilder.AppendLine(" BOM.FNUMBER AS FBomId,T1.FMTONO AS FMTONo,T1.FMUSTQTY AS FDemandQty,T3.FSELPICKEDQTY AS FSelQty,T1.FNEEDDATE as FDemandDate,");
				stringBuilder.AppendLine("T1.FISKEYITEM AS FIsKey,T1.FREPLACEGROUP,T2.FREPLACEPRIORITY,T1.FMATERIALTYPE,");
				// Same as the production case, except that the third source checked is the
				// outsourcing request order.
				stringBuilder.AppendLine("CONCAT(CONCAT(T4.FSRCBILLNO,'/'),LTRIM(CASE T4.FSRCFORMID WHEN 'SAL_SaleOrder' THEN T6.FSEQ ELSE (CASE T4.FSRCFORMID WHEN 'PLN_FORECAST' THEN T7.FSEQ ELSE (CASE T4.FSRCFORMID WHEN 'SUB_SUBREQORDER' THEN T8.FSEQ ELSE T9.FSEQ END) END) END)) AS FRootBillNo,");
				stringBuilder.AppendLine("CONCAT(CONCAT(T4.FPARENTBILLNO,'/'),LTRIM(T5.FSEQ)) AS FParentBillNo");
				break;
			case "PLN_PLANORDER":
				stringBuilder.AppendLine("T4.FSRCBILLNO,T4.FSRCFORMID,T0.FSUPPLYORGID AS FORGID,T1.FID,T1.FENTRYID,CONCAT(CONCAT(T0.FBILLNO,'/'),LTRIM(T1.FSEQ)) AS FBillNo,META.FNAME AS FBillName,MT.FNUMBER AS FMtrlNumber,");
				stringBuilder.AppendLine("MTL.FNAME AS FMtrlName,MTL.FSPECIFICATION AS FMtrlSpecial,UNIT.FNAME AS FUnitId,T1.FAUXPROPID AS FAuxPropId,");
				// Planned orders have no selected quantity, so 0 is used. The MTO number, key-item
				// flag and replace group come from the _C table T2 rather than from T1.
				stringBuilder.AppendLine("BOM.FNUMBER AS FBomId,T2.FMTONO AS FMTONo,T1.FMUSTQTY AS FDemandQty,0 AS FSelQty,T1.FDEMANDDATE AS FDemandDate,");
				stringBuilder.AppendLine("T2.FISKEYITEM AS FIsKey,T2.FREPLACEGROUP,T2.FREPLACEPRIORITY,T1.FMATERIALTYPE,");
				stringBuilder.AppendLine("CONCAT(CONCAT(T4.FSRCBILLNO,'/'),LTRIM(CASE T4.FSRCFORMID WHEN 'SAL_SaleOrder' THEN T6.FSEQ ELSE (CASE T4.FSRCFORMID WHEN 'PLN_FORECAST' THEN T7.FSEQ ELSE (CASE T4.FSRCFORMID WHEN 'PRD_MO' THEN T8.FSEQ ELSE T9.FSEQ END) END) END)) AS FRootBillNo,");
				// Planned orders have no parent bill, so an empty string keeps the column present.
				stringBuilder.AppendLine(" CONCAT('','') AS FParentBillNo ");
				break;
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Builds the AND-prefixed condition that keeps an entry T1 only when its bill and replace
		/// group contain a substitute row, a main row within the main material range, and a
		/// substitute row within the substitute range. The range fragments from GetMtrlFilter refer
		/// to alias TM, which each EXISTS joins.
		/// </summary>
		private string GetFilterSql(IRptParams filter, string formId, bool haveComputeId)
		{
			StringBuilder stringBuilder = new StringBuilder();
			DynamicObject filterCustomDynamicObject = filter.FilterParameter.CustomFilter;
			// The begin keys give ">=" bounds and the end keys give "<=" bounds. A missing key
			// gives an empty fragment, so that side is unbounded.
			string mtrlFilter = this.GetMtrlFilter(filterCustomDynamicObject, "MtrlNumber", false);
			string mtrlEndFilter = this.GetMtrlFilter(filterCustomDynamicObject, "EndMtrlNumber", true);
			string subMtrlFilter = this.GetMtrlFilter(filterCustomDynamicObject, "SubMtrlNumber", false);
			string subMtrlEndFilter = this.GetMtrlFilter(filterCustomDynamicObject, "EndSubMtrl", true);
			switch (formId)
			{
			case "PRD_PPBOM":
				// G0 is matched back to T1 by entry id on the closing line. The inner EXISTS
				// clauses correlate on G0's FID and FREPLACEGROUP.
				stringBuilder.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM T_PRD_PPBOMENTRY G0 WHERE EXISTS");
				stringBuilder.AppendLine("(SELECT TOP 1 1 FROM T_PRD_PPBOMENTRY F0 INNER JOIN T_PRD_PPBOMENTRY_C F1 ON F0.FENTRYID = F1.FENTRYID");
				stringBuilder.AppendLine("WHERE F0.FMATERIALTYPE='3' AND G0.FID = F0.FID AND F0.FREPLACEGROUP = G0.FREPLACEGROUP)");
				stringBuilder.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM T_PRD_PPBOMENTRY F0 INNER JOIN T_PRD_PPBOMENTRY_C F1 ON F0.FENTRYID = F1.FENTRYID");
				stringBuilder.AppendLine("INNER JOIN T_BD_MATERIAL TM ON F0.FMATERIALID = TM.FMATERIALID ");
				stringBuilder.AppendFormat("WHERE G0.FID = F0.FID AND F0.FREPLACEGROUP = G0.FREPLACEGROUP AND F0.FMATERIALTYPE='1' {0} {1} ) ", mtrlFilter, mtrlEndFilter);
				stringBuilder.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM T_PRD_PPBOMENTRY F0 INNER JOIN T_PRD_PPBOMENTRY_C F1 ON F0.FENTRYID = F1.FENTRYID");
				stringBuilder.AppendLine("INNER JOIN T_BD_MATERIAL TM ON F0.FMATERIALID = TM.FMATERIALID ");
				stringBuilder.AppendFormat("WHERE G0.FID = F0.FID AND F0.FREPLACEGROUP = G0.FREPLACEGROUP AND F0.FMATERIALTYPE='3' {0} {1} ) ", subMtrlFilter, subMtrlEndFilter);
				stringBuilder.AppendLine("AND T1.FENTRYID = G0.FENTRYID)");
				if (!haveComputeId)
				{
					// When haveComputeId is false, entries whose production order row S0 has
					// status '6' or '7' are excluded. S0 is joined in GetJoinTableSql.
					stringBuilder.AppendLine(" AND S0.FSTATUS NOT IN ('6','7') ");
				}
				break;
			case "SUB_PPBOM":
				stringBuilder.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM T_SUB_PPBOMENTRY G0 WHERE EXISTS");
				stringBuilder.AppendLine("(SELECT TOP 1 1 FROM T_SUB_PPBOMENTRY F0 INNER JOIN T_SUB_PPBOMENTRY_C F1 ON F0.FENTRYID = F1.FENTRYID");
				stringBuilder.AppendLine("WHERE F0.FMATERIALTYPE='3' AND G0.FID = F0.FID AND F0.FREPLACEGROUP = G0.FREPLACEGROUP)");
				stringBuilder.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM T_SUB_PPBOMENTRY F0 INNER JOIN T_SUB_PPBOMENTRY_C F1 ON F0.FENTRYID = F1.FENTRYID");
				stringBuilder.AppendLine("INNER JOIN T_BD_MATERIAL TM ON F0.FMATERIALID = TM.FMATERIALID ");
				stringBuilder.AppendFormat("WHERE G0.FID = F0.FID AND F0.FREPLACEGROUP = G0.FREPLACEGROUP AND F0.FMATERIALTYPE='1' {0} {1} ) ", mtrlFilter, mtrlEndFilter);
				stringBuilder.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM T_SUB_PPBOMENTRY F0 INNER JOIN T_SUB_PPBOMENTRY_C F1 ON F0.FENTRYID = F1.FENTRYID");
				stringBuilder.AppendLine("INNER JOIN T_BD_MATERIAL TM ON F0.FMATERIALID = TM.FMATERIALID ");
				stringBuilder.AppendFormat("WHERE G0.FID = F0.FID AND F0.FREPLACEGROUP = G0.FREPLACEGROUP AND F0.FMATERIALTYPE='3' {0} {1} ) ", subMtrlFilter, subMtrlEndFilter);
				stringBuilder.AppendLine("AND T1.FENTRYID = G0.FENTRYID)");
				if (!haveComputeId)
				{
					// Same status exclusion, applied to the outsourcing request entry joined as
					// S0.
					stringBuilder.AppendLine(" AND S0.FSTATUS NOT IN ('6','7') ");
				}
				break;
			case "PLN_PLANORDER":
				// For planned orders, the replace group lives on the _C table, so the correlation
				// uses G1 and F1 instead of G0 and F0.
				stringBuilder.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM T_PLN_PLBOMENTRY G0 INNER JOIN T_PLN_PLBOMENTRY_C G1 ON G0.FENTRYID = G1.FENTRYID WHERE EXISTS");
				stringBuilder.AppendLine("(SELECT TOP 1 1 FROM T_PLN_PLBOMENTRY F0 INNER JOIN T_PLN_PLBOMENTRY_C F1 ON F0.FENTRYID = F1.FENTRYID");
				stringBuilder.AppendLine("WHERE F0.FMATERIALTYPE='3' AND G0.FID = F0.FID AND F1.FREPLACEGROUP = G1.FREPLACEGROUP)");
				stringBuilder.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM T_PLN_PLBOMENTRY F0 INNER JOIN T_PLN_PLBOMENTRY_C F1 ON F0.FENTRYID = F1.FENTRYID");
				stringBuilder.AppendLine("INNER JOIN T_BD_MATERIAL TM ON F0.FMATERIALID = TM.FMATERIALID ");
				stringBuilder.AppendFormat("WHERE G0.FID = F0.FID AND F1.FREPLACEGROUP = G1.FREPLACEGROUP AND F0.FMATERIALTYPE='1' {0} {1} ) ", mtrlFilter, mtrlEndFilter);
				stringBuilder.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM T_PLN_PLBOMENTRY F0 INNER JOIN T_PLN_PLBOMENTRY_C F1 ON F0.FENTRYID = F1.FENTRYID");
				stringBuilder.AppendLine("INNER JOIN T_BD_MATERIAL TM ON F0.FMATERIALID = TM.FMATERIALID ");
				stringBuilder.AppendFormat("WHERE G0.FID = F0.FID AND F1.FREPLACEGROUP = G1.FREPLACEGROUP AND F0.FMATERIALTYPE='3' {0} {1} ) ", subMtrlFilter, subMtrlEndFilter);
				stringBuilder.AppendLine("AND T1.FENTRYID = G0.FENTRYID)");
				if (!haveComputeId)
				{
					// Keeps planned orders whose release status is '0', '1' or '2'.
					stringBuilder.AppendLine(" AND T0.FRELEASESTATUS IN ('0','1','2')");
				}
				break;
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Returns the FROM clause for one bill type. T0 is the header and T1 the entry; the other
		/// aliases must match those used by GetSelectedField and GetFilterSql.
		/// </summary>
		private string GetJoinTableSql(string formId)
		{
			StringBuilder stringBuilder = new StringBuilder();
			switch (formId)
			{
			case "PRD_PPBOM":
				stringBuilder.AppendLine("T_PRD_PPBOM T0 INNER JOIN T_PRD_PPBOMENTRY T1 ON T0.FID = T1.FID");
				stringBuilder.AppendLine("INNER JOIN T_PRD_MOENTRY_A S0 ON S0.FENTRYID = T0.FMOENTRYID");
				stringBuilder.AppendLine("INNER JOIN T_PRD_PPBOMENTRY_C T2 ON T1.FENTRYID = T2.FENTRYID");
				stringBuilder.AppendLine("INNER JOIN T_PRD_PPBOMENTRY_Q T3 ON T1.FENTRYID = T3.FENTRYID");
				// A left join to the reserve link, so an entry without a link still appears with
				// NULL source data. An entry with several links yields several rows, which the
				// final GROUP BY merges.
				stringBuilder.AppendLine("LEFT JOIN T_PLN_RESERVELINK T4 ON T1.FID = T4.FINTDEMANDID AND T1.FENTRYID = T4.FINTDEMANDENTRYID AND T4.FDEMANDFORMID = 'PRD_PPBOM'");
				stringBuilder.AppendLine("--源单信息");
				// The parent production order entry, used only for the parent bill number.
				stringBuilder.AppendLine("LEFT JOIN T_PRD_MOENTRY T5 ON T4.FINTPARENTENTRYID = T5.FENTRYID AND T4.FPARENTFORMID = 'PRD_MO'");
				stringBuilder.AppendLine("--根需求信息");
				stringBuilder.AppendLine("LEFT JOIN T_SAL_ORDERENTRY T6 ON T4.FSRCFORMID = 'SAL_SaleOrder' AND T4.FINTSRCENTRYID = T6.FENTRYID");
				stringBuilder.AppendLine("LEFT JOIN T_PLN_FORECASTENTRY T7 ON T4.FINTSRCENTRYID = T7.FENTRYID AND T4.FSRCFORMID = 'PLN_FORECAST'");
				stringBuilder.AppendLine("LEFT JOIN T_PRD_MOENTRY T8 ON T4.FINTSRCENTRYID = T8.FENTRYID AND T4.FSRCFORMID = 'PRD_MO'");
				// Each source table is joined only when FSRCFORMID names it, so at most one of T6
				// to T9 is non-null per row.
				stringBuilder.AppendLine("LEFT JOIN T_PLN_RESERVEBILLENTRY T9 ON T4.FINTSRCENTRYID = T9.FENTRYID AND T4.FSRCFORMID = 'PLN_RESERVE'");
				break;
			case "SUB_PPBOM":
				stringBuilder.AppendLine("T_SUB_PPBOM T0 INNER JOIN T_SUB_PPBOMENTRY T1 ON T0.FID = T1.FID");
				stringBuilder.AppendLine("INNER JOIN T_SUB_REQORDERENTRY S0 ON S0.FENTRYID = T0.FSUBREQENTRYID");
				stringBuilder.AppendLine("INNER JOIN T_SUB_PPBOMENTRY_C T2 ON T1.FENTRYID = T2.FENTRYID");
				stringBuilder.AppendLine("INNER JOIN T_SUB_PPBOMENTRY_Q T3 ON T1.FENTRYID = T3.FENTRYID");
				stringBuilder.AppendLine("LEFT JOIN T_PLN_RESERVELINK T4 ON T1.FID = T4.FINTDEMANDID AND T1.FENTRYID = T4.FINTDEMANDENTRYID AND T4.FDEMANDFORMID = 'SUB_PPBOM'");
				stringBuilder.AppendLine(" --源单信息");
				// For outsourcing, the parent and third source is the outsourcing request entry
				// instead of the production order entry.
				stringBuilder.AppendLine("LEFT JOIN T_SUB_REQORDERENTRY T5 ON T4.FINTPARENTENTRYID = T5.FENTRYID AND T4.FPARENTFORMID = 'SUB_SUBREQORDER'");
				stringBuilder.AppendLine("--根需求信息");
				stringBuilder.AppendLine("LEFT JOIN T_SAL_ORDERENTRY T6 ON T4.FSRCFORMID = 'SAL_SaleOrder' AND T4.FINTSRCENTRYID = T6.FENTRYID");
				stringBuilder.AppendLine("LEFT JOIN T_PLN_FORECASTENTRY T7 ON T4.FINTSRCENTRYID = T7.FENTRYID AND T4.FSRCFORMID = 'PLN_FORECAST'");
				stringBuilder.AppendLine(" LEFT JOIN T_SUB_REQORDERENTRY T8 ON T4.FINTSRCENTRYID = T8.FENTRYID AND T4.FSRCFORMID = 'SUB_SUBREQORDER'");
				stringBuilder.AppendLine("LEFT JOIN T_PLN_RESERVEBILLENTRY T9 ON T4.FINTSRCENTRYID = T9.FENTRYID AND T4.FSRCFORMID = 'PLN_RESERVE'");
				break;
			case "PLN_PLANORDER":
				stringBuilder.AppendLine("T_PLN_PLANORDER T0 ");
				stringBuilder.AppendLine("INNER JOIN T_PLN_PLBOMENTRY T1 ON T0.FID = T1.FID ");
				stringBuilder.AppendLine("INNER JOIN T_PLN_PLBOMENTRY_C T2 ON T1.FENTRYID = T2.FENTRYID ");
				stringBuilder.AppendLine(" LEFT JOIN T_PLN_RESERVELINK T4 ON T1.FID = T4.FINTDEMANDID AND T1.FENTRYID = T4.FINTDEMANDENTRYID AND T4.FDEMANDFORMID = 'PLN_PLANORDER' ");
				stringBuilder.AppendLine("--根需求信息");
				stringBuilder.AppendLine("LEFT JOIN T_SAL_ORDERENTRY T6 ON T4.FINTSRCENTRYID = T6.FENTRYID AND T4.FSRCFORMID = 'SAL_SaleOrder' ");
				stringBuilder.AppendLine("LEFT JOIN T_PLN_FORECASTENTRY T7 ON T4.FINTSRCENTRYID = T7.FENTRYID AND T4.FSRCFORMID = 'PLN_FORECAST' ");
				stringBuilder.AppendLine("LEFT JOIN T_PRD_MOENTRY T8 ON T4.FINTSRCENTRYID = T8.FENTRYID AND T4.FSRCFORMID = 'PRD_MO' ");
				stringBuilder.AppendLine("LEFT JOIN T_PLN_RESERVEBILLENTRY T9 ON T4.FINTSRCENTRYID = T9.FENTRYID AND T4.FSRCFORMID = 'PLN_RESERVE' ");
				break;
			}
			// Lookups shared by all bill types. Names and units are read in the user's locale.
			stringBuilder.AppendLine("--基础资料转化为显示信息");
			stringBuilder.AppendLine("LEFT JOIN T_BD_MATERIAL MT ON MT.FMATERIALID = T1.FMATERIALID ");
			stringBuilder.AppendFormat("LEFT JOIN T_BD_MATERIAL_L MTL ON MTL.FMATERIALID = T1.FMATERIALID AND MTL.FLOCALEID = {0} ", base.Context.UserLocale.LCID);
			stringBuilder.AppendFormat("LEFT JOIN T_BD_UNIT_L UNIT ON UNIT.FUNITID = T1.FUNITID AND UNIT.FLOCALEID = {0} ", base.Context.UserLocale.LCID);
			stringBuilder.AppendLine("LEFT JOIN T_ENG_BOM BOM ON BOM.FID = T1.FBOMID ");
			// The localized form name from META is selected but then overridden by the literal
			// form id in the live INSERT.
			stringBuilder.AppendFormat("LEFT JOIN T_META_OBJECTTYPE_L META ON META.FID = T0.FFORMID AND META.FLOCALEID = {0} ", base.Context.UserLocale.LCID);
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Sorts by bill type, bill, replace group and priority, with higher FISKEY values first
		/// within a priority. It is substituted into KSQL_SEQ in BuilderReportSqlAndTempTable.
		/// </summary>
		private string GetOrderBy()
		{
			return " TY.FBillName,TY.fid ASC,TY.FREPLACEGROUP ASC,TY.FREPLACEPRIORITY ASC,TY.FISKEY DESC ";
		}

		private DataTable GetThisRptPageData(string tablename, IRptParams filter)
		{
			// An EndRow of -1 means "from StartRow to the end". For example, StartRow 1 with
			// EndRow 50 gives "BETWEEN 1 AND 50", and StartRow 51 with EndRow -1 gives ">= 51".
			string sql = string.Format(" SELECT * FROM {0} WHERE {1}  {2} ORDER BY {1} ASC ", tablename, base.ReportProperty.IdentityFieldName, (filter.EndRow == -1) ? string.Format(" >={0} ", filter.StartRow) : string.Format(" BETWEEN {0} AND {1} ", filter.StartRow, filter.EndRow));
			DataTable dataTable = AppServiceContext.DbUtils.ExecuteDataSet(base.Context, sql).Tables[0];
			if (dataTable == null || dataTable.Rows.Count == 0)
			{
				return dataTable;
			}
			for (int i = 0; i < dataTable.Rows.Count; i++)
			{
				// Only rows with a positive auxiliary property id get a name lookup, one service
				// call per row. Other rows keep the '' staged earlier.
				long auxPropId = Convert.ToInt64(dataTable.Rows[i]["FAuxPropId"]);
				if (auxPropId > 0L)
				{
					string auxName = AppServiceContext.AuxService.GetAuxName(base.Context, auxPropId, null);
					dataTable.Rows[i]["FAuxPropName"] = auxName;
				}
			}
			return dataTable;
		}

		/// <summary>
		/// An empty organisation selection shows the localized "all organisations" text, even
		/// though GetTotalFilter then limits rows to the user's permitted organisations. Otherwise,
		/// the names are shown in the user's locale, joined with ';'.
		/// </summary>
		private string BuildHeadOrg(DynamicObject dyFilter)
		{
			DynamicObjectCollection searchOrgDynamicCollection = (DynamicObjectCollection)dyFilter["SearchOrg"];
			if (ListUtils.IsEmpty<DynamicObject>(searchOrgDynamicCollection))
			{
				return ResManager.LoadKDString("全部组织", "015096000003303", SubSystemType.MFG, new object[0]);
			}
			return string.Join(";", from e in searchOrgDynamicCollection
			select (((DynamicObject)e["SearchOrg"])["Name"] as LocaleValue)[base.Context.UserLocale.LCID]);
		}

		/// <summary>
		/// Reads the same ForeBill/EndForeDate pair that GetBillFilter uses. With only one end set,
		/// the other side is blank, for example FC001--.
		/// </summary>
		private string BuildHeadForeBill(DynamicObject dyFilter)
		{
			object begin = dyFilter["ForeBill"];
			object end = dyFilter["EndForeDate"];
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(begin) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(end))
			{
				return ResManager.LoadKDString("全部", "015096000002988", SubSystemType.MFG, new object[0]);
			}
			return string.Format("{0}--{1}", begin, end);
		}

		private string BuildHeadSaleBill(DynamicObject dyFilter)
		{
			object begin = dyFilter["SaleBillNo"];
			object end = dyFilter["EndSaleBillNo"];
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(begin) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(end))
			{
				return ResManager.LoadKDString("全部", "015096000002988", SubSystemType.MFG, new object[0]);
			}
			return string.Format("{0}--{1}", begin, end);
		}

		/// <summary>
		/// A missing start date shows DateTime.MinValue and a missing end date shows
		/// DateTime.MaxValue, matching the defaults GetTotalFilter binds. The '/' in the format is
		/// the current culture's date separator.
		/// </summary>
		private string BuildDate(DynamicObject dyFilter)
		{
			object startValue = dyFilter["StartDate"];
			object endValue = dyFilter["EndDate"];
			DateTime startDate = (startValue == null) ? DateTime.MinValue : ((DateTime)startValue);
			DateTime endDate = (endValue == null) ? DateTime.MaxValue : ((DateTime)endValue);
			return string.Format("{0}--{1}", startDate.ToString("yyyy/MM/dd"), endDate.ToString("yyyy/MM/dd"));
		}

		/// <summary>
		/// Shows the Number of each material object, or an empty string for an absent side, for
		/// example M001-- when only the begin material is set.
		/// </summary>
		private string BuildMtrlScope(DynamicObject dyFilter, bool isSub)
		{
			string beginKey = isSub ? "SubMtrlNumber" : "MtrlNumber";
			string endKey = isSub ? "EndSubMtrl" : "EndMtrlNumber";
			object begin = dyFilter[beginKey];
			object end = dyFilter[endKey];
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(begin) && ObjectUtils.IsNullOrEmptyOrWhiteSpace(end))
			{
				return ResManager.LoadKDString("全部", "015096000002988", SubSystemType.MFG, new object[0]);
			}
			string beginNumber = ObjectUtils.IsNullOrEmpty(begin) ? string.Empty : ((DynamicObject)begin)["Number"].ToString();
			string endNumber = ObjectUtils.IsNullOrEmpty(end) ? string.Empty : ((DynamicObject)end)["Number"].ToString();
			return string.Format("{0}--{1}", beginNumber, endNumber);
		}

		private string BuildHeadMrpBillNo(DynamicObject dyFilter)
		{
			// Convert.ToString turns a missing value into an empty string, so a missing bill
			// number gives an empty title.
			return Convert.ToString(dyFilter["MrpBillNo"]);
		}

		/// <summary>
		/// Returns the outer filter on organisation, demand date and source bill. It sets sqlParams
		/// to the two date parameters that the returned text refers to.
		/// </summary>
		private string GetTotalFilter(IRptParams filter, out List<SqlParam> sqlParams)
		{
			StringBuilder stringBuilder = new StringBuilder();
			DynamicObject customFilter = filter.FilterParameter.CustomFilter;
			DynamicObjectCollection searchOrgDynamicCollection = (DynamicObjectCollection)customFilter["SearchOrg"];
			IEnumerable<long> orgIds = new List<long>();
			if (ListUtils.IsEmpty<DynamicObject>(searchOrgDynamicCollection))
			{
				// With no organisation chosen, the organisations the user may access for this
				// report's business object are used instead.
				orgIds = AppServiceContext.PermissionService.GetPermissionOrg(base.Context, new BusinessObject { Id = "PLN_MtrlSubSuggestionRpt" }, "6e44119a58cb4a8e86f6c385e14a17ad");
			}
			else
			{
				orgIds = from o in searchOrgDynamicCollection
				select Convert.ToInt64(o["SearchOrg_Id"]);
			}
			if (!ListUtils.IsEmpty<long>(orgIds))
			{
				// For example, organisations 100 and 101 give " AND TY.FORGID IN (100,101)".
				stringBuilder.AppendFormat(" AND TY.FORGID IN ({0})", string.Join<long>(",", orgIds));
			}
			else
			{
				// An empty organisation set forces a false condition, so the report returns no
				// rows rather than unfiltered ones.
				stringBuilder.AppendFormat(" AND 1=0 ", new object[0]);
			}
			object startValue = customFilter["StartDate"];
			object endValue = customFilter["EndDate"];
			// Null dates widen to DateTime.MinValue and DateTime.MaxValue, so an open end does not
			// restrict the demand date.
			DateTime startDate = (startValue == null) ? DateTime.MinValue : ((DateTime)startValue);
			DateTime endDate = (endValue == null) ? DateTime.MaxValue : ((DateTime)endValue);
			sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@startDate", DbType.DateTime, startDate));
			sqlParams.Add(new SqlParam("@endDate", DbType.DateTime, endDate));
			stringBuilder.AppendLine(" AND TY.fdemanddate >= @startDate AND TY.fdemanddate <= @endDate");
			string billFilter = this.GetBillFilter(customFilter);
			if (!string.IsNullOrWhiteSpace(billFilter))
			{
				// The bill conditions are wrapped in parentheses, because GetBillFilter joins them
				// with OR and they must not break the surrounding AND chain.
				stringBuilder.AppendFormat(" AND ({0})", billFilter);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Turns one material filter object into a comparison on TM.FNumber. An absent object gives
		/// an empty string. For example, isUp true with number M-100 gives " AND TM.FNumber &lt;=
		/// 'M-100'".
		/// </summary>
		private string GetMtrlFilter(DynamicObject dyFilter, string Key, bool isUp)
		{
			object mtrl = dyFilter[Key];
			if (ObjectUtils.IsNullOrEmpty(mtrl))
			{
				return string.Empty;
			}
			return string.Format(" AND TM.FNumber {0} '{1}'", isUp ? "<=" : ">=", Convert.ToString((mtrl as DynamicObject)["Number"]).Replace("'", "''"));
		}

		/// <summary>
		/// Builds one condition per source-bill range that has a bound, and joins them with OR. For
		/// example, with only a sales start of SO10 it returns "(TY.FSRCFORMID = 'SAL_SaleOrder'
		/// AND TY.FSRCBILLNO &gt;= 'SO10')". With no bounds, it returns an empty string.
		/// </summary>
		private string GetBillFilter(DynamicObject filterObject)
		{
			List<string> billFilters = new List<string>();
			object foreBillBegin = filterObject["ForeBill"];
			object foreBillEnd = filterObject["EndForeDate"];
			StringBuilder foreBillSql = new StringBuilder();
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(foreBillBegin) || !ObjectUtils.IsNullOrEmptyOrWhiteSpace(foreBillEnd))
			{
				// Setting a forecast range restricts rows to those whose root source is a
				// forecast. Setting the sales range below does the same for sales orders.
				foreBillSql.AppendFormat("(TY.FSRCFORMID = '{0}'", "PLN_FORECAST");
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(foreBillBegin))
				{
					foreBillSql.AppendFormat(" AND TY.FSRCBILLNO >= '{0}'", foreBillBegin.ToString().Replace("'", "''"));
				}
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(foreBillEnd))
				{
					foreBillSql.AppendFormat(" AND TY.FSRCBILLNO <= '{0}'", foreBillEnd.ToString().Replace("'", "''"));
				}
				foreBillSql.AppendFormat(")", new object[0]);
			}
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(foreBillSql))
			{
				billFilters.Add(foreBillSql.ToString());
			}
			object saleBillBegin = filterObject["SaleBillNo"];
			object saleBillEnd = filterObject["EndSaleBillNo"];
			StringBuilder saleBillSql = new StringBuilder();
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(saleBillBegin) || !ObjectUtils.IsNullOrEmptyOrWhiteSpace(saleBillEnd))
			{
				saleBillSql.AppendFormat("(TY.FSRCFORMID = '{0}'", "SAL_SaleOrder");
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(saleBillBegin))
				{
					saleBillSql.AppendFormat(" AND TY.FSRCBILLNO >= '{0}'", saleBillBegin.ToString().Replace("'", "''"));
				}
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(saleBillEnd))
				{
					saleBillSql.AppendFormat(" AND TY.FSRCBILLNO <= '{0}'", saleBillEnd.ToString().Replace("'", "''"));
				}
				saleBillSql.Append(")");
			}
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(saleBillSql))
			{
				billFilters.Add(saleBillSql.ToString());
			}
			return string.Join(" OR ", billFilters);
		}

		/// <summary>
		/// Writes into the custom filter before the report reads it. Open parameters can set
		/// ComputeId and MrpBillNo. When the report is opened from PLN_MtrlSupplyDemandRpt with a
		/// current row, it copies that report's ComputeId and MrpBillNo and sets the main material
		/// range from the row's material.
		/// </summary>
		private void AnalyzeFilter(IRptParams filter)
		{
			Dictionary<string, object> openParameter = filter.CustomParams["OpenParameter"] as Dictionary<string, object>;
			if (!ListUtils.IsEmpty<KeyValuePair<string, object>>(openParameter))
			{
				DynamicObject customFilter = filter.FilterParameter.CustomFilter;
				if (openParameter.Keys.Contains("ComputeId"))
				{
					customFilter["ComputeId"] = Convert.ToString(openParameter["ComputeId"]);
				}
				if (openParameter.Keys.Contains("ComputerNo"))
				{
					// The open parameter ComputerNo is stored under the filter key MrpBillNo,
					// which BuildHeadMrpBillNo displays.
					customFilter["MrpBillNo"] = Convert.ToString(openParameter["ComputerNo"]);
				}
			}
			if (filter.CustomParams != null && filter.CustomParams.Count > 0 && filter.CustomParams.ContainsKey("ParentFormId") && object.Equals("PLN_MtrlSupplyDemandRpt", filter.CustomParams["ParentFormId"]) && filter.CustomParams.ContainsKey("ParentReportCurrentRow"))
			{
				// The parent filter and current row are cached in fields and fetched only while
				// those fields are still null.
				if (this.dyParentReportFilter == null && filter.CustomParams.ContainsKey("ParentReportFilter"))
				{
					this.dyParentReportFilter = filter.GetParentReportFilter().CustomFilter;
				}
				if (this.dicParentReportCurrentRow == null && filter.CustomParams.ContainsKey("ParentReportCurrentRow"))
				{
					this.dicParentReportCurrentRow = filter.GetParentReportCurrentRow();
				}
				DynamicObject customFilter = filter.FilterParameter.CustomFilter;
				// Values from the parent report's filter overwrite any ComputeId or MrpBillNo set
				// from open parameters above.
				customFilter["ComputeId"] = this.dyParentReportFilter.GetDynamicObjectItemValue("ComputeId", string.Empty);
				customFilter["MrpBillNo"] = this.dyParentReportFilter.GetDynamicObjectItemValue("MrpBillNo", string.Empty);
				if (this.dicParentReportCurrentRow == null)
				{
					return;
				}
				long materialMasterId = Convert.ToInt64(this.dicParentReportCurrentRow["FMATERIALMASTERID"]);
				DynamicObjectType materialType = (AppServiceContext.MetadataService.Load(base.Context, "BD_MATERIAL", true) as FormMetadata).BusinessInfo.GetDynamicObjectType();
				// The materials under this master id, sorted by number ascending and descending,
				// give the first and last material. Using them as begin and end bounds covers
				// every number of that master. ExecuteScalar returns 0 when nothing matches.
				string firstMaterialSql = string.Format("SELECT TOP 1 FMATERIALID FROM T_BD_MATERIAL WHERE FMASTERID = {0} ORDER BY FNUMBER", materialMasterId);
				string lastMaterialSql = string.Format("SELECT TOP 1 FMATERIALID FROM T_BD_MATERIAL WHERE FMASTERID = {0} ORDER BY FNUMBER DESC", materialMasterId);
				long firstMaterialId = DBUtils.ExecuteScalar<long>(base.Context, firstMaterialSql, 0L, new SqlParam[0]);
				long lastMaterialId = DBUtils.ExecuteScalar<long>(base.Context, lastMaterialSql, 0L, new SqlParam[0]);
				DynamicObject firstMaterial = AppServiceContext.ViewService.LoadSingle(base.Context, firstMaterialId, materialType);
				DynamicObject lastMaterial = AppServiceContext.ViewService.LoadSingle(base.Context, lastMaterialId, materialType);
				// Both the object and its _Id are set, because SetZTMtrlNumber, GetMtrlFilter and
				// the title builders read the object's Number.
				customFilter["MtrlNumber"] = firstMaterial;
				customFilter["MtrlNumber_Id"] = firstMaterial.GetDynamicObjectItemValue("Id", 0L);
				customFilter["EndMtrlNumber"] = lastMaterial;
				customFilter["EndMtrlNumber_Id"] = lastMaterial.GetDynamicObjectItemValue("Id", 0L);
			}
		}

		/// <summary>
		/// Number bounds for main materials (Z) and substitutes (T). They are filled by
		/// SetZTMtrlNumber and read only by the compute-id query; an empty string means that side
		/// is unbounded.
		/// </summary>
		private string BeginZMtrlNumber = string.Empty;

		private string EndZMtrlNumber = string.Empty;

		private string BeginTMtrlNumber = string.Empty;

		private string EndTMtrlNumber = string.Empty;

		/// <summary>
		/// The parent supply-demand report's custom filter, cached by AnalyzeFilter.
		/// </summary>
		private DynamicObject dyParentReportFilter;

		/// <summary>
		/// The parent report's current row, keyed by column name. AnalyzeFilter reads
		/// FMATERIALMASTERID from it.
		/// </summary>
		private Dictionary<string, object> dicParentReportCurrentRow;
	}
}
