/*
 * Runs one extract-and-upload cycle for a site. It asks the API for the site's query names and
 * caches each query's SQL as "<name>.sql" in the working directory. It then runs the SQL against
 * Oracle or SQL Server, as chosen by DependencyInjector.DatabaseType, and uploads the result as
 * tab-separated text. A name carrying the client-secret prefix is not run as a query; instead its
 * file content is written as the ClientSecret value in appsettings.json. After the loop, .sql
 * files that are no longer listed are deleted.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Alloantibody_Exchange_ETL_Helpers.Models;

namespace Alloantibody_Exchange_ETL_Helpers
{
    public class Helpers
    {
        /// <summary>
        /// Opens a SQL Server connection and fills a new DataTable with the query's result.
        /// </summary>
        public static DataTable Microsoft_GetTable(string connectionString, string query, Log log)
        {
            DataTable dt = new DataTable();

            try
            {
                using (SqlConnection conn = new(connectionString))
                {
                    SqlCommand cmd = new SqlCommand(query, conn);

                    // The value is in seconds, so 1800 allows a query to run for 30 minutes.
                    cmd.CommandTimeout = 1800;

                    cmd.CommandType = CommandType.Text;

                    SqlDataAdapter da = new SqlDataAdapter();
                    da.SelectCommand = cmd;

                    // Fill opens the closed connection itself and closes it again afterwards.
                    da.Fill(dt);
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }

            return dt;
        }

        /// <summary>
        /// Does the same as Microsoft_GetTable through the Oracle managed provider.
        /// </summary>
        public static DataTable Oracle_GetTable(string connectionString, string query, Log log)
        {
            DataTable dt = new DataTable();

            try
            {
                using (OracleConnection conn = new(connectionString))
                {
                    OracleCommand cmd = new OracleCommand(query, conn);

                    cmd.CommandTimeout = 1800;

                    cmd.CommandType = CommandType.Text;

                    OracleDataAdapter da = new OracleDataAdapter();
                    da.SelectCommand = cmd;

                    da.Fill(dt);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return dt;
        }


        public static void API()
        {
            // Passing true loads siteId and connectionString from DI.xml, and the constructor
            // throws if the file or either tag is missing.
            var di = new DependencyInjector(true);

            var queryNames = di.apiHelper.QueryNames(di.siteId);

            foreach (var queryName in queryNames)
            {
                string query;

                // A rejected name is logged and skipped, so no file is written for it.
                if (!IsPlainFileName(queryName))
                {
                    di.log.Write("Query name is not a valid file name: " + queryName);
                    continue;
                }

                // A cached file is reused, and only missing files are fetched. The read below uses
                // the listed name, so the server's QueryName must match it.
                if (!File.Exists(queryName + ".sql"))
                {
                    var q = di.apiHelper.Query(di.siteId, queryName);
                    if (!IsPlainFileName(q.QueryName))
                    {
                        di.log.Write("Query name is not a valid file name: " + q.QueryName);
                        continue;
                    }
                    File.WriteAllText(q.QueryName + ".sql", q.Query);
                }
                query = File.ReadAllText(queryName + ".sql");
                
                // The prefix is "AE_ClientETLAppSettings", and for such names the .sql content is
                // the new secret value, not SQL.
                if(queryName.StartsWith(di.ClientSecretUpdatePrefix))
                {
                    string[] lines = File.ReadAllLines(di.ClientSecretFile);

                    // Loop through the lines
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // The whole line is replaced with an eight-space indent, so anything else
                        // on that line is dropped.
                        if (lines[i].Contains("\"ClientSecret\":"))
                        {
                            lines[i] = $"        \"ClientSecret\": \"{query}\"";
                        }
                    }

                    // Lines are rejoined with CRLF, and continue skips both the query run and the
                    // upload for this name.
                    File.WriteAllText(di.ClientSecretFile, String.Join("\r\n", lines));
                    continue;
                }
                else
                {
                    DataTable datatable = null;

                    if (di.DatabaseType == DatabaseType.Oracle)
                    {
                        datatable = Oracle_GetTable(di.ConnectionString, query, di.log);
                    }
                    else if (di.DatabaseType == DatabaseType.Microsoft)
                    {
                        datatable = Microsoft_GetTable(di.ConnectionString, query, di.log);
                    }

                    // The header ends with CRLF, so this text is never empty and Upload always
                    // posts it.
                    di.dbMessage = DataTable_ToString(datatable, di.log);
                }
                
                di.apiHelper.Upload(new()
                {
                    SiteId = Int32.Parse(di.siteId),
                    QueryName = queryName,
                    Upload = di.dbMessage
                });
            }

            // Deletes cached .sql files the server no longer lists from the working directory,
            // where they were written.
            CleanupSQLFilesInApplicationDirectory(queryNames);
        }

        /// <summary>
        /// For example "Q1" passes, "dir\Q1" fails because GetFileName returns "Q1", and null
        /// fails.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return name != null
                && name == Path.GetFileName(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        private static void CleanupSQLFilesInApplicationDirectory(List<string> queryNames)
        {
            foreach (var filePath in Directory.GetFiles(Directory.GetCurrentDirectory(), "*.sql"))
            {
                var fileName = Path.GetFileName(filePath);
                // Removes the ".sql" extension, so "Q1.sql" becomes "Q1" and is compared with the
                // names case-sensitively.
                fileName = fileName.Remove(fileName.Length - 4, 4);

                if (!queryNames.Contains(fileName))
                {
                    // Every .sql file whose name is not in the server's list is deleted, including
                    // ones written by hand.
                    File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Converts a DataTable object into a separated string.
        /// </summary>
        /// <param name="dt">The DataTable.</param>
        /// <param name="log">Reference to log object for writing errors.</param>
        /// <param name="sep">Separator for which the value is used.</param>
        /// <param name="nullString">Text written for empty values.</param>
        public static string DataTable_ToString(DataTable dt, Log log, string sep = "\t", string nullString = "")
        {
           StringBuilder sb = new();

            // Column names are joined with sep and no trailing separator.
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                if (i != dt.Columns.Count - 1)
                {
                    sb.Append(dt.Columns[i].ColumnName + sep);
                }
                else
                {
                    sb.Append(dt.Columns[i].ColumnName);
                }
            }
            sb.Append("\r\n");

            foreach (DataRow dr in dt.Rows)
            {
                object[] items = dr.ItemArray;
                for (int i = 0; i < items.Length; i++)
                {
                    // A DBNull value's ToString is empty, so database nulls are also written as
                    // nullString.
                    if(items[i] == null || items[i].ToString() == String.Empty) {
                        sb.Append(nullString + sep);
                    }
                    else
                    {
                        sb.Append(items[i].ToString() + sep);
                    }
                }
                // This removes exactly one character, the trailing separator, which matches a
                // one-character sep. For example, columns COLUMN1 and COLUMN2 with a row of Hello
                // and World give "COLUMN1\tCOLUMN2\r\nHello\tWorld\r\n".
                sb.Length--;
                sb.Append("\r\n");
            }

            return sb.ToString();
        }
    }
}
