// Stand-in for the K3 Cloud report host: creates a report plug-in, hands it its context and business
// info, and runs one query of a filter given as JSON, the way K3 Cloud calls a server report plug-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Permission.Objects;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.K3.MFG.App;

namespace Kingdee.BOS.Contracts.Report
{
    public class ReportResult
    {
        public string ReportName { get; set; }

        public ReportTitles Titles { get; set; }

        public ReportHeader Header { get; set; }

        public List<SummaryField> SummaryFields { get; set; }

        public DataTable Rows { get; set; }
    }

    public static class ReportRunner
    {
        public const string DefaultConnectionString = "Host=127.0.0.1;Port=55432;Username=postgres;Database=k3cloud";

        /// <summary>
        /// 连接串取自环境变量 K3CLOUD_DB
        /// </summary>
        public static Context CreateContext()
        {
            return new Context(Environment.GetEnvironmentVariable("K3CLOUD_DB") ?? DefaultConnectionString);
        }

        /// <summary>
        /// 报表的报表 SQL（表单的 ReportSQL）随插件程序集作为资源 "类名.sql" 发布
        /// </summary>
        public static ReportResult Run(Context ctx, Type pluginType, string filterJson)
        {
            SysReportBaseService plugin = (SysReportBaseService)Activator.CreateInstance(pluginType);
            SysReportForm form = new SysReportForm();
            using (Stream sql = pluginType.Assembly.GetManifestResourceStream(pluginType.Name + ".sql"))
            {
                form.ReportSQL = sql == null ? null : new StreamReader(sql).ReadToEnd();
            }
            plugin.Context = ctx;
            plugin.BusinessInfo = new BusinessInfo(pluginType.Name, new List<Kingdee.BOS.Core.Metadata.EntityElement.Entity>(),
                new List<Kingdee.BOS.Core.Metadata.FieldElement.Field>(), form);
            plugin.Initialize();

            IRptParams filter = ParseFilter(filterJson);
            ReportResult result = new ReportResult
            {
                Header = plugin.GetReportHeaders(filter),
                SummaryFields = plugin.GetSummaryColumnInfo(filter)
            };
            string tableName = AppServiceContext.DBService.CreateTemporaryTableName(ctx);
            try
            {
                plugin.BuilderReportSqlAndTempTable(filter, tableName);
                result.Titles = plugin.GetReportTitles(filter);
                result.Rows = plugin.GetReportData(tableName, filter);
            }
            finally
            {
                DBUtils.Execute(ctx, "DROP TABLE IF EXISTS " + tableName);
            }
            result.ReportName = Convert.ToString(plugin.ReportProperty.ReportName);
            return result;
        }

        /// <summary>
        /// 过滤条件 JSON：CustomFilter、CustomParams、ParameterData、ColumnInfo、FilterString、SortString、
        /// BaseDataTempTable、StartRow、EndRow
        /// </summary>
        private static IRptParams ParseFilter(string json)
        {
            JsonElement root = JsonDocument.Parse(json).RootElement;
            RptParams filter = new RptParams();
            JsonElement item;
            filter.FilterParameter.CustomFilter = ToDynamicObject(root.TryGetProperty("CustomFilter", out item) ? item : default(JsonElement));
            filter.ParameterData = ToDynamicObject(root.TryGetProperty("ParameterData", out item) ? item : default(JsonElement));
            if (root.TryGetProperty("CustomParams", out item))
            {
                foreach (JsonProperty param in item.EnumerateObject())
                {
                    filter.CustomParams[param.Name] = param.Name == "ParentReportFilter"
                        ? new FilterParameter { CustomFilter = ToDynamicObject(param.Value.GetProperty("CustomFilter")) }
                        : ToParamValue(param.Value);
                }
            }
            if (!filter.CustomParams.ContainsKey("OpenParameter"))
            {
                filter.CustomParams["OpenParameter"] = new Dictionary<string, object>();
            }
            if (root.TryGetProperty("ColumnInfo", out item))
            {
                filter.FilterParameter.ColumnInfo = item.EnumerateArray().Select(c => new ColumnField { Key = c.GetString() }).ToList();
            }
            if (root.TryGetProperty("BaseDataTempTable", out item))
            {
                filter.BaseDataTempTable = item.EnumerateArray().Select(t => new BaseDataTempTable
                {
                    BaseDataFormId = t.GetProperty("BaseDataFormId").GetString(),
                    PKFieldName = t.GetProperty("PKFieldName").GetString(),
                    TempTable = t.GetProperty("TempTable").GetString()
                }).ToList();
            }
            filter.FilterParameter.FilterString = root.TryGetProperty("FilterString", out item) ? item.GetString() : string.Empty;
            filter.FilterParameter.SortString = root.TryGetProperty("SortString", out item) ? item.GetString() : string.Empty;
            filter.StartRow = root.TryGetProperty("StartRow", out item) ? item.GetInt32() : 1;
            filter.EndRow = root.TryGetProperty("EndRow", out item) ? item.GetInt32() : -1;
            return filter;
        }

        // 对象为 DynamicObject，对象数组为 DynamicObjectCollection，Name 下的值为 LocaleValue
        private static DynamicObject ToDynamicObject(JsonElement element)
        {
            DynamicObject obj = new DynamicObject(new DynamicObjectType("Filter"));
            if (element.ValueKind != JsonValueKind.Object)
            {
                return obj;
            }
            foreach (JsonProperty property in element.EnumerateObject())
            {
                JsonElement value = property.Value;
                obj[property.Name] = value.ValueKind == JsonValueKind.Object ? ToDynamicObject(value)
                    : value.ValueKind == JsonValueKind.Array ? new DynamicObjectCollection(value.EnumerateArray().Select(ToDynamicObject))
                    : property.Name == "Name" ? new LocaleValue(value.GetString())
                    : ToScalar(value);
            }
            return obj;
        }

        // OpenParameter、ParentReportCurrentRow 等：对象为字典，数组为字符串列表
        private static object ToParamValue(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                return value.EnumerateObject().ToDictionary(p => p.Name, p => ToParamValue(p.Value));
            }
            if (value.ValueKind == JsonValueKind.Array)
            {
                return value.EnumerateArray().Select(v => Convert.ToString(ToScalar(v), CultureInfo.InvariantCulture)).ToList();
            }
            return ToScalar(value);
        }

        private static object ToScalar(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    string text = value.GetString();
                    return Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}:\d{2})?$")
                        ? (object)DateTime.Parse(text, CultureInfo.InvariantCulture) : text;
                case JsonValueKind.Number:
                    long number;
                    return value.TryGetInt64(out number) ? (object)number : value.GetDecimal();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
