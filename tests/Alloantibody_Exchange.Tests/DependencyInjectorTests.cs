/*
 * Checks that a reading DependencyInjector picks up siteId and connectionString from DI.xml and
 * derives DatabaseType and the dummy query from the connection string. It also checks that the
 * injector throws an exception naming a parameter that DI.xml lacks.
 */
using Alloantibody_Exchange_ETL_Helpers;
using Xunit;

namespace Alloantibody_Exchange.Tests
{
    public class DependencyInjectorTests
    {
        [Fact]
        public void ReadsDIXmlAndPicksTheDatabaseTypeFromTheConnectionString()
        {
            StandIns.WriteDI("42", StandIns.SqlServer);

            // The wizard makes a new injector each time the Title page loads.
            new DependencyInjector(false);
            var di = new DependencyInjector(true);

            Assert.Equal("42", di.siteId);
            Assert.Equal(StandIns.SqlServer, di.ConnectionString);
            Assert.Equal(DatabaseType.Microsoft, di.DatabaseType);
            Assert.DoesNotContain("dual", di.dummyQuery);

            // A host:port/service address with no Initial Catalog is what these assertions expect
            // to switch the injector to Oracle, with a dummy query on dual.
            di.ConnectionString = "Data Source=127.0.0.1:1/BBIS;User Id=bbis;Password=bbis";
            Assert.Equal(DatabaseType.Oracle, di.DatabaseType);
            Assert.EndsWith("from dual", di.dummyQuery);
        }

        [Fact]
        public void AMissingParameterInDIXmlStopsTheRun()
        {
            StandIns.WriteDI("42", StandIns.SqlServer);
            // The non-reading injector serves only to give the file's path; the siteId element is
            // then removed from the file itself.
            string pathToDI = new DependencyInjector(false).PathToDI;
            System.Xml.Linq.XDocument doc = System.Xml.Linq.XDocument.Load(pathToDI);
            doc.Root!.Element("siteId")!.Remove();
            doc.Save(pathToDI);

            var e = Assert.Throws<Exception>(() => new DependencyInjector(true));
            Assert.Contains("'siteId'", e.Message);
        }
    }
}
