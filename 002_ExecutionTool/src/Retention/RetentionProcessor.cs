/*
 * Applies the profile's retention period by deleting backups older than DaysToKeep days, both
 * exported blobs in Azure storage and files copied to the on-premises location, and reports what
 * it deleted. The two deletions run as parallel tasks that each write to their own dictionary in
 * the shared result, and Process waits for both before returning.
 */
using ExecutionTool.Common;
using ExecutionTool.CopyOnPremises;
using ExecutionTool.ImportExport;
using ExecutionTool.Profile;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.ServiceLocation;
using Microsoft.WindowsAzure.StorageClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ExecutionTool.Retention
{
	public class RetentionProcessor
	{
		private readonly Profile.Profile profile;
		private readonly IStorageAdapter storageAdapter;
		private readonly IOnPremisesAdapter onPremisesAdapter;
		private readonly LogWriter logger;

		public RetentionProcessor(Profile.Profile profile, IStorageAdapter storageAdapter, IOnPremisesAdapter onPremisesAdapter, LogWriter logger = null)
		{
			Helper.CheckForNull(profile, "profile");
			Helper.CheckForNull(storageAdapter, "storageAdapter");
			Helper.CheckForNull(onPremisesAdapter, "onPremisesAdapter");

			this.profile = profile;
			this.storageAdapter = storageAdapter;
			this.onPremisesAdapter = onPremisesAdapter;

			this.logger = logger ?? ServiceLocator.Current.GetInstance<LogWriter>();
		}

		public RetentionProcessResult Process()
		{
			var result = new RetentionProcessResult();

			var daysToKeep = this.profile.Orchestration.DaysToKeep;
			// Zero or a negative value turns retention off and returns an empty result without
			// listing anything.
			if (daysToKeep <= 0)
			{
				return result;
			}

			var tasks = new List<Task>();
			//// Delete exported blobs from Azure storage.
			if (this.profile.Orchestration.Export)
			{
				Task task = Task.Factory.StartNew(() =>
				{
					var blobs = this.storageAdapter.ListBlobs(this.profile.TargetAzureStorage, this.profile.Name.ToLower());
					// Age is measured from last modification; e.g. with 7 days to keep, a blob
					// modified 8 days ago is deleted and one modified 6 days ago is kept.
					foreach (var blob in blobs.Where(blob => DateTime.UtcNow - blob.Properties.LastModifiedUtc > TimeSpan.FromDays(daysToKeep)))
					{
						blob.DeleteIfExists();
						Helper.LogInformation(this.logger, string.Format("During retention processing, blob [{0}] was deleted.", blob.Uri));
						result.DeletedBlobs.Add(blob.Name, blob.Properties.LastModifiedUtc);
					}
				});
				tasks.Add(task);
			}

			//// Delete copied files from on-premises locations.
			if (this.profile.Orchestration.CopyToOnPremises)
			{
				Task task = Task.Factory.StartNew(() =>
				{
					// Files are looked for in a subfolder named by the lowercased profile name
					// under the on-premises location.
					var profilePath = Path.Combine(this.profile.TargetOnPremisesLocation.Location, this.profile.Name.ToLower());

					var blobs = this.onPremisesAdapter.ListBlobs(profilePath);

					// On-premises age uses the file's creation time, not its last write time.
					foreach (var blob in blobs.Where(blob => DateTime.UtcNow - blob.CreationTimeUtc > TimeSpan.FromDays(daysToKeep)))
					{
						File.Delete(blob.FullName);
						Helper.LogInformation(this.logger, string.Format("During retention processing, blob [{0}] was deleted.", blob.FullName));
						result.DeletedOnPremisesBlobs.Add(blob.FullName, blob.CreationTimeUtc);
					}
				});

				tasks.Add(task);
			}

			if (tasks.Count > 0)
			{
				// If either task throws, WaitAll throws an AggregateException that Process does
				// not catch; deletions already done stay done but no result is returned.
				Task.WaitAll(tasks.ToArray());
			}
			return result;
		}
	}
}
