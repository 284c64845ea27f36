/*
 * Runs the material substitution suggestion report against one shared fixture. It holds
 * production, outsourced and plan-order material lists, reserve links to sales orders, and stored
 * suggestion rows of computes C1 and C2. Without a compute the report reads the live bills. With a
 * compute, given directly or taken from a drill out of the supply and demand summary, it reads the
 * stored rows. Each test checks bill numbers, names, root bills or titles row by row.
 */
using Kingdee.K3.MFG.PLN.App.ReportPlugIn;
using Xunit;

namespace ReportPlugIn.Tests
{
    public class MtrlSubSuggestionRptTest : IClassFixture<MtrlSubSuggestionRptTest.Rows>
    {
        public class Rows : K3Database
        {
            /// <summary>
            /// PPBOM003 and PLO004 match the first test's materials and dates but are not listed.
            /// They differ from the listed bills in their order entry status '6' and release status
            /// '3'.
            /// </summary>
            public Rows() : base(@"
INSERT INTO T_ORG_ORGANIZATIONS VALUES (1, '100'), (2, '200');
INSERT INTO T_BD_UNIT_L (FUNITID, FNAME) VALUES (10, '个');
INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FMASTERID) VALUES (100, 'M001', 100), (101, 'M002', 101), (102, 'M003', 102);
INSERT INTO T_BD_MATERIAL_L (FMATERIALID, FNAME) VALUES (100, '螺栓'), (101, '螺母'), (102, '垫片');
INSERT INTO T_META_OBJECTTYPE_L (FID, FNAME) VALUES ('PRD_PPBOM', '生产用料清单'), ('SUB_PPBOM', '委外用料清单'), ('PLN_PLANORDER', '计划订单');
INSERT INTO T_PRD_MOENTRY_A VALUES (11, '3'), (12, '3'), (13, '6');
INSERT INTO T_PRD_PPBOM (FID, FBILLNO, FPRDORGID, FMOENTRYID) VALUES (1, 'PPBOM001', 1, 11), (2, 'PPBOM002', 2, 12), (3, 'PPBOM003', 1, 13);
INSERT INTO T_PRD_PPBOMENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FUNITID, FAUXPROPID, FMUSTQTY, FNEEDDATE, FREPLACEGROUP, FMATERIALTYPE) VALUES
(101, 1, 1, 100, 10, 0, 20, '2026-03-01', 1, '1'), (102, 1, 2, 101, 10, 5, 0, '2026-03-01', 1, '3'), (103, 1, 3, 102, 10, 0, 7, '2026-03-01', 2, '1'),
(201, 2, 1, 100, 10, 0, 4, '2027-03-01', 1, '1'), (202, 2, 2, 101, 10, 0, 0, '2027-03-01', 1, '3'),
(301, 3, 1, 100, 10, 0, 9, '2026-03-01', 1, '1'), (302, 3, 2, 101, 10, 0, 0, '2026-03-01', 1, '3');
INSERT INTO T_PRD_PPBOMENTRY_C (FENTRYID, FREPLACEPRIORITY) SELECT FENTRYID, FMATERIALTYPE FROM T_PRD_PPBOMENTRY;
INSERT INTO T_PRD_PPBOMENTRY_Q (FENTRYID) SELECT FENTRYID FROM T_PRD_PPBOMENTRY;
INSERT INTO T_SUB_REQORDERENTRY (FENTRYID, FID, FSTATUS) VALUES (16, 6, '1');
INSERT INTO T_SUB_PPBOM (FID, FBILLNO, FSUBORGID, FSUBREQENTRYID) VALUES (6, 'SUBBOM006', 1, 16);
INSERT INTO T_SUB_PPBOMENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FMUSTQTY, FNEEDDATE, FREPLACEGROUP, FMATERIALTYPE) VALUES
(601, 6, 1, 100, 3, '2026-04-01', 1, '1'), (602, 6, 2, 101, 0, '2026-04-01', 1, '3');
INSERT INTO T_SUB_PPBOMENTRY_C (FENTRYID, FREPLACEPRIORITY) VALUES (601, '1'), (602, '3');
INSERT INTO T_SUB_PPBOMENTRY_Q (FENTRYID) VALUES (601), (602);
INSERT INTO T_PLN_PLANORDER (FID, FBILLNO, FSUPPLYORGID, FRELEASESTATUS) VALUES (4, 'PLO004', 1, '3'), (5, 'PLO005', 1, '0');
INSERT INTO T_PLN_PLBOMENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FMUSTQTY, FDEMANDDATE, FMATERIALTYPE) VALUES
(401, 4, 1, 100, 1, '2026-03-01', '1'), (402, 4, 2, 101, 0, '2026-03-01', '3'),
(501, 5, 1, 100, 6, '2026-03-01', '1'), (502, 5, 2, 101, 0, '2026-03-01', '3');
INSERT INTO T_PLN_PLBOMENTRY_C (FENTRYID, FREPLACEGROUP, FREPLACEPRIORITY) VALUES (401, 1, '1'), (402, 1, '3'), (501, 1, '1'), (502, 1, '3');
INSERT INTO T_SAL_ORDERENTRY (FENTRYID, FID, FSEQ) VALUES (600, 60, 1), (610, 61, 2);
INSERT INTO T_PLN_RESERVELINK (FID, FDEMANDFORMID, FINTDEMANDID, FINTDEMANDENTRYID, FSRCFORMID, FSRCBILLNO, FINTSRCENTRYID) VALUES
(1, 'PRD_PPBOM', 1, 101, 'SAL_SaleOrder', 'SO001', 600), (2, 'PRD_PPBOM', 1, 101, 'SAL_SaleOrder', 'SO002', 610),
(3, 'PLN_PLANORDER', 5, 501, 'SAL_SaleOrder', 'SO002', 610);
INSERT INTO T_BD_FLEXAUXPROPERTY VALUES (1, 'FF100001'), (2, 'FF100002');
INSERT INTO T_BAS_ASSISTANTDATAENTRY VALUES (900);
INSERT INTO T_BAS_ASSISTANTDATAENTRY_L (FENTRYID, FDATAVALUE) VALUES (900, '红色');
INSERT INTO T_BD_FLEXSITEMDETAILV (FID, FF100001, FF100002) VALUES (5, 900, '1');
INSERT INTO T_PLN_MTRLSUBSUGRPT (FKEY, FCOMPUTEID, FID, FENTRYID, FORGID, FFORMID, FBILLNO, FBILLSEQ, FMATERIALID, FDEMANDQTY, FDEMANDDATE,
    FREPLACEGROUP, FMATERIALTYPE, FISKEY, FSRCBILLNO, FSRCBILLSEQ) VALUES
