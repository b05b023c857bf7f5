/*
 * Holds the operation type, profile name, restore names and notification flag for a run; defaults
 * are OperationType.Unspecified, notifications not suppressed and null names.
 */
namespace ExecutionTool
{
    public class CommandLineOptions
    {
        public CommandLineOptions()
        {
            this.OperationType = OperationType.Unspecified;
            this.ToSuppressNotification = false;
        }

        public OperationType OperationType { get; set; }

        public string ProfileName { get; set; }

        public string RestoreBacpacName { get; set; }

        public string RestoreDatabaseRename { get; set; }

        public bool ToSuppressNotification { get; set; }
    }
}
