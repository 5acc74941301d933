using Alloantibody_Exchange_ETL_Helpers;
using Alloantibody_Exchange_Setup_Helpers;
using Xunit;

namespace Alloantibody_Exchange.Tests
{
    /// <summary>
    /// The checks of the wizard's SiteId, BBISConnect and ServerScheduler pages, against the
    /// stand-ins.
    /// </summary>
    public class SetupChecksTests
    {
        [Fact]
        public void SiteCodeCheckStoresTheSiteIdOfAKnownCode()
        {
            // DI.xml starts with a different siteId, so reading 12 back afterwards shows the write
            // took effect.
            StandIns.WriteDI("1", StandIns.SqlServer);
            var di = new DependencyInjector(false);

            var result = SetupHelpers.VerifyCode(StandIns.KnownSiteCode, di);

            Assert.Equal("true", result["code"]);
            Assert.Equal(StandIns.SiteId, result["siteId"]);
            Assert.True(di.WritePropToXml("siteId", int.Parse(result["siteId"]).ToString()));
            Assert.Equal(StandIns.SiteId, new DependencyInjector(true).siteId);
        }

        [Fact]
        public void SiteCodeCheckRejectsAnUnknownCode()
        {
            var result = SetupHelpers.VerifyCode("not-a-site-code", new DependencyInjector(false));

            Assert.Equal("false", result["code"]);
            Assert.Equal("invalidCode", result["error"]);
        }

        [Fact]
        public void BBISConnectionTestPassesOnTheStandInAndTheStringIsStored()
        {
            // The stored catalog is "other", so the final assertion can tell the newly written
            // bbis string from the old one.
            StandIns.WriteDI(StandIns.SiteId, "Data Source=127.0.0.1,14330;Initial Catalog=other;Encrypt=False");
            var di = new DependencyInjector(false);
            di.ConnectionString = StandIns.SqlServer;

            Assert.True(SetupHelpers.VerifyBBISConnect(di));
            Assert.True(di.WritePropToXml("connectionString", di.ConnectionString));
            Assert.Equal(StandIns.SqlServer, new DependencyInjector(true).ConnectionString);
        }

        [Theory]
        [InlineData("Data Source=127.0.0.1,14330;Initial Catalog=noSuchDatabase;User Id=bbis;Password=bbis;Encrypt=False")]
        [InlineData("Data Source=127.0.0.1:1/BBIS;User Id=bbis;Password=bbis")]
        public void BBISConnectionTestFailsWithoutADatabase(string connectionString)
        {
            var di = new DependencyInjector(false);
            di.ConnectionString = connectionString;

            Assert.False(SetupHelpers.VerifyBBISConnect(di));
        }

        [Fact]
        public void ServerChecksReadTheTestQueryAndWriteTheTestMessage()
        {
            var di = new DependencyInjector(false);
            di.siteId = StandIns.SiteId;
            File.Delete(StandIns.Upload(StandIns.SiteId, "Test"));

            Assert.True(SetupHelpers.VerifyServerRead(di));
            var before = di.testMessageContent;
            Assert.True(SetupHelpers.VerifyServerWrite(di));

            // The upload may hold the message as it was before or after VerifyServerWrite ran, so
            // either is accepted.
            Assert.Contains(File.ReadAllText(StandIns.Upload(StandIns.SiteId, "Test")), new[] { before, di.testMessageContent });
        }
    }
}
