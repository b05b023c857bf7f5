using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using ExecutionTool.CopyDatabase;
using ExecutionTool.Common;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace ExecutionTool.ImportExport
{
	/// <summary>
	/// Exports the copy that the copy database step made, or the source database when there is no
	/// copy, to a new blob in the container named after the profile.
	/// </summary>
	public class ExportStep : StepBase<ExportStepInfo>
	{
		private readonly CopyDatabaseStepInfo copyDatabaseStepInfo;
		private readonly IImportExportServiceAdatper importExportServiceAdatper;
		private readonly ISqlAzureAdapter sqlAzureAdapter;
		private readonly IStorageAdapter storageAdapter;
		private DataCenter dataCenter;
		private ExportStepInfo exportStepInfo;

		public ExportStep(Profile.Profile profile, IImportExportServiceAdatper importExportServiceAdatper, IStorageAdapter storageAdapter, ISqlAzureAdapter sqlAzureAdapter, LogWriter logger, CopyDatabaseStepInfo copyDatabaseStepInfo)
			: base(profile, true, logger)
		{
			Helper.CheckForNull(importExportServiceAdatper, "importExportServiceAdatper");
			Helper.CheckForNull(storageAdapter, "storageAdapter");
			Helper.CheckForNull(sqlAzureAdapter, "sqlAzureAdapter");

			this.importExportServiceAdatper = importExportServiceAdatper;
			this.storageAdapter = storageAdapter;
			this.sqlAzureAdapter = sqlAzureAdapter;
			this.copyDatabaseStepInfo = copyDatabaseStepInfo;
		}

		protected override void AbortAction()
		{
			this.DropCopiedDatabase();
		}

		protected override void CleanupAction()
		{
			this.DropCopiedDatabase();
		}

		protected override void OnFinished()
		{
			// The size is only known once the export has finished, so the info carries 0 until
			// this point.
			this.exportStepInfo.BacpacFileSizeInBytes = this.storageAdapter.GetFinalBacpacSizeInBytes(this.Profile.TargetAzureStorage, this.exportStepInfo.BlobAddress);

			// Read back by a restore, and written beside the on-premises copy in the same form.
			var metadata = new Dictionary<string, string>
			{
				{ "DatabaseName", this.Profile.Source.DatabaseName },
				{ "Edition", this.exportStepInfo.DatabaseInfo.Edition.ToString() },
				{ "MaxSizeInGb", this.exportStepInfo.DatabaseInfo.MaxSizeInGb.ToString(CultureInfo.InvariantCulture) }
			};
			this.storageAdapter.SetMetadata(this.Profile.TargetAzureStorage, this.exportStepInfo.BlobAddress, metadata);

			// Dropped only after the metadata is written, so a failure while reading the size or
			// writing the metadata leaves the copy in place.
			this.DropCopiedDatabase();

			// The base step's own finishing work runs last, after this step's work.
			base.OnFinished();
		}

		protected override double ProgressHeartbeatAction()
		{
			return this.importExportServiceAdatper
				.GetOperationProgress(this.dataCenter.Endpoint, this.Profile.Source, this.exportStepInfo.StatusTrackId, StepType.Export);
		}

		protected override ExportStepInfo StartAction()
		{
			string databaseName = this.Profile.Source.DatabaseName;
			SqlAzureDatabaseInfo info = null;
			var prerequisites = new List<Task>();

			if (this.copyDatabaseStepInfo != null)
			{
				databaseName = this.copyDatabaseStepInfo.TargetDatabaseName;
				info = this.copyDatabaseStepInfo.DatabaseInfo;
			}
			else
			{
				// The task writes the captured local, which is read only after WaitAll below.
				prerequisites.Add(Task.Factory.StartNew(() => { info = this.sqlAzureAdapter.GetDatabaseInfo(this.Profile.Source); }));
			}

			// Blob container names must be lower case, so a profile named "Prod" uses container
			// "prod".
			string containerName = this.Profile.Name.ToLower();
			// The blob is named after the source database even when a copy is exported. The stamp
			// goes to the second in UTC, so a second export of one profile within the same second
			// finds its blob and fails the check below.
			string blobAddress = string.Format(
				"{0}/{1}.{2}.bacpac",
				containerName,
				this.Profile.Source.DatabaseName,
				DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture));

			prerequisites.Add(this.storageAdapter.CreateContainerIfNotExistAsync(this.Profile.TargetAzureStorage, containerName));
			prerequisites.Add(Task.Factory.StartNew(() =>
			{
				if (this.storageAdapter.BlobExists(this.Profile.TargetAzureStorage, blobAddress))
				{
					// Thrown inside the task, so WaitAll wraps it and the step reports the generic
					// message below, with this one in the inner exception.
					throw new StepFaultException(
						string.Format("The blob [{0}] already exists.", blobAddress),
						StepType.Export,
						ErrorCodes.ImportExportExportPrerequisiteError);
				}
			}));

			Task<DataCenter> taskDataCenter = DataCenterMapper.GetDatacenterFromServerNameAsync(this.Profile.Source.ServerName);
			prerequisites.Add(taskDataCenter);

			try
			{
				// WaitAll waits for every task and throws one AggregateException that holds all of
				// their faults.
				Task.WaitAll(prerequisites.ToArray());
			}
			catch (Exception ex)
			{
				throw new StepFaultException(
					"Pre-requisite work failed during export step.",
					StepType.Export,
					ErrorCodes.ImportExportExportPrerequisiteError,
					ex);
			}

			// Reading Result cannot block here, because WaitAll returned without a fault.
			this.dataCenter = taskDataCenter.Result;

			string blobUri = ImportStep.BuildBlobUri(this.Profile.TargetAzureStorage, blobAddress);
			Guid statusTrackId = this.importExportServiceAdatper
				.TriggerExport(this.dataCenter.Endpoint, this.Profile.Source, this.Profile.TargetAzureStorage, blobUri, databaseName);

			this.exportStepInfo = new ExportStepInfo(statusTrackId, blobAddress, 0, info);
			return this.exportStepInfo;
		}

		/// <summary>
		/// The copy only exists to be exported, so it is dropped whatever becomes of the export.
		/// </summary>
		private void DropCopiedDatabase()
		{
			// Without a copy the export read the source database itself, and the source is never
			// deleted.
			if (this.copyDatabaseStepInfo != null)
			{
				this.sqlAzureAdapter.DeleteDatabase(this.Profile.Source, this.copyDatabaseStepInfo.TargetDatabaseName);
			}
		}
	}
}
