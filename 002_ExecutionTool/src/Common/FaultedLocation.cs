namespace ExecutionTool.Common
{
    /// <summary>
    /// Where does fault happen in a step.
    /// </summary>
    public enum FaultedLocation
    {
        /// <summary>
        /// Error is detecated while calling the Start().
        /// </summary>
        Start,

        /// <summary>
        /// Error is detected in the heart beat.
        /// </summary>
        ProgressHeartbeat,

        /// <summary>
        /// Error is detected in the Abort().
        /// </summary>
        Abort,

        /// <summary>
        /// Step self detects the operation has ended up in faulted branch.
        /// </summary>
        SelfDetected,

        /// <summary>
        /// Error is detected in OnFinished() method.
        /// </summary>
        OnFinished,
    }
}
