namespace ExecutionTool.Common
{
    /// <summary>
    /// Provides interface for the step.
    /// </summary>
    public interface IStep
    {
        /// <summary>
        /// Event is used when the current step is disrupted by an unmanaged fault.
        /// The step will stop when this event is raised, and subescribers of this event should expect the StepState is "Faulted".
        /// </summary>
        event System.EventHandler<FaultedEventArgs> Faulted;

        /// <summary>
        /// Event is used when the current step is finished.
        /// Subscriber should expect the StepState is "Finished".
        /// </summary>
        event System.EventHandler Finished;

        /// <summary>
        /// Event is used to report step progress.
        /// </summary>
        event System.EventHandler<ProgressedEventArgs> Progressed;

        /// <summary>
        /// Gets a value indicating whether the current step can be aborted.
        /// </summary>
        /// <remarks>
        /// The derived should override this field accordey.
        /// </remarks>
        bool CanAbort { get; }

        /// <summary>
        /// Gets a value indicating whether the current step can report progress when "GetProgress" is called.
        /// </summary>
        /// <remarks>
        /// The derived should override this field accordey.
        /// </remarks>
        bool CanReportProgress { get; }

        /// <summary>
        /// Gets step state.
        /// </summary>
        StepState StepState { get; }

        /// <summary>
        /// Abort the step if "CanAbort" is true.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Step can't be aborted""</exception>
        void Abort();

        /// <summary>
        /// Get the current estimated execution progress.
        /// </summary>
        /// <returns>0 &gt;= progress &gt;= 100; 0 If the job has not really started; 100 if job completes.</returns>
        double GetProgress();
    }

    /// <summary>
    /// Provides the interface for the step.
    /// </summary>
    /// <typeparam name="TStepInfo">Output type indicating step information.</typeparam>
    public interface IStep<TStepInfo> : IStep
    {
        /// <summary>
        /// Start the step, step should only run once.
        /// </summary>
        /// <returns>Converted StepInfo.</returns>
        /// <exception cref="StepFaultException">Fault has ocurred in the process.</exception>
        TStepInfo Start();
    }
}
