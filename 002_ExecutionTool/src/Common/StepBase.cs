/*
 * Runs one unit of work through a lifecycle from Initialized to Running and then to Finished,
 * Aborted or Faulted. Subclasses supply the start, heartbeat, abort and cleanup actions. Call
 * Start once; Abort is allowed only while the step is Running. When timer-based checking is on, a
 * timer polls the heartbeat action, which reports a progress value. Progressed is raised each time
 * that value rises, and Finished is raised once it reaches 100. Every failure goes through
 * OnFaulted, which stops the timer, runs cleanup, sets Faulted and raises Faulted.
 */
using ExecutionTool;
using ExecutionTool.Common;
using System;
using ExecutionTool.Profile;
using System.Timers;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.ServiceLocation;

namespace ExecutionTool.Common
{
    /// <summary>
    /// The common implementation of <see cref="IStep{TStepInfo}"/>.
    /// </summary>
    /// <typeparam name="TStepInfo">The type of the information contained by the step.</typeparam>
    public abstract class StepBase<TStepInfo> : IStep<TStepInfo>
    {
        /// <summary>
        /// Heartbeat period in milliseconds (15 seconds), used when the constructor gets no
        /// interval.
        /// </summary>
        private const double ProgressHeartbeatDefaultInterval = 15000;
        /// <summary>
        /// Consecutive unexpected heartbeat failures that fault the step: failures one to four only
        /// log a warning, and the fifth faults it.
        /// </summary>
        private const int ProgressHeartbeatUnexpectedExceptionCountLimit = 5;
        private bool canAbort;
        private bool canReportProgress;
        #region Delegates and Events
        /// <summary>
        /// Each event starts with an empty handler, so raising it without a null check is valid
        /// even when nothing has subscribed.
        /// </summary>
        public event EventHandler<FaultedEventArgs> Faulted = new EventHandler<FaultedEventArgs>((sender, args) => { });
        public event EventHandler Finished = new EventHandler((sender, args) => { });
        public event EventHandler<ProgressedEventArgs> Progressed = new EventHandler<ProgressedEventArgs>((sender, args) => { });

        #endregion

        protected readonly LogWriter Logger;
        protected readonly Profile.Profile Profile;
        /// <summary>
        /// Null unless timer-based checking was requested.
        /// </summary>
        protected readonly Timer ProgressHeartbeatTimer;
        private readonly bool timerBasedProgressCheck;
        /// <summary>
        /// Highest progress reported so far, which is what GetProgress returns; 100 or more counts
        /// as done.
        /// </summary>
        private double progress;
        private int progressHeartbeatUnexpectedExceptionCount;
        /// <summary>
        /// Used with Monitor.TryEnter so that two heartbeats never run at the same time.
        /// </summary>
        private readonly object progressHeartbeatLock = new object();

        /// <summary>
        /// The timer is created here but stays disabled until Start, and a null logger falls back
        /// to the service locator.
        /// </summary>
        protected StepBase(Profile.Profile profile, bool timerBasedProgressCheck, LogWriter logger, double? progressHeartbeatInterval = null)
        {
            Helper.CheckForNull(profile, "profile");
            this.Profile = profile;
            this.Logger = logger ?? ServiceLocator.Current.GetInstance<LogWriter>();
            if (timerBasedProgressCheck)
            {
                this.ProgressHeartbeatTimer = new Timer(progressHeartbeatInterval ?? ProgressHeartbeatDefaultInterval);
                this.ProgressHeartbeatTimer.Elapsed += this.OnProgressHeartbeatTimerOnElapsed;
            }
            this.timerBasedProgressCheck = timerBasedProgressCheck;
            this.CanAbort = true;
            this.CanReportProgress = true;
            this.StepState = StepState.Initialized;
        }
        #region IStep<TStepInfo> Members

        #region Read From Interface
        public bool CanAbort
        {
            get
            {
                return this.canAbort;
            }
            protected set
            {
                this.canAbort = value;
            }
        }
        public bool CanReportProgress
        {
            get
            {
                return this.canReportProgress;
            }
            protected set
            {
                this.canReportProgress = value;
            }
        }
        public StepState StepState { get; private set; }
        protected abstract void AbortAction();
        protected abstract void CleanupAction();
        public double GetProgress()
        {
            return this.progress;
        }
        protected abstract double ProgressHeartbeatAction();
        protected abstract TStepInfo StartAction();
        #endregion
        #region Write To Interface
        public void Abort()
        {
            if (!this.CanAbort)
            {
                throw new InvalidOperationException("This step is not abortable.");
            }
            if (this.StepState != StepState.Running)
            {
                throw new InvalidOperationException("This step can be only aborted if the current state is Running.");
            }
            try
            {
                // Abort the step.
                Helper.LogInformation(this.Logger, string.Format("Aborting step [{0}]...", this.GetType().Name), 0);
                // The state becomes Aborted before AbortAction runs, so a heartbeat that reaches
                // 100 meanwhile is not turned into Finished by OnFinished.
                this.StepState = StepState.Aborted;
                this.AbortAction();
                if (this.ProgressHeartbeatTimer != null)
                {
                    // Disposing stops further heartbeats on the aborted step.
                    this.ProgressHeartbeatTimer.Dispose();
                }
                Helper.LogInformation(this.Logger, string.Format("Aborted step [{0}].", this.GetType().Name), 0);
            }
            catch (Exception ex)
            {
                // OnFaulted accepts the Aborted state, so a failed abort ends in Faulted; the
                // exception is reported through the event, not thrown.
                this.OnFaulted(ex, FaultedLocation.Abort);
                return;
            }
        }
        /// <summary>
        /// Starts executing the using started callback specified in ctor.
        /// Progress will be checked using progress check callback specified in ctor.
        /// </summary>
        public TStepInfo Start()
        {
            if (this.StepState != StepState.Initialized)
            {
                throw new InvalidOperationException("This step can be only started if the current state is Initialized.");
            }

            // If StartAction throws, the caller gets this default value, and the outcome shows in
            // StepState and the Faulted event.
            var ret = default(TStepInfo);
            try
            {
                Helper.LogInformation(this.Logger, string.Format("Starting step [{0}]...", this.GetType().Name), 0);
                // The state is set to Running before StartAction, because OnFaulted ignores
                // failures while the step is still Initialized.
                this.StepState = StepState.Running;

                ret = this.StartAction();

                // The timer is enabled only after StartAction returns, so the first heartbeat
                // comes one full interval later.
                if (this.timerBasedProgressCheck && this.ProgressHeartbeatTimer != null)
                {
                    this.ProgressHeartbeatTimer.Enabled = true;
                }

                Helper.LogInformation(this.Logger, string.Format("Started step [{0}].", this.GetType().Name), 0);
            }
            catch (Exception ex)
            {
                this.OnFaulted(ex, FaultedLocation.Start);
            }

            return ret;
        }
        #endregion

