/*
 * Runs the material supply-and-demand summary report against one shared, seeded database and
 * checks its rows and title values for a range of filter and parameter inputs. The nested Rows
 * fixture seeds units, materials with their groups, plan data, auxiliary properties, a BOM, an MRP
 * compute bill and summary rows for computes C1 and C2. xUnit builds the fixture once and hands it
 * to the constructor, so every test reads the same data, and none may change it without affecting
 * the others. Each test passes a JSON filter to Run and reads the result columns in report order.
 */
using Kingdee.K3.MFG.PLN.App.ReportPlugIn.SupplyDemand;
using Xunit;

namespace ReportPlugIn.Tests
{
    public class MtrlSupplyDemandRptTest : IClassFixture<MtrlSupplyDemandRptTest.Rows>
    {
        /// <summary>
        /// Summary rows G1 to G4 belong to compute C1 and differ in demand, category, MTO number
        /// and exception codes, so each filter below keeps a different subset. The C2 row repeats
        /// M001, so it only shows up if rows are not limited to the chosen compute.
        /// </summary>
        public class Rows : K3Database
        {
            public Rows() : base(@"
INSERT INTO T_BD_UNIT VALUES (10, 2), (11, 0);
INSERT INTO T_BD_UNIT_L (FUNITID, FNAME) VALUES (10, '个'), (11, '箱');
INSERT INTO T_BD_MATERIALGROUP VALUES (2, 0), (3, 2), (4, 0);
INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FMASTERID, FUSEORGID, FMATERIALGROUP) VALUES
(100, 'M001', 100, 1, 2), (101, 'M002', 101, 1, 3), (102, 'M003', 102, 1, 4), (103, 'M004', 103, 2, 4);
INSERT INTO T_BD_MATERIAL_L (FMATERIALID, FNAME) VALUES (100, '螺栓'), (101, '螺母'), (102, '垫片'), (103, '弹簧');
INSERT INTO T_BD_MATERIALPLAN (FMATERIALID, FPLANNINGSTRATEGY) VALUES (100, '1'), (101, '1'), (102, '0'), (103, '1');
INSERT INTO T_BD_MATERIALBASE (FMATERIALID, FERPCLSID, FBASEUNITID) VALUES (100, '1', 10);
INSERT INTO T_BD_MATERIALPRODUCE (FMATERIALID, FPRODUCEUNITID, FBOMUNITID) VALUES (100, 10, 11);
INSERT INTO T_BD_MATERIALSUBCON (FMATERIALID, FSUBCONUNITID) VALUES (100, 10);
INSERT INTO T_BD_UNITCONVERTRATE (FMATERIALID, FCURRENTUNITID, FDESTUNITID, FCONVERTNUMERATOR, FCONVERTDENOMINATOR) VALUES (0, 10, 11, 1, 10);
INSERT INTO T_BD_MATERIALAUXPTY VALUES (100, 1, '1');
INSERT INTO T_BD_FLEXAUXPROPERTY VALUES (1, 'FF100001');
INSERT INTO T_BAS_ASSISTANTDATAENTRY VALUES (900);
INSERT INTO T_BAS_ASSISTANTDATAENTRY_L (FENTRYID, FDATAVALUE) VALUES (900, '红色');
INSERT INTO T_BD_FLEXSITEMDETAILV (FID, FF100001) VALUES (5, 900);
INSERT INTO T_ENG_BOM (FID, FNUMBER, FMATERIALID, FUSEORGID) VALUES (1000, 'BOM001', 100, 1);
INSERT INTO T_ENG_BOMCHILD VALUES (1, 1000, 102);
INSERT INTO T_MRP_COMPUTEBILL (FID, FBILLNO, FPLANSCHEMAID) VALUES ('C1', 'MRP001', 7);
INSERT INTO T_PLN_MRPOPTION_L (FID, FNAME) VALUES (7, '主方案');
INSERT INTO T_PLN_MTRLDSDETAILDATA (FCOMPUTEID, FMATERIALID, FMATERIALMASTERID, FBASEUNITID) VALUES ('C1', 100, 100, 10);
INSERT INTO T_MRP_SUPPLYDATA (FENTRYID, FCOMPUTEID, FMATERIALID, FBOMID) VALUES ('S1', 'C1', 100, 1000);
-- M003's group has aux property group 6, though no aux property of M003 affects planning
INSERT INTO T_PLN_MTRLDSSUMMARYDATA (FCOMPUTEID, FGROUPID, FMATERIALMASTERID, FMATERIALNUMBER, FMATERIALERPCLSID, FBASEUNITID, FMTONO,
    FAUXPROPGROUPID, FINDDEMANDQTY, FRELDEMANDQTY, FSUBDEMANDQTY, FINVTOTALQTY, FEXCEPTIONTYPE1, FEXCEPTIONTYPE2, FEXCEPTIONTYPE3) VALUES
('C1', 'G1', 100, 'M001', '1', 10, ' ', 5, 50, 0, 0, 20, '10', ' ', ' '),
('C1', 'G2', 101, 'M002', '2', 10, ' ', 0, 0, 0, 0, 5, ' ', ' ', ' '),
('C1', 'G3', 102, 'M003', '2', 10, 'MTO01', 6, 0, 8, 0, 0, ' ', '15', ' '),
('C1', 'G4', 103, 'M004', '3', 10, 'MTO02', 0, 0, 0, 4, 0, ' ', ' ', '10'),
('C2', 'G1', 100, 'M001', '1', 10, ' ', 0, 9, 0, 0, 0, ' ', ' ', ' ');")
            {
            }
        }

