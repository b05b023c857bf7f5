// Stand-in for the Enterprise Library logging application block, which no registry here serves:
// the LogWriter hands each LogEntry to the trace listeners that the "loggingConfiguration" section
// of the program's .config file names for the entry's categories.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.EnterpriseLibrary.Logging.Configuration;
using Microsoft.Practices.Unity;

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationElementTypeAttribute : Attribute
    {
        /// <summary>
        /// The type is dropped in this stub; the library's attribute keeps it as ConfigurationType.
        /// </summary>
        public ConfigurationElementTypeAttribute(Type configurationType)
        {
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration.Unity
{
    /// <summary>
    /// Registers the LogWriter built from the configuration file in the container.
    /// </summary>
    public class EnterpriseLibraryCoreExtension : UnityContainerExtension
    {
        protected override void Initialize()
        {
            var settings = (LoggingSettings)ConfigurationManager.GetSection(LoggingSettings.SectionName);
            this.Container.RegisterInstance(typeof(LogWriter), new LogWriter(settings));
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        public LogEntry()
        {
            this.TimeStamp = DateTime.UtcNow;
            this.Categories = new List<string>();
        }

        public ICollection<string> Categories { get; set; }

        public string Message { get; set; }

        public TraceEventType Severity { get; set; }

        public DateTime TimeStamp { get; set; }
    }

    public class LogWriter
    {
        private readonly Dictionary<string, KeyValuePair<SourceLevels, TraceListener[]>> categorySources =
            new Dictionary<string, KeyValuePair<SourceLevels, TraceListener[]>>(StringComparer.OrdinalIgnoreCase);

        private readonly bool tracingEnabled;

        public LogWriter(LoggingSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            this.tracingEnabled = settings.TracingEnabled;
            var listeners = new Dictionary<string, TraceListener>();
            foreach (TraceListenerElement element in settings.TraceListeners)
            {
                var listener = (TraceListener)Activator.CreateInstance(Type.GetType(element.Type, true));
                listener.Name = element.Name;
                listeners.Add(element.Name, listener);
            }

            foreach (CategorySourceElement source in settings.CategorySources)
            {
                TraceListener[] sourceListeners = source.TraceListeners.Cast<ListenerReferenceElement>().Select(r => listeners[r.Name]).ToArray();
                this.categorySources.Add(source.Name, new KeyValuePair<SourceLevels, TraceListener[]>(source.SwitchValue, sourceListeners));
            }
        }

        /// <summary>
        /// This stub answers from tracingEnabled; the library answers from its log-enabled filter.
        /// </summary>
        public bool IsLoggingEnabled()
        {
            return this.tracingEnabled;
        }

        public void Write(object message, string category, int priority, int eventId, TraceEventType severity)
        {
            this.Write(message, new[] { category }, priority, eventId, severity);
        }

        /// <summary>
        /// priority is ignored, and an entry whose categories have no source is dropped; the
        /// library applies its priority filter and sends such entries to its special sources.
        /// </summary>
        public void Write(object message, IEnumerable<string> categories, int priority, int eventId, TraceEventType severity)
        {
            var entry = new LogEntry
            {
                Message = message == null ? null : message.ToString(),
                Categories = categories.ToList(),
                Severity = severity
            };

            // A listener that serves several of the entry's categories writes the entry once.
            var written = new HashSet<TraceListener>();
            foreach (string category in entry.Categories)
            {
                KeyValuePair<SourceLevels, TraceListener[]> source;
                if (!this.categorySources.TryGetValue(category, out source) || ((int)source.Key & (int)severity) == 0)
                {
                    continue;
                }

                foreach (TraceListener listener in source.Value.Where(written.Add))
                {
                    lock (listener)
                    {
                        listener.TraceData(new TraceEventCache(), category, severity, eventId, entry);
                        listener.Flush();
                    }
                }
            }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners
{
    public abstract class CustomTraceListener : TraceListener
    {
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Configuration
{
    public class CustomTraceListenerData
    {
    }

    /// <summary>
    /// The "loggingConfiguration" section: the listeners by name and type, and for each category
    /// the lowest severity it lets through and the listeners it writes to.
    /// </summary>
    public class LoggingSettings : ConfigurationSection
    {
        public const string SectionName = "loggingConfiguration";

        [ConfigurationProperty("tracingEnabled", DefaultValue = true)]
        public bool TracingEnabled
        {
            get { return (bool)this["tracingEnabled"]; }
        }

        [ConfigurationProperty("listeners")]
        [ConfigurationCollection(typeof(TraceListenerElement))]
        public NamedElementCollection<TraceListenerElement> TraceListeners
        {
            get { return (NamedElementCollection<TraceListenerElement>)this["listeners"]; }
        }

        [ConfigurationProperty("categorySources")]
        [ConfigurationCollection(typeof(CategorySourceElement))]
        public NamedElementCollection<CategorySourceElement> CategorySources
        {
            get { return (NamedElementCollection<CategorySourceElement>)this["categorySources"]; }
        }
    }

    public class NamedElementCollection<T> : ConfigurationElementCollection where T : ListenerReferenceElement, new()
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new T();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((T)element).Name;
        }
    }

    public class ListenerReferenceElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)this["name"]; }
        }
    }

    public class TraceListenerElement : ListenerReferenceElement
    {
        [ConfigurationProperty("type", IsRequired = true)]
        public string Type
        {
            get { return (string)this["type"]; }
        }
    }

    public class CategorySourceElement : ListenerReferenceElement
    {
        [ConfigurationProperty("switchValue", DefaultValue = SourceLevels.All)]
        public SourceLevels SwitchValue
        {
            get { return (SourceLevels)this["switchValue"]; }
        }

        [ConfigurationProperty("listeners")]
        [ConfigurationCollection(typeof(ListenerReferenceElement))]
        public NamedElementCollection<ListenerReferenceElement> TraceListeners
        {
            get { return (NamedElementCollection<ListenerReferenceElement>)this["listeners"]; }
        }
    }
}
