using System;
using System.IO;
using SqlServerStandIn;
using Xunit;

namespace MsSqlServerInfo.Tests
{
    /// <summary>
    /// Starts a version-10 and a version-8 SQL Server stand-in on free loopback ports with the
    /// shipped data file.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public StandIns()
        {
            // The data file has to be copied next to the test assembly.
            string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "databases.txt");
            // Port 0 lets the system pick a free port, and Port reads back the actual one after
            // Start.
            this.Version10 = new StandInServer(0, "reader", "s3cret", 10, dataFile);
            this.Version8 = new StandInServer(0, "reader", "s3cret", 8, dataFile);
            this.Version10.Start();
            this.Version8.Start();
        }

        public StandInServer Version10 { get; private set; }

        public StandInServer Version8 { get; private set; }

        public void Dispose()
        {
            this.Version10.Stop();
            this.Version8.Stop();
        }
    }

    /// <summary>
    /// The jobs that talk to a server, through the library as a COM client uses it. UseOnlySMO is
    /// false and the login is right, so Connect never falls through to OLE DB.
    /// </summary>
    public class ServerTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;

        public ServerTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        private MsSqlServerInfo Connected(StandInServer server)
        {
            MsSqlServerInfo info = new MsSqlServerInfo();
            info.ServerName = "127.0.0.1," + server.Port;
            info.UserName = "reader";
            info.Password = "s3cret";
            info.ConnectionTimeout = 15;
            // Keeps Connect from stopping at the SMO load, so it can go on to SqlClient.
            info.UseOnlySMO = false;
            info.Connect();
            return info;
        }

        [Fact]
        public void ConnectEndsOnSqlClient()
        {
            // Proves the connection was made by SqlClient and did not fall through to OLE DB.
            Assert.Equal(MsSqlServerInfoMethod.SqlClient, this.Connected(this.standIns.Version10).Method);
        }

        [Theory]
        [InlineData(10)]
        [InlineData(8)]
        public void DatabaseInfosMapsEveryRow(int version)
        {
            bool version8 = version == 8;
            DatabaseInfos databases = this.Connected(version8 ? this.standIns.Version8 : this.standIns.Version10).DatabaseInfos;
            // One entry per data line of databases.txt, in file order, which the indexes below
            // rely on.
            Assert.Equal(7, databases.MyCount);

            DatabaseInfo sales = databases[1];
            Assert.Equal("Sales", sales.Name);
            Assert.Equal("Normal", sales.Status);
            Assert.Equal(new DateTime(2021, 6, 15, 14, 30, 0), sales.CreateDate);
            Assert.Equal("Latin1_General_CS_AS", sales.Collation);
            Assert.Equal("sales_owner", sales.Owner);
            Assert.Equal("Version90", sales.CompatibilityLevel);
            Assert.False(sales.AutoClose);
            Assert.True(sales.AutoCreateStatistics);
            Assert.False(sales.AutoShrink);
            Assert.True(sales.AutoUpdateStatistics);
            Assert.True(sales.CaseSensitive);
            // Version 10 reports pages and version 8 reports pages times 8 in KB. The same 10240
            // is expected from both, so both query forms must end up in one unit.
            Assert.Equal(10240, sales.Size);
            // The version 8 server has no data-space figure and sends -1, which comes through
            // unchanged.
            Assert.Equal(version8 ? -1 : 900, sales.DataSpaceUsage);

            DatabaseInfo archive = databases[2];
            Assert.Equal("Offline, AutoClosed", archive.Status);
            // This database is offline, so the server refuses the size query with error 942. The
            // test expects a size of 0 rather than a failure of the whole list.
            Assert.Equal(0, archive.Size);

            // 0x201: a combination of flags still reads by name and still gets its sizes.
            DatabaseInfo sleeping = databases[3];
            Assert.Equal("Normal, AutoClosed", sleeping.Status);
            Assert.True(sleeping.CaseSensitive);
            Assert.Equal(2048, sleeping.Size);
            Assert.Equal(version8 ? -1 : 100, sleeping.DataSpaceUsage);

            Assert.Equal("Version100", databases[4].CompatibilityLevel);

            DatabaseInfo orphan = databases[5];
            Assert.Equal("Unknown", orphan.Owner);
            Assert.Equal(new DateTime(1900, 1, 1, 0, 0, 0), orphan.CreateDate);
            Assert.Equal("Version100", orphan.CompatibilityLevel);

            DatabaseInfo oddName = databases[6];
            // The size query must write this name as "[Odd]]Name]". The nonzero size shows that
            // the server's unescaping found the right row.
            Assert.Equal("Odd]Name", oddName.Name);
            Assert.Equal(3072, oddName.Size);
        }

        [Fact]
        public void GetDatabaseInfoMatchesTheExactName()
        {
            MsSqlServerInfo info = this.Connected(this.standIns.Version10);
            Assert.Equal("Modern", info.GetDatabaseInfo("Modern").Name);
            // Differs from "Modern" only in case, and still throws, so the lookup does not ignore
            // case.
            Assert.Throws<MsSqlServerInfoException>(() => info.GetDatabaseInfo("modern"));
            Assert.Throws<MsSqlServerInfoException>(() => info.GetDatabaseInfo("Missing"));
            // An empty name throws ArgumentNullException, not MsSqlServerInfoException.
            Assert.Throws<ArgumentNullException>(() => info.GetDatabaseInfo(string.Empty));
        }

        [Fact]
        public void DatabaseInfosAfterDisconnectIsRefused()
        {
            MsSqlServerInfo info = this.Connected(this.standIns.Version10);
            info.Disconnect();
            // After Disconnect, reading the collection throws instead of querying again.
            MsSqlServerInfoException err = Assert.Throws<MsSqlServerInfoException>(() => info.DatabaseInfos);
            Assert.Contains("is not connected", err.Message);
        }
    }
}
