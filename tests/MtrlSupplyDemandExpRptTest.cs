/*
 * Runs the exception report over MRP exception rows of computes C0 and C1 and the net adjustments
 * of exception E1, in one shared fixture. In the expected rows, E1 appears once for each of its
 * two adjustments, with the adjustment's type and days, while the other exceptions appear once
 * with their own type. Tests check rows, captions and titles for filters on type, bill form and
 * material, for optional supplier and buyer columns, and for the choice of compute when none or a
 * parent's is given.
 */
using Kingdee.K3.MFG.PLN.App.ReportPlugIn.SupplyDemand;
using Xunit;

namespace ReportPlugIn.Tests
{
    public class MtrlSupplyDemandExpRptTest : IClassFixture<MtrlSupplyDemandExpRptTest.Rows>
    {
        public class Rows : K3Database
        {
            public Rows() : base(@"
INSERT INTO T_ORG_ORGANIZATIONS_L (FORGID, FNAME) VALUES (1, '总厂');
INSERT INTO T_BD_UNIT VALUES (10, 2);
INSERT INTO T_BD_UNIT_L (FUNITID, FNAME) VALUES (10, '个');
INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FMASTERID, FUSEORGID) VALUES (100, 'M001', 100, 1), (101, 'M002', 101, 1);
INSERT INTO T_BD_MATERIAL_L (FMATERIALID, FNAME) VALUES (100, '螺栓'), (101, '螺母');
INSERT INTO T_META_OBJECTTYPE_L (FID, FNAME) VALUES ('PRD_MO', '生产订单'), ('PLN_PLANORDER', '计划订单');
INSERT INTO T_PRD_MO (FID, FBILLNO, FDOCUMENTSTATUS) VALUES (30, 'MO001', 'C');
INSERT INTO T_PRD_MOENTRY (FENTRYID, FID, FSEQ, FMATERIALID) VALUES (300, 30, 2, 100);
INSERT INTO T_PLN_PLANORDER (FID, FBILLNO, FMATERIALID, FSUPPLIERID, FDOCUMENTSTATUS) VALUES (5, 'PLO005', 101, 9, 'B');
INSERT INTO T_PLN_PLANORDER_B VALUES (5, 3);
INSERT INTO T_PRD_FEEDMTRL (FID, FBILLNO) VALUES (90, 'BL-090');
INSERT INTO T_PRD_FEEDMTRLENTRY (FENTRYID, FID, FSEQ, FMATERIALID) VALUES (901, 90, 2, 101);
INSERT INTO T_BD_SUPPLIER_L (FSUPPLIERID, FNAME) VALUES (9, '五金供应商');
INSERT INTO V_BD_BUYER_L (FID, FNAME) VALUES (3, '张三');
INSERT INTO T_MRP_COMPUTEBILL (FID, FBILLNO) VALUES ('C0', 'MRP000'), ('C1', 'MRP001');
INSERT INTO T_PLN_MRPLOG (FCOMPUTEID, FCREATEDATE) VALUES ('C0', '2026-01-01'), ('C1', '2026-02-01');
INSERT INTO T_MRP_EXCEPTIONDATA (FENTRYID, FCOMPUTEID, FEXCEPTIONTYPE, FMATERIALID, FORGID, FRELATIONFORMID, FRELATIONINTERID,
    FRELATIONENTRYID, FRELATIONBILLNO, FBASEUNITID, FBASEBILLQTY) VALUES
('E1', 'C1', '10', 100, 1, 'PRD_MO', '30', '300', 'MO001', 10, 40),
('E2', 'C1', '50', 101, 1, 'PLN_PLANORDER', '5', '0', 'PLO005', 10, 30),
('E3', 'C1', '99', 101, 1, 'PLN_PLANORDER', '5', '0', 'PLO005', 10, 30),
('E4', 'C0', '50', 100, 1, 'PRD_MO', '30', '300', 'MO001', 10, 40),
('E5', 'C0', '25', 101, 1, 'PRD_FeedMtrl', '90', '901', 'BL-090', 10, 5);
INSERT INTO T_MRP_NETADJUSTDATA (FDETAILID, FENTRYID, FADJTYPE, FRELATIONFORMID, FSTARTDATE, FADJSTARTDATE, FDATETIME, FADJDATETIME,
    FADJDAYS, FBASEADJQTY) VALUES
(1, 'E1', '16', 'PRD_MO', '2026-03-01', '2026-03-03', '2026-03-10', '2026-03-12', 2, 40),
(2, 'E1', '11', 'PRD_MO', '2026-03-01', '2026-02-26', '2026-03-10', '2026-03-07', -3, 40);")
            {
            }
        }

        private readonly K3Database db;

        public MtrlSupplyDemandExpRptTest(Rows db)
        {
            this.db = db;
        }

        [Fact]
        public void ListsEachExceptionAndEachAdjustmentOfTheComputesBills()
        {
            // E1's type 10 appears nowhere; its adjustments 11 (-3 days) and 16 (2 days) give two
            // rows, and E2, which has no adjustments, has null days. E3, with type 99, is not
            // listed. Bill numbers add the entry seq after /, so MO entry 300 with seq 2 gives
            // MO001/2, while PLO005 has entry 0 and no seq.
            var result = this.db.Run<MtrlSupplyDemandExpRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'MrpBillNo': 'MRP001',
                'OrgId': [{'OrgId': {'Name': '总厂'}, 'OrgId_Id': 1}], 'QueryObject': [], 'ExceptionType': ''}}");