('K1', 'C1', 1, 101, 1, 'PRD_PPBOM', 'PPBOM001', 1, 100, 20, '2026-03-01', 1, '1', '1', 'SO001', 1),
('K2', 'C1', 1, 102, 1, 'PRD_PPBOM', 'PPBOM001', 2, 101, 0, '2026-03-01', 1, '3', '0', 'SO001', 0),
('K3', 'C1', 1, 103, 1, 'PRD_PPBOM', 'PPBOM001', 3, 102, 7, '2026-03-01', 2, '1', '1', 'SO002', 2),
('K4', 'C1', 1, 104, 1, 'PRD_PPBOM', 'PPBOM001', 4, 100, 0, '2026-03-01', 2, '3', '0', 'SO002', 2),
('K5', 'C2', 1, 101, 1, 'PRD_PPBOM', 'PPBOM001', 1, 100, 20, '2026-03-01', 1, '1', '1', 'SO001', 1);")
            {
            }
        }

        private readonly K3Database db;

        public MtrlSubSuggestionRptTest(Rows db)
        {
            this.db = db;
        }

        [Fact]
        public void ListsTheOpenSubstitutionGroupsOfBillsWithTheirRootBills()
        {
            // Main material M001 and substitute M002 select group 1 of each bill. Group 2 of
            // PPBOM001 holds M003 and is dropped, as is PPBOM002 with its 2027 need date. Root
            // bills join each reserve link's sales order number and entry seq with ';', so
            // PPBOM001/1, linked to entries 600 and 610, gives SO001/1;SO002/2. Rows without a
            // link show /.
            var result = this.db.Run<MtrlSubSuggestionRpt>(@"{'CustomFilter': {'StartDate': '2026-01-01', 'EndDate': '2026-12-31',
                'MtrlNumber': {'Number': 'M001'}, 'EndMtrlNumber': {'Number': 'M001'}, 'SubMtrlNumber': {'Number': 'M002'}, 'EndSubMtrl': {'Number': 'M002'}}}");

            Assert.Equal(new object[] { "PLO005/1", "PLO005/2", "PPBOM001/1", "PPBOM001/2", "SUBBOM006/1", "SUBBOM006/2" }, result.Column("FBillNo"));
            Assert.Equal(new object[] { "计划订单", "计划订单", "生产用料清单", "生产用料清单", "委外用料清单", "委外用料清单" }, result.Column("FBillName"));
            Assert.Equal(new object[] { "SO002/2", "/", "SO001/1;SO002/2", "/", "/", "/" }, result.Column("FRootBillNo"));
            // Entry 102 has aux property 5, whose flex detail holds assistant data 900, shown as
            // 红色, and '1', shown as 是, joined with ';'.
            Assert.Equal(new object[] { "", "", "", "红色;是", "", "" }, result.Column("FAuxPropName"));
            Assert.Equal("FDemandQty", Assert.Single(result.SummaryFields).FieldName);
            Assert.Equal("M001--M001", result.Title("FHeadMainMtrl"));
            Assert.Equal("M002--M002", result.Title("FHeadSubMtrl"));
            Assert.Equal("全部组织", result.Title("FHeadOrgIds"));
            Assert.Equal("2026/01/01--2026/12/31", result.Title("FHeadStartDate"));
        }

        [Fact]
        public void ChosenOrganisationsAndDemandDatesNarrowTheGroups()
        {
            // Organisation 2 keeps only PPBOM002, whose need date of 2027-03-01 passes the start
            // date; no end date is given. The title takes 分厂 from the filter, since the
            // organisation rows in the fixture carry only numbers.
            var result = this.db.Run<MtrlSubSuggestionRpt>(@"{'CustomFilter': {'SearchOrg': [{'SearchOrg': {'Name': '分厂'}, 'SearchOrg_Id': 2}],
                'StartDate': '2027-01-01'}}");

            Assert.Equal(new object[] { "PPBOM002/1", "PPBOM002/2" }, result.Column("FBillNo"));
            Assert.Equal("分厂", result.Title("FHeadOrgIds"));
        }

        [Fact]
        public void ComputeIdReadsTheComputedSuggestionsWithTheMaterialRanges()
        {
            // The stored rows of C1 are read, and K5 belongs to C2. Only group 1, K1 and K2, holds
            // substitute M002. The root bill is the stored source number with /seq added when the
            // seq is not 0, so K1 gives SO001/1 and K2, with seq 0, gives SO001.
            var result = this.db.Run<MtrlSubSuggestionRpt>(@"{'CustomFilter': {'SubMtrlNumber': {'Number': 'M002'}},
                'CustomParams': {'OpenParameter': {'ComputeId': 'C1', 'ComputerNo': 'MRP001'}}}");

            Assert.Equal(new object[] { "PPBOM001/1", "PPBOM001/2" }, result.Column("FBillNo"));
            Assert.Equal(new object[] { "SO001/1", "SO001" }, result.Column("FRootBillNo"));
            Assert.Equal(new object[] { "生产用料清单", "生产用料清单" }, result.Column("FBillName"));
        }

        [Fact]
        public void DrillFromTheSupplyDemandSummaryTakesTheComputeAndTheRowsMaterial()
        {
            // The compute comes from the parent report's filter and material master 102 from its
            // current row. Group 2 of the stored rows holds M003, so both of its rows are listed,
            // including partner M001.
            var result = this.db.Run<MtrlSubSuggestionRpt>(@"{'CustomFilter': {},
                'CustomParams': {'ParentFormId': 'PLN_MtrlSupplyDemandRpt', 'ParentReportFilter': {'CustomFilter': {'ComputeId': 'C1', 'MrpBillNo': 'MRP001'}},
                    'ParentReportCurrentRow': {'FMATERIALMASTERID': 102}}}");

            Assert.Equal(new object[] { "PPBOM001/3", "PPBOM001/4" }, result.Column("FBillNo"));
            Assert.Equal(new object[] { "M003", "M001" }, result.Column("FMtrlNumber"));
        }
    }
}
