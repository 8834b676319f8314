/*
 * Tests that need no server. Connect validates its settings in a fixed order, ServerName first,
 * then ConnectionTimeout. The default SMO-only mode fails when SMO cannot be loaded. DatabaseInfos
 * accepts only exact DatabaseInfo items and hands them out in index order through GetNext.
 */
using System;
using Xunit;

namespace MsSqlServerInfo.Tests
{
    /// <summary>
    /// Jobs that need no server: settings checks, the SMO-only default and the collection a COM
    /// client walks.
    /// </summary>
    public class ConnectAndCollectionTests
    {
        [Fact]
        public void ConnectRefusesBadSettings()
        {
            MsSqlServerInfo info = new MsSqlServerInfo();
            MsSqlServerInfoException err = Assert.Throws<MsSqlServerInfoException>(() => info.Connect());
            Assert.Equal("Connect error: ServerName could not be empty", err.Message);

            // A server name is needed here; otherwise the empty-name check fires first and the
            // timeout check is never reached.
            info.ServerName = "127.0.0.1,1";
            info.ConnectionTimeout = -1;
            err = Assert.Throws<MsSqlServerInfoException>(() => info.Connect());
            Assert.Equal("Connect error: ConnectionTimeout could not be less zero", err.Message);
        }

        [Fact]
        public void ConnectWithOnlySMOFailsWithoutSMO()
        {
            MsSqlServerInfo info = new MsSqlServerInfo();
            // No credentials are set. The SMO load fails before any connection is tried, so the
            // unreachable port 1 is never contacted, and the test relies on SMO being absent.
            info.ServerName = "127.0.0.1,1";
            MsSqlServerInfoException err = Assert.Throws<MsSqlServerInfoException>(() => info.Connect());
            Assert.Equal("Connect error: can not load SMO", err.Message);
        }

        private class DerivedDatabaseInfo : DatabaseInfo
        {
        }

        [Fact]
        public void CollectionTakesOnlyDatabaseInfoAndWalksInOrder()
        {
            DatabaseInfos infos = new DatabaseInfos();
            // The check is on the exact type, so even a subclass with no members of its own is
            // refused.
            Assert.Throws<ArgumentException>(() => infos.Add(new DerivedDatabaseInfo()));

            DatabaseInfo first = new DatabaseInfo();
            DatabaseInfo second = new DatabaseInfo();
            infos.Add(second);
            // Inserting at 0 puts first ahead of second, which proves that GetNext follows index
            // order rather than the order of adding.
            infos.Insert(0, first);
            Assert.Equal(2, infos.MyCount);
            Assert.Same(first, infos.GetNext());
            Assert.Same(second, infos.GetNext());
            // A third GetNext on two items runs past the end and throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => infos.GetNext());
        }
    }
}
