namespace ExecutionTool.Common
{
    using System;

    /// <summary>
    /// A fault that ends a step, with the step type and the error code to report.
    /// </summary>
    public class StepFaultException : Exception
    {
        public StepFaultException(string message, StepType stepType, int errorCode, Exception innerException = null)
            : base(message, innerException)
        {
            this.StepType = stepType;
            this.ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }

        public StepType StepType { get; private set; }
    }
}
