/*
 * Runs the MRP calculation summary report and its demand-data repair against one shared fixture
 * holding two computes. In C1, material M001 has a safety stock, inventory, purchase, plan and
 * requirement supplies; in C2, two sales demands are tied to reserve links. Each test sends a
 * filter as JSON and checks columns row by row, so the expected arrays depend on the order the
 * report returns its rows. The tests share the rows and must not change them; the repair test
 * writes only to temporary tables with fresh names.
 */
using System;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.K3.MFG.PLN.App.ReportPlugIn.SupplyDemand;
using Xunit;

namespace ReportPlugIn.Tests
{
    public class MRPCalSummaryRptTest : IClassFixture<MRPCalSummaryRptTest.Rows>
    {
        /// <summary>
        /// xUnit builds one Rows per test class and disposes it after the last test, so every test
        /// here sees the same database.
        /// </summary>
        public class Rows : K3Database
        {
            /// <summary>
            /// C1 uses plan scheme 1 with option '0' and C2 scheme 2 with option '1'. Supply X1
            /// differs from P1 by FEXTENDCONTROL 0 instead of 32 and a quantity of 99, and no test
            /// expects a row for it. M004 is computed in C1 under MTO05 but has no demand.
            /// </summary>
            public Rows() : base(@"
INSERT INTO T_BD_UNIT VALUES (10, 2);
INSERT INTO T_BD_UNIT_L (FUNITID, FNAME) VALUES (10, '个');
INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FMASTERID, FUSEORGID) VALUES (100, 'M001', 100, 1), (101, 'M002', 101, 1), (102, 'M003', 102, 1),
    (103, 'M004', 103, 1);
INSERT INTO T_BD_MATERIAL_L (FMATERIALID, FNAME) VALUES (100, '螺栓'), (101, '螺母'), (102, '垫片'), (103, '弹簧');
INSERT INTO T_BD_MATERIALBASE (FMATERIALID, FERPCLSID) VALUES (100, '1'), (101, '2'), (102, '1'), (103, '1');
INSERT INTO T_BD_MATERIALPRODUCE (FMATERIALID) VALUES (100), (101), (102);
INSERT INTO T_BD_MATERIALSTOCK (FMATERIALID) VALUES (100), (101), (102);
INSERT INTO T_BD_MATERIALPLAN (FMATERIALID, FPLANERID) VALUES (100, 5), (101, 6), (102, 5), (103, 5);
INSERT INTO T_BD_MATERIALINVPTY VALUES (100, 10006, '1');
INSERT INTO T_META_FORMENUMITEM VALUES ('E1', 'ac14913e-bd72-416d-a50b-2c7432bbff63', '1'), ('E2', 'ac14913e-bd72-416d-a50b-2c7432bbff63', '2');
INSERT INTO T_META_FORMENUMITEM_L (FENUMID, FCAPTION) VALUES ('E1', '外购'), ('E2', '自制');
INSERT INTO T_ENG_BOM (FID, FNUMBER, FMATERIALID, FUSEORGID) VALUES (1000, 'BOM001', 100, 1);
INSERT INTO T_ENG_BOMCHILD VALUES (1, 1000, 102);
INSERT INTO T_PLN_MRPOPTION VALUES (1, '0'), (2, '1');
INSERT INTO T_MRP_COMPUTEBILL (FID, FBILLNO, FPLANSCHEMAID) VALUES ('C1', 'MRP001', 1), ('C2', 'MRP002', 2);
INSERT INTO T_PLN_MRPLOG (FCOMPUTEID, FCREATEDATE) VALUES ('C1', '2026-01-15'), ('C2', '2026-01-15');
INSERT INTO T_MRP_MATERIALDATA (FCOMPUTEID, FMATERIALID, FBASEUNITID) VALUES ('C1', 100, 10), ('C1', 101, 10), ('C1', 102, 10);
INSERT INTO T_MRP_MATERIALDATA (FCOMPUTEID, FMATERIALID, FBASEUNITID, FMTONO) VALUES ('C1', 103, 10, 'MTO05');
INSERT INTO T_MRP_DEMANDDATA (FENTRYID, FCOMPUTEID, FMATERIALID, FDATASOURCE, FDEMANDDATE, FBASEUNITID, FBASEGROSSQTY, FBASEDEMANDQTY,
    FRELATIONFORMID, FRELATIONINTERID, FRELATIONENTRYID) VALUES
('D1', 'C1', 100, 'A', '2026-03-01', 10, 100, 100, 'SAL_SaleOrder', '60', '600'),
('D2', 'C1', 100, 'C', '2026-01-15', 10, 10, 10, 'BD_SAFESTOCKBILL', '1', '1'),
('D3', 'C1', 101, 'A', '2026-03-02', 10, 7, 7, 'SAL_SaleOrder', '60', '601'),
('D4', 'C1', 102, 'A', '2026-03-03', 10, 4, 4, 'PRD_PPBOM', '1', '101'),
('D5', 'C2', 100, 'A', '2026-03-01', 10, 12, 12, 'SAL_SaleOrder', '61', '610'),
('D6', 'C2', 100, 'A', '2026-03-02', 10, 40, 40, 'SAL_SaleOrder', '62', '620');
INSERT INTO T_MRP_DEMANDDATA_F (FENTRYID, FMTONO, FAUXPROPID, FEXTENDCONTROL) VALUES
('D1', ' ', 0, 0), ('D2', ' ', 0, 0), ('D3', ' ', 0, 0), ('D4', ' ', 0, 0), ('D5', 'MTO01', 0, 0), ('D6', ' ', 0, 16384);
INSERT INTO T_MRP_SUPPLYDATA (FENTRYID, FCOMPUTEID, FMATERIALID, FDATASOURCE, FSUPPLYDATE, FBASEUNITID, FBASETOTALQTY, FRELATIONFORMID,
    FRELATIONINTERID, FEXTENDCONTROL) VALUES
('R1', 'C1', 100, 'R', '1993-08-08', 10, 30, 'STK_Inventory', 'INV1', 32),
('P1', 'C1', 100, 'P', '2026-03-05', 10, 50, 'PLN_PLANORDER', '5', 32),
('O1', 'C1', 100, 'O', '2026-03-01', 10, 20, 'PUR_PurchaseOrder', '70', 32),
('Q1', 'C1', 100, 'Q', '2026-03-06', 10, 5, 'PLN_REQUIREMENTORDER', '80', 32),
('X1', 'C1', 100, 'P', '2026-03-07', 10, 99, 'PLN_PLANORDER', '6', 0),
('R2', 'C2', 100, 'R', '1993-08-08', 10, 30, 'STK_Inventory', 'INV2', 32);
INSERT INTO T_MRP_RESERVELINK (FID, FGENERATEID, FDEMANDFORMID, FDEMANDINTERID, FDEMANDENTRYID) VALUES
(20, 'C2', 'SAL_SaleOrder', '61', '610'), (30, 'C2', 'SAL_SaleOrder', '62', '620');
INSERT INTO T_MRP_RESERVELINKENTRY (FENTRYID, FID, FGENERATEID, FSUPPLYFORMID, FSUPPLYINTERID, FAUXPROPID, FMTONO, FBASEQTY) VALUES
(21, 20, 'C2', 'STK_Inventory', 'INV2', 0, ' ', 12), (31, 30, 'C2', 'PUR_PurchaseOrder', '70', 7, ' ', 15), (32, 30, 'C2', 'PLN_PLANORDER', '5', 8, ' ', 25);")
            {
            }
        }

