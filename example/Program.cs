// The report host example: runs one K3 Cloud report plug-in on a filter given as JSON against the
// stand-in database (K3CLOUD_DB), and prints its name, titles and one page of rows.
using System;
using System.Data;
using System.IO;
using System.Linq;
using Kingdee.BOS.Contracts.Report;
using Kingdee.K3.MFG.PLN.App.ReportPlugIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <report class name> <filter.json>");
            return 2;
        }
        Type pluginType = typeof(BaseControlRpt).Assembly.GetTypes()
            .FirstOrDefault(t => t.Name == args[0] && typeof(SysReportBaseService).IsAssignableFrom(t));
        if (pluginType == null)
        {
            Console.Error.WriteLine("no report plug-in named " + args[0]);
            return 2;
        }
        ReportResult result = ReportRunner.Run(ReportRunner.CreateContext(), pluginType, File.ReadAllText(args[1]));
        Console.WriteLine(result.ReportName);
        foreach (var title in result.Titles)
        {
            Console.WriteLine("{0} = {1}", title.TitleKey, title.TitleValue);
        }
        Console.WriteLine(string.Join("\t", result.Rows.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        foreach (DataRow row in result.Rows.Rows)
        {
            Console.WriteLine(string.Join("\t", row.ItemArray.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(v))));
        }
        return 0;
    }
}
