using System;
using System.Windows.Forms;
using ExecutionTool.Profile;

namespace AdminTool
{
	public partial class ConfigCopyDatabase : UserControl, IProfileConfigurator
	{
		public ConfigCopyDatabase()
		{
			InitializeComponent();
			// Starts off so copying stays disabled until LoadProfile runs.
			checkBoxEnableCopyDatabase.Checked = false;
		}

		public void LoadProfile(Profile profile)
		{
			// A null profile or Orchestration throws NullReferenceException here.
			checkBoxEnableCopyDatabase.Checked = profile.Orchestration.CopyDatabase;

		}

		public void SaveProfile(Profile profile)
		{
			profile.Orchestration.CopyDatabase = checkBoxEnableCopyDatabase.Checked;
		}

		private void ConfigCopyDatabase_Load(object sender, EventArgs e)
		{

		}

	}
}
