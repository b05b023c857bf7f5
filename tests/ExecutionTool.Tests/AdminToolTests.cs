using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AdminTool;
using ExecutionTool.Profile;
using Xunit;

namespace ExecutionTool.Tests
{
    public class AdminToolTests
    {
        [Fact]
        public void MainWindowSavesCopyDatabase()
        {
            Tool.InNewFolder(() =>
            {
                ProfileFacade.SaveProfiles(new List<Profile.Profile> { NewProfile("First", true), NewProfile("Second", true) });
                List<Profile.Profile> profiles = ProfileFacade.LoadProfiles();

                // The form edits profiles[1]. The asserts after it check that Save wrote the
                // unchecked box to "Second" only and left "First" as it was saved.
                using (var form = new MainForm(profiles, profiles[1]))
                {
                    form.Show();
                    // Single() fails the test unless the form holds exactly one
                    // ConfigCopyDatabase, and that control holds exactly one check box.
                    CheckBox checkBox = form.Controls.OfType<ConfigCopyDatabase>().Single().Controls.OfType<CheckBox>().Single();
                    Assert.True(checkBox.Checked);
                    checkBox.Checked = false;
                    form.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                }

                Assert.True(ProfileFacade.LoadProfile("First").Orchestration.CopyDatabase);
                Assert.False(ProfileFacade.LoadProfile("Second").Orchestration.CopyDatabase);
            });
        }

        private static Profile.Profile NewProfile(string name, bool copyDatabase)
        {
            return new Profile.Profile
            {
                Name = name,
                Source = new SqlAzureLocation { ServerName = "abc.database.windows.net", DatabaseName = "pocdb" },
                Orchestration = new Orchestration { CopyDatabase = copyDatabase }
            };
        }
    }
}