        private readonly K3Database db;

        public MRPCalSummaryRptTest(Rows db)
        {
            this.db = db;
        }

        [Fact]
        public void CarriesOpeningNetAndClosingStockThroughADimensionsDates()
        {
            // Rows for M001 run in date order, then a row with a null date holding the totals.
            // Trace: the inventory row opens and closes at 30; on 2026-03-01 demand 100 and
            // purchase 20 give 30 - 100 + 20 = -50; plan order 50 on 03-05 brings -50 to 0;
            // requirement 5 on 03-06 closes at 5. The totals row takes the first opening 30, the
            // last closing 5 and the summed flows.
            var result = this.db.Run<MRPCalSummaryRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'MrpBillNo': 'MRP001', 'MulOrgId': [], 'MtrlCategory': '1,2',
                'SummarizeType': '1', 'MaterialBegin': {'Number': 'M001', 'Name': '螺栓'}, 'MaterialEnd': {'Number': 'M001', 'Name': '螺栓'}}}");

            Assert.Equal(new object[] { "1993-08-08", "2026-03-01", "2026-03-05", "2026-03-06", null }, result.Column("FDEMANDDATE"));
            Assert.Equal(new object[] { 30m, 30m, -50m, 0m, 30m }, result.Column("FOPENSTOCKQTY"));
            Assert.Equal(new object[] { 0m, 100m, 0m, 0m, 100m }, result.Column("FGROSSREQUIREQTY"));
            Assert.Equal(new object[] { 0m, 20m, 0m, 0m, 20m }, result.Column("FALLOWSTOCKQTY"));
            Assert.Equal(new object[] { 0m, 0m, 50m, 0m, 50m }, result.Column("FPLANORDERQTY"));
            Assert.Equal(new object[] { 0m, 0m, 0m, 5m, 5m }, result.Column("FROQTY"));
            // The 10 from the safety-stock demand D2 sits on every row rather than on a row of its
            // own dated 2026-01-15.
            Assert.Equal(new object[] { 10m, 10m, 10m, 10m, 10m }, result.Column("FSAFESTOCKQTY"));
            // The totals row repeats 60 instead of adding the column, which would give 130.
            Assert.Equal(new object[] { 0m, 60m, 60m, 10m, 60m }, result.Column("FNETCALCQTY"));
            Assert.Equal(new object[] { 30m, -50m, 0m, 5m, 5m }, result.Column("FCLOSESTOCKQTY"));
            Assert.Equal(new object[] { "1", "0", "0", "0", "1" }, result.Column("FIsIncludeStock"));
            Assert.Equal(new object[] { "外购", "外购", "外购", "外购", null }, result.Column("FMATERIALCLSID"));
            Assert.All(result.Column("FMATERIALID"), id => Assert.Equal(100, id));
            Assert.Equal("M001(螺栓)--M001(螺栓)", result.Title("FMaterialScope"));
            Assert.Equal("物料编码", result.Title("FSummarizeType"));
            Assert.Equal("MRP001", result.Title("FMrpBillNo"));
            Assert.Equal(19, result.Header.Children.Count);
            Assert.Equal(7, result.SummaryFields.Count);
        }

        [Fact]
        public void RepairSplitsAReservedDemandRowIntoOneRowPerReserveLinkEntry()
        {
            var service = new PrepareDSDataService();
            string reserved = "TMPREPAIR" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Each table gets a fresh name, so the two tables in this test do not collide.
            service.CreateMrpDemandDataTable(this.db.Context, reserved, "C2");

            // D6's 40 is linked through reserve link 30 to entries 31 (15, aux 7) and 32 (25, aux
            // 8). It is replaced by one row for each entry, identified by the link id followed by
            // the entry id, so 30 and 31 give 3031, and 15 + 25 add back to 40. D5 stays as it
            // was, although link 20 also names its sales order, and the call returns 2.
            Assert.Equal(2, service.RepairMrpDemandData(this.db.Context, reserved, "C2"));
            var rows = DBUtils.ExecuteDynamicObject(this.db.Context, "SELECT * FROM " + reserved + " ORDER BY FENTRYID");
            Assert.Equal(new[] { "3031", "3032", "D5" }, rows.Select(r => (string)r["FENTRYID"]));
            Assert.Equal(new[] { 15m, 25m, 12m }, rows.Select(r => (decimal)r["FBASEGROSSQTY"]));
            Assert.Equal(new[] { 7, 8, 0 }, rows.Select(r => (int)r["FAUXPROPID"]));

            string unreserved = "TMPREPAIR" + Guid.NewGuid().ToString("N").Substring(0, 8);
            service.CreateMrpDemandDataTable(this.db.Context, unreserved, "C1");
            // C1 has no reserve links, and the call returns -1 rather than 0.
            Assert.Equal(-1, service.RepairMrpDemandData(this.db.Context, unreserved, "C1"));
        }

        [Fact]
        public void WhenThePlanMapsEmptyMtoStockToAnyStockReservedWithoutMtoGoesToTheDemandsMto()
        {
            // C2 holds 30 in stock, 12 of it reserved from INV2 for sales order 61, which is D5's
            // MTO01 demand. The MTO01 rows open at 12 and its demand of 12 closes them at 0. The
            // blank-MTO rows open with the remaining 18, and D6's 40 leaves -22.
            var result = this.db.Run<MRPCalSummaryRpt>("{'CustomFilter': {'ComputeId': 'C2', 'MulOrgId': [], 'MtrlCategory': '1', 'ShowNoDemandMtrl': false}}");

            Assert.Equal(new object[] { " ", " ", "MTO01", "MTO01" }, result.Column("FMTONO"));
            Assert.Equal(new object[] { "1993-08-08", "2026-03-02", "1993-08-08", "2026-03-01" }, result.Column("FDEMANDDATE"));
            Assert.Equal(new object[] { 18m, 18m, 12m, 12m }, result.Column("FOPENSTOCKQTY"));
            Assert.Equal(new object[] { 18m, -22m, 12m, 0m }, result.Column("FCLOSESTOCKQTY"));
        }

        [Fact]
        public void DatePlannerAndErpClassFiltersChooseTheRows()
        {
            // Category '1' keeps M001, M003 and M004, and planner 5 drops M002. The end date
            // 2026-03-01 drops M003's demand on 03-03, so only M001's rows are left. The
            // organisation and planner titles come from the names inside the filter.
            var result = this.db.Run<MRPCalSummaryRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'MulOrgId': [{'MulOrgId': {'Name': '总厂'}, 'MulOrgId_Id': 1}],
                'MtrlCategory': '1', 'StartDate': '2026-01-10', 'EndDate': '2026-03-01',
                'PlannerID': [{'PlannerID': {'Number': 'P05', 'Name': '李四'}, 'PlannerID_Id': 5}]}}");

            Assert.Equal(new object[] { "1993-08-08", "2026-03-01" }, result.Column("FDEMANDDATE"));
            Assert.Equal(new object[] { "M001", "M001" }, result.Column("FMATERIALNUMBER"));
            Assert.Equal("总厂", result.Title("FOrgId"));
            Assert.Equal("P05(李四)", result.Title("FPlannerID"));
            // ToShortDateString follows the current culture, so the expected text is built the
            // same way.
            Assert.Equal(new DateTime(2026, 1, 10).ToShortDateString() + " 至 " + new DateTime(2026, 3, 1).ToShortDateString(), result.Title("FDateScope"));

            // An empty category applies no class filter, yet M004, which has no demand in C1,
            // still has no rows.
            result = this.db.Run<MRPCalSummaryRpt>("{'CustomFilter': {'ComputeId': 'C1', 'MulOrgId': [], 'MtrlCategory': ''}}");
            Assert.Equal(new object[] { "M001", "M002", "M003" }, result.Column("FMATERIALNUMBER").Distinct());
        }

        [Fact]
        public void ShowingAllComputedMaterialsAddsThoseWithoutDemandInTheMtoRange()
        {
            var result = this.db.Run<MRPCalSummaryRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'MulOrgId': [], 'MtrlCategory': '1', 'ShowAllCalMtrl': true,
                'MtoNoBegin': 'MTO05', 'MtoNoEnd': 'MTO05'}}");

            // Only M004's material data carries MTO05, and it is listed although it has no demand.
            Assert.Equal(new object[] { "M004" }, result.Column("FMATERIALNUMBER").Distinct());
        }

        [Fact]
        public void MaterialsFromAParentFormExpandToTheirBomsLowerLevels()
        {
            // With no ComputeId in the filter, the compute comes from the opening parameters. BOM
            // 1000 of M001 has child material 102, so M003 is added to M001.
            var result = this.db.Run<MRPCalSummaryRpt>(@"{'CustomFilter': {'MulOrgId': [], 'MtrlCategory': '1,2', 'ExpandSubordinateMtrl': true},
                'CustomParams': {'OpenParameter': {'ComputeId': 'C1', 'ComputerNo': 'MRP001', 'LstMaterialId': ['100']}}}");

            Assert.Equal(new object[] { "M001", "M003" }, result.Column("FMATERIALNUMBER").Distinct());
            Assert.Equal("是", result.Title("FExpandSubordinateMtrl"));
        }
    }
}
