namespace ExecutionTool.Profile
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Xml;

    /// <summary>
    /// Stores every profile in one XML file, resolved against the process's current directory, so
    /// the tool must be run from the folder that holds it.
    /// </summary>
    public static class ProfileFacade
    {
        private const string ProfileDataFileName = "SqlAzureDataProtector.profile";

        /// <summary>
        /// Load profile with the specified name.
        /// </summary>
        /// <param name="profileName">Name of the profile.</param>
        /// <returns>Profile instance or an argument exception if the profile doesn't exist.</returns>
        public static Profile LoadProfile(string profileName)
        {
            List<Profile> profiles = LoadProfiles();
            // Names match without regard to case, so two saved profiles differing only in case
            // make this return the first one in the file.
            Profile targetProfile = profiles.FirstOrDefault(p => p.Name.Equals(profileName, StringComparison.InvariantCultureIgnoreCase));

            if (targetProfile == null)
            {
                throw new ArgumentException(string.Format("The specified profile name [{0}] doesn't exist.", profileName));
            }

            return targetProfile;
        }

        /// <summary>
        /// Load all profiles from the profile data file.
        /// </summary>
        /// <returns>List of profile if applicable.</returns>
        public static List<Profile> LoadProfiles()
        {
            // A missing file counts as having no profiles, not as an error; LoadProfile then
            // reports the requested name as unknown.
            if (File.Exists(ProfileDataFileName))
            {
                using (var reader = new StreamReader(ProfileDataFileName))
                {
                    var serializer = new DataContractSerializer(typeof(List<Profile>));

                    using (var xmlReader = XmlReader.Create(reader))
                    {
                        var profiles = serializer.ReadObject(xmlReader) as List<Profile>;

                        // The "as" cast yields null when the file's root is not a list of
                        // profiles, and that is treated the same as an empty file.
                        if (profiles == null)
                        {
                            return new List<Profile>();
                        }

                        // Each profile is validated on load, so one bad entry makes the whole file
                        // fail to load.
                        foreach (var profile in profiles)
                        {
                            profile.Validate();
                        }

                        return profiles;
                    }
                }
            }

            return new List<Profile>();
        }

        /// <summary>
        /// Indicates whether the profile data file exists.
        /// </summary>
        /// <returns>True or False.</returns>
        public static bool ProfileDataExists()
        {
            return File.Exists(ProfileDataFileName);
        }

        /// <summary>
        /// Save a list of profiles to the profile data file.
        /// </summary>
        /// <param name="profiles">Profiles to be saved.</param>
        public static void SaveProfiles(List<Profile> profiles)
        {
            // A null list is ignored and the file is left as it was; an empty list overwrites the
            // file with an empty collection.
            if (profiles == null)
            {
                return;
            }

            // Validation runs before the file is opened, so a failing profile leaves the existing
            // file intact.
            foreach (var profile in profiles)
            {
                profile.Validate();
            }

            var serializer = new DataContractSerializer(typeof(List<Profile>));

            // The file is truncated rather than appended, so every call must pass the full set of
            // profiles.
            using (var writer = new StreamWriter(ProfileDataFileName, false))
            {
                using (var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true, IndentChars = "\t" }))
                {
                    serializer.WriteObject(xmlWriter, profiles);
                }
            }
        }
    }
}
