namespace ExecutionTool.Common
{
    /// <summary>
    /// The state of a step.
    /// </summary>
    public enum StepState
    {
        /// <summary>
        /// Whenever a step is in this status, its default value should have been provided.
        /// </summary>
        Initialized = 0,

        /// <summary>
        /// State starts when the "Start" method is called whether the job is started.
        /// </summary>
        Running = 1,

        /// <summary>
        /// The step is manually aborted by user.
        /// All allocated resources are cleaned.
        /// </summary>
        Aborted = 2,

        /// <summary>
        /// The step is succefully finished.
        /// All allocated resources are cleaned.
        /// </summary>
        Finished = 3,

        /// <summary>
        /// The step is disrupted by managed fault.
        /// All allocated resources are cleaned.
        /// </summary>
        Faulted = 4
    }
}
