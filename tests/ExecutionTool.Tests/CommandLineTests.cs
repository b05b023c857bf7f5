using Xunit;

namespace ExecutionTool.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsLogoAndUsage()
        {
            string output;
            // A null working directory runs the tool in its own folder, where no profile data is
            // needed for help.
            int exitCode = Tool.Run(null, out output, "-?");

            Assert.Equal(0, exitCode);
            Assert.Contains("SQL Azure Data Protector, Execution Tool", output);
            Assert.Contains("Command Line Parameters:", output);
            Assert.Contains("ExecutionTool -p profile1 -r pocdb.2012-05-01-00-30-00.bacpac", output);
        }

        [Fact]
        public void CommandLineErrorsAreReported()
        {
            string output;
            // An unknown parameter prints the error and the usage, yet still exits with 0.
            Assert.Equal(0, Tool.Run(null, out output, "-x"));
            Assert.Contains("[ERROR] UNKNOWN PARAMETER: x", output);
            Assert.Contains("Command Line Parameters:", output);

            // Every failure below exits with 255.
            Assert.Equal(255, Tool.Run(null, out output, "-b"));
            Assert.Contains("[Error] Unexpected error happened. --> System.ArgumentException: Profile name must be specified.", output);

            Assert.Equal(255, Tool.Run(null, out output, "-p"));
            Assert.Contains("Argument value for [-P] not found.", output);

            Assert.Equal(255, Tool.Run(null, out output, "-r", "x.bacpac"));
            Assert.Contains("Profile name must be specified.", output);
        }
    }
}
