/*
 * Builds temporary working tables of MRP demand and supply data for a single compute id, and adds
 * indexes to them. It also replaces flagged demand rows with one row per reservation link entry.
 * All state passes through the caller's table names: the Create...DataTable methods create the
 * table, and the index and repair methods expect it to exist already. RepairMrpDemandData reads
 * and rewrites the demand table in place.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.MFG.App;
using Kingdee.K3.MFG.Contracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Transactions;

namespace Kingdee.K3.MFG.PLN.App.ReportPlugIn.SupplyDemand
{
    public class PrepareDSDataService
    {
        /// <summary>
        /// 建立需求临时表（全量）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tableName"></param>
        /// <param name="computeId"></param>
        public void CreateMrpDemandDataTable(Context ctx, string tableName, string computeId)
        {
            // Passing string.Empty skips the material filter, so every demand row of the compute
            // id is copied.
            this.CreateMrpDemandDataTable(ctx, tableName, computeId, string.Empty);
        }

        /// <summary>
        /// 建立需求临时表（新增加物料范围过滤）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tableName"></param>
        /// <param name="computeId"></param>
        public void CreateMrpDemandDataTable(Context ctx, string tableName, string computeId, string mtrlFilter)
        {
            StringBuilder sql = new StringBuilder();
            // FBASEWRITEOFFQTY comes from a left join, so it is null for demand rows that have no
            // write-off record.
            sql.AppendLine(@" SELECT T1.FENTRYID, T1.FMATERIALID, FCOMPUTEID, T1.FDATASOURCE, T1.FDEMANDDATE, T1.FSORTDATE, T1.FBASEUNITID, T1.FBASEGROSSQTY, T1.FBASEDEMANDQTY, T1.FRELATIONFORMID, T1.FRELATIONBILLNO, T1.FRELATIONINTERID, T1.FRELATIONENTRYID, T1F.FBOMID, T1F.FMTONO, T1F.FAUXPROPID, T1F.FEXTENDCONTROL, T1F.FDEMANDORGID, T1W.FBASEWRITEOFFQTY ");
            sql.AppendFormat(" INTO {0} ", tableName);
            sql.AppendLine(@" FROM T_MRP_DEMANDDATA T1 ");
            // mtrlFilter is placed between FROM and the INNER JOIN lines. It must therefore be a
            // join fragment, not a WHERE condition.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(mtrlFilter))
            {
                sql.AppendLine(mtrlFilter);
            }
            sql.AppendLine(@" INNER JOIN T_MRP_DEMANDDATA_F T1F ON T1F.FENTRYID=T1.FENTRYID ");
            sql.AppendLine(@" LEFT JOIN T_MRP_DEMANDDATA_W T1W ON T1W.FENTRYID=T1.FENTRYID ");
            // Single quotes in the compute id are doubled. A null id formats as an empty string,
            // giving FCOMPUTEID=''.
            sql.AppendFormat(" WHERE T1.FCOMPUTEID='{0}' ", computeId == null ? null : computeId.Replace("'", "''"));
            // Zero gross quantities and demand type '9' are excluded from the copy.
            sql.AppendLine(" AND T1.FBASEGROSSQTY<>0 AND T1F.FDEMANDTYPE<>'9' ");

            // RequiresNew runs the SELECT ... INTO in its own transaction, separate from any
            // ambient one, and Complete commits it.
            using (KDTransactionScope transactionScope = new KDTransactionScope(TransactionScopeOption.RequiresNew))
            {
                DBUtils.Execute(ctx, sql.ToString());
                transactionScope.Complete();
            }
        }

        /// <summary>
        /// 创建需求临时表索引
        /// </summary>
        /// <param name="tableName"></param>
        public void CreateMrpDemandTableIndex(Context ctx, string tableName)
        {
            List<string> sqlIndex = new List<string>();
            // A dashless GUID has 32 characters, and its last 21 are kept. With the 8-character
            // "I_PLN_Dx" prefix, each index name is 29 characters. The DE, DM and DD prefixes keep
            // the three names distinct while they share one suffix.
            string guid = Guid.NewGuid().ToString().Replace("-", "");
            guid = guid.Length >= 21 ? guid.Substring(guid.Length - 21) : guid;
            sqlIndex.Add(string.Format("CREATE INDEX I_PLN_DE{0} ON {1}(FENTRYID);", guid, tableName));
            sqlIndex.Add(string.Format("CREATE INDEX I_PLN_DM{0} ON {1}(FMATERIALID);", guid, tableName));
            sqlIndex.Add(string.Format("CREATE INDEX I_PLN_DD{0} ON {1}(FRELATIONFORMID,FRELATIONINTERID,FRELATIONENTRYID);", guid, tableName));
            // The batch size equals the list count, so all three CREATE INDEX statements go in a
            // single batch.
            DBUtils.ExecuteBatch(ctx, sqlIndex, sqlIndex.Count);
        }

        public int RepairMrpDemandData(Context ctx, string tableName, string computeId)
        {
            List<string> finterIds = new List<string>();
            string sql = string.Format("/*dialect*/ SELECT T1.FENTRYID FROM {0} T1 ", tableName);
            // Bit 16384 of FEXTENDCONTROL marks rows to split. SQL Server tests it with the &
            // operator, and other databases use BITAND.
            if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
            {
                sql += " WHERE ((T1.FEXTENDCONTROL&16384)=16384) ";
            }
            else
            {
                sql += " WHERE (BITAND(T1.FEXTENDCONTROL, 16384)=16384) ";
            }

            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    string fid = Convert.ToString(reader["FENTRYID"]);
                    finterIds.Add(fid);
                }
            }

            // 是否存在需要拆分的记录
            if (ListUtils.IsEmpty(finterIds))
            {
                // -1 means no row carried the flag, and the table is left unchanged.
                return -1;
            }

            string[] finterIdArray = finterIds.Distinct().ToArray();

            // The distinct entry ids are passed as the table-valued @EntryIds parameter. The
            // returned expression serves as the table joined on FID in both the insert and the
            // delete.
            string tmpTableName = StringUtils.GetSqlWithCardinality(finterIdArray.Length, "@EntryIds", 2, true);

            List<SqlParam> paramList = new List<SqlParam>();
            SqlParam parameter = new SqlParam("@EntryIds", KDDbType.udt_varchartable, finterIdArray);
            paramList.Add(parameter);
            // The statement uses the compute id twice under different parameter names, so the same
            // value is added twice.
            paramList.Add(new SqlParam("@ComputeId1", KDDbType.AnsiString, computeId));
            paramList.Add(new SqlParam("@ComputeId2", KDDbType.AnsiString, computeId));
            SqlParam[] sqlParam = paramList.ToArray();

            #region 执行拆分
            // Each reservation link entry of the flagged demand becomes a new row. Its FENTRYID is
            // TRL.FID and TRLE.FENTRYID joined as text, and both gross and demand quantity take
            // TRLE.FBASEQTY. The row keeps flag 16384, and its write-off quantity is reset to 0.
            // The insert must run before the delete, because it reads the original rows.
            sql = string.Format(" \r\nINSERT INTO {0} (FENTRYID, FMATERIALID, FCOMPUTEID, FDATASOURCE, FDEMANDDATE, FSORTDATE, FBASEUNITID, FBASEGROSSQTY, FBASEDEMANDQTY, \r\nFRELATIONFORMID, FRELATIONBILLNO, FRELATIONINTERID, FRELATIONENTRYID, \r\nFBOMID, FMTONO, FAUXPROPID, FEXTENDCONTROL, FDEMANDORGID, FBASEWRITEOFFQTY) \r\nSELECT CONVERT(VARCHAR(15), TRL.FID)||CONVERT(VARCHAR(15), TRLE.FENTRYID) AS FENTRYID, TDD.FMATERIALID, TDD.FCOMPUTEID, TDD.FDATASOURCE, TDD.FDEMANDDATE, TDD.FSORTDATE, \r\nTDD.FBASEUNITID, TRLE.FBASEQTY AS FBASEGROSSQTY, TRLE.FBASEQTY AS FBASEDEMANDQTY, \r\nTDD.FRELATIONFORMID, TDD.FRELATIONBILLNO, TDD.FRELATIONINTERID, TDD.FRELATIONENTRYID, \r\nTDD.FBOMID, TDD.FMTONO, TRLE.FAUXPROPID, 16384 AS FEXTENDCONTROL, TDD.FDEMANDORGID, 0 AS FBASEWRITEOFFQTY \r\nFROM {0} TDD \r\nINNER JOIN {1} TT ON TT.FID=TDD.FENTRYID \r\nINNER JOIN T_MRP_RESERVELINK TRL ON TRL.FDEMANDFORMID=TDD.FRELATIONFORMID AND TRL.FDEMANDINTERID=TDD.FRELATIONINTERID AND TRL.FDEMANDENTRYID=TDD.FRELATIONENTRYID AND TRL.FGENERATEID=@ComputeId1 \r\nINNER JOIN T_MRP_RESERVELINKENTRY TRLE ON TRLE.FID=TRL.FID AND TRL.FGENERATEID=@ComputeId2 \r\n", tableName, tmpTableName);
            int result = DBUtils.Execute(ctx, sql, sqlParam);
            #endregion

            // Removes the original flagged rows by their ids. The new rows carry concatenated ids
            // that differ from those ids, so the delete leaves them in place. Only @EntryIds is
            // needed here.
            sql = string.Format("DELETE FROM {0} WHERE EXISTS (SELECT 1 FROM {1} TT WHERE TT.FID = {0}.FENTRYID)",
                                            tableName, tmpTableName);
            DBUtils.Execute(ctx, sql, parameter);

            // Returns the value that Execute gave for the insert, not for the delete.
            return result;
        }

        /// <summary>
        /// 建立供应临时表（全量）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tableName"></param>
        /// <param name="computeId"></param>
        public void CreateMrpSupplyDataTable(Context ctx, string tableName, string computeId)
        {
            // Passing string.Empty skips the material filter.
            this.CreateMrpSupplyDataTable(ctx, tableName, computeId, string.Empty);
        }

        /// <summary>
        /// 建立供应临时表（新增加物料范围过滤）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tableName"></param>
        /// <param name="computeId"></param>
        public void CreateMrpSupplyDataTable(Context ctx, string tableName, string computeId, string mtrlFilter)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"/*dialect*/ ");
            if (ctx.DatabaseType != DatabaseType.MS_SQL_Server)
            {
                sql.AppendFormat(" CREATE TABLE {0} AS ", tableName);
            }

            sql.AppendLine(@" SELECT T1.FENTRYID, T1.FMATERIALID, FCOMPUTEID, T1.FDATASOURCE, T1.FSUPPLYDATE, T1.FBASEUNITID, T1.FBASETOTALQTY, T1.FRELATIONFORMID, T1.FRELATIONBILLNO, T1.FRELATIONINTERID, T1.FRELATIONENTRYID, T1.FBOMID, T1.FMTONO, T1.FAUXPROPID, T1.FEXTENDCONTROL, T1.FSUPPLYORGID, T1.FINSTOCKORGID ");
            if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
            {
                sql.AppendFormat(" INTO {0} ", tableName).AppendLine();
            }

            sql.AppendLine(@" FROM T_MRP_SUPPLYDATA T1 ");
            // mtrlFilter comes right after FROM and before WHERE, where no other join exists, so
            // it must be a join fragment.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(mtrlFilter))
            {
                sql.AppendLine(mtrlFilter);
            }

            sql.AppendFormat(" WHERE T1.FCOMPUTEID='{0}' ", computeId == null ? null : computeId.Replace("'", "''"));
            // Only rows with a nonzero total quantity and bit 32 of FEXTENDCONTROL set are copied.
            // The bit test is written per database, as in RepairMrpDemandData.
            sql.AppendLine(" AND T1.FBASETOTALQTY<>0 ");
            if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
            {
                sql.AppendFormat(" AND ((T1.FEXTENDCONTROL&32)=32) ");
            }
            else
            {
                sql.AppendFormat(" AND (BITAND(T1.FEXTENDCONTROL, 32)=32) ");
            }

            // The table is created in its own committed transaction, just as the demand table is.
            using (KDTransactionScope transactionScope = new KDTransactionScope(TransactionScopeOption.RequiresNew))
            {
                DBUtils.Execute(ctx, sql.ToString());
                transactionScope.Complete();
            }
        }

        /// <summary>
        /// 创建供应临时表索引
        /// </summary>
        /// <param name="tableName"></param>
        public void CreateMrpSupplyTableIndex(Context ctx, string tableName)
        {
            List<string> sqlIndex = new List<string>();
            string guid = Guid.NewGuid().ToString().Replace("-", "");
            // The same 21-character GUID suffix scheme as the demand indexes is used, with the SE,
            // SM and SD prefixes.
            guid = guid.Length >= 21 ? guid.Substring(guid.Length - 21) : guid;
            sqlIndex.Add(string.Format("CREATE INDEX I_PLN_SE{0} ON {1}(FENTRYID);", guid, tableName));
            sqlIndex.Add(string.Format("CREATE INDEX I_PLN_SM{0} ON {1}(FMATERIALID);", guid, tableName));
            sqlIndex.Add(string.Format("CREATE INDEX I_PLN_SD{0} ON {1}(FRELATIONFORMID,FRELATIONINTERID,FRELATIONENTRYID);", guid, tableName));
            DBUtils.ExecuteBatch(ctx, sqlIndex, sqlIndex.Count);
        }
    }
}
