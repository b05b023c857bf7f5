/*
 * Performs a restore. An import step is built from the profile and the command-line options and
 * run through the base runner as an ImportRestore step, and success is then logged. Before that,
 * the connectivity check requires the profile to have export enabled. It then tests the source
 * database, the Import/Export endpoint for the source server's datacenter, and the target storage
 * in parallel.
 */
using ExecutionTool.Common;
using ExecutionTool.ImportExport;
using ExecutionTool.Profile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ExecutionTool
{
    internal class RestoreRunner : RunnerBase
    {
        public RestoreRunner(CommandLineOptions options)
            : base(options)
        {
        }

        protected override void RunAction(Profile.Profile p)
        {
            // A blank or whitespace rename option becomes null, so it counts as no rename.
            var importStep = new ImportStep(p, this.StorageAdapter, this.ImportExportServiceAdapter, this.SqlAzureAdapter, null, this.Options.RestoreBacpacName, null, string.IsNullOrWhiteSpace(this.Options.RestoreDatabaseRename) ? null : this.Options.RestoreDatabaseRename);
            ImportStepInfo importStepInfo;

            this.RunStep(importStep, StepType.ImportRestore, out importStepInfo);

            if (!this.Options.ToSuppressNotification && !string.IsNullOrWhiteSpace(p.Orchestration.NotificationList))
            {
            }

            Helper.LogInformation(
                this.Logger,
                "Restore completed successfully.", 100);
        }

        protected override void TestConnectivityAction(Profile.Profile profile)
        {
            // Only testing export pass path is meaningful since other worker role instances are not deployed.
            if (!profile.Orchestration.Export)
            {
                throw new InvalidOperationException("This profile doesn't support export, so a restore is not allowed. Correct the configuration before moving on.");
            }

            var tasks = new List<Task>();
            tasks.Add(Task.Factory.StartNew(() => this.SqlAzureAdapter.TestConnection(profile.Source)));
            if (profile.Orchestration.Export)
            {
                tasks.Add(Task.Factory.StartNew(() => this.ImportExportServiceAdapter.TestConnection(DataCenterMapper.GetDatacenterFromServerName(profile.Source.ServerName).Endpoint)));
                tasks.Add(Task.Factory.StartNew(() => this.StorageAdapter.TestConnection(profile.TargetAzureStorage)));
            }

            // Blocks until every test ends; any failure surfaces as an AggregateException.
            Task.WaitAll(tasks.ToArray());
        }
    }
}
