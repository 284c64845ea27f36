/*
 * Runs the material supply and demand detail report over stored detail rows of compute C1 and
 * simulated compute S1. In one shared fixture, these rows are joined to sales orders, plan orders,
 * inventory, stock locations and unit rates. Tests open the report with a direct filter, a drill
 * from a summary row, opening parameters from a compute with dates and materials, and a simulated
 * compute. They check the listed bills and their looked-up names row by row.
 */
using Kingdee.K3.MFG.PLN.App.ReportPlugIn.SupplyDemand;
using Xunit;

namespace ReportPlugIn.Tests
{
    public class MtrlSupplyDemandDetailRptTest : IClassFixture<MtrlSupplyDemandDetailRptTest.Rows>
    {
        public class Rows : K3Database
        {
            /// <summary>
            /// PLO006 has quantity 0, PLO007 has data type X1, PLO008 is material M002, and only
            /// material 100 gets an ERP class from the closing UPDATE. Reserve link 7 exists both
            /// in the MRP table for C1 and in the simulation table for S1, and each points to a
            /// different source bill.
            /// </summary>
            public Rows() : base(@"
INSERT INTO T_ORG_ORGANIZATIONS_L (FORGID, FNAME) VALUES (1, '总厂');
INSERT INTO T_BD_UNIT VALUES (10, 2), (11, 0);
INSERT INTO T_BD_UNIT_L (FUNITID, FNAME) VALUES (10, '个'), (11, '箱');
INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FMASTERID, FUSEORGID) VALUES (100, 'M001', 100, 1), (101, 'M002', 101, 1);
INSERT INTO T_BD_MATERIAL_L (FMATERIALID, FNAME) VALUES (100, '螺栓'), (101, '螺母');
INSERT INTO T_BD_MATERIALBASE (FMATERIALID, FERPCLSID, FBASEUNITID) VALUES (100, '1', 10);
INSERT INTO T_BD_MATERIALPRODUCE (FMATERIALID, FPRODUCEUNITID, FBOMUNITID) VALUES (100, 10, 11);
INSERT INTO T_BD_MATERIALSUBCON (FMATERIALID, FSUBCONUNITID) VALUES (100, 10);
INSERT INTO T_BD_UNITCONVERTRATE (FMATERIALID, FCURRENTUNITID, FDESTUNITID, FCONVERTNUMERATOR, FCONVERTDENOMINATOR) VALUES (100, 10, 11, 1, 10);
INSERT INTO T_META_OBJECTTYPE_L (FID, FNAME) VALUES ('SAL_SaleOrder', '销售订单'), ('PLN_PLANORDER', '计划订单'), ('STK_Inventory', '即时库存');
INSERT INTO T_BD_CUSTOMER_L (FCUSTID, FNAME) VALUES (7, '华南客户');
INSERT INTO T_SAL_ORDER (FID, FBILLNO, FCUSTID, FDOCUMENTSTATUS) VALUES (60, 'SO001', 7, 'C');
INSERT INTO T_SAL_ORDERENTRY (FENTRYID, FID, FSEQ, FMATERIALID) VALUES (600, 60, 3, 100);
INSERT INTO T_PLN_PLANORDER (FID, FBILLNO, FMATERIALID, FDOCUMENTSTATUS) VALUES (5, 'PLO005', 100, 'B');
INSERT INTO T_PLN_MRPLOG VALUES ('C1', '2026-01-15', '0'), ('S1', '2026-01-15', '1');
INSERT INTO T_MRP_DEMANDDATA_F (FENTRYID, FDEMANDTYPE) VALUES ('DD1', '1');
INSERT INTO T_STK_INVENTORY (FID, FMATERIALID, FSTOCKID, FSTOCKLOCID, FBASEQTY) VALUES ('INV1', 100, 1, 77, 20);
INSERT INTO T_BD_STOCK_L (FSTOCKID, FNAME) VALUES (1, '原料仓');
INSERT INTO T_BAS_FLEXVALUESDETAIL VALUES (77, 501, 502);
INSERT INTO T_BAS_FLEXVALUESENTRY_L (FENTRYID, FNAME) VALUES (501, 'A区'), (502, '1排');
INSERT INTO T_MRP_RESERVELINK (FID, FGENERATEID, FSRCFORMID, FSRCINTERID, FSRCENTRYID) VALUES (7, 'C1', 'SAL_SaleOrder', '60', '600');
INSERT INTO T_SIM_RESERVELINK (FID, FGENERATEID, FSRCFORMID, FSRCINTERID) VALUES (7, 'S1', 'PLN_PLANORDER', '5');
INSERT INTO T_PLN_MTRLDSDETAILDATA (FCOMPUTEID, FDATATYPE, FMATERIALID, FMATERIALMASTERID, FMATERIALNUMBER, FMTONO, FORGID, FDATE, FBILLFORMID,
    FBILLNUMBER, FBILLID, FBILLENTRYID, FBASEQTY, FBASEUNITID, FSALEORDERID, FRESERVELINKID, FMRPDEMANDENTRYID, FDSTYPE) VALUES
('C1', 'D4', 100, 100, 'M001', 'MTO01', 1, '2026-03-01', 'SAL_SaleOrder', 'SO001', '60', '600', 50, 10, 60, 7, 'DD1', '1'),
('C1', 'S3', 100, 100, 'M001', ' ', 1, '2026-02-01', 'STK_Inventory', 'INV1', 'INV1', ' ', 20, 10, 0, 7, ' ', '2'),
('C1', 'P3', 100, 100, 'M001', ' ', 1, '2026-04-01', 'PLN_PLANORDER', 'PLO005', '5', ' ', 30, 10, 0, 0, ' ', '2'),
('C1', 'P3', 100, 100, 'M001', ' ', 1, '2026-04-01', 'PLN_PLANORDER', 'PLO006', '6', ' ', 0, 10, 0, 0, ' ', '2'),
('C1', 'X1', 100, 100, 'M001', ' ', 1, '2026-04-01', 'PLN_PLANORDER', 'PLO007', '7', ' ', 9, 10, 0, 0, ' ', '2'),
('C1', 'P3', 101, 101, 'M002', ' ', 1, '2026-04-01', 'PLN_PLANORDER', 'PLO008', '8', ' ', 3, 10, 0, 0, ' ', '2'),
('S1', 'P3', 100, 100, 'M001', ' ', 1, '2026-04-01', 'PLN_PLANORDER', 'PLO005', '5', ' ', 12, 10, 0, 7, ' ', '2');
UPDATE T_PLN_MTRLDSDETAILDATA SET FMATERIALERPCLSID = '1' WHERE FMATERIALID = 100;")
            {
            }
        }

