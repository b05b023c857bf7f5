namespace ExecutionTool.CopyOnPremises
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Threading.Tasks;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using Microsoft.WindowsAzure.StorageClient;
    using ExecutionTool.Common;
    using ExecutionTool.ImportExport;
    using ExecutionTool.Profile;

    /// <summary>
    /// Copy on-premises step.
    /// </summary>
    public class CopyOnPremisesStep : StepBase<CopyOnPremisesStepInfo>
    {
        private readonly ExportStepInfo exportStepInfo;
        private readonly IOnPremisesAdapter onPremisesAdapter;
        private readonly IStorageAdapter storageAdapter;
        private CopyOnPremisesStepInfo copyOnPremisesStepInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="CopyOnPremisesStep"/> class.
        /// </summary>
        /// <param name="profile">Profile to use during execution</param>
        /// <param name="exportStepInfo">Output of export operation</param>
        /// <param name="storageAdapter">Storage adapter (to query remote storage)</param>
        /// <param name="onPremisesAdapter">On-Premises adapter (to query on-premises storage and to write to it)</param>
        /// <param name="logger">Used to log messages</param>
        public CopyOnPremisesStep(Profile profile, ExportStepInfo exportStepInfo, IStorageAdapter storageAdapter, IOnPremisesAdapter onPremisesAdapter, LogWriter logger = null)
            : base(profile, timerBasedProgressCheck: true, logger: logger)
        {
            Helper.CheckForNull(exportStepInfo, "exportStepInfo");
            Helper.CheckForNull(storageAdapter, "storageAdapter");
            Helper.CheckForNull(onPremisesAdapter, "onPremisesAdapter");

            this.exportStepInfo = exportStepInfo;
            this.storageAdapter = storageAdapter;
            this.onPremisesAdapter = onPremisesAdapter;

            // The download runs detached, with no cancellation, so the step declares itself
            // unabortable.
            this.CanAbort = false;
        }

        protected override void AbortAction()
        {
            // This should never happen because of the fact that can abort is false
            return;
        }

        /// <summary>
        /// A partial or complete file stays on disk after cleanup, and StartAction refuses to
        /// overwrite it on a later run.
        /// </summary>
        protected override void CleanupAction()
        {
            // do not cleanup, do that on the next run..
            // because we leave the bacpac on disk and we don't 
            // want to have go download the whole thing again
            // if the next step fails.
            return;
        }

        protected override void OnFinished()
        {
            // These values are stored alongside the downloaded file, copied from the exported
            // database's information.
            Dictionary<string, string> metadata = new Dictionary<string, string>
            {
                { "DatabaseName", this.Profile.Source.DatabaseName },
                { "Edition", this.exportStepInfo.DatabaseInfo.Edition.ToString() },
                { "MaxSizeInGb", this.exportStepInfo.DatabaseInfo.MaxSizeInGb.ToString(CultureInfo.InvariantCulture) }
            };

            this.onPremisesAdapter.SetMetadata(this.BuildFilePath(), metadata);

            base.OnFinished();
        }

        protected override double ProgressHeartbeatAction()
        {
            string filePath = this.BuildFilePath();
            double localSizeInBytes = this.onPremisesAdapter.GetFileSizeInBytes(filePath);
            // Progress is local bytes over the exported bacpac size; for example 512 MB of 1024 MB
            // gives 50.00. A zero size would make this divide by zero.
            double progress = (localSizeInBytes * 100.0) / this.exportStepInfo.BacpacFileSizeInBytes;
            return Math.Round(progress, 2);
        }

        protected override CopyOnPremisesStepInfo StartAction()
        {
            string onPremiseFoderLocation = Path.Combine(this.Profile.TargetOnPremisesLocation.Location, this.exportStepInfo.ContainerName);
            // Creates the container-named folder; BuildFilePath gives the file location that is
            // checked below.
            Directory.CreateDirectory(onPremiseFoderLocation);

            string filePath = this.BuildFilePath();

            // An existing file stops the step with error 42 instead of being overwritten.
            if (File.Exists(filePath))
            {
                throw new StepFaultException("File with the same name exists in the target location.", StepType.CopyOnPremises, ErrorCodes.CopyingToOnPremisesFileAlreadyExistsError);
            }

            // start CopyOnPremises as a separate task
            CloudBlob blobRef = this.storageAdapter.GetBlobReference(this.Profile.TargetAzureStorage, exportStepInfo.BlobAddress);
            // The download runs in the background and StartAction returns at once; completion is
            // tracked through heartbeat progress and faults through OnFaulted.
            Task.Factory.StartNew(() =>
            {
                using (FileStream fileStream = File.Open(filePath, FileMode.Create, FileAccess.ReadWrite))
                {
                    BlobRequestOptions options = new BlobRequestOptions()
                    {
                        Timeout = new TimeSpan(1, 0, 0),
                        RetryPolicy = RetryPolicies.Retry(20, TimeSpan.Zero)  // no backoff
                    };

                    blobRef.DownloadToStream(fileStream, options);
                }
            }).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // Download faults are reported through OnFaulted rather than thrown, since
                    // nothing awaits this task.
                    this.OnFaulted(t.Exception, FaultedLocation.SelfDetected, ErrorCodes.CopyingToOnPremisesDownloadError);
                }
            });

            this.copyOnPremisesStepInfo = new CopyOnPremisesStepInfo(filePath);
            return this.copyOnPremisesStepInfo;
        }

        private string BuildFilePath()
        {
            // The file path mirrors the blob address under the on-premises root.
            string filePath = Path.Combine(this.Profile.TargetOnPremisesLocation.Location, this.exportStepInfo.BlobAddress);
            return filePath;
        }
    }
}