            Assert.Equal("例外信息查询表", result.ReportName);
            Assert.Equal(new object[] { "PLO005", "MO001/2", "MO001/2" }, result.Column("FBillNOAndSeq"));
            Assert.Equal(new object[] { "50", "11", "16" }, result.Column("FExpCode"));
            Assert.Equal(new object[] { "无BOM", "提前需", "延后供" }, result.Column("FExpInfoDescription"));
            Assert.Equal(new object[] { null, -3, 2 }, result.Column("FAdjustDay"));
            Assert.Equal(new object[] { "计划订单", "生产订单", "生产订单" }, result.Column("FBillName"));
            Assert.Equal(new object[] { "螺母", "螺栓", "螺栓" }, result.Column("FMaterialName"));
            Assert.Equal(new object[] { "B", "C", "C" }, result.Column("FDOCUMENTSTATUS"));
            // Supplier names stay null here with no extra columns requested; the fourth test asks
            // for them.
            Assert.Equal(new object[] { null, null, null }, result.Column("FSUPPLYNAME"));
            Assert.Equal("总厂", result.Title("FOrgId"));
            Assert.Equal("全部单据", result.Title("FQueryObject"));
            Assert.Equal("全部", result.Title("FMaterialScope"));
        }

        [Fact]
        public void ExceptionTypesQueryObjectsAndMaterialsNarrowTheRows()
        {
            // Type 16 is outside '11,50', the type 50 row is a plan order outside PRD_MO, and
            // MO001's material meets the begin M001. The type title joins the captions with ';' in
            // the order 11, 50.
            var result = this.db.Run<MtrlSupplyDemandExpRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'OrgId': [], 'ExceptionType': '11,50',
                'QueryObject': [{'QueryObject': {'Name': '生产订单'}, 'QueryObject_Id': 'PRD_MO'}], 'MaterialBegin': {'Number': 'M001'}}}");

            Assert.Equal(new object[] { "11" }, result.Column("FExpCode"));
            Assert.Equal("提前需;无BOM", result.Title("FExceptionType"));
            Assert.Equal("生产订单", result.Title("FQueryObject"));
        }

        [Fact]
        public void ExceptionTypesWithoutACaptionShowTheirCodeAndAFeedBillItsNumberAndSeq()
        {
            // Type 96 matches no row, and both 25 and 96 show as their codes. E4's type 50 is
            // outside the list. Feed bill BL-090 shows with seq 2 of entry 901.
            var result = this.db.Run<MtrlSupplyDemandExpRpt>("{'CustomFilter': {'ComputeId': 'C0', 'OrgId': [], 'QueryObject': [], 'ExceptionType': '25,96'}}");

            Assert.Equal(new object[] { "25" }, result.Column("FExpCode"));
            Assert.Equal(new object[] { "25" }, result.Column("FExpInfoDescription"));
            Assert.Equal(new object[] { "BL-090/2" }, result.Column("FBillNOAndSeq"));
            Assert.Equal("25;96", result.Title("FExceptionType"));
        }

        [Fact]
        public void ShownSupplierAndPurchaserColumnsGetTheRelatedBillsNames()
        {
            // Plan order 5 links supplier 9 and, through the 3 in T_PLN_PLANORDER_B, buyer 3; the
            // MO rows get null.
            var result = this.db.Run<MtrlSupplyDemandExpRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'OrgId': [], 'QueryObject': [], 'ExceptionType': ''},
                'ColumnInfo': ['FSUPPLYID', 'FPURCHERID']}");

            Assert.Equal(new object[] { "五金供应商", null, null }, result.Column("FSUPPLYNAME"));
            Assert.Equal(new object[] { "张三", null, null }, result.Column("FPURCHERNAME"));
        }

        [Fact]
        public void WithoutAComputeTheLatestOneIsShownAndADrillTakesTheParentsCompute()
        {
            // With no compute given, C1 is shown; its log date of 2026-02-01 is later than C0's
            // 2026-01-01.
            var result = this.db.Run<MtrlSupplyDemandExpRpt>("{'CustomFilter': {'OrgId': [], 'QueryObject': [], 'ExceptionType': ''}}");
            Assert.Equal(new object[] { "50", "11", "16" }, result.Column("FExpCode"));
            Assert.Equal("MRP001", result.Title("FHeadMrpBillNo"));

            // The drill takes C0 from the parent filter and material 100 from the row, which
            // leaves E4; E5 is material 101.
            result = this.db.Run<MtrlSupplyDemandExpRpt>(@"{'CustomFilter': {'OrgId': [], 'QueryObject': [], 'ExceptionType': ''},
                'CustomParams': {'ParentFormId': 'PLN_MtrlSupplyDemandRpt', 'ParentReportFilter': {'CustomFilter': {'ComputeId': 'C0', 'MrpBillNo': 'MRP000'}},
                    'ParentReportCurrentRow': {'FMATERIALMASTERID': 100}}}");
            Assert.Equal(new object[] { "MO001/2" }, result.Column("FBillNOAndSeq"));
            Assert.Equal(new object[] { "50" }, result.Column("FExpCode"));
        }
    }
}
