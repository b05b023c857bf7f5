/*
 * Wraps a double progress value for an event; only the constructor sets it.
 */
using System;

namespace ExecutionTool.Common
{
    public class ProgressedEventArgs : EventArgs
    {
        public ProgressedEventArgs(double progress)
        {
            this.Progress = progress;
        }

        public double Progress { get; private set; }
    }
}