        private readonly K3Database db;

        public MtrlSupplyDemandDetailRptTest(Rows db)
        {
            this.db = db;
        }

        [Fact]
        public void ListsTheComputesSupplyAndDemandRowsWithBillStatusSourceBillAndStockLocation()
        {
            // Only the sales order, inventory and PLO005 rows are expected; PLO006, PLO007 and
            // PLO008 are not. The sales order and inventory rows share reserve link 7, whose C1
            // source is entry 600 of SO001 with seq 3, so both show SO001 and 3. PLO005 has link 0
            // and gets null and 0.
            var result = this.db.Run<MtrlSupplyDemandDetailRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'MrpBillNo': 'MRP001', 'MulOrgId': [{'MulOrgId_Id': 1}],
                'MaterialBegin': {'Number': 'M001', 'Name': '螺栓'}, 'MaterialEnd': {'Number': 'M001', 'Name': '螺栓'}}}");

            Assert.Equal("物料供需明细表", result.ReportName);
            Assert.Equal(new object[] { "SO001", "INV1", "PLO005" }, result.Column("FDSBILLNO"));
            Assert.Equal(new object[] { 100001, 100001, int.MaxValue }, result.Column("FORDERBY"));
            Assert.Equal(new object[] { "销售订单", "即时库存", "计划订单" }, result.Column("FDSFORMNAME"));
            // Status comes from each bill's document status; inventory has none and gives an empty
            // string.
            Assert.Equal(new object[] { "C", "", "B" }, result.Column("FCURRENTSTATUS"));
            Assert.Equal(new object[] { "华南客户", "", "" }, result.Column("FCUSTNAME"));
            Assert.Equal(new object[] { "SO001", "SO001", null }, result.Column("FSRCBILLNO"));
            Assert.Equal(new object[] { 3, 3, 0 }, result.Column("FSRCSEQ"));
            Assert.Equal(new object[] { "", "原料仓", "" }, result.Column("FSTOCKNAME"));
            // Location 77 lists flex values 501 and 502, whose names join with ';'. Rows without a
            // location give null, while a missing stock name gives an empty string.
            Assert.Equal(new object[] { null, "A区;1排", null }, result.Column("FSTOCKLOC"));
            Assert.Equal(new object[] { "总厂", "总厂", "总厂" }, result.Column("FDSORGNAME"));
            Assert.Equal("M001(螺栓)--M001(螺栓)", result.Title("FMaterialScope"));
            Assert.Equal("MRP001", result.Title("FMrpBillNo"));
        }

        [Fact]
        public void AMaterialEndWithAnErpClassKeepsTheRowsOfThatClass()
        {
            // M002 lies within the material range but has no ERP class, so category '1' drops
            // PLO008 and the rows match the first test.
            var result = this.db.Run<MtrlSupplyDemandDetailRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'MulOrgId': [],
                'MaterialEnd': {'Number': 'M002', 'Name': '螺母'}, 'MtrlCategory': '1'}}");

            Assert.Equal(new object[] { "SO001", "INV1", "PLO005" }, result.Column("FDSBILLNO"));
        }

        [Fact]
        public void DrillFromASummaryRowTakesItsComputeMaterialAndMto()
        {
            // Only the SO001 row carries the drilled row's MTO01.
            var result = this.db.Run<MtrlSupplyDemandDetailRpt>(@"{'CustomFilter': {},
                'CustomParams': {'ParentReportFilter': {'CustomFilter': {'ComputeId': 'C1', 'MrpBillNo': 'MRP001'}},
                    'ParentReportCurrentRow': {'FMATERIALMASTERID': 100, 'FMATERIALNUMBER': 'M001', 'FMATERIALNAME': '螺栓', 'FMTONO': 'MTO01', 'FBOMID': 0, 'FAUXPROPGROUPID': 0}}}");

            Assert.Equal(new object[] { "SO001" }, result.Column("FDSBILLNO"));
            Assert.Equal("M001(螺栓)--M001(螺栓)", result.Title("FMaterialScope"));
            Assert.Equal("MRP001", result.Title("FMrpBillNo"));
        }

        [Fact]
        public void OpenedFromAComputeWithDatesAndMaterialsInBusinessUnits()
        {
            // SO001 on 2026-03-01 and PLO005 on 2026-04-01 fall within the opening dates, while
            // INV1 on 2026-02-01 does not, and PLO008's material 101 is not in the material list.
            // The rate from unit 10 to 11 is 1/10, so 50 and 30 become 5 and 3 in 箱.
            var result = this.db.Run<MtrlSupplyDemandDetailRpt>(@"{'CustomFilter': {'DisBusUnitQty': true},
                'CustomParams': {'OpenParameter': {'ComputeId': 'C1', 'ComputerNo': 'MRP001', 'QueryConnAll': 'True', 'LstMaterialId': ['100'],
                    'OpenBeginDate': '2026-03-01', 'OpenEndDate': '2026-04-01 08:00:00'}}}");

            Assert.Equal(new object[] { "SO001", "PLO005" }, result.Column("FDSBILLNO"));
            Assert.Equal(new object[] { 5m, 3m }, result.Column("FDSQTY"));
            Assert.Equal(new object[] { "箱", "箱" }, result.Column("FBASEUNITNAME"));
            Assert.Equal("MRP001", result.Title("FMrpBillNo"));
        }

        [Fact]
        public void ASimulatedComputeTakesSourceBillsFromTheSimulatedReserveLinks()
        {
            var result = this.db.Run<MtrlSupplyDemandDetailRpt>("{'CustomFilter': {'ComputeId': 'S1'}}");

            // In the MRP log, S1 carries '1' and C1 '0'. Link 7 is expected to resolve through the
            // simulation table, giving plan order 5 and its material 100 rather than the sales
            // order that C1's link 7 names.
            Assert.Equal(new object[] { "PLO005" }, result.Column("FSRCBILLNO"));
            Assert.Equal(new object[] { 100 }, result.Column("FSRCMATERIALID"));
        }
    }
}
