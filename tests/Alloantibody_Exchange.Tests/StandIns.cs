using Alloantibody_Exchange_ETL_Helpers;
using Xunit;

// The tests share DI.xml, appsettings.json, Log.txt and the .sql cache in the output folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alloantibody_Exchange.Tests
{
    /// <summary>
    /// What the tests know of the stand-ins that stubs/start-stand-ins.sh starts.
    /// </summary>
    static class StandIns
    {
        public const string SqlServer = "Data Source=127.0.0.1,14330;Initial Catalog=bbis;User Id=bbis;Password=bbis;Encrypt=False";
        public const string KnownSiteCode = "6f1c2a9e-5d47-4b8e-9a3c-1e2f4d5b6a70";
        public const string SiteId = "12";

        /// <summary>The file where the web API stand-in keeps the last upload of a query.</summary>
        public static string Upload(string siteId, string queryName)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", ".data")))
            {
                dir = dir.Parent!;
            }
            var folder = Directory.CreateDirectory(Path.Combine(dir.FullName, "stubs", ".data", "uploads", siteId));
            return Path.Combine(folder.FullName, queryName + ".txt");
        }

        /// <summary>Stores the values in DI.xml as the wizard's pages do.</summary>
        public static void WriteDI(string siteId, string connectionString)
        {
            var di = new DependencyInjector(false);
            Assert.True(di.WritePropToXml("siteId", siteId));
            Assert.True(di.WritePropToXml("connectionString", connectionString));
        }
    }
}
