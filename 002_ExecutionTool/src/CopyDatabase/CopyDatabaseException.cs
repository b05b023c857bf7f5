namespace ExecutionTool.CopyDatabase
{
    using ExecutionTool.Common;

    /// <summary>
    /// The server reported that a database copy failed.
    /// </summary>
    public class CopyDatabaseException : StepFaultException
    {
        public CopyDatabaseException(string message, int errorCode, int serverErrorCode)
            : base(message, StepType.CopyDatabase, errorCode)
        {
            this.ServerErrorCode = serverErrorCode;
        }

        public int ServerErrorCode { get; private set; }
    }
}
