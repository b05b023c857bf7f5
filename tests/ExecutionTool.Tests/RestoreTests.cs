using System;
using System.Linq;
using System.Threading;
using ExecutionTool.CopyDatabase;
using ExecutionTool.ImportExport;
using Microsoft.WindowsAzure.StorageClient;
using Xunit;

namespace ExecutionTool.Tests
{
    /// <summary>
    /// Against the stand-ins that stubs/start runs.
    /// </summary>
    public class RestoreTests
    {
        [Fact]
        public void RestoreFromBackup()
        {
            Tool.SetupServiceLocator();
            Profile.Profile profile = Tool.LoadStubProfile("LocalBackup");
            string output;
            Assert.Equal(0, Tool.Run(Tool.StubsFolder, out output, "-p", "LocalBackup", "-b"));
            // The newest blob is the bacpac of the backup just made.
            CloudBlob bacpac = new StorageAdapter().ListBlobs(profile.TargetAzureStorage, "localbackup").OrderBy(b => b.Properties.LastModifiedUtc).Last();

            // A unique name keeps restores from landing on an existing database, which is refused
            // below.
            string newName = "restored" + Guid.NewGuid().ToString("N");
            Assert.Equal(0, Tool.Run(Tool.StubsFolder, out output, "-p", "LocalBackup", "-r", bacpac.Name, "-rn", newName));
            Assert.Contains("ImportStep: Completed.", output);
            Assert.Contains("Restore completed successfully.", output);

            var adapter = new SqlAzureAdapter();
            SqlAzureDatabaseInfo info = adapter.GetDatabaseInfo(profile.Source, newName);
            Assert.Equal(SqlAzureDatabaseEdtion.Web, info.Edition);
            Assert.Equal(1, info.MaxSizeInGb);
            Guid id;
            // A restore leaves no GUID-named database behind.
            Assert.DoesNotContain(adapter.GetExistingDatabaseNames(profile.Source), name => Guid.TryParse(name, out id));
        }

        [Fact]
        public void RestoreRefusals()
        {
            Tool.SetupServiceLocator();
            Profile.Profile profile = Tool.LoadStubProfile("LocalBackup");
            var storage = new StorageAdapter();
            storage.CreateContainerIfNotExistAsync(profile.TargetAzureStorage, "localbackup").Wait();
            string blobName = Guid.NewGuid().ToString("N") + ".bacpac";
            string endpoint = DataCenterMapper.GetDatacenterFromServerName(profile.Source.ServerName).Endpoint;
            // The export goes through the adapter directly, so a blob exists without a full backup
            // run. The wait is meant to let the blob appear, so the refusal below comes from the
            // database and not from the blob.
            new ImportExportServiceAdatper().TriggerExport(endpoint, profile.Source, profile.TargetAzureStorage, "https://localstore.blob.core.windows.net/localbackup/" + blobName, "pocdb");
            Thread.Sleep(1000);

            string output;
            // Without -rn, the restore targets the source name pocdb, which already exists.
            Assert.Equal(255, Tool.Run(Tool.StubsFolder, out output, "-p", "LocalBackup", "-r", blobName));
            Assert.Contains("Pre-requisite work failed", output);
            Assert.Contains("The specified database [pocdb] on [sourcesrv.database.windows.net] already exists.", output);
            Assert.DoesNotContain("doesn't exist.", output);

            Assert.Equal(255, Tool.Run(Tool.StubsFolder, out output, "-p", "LocalBackup", "-r", "missing.bacpac", "-rn", "neverrestored"));
            Assert.Contains("The specified blob [https://localstore.blob.core.windows.net/localbackup/missing.bacpac] doesn't exist.", output);

            // LocalTco has no export. It is refused before any connectivity test runs, and no
            // database is created.
            Assert.Equal(255, Tool.Run(Tool.StubsFolder, out output, "-p", "LocalTco", "-r", blobName, "-rn", "neverrestored"));
            Assert.Contains("This profile doesn't support export, so a restore is not allowed.", output);
            Assert.DoesNotContain("Testing SQL Azure location", output);
            Assert.False(new SqlAzureAdapter().DatabaseExists(profile.Source, "neverrestored"));
        }
    }
}
