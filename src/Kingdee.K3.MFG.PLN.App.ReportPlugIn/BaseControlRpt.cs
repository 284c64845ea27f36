/*
 * Gathers helpers shared by report plug-ins derived from this service: title text for filter
 * ranges, strategy codes from a computation plan's flags, display text for auxiliary properties
 * and stock locations, unit conversion preparation, and SQL over MRP supply rows. The two
 * protected dictionaries act as per-instance caches. GetAuxProp fills dctAuxVal, and GetStockLoc
 * passes distinct location ids from a temp table to GetStockLocMap, which fills dctLocVal. Both
 * skip ids already cached, so repeated calls only add new entries. For unit conversion,
 * GetMtrlUCInfoById loads unit data for material ids (such as those from GetMtrlIdByTableName),
 * and BuildUCParas uses GetUcKey to build one conversion request per distinct key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Contracts.Report;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.SqlBuilder;
using System.Data;
using Kingdee.BOS.Contracts;
using Kingdee.K3.Core.MFG.EntityHelper;
using static Kingdee.BOS.Context;
using Kingdee.BOS.Core.Metadata.QueryElement;
using Kingdee.BOS.Orm;
using Kingdee.K3.MFG.App;
using Kingdee.K3.MFG.Contracts;
using Kingdee.BOS.App;
using Kingdee.K3.MFG.Contracts.PLN;
using Kingdee.K3.Core.BD.ServiceArgs;
using Kingdee.BOS.Core.List;
using Kingdee.K3.BD.ServiceHelper;
using System.Collections;
using System.Transactions;


namespace Kingdee.K3.MFG.PLN.App.ReportPlugIn
{
    /// <summary>
    /// 报表插件基础服务
    /// 对报表中的一些基础服务方法进行归集实现，便于报表批量统一加载
    /// </summary>
    public class BaseControlRpt : SysReportBaseService
    {
        /// <summary>
        /// Cache from auxiliary property id to its value texts joined by ';'. It is filled by
        /// GetAuxProp and no method of this class clears it, so entries last for the life of the
        /// instance.
        /// </summary>
        protected Dictionary<long, string> dctAuxVal = new Dictionary<long, string>();
        /// <summary>
        /// Cache from stock location id (FID in T_BAS_FLEXVALUESDETAIL) to the localized names of
        /// its values joined by ';'. It is filled by GetStockLocMap and is not cleared by any
        /// method here.
        /// </summary>
        protected Dictionary<long, string> dctLocVal = new Dictionary<long, string>();
        protected Boolean MTOINVEmptyMapAny
        {
            get;
            set;
        }

        /// <summary>
        /// 根据指定的数据包和属性值，获得属性值的字符串描述
        /// </summary>
        /// <param name="dy">数据包</param>
        /// <param name="key">属性名称</param>
        /// <returns>属性值</returns>
        protected string GetDataByKey(DynamicObject dy, string key)
        {
            // A null packet, a null value and whitespace-only text all return the empty string, so
            // callers can test Length > 0 instead of checking for null.
            if (dy != null
                && dy[key] != null
                && (!string.IsNullOrWhiteSpace(dy[key].ToString())))
            {
                return dy[key].ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// 根据两个数据源，获得帅选范围 From - To
        /// </summary>
        /// <param name="from">from数据源</param>
        /// <param name="to">to数据源</param>
        protected string GetTitleScope(DynamicObject from, DynamicObject to)
        {
            string rpt = string.Empty;

            // Each end counts as present only when its Number is non-blank. Name is not checked,
            // so a packet with number M01 and no name prints as 'M01()'. With from M01 (Bolt) and
            // to M09 (Nut), the result is 'M01(Bolt)--M09(Nut)'.
            if (this.GetDataByKey(from, "Number").Length > 0
                && this.GetDataByKey(to, "Number").Length > 0)
            {
                // 物料编码1(物料名称1)--物料编码2(物料名称2)
                rpt = string.Format("{0}({1})", this.GetDataByKey(from, "Number"), this.GetDataByKey(from, "Name"));
                rpt += "--";
                rpt += string.Format("{0}({1})", this.GetDataByKey(to, "Number"), this.GetDataByKey(to, "Name"));
            }
            else if (this.GetDataByKey(from, "Number").Length > 0)
            {
                // 物料编码1(物料名称1)--
                rpt = string.Format("{0}({1})", this.GetDataByKey(from, "Number"), this.GetDataByKey(from, "Name"));
                rpt += "--";
            }
            else if (this.GetDataByKey(to, "Number").Length > 0)
            {
                // --物料编码2(物料名称2)
                rpt = "--";
                rpt += string.Format("{0}({1})", this.GetDataByKey(to, "Number"), this.GetDataByKey(to, "Name"));
            }
            else
            {
                // 全部
                rpt = ResManager.LoadKDString("全部", "015096000002988", SubSystemType.MFG);
            }

            return rpt;
        }

        /// <summary>
        /// 根据两个数据源，获得帅选范围 From - To
        /// </summary>
        /// <param name="from">from数据源</param>
        /// <param name="to">to数据源</param>
        protected string GetTitleScope(string from, string to)
        {
            string rpt = string.Empty;

            // Same layout as the packet overload but on plain strings. Callers must pass empty
            // strings, not null, for a missing end because Length is read directly. For example,
            // from '' and to 'B' gives '--B'.
            if (from.Length > 0 && to.Length > 0)
            {
                rpt = string.Format("{0}--{1}", from, to);
            }
            else if (from.Length > 0)
            {
                rpt = string.Format("{0}--", from);
            }
            else if (to.Length > 0)
            {
                rpt = string.Format("--{0}", to);
            }
            else
            {
                // 全部
                rpt = ResManager.LoadKDString("全部", "015096000002988", SubSystemType.MFG);
            }

            return rpt;
        }

        /// <summary>
        /// 根据筛选创建日期的条件获取报表标题范围
        /// </summary>
        /// <param name="dyFilter">查询过滤条件</param>
        /// <param name="startDateString">开始过滤条件键值</param>
        /// <param name="endDateString">结束过滤条件键值</param>
        protected string GetDateTitleScope(DynamicObject dyFilter, string startDateString, string endDateString)
        {
            string rpt = string.Empty;

            // A missing start falls back to DateTime.MinValue and a missing end to
            // DateTime.MaxValue, so an open range still prints both ends. ToShortDateString
            // formats each date in the current thread culture.
            rpt += dyFilter.GetDynamicObjectItemValue<DateTime>(startDateString, DateTime.MinValue).ToShortDateString();
            rpt += ResManager.LoadKDString(" 至 ", "015096000002989", SubSystemType.MFG);
            rpt += dyFilter.GetDynamicObjectItemValue<DateTime>(endDateString, DateTime.MaxValue).ToShortDateString();

            return rpt;
        }

        /// <summary>
        /// 获得时间的Ksql类型
        /// </summary>
        /// <param name="dateTime">时间</param>
        protected string GetKsqlDatetime(DateTime dateTime)
        {
            // Wraps the value as a {ts '...'} timestamp literal for use inside SQL text. HH gives
            // the 24-hour hour, so a time of five past two in the afternoon renders as 14:05:00.
            return "{ts" + " '" + (dateTime.ToString("yyyy-MM-dd HH:mm:ss")) + "'}";
        }

        /// <summary>
        /// 获得计算方案计算方式
        /// </summary>
        protected List<string> GetPlanStrategys(string computeId)
        {
            List<string> rpt = new List<string>();

            string isMrp = string.Empty,
                isMps = string.Empty;

            // The computation id goes in as a parameter. The plan row holds one flag column for
            // MPS and one for MRP.
            string sql = @" SELECT FISMPSPLAN, FISMRPPLAN FROM T_MRP_COMPUTEBILL WHERE FID=@ComputeId ";
            SqlParam planParam = new SqlParam("ComputeId", KDDbType.AnsiString, computeId);
            DynamicObject plan = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, planParam)
               .FirstOrDefault();

            // When no plan row is found, both flags stay empty and control reaches the final
            // branch below.
            if (!ObjectUtils.IsNullOrEmpty(plan))
            {
                isMrp = plan.GetDynamicValue<string>("FISMRPPLAN", null);
                isMps = plan.GetDynamicValue<string>("FISMPSPLAN", null);
            }

            // An MPS-only plan yields ['0'] and an MRP-only plan yields ['1']. Both flags set,
            // neither set, or a missing plan all yield ['0','1']. For example, FISMPSPLAN '1' with
            // FISMRPPLAN '0' returns ['0'].
            if (isMps == "1" && isMrp != "1")
            {
                rpt.Add("0");
            }
            else if (isMrp == "1" && isMps != "1")
            {
                rpt.Add("1");
            }
            else
            {
                rpt.Add("0");
                rpt.Add("1");
            }

            return rpt;
        }

        /// <summary>
        /// 通过计算附表获得计算附属属性
        /// </summary>
        /// <param name="tmpTblName">临时表名</param>
        /// <param name="billIdField">单据ID字段</param>
        /// <param name="entityOrm">实体ORM映射,默认为Entity</param>
        protected void GetAuxProp(string tmpTblName, string billIdField, string formId, string entityOrm = "Entity")
        {
            // Collects ids of bills in the temp table whose rows carry an auxiliary property. It
            // then loads only those bills' FAuxPropId field through the form metadata and turns
            // each property packet not yet cached into display text.
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine(string.Format(" SELECT DISTINCT {0} FROM {1} WHERE FAUXPROPID>0 "
                , billIdField, tmpTblName));

            // Rows whose property is already cached are excluded, so a repeated call only loads
            // bills with new properties. The keys are long values, so they join directly into the
            // IN list.
            if (dctAuxVal.Keys.Count() > 0)
            {
                sbSql.AppendLine(string.Format(" AND FAUXPROPID NOT IN ({0}) "
                    , string.Join(",", dctAuxVal.Keys)));
            }

            DynamicObjectCollection dyField = AppServiceContext.DBService.ExecuteDynamicObject(this.Context, sbSql.ToString());
            // An empty result ends the call and leaves the cache unchanged.
            if (dyField != null && dyField.Count() == 0)
            {
                return;
            }

            // The bill ids stay as raw objects because LoadData is given an object array.
            List<object> lstBillId = dyField.Select(s => s.GetDynamicObjectItemValue<object>(billIdField,
                 null)).ToList();
            FormMetadata meta = AppServiceContext.MetadataService.Load(this.Context, formId, true) as FormMetadata;

            // The sub business info is limited to FAuxPropId, so the loaded packets carry only
            // that field's entry data. LoadReferenceObject is then run on them so that AuxPropId
            // can be read as a packet below.
            BusinessInfo auxInfo = meta.BusinessInfo.GetSubBusinessInfo(new List<string>() { "FAuxPropId" });
            IEnumerable<DynamicObject> dyAux = MFGDataManagerUtil.LoadData(this.Context, lstBillId.ToArray(),
                auxInfo.GetDynamicObjectType()).OfType<DynamicObject>();
            AppServiceContext.DBService.LoadReferenceObject(this.Context, dyAux.ToArray(), auxInfo.GetDynamicObjectType(), true);

            foreach (var item in dyAux)
            {
                // entityOrm must name the entry collection that holds FAuxPropId on this form. It
                // defaults to 'Entity'.
                DynamicObjectCollection entitys = item.GetDynamicObjectItemValue<DynamicObjectCollection>(entityOrm,
                     null);
                foreach (var entity in entitys)
                {
                    long auxId = entity.GetDynamicObjectItemValue<long>("AuxPropId_Id", 0);
                    List<string> lstVals = new List<string>();

                    // An id already cached is skipped. This also keeps Dictionary.Add from meeting
                    // a duplicate key when two entries share one property.
                    if (auxId != 0 && !dctAuxVal.Keys.Contains(auxId))
                    {
                        DynamicObject dyFZ = entity.GetDynamicObjectItemValue<DynamicObject>("AuxPropId", null);
                        if (dyFZ != null)
                        {
                            foreach (var fz in dyFZ.DynamicObjectType.Properties)
                            {
                                // Property names are tested in upper case by substring, so any
                                // name containing 'ID', such as MATERIALID, is left out, as is
                                // OPCODE. Only value fields reach the text.
                                if (fz.Name.ToUpperInvariant().IndexOf("ID") >= 0 || fz.Name.ToUpperInvariant() == "OPCODE")
                                {
                                    continue;
                                }
                                // A property holding a packet is a referenced value, and its
                                // FDataValue is shown. Otherwise the raw value is used.
                                DynamicObject dyFzEnum = dyFZ.GetDynamicObjectItemValue<DynamicObject>(fz.Name, null);
                                if (dyFzEnum != null)
                                {
                                    lstVals.Add(Convert.ToString(dyFzEnum.GetDynamicObjectItemValue<object>("FDataValue", null)));
                                }
                                else
                                {
                                    object fzVal = dyFZ.GetDynamicObjectItemValue<object>(fz.Name, null);
                                    if (fzVal != null)
                                    {
                                        // Booleans become localized yes/no text instead of
                                        // True/False. Other values are kept only when their
                                        // trimmed text is non-empty, but they are added untrimmed.
                                        if (fzVal.GetType().Name.ToUpperInvariant() == "BOOLEAN")
                                        {
                                            if (Convert.ToBoolean(fzVal))
                                            {
                                                lstVals.Add(ResManager.LoadKDString("是", "015096000003300", SubSystemType.MFG));
                                            }
                                            else
                                            {
                                                lstVals.Add(ResManager.LoadKDString("否", "015096000003301", SubSystemType.MFG));
                                            }
                                        }
                                        else
                                        {
                                            if (Convert.ToString(fzVal).Trim().Length > 0)
                                            {
                                                lstVals.Add(Convert.ToString(fzVal));
                                            }
                                        }
                                    }
                                }
                            }
                            // Texts join in property order, so a colour Red and a size L give
                            // 'Red;L'. A packet with no usable values still caches an empty
                            // string, so it is not loaded again.
                            dctAuxVal.Add(auxId, string.Join(";", lstVals));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获得仓位信息
        /// </summary>
        /// <param name="lstPropId"></param>
        protected void GetStockLocMap(List<long> lstPropId)
        {
            StringBuilder sbSql = new StringBuilder();
            // Loads detail rows for the given location ids. Every column whose upper-case name
            // contains 'FF' is treated as holding the id of a value entry.
            sbSql.AppendLine(string.Format(" SELECT * FROM T_BAS_FLEXVALUESDETAIL WHERE FID IN({0}) ",
                string.Join(",", lstPropId)));

            DynamicObjectCollection dyClzy = AppServiceContext.DBService.ExecuteDynamicObject(this.Context, sbSql.ToString());

            if (dyClzy == null || dyClzy.Count() == 0)
            {
                return;
            }

            List<long> lstPropertyId = new List<long>();
            foreach (var clzy in dyClzy)
            {
                // The first pass collects the distinct value-entry ids of uncached rows, so all
                // names can be fetched in one query.
                if (!dctLocVal.Keys.Contains(clzy.GetDynamicObjectItemValue<long>("FID", 0)))
                {
                    foreach (var prop in clzy.DynamicObjectType.Properties)
                    {
                        // Null and blank columns are skipped. Any other value must convert to a
                        // 64-bit integer.
                        if (prop.Name.ToUpperInvariant().IndexOf("FF") >= 0 &&
                            clzy[prop.Name] != null &&
                            !string.IsNullOrWhiteSpace(clzy[prop.Name].ToString()) &&
                            !lstPropertyId.Contains(Convert.ToInt64(clzy[prop.Name]))
                            )
                        {
                            lstPropertyId.Add(Convert.ToInt64(clzy[prop.Name]));
                        }
                    }
                }
            }

            // With no value-entry ids there is nothing to name, so no cache entries are added.
            if (lstPropertyId.Count() == 0)
            {
                return;
            }

            sbSql.Clear();

            sbSql.AppendLine(" SELECT FENTRYID,FNAME FROM T_BAS_FLEXVALUESENTRY_L ");
            sbSql.AppendLine(string.Format(" WHERE FENTRYID IN({0}) ", string.Join(",", lstPropertyId)));
            // Names are read only for the user's locale (LCID), so an entry with no name in that
            // language contributes nothing.
            sbSql.AppendLine(string.Format(" AND FLOCALEID={0} ", this.Context.UserLocale.LCID.ToString()));

            DynamicObjectCollection dySet = AppServiceContext.DBService.ExecuteDynamicObject(this.Context, sbSql.ToString());
            // If no entry has a name in this locale, the cache stays unchanged and these ids will
            // be queried again on a later call.
            if (dySet == null || dySet.Count() == 0)
            {
                return;
            }

            List<long> lstProperties;
            // The second pass repeats the column scan for each uncached row to build that row's
            // own id list, then maps the list to names.
            foreach (var clzy in dyClzy)
            {
                if (!dctLocVal.Keys.Contains(clzy.GetDynamicObjectItemValue<long>("FID", 0)))
                {
                    lstProperties = new List<long>();
                    foreach (var prop in clzy.DynamicObjectType.Properties)
                    {
                        if (prop.Name.ToUpperInvariant().IndexOf("FF") >= 0 &&
                            clzy[prop.Name] != null &&
                            !string.IsNullOrWhiteSpace(clzy[prop.Name].ToString())
                            )
                        {
                            lstProperties.Add(Convert.ToInt64(clzy[prop.Name]));
                        }
                    }

                    // Names follow the row order of dySet, not column order. For example, a row
                    // whose FF columns hold 11 and 12, named 'A' and 'B', caches 'A;B' when dySet
                    // lists 11 first.
                    List<string> propVal = dySet.Where(w => lstProperties.Contains(w.GetDynamicObjectItemValue<long>("FENTRYID", 0))).Select(s => s.GetDynamicObjectItemValue<string>("FNAME", null)).ToList();
                    // A row whose ids match no named entry still caches an empty string.
                    dctLocVal.Add(clzy.GetDynamicObjectItemValue<long>("FID", 0), string.Join(";", propVal));
                }
            }
        }

        /// <summary>
        /// 通过临时表获得需要取的仓位信息
        /// </summary>
        /// <param name="tmpTblName">临时表名</param>
        protected void GetStockLoc(string tmpTblName)
        {
            StringBuilder sbSql = new StringBuilder();
            // Only positive location ids are read, and DISTINCT sends each id once.
            sbSql.AppendLine(string.Format(" SELECT DISTINCT FSTOCKLOCID FROM {0} WHERE FSTOCKLOCID>0 ", tmpTblName));
            DynamicObjectCollection dyField = AppServiceContext.DBService.ExecuteDynamicObject(this.Context, sbSql.ToString());

            if (dyField == null || dyField.Count() == 0)
            {
                return;
            }

            List<long> lstPropId = new List<long>();

            lstPropId = dyField.Select(p => Convert.ToInt64(p["FSTOCKLOCID"])).ToList();
            sbSql.Clear();
            // Ids already in dctLocVal are not filtered out here. GetStockLocMap skips them when
            // it builds entries.
            this.GetStockLocMap(lstPropId);
        }

        /// <summary>
        /// 通过枚举值编码获得枚举值名称
        /// </summary>
        /// <param name="formId">FormId</param>
        /// <param name="idField">枚举值编码字段名</param>
        /// <param name="nameField">枚举值名称字段名</param>
        /// <param name="Ids">枚举值编码值</param>
        protected string GetEnumName(string formId, string idField, string nameField, string Ids)
        {
            // Blank input returns null, while ids that match nothing return the empty string from
            // the join below, so callers can tell the two cases apart.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(Ids)) return null;

            List<SelectorItemInfo> lstSelect = new List<SelectorItemInfo>();
            lstSelect.Add(new SelectorItemInfo(idField));
            lstSelect.Add(new SelectorItemInfo(nameField));

            // Ids is placed into the filter as it stands, so it must already be a SQL list. For
            // example, '1,2' with idField FID gives ' FID IN (1,2) ', and text codes need their
            // own quotes.
            QueryBuilderParemeter queryParam = new QueryBuilderParemeter()
            {
                FormId = formId,
                SelectItems = lstSelect,
                FilterClauseWihtKey = string.Format(" {0} IN ({1}) ", idField, Ids)
            };

            DynamicObjectCollection dyEnum = AppServiceContext.QueryService.GetDynamicObjectCollection(this.Context, queryParam);
            List<string> lstName = new List<string>();
            // Names keep the query's row order and are joined with ';'.
            foreach (var item in dyEnum)
            {
                lstName.Add(Convert.ToString(item[nameField]));
            }
            return string.Join(";", lstName);
        }

        /// <summary>
        /// 通过表名获得表中的物料ID列表
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="mtrlKey">物料ID字段名</param>
        /// <returns>物料ID列表</returns>
        protected List<long> GetMtrlIdByTableName(string tableName, string mtrlKey)
        {
            List<long> mtrlIds = new List<long>();

            // DISTINCT removes repeated ids in the database. mtrlKey is both the selected column
            // and the reader's column name, so it must be a plain column whose values are all
            // non-null integers.
            string sql = string.Format(" SELECT DISTINCT {1} FROM {0} ", tableName, mtrlKey);
            using (IDataReader dr = DBUtils.ExecuteReader(this.Context, sql))
            {
                while (dr.Read())
                {
                    long mtrlId = Convert.ToInt64(dr[mtrlKey]);
                    mtrlIds.Add(mtrlId);
                }
            }

            return mtrlIds;
        }

        /// <summary>
        /// 通过物料ID获得物料关联（准备换算基本单位计算）的单位转换数据
        /// </summary>
        /// <param name="mtrlIds">物料ID列表</param>
        /// <returns>物料单位信息数据包集合</returns>
        protected IEnumerable<DynamicObject> GetMtrlUCInfoById(List<long> mtrlIds)
        {
            // Ids are de-duplicated and sent as an integer-list parameter. GetSqlWithCardinality
            // returns the table expression joined below as TT, whose FID column carries the ids.
            long[] args = mtrlIds.Distinct().ToArray();
            string tempTblName = StringUtils.GetSqlWithCardinality(args.Length, "@MaterialIds", 1, true);
            // Inner joins to the base, produce and subcontract tables drop any material that lacks
            // one of those rows. The unit-name joins are left joins limited to the user's locale,
            // so a missing translation leaves the name null.
            string sql = $@" 
SELECT TM.FMATERIALID, TMB.FERPCLSID, TMB.FBASEUNITID, TMP.FPRODUCEUNITID, TMP.FBOMUNITID, TMSC.FSUBCONUNITID, 
TMPL.FNAME AS FPRODUCEUNITNAME, TMBL.FNAME AS FBOMUNITNAME, TMSCL.FNAME AS FSUBCONUNITNAME 
FROM T_BD_MATERIAL TM 
INNER JOIN {tempTblName} TT ON TT.FID=TM.FMATERIALID 
INNER JOIN T_BD_MATERIALBASE TMB ON TMB.FMATERIALID=TM.FMATERIALID 
INNER JOIN T_BD_MATERIALPRODUCE TMP ON TMP.FMATERIALID=TM.FMATERIALID 
INNER JOIN T_BD_MATERIALSUBCON TMSC ON TMSC.FMATERIALID=TM.FMATERIALID 
LEFT JOIN T_BD_UNIT_L TMPL ON TMPL.FUNITID=TMP.FPRODUCEUNITID AND TMPL.FLOCALEID={this.Context.UserLocale.LCID} 
LEFT JOIN T_BD_UNIT_L TMBL ON TMBL.FUNITID=TMP.FBOMUNITID AND TMBL.FLOCALEID={this.Context.UserLocale.LCID} 
LEFT JOIN T_BD_UNIT_L TMSCL ON TMSCL.FUNITID=TMSC.FSUBCONUNITID AND TMSCL.FLOCALEID={this.Context.UserLocale.LCID} 
";
            List<SqlParam> lstPara = new List<SqlParam>();
            lstPara.Add(new SqlParam("@MaterialIds", KDDbType.udt_intList, args));
            DynamicObjectCollection dynamicObjectCollection = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, lstPara.ToArray());
            return dynamicObjectCollection;
        }

        /// <summary>
        /// 通过物料ID准备换算基本单位计算参数
        /// </summary>
        /// <param name="mtrlInfo">物料信息</param>
        protected void BuildUCParas(DynamicObject mtrlInfo, List<GetUnitConvertRateArgs> ucParas, Dictionary<string, long> ucKeyMaps, ref long ucIndex)
        {
            // A blank key means the target unit equals the base unit, so no conversion is needed.
            // A key already mapped is reused, so each material and unit pair gets one request.
            string ucKey = GetUcKey(mtrlInfo);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(ucKey) || ucKeyMaps.Keys.Contains(ucKey)) return;

            // ucIndex is both the map value and the request's PrimaryKey, which ties each returned
            // rate back to its key. It advances only when a request is added. Starting at 0, keys
            // for two materials get 0 and 1, and a repeat of the first key adds nothing.
            ucKeyMaps[ucKey] = ucIndex;

            // The parts are material id, base unit id, target unit id and unit name. The name is
            // not used here, and RemoveEmptyEntries drops it when it is empty.
            string[] keys = ucKey.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

            GetUnitConvertRateArgs ucPara = new GetUnitConvertRateArgs()
            {
                PrimaryKey = ucIndex,
                MasterId = keys[0].ConvertTo<long>(0),
                SourceUnitId = keys[1].ConvertTo<long>(0),
                DestUnitId = keys[2].ConvertTo<long>(0),
            };
            ucParas.Add(ucPara);
            ucIndex += 1;
        }

        /// <summary>
        /// 通过物料扩展属性获得单位转换关键字
        /// </summary>
        /// <param name="mtrlInfo">物料信息</param>
        /// <returns>单位转换关键字</returns>
        protected string GetUcKey(DynamicObject mtrlInfo)
        {
            string key = string.Empty;
            // The ERP class picks the target unit: '1' takes the BOM unit, '2' the produce unit
            // and '3' the subcontract unit. Any other class keeps the base unit and so yields no
            // key.
            string ERPClsId = mtrlInfo.GetDynamicValue<string>("FERPCLSID", null);
            long baseUnitId = mtrlInfo.GetDynamicValue<long>("FBASEUNITID", 0);
            long destUnitId = baseUnitId;
            string destUnitName = string.Empty;
            long mtrlId = mtrlInfo.GetDynamicValue<long>("FMATERIALID", 0);

            if (ERPClsId == "1") //生产类ERPClsId=1
            {
                destUnitId = mtrlInfo.GetDynamicValue<long>("FBOMUNITID", 0);
                destUnitName = mtrlInfo.GetDynamicValue<string>("FBOMUNITNAME", null);
            }
            else if (ERPClsId == "2") //采购类ERPClsId=2
            {
                destUnitId = mtrlInfo.GetDynamicValue<long>("FPRODUCEUNITID", 0);
                destUnitName = mtrlInfo.GetDynamicValue<string>("FPRODUCEUNITNAME", null);
            }
            else if (ERPClsId == "3") //委外类ERPClsId=3
            {
                destUnitId = mtrlInfo.GetDynamicValue<long>("FSUBCONUNITID", 0);
                destUnitName = mtrlInfo.GetDynamicValue<string>("FSUBCONUNITNAME", null);
            }

            // An equal unit means no conversion, and the empty key returned here tells
            // BuildUCParas to skip the material.
            if (destUnitId == baseUnitId)
                return key;

            // For example, material 100 with base unit 10 and BOM unit 20 named Box gives
            // '100|10|20|Box'.
            key = $"{mtrlId}|{baseUnitId}|{destUnitId}|{destUnitName}";

            return key;
        }

        /// <summary>
        /// 通过数据表字段和数据表，更新报表表中的换算数量
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="dt">数据表</param>
        /// <param name="qtyFieldKeys">数量字段</param>
        protected void UpdateRptUCQtysByDt(string tableName, DataTable dt, List<string> qtyFieldKeys)
        {
            // Updates tableName from dt in one batch. Rows match on FIDENTITYID, and FBASEUNITID,
            // FBASEUNITNAME and each listed quantity column are set from the DataTable columns of
            // the same name, so dt must contain all of them.
            BatchSqlParam batchParam = new BatchSqlParam(tableName, dt, "");
            batchParam.TableAliases = "U1";
            batchParam.AddWhereExpression("FIDENTITYID", KDDbType.Int64, "FIDENTITYID", "U1");
            batchParam.AddSetExpression("FBASEUNITID", KDDbType.Int64, "FBASEUNITID");
            batchParam.AddSetExpression("FBASEUNITNAME", KDDbType.String, "FBASEUNITNAME");

            // Each quantity column is added as a decimal set expression.
            Action<string> action = p =>
            {
                batchParam.AddSetExpression(p, KDDbType.Decimal, p);
            };
            qtyFieldKeys.ForEach(action);

            DBUtils.BatchUpdate(this.Context, batchParam, "");
        }

        /// <summary>
        /// 获得处理过MTO空关系的表SQL
        /// </summary>
        protected string GetMtoInvTableSql(string tmpMrpSupplyTbl, string computeId)
        {
            // UNION ALL of two selects over supply rows with FDATASOURCE 'R'. The first keeps each
            // row, minus the summed quantity of inventory reservations with a blank MTO number
            // linked to this computation's demands. ISNULL keeps the full total when there are
            // none. The second adds one row per supply and demand MTO number, carrying that
            // reserved sum and the demand's MTO. For example, a supply of 100 with 30 reserved for
            // MTO A gives rows of 70 and 30. computeId has its quotes doubled, while the table
            // name is inserted as it stands.
            string sql = string.Format(@" 
--减去MTONO预留关系的库存供应数据
SELECT TT1.FENTRYID,TT1.FMATERIALID,TT1.FCOMPUTEID,TT1.FDATASOURCE,TT1.FSUPPLYDATE,TT1.FBASEUNITID,
(TT1.FBASETOTALQTY-ISNULL(TT3.FBASEQTY,0)) AS FBASETOTALQTY,
TT1.FRELATIONFORMID,TT1.FRELATIONBILLNO,TT1.FRELATIONINTERID,TT1.FRELATIONENTRYID,TT1.FBOMID,
TT1.FMTONO,
TT1.FAUXPROPID,TT1.FEXTENDCONTROL,TT1.FSUPPLYORGID,TT1.FINSTOCKORGID 
FROM {0} TT1 
LEFT JOIN ( 
	SELECT TT2.FSUPPLYINTERID, SUM(TT2.FBASEQTY) AS FBASEQTY 
	FROM (
		SELECT DISTINCT RLE.FENTRYID, RLE.FBASEQTY, RLE.FSUPPLYFORMID, RLE.FSUPPLYINTERID, DDF.FMTONO  
		FROM T_MRP_RESERVELINKENTRY RLE 
		INNER JOIN T_MRP_RESERVELINK RL ON RL.FID=RLE.FID AND RL.FGENERATEID='{1}'
		INNER JOIN T_MRP_DEMANDDATA DD ON DD.FRELATIONFORMID=RL.FDEMANDFORMID AND DD.FRELATIONINTERID=RL.FDEMANDINTERID AND DD.FRELATIONENTRYID=RL.FDEMANDENTRYID AND DD.FCOMPUTEID='{1}'
		INNER JOIN T_MRP_DEMANDDATA_F DDF ON DDF.FENTRYID=DD.FENTRYID 
		WHERE RLE.FSUPPLYFORMID='STK_Inventory' AND (RLE.FMTONO=' ' OR RLE.FMTONO='' OR RLE.FMTONO IS NULL) 
		AND RLE.FGENERATEID='{1}'
	) TT2 
	GROUP BY TT2.FSUPPLYINTERID 
) TT3 ON TT3.FSUPPLYINTERID=TT1.FRELATIONINTERID  
WHERE TT1.FDATASOURCE='R' 
UNION ALL
--实际空MTONO预留关系供应数据
SELECT TT1.FENTRYID,TT1.FMATERIALID,TT1.FCOMPUTEID,TT1.FDATASOURCE,TT1.FSUPPLYDATE,TT1.FBASEUNITID,
TT3.FBASEQTY AS FBASETOTALQTY,TT1.FRELATIONFORMID,TT1.FRELATIONBILLNO,TT1.FRELATIONINTERID,TT1.FRELATIONENTRYID,TT1.FBOMID,
TT3.FMTONO,TT1.FAUXPROPID,TT1.FEXTENDCONTROL,TT1.FSUPPLYORGID,TT1.FINSTOCKORGID 
FROM {0} TT1 
INNER JOIN ( 
	SELECT TT2.FSUPPLYINTERID, TT2.FMTONO, SUM(TT2.FBASEQTY) AS FBASEQTY 
	FROM (
		SELECT DISTINCT RLE.FENTRYID, RLE.FBASEQTY, RLE.FSUPPLYFORMID, RLE.FSUPPLYINTERID, DDF.FMTONO  
		FROM T_MRP_RESERVELINKENTRY RLE 
		INNER JOIN T_MRP_RESERVELINK RL ON RL.FID=RLE.FID AND RL.FGENERATEID='{1}'
		INNER JOIN T_MRP_DEMANDDATA DD ON DD.FRELATIONFORMID=RL.FDEMANDFORMID AND DD.FRELATIONINTERID=RL.FDEMANDINTERID AND DD.FRELATIONENTRYID=RL.FDEMANDENTRYID AND DD.FCOMPUTEID='{1}'
		INNER JOIN T_MRP_DEMANDDATA_F DDF ON DDF.FENTRYID=DD.FENTRYID 
		WHERE RLE.FSUPPLYFORMID='STK_Inventory' AND (RLE.FMTONO=' ' OR RLE.FMTONO='' OR RLE.FMTONO IS NULL) 
		AND RLE.FGENERATEID='{1}'
	) TT2 
	GROUP BY TT2.FSUPPLYINTERID, TT2.FMTONO 
) TT3 ON TT3.FSUPPLYINTERID=TT1.FRELATIONINTERID  
WHERE TT1.FDATASOURCE='R' 
",
tmpMrpSupplyTbl, computeId == null ? null : computeId.Replace("'", "''")
);

            return sql;
        }

        /// <summary>
        /// 获得基础资料分类及下级分类ID列表
        /// </summary>
        /// <param name="filterObj">过滤条件</param>
        /// <param name="mgPropertyName">基础资料类属性名</param>
        protected List<long> GetMtrlGroupIds(DynamicObject filterObj, string mgPropertyName)
        {
            List<long> mtrlGroups = new List<long>();

            // Reads the selected groups from the filter property and asks the supply-demand report
            // service for the group ids to use.
            DynamicObjectCollection mgCol = filterObj.GetDynamicValue<DynamicObjectCollection>(mgPropertyName, null);
            if (!mgCol.IsEmpty())
            {
                // Each selected item holds its id under '<property>_Id', so 'MaterialGroup' is
                // read through 'MaterialGroup_Id'.
                string mgIdPropertyName = string.Format("{0}_Id", mgPropertyName);
                List<long> srcIds = mgCol.Select(s => s.GetDynamicValue<long>(mgIdPropertyName, 0)).Distinct().ToList();
                List<long> subIds = AppServiceContext.GetService<ISupplyDemandStateRptService>().GetMtrlSubGroupIds(this.Context, srcIds);

                // An empty service result returns an empty list, the same as when nothing is
                // selected.
                if (!subIds.IsEmpty())
                {
                    mtrlGroups = subIds;
                }
            }

            return mtrlGroups;
        }
    }
}
