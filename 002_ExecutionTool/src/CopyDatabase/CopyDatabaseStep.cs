using ExecutionTool.Profile;
using ExecutionTool.Common;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System;

namespace ExecutionTool.CopyDatabase
{
	public class CopyDatabaseStep : StepBase<CopyDatabaseStepInfo>
	{
		private readonly ISqlAzureAdapter adapter;
		private CopyDatabaseStepInfo copyDatabaseStepInfo;

		public CopyDatabaseStep(Profile.Profile profile, ISqlAzureAdapter adapter, LogWriter logger, double? progressHeartbeatInterval = null)
			: base(profile, timerBasedProgressCheck: true, logger: logger, progressHeartbeatInterval: progressHeartbeatInterval)
		{
			Helper.CheckForNull(adapter, "adapter");

			this.adapter = adapter;
		}

		public CopyDatabaseStep(Profile.Profile profile, ISqlAzureAdapter adapter, double? progressHeartbeatInterval = null)
			: this(profile, adapter, logger: null, progressHeartbeatInterval: progressHeartbeatInterval)
		{
		}

		protected override void AbortAction()
		{
			if (this.copyDatabaseStepInfo != null)
			{
				this.adapter.DeleteDatabase(this.Profile.Source, this.copyDatabaseStepInfo.TargetDatabaseName);
			}
		}

		protected override void CleanupAction()
		{
			AbortAction();
		}

		protected override double ProgressHeartbeatAction()
		{
			double completed = this.adapter.GetCopyDatabaseProgress(this.Profile.Source, this.copyDatabaseStepInfo.TargetDatabaseName);
			return completed;
		}

		protected override CopyDatabaseStepInfo StartAction()
		{
			// The copy gets a random GUID name, so a rerun never collides with an earlier copy.
			string targetDbname = Guid.NewGuid().ToString("D");
			// The edition and max size are read from the source, not from the copy, which does not
			// exist yet; read first, so a failure here leaves no copy behind.
			SqlAzureDatabaseInfo editionCapInfo = this.adapter.GetDatabaseInfo(this.Profile.Source, null);
			this.adapter.StartCopyDatabase(this.Profile.Source, targetDbname);
			// Stored before returning so AbortAction and the heartbeat can reach the copy. If
			// StartCopyDatabase throws, the field stays null and abort deletes nothing.
			this.copyDatabaseStepInfo = new CopyDatabaseStepInfo(editionCapInfo, targetDbname);
			return this.copyDatabaseStepInfo;
		}
	}

	public class CopyDatabaseStepInfo
	{
		private SqlAzureDatabaseInfo databaseInfo;
		private string targetDatabaseName;

		/// <summary>Initializes a new instance of the <see cref="CopyDatabaseStepInfo"/> class.</summary>
		/// <param name="editionCapInfo">The edition cap information.</param>
		/// <param name="targetDatabaseName">Name of the target database.</param>
		public CopyDatabaseStepInfo(SqlAzureDatabaseInfo editionCapInfo, string targetDatabaseName)
		{
			this.DatabaseInfo = editionCapInfo;
			this.TargetDatabaseName = targetDatabaseName;
		}

		/// <summary>Gets the edition cap information.</summary>
		/// <value>The edition cap information.</value>
		public SqlAzureDatabaseInfo DatabaseInfo
		{
			get
			{
				return this.databaseInfo;
			}

			private set
			{
				this.databaseInfo = value;
			}
		}

		/// <summary>Gets Name of the target database.</summary>
		/// <value>The name of the target database.</value>
		public string TargetDatabaseName
		{
			get
			{
				return this.targetDatabaseName;
			}

			private set
			{
				this.targetDatabaseName = value;
			}
		}
	}
}
