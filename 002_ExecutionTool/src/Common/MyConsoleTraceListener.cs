using System;
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.EnterpriseLibrary.Logging.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners;

namespace ExecutionTool.Common
{
    /// <summary>
    /// Lets Enterprise Library configuration create this class as a custom trace listener.
    /// </summary>
    [ConfigurationElementType(typeof(CustomTraceListenerData))]
    public class MyConsoleTraceListener : CustomTraceListener
    {
        /// <summary>
        /// Specifies whether the listener is single-task or multi-task safe
        /// </summary>
        public override bool IsThreadSafe
        {
            // False asks the logging infrastructure to serialise calls. The colour swap in
            // TraceData depends on that serialisation.
            get { return false; }
        }

        /// <summary>
        /// Writes trace information, a message, and event information to the listener specific output using the specified serialized data object.
        /// </summary>
        /// <param name="eventCache"><see cref="TraceEventCache"/> that representes the context of the current trace.</param>
        /// <param name="source">The source of the trace information.</param>
        /// <param name="eventType">One of the <see cref="TraceEventType"/> values that specifies the event type of the trace data.</param>
        /// <param name="id">The id of the event.</param>
        /// <param name="data">
        /// A serialized <see cref="Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry"/> object or a custom object to write to the
        /// trace listener output if there is not an appropriate <see cref="TraceListener.Write(object)"/> method available.
        /// </param>
        public override void TraceData(TraceEventCache eventCache,
            string source,
            TraceEventType eventType,
            int id,
            object data)
        {
            var logEntry = data as LogEntry;
            // Data that is not a LogEntry falls back to the base listener's handling.
            if (logEntry == null)
            {
                base.TraceData(eventCache, source, eventType, id, data);
                return;
            }

            Console.Write("[{0}] ", logEntry.TimeStamp);
            // Only the severity tag is coloured; the previous colour is restored before the
            // message is written.
            var previous = Console.ForegroundColor;
            Console.ForegroundColor = GetNewColor(logEntry.Severity);
            Console.Write("[{0}] ", logEntry.Severity);
            Console.ForegroundColor = previous;
            // Every entry ends with an explicit CRLF, regardless of Environment.NewLine.
            Console.Write("{0}\r\n", logEntry.Message);
        }

        public override void Write(string message)
        {
            Console.Write(message);
        }

        public override void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        private static ConsoleColor GetNewColor(TraceEventType severity)
        {
            switch (severity)
            {
                case TraceEventType.Information:
                    return ConsoleColor.Green;
                case TraceEventType.Verbose:
                    return ConsoleColor.Blue;
                case TraceEventType.Warning:
                    return ConsoleColor.Yellow;
                case TraceEventType.Error:
                    return ConsoleColor.Red;
                // Other severities, such as Critical, keep the current colour.
                default:
                    return Console.ForegroundColor;
            }
        }
    }
}
