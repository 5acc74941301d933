using Alloantibody_Exchange_ETL_Helpers;
using Xunit;

namespace Alloantibody_Exchange.Tests
{
    /// <summary>
    /// The daily run, Helpers.API(), against the stand-ins; site 12 lists a data query, a client
    /// secret update and an unsafe name (stubs/WebApiStandIn/data.json).
    /// </summary>
    public class EtlRunTests
    {
        [Fact]
        public void DailyRunUploadsQueryResultsAndAppliesTheSecretUpdate()
        {
            StandIns.WriteDI(StandIns.SiteId, StandIns.SqlServer);
            Helpers.Microsoft_GetTable(StandIns.SqlServer,
                "drop table if exists AntibodyScreen; create table AntibodyScreen (SampleId integer, Antibody text, Titer text);"
                + " insert into AntibodyScreen values (1, 'Anti-D', '1:16'), (2, 'Anti-c', null);", null!);
            File.Delete("AntibodyScreen.sql");
            // A .sql file for a query the site no longer lists; the run is expected to delete it.
            File.WriteAllText("NoLongerListed.sql", "select 1");
            File.Delete(StandIns.Upload(StandIns.SiteId, "AntibodyScreen"));
            File.Delete(StandIns.Upload(StandIns.SiteId, "AE_ClientETLAppSettings_2026"));

            Helpers.API();

            Assert.StartsWith("select SampleId, Antibody, Titer from AntibodyScreen", File.ReadAllText("AntibodyScreen.sql"));
            // The upload has a header row and one line per row, tab-separated with CRLF endings;
            // the null Titer becomes an empty field.
            Assert.Equal("SampleId\tAntibody\tTiter\r\n1\tAnti-D\t1:16\r\n2\tAnti-c\t\r\n",
                File.ReadAllText(StandIns.Upload(StandIns.SiteId, "AntibodyScreen")));
            Assert.Contains("        \"ClientSecret\": \"stand-in-client-secret-2026\"", File.ReadAllLines(new DependencyInjector(false).ClientSecretFile));
            Assert.False(File.Exists(StandIns.Upload(StandIns.SiteId, "AE_ClientETLAppSettings_2026")));
            Assert.False(File.Exists("NoLongerListed.sql"));
            Assert.Contains("Query name is not a valid file name: ../AntibodyScreen", File.ReadAllText("Log.txt"));
        }

        [Fact]
        public void ANonIntegerSiteIdStopsTheRunAndIsNamed()
        {
            StandIns.WriteDI("twelve", StandIns.SqlServer);

            var e = Assert.Throws<Exception>(() => Helpers.API());
            Assert.Equal("Error: 'siteId' is not an integer: twelve.", e.Message);
        }
    }
}
