using System;
using System.Data.SqlClient;
using System.Threading;
using ExecutionTool.CopyDatabase;
using ExecutionTool.Profile;
using Xunit;

namespace ExecutionTool.Tests
{
    /// <summary>
    /// Against the stand-ins that stubs/start runs.
    /// </summary>
    public class ConnectivityTests
    {
        [Fact]
        public void TestConnectivityOnly()
        {
            string output;
            Assert.Equal(0, Tool.Run(Tool.StubsFolder, out output, "-p", "LocalTco", "-tco"));
            Assert.Contains("Test connectivity succeeded.", output);
        }

        [Fact]
        public void TestConnectivityWithWrongPasswordFails()
        {
            string output;
            // A failed login exits with 255, names the failing step and passes the server's
            // message through.
            Assert.Equal(255, Tool.Run(Tool.StubsFolder, out output, "-p", "LocalTcoWrongPassword", "-tco"));
            Assert.Contains("Failed on step TestConnection", output);
            Assert.Contains("Login failed for user 'sqladmin'.", output);
            Assert.DoesNotContain("Test connectivity succeeded.", output);
        }

        [Fact]
        public void SqlAzureAdapterAgainstStandIn()
        {
            Tool.SetupServiceLocator();
            var location = new SqlAzureLocation { ServerName = "sourcesrv.database.windows.net", DatabaseName = "pocdb", UserName = "sqladmin", Password = "Stand-in-Pa55" };
            var adapter = new SqlAzureAdapter();
            // The "D" format gives a hyphenated GUID, which is also how leftover copies are
            // recognised.
            string copy = Guid.NewGuid().ToString("D");

            // A copy that has not started yet reports 0 rather than throwing.
            Assert.Equal(0, adapter.GetCopyDatabaseProgress(location, copy));
            adapter.StartCopyDatabase(location, copy);
            Assert.True(adapter.DatabaseExists(location, copy));
            // While copying, progress is a double kept below 100.
            Assert.InRange(adapter.GetCopyDatabaseProgress(location, copy), 0, 99.99);
            Thread.Sleep(4500);
            Assert.Equal(100, adapter.GetCopyDatabaseProgress(location, copy));

            Assert.Contains(copy, adapter.GetExistingDatabaseNames(location));
            // master is never listed among the existing databases.
            Assert.DoesNotContain("master", adapter.GetExistingDatabaseNames(location));

            string renamed = copy + "-renamed";
            adapter.RenameDatabase(location, copy, renamed);
            Assert.False(adapter.DatabaseExists(location, copy));
            SqlAzureDatabaseInfo info = adapter.GetDatabaseInfo(location, renamed);
            Assert.Equal(SqlAzureDatabaseEdtion.Web, info.Edition);
            Assert.Equal(1, info.MaxSizeInGb);

            adapter.DeleteDatabase(location, renamed);
            Assert.False(adapter.DatabaseExists(location, renamed));
            // Deleting an already deleted database does not throw, but reading its info does.
            adapter.DeleteDatabase(location, renamed);
            Assert.Throws<SqlException>(() => adapter.GetDatabaseInfo(location, renamed));
        }
    }
}
