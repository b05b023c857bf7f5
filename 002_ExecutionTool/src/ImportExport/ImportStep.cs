/*
 * Imports a bacpac blob into SQL Azure as one step of the tool, in one of two modes chosen by
 * whether an export result is given. Without one it restores: it checks that the blob exists and
 * the target database does not, reads edition and size from the blob's metadata, imports into the
 * source server, and on finish renames the import to the wanted name. With one it verifies an
 * export: it imports into the verification server using the exported database info and deletes the
 * result on finish. StartAction must run first, since the heartbeat, finish and abort hooks use
 * the data center and step info it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ExecutionTool.CopyDatabase;
using ExecutionTool.Profile;
using ExecutionTool.Common;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace ExecutionTool.ImportExport
{
	public class ImportStep : StepBase<ImportStepInfo>
	{
		private readonly string blobUri;
		private readonly string databaseName;
		private readonly ExportStepInfo exportStepInfo;
		private readonly IImportExportServiceAdatper importExportServiceAdatper;
		private readonly bool isRestore;
		private readonly ISqlAzureAdapter sqlAzureAdapter;
		private readonly SqlAzureLocation sqlAzureLocation;
		private readonly StepType stepType;
		private readonly IStorageAdapter storageAdapter;
		private DataCenter dataCenter;
		private ImportStepInfo importStepInfo;
		private bool isFinishing;

		public ImportStep(Profile.Profile profile, IStorageAdapter storageAdapter, IImportExportServiceAdatper importExportServiceAdatper, ISqlAzureAdapter sqlAzureAdapter, LogWriter logger, string blobName, ExportStepInfo exportStepInfo, string databaseName = null)
			: base(profile, timerBasedProgressCheck: true, logger: logger)
		{
			Helper.CheckForNull(storageAdapter, "storageAdapter");
			Helper.CheckForNull(importExportServiceAdatper, "importExportServiceAdatper");
			Helper.CheckForNull(sqlAzureAdapter, "sqlAzureAdapter");
			Helper.CheckForNull(blobName, "blobName");

			this.storageAdapter = storageAdapter;
			this.importExportServiceAdatper = importExportServiceAdatper;
			this.sqlAzureAdapter = sqlAzureAdapter;

			// The blob sits in a container named by the lowercased profile name; e.g. profile Prod
			// and blob db.bacpac give the address prod/db.bacpac under the storage account's blob
			// endpoint.
			this.blobUri = BuildBlobUri(this.Profile.TargetAzureStorage, BuildBlobAddress(this.Profile.Name.ToLower(), blobName));

			this.exportStepInfo = exportStepInfo;
			this.isRestore = exportStepInfo == null;
			this.stepType = this.isRestore ? StepType.ImportRestore : StepType.ImportVerification;
			this.sqlAzureLocation = this.isRestore ? this.Profile.Source : this.Profile.TargetSqlAzureVerification;
			// A blank or missing name falls back to the source database name, so a restore keeps
			// the original name unless another is passed.
			this.databaseName = string.IsNullOrWhiteSpace(databaseName) ? this.Profile.Source.DatabaseName : databaseName;
		}

		protected override void AbortAction()
		{
			// Before StartAction has set importStepInfo there is no temporary database to delete.
			if (!this.isFinishing && importStepInfo != null)
			{
				// Delete temporarily created database.
				this.sqlAzureAdapter.DeleteDatabase(this.sqlAzureLocation, importStepInfo.TempDatabaseName);
			}
		}

		protected override void CleanupAction()
		{
			AbortAction();
		}

		protected override void OnFinished()
		{
			if (this.isRestore)
			{
				// Set before the rename so that AbortAction and CleanupAction no longer delete the
				// temporary database once the restore is being made final.
				this.isFinishing = true;
				this.sqlAzureAdapter.RenameDatabase(this.Profile.Source, importStepInfo.TempDatabaseName, this.databaseName);
			}
			else
			{
				// In verification the imported copy is dropped once the import finishes, so the
				// verification server keeps no copy.
				this.sqlAzureAdapter.DeleteDatabase(this.Profile.TargetSqlAzureVerification, importStepInfo.TempDatabaseName);
			}

			base.OnFinished();
		}

		protected override double ProgressHeartbeatAction()
		{
			// Uses the endpoint and tracking id stored by StartAction, so a heartbeat before
			// StartAction has no values to work with.
			double progress = this.importExportServiceAdatper
				.GetOperationProgress(this.dataCenter.Endpoint, this.sqlAzureLocation, importStepInfo.StatusTrackId, this.stepType);

			return progress;
		}

		protected override ImportStepInfo StartAction()
		{
			var prerequisites = new List<Task>();
			SqlAzureDatabaseInfo info = null;
			// The restore checks run as parallel tasks; info is assigned inside the metadata
			// continuation and is read only after WaitAll below.
			if (this.isRestore)
			{
				// Step.1: Verify blob existence
				Task taskVerifyBlobExistence = Task.Factory.StartNew(() =>
				{
					bool exists = this.storageAdapter.BlobExists(this.Profile.TargetAzureStorage, this.blobUri);
					if (!exists)
					{
						throw new StepFaultException(
							string.Format("The specified blob [{0}] doesn't exist.", this.blobUri),
							StepType.ImportRestore,
							ErrorCodes.ImportExportExportPrerequisiteError);
					}
				});
				prerequisites.Add(taskVerifyBlobExistence);

				// Step.2: Verify the database doesn't exist yet.
				Task taskDatabaseDoesNotExist = Task.Factory.StartNew(() =>
				{
					bool exists = this.sqlAzureAdapter.DatabaseExists(this.Profile.Source, this.databaseName);
					if (exists)
					{
						throw new StepFaultException(
							string.Format(
								"The specified database [{0}] on [{1}] already exists.",
								this.databaseName,
								this.Profile.Source.ServerName),
							StepType.ImportRestore,
							ErrorCodes.ImportExportExportPrerequisiteError);
					}
				});
				prerequisites.Add(taskDatabaseDoesNotExist);

				// Step.3(a): Get blob metadata.
				Task<Dictionary<string, string>> taskGetBlobMetadata = Task.Factory.StartNew<Dictionary<string, string>>(
					() => this.storageAdapter.GetMetadata(this.Profile.TargetAzureStorage, blobUri));

				// (b) Get edition and max size from metdata and save them in import info.
				var taskGetMapSizeFromMetadata = taskGetBlobMetadata.ContinueWith(t =>
				{
					// If reading the metadata failed, t.Result rethrows, so this continuation
					// faults too and WaitAll sees the failure.
					Dictionary<string, string> metadata = t.Result;
					string edition;
					string maxSizeInGb;
					if (!metadata.TryGetValue("Edition", out edition) ||
						!metadata.TryGetValue("MaxSizeInGb", out maxSizeInGb))
					{
						throw new StepFaultException(
							string.Format(
								"Failed to find necessary metadata for the specified blob [{0}].",
								this.blobUri),
							this.stepType,
							ErrorCodes.ImportExportExportPrerequisiteError);
					}

					// Example: metadata MaxSizeInGb of 10 gives the size string 10GB.
					info = new SqlAzureDatabaseInfo(edition, maxSizeInGb + "GB");
				});
				prerequisites.Add(taskGetMapSizeFromMetadata);
			}
			else
			{
				// Verification reuses the edition and size recorded by the export step instead of
				// reading blob metadata.
				info = this.exportStepInfo.DatabaseInfo;
			}

			// Step.4: Obtain proper endpoint.
			Task<DataCenter> taskDataCenter = DataCenterMapper.GetDatacenterFromServerNameAsync(this.sqlAzureLocation.ServerName);
			prerequisites.Add(taskDataCenter);

			try
			{
				// WaitAll waits for every task and then throws an AggregateException if any
				// failed; it is wrapped so the caller sees one StepFaultException with the
				// prerequisite error code, whichever check failed.
				Task.WaitAll(prerequisites.ToArray());
			}
			catch (Exception ex)
			{
				throw new
					StepFaultException(
						"Pre-requisite work failed during export step.",
						this.stepType,
						ErrorCodes.ImportExportExportPrerequisiteError,
						ex);
			}

			// The data center task has completed without fault at this point, so Result does not
			// block.
			this.dataCenter = taskDataCenter.Result;

			// Step.5: Import.
			string correlationId = Guid.NewGuid().ToString("D");
			// The correlation id is new for each import and is kept in the step info with the id
			// the service returns for tracking progress.
			Guid statusTrackId = this.importExportServiceAdatper
				.TriggerImport(this.dataCenter.Endpoint, this.sqlAzureLocation, this.Profile.TargetAzureStorage, blobUri, info, correlationId);

			this.importStepInfo = new ImportStepInfo(statusTrackId, correlationId);
			return this.importStepInfo;
		}

		private static string BuildBlobAddress(string containerName, string blobName)
		{
			string address = string.Format("{0}/{1}", containerName, blobName);

			return address;
		}

		internal static string BuildBlobUri(AzureStorageLocation targetAzureStorage, string blobAddress)
		{
			// Small HACK: assume storage account has blob storage.
			return string.Format("https://{0}.blob.core.windows.net/{1}", targetAzureStorage.StorageAccount, blobAddress);
		}
	}
}
