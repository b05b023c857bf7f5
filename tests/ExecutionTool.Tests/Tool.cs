using System.Diagnostics;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration.Unity;
using Microsoft.Practices.ServiceLocation;
using Microsoft.Practices.Unity;

namespace ExecutionTool.Tests
{
    /// <summary>
    /// Runs the built ExecutionTool.exe under Mono as a user does, and sets up the service locator
    /// for tests that use the tool's classes in this process.
    /// </summary>
    internal static class Tool
    {
        public static readonly string ExePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ExecutionTool.exe");

        /// <summary>
        /// The folder of the stand-ins, which holds their profile data file.
        /// </summary>
        public static readonly string StubsFolder = Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));

        public static int Run(string workingDirectory, out string output, params string[] args)
        {
            var startInfo = new ProcessStartInfo("mono", "\"" + ExePath + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(ExePath),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Loads a profile of the stand-ins' profile data file, as the tool does in that folder.
        /// </summary>
        public static ExecutionTool.Profile.Profile LoadStubProfile(string name)
        {
            return InFolder(StubsFolder, () => ExecutionTool.Profile.ProfileFacade.LoadProfile(name));
        }

        /// <summary>
        /// Runs an action with a new, empty current folder, which is deleted afterwards.
        /// </summary>
        public static void InNewFolder(System.Action action)
        {
            string folder = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                InFolder(folder, () => { action(); return 0; });
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static T InFolder<T>(string folder, System.Func<T> action)
        {
            string previous = System.Environment.CurrentDirectory;
            System.Environment.CurrentDirectory = folder;
            try
            {
                return action();
            }
            finally
            {
                System.Environment.CurrentDirectory = previous;
            }
        }

        public static void SetupServiceLocator()
        {
            IUnityContainer container = new UnityContainer();
            var locator = new UnityServiceLocator(container);
            ServiceLocator.SetLocatorProvider(() => locator);
            container.AddNewExtension<EnterpriseLibraryCoreExtension>();
        }
    }
}
