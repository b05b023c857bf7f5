/*
 * Loads a named profile, runs the subclass's connectivity test and then the subclass's main
 * action. The action carries out its steps one at a time through RunStep, which waits for each
 * step to finish or fault before returning. Every started step is recorded in a shared list, so a
 * process-exit handler registered after the connectivity test can abort any step still running.
 * The adapters are created once per runner and shared by the subclass.
 */
namespace ExecutionTool.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using ExecutionTool.CopyDatabase;
    using ExecutionTool.CopyOnPremises;
    using ExecutionTool.ImportExport;
    using ExecutionTool.Profile;

    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using Microsoft.Practices.ServiceLocation;

    public abstract class RunnerBase
    {
        protected readonly IImportExportServiceAdatper ImportExportServiceAdapter;

        protected readonly IOnPremisesAdapter OnPremisesAdapter;

        protected readonly CommandLineOptions Options;

        protected readonly ISqlAzureAdapter SqlAzureAdapter;

        protected readonly IStorageAdapter StorageAdapter;

        /// <summary>
        /// Each step passed to RunStep is appended and never removed; only the ProcessExit handler
        /// reads it.
        /// </summary>
        private readonly IList<IStep> steps;

        protected RunnerBase(CommandLineOptions options)
        {
            Helper.CheckForNull(options, "options");

            this.Options = options;
            this.SqlAzureAdapter = new SqlAzureAdapter();
            this.ImportExportServiceAdapter = new ImportExportServiceAdatper();
            this.StorageAdapter = new StorageAdapter();
            this.OnPremisesAdapter = new OnPremisesAdapter();
            this.steps = new List<IStep>();
        }

        /// <summary>
        /// Resolved from the service locator on every access rather than cached.
        /// </summary>
        protected LogWriter Logger
        {
            get
            {
                return ServiceLocator.Current.GetInstance<LogWriter>();
            }
        }

        public void Run()
        {
            // LoadProfile throws ArgumentException for an unknown name, so nothing below runs in
            // that case.
            Profile profile = ProfileFacade.LoadProfile(this.Options.ProfileName);

            try
            {
                this.TestConnectivity(profile);
            }
            catch (Exception ex)
            {
                // Any connectivity failure is wrapped with StepType.TestConnection and code 51,
                // keeping the original as the inner exception.
                throw new StepFaultException(
                    "Connectivity test failed, please check inner exception for details, fix the problem and re-run the operation.",
                    StepType.TestConnection,
                    51,
                    ex);
            }

            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
                {
                    // Only steps that both allow aborting and are still in the Running state are
                    // aborted.
                    foreach (var step in this.steps.Where(step => step.CanAbort && step.StepState == StepState.Running))
                    {
                        step.Abort();
                    }
                };

            this.RunAction(profile);
        }

        public void TestConnectivity(Profile profile)
        {
            this.TestConnectivityAction(profile);
        }

        protected abstract void RunAction(Profile profile);

        protected void RunStep<T>(IStep<T> step, StepType stepType, out T info)
        {
            // Set by either the Faulted or the Finished handler; RunStep blocks on it until one of
            // them fires.
            var stepCompletionEvent = new ManualResetEvent(false);
            string stepName = step.GetType().Name;
            step.Progressed +=
                (sender, args) => Helper.LogInformation(this.Logger, string.Format("{0}: Progress = {1}%", stepName, args.Progress));

            // Captured by the Faulted handler so the fault can be rethrown on this thread after
            // the wait.
            FaultedEventArgs faultedEventArgs = null;
            step.Faulted += (sender, args) =>
                {
                    Helper.LogWarning(this.Logger, string.Format("{0}: Failed to run at location - [{1}].", stepName, args.FaultedLocation));
                    faultedEventArgs = args;
                    stepCompletionEvent.Set();
                };

            step.Finished += (sender, args) =>
                {
                    Helper.LogInformation(this.Logger, string.Format("{0}: Completed.", stepName));
                    stepCompletionEvent.Set();
                };

            // The step is recorded before Start, so the exit handler can see it while it runs.
            this.steps.Add(step);
            info = step.Start();
            stepCompletionEvent.WaitOne();
            stepCompletionEvent.Dispose();

            // A StepFaultException from the step is rethrown as is, keeping its type and code. Any
            // other exception is wrapped with this stepType; an ErrorCode of 0 becomes 50, so 0
            // gives 50 and 42 stays 42.
            if (step.StepState != StepState.Finished && faultedEventArgs != null)
            {
                var exception = faultedEventArgs.Exception as StepFaultException;
                if (exception != null)
                {
                    throw exception;
                }

                throw new StepFaultException(
                    "Failed to run a step. Please check inner exception for details. --> {1}",
                    stepType,
                    faultedEventArgs.ErrorCode == 0 ? 50 : faultedEventArgs.ErrorCode,
                    faultedEventArgs.Exception);
            }
        }

        protected abstract void TestConnectivityAction(Profile profile);
    }
}
