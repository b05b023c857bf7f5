using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExecutionTool.Common;
using ExecutionTool.CopyDatabase;
using ExecutionTool.CopyOnPremises;
using ExecutionTool.ImportExport;
using ExecutionTool.Profile;
using ExecutionTool.Retention;
using Microsoft.WindowsAzure.StorageClient;
using Xunit;

namespace ExecutionTool.Tests
{
    public class OnPremisesTests
    {
        /// <summary>
        /// Against the stand-ins that stubs/start runs.
        /// </summary>
        [Fact]
        public void FullBackupVerifiesAndCopiesOnPremises()
        {
            Tool.SetupServiceLocator();
            Profile.Profile profile = Tool.LoadStubProfile("LocalFull");

            string output;
            Assert.Equal(0, Tool.Run(Tool.StubsFolder, out output, "-p", "LocalFull", "-b"));
            Assert.Contains("ExportStep: Completed.", output);
            Assert.Contains("ImportStep: Completed.", output);
            Assert.Contains("CopyOnPremisesStep: Completed.", output);
            Assert.Contains("Backup completed successfully.", output);

            // The newest blob is this run's bacpac, and its on-premises copy goes to
            // OnPremises/<container>/<blob name>.
            CloudBlob bacpac = new StorageAdapter().ListBlobs(profile.TargetAzureStorage, "localfull").OrderBy(b => b.Properties.LastModifiedUtc).Last();
            string file = Path.Combine(Tool.StubsFolder, "OnPremises", "localfull", bacpac.Name);
            // Equal length is the check that the whole blob was copied.
            Assert.Equal(bacpac.Properties.Length, new FileInfo(file).Length);
            Dictionary<string, string> metadata = new OnPremisesAdapter().GetMetadata(file);
            Assert.Equal("pocdb", metadata["DatabaseName"]);
            Assert.Equal("Web", metadata["Edition"]);
            Assert.Equal("1", metadata["MaxSizeInGb"]);

            // The verification import was made on the verification server and dropped again.
            Assert.Single(output.Split('\n'), line => line.Contains("Deleted database [") && line.Contains("verifysrv"));
            Guid id;
            Assert.DoesNotContain(new SqlAzureAdapter().GetExistingDatabaseNames(profile.TargetSqlAzureVerification), name => Guid.TryParse(name, out id));
        }

        [Fact]
        public void RetentionAndExistingFileRules()
        {
            Tool.SetupServiceLocator();
            // A unique temp folder keeps runs apart. The finally below deletes it with everything
            // in it.
            string location = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The subfolder is named like the localfull folder of profile LocalFull.
            string folder = Path.Combine(location, "nightly");
            Directory.CreateDirectory(folder);
            try
            {
                var profile = new Profile.Profile
                {
                    Name = "Nightly",
                    TargetOnPremisesLocation = new OnPremisesLocation { Location = location },
                    Orchestration = new Orchestration { CopyToOnPremises = true, DaysToKeep = 7 }
                };

                // Files older than DaysToKeep are deleted, newer ones stay.
                string old = Path.Combine(folder, "pocdb.old.bacpac");
                string recent = Path.Combine(folder, "pocdb.recent.bacpac");
                File.WriteAllText(old, "old");
                File.WriteAllText(recent, "recent");
                // Ages of 8 and 6 days sit one day on each side of DaysToKeep = 7.
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8));
                File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-6));
                RetentionProcessResult result = new RetentionProcessor(profile, new StorageAdapter(), new OnPremisesAdapter()).Process();
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
                // The result keys are the full paths of the deleted files.
                Assert.Equal(new[] { old }, result.DeletedOnPremisesBlobs.Keys.ToArray());

                // A bacpac already in the folder is not overwritten: the copy faults with code 42.
                var exportInfo = new ExportStepInfo(Guid.NewGuid(), "nightly/pocdb.recent.bacpac", 6, new SqlAzureDatabaseInfo("Web", "1GB"));
                var step = new CopyOnPremisesStep(profile, exportInfo, new StorageAdapter(), new OnPremisesAdapter());
                FaultedEventArgs faulted = null;
                step.Faulted += (sender, args) => faulted = args;
                step.Start();
                Assert.Equal(StepState.Faulted, step.StepState);
                Assert.Equal(ErrorCodes.CopyingToOnPremisesFileAlreadyExistsError, ((StepFaultException)faulted.Exception).ErrorCode);
                // Unchanged content shows the file was not overwritten.
                Assert.Equal("recent", File.ReadAllText(recent));
            }
            finally
            {
                Directory.Delete(location, true);
            }
        }
    }
}
