using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ExecutionTool.Profile;

namespace AdminTool
{
	internal static class Program
	{
		/// <summary>
		/// Opens the main window on the named profile of the profile data file in the current folder.
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			List<Profile> profiles = ProfileFacade.LoadProfiles();
			Profile profile;
			try
			{
				profile = ProfileFacade.LoadProfile(args.Length > 0 ? args[0] : string.Empty);
			}
			catch (ArgumentException ex)
			{
				MessageBox.Show(ex.Message, "Admin Tool", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// The window edits the instance in the list, so that Save writes the whole list back.
			Application.Run(new MainForm(profiles, profiles.Find(p => p.Name == profile.Name)));
		}
	}
}
