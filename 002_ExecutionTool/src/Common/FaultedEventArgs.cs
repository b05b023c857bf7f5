using System;

namespace ExecutionTool.Common
{
    /// <summary>
    /// Carries the exception, where it happened and the error code to report for one fault.
    /// </summary>
    public class FaultedEventArgs : EventArgs
    {
        public FaultedEventArgs(Exception exception, FaultedLocation faultedLocation, int errorCode)
        {
            this.Exception = exception;
            this.FaultedLocation = faultedLocation;
            this.ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }

        public Exception Exception { get; private set; }

        public FaultedLocation FaultedLocation { get; private set; }
    }
}
