namespace ExecutionTool.Common
{
    /// <summary>
    /// StepType.
    /// </summary>
    public enum StepType
    {
        /// <summary>
        /// Step "Copy Database" operation.
        /// </summary>
        CopyDatabase,

        /// <summary>
        /// Step "Export database" operation.
        /// </summary>
        Export,

        /// <summary>
        /// Step "Import Verification" operation.
        /// </summary>
        ImportVerification,

        /// <summary>
        /// Step "Copy on-prem" operation.
        /// </summary>
        CopyOnPremises,

        /// <summary>
        /// Step "Import restore" operation.
        /// </summary>
        ImportRestore,

        /// <summary>
        /// No actual operation is performed, only test connection.
        /// </summary>
        TestConnection
    }
}
