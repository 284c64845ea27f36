/*
 * Runs InvReserveAnalyzeRpt against one seeded database and checks how each inventory row's
 * available quantity is used up by the reservations made against it. The fixture holds two
 * inventory rows of one material in two organisations and stocks, with reserve links from a PPBOM,
 * sales orders and a reserve bill. The tests vary the filter's organisations, demand types, stock
 * range, transfer-only switch, sort, filter string and page, then read back columns and titles.
 * The expected quantities trace as running subtractions down the rows of each inventory row.
 */
using Kingdee.K3.MFG.PLN.App.ReportPlugIn;
using Xunit;

namespace ReportPlugIn.Tests
{
    public class InvReserveAnalyzeRptTest : IClassFixture<InvReserveAnalyzeRptTest.Rows>
    {
        /// <summary>
        /// INV1 holds 100 base and 10 secondary in org 1, stock 1 (number CK02), location 77; INV2
        /// holds 200 and 20 in org 2, stock 2 (number CK01). Links 11 to 13 reserve 30, 20 and 10
        /// from INV1, and links 21 to 24 reserve 40, 30, 20 and 10 from INV2. The demand, source
        /// and reserve bill entries supply the sequences, customers, issue stocks and locations the
        /// tests expect.
        /// </summary>
        public class Rows : K3Database
        {
            public Rows() : base(@"
INSERT INTO T_ORG_ORGANIZATIONS VALUES (1, '100'), (2, '200');
INSERT INTO T_ORG_ORGANIZATIONS_L (FORGID, FNAME) VALUES (1, '总厂'), (2, '分厂');
INSERT INTO T_META_OBJECTTYPE VALUES ('PRD_PPBOM'), ('SAL_SaleOrder'), ('PLN_RESERVE'), ('STK_Inventory');
INSERT INTO T_META_OBJECTTYPE_L (FID, FNAME) VALUES ('PRD_PPBOM', '生产用料清单'), ('SAL_SaleOrder', '销售订单'), ('PLN_RESERVE', '预留单'),
    ('STK_Inventory', '即时库存');
INSERT INTO T_BD_UNIT_L (FUNITID, FNAME) VALUES (10, '个'), (11, '箱');
INSERT INTO T_BD_UNITCONVERTRATE (FMATERIALID, FCURRENTUNITID, FDESTUNITID, FCONVERTNUMERATOR, FCONVERTDENOMINATOR) VALUES (0, 10, 11, 1, 10);
INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FMASTERID) VALUES (100, 'M001', 100);
INSERT INTO T_BD_MATERIAL_L (FMATERIALID, FNAME) VALUES (100, '螺栓');
INSERT INTO T_BD_MATERIALSTOCK VALUES (100, 1, 10);
INSERT INTO T_BD_STOCK VALUES (1, 'CK02'), (2, 'CK01');
INSERT INTO T_BD_STOCK_L (FSTOCKID, FNAME) VALUES (1, '原料仓'), (2, '成品仓');
INSERT INTO T_BD_STOCKSTATUS VALUES (1, '1');
INSERT INTO T_BAS_FLEXVALUESDETAIL VALUES (77, 501, 502), (78, 503, NULL);
INSERT INTO T_BAS_FLEXVALUESENTRY_L (FENTRYID, FNAME) VALUES (501, 'A区'), (502, '1排'), (503, 'B区');
INSERT INTO T_STK_INVENTORY (FID, FMATERIALID, FSTOCKORGID, FSTOCKID, FSTOCKLOCID, FSTOCKSTATUSID, FSTOCKUNITID, FBASEUNITID, FBASEQTY, FSECQTY)
    VALUES ('INV1', 100, 1, 1, 77, 1, 11, 10, 100, 10);
INSERT INTO T_BD_CUSTOMER VALUES (7, 'C7'), (8, 'C8'), (9, 'C9');
INSERT INTO T_BD_CUSTOMER_L (FCUSTID, FNAME) VALUES (7, '华南客户'), (8, '北方客户'), (9, '西部客户');
INSERT INTO T_PRD_PPBOMENTRY (FENTRYID, FID, FSEQ, FMATERIALID) VALUES (101, 1, 4, 100);
INSERT INTO T_PRD_PPBOMENTRY_C (FENTRYID, FSUPPLYORG, FSTOCKID, FSTOCKLOCID) VALUES (101, 2, 2, 78);
INSERT INTO T_SAL_ORDER (FID, FBILLNO, FCUSTID) VALUES (60, 'SO001', 7);
INSERT INTO T_SAL_ORDERENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FSTOCKORGID, FSOSTOCKID) VALUES (600, 60, 1, 100, 1, 1);
INSERT INTO T_PLN_FORECASTENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FCUSTID) VALUES (501, 50, 2, 100, 8);
INSERT INTO T_PLN_RESERVEBILL VALUES (90, 'RB001', 'BD_Customer', 9);
INSERT INTO T_PLN_RESERVEBILLENTRY VALUES (900, 90, 3, 100);
INSERT INTO T_PLN_RESERVELINK (FID, FDEMANDFORMID, FINTDEMANDID, FINTDEMANDENTRYID, FDEMANDBILLNO, FDEMANDORGID, FDEMANDDATE, FMATERIALID,
    FRESERVETYPE, FPRIORITY, FSRCFORMID, FSRCBILLNO, FINTSRCENTRYID) VALUES
(11, 'PRD_PPBOM', 1, 101, 'PPBOM001', 2, '2026-03-01', 100, '1', 1, 'SAL_SaleOrder', 'SO001', 600),
(12, 'SAL_SaleOrder', 60, 600, 'SO001', 1, '2026-03-05', 100, '1', 1, 'PLN_FORECAST', 'FO001', 501),
(13, 'PLN_RESERVE', 90, 900, 'RB001', 1, '2026-03-05', 100, '1', 1, 'PLN_RESERVE', 'RB001', 900);
INSERT INTO T_PLN_RESERVELINKENTRY (FENTRYID, FID, FSUPPLYFORMID, FSUPPLYINTERID, FBASEQTY, FSECQTY) VALUES
(111, 11, 'STK_Inventory', 'INV1', 30, 3), (121, 12, 'STK_Inventory', 'INV1', 20, 2), (131, 13, 'STK_Inventory', 'INV1', 10, 1);
INSERT INTO T_STK_INVENTORY (FID, FMATERIALID, FSTOCKORGID, FSTOCKID, FSTOCKSTATUSID, FSTOCKUNITID, FBASEUNITID, FBASEQTY, FSECQTY)
    VALUES ('INV2', 100, 2, 2, 1, 11, 10, 200, 20);
INSERT INTO T_PLN_RESERVELINK (FID, FDEMANDFORMID, FINTDEMANDID, FINTDEMANDENTRYID, FDEMANDBILLNO, FDEMANDORGID, FDEMANDDATE, FMATERIALID,
    FRESERVETYPE, FPRIORITY) VALUES
(21, 'SAL_SaleOrder', 60, 600, 'SO021', 2, '2026-04-01', 100, '1', 1), (22, 'PRD_PPBOM', 1, 101, 'PPBOM022', 2, '2026-04-02', 100, '1', 1),
(23, 'SAL_SaleOrder', 60, 600, 'SO023', 2, '2026-04-03', 100, '1', 1), (24, 'PRD_PPBOM', 1, 101, 'PPBOM024', 2, '2026-04-04', 100, '1', 1);
INSERT INTO T_PLN_RESERVELINKENTRY (FENTRYID, FID, FSUPPLYFORMID, FSUPPLYINTERID, FBASEQTY, FSECQTY) VALUES
(211, 21, 'STK_Inventory', 'INV2', 40, 4), (221, 22, 'STK_Inventory', 'INV2', 30, 3), (231, 23, 'STK_Inventory', 'INV2', 20, 2), (241, 24, 'STK_Inventory', 'INV2', 10, 1);
-- a live database's statistics, with more stocks than report rows
INSERT INTO T_BD_STOCK_L (FSTOCKID, FNAME) SELECT 100 + g, 'S' || g FROM generate_series(1, 40) g;
ANALYZE T_BD_STOCK_L;")
            {
            }
        }

        private readonly K3Database db;

        public InvReserveAnalyzeRptTest(Rows db)
        {
            this.db = db;
        }

        [Fact]
        public void ReservationsUseUpTheInventoryRowsAvailableQuantityInTurn()
        {
            // Org 1 keeps only INV1 and its links, even though link 11's demand org is 2. Link 13
            // drops out because PLN_RESERVE is not among the demand types.
            var result = this.db.Run<InvReserveAnalyzeRpt>("{'CustomFilter': {'StockOrgId': '1', 'DemandType': 'PRD_PPBOM,SAL_SaleOrder,STK_Inventory'}}");

            Assert.Equal("库存预留分析表", result.ReportName);
            Assert.Equal(new object[] { null, "PPBOM001", "SO001" }, result.Column("FDEMANDBILLNO"));
            // The available quantity runs down INV1's rows: 100, then 100 − 30 = 70 after
            // PPBOM001, then 70 − 20 = 50 after SO001. The secondary quantity runs 10, 7, 5 the
            // same way.
            Assert.Equal(new object[] { 100m, 70m, 50m }, result.Column("FBASEAVBQTY"));
            Assert.Equal(new object[] { 10m, 7m, 5m }, result.Column("FSECAVBQTY"));
            // The inventory row has an empty reserve type, but null in the demand, sequence,
            // customer and issue columns.
            Assert.Equal(new object[] { "", "1", "1" }, result.Column("FRESERVETYPE"));
            // Entry sequences come from the demand entries (PPBOM entry 101 is 4, sales order
            // entry 600 is 1). Source sequences come from the source entries (sales order entry
            // 600 is 1, forecast entry 501 is 2).
            Assert.Equal(new object[] { null, 4, 1 }, result.Column("FDEMANDBILLNOENTRYSEQ"));
            Assert.Equal(new object[] { null, 1, 2 }, result.Column("FSRCENTRYSEQ"));
            // PPBOM001 takes customer 7 from its source sales order, and SO001 takes customer 8
            // from its source forecast entry rather than its own customer 7.
            Assert.Equal(new object[] { null, "华南客户", "北方客户" }, result.Column("FCUSTNAME"));
            // Every row shows INV1's location 77, whose two flex values are joined with ';'. The
            // issue stock and location come from the demand entry: PPBOM entry 101 has stock 2 and
            // location 78, whose null second value is left out; sales order entry 600 has stock 1
            // and no location.
            Assert.Equal(new object[] { "A区;1排", "A区;1排", "A区;1排" }, result.Column("FSTOCKLOC"));
            Assert.Equal(new object[] { null, "成品仓", "原料仓" }, result.Column("FISSUESTOCKNAME"));
            Assert.Equal(new object[] { null, "B区", null }, result.Column("FISSUESTOCKLOC"));
            Assert.Equal("总厂", result.Title("FStockOrgId"));
            // STK_Inventory is titled 手工锁库 rather than with its form name from
            // T_META_OBJECTTYPE_L. With no material in the filter, the scope title is 全部.
            Assert.Equal("生产用料清单;销售订单;手工锁库", result.Title("FDemandType"));
            Assert.Equal("全部", result.Title("FMaterialScope"));
            Assert.Equal(new[] { "FSecQty", "FBaseDemandQty" }, result.SummaryFields.ConvertAll(f => f.FieldName));
        }

        [Fact]
        public void TheAvailableQuantityRunsInReportOrderAcrossOrganisationsAndAStockRangeGoesByStockNumber()
        {
            // With both orgs, INV2's block follows INV1's and restarts from its own 200: 200 − 40
            // = 160, then 130, 110 and 100.
            var result = this.db.Run<InvReserveAnalyzeRpt>("{'CustomFilter': {'StockOrgId': '1,2', 'DemandType': 'PRD_PPBOM,SAL_SaleOrder,STK_Inventory'}}");

            Assert.Equal(new object[] { null, "PPBOM001", "SO001", null, "SO021", "PPBOM022", "SO023", "PPBOM024" }, result.Column("FDEMANDBILLNO"));
            Assert.Equal(new object[] { 100m, 70m, 50m, 200m, 160m, 130m, 110m, 100m }, result.Column("FBASEAVBQTY"));

            // BeginStockId has ID 1 but number CK02. Stock 2's number CK01 sorts below it, so only
            // INV1's block remains; a range compared by id would have kept stock 2.
            result = this.db.Run<InvReserveAnalyzeRpt>(@"{'CustomFilter': {'StockOrgId': '1,2', 'DemandType': 'PRD_PPBOM,SAL_SaleOrder,STK_Inventory',
                'BeginStockId': {'ID': 1, 'Number': 'CK02', 'Name': '原料仓'}}}");
            Assert.Equal(new object[] { null, "PPBOM001", "SO001" }, result.Column("FDEMANDBILLNO"));
        }

        [Fact]
        public void NeedTransferOnlyKeepsReservationsFromAnotherOrganisationOrStockWithoutTheInventoryRow()
        {
            // Only PPBOM001 stays, because its demand org 2 differs from INV1's org 1, while
            // SO001's demand org 1 and issue stock 1 match INV1. The inventory row is not listed,
            // and the quantity runs from zero to −30.
            var result = this.db.Run<InvReserveAnalyzeRpt>("{'CustomFilter': {'StockOrgId': '1', 'DemandType': 'PRD_PPBOM,SAL_SaleOrder', 'NeedTransOnly': true}}");

            Assert.Equal(new object[] { "PPBOM001" }, result.Column("FDEMANDBILLNO"));
            Assert.Equal(new object[] { -30m }, result.Column("FBASEAVBQTY"));

            // each stock row's reservations count from nothing
            result = this.db.Run<InvReserveAnalyzeRpt>("{'CustomFilter': {'StockOrgId': '1,2', 'DemandType': 'PRD_PPBOM,SAL_SaleOrder', 'NeedTransOnly': true}}");
            // In INV2 (org 2, stock 2), SO021 and SO023 stay because sales order entry 600 issues
            // from stock 1. PPBOM022 and PPBOM024 issue from stock 2 of org 2 and are dropped.
            // Only the kept links subtract: −40, then −40 − 20 = −60.
            Assert.Equal(new object[] { "PPBOM001", "SO021", "SO023" }, result.Column("FDEMANDBILLNO"));
            Assert.Equal(new object[] { -30m, -40m, -60m }, result.Column("FBASEAVBQTY"));
        }

        [Fact]
        public void TheUsersSortAndFilterStringsApplyAndAPageKeepsItsCustomerName()
        {
            // Under org 1, the sales order and the reserve bill leave 100, then 80 after SO001's
            // 20, then 70 after RB001's 10, so all three rows pass the filter string. The
            // inventory row, with its null bill number, comes first under the descending sort.
            var result = this.db.Run<InvReserveAnalyzeRpt>(@"{'CustomFilter': {'StockOrgId': '1', 'DemandType': 'SAL_SaleOrder,PLN_RESERVE'},
                'SortString': 'FDEMANDBILLNO DESC', 'FilterString': 'FBASEAVBQTY > 0'}");
            Assert.Equal(new object[] { null, "SO001", "RB001" }, result.Column("FDEMANDBILLNO"));
            Assert.Equal(new object[] { 100m, 80m, 70m }, result.Column("FBASEAVBQTY"));

            result = this.db.Run<InvReserveAnalyzeRpt>(@"{'CustomFilter': {'StockOrgId': '1', 'DemandType': 'SAL_SaleOrder,PLN_RESERVE'},
                'SortString': 'FDEMANDBILLNO DESC', 'StartRow': 3, 'EndRow': 3}");
            // Row 3 of the sorted list is RB001 alone. It still gets customer 9 from the reserve
            // bill's BD_Customer reference and sequence 3 from reserve bill entry 900, although
            // the page leaves out the other rows.
            Assert.Equal(new object[] { "RB001" }, result.Column("FDEMANDBILLNO"));
            Assert.Equal(new object[] { "西部客户" }, result.Column("FCUSTNAME"));
            Assert.Equal(new object[] { 3 }, result.Column("FDEMANDBILLNOENTRYSEQ"));
        }
    }
}
