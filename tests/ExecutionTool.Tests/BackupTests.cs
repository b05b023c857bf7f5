using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExecutionTool.Common;
using ExecutionTool.CopyDatabase;
using ExecutionTool.ImportExport;
using Microsoft.WindowsAzure.StorageClient;
using Xunit;

namespace ExecutionTool.Tests
{
    /// <summary>
    /// Against the stand-ins that stubs/start runs.
    /// </summary>
    public class BackupTests
    {
        [Fact]
        public void BackupCopiesAndExports()
        {
            Tool.SetupServiceLocator();
            Profile.Profile profile = Tool.LoadStubProfile("LocalBackup");
            var storage = new StorageAdapter();
            storage.CreateContainerIfNotExistAsync(profile.TargetAzureStorage, "localbackup").Wait();
            // The blobs are counted before the run, so the assert below holds even when earlier
            // runs left bacpacs in the container.
            int blobsBefore = storage.ListBlobs(profile.TargetAzureStorage, "localbackup").Count();

            string output;
            Assert.Equal(0, Tool.Run(Tool.StubsFolder, out output, "-p", "LocalBackup", "-b"));
            Assert.Contains("CopyDatabaseStep: Completed.", output);
            Assert.Contains("ExportStep: Completed.", output);
            Assert.Contains("Backup completed successfully.", output);

            List<CloudBlob> blobs = storage.ListBlobs(profile.TargetAzureStorage, "localbackup").ToList();
            Assert.Equal(blobsBefore + 1, blobs.Count);
            // The newest blob by LastModifiedUtc is taken to be the one this run wrote.
            CloudBlob bacpac = blobs.OrderBy(b => b.Properties.LastModifiedUtc).Last();
            // The name is the database name plus year-month-day-hour-minute-second, e.g.
            // pocdb.2012-05-01-00-30-00.bacpac.
            Assert.Matches(@"^pocdb\.\d{4}-\d\d-\d\d-\d\d-\d\d-\d\d\.bacpac$", bacpac.Name);
            Dictionary<string, string> metadata = storage.GetMetadata(profile.TargetAzureStorage, "localbackup/" + bacpac.Name);
            Assert.Equal("pocdb", metadata["DatabaseName"]);
            Assert.Equal("Web", metadata["Edition"]);
            Assert.Equal("1", metadata["MaxSizeInGb"]);

            // The copy that was exported is gone; the source stays.
            IList<string> databases = new SqlAzureAdapter().GetExistingDatabaseNames(profile.Source);
            // Any database name that parses as a GUID counts as a leftover copy.
            Guid id;
            Assert.DoesNotContain(databases, name => Guid.TryParse(name, out id));
            Assert.Contains("pocdb", databases);
        }

        [Fact]
        public void OperationProgressBranches()
        {
            Tool.SetupServiceLocator();
            Profile.Profile profile = Tool.LoadStubProfile("LocalBackup");
            new StorageAdapter().CreateContainerIfNotExistAsync(profile.TargetAzureStorage, "localbackup").Wait();
            string endpoint = DataCenterMapper.GetDatacenterFromServerName(profile.Source.ServerName).Endpoint;
            // A fresh GUID blob name keeps this export from clashing with blobs of other runs.
            string blobUri = "https://localstore.blob.core.windows.net/localbackup/" + Guid.NewGuid().ToString("N") + ".bacpac";
            var adapter = new ImportExportServiceAdatper();

            Guid export = adapter.TriggerExport(endpoint, profile.Source, profile.TargetAzureStorage, blobUri, "pocdb");
            Assert.InRange(adapter.GetOperationProgress(endpoint, profile.Source, export, StepType.Export), 0, 99);
            Thread.Sleep(3500);
            Assert.Equal(100, adapter.GetOperationProgress(endpoint, profile.Source, export, StepType.Export));

            Guid failed = adapter.TriggerExport(endpoint, profile.Source, profile.TargetAzureStorage, blobUri, "missingdb");
            Thread.Sleep(500);
            var error = Assert.Throws<StepFaultException>(() => adapter.GetOperationProgress(endpoint, profile.Source, failed, StepType.Export));
            Assert.Equal(ErrorCodes.ImportExportError, error.ErrorCode);
            Assert.Equal("Database 'missingdb' does not exist.", error.Message);

            // An operation id the service never issued gives the not-found code, not
            // ImportExportError.
            var unknown = Assert.Throws<StepFaultException>(() => adapter.GetOperationProgress(endpoint, profile.Source, Guid.NewGuid(), StepType.Export));
            Assert.Equal(ErrorCodes.ImportExportRequestNotFoundError, unknown.ErrorCode);
        }
    }
}
