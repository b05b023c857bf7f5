/// Error code series:
/// 10 - CopyDatabase
/// 20 - Import/Export
/// 30 - InvokeRetention
/// 40 - CopyOnPremise
/// 50 - Unknown errors
namespace ExecutionTool
{
    public static class ErrorCodes
    {
        /// <summary>
        /// Codes 10 to 13 cover database copy, delete, information and rename failures.
        /// </summary>
        public const int DatabaseCopyError = 10;

        public const int DatabaseDeleteError = 11;

        public const int DatabaseGetInformationError = 12;

        public const int DatabaseRenameError = 13;

        /// <summary>
        /// Operation requested can't be found on server side.
        /// </summary>
        public const int ImportExportRequestNotFoundError = 20;

        /// <summary>
        /// Import/Export requested returned "Error" status.
        /// </summary>
        public const int ImportExportError = 21;

        /// <summary>
        /// Codes 22 and 23 cover unmet prerequisites before an export or an import.
        /// </summary>
        public const int ImportExportExportPrerequisiteError = 22;

        public const int ImportExportImportPrerequisiteError = 23;

        public const int RetentionProcessUnexpectedError = 30;

        /// <summary>
        /// Codes 40 to 42 belong to the on-premises copy; 42 is raised when the target file already
        /// exists.
        /// </summary>
        public const int CopyingToOnPremisesDownloadError = 40;

        public const int CopyingToOnPremisesTestConnectionError = 41;

        public const int CopyingToOnPremisesFileAlreadyExistsError = 42;

        /// <summary>
        /// When error code is 50, the task fail message tells the details.
        /// </summary>
        public const int UnexpectedError = 50;

        /// <summary>
        /// The --testConnection switch is specified, but an unmanaged exception was detected.
        /// </summary>
        public const int UnexpectedTestConnectionError = 51;

        /// <summary>
        /// Error code when the Dispose() raised in StepBase.cs.
        /// </summary>
        public const int StepBaseCleanupError = 55;

        /// <summary>
        /// Error code when the ProgressHeartbeat raised in StepBase.cs.
        /// </summary>
        public const int StepBaseProgressHeartbeatError = 56;
    }
}
