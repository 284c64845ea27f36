/*
 * Checks two helpers of BaseControlRpt through a derived report run against seeded rows: the plan
 * strategies it reads for a compute id, and the auxiliary property texts it gathers into
 * dctAuxVal. One Rows instance, built from the seed SQL, is shared by the class's tests. The
 * single test runs HelperRpt, whose titles carry the strategies and whose data rows carry the
 * property texts.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Report;
using Kingdee.K3.MFG.PLN.App.ReportPlugIn;
using Xunit;

namespace ReportPlugIn.Tests
{
    public class BaseControlRptTest : IClassFixture<BaseControlRptTest.Rows>
    {
        /// <summary>
        /// Compute MPS has only the MPS flag, MRP only the MRP flag and BOTH has both. PPBOM
        /// entries 101 and 102 point at auxiliary properties 5 and 6, while entry 201 has 0.
        /// Property 5 is assistant data 900 with a '1' flag and a blank third field; property 6 is
        /// 901 with a '0' flag and a text in its third field.
        /// </summary>
        public class Rows : K3Database
        {
            public Rows() : base(@"
INSERT INTO T_MRP_COMPUTEBILL (FID, FISMPSPLAN, FISMRPPLAN) VALUES ('MPS', '1', '0'), ('MRP', '0', '1'), ('BOTH', '1', '1');
INSERT INTO T_PRD_PPBOM (FID, FBILLNO) VALUES (1, 'PPBOM001'), (2, 'PPBOM002');
INSERT INTO T_PRD_PPBOMENTRY (FENTRYID, FID, FSEQ, FAUXPROPID) VALUES (101, 1, 1, 5), (102, 1, 2, 6), (201, 2, 1, 0);
INSERT INTO T_BAS_ASSISTANTDATAENTRY VALUES (900), (901);
INSERT INTO T_BAS_ASSISTANTDATAENTRY_L (FENTRYID, FDATAVALUE) VALUES (900, '红色'), (901, '蓝色');
INSERT INTO T_BD_FLEXSITEMDETAILV (FID, FF100001, FF100002, FF100003) VALUES (5, 900, '1', ' '), (6, 901, '0', '加急');")
            {
            }
        }

        /// <summary>
        /// A derived report that shows what the base's helpers give: plan strategies of the filter's computes as titles,
        /// auxiliary property values of the PPBOMs as rows.
        /// </summary>
        public class HelperRpt : BaseControlRpt
        {
            /// <summary>
            /// NONE has no row in T_MRP_COMPUTEBILL, so its title shows what the helper gives for a
            /// compute it cannot find.
            /// </summary>
            public override ReportTitles GetReportTitles(IRptParams filter)
            {
                ReportTitles titles = new ReportTitles();
                foreach (string computeId in new[] { "MPS", "MRP", "BOTH", "NONE" })
                {
                    titles.AddTitle(computeId, string.Join(",", this.GetPlanStrategys(computeId)));
                }
                return titles;
            }

            public override void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
            {
                DBUtils.Execute(this.Context, string.Format("SELECT FID AS FBILLID, FAUXPROPID INTO {0} FROM T_PRD_PPBOMENTRY", tableName));
                // The repeated call on the same table checks that a second pass still leaves one
                // text per property id, as the expected column below shows.
                this.GetAuxProp(tableName, "FBILLID", "PRD_PPBOM");
                this.GetAuxProp(tableName, "FBILLID", "PRD_PPBOM");
            }

            protected override DataTable GetReportData(string tableName, IRptParams filter)
            {
                DataTable table = new DataTable();
                table.Columns.Add("FAUXPROPID", typeof(long));
                table.Columns.Add("FAUXPROPNAME", typeof(string));
                // Rows are ordered by property id, so the asserted columns do not depend on the
                // order in which dctAuxVal was filled.
                foreach (KeyValuePair<long, string> aux in this.dctAuxVal.OrderBy(a => a.Key))
                {
                    table.Rows.Add(aux.Key, aux.Value);
                }
                return table;
            }
        }

        private readonly K3Database db;

        public BaseControlRptTest(Rows db)
        {
            this.db = db;
        }

        [Fact]
        public void PlanStrategiesFollowTheComputesFlagsAndAuxPropertyValuesAreJoinedOncePerProperty()
        {
            var result = this.db.Run<HelperRpt>("{}");

            // The MPS flag alone gives strategy 0, the MRP flag alone gives 1 and both flags give
            // 0,1; a compute with no row also gives 0,1.
            Assert.Equal("0", result.Title("MPS"));
            Assert.Equal("1", result.Title("MRP"));
            Assert.Equal("0,1", result.Title("BOTH"));
            Assert.Equal("0,1", result.Title("NONE"));
            // Property 0 of entry 201 yields no row. For property 5 the texts join with ';': the
            // assistant value, then the '1' flag shown as 是, with the blank third field left out;
            // property 6 gives its assistant value, 否 for '0', and its third-field text.
            Assert.Equal(new object[] { 5L, 6L }, result.Column("FAUXPROPID"));
            Assert.Equal(new object[] { "红色;是", "蓝色;否;加急" }, result.Column("FAUXPROPNAME"));
        }
    }
}