        private readonly K3Database db;

        public MtrlSupplyDemandRptTest(Rows db)
        {
            this.db = db;
        }

        [Fact]
        public void ListsTheComputesMaterialsWithDemandAndLightsTheirSignals()
        {
            var result = this.db.Run<MtrlSupplyDemandRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'MrpBillNo': 'MRP001'},
                'ParameterData': {'PartAhead': 'Y', 'AllDelay': 'R'}}");

            Assert.Equal("物料供需汇总表", result.ReportName);
            // M002 is left out because its independent, related and substitute demand are all zero
            // and ShowNoDemandMtrl is not set. The C2 row is not part of the result.
            Assert.Equal(new object[] { "M001", "M003", "M004" }, result.Column("FMATERIALNUMBER"));
            Assert.Equal(new object[] { "螺栓", "垫片", "弹簧" }, result.Column("FMATERIALNAME"));
            // The expected signals follow the exception codes: G1's type-1 '10' and G4's type-3
            // '10' both give the PartAhead value Y, while G3's type-2 '15' gives the AllDelay
            // value R.
            Assert.Equal(new object[] { "Y", "R", "Y" }, result.Column("FSIGNAL"));
            // Only M001 gets an auxiliary name. Its summary row's aux group 5 matches flex row 5,
            // whose FF100001 column, the column seeded for material 100's aux property 1, holds
            // assistant entry 900. M003's group 6 has no flex row, so its name is empty.
            Assert.Equal(new object[] { "红色", "", "" }, result.Column("FAUXPROPNAME"));
            Assert.Equal(new object[] { 50m, 0m, 0m }, result.Column("FINDDEMANDQTY"));
            Assert.Equal("MRP001", result.Title("FMrpBillNo"));
            // With no material bounds in the filter, the scope title shows the all-materials
            // label. Without ExpandSubordinateMtrl, the expand title shows the no label.
            Assert.Equal("全部", result.Title("FMaterialScope"));
            Assert.Equal("否", result.Title("FExpandSubordinateMtrl"));
        }

        [Fact]
        public void MaterialScopeFiltersChooseTheMaterials()
        {
            var result = this.db.Run<MtrlSupplyDemandRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'ShowNoDemandMtrl': true, 'MulOrgId': [],
                'MaterialGroups': [{'MaterialGroups_Id': 2}]}}");
            // Group 2 also takes in M002, whose group 3 has parent 2, so a group filter covers its
            // subgroups. ShowNoDemandMtrl lets M002 through despite its zero demand, and an empty
            // MulOrgId adds no organisation limit.
            Assert.Equal(new object[] { "M001", "M002" }, result.Column("FMATERIALNUMBER"));

            result = this.db.Run<MtrlSupplyDemandRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'MulOrgId': [{'MulOrgId_Id': 2}],
                'MaterialIds': [{'MaterialIds': {'MsterId': 103}}, {'MaterialIds': {'MsterId': 102}}]}}");
            // Both master IDs are requested, but only M004 is used by organisation 2, while M003
            // belongs to organisation 1.
            Assert.Equal(new object[] { "M004" }, result.Column("FMATERIALNUMBER"));

            result = this.db.Run<MtrlSupplyDemandRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'MtrlCategory': '2,3', 'PlanStrategy': '1', 'MtoNoBegin': 'MTO01'}}");
            // Trace: category '2,3' keeps M002, M003 and M004, and plan strategy '1' drops M003.
            // The MTO lower bound MTO01 then drops M002's blank MTO number, which leaves M004
            // (MTO02).
            Assert.Equal(new object[] { "M004" }, result.Column("FMATERIALNUMBER"));

            result = this.db.Run<MtrlSupplyDemandRpt>(@"{'CustomFilter': {'ComputeId': 'C1'},
                'CustomParams': {'OpenParameter': {'ParentFormId': 'PLN_PLANORDER', 'LstMaterialId': ['102']}}}");
            // When the report is opened from a planned order, the listed material ID 102 limits
            // the rows to M003, even though M001 and M004 also have demand.
            Assert.Equal(new object[] { "M003" }, result.Column("FMATERIALNUMBER"));
        }

        [Fact]
        public void AComputeFromTheOpenParameterGivesTheRowsAndThePlanSchemeTitle()
        {
            var result = this.db.Run<MtrlSupplyDemandRpt>(@"{'CustomFilter': {'MulOrgId': []},
                'CustomParams': {'OpenParameter': {'ComputeId': 'C1', 'ComputerNo': 'MRP001'}}}");

            // ComputeId is absent from CustomFilter, so the compute comes from the open parameter
            // and the rows match the first test.
            Assert.Equal(new object[] { "M001", "M003", "M004" }, result.Column("FMATERIALNUMBER"));
            // The plan scheme title is found through compute bill C1's plan scheme 7.
            Assert.Equal("主方案", result.Title("FPlanSchemeId"));
            Assert.Equal("MRP001", result.Title("FMrpBillNo"));
        }

        [Fact]
        public void ExpandingSubordinateMaterialsAddsTheLowerLevelsOfTheBom()
        {
            var result = this.db.Run<MtrlSupplyDemandRpt>(@"{'CustomFilter': {'ComputeId': 'C1', 'MulOrgId': [], 'ExpandSubordinateMtrl': true,
                'MaterialBegin': {'Number': 'M001', 'Name': '螺栓'}, 'MaterialEnd': {'Number': 'M001', 'Name': '螺栓'}}}");

            // Only M001 falls inside the range. Expanding adds M003 because BOM 1000, which the C1
            // supply row ties to M001, lists material 102 as a child.
            Assert.Equal(new object[] { "M001", "M003" }, result.Column("FMATERIALNUMBER"));
            // Each bound is shown as number(name), and the two bounds are joined by two dashes.
            Assert.Equal("M001(螺栓)--M001(螺栓)", result.Title("FMaterialScope"));
            Assert.Equal("是", result.Title("FExpandSubordinateMtrl"));
        }

        [Fact]
        public void BusinessUnitQuantitiesAreConvertedFromTheBaseUnit()
        {
            var result = this.db.Run<MtrlSupplyDemandRpt>("{'CustomFilter': {'ComputeId': 'C1', 'DisBusUnitQty': true}}");

            // Only M001 switches unit, because its seeded BOM unit is 11. M003 and M004 have no
            // unit rows, so they stay in base unit 10.
            Assert.Equal(new object[] { "箱", "个", "个" }, result.Column("FBASEUNITNAME"));
            // The seeded rate from unit 10 to unit 11 is 1/10, so M001's demand of 50 becomes 5
            // and its inventory of 20 becomes 2.
            Assert.Equal(new object[] { 5m, 0m, 0m }, result.Column("FINDDEMANDQTY"));
            Assert.Equal(new object[] { 2m, 0m, 0m }, result.Column("FINVTOTALQTY"));
        }
    }
}
