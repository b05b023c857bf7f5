using System;
using System.Collections.Generic;
using ExecutionTool.Profile;
using Xunit;

namespace ExecutionTool.Tests
{
    public class ProfileFacadeTests
    {
        [Fact]
        public void SaveAndLoadWithValidation()
        {
            Tool.InNewFolder(() =>
            {
                // A new, empty folder has no profile data.
                Assert.False(ProfileFacade.ProfileDataExists());
                var profile = new Profile.Profile
                {
                    Name = "Nightly",
                    Source = new SqlAzureLocation { ServerName = "abc.database.windows.net", DatabaseName = "pocdb", UserName = "admin" },
                    Orchestration = new Orchestration { CopyDatabase = true, DaysToKeep = 7 }
                };
                ProfileFacade.SaveProfiles(new List<Profile.Profile> { profile });

                // Lookup ignores case: "nightly" finds "Nightly".
                Profile.Profile loaded = ProfileFacade.LoadProfile("nightly");
                Assert.Equal("pocdb", loaded.Source.DatabaseName);
                // The prefix is the server name before its domain, e.g. abc for
                // abc.database.windows.net.
                Assert.Equal("abc", loaded.Source.ServerNamePrefix);
                Assert.True(loaded.Orchestration.CopyDatabase);
                Assert.Equal(7, loaded.Orchestration.DaysToKeep);
                var unknown = Assert.Throws<ArgumentException>(() => ProfileFacade.LoadProfile("other"));
                Assert.Equal("The specified profile name [other] doesn't exist.", unknown.Message);

                // An enabled step without its target is refused, and the saved file stays as it was.
                profile.Orchestration.Export = true;
                var refused = Assert.Throws<ValidationException>(() => ProfileFacade.SaveProfiles(new List<Profile.Profile> { profile }));
                Assert.Equal("Nightly", refused.ProfileName);
                // Loading after the refusal shows the earlier save is still on disk.
                Assert.False(ProfileFacade.LoadProfile("Nightly").Orchestration.Export);

                profile.Orchestration.Export = false;
                // A whitespace-only name is refused.
                profile.Name = " ";
                Assert.Throws<ValidationException>(() => ProfileFacade.SaveProfiles(new List<Profile.Profile> { profile }));
                profile.Name = "Nightly";
                // Enabling VerifyExport without its target is refused as well.
                profile.Orchestration.VerifyExport = true;
                Assert.Throws<ValidationException>(() => ProfileFacade.SaveProfiles(new List<Profile.Profile> { profile }));
            });
        }
    }
}