        #endregion

        #region Others
        protected virtual void OnFaulted(Exception ex, FaultedLocation fa, int errorCode = 0)
        {
            // Faulting is ignored unless the step is Running or Aborted, or Finished when a Finished
            // handler failed, so a step never faults twice.
            if (this.StepState != StepState.Running
                && this.StepState != StepState.Aborted
                && (this.StepState != StepState.Finished || fa != FaultedLocation.OnFinished))
            {
                return;
            }

            // Stop the progress heartbeat.
            if (this.ProgressHeartbeatTimer != null)
            {
                this.ProgressHeartbeatTimer.Dispose();
            }

            // Cleanup the potentially unwanted things to end this step forcefully.
            try
            {
                // A cleanup failure is only logged, so the step still reaches Faulted and the
                // original exception is reported.
                this.CleanupAction();
            }
            catch (Exception cleanupEx)
            {
                Helper.LogWarning(this.Logger, "During transition to the faulted state, the cleanup work also failed. --> " + cleanupEx, 55);
            }

            this.StepState = StepState.Faulted;
            // errorCode defaults to 0 when a caller gives none.
            this.Faulted(this, new FaultedEventArgs(ex, fa, errorCode));
        }

        protected virtual void OnFinished()
        {
            if (this.StepState != StepState.Running)
            {
                // If the step steteus is no longer Running, don't go to the Finished state because Aborted or Faulted state
                // is more preferable than Finished.
                return;
            }

            this.StepState = StepState.Finished;
            this.Finished(this, new EventArgs());
        }

        protected virtual void OnProgressed(double p)
        {
            // Called only when progress has risen, with the new highest value.
            this.Progressed(this, new ProgressedEventArgs(p));
        }

        /// <summary>
        /// Runs on a timer thread for every tick. It skips busy ticks, raises progress only when it
        /// increases, and calls OnFinished once progress reaches 100. Failures are routed by type.
        /// </summary>
        private void OnProgressHeartbeatTimerOnElapsed(object o, ElapsedEventArgs e)
        {
            // A tick that comes while the previous heartbeat still runs is skipped.
            if (!System.Threading.Monitor.TryEnter(this.progressHeartbeatLock))
            {
                return;
            }

            double tempProgress;
            try
            {
                tempProgress = this.ProgressHeartbeatAction();
                // Any successful heartbeat clears the failure streak, so only consecutive failures
                // count toward the limit.
                this.progressHeartbeatUnexpectedExceptionCount = 0; // Reset the counter

                // Progress only grows: a reading of 40 after 55 is ignored and raises no event.
                if (tempProgress > this.progress)
                {
                    this.progress = tempProgress;
                    this.OnProgressed(progress);
                }

                // For example, 99.9 waits for the next tick, while 100 or 120 goes on to finish.
                if (this.progress < 100d) // Not finished yet
                {
                    return;
                }

                try
                {
                    this.OnFinished();
                }
                catch (Exception f)
                {
                    // A Finished handler that throws faults the step; the guard in OnFaulted
                    // accepts this while the state is Finished.
                    this.OnFaulted(f, FaultedLocation.OnFinished);
                }
                // Stops further ticks once the step has finished.
                this.ProgressHeartbeatTimer.Dispose();
            }
            catch (StepFaultException ex)
            {
                // A StepFaultException faults the step at once and does not count toward the
                // limit.
                OnFaulted(ex, FaultedLocation.ProgressHeartbeat);
            }
            catch (Exception ex)
            {
                // Defensive countermeasure to keep the step alive as long as possible.

                if (++progressHeartbeatUnexpectedExceptionCount >= ProgressHeartbeatUnexpectedExceptionCountLimit)
                {
                    this.OnFaulted(ex, FaultedLocation.ProgressHeartbeat);
                }
                else
                {
                    // Below the limit the step stays Running and the next tick retries.
                    Helper.LogWarning(this.Logger, string.Format("During progress heartbeat, unexpected error happens, the {0} time. --> {1}", this.progressHeartbeatUnexpectedExceptionCount, ex), 56);
                }

                return;
            }
            finally
            {
                // The lock is released on every path out, including the early returns inside the
                // try.
                System.Threading.Monitor.Exit(this.progressHeartbeatLock);
            }
        }

        #endregion
    }
}
