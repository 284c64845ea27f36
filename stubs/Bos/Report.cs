// Stand-in for K3 Cloud's report framework (Kingdee.BOS.Core.Report, Kingdee.BOS.Contracts.Report and
// the filter types): the base class of server report plug-ins and what the host hands to them.
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission.Objects;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Report
{
    public enum ReportType
    {
        REPORTTYPE_NORMAL,
        REPORT_NORMAL = REPORTTYPE_NORMAL
    }

    public interface IRptParams
    {
        FilterParameter FilterParameter { get; }

        Dictionary<string, object> CustomParams { get; }

        DynamicObject ParameterData { get; }

        List<BaseDataTempTable> BaseDataTempTable { get; }

        int StartRow { get; }

        int EndRow { get; }
    }

    public class RptParams : IRptParams
    {
        public FilterParameter FilterParameter { get; set; } = new FilterParameter();

        public Dictionary<string, object> CustomParams { get; set; } = new Dictionary<string, object>();

        public DynamicObject ParameterData { get; set; }

        public List<BaseDataTempTable> BaseDataTempTable { get; set; } = new List<BaseDataTempTable>();

        public int StartRow { get; set; } = 1;

        public int EndRow { get; set; } = -1;
    }

    public class ReportTitle
    {
        public string TitleKey { get; set; }

        public string TitleValue { get; set; }
    }

    public class ReportTitles : IEnumerable<ReportTitle>
    {
        private readonly List<ReportTitle> titles = new List<ReportTitle>();

        public void AddTitle(string key, string value)
        {
            this.titles.Add(new ReportTitle { TitleKey = key, TitleValue = value });
        }

        public IEnumerator<ReportTitle> GetEnumerator()
        {
            return this.titles.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public class ReportHeader
    {
        public List<Kingdee.BOS.Core.List.ListHeader> Children { get; } = new List<Kingdee.BOS.Core.List.ListHeader>();

        public Kingdee.BOS.Core.List.ListHeader AddChild()
        {
            Kingdee.BOS.Core.List.ListHeader child = new Kingdee.BOS.Core.List.ListHeader();
            this.Children.Add(child);
            return child;
        }
    }

    public class SummaryField
    {
        public SummaryField(string fieldName, Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType summaryType)
        {
            this.FieldName = fieldName;
            this.SummaryType = summaryType;
        }

        public string FieldName { get; }

        public Kingdee.BOS.Core.Enums.BOSEnums.Enu_SummaryType SummaryType { get; }
    }

    public class DecimalControlField
    {
        public string ByDecimalControlFieldName { get; set; }

        public string DecimalControlFieldName { get; set; }
    }

    public class DspInsteadColumnsInfo
    {
        public Dictionary<string, string> DefaultDspInsteadColumns { get; } = new Dictionary<string, string>();
    }

    public class ReportProperty
    {
        public ReportType ReportType { get; set; }

        public LocaleValue ReportName { get; set; }

        public bool IsUIDesignerColumns { get; set; }

        public bool IsGroupSummary { get; set; }

        public bool SimpleAllCols { get; set; }

        public string FormIdFieldName { get; set; }

        public string BillTypeFieldName { get; set; }

        public string BillKeyFieldName { get; set; }

        public bool DisabledQueryContext { get; set; }

        public string DetailReportId { get; set; }

        public string DetailReportFormIdFieldName { get; set; }

        public ReportType DetailReportType { get; set; }

        public List<DecimalControlField> DecimalControlFieldList { get; set; }

        public DspInsteadColumnsInfo DspInsteadColumnsInfo { get; } = new DspInsteadColumnsInfo();

        public string IdentityFieldName { get; } = "FIDENTITYID";
    }
}

namespace Kingdee.BOS.Core.List
{
    public class ListHeader
    {
        public int ColIndex { get; set; }

        public string FieldName { get; set; }

        public string Key { get; set; }

        public LocaleValue Caption { get; set; }

        public SqlStorageType ColType { get; set; }

        public bool Visible { get; set; } = true;
    }
}

namespace Kingdee.BOS.Core.Enums
{
    public class BOSEnums
    {
        public enum Enu_SummaryType
        {
            SUM
        }
    }
}

namespace Kingdee.BOS.Core.CommonFilter
{
    public class ColumnField
    {
        public string Key { get; set; }
    }

    public class FilterParameter
    {
        public DynamicObject CustomFilter { get; set; }

        public List<ColumnField> ColumnInfo { get; set; } = new List<ColumnField>();

        public string FilterString { get; set; } = string.Empty;

        public string SortString { get; set; } = string.Empty;
    }
}

namespace Kingdee.BOS.Core.Permission.Objects
{
    public class BaseDataTempTable
    {
        public string BaseDataFormId { get; set; }

        public string PKFieldName { get; set; }

        public string TempTable { get; set; }
    }
}

namespace Kingdee.BOS.Contracts.Report
{
    /// <summary>
    /// 服务端报表插件基类：宿主设置上下文与业务信息后依次调用各方法
    /// </summary>
    public abstract class SysReportBaseService
    {
        public Context Context { get; internal set; }

        public BusinessInfo BusinessInfo { get; internal set; }

        public ReportProperty ReportProperty { get; } = new ReportProperty();

        protected string KSQL_SEQ { get; set; } = "ROW_NUMBER() OVER(ORDER BY {0}) AS FIDENTITYID";

        public virtual void Initialize()
        {
        }

        public virtual ReportTitles GetReportTitles(IRptParams filter)
        {
            return new ReportTitles();
        }

        public virtual ReportHeader GetReportHeaders(IRptParams filter)
        {
            return new ReportHeader();
        }

        public virtual List<SummaryField> GetSummaryColumnInfo(IRptParams filter)
        {
            return new List<SummaryField>();
        }

        public virtual void BuilderReportSqlAndTempTable(IRptParams filter, string tableName)
        {
        }

        /// <summary>
        /// 取一页数据：StartRow..EndRow，EndRow 为 -1 时取到末尾
        /// </summary>
        protected internal virtual DataTable GetReportData(string tableName, IRptParams filter)
        {
            string range = filter.EndRow == -1
                ? string.Format(">= {0}", filter.StartRow)
                : string.Format("BETWEEN {0} AND {1}", filter.StartRow, filter.EndRow);
            string sql = string.Format("SELECT * FROM {0} WHERE {1} {2} ORDER BY {1}", tableName, this.ReportProperty.IdentityFieldName, range);
            return DBUtils.ExecuteDataSet(this.Context, sql).Tables[0];
        }

        protected internal virtual string GetIdentityFieldIndexSQL(string tableName)
        {
            return string.Format("CREATE UNIQUE INDEX IDX_{0} ON {0}({1})", tableName, this.ReportProperty.IdentityFieldName);
        }
    }
}
