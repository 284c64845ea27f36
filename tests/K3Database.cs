/*
 * Each instance creates a PostgreSQL database with a random k3test_ name on the server given by
 * K3CLOUD_DB or the runner's default. It loads the schema script copied beside the test binaries,
 * then the caller's rows, and drops the database on Dispose. Reports run against it through Run,
 * and the extension methods read titles and columns out of a result.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts.Report;
using Npgsql;

namespace ReportPlugIn.Tests
{
    /// <summary>
    /// A fresh database built from stubs/db/k3cloud.sql for one test class, on the server that K3CLOUD_DB names.
    /// </summary>
    public class K3Database : IDisposable
    {
        private readonly NpgsqlConnectionStringBuilder server;

        /// <param name="rows">the rows the test class's job needs</param>
        public K3Database(string rows)
        {
            this.server = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("K3CLOUD_DB") ?? ReportRunner.DefaultConnectionString);
            string name = "k3test_" + Guid.NewGuid().ToString("N").Substring(0, 16);
            // The database is created through the postgres maintenance database, since the new one
            // does not exist yet; only afterwards is the builder pointed at the new name.
            this.Admin("CREATE DATABASE " + name);
            this.server.Database = name;
            this.Context = new Context(this.server.ConnectionString);
            Execute(this.server.ConnectionString, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "db", "k3cloud.sql")));
            Execute(this.server.ConnectionString, rows);
        }

        public Context Context { get; }

        public ReportResult Run<TPlugIn>(string filterJson)
        {
            // Filters are written with single quotes and every ' becomes ", so no value in a
            // filter can itself contain an apostrophe.
            return ReportRunner.Run(this.Context, typeof(TPlugIn), filterJson.Replace('\'', '"'));
        }

        public void Dispose()
        {
            // Pooled connections to this database would block the drop; clearing empties every
            // pool in the process, and FORCE ends any sessions still open.
            NpgsqlConnection.ClearAllPools();
            this.Admin("DROP DATABASE IF EXISTS " + this.server.Database + " WITH (FORCE)");
        }

        private void Admin(string sql)
        {
            Execute(new NpgsqlConnectionStringBuilder(this.server.ConnectionString) { Database = "postgres" }.ConnectionString, sql);
        }

        private static void Execute(string connectionString, string sql)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }

    public static class ReportResultExtension
    {
        public static string Title(this ReportResult result, string key)
        {
            return result.Titles.Single(t => t.TitleKey == key).TitleValue;
        }

        public static object[] Column(this ReportResult result, string column)
        {
            // DBNull becomes null so expected arrays can use null.
            return result.Rows.Rows.Cast<DataRow>().Select(r => r[column] is DBNull ? null : r[column]).ToArray();
        }
    }
}
