namespace ExecutionTool
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using ExecutionTool.CopyDatabase;
    using ExecutionTool.CopyOnPremises;
    using ExecutionTool.ImportExport;
    using ExecutionTool.Common;
    using ExecutionTool.Retention;

    /// <summary>
    /// The backup runner.
    /// It detects the configuration, and preforms the following actions:
    /// - copy database
    /// - export (if copy succeeds)
    /// - import verification
    /// - restore (to on-prem, if export succeeds)
    /// </summary>
    public class BackupRunner : RunnerBase
    {
        public BackupRunner(CommandLineOptions options)
            : base(options)
        {
        }

        protected override void RunAction(Profile.Profile p)
        {
            // trigger retention actions
            // these are long running operations, therefore are carried out by a separate task.
            // there's no need to ask for cancellation at the end of the step,
            // because the faults are not critical, 
            // and the operations will retry when the step executes again.
            RetentionProcessor processor = new RetentionProcessor(p, 
                new StorageAdapter(null),
                new OnPremisesAdapter(null),
                null);
            // Retention runs alongside the backup steps, so it must not depend on anything those
            // steps create in this run.
            Task<RetentionProcessResult> retentionTask = Task.Factory.StartNew(() => { return processor.Process(); });
            // Logs only on successful completion; a faulted retention task surfaces later through
            // Wait.
            retentionTask.ContinueWith(
                t => Helper.LogInformation(Logger, "Successfully processed retention operations."), 
                TaskContinuationOptions.OnlyOnRanToCompletion);

            // step 1: copy source database to the target database
            CopyDatabaseStepInfo copyDatabaseInfo = null;
            // With copying off, copyDatabaseInfo stays null and the export step receives null.
            if (p.Orchestration.CopyDatabase)
            {
                CopyDatabaseStep copy = new CopyDatabaseStep(p, this.SqlAzureAdapter);
                this.RunStep(copy, StepType.CopyDatabase, out copyDatabaseInfo);
            }

            // step 2: export source database to target azure storate
            if (p.Orchestration.Export)
            {
                ExportStep export = new ExportStep(
                    p,
                    this.ImportExportServiceAdapter,
                    this.StorageAdapter,
                    this.SqlAzureAdapter,
                    logger: null,
                    copyDatabaseStepInfo: copyDatabaseInfo);

                ExportStepInfo exportInfo;
                // If RunStep throws, verification and the on-premises copy never run, because both
                // need exportInfo.
                this.RunStep<ExportStepInfo>(export, StepType.Export, out exportInfo);

                // import verification could only happen after export sucess
                if (p.Orchestration.VerifyExport)
                {
                    ImportStep verification = new ImportStep(
                        p, 
                        this.StorageAdapter,
                        this.ImportExportServiceAdapter,
                        this.SqlAzureAdapter,
                        logger: null,
                        blobName: exportInfo.BlobName,
                        exportStepInfo: exportInfo);

                    ImportStepInfo verificationInfo;
                    this.RunStep<ImportStepInfo>(verification, StepType.ImportVerification, out verificationInfo);
                }

                // copy to on-prem step could only happen after export sucess
                if (p.Orchestration.CopyToOnPremises)
                {
                    CopyOnPremisesStep restore = new CopyOnPremisesStep(
                        p, 
                        exportInfo,
                        this.StorageAdapter,
                        this.OnPremisesAdapter);
                    CopyOnPremisesStepInfo restoreInfo;
                    this.RunStep<CopyOnPremisesStepInfo>(restore, StepType.CopyOnPremises, out restoreInfo);
                }
            }

            // wait for the retention task to finish
            try
            {
                // Waiting here keeps retention from outliving the run; its faults arrive wrapped
                // in an AggregateException and are only logged.
                retentionTask.Wait();
            }
            catch (Exception e)
            {
                // not a critical operation so just write a warning to logger
                Helper.LogWarning(Logger, e.ToString(), ErrorCodes.RetentionProcessUnexpectedError);
            }

            // Reached only if no step threw; retention failures do not stop this message.
            Helper.LogInformation(this.Logger, "Backup completed successfully.", 100);
        }

        /// <summary>
        /// Test source, target azure storage and the target sql azure database.
        /// </summary>
        /// <param name="profile">The profile to test</param>
        /// <remarks>Task.WaitAll throws AggregateException when any of the tasks fail.</remarks>
        protected override void TestConnectivityAction(Profile.Profile profile)
        {
            List<Task> tasks = new List<Task>();
            // The source database is always tested, whatever orchestration flags are set.
            tasks.Add(Task.Factory.StartNew(() => this.SqlAzureAdapter.TestConnection(profile.Source)));

            // The storage, verification and on-premises targets are only tested when export is on,
            // matching RunAction, where every later step depends on export.
            if (profile.Orchestration.Export)
            {
                // test source sql import export service.
                tasks.Add(Task.Factory.StartNew(() => this.ImportExportServiceAdapter.TestConnection(DataCenterMapper.GetDatacenterFromServerName(profile.Source.ServerName).Endpoint)));

                // test target Azure storage.
                tasks.Add(Task.Factory.StartNew(() => this.StorageAdapter.TestConnection(profile.TargetAzureStorage)));

                if (profile.Orchestration.VerifyExport)
                {
                    Profile.SqlAzureLocation verificationLocation = profile.TargetSqlAzureVerification;

                    // test target sql azure
                    tasks.Add(Task.Factory.StartNew(() => this.SqlAzureAdapter.GetExistingDatabaseNames(verificationLocation)));

                    // test target azure sql import export service
                    tasks.Add(Task.Factory.StartNew(() => this.ImportExportServiceAdapter.TestConnection(DataCenterMapper.GetDatacenterFromServerName(verificationLocation.ServerName).Endpoint)));
                }

                if (profile.Orchestration.CopyToOnPremises)
                {
                    tasks.Add(Task.Factory.StartNew(() => this.OnPremisesAdapter.TestConnection(profile.TargetOnPremisesLocation)));
                }
            }

            // wait for all tasks to finish
            Task.WaitAll(tasks.ToArray());
        }
    }
}
