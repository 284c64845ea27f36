/*
 * Runs the forecast write-off result report against a seeded database and checks the rows, display
 * values and title strings it produces for different filters. The data holds write-off rows for
 * two organisations, all tied to one forecast entry. xUnit builds the Rows fixture once and shares
 * it with every test through the constructor, so the tests must leave it unchanged.
 */
using System;
using Kingdee.K3.MFG.PLN.App.ReportPlugIn.WriteOff;
using Xunit;

namespace ReportPlugIn.Tests
{
    public class WriteOffResultRptTest : IClassFixture<WriteOffResultRptTest.Rows>
    {
        public class Rows : K3Database
        {
            public Rows() : base(@"
INSERT INTO T_BD_UNIT VALUES (10, 2); INSERT INTO T_BD_UNIT_L (FUNITID, FNAME) VALUES (10, '个');
INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER) VALUES (100, 'M001'), (101, 'M002');
INSERT INTO T_BD_MATERIAL_L (FMATERIALID, FNAME, FSPECIFICATION) VALUES (100, '螺栓', 'M8'), (101, '螺母', 'M6');
INSERT INTO T_BD_CUSTOMER_L (FCUSTID, FNAME) VALUES (7, '华南客户');
INSERT INTO T_PLN_FORECAST (FID, FBILLNO) VALUES (50, 'FO001');
INSERT INTO T_PLN_FORECASTENTRY (FENTRYID, FID, FSEQ, FSTARTDATE, FENDDATE) VALUES (500, 50, 1, '2026-01-05', '2026-01-20');
INSERT INTO T_PLN_WRITEOFF (FID, FWRITEOFFORGID, FSONO, FSOENTRYSEQ, FSODOCUMENTSTATUS, FCUSTID, FFONO, FFOENTRYSEQ, FFOID, FFOENTRYID,
    FMATERIALID, FBASEUNITID, FWRITEOFFQTY, FUNWRITEOFFSOQTY, FDEMANDDATE) VALUES
(1, 1, 'SO001', 1, 'C', 7, 'FO001', 1, 50, 500, 100, 10, 30, 5, '2026-01-10'),
(2, 1, 'SO002', 0, 'A', 7, 'FO001', 1, 50, 500, 101, 10, 12, 0, '2026-02-10'),
(3, 2, 'SO003', 1, 'C', 7, 'FO001', 1, 50, 500, 100, 10, 8, 0, '2026-01-10');")
            {
            }
        }

        private readonly K3Database db;

        public WriteOffResultRptTest(Rows db)
        {
            this.db = db;
        }

        [Fact]
        public void ReturnsTheOrganisationsWriteOffRowsWithNamesAndTitles()
        {
            // Organisation 1 owns SO001 and SO002, while SO003 belongs to organisation 2 and is
            // left out. The material lower bound M001 and the sales order upper bound SO009 still
            // let both organisation-1 rows through.
            var result = this.db.Run<WriteOffResultRpt>(@"{'CustomFilter': {'FOrgId': {'Number': '100', 'Name': '总厂'}, 'FOrgId_Id': 1,
                'DeliveryStartDate': '2026-01-01', 'MaterialBegin': {'Number': 'M001', 'Name': '螺栓'}, 'SoNoEnd': 'SO009'}}");

            Assert.Equal("预测冲销结果表", result.ReportName);
            Assert.Equal(new object[] { "SO001", "SO002" }, result.Column("FSoNo"));
            Assert.Equal(new object[] { "螺栓", "螺母" }, result.Column("FMaterialName"));
            Assert.Equal(new object[] { "华南客户", "华南客户" }, result.Column("FCustId"));
            // Status code 'C' shows as the approved label and 'A' as the created label.
            Assert.Equal(new object[] { "已审核", "创建" }, result.Column("FSoDocumentStatus"));
            // SO002's stored entry sequence of 0 comes back as null.
            Assert.Equal(new object[] { 1, null }, result.Column("FSoEntrySeq"));
            Assert.Equal(new object[] { 30m, 12m }, result.Column("FWriteOffQty"));
            Assert.Equal(new object[] { "PLN_FORECAST", "PLN_FORECAST" }, result.Column("foformid"));
            Assert.Equal("100(总厂)", result.Title("FOrgId"));
            // With no delivery end date given, the title's upper bound is DateTime.MaxValue in
            // short date form.
            Assert.Equal(new DateTime(2026, 1, 1).ToShortDateString() + " 至 " + DateTime.MaxValue.ToShortDateString(), result.Title("FDeliveryDate"));
            // An open bound leaves its side of the dashes empty, and a range with neither bound
            // shows the all label.
            Assert.Equal("M001(螺栓)--", result.Title("FMaterialScope"));
            Assert.Equal("--SO009", result.Title("FSoScope"));
            Assert.Equal("全部", result.Title("FFoScope"));
        }

        [Fact]
        public void DateAndNumberRangesNarrowTheRows()
        {
            var result = this.db.Run<WriteOffResultRpt>(@"{'CustomFilter': {'FOrgId_Id': 1, 'DeliveryEndDate': '2026-01-31',
                'FoBeginStartDate': '2026-01-01', 'FoEndEndDate': '2026-01-31', 'FoNoBegin': 'FO001', 'MaterialEnd': {'Number': 'M001'}}}");
            // The delivery end date drops SO002, whose demand date falls in the following month,
            // and the material upper bound M001 excludes M002 as well. The forecast entry's start
            // and end dates lie inside the forecast date window, so SO001 remains.
            Assert.Equal(new object[] { "SO001" }, result.Column("FSoNo"));

            // A forecast start bound set one day after the entry's start date excludes the only
            // forecast entry, so no rows remain.
            result = this.db.Run<WriteOffResultRpt>(@"{'CustomFilter': {'FOrgId_Id': 1, 'FoBeginStartDate': '2026-01-06'}}");
            Assert.Empty(result.Rows.Rows);
        }

        [Fact]
        public void NoOrganisationChosenGivesNoRowsAndNoTitles()
        {
            // Without FOrgId_Id, the report returns no rows and no title values.
            var result = this.db.Run<WriteOffResultRpt>("{'CustomFilter': {}}");
            Assert.Empty(result.Rows.Rows);
            Assert.Empty(result.Titles);
        }
    }
}
