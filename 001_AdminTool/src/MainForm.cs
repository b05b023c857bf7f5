using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ExecutionTool.Profile;

namespace AdminTool
{
	/// <summary>
	/// The main window: the profile's configurator and a Save button that writes every profile back
	/// to the profile data file.
	/// </summary>
	public class MainForm : Form
	{
		private readonly IProfileConfigurator configurator;
		private readonly Profile profile;
		private readonly List<Profile> profiles;

		public MainForm(List<Profile> profiles, Profile profile)
		{
			this.profiles = profiles;
			this.profile = profile;

			var configCopyDatabase = new ConfigCopyDatabase();
			configCopyDatabase.Dock = DockStyle.Fill;
			configCopyDatabase.LoadProfile(profile);
			this.configurator = configCopyDatabase;

			var buttonSave = new Button();
			buttonSave.Text = "Save";
			buttonSave.Dock = DockStyle.Bottom;
			buttonSave.Click += this.ButtonSave_Click;

			this.Text = string.Format("Admin Tool - {0}", profile.Name);
			this.Controls.Add(configCopyDatabase);
			this.Controls.Add(buttonSave);
		}

		private void ButtonSave_Click(object sender, EventArgs e)
		{
			this.configurator.SaveProfile(this.profile);
			ProfileFacade.SaveProfiles(this.profiles);
		}
	}
}
