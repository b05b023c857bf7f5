using System;
using System.Threading;
using ExecutionTool.Common;
using ExecutionTool.Profile;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExecutionTool.Tests
{
    public class StepBaseTests
    {
        [Fact]
        public void StepBaseRules()
        {
            Tool.SetupServiceLocator();

            // Start only once; abort only while running, and abort stops the heartbeat.
            int calls = 0;
            var step = new HeartbeatStep(() => { calls++; return 0; });
            // Abort before Start throws. After the step is aborted, Abort throws again.
            Assert.Throws<InvalidOperationException>(() => step.Abort());
            step.Start();
            Assert.Equal(StepState.Running, step.StepState);
            Assert.Throws<InvalidOperationException>(() => step.Start());
            step.Abort();
            Assert.Equal(StepState.Aborted, step.StepState);
            Assert.Throws<InvalidOperationException>(() => step.Abort());
            int callsAtAbort = calls;
            // No new heartbeat call in 800 ms shows that abort stopped the heartbeat.
            Thread.Sleep(800);
            Assert.Equal(callsAtAbort, calls);

            // A StepFaultException in the heartbeat faults the step at once.
            calls = 0;
            step = new HeartbeatStep(() => { calls++; throw new StepFaultException("gone", StepType.Export, 21); });
            FaultedEventArgs faulted = step.RunUntilFaulted();
            // A StepFaultException is not retried: one call, then the step faults.
            Assert.Equal(1, calls);
            Assert.Equal(FaultedLocation.ProgressHeartbeat, faulted.FaultedLocation);
            Assert.IsType<StepFaultException>(faulted.Exception);
            Assert.Equal(StepState.Faulted, step.StepState);

            // Other heartbeat errors fault it on the fifth in a row.
            calls = 0;
            step = new HeartbeatStep(() => { calls++; throw new TimeoutException(); });
            faulted = step.RunUntilFaulted();
            // Other errors are retried until five fail in a row.
            Assert.Equal(5, calls);
            Assert.IsType<TimeoutException>(faulted.Exception);
        }

        private class HeartbeatStep : StepBase<int>
        {
            private readonly Func<double> heartbeat;

            public HeartbeatStep(Func<double> heartbeat)
                : base(new Profile.Profile(), true, null, 200)
            {
                this.heartbeat = heartbeat;
            }

            public FaultedEventArgs RunUntilFaulted()
            {
                FaultedEventArgs result = null;
                var done = new ManualResetEvent(false);
                // The handler is attached before Start so that an early fault is not missed.
                this.Faulted += (sender, args) => { result = args; done.Set(); };
                this.Start();
                // The 10 s cap makes a step that never faults fail the test instead of hanging it.
                Assert.True(done.WaitOne(10000));
                // The short wait lets the step finish faulting before callers read StepState and
                // call counts.
                Thread.Sleep(100);
                return result;
            }

            protected override void AbortAction()
            {
            }

            protected override void CleanupAction()
            {
            }

            protected override double ProgressHeartbeatAction()
            {
                return this.heartbeat();
            }

            protected override int StartAction()
            {
                return 1;
            }
        }
    }
}
