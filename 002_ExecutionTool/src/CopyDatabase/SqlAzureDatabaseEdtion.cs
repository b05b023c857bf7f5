namespace ExecutionTool.CopyDatabase
{
    /// <summary>
    /// Edition of a sql azure database.
    /// </summary>
    public enum SqlAzureDatabaseEdtion
    {
        /// <summary>
        /// Web edition
        /// </summary>
        Web,

        /// <summary>
        /// Business edition
        /// </summary>
        Business
    }
}
