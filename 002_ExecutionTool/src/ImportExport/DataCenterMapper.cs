namespace ExecutionTool.ImportExport
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Net;
    using System.Threading.Tasks;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Mapping manager for different data center endpoints.
    /// </summary>
    public class DataCenterMapper
    {
        /// <summary>
        /// When the actual name is longer than 20 characters (limitation of sql azure server name),
        /// On-Premise DNS will do truncation with some generated prefix and ends with 
        /// suffix "INT.MSCDS.COM".
        /// Because of this, we can only use the dnsName when the name ends with "INT.MSCDS.COM".
        /// </summary>
        internal const string Pattern = @"data\.([A-Za-z0-9\-]+)\.database\.windows\.net";

        /// <summary>
        /// Matches host names of the form data.&lt;name&gt;.database.windows.net; group 1 captures
        /// the name that becomes the map key.
        /// </summary>
        internal static readonly Regex Regex;
        private static readonly Dictionary<string, DataCenter> DatacenterMap;

        /// <summary>
        /// Static constructor run only once after first call to this class.
        /// </summary>
        static DataCenterMapper()
        {
            // Build regular expression
            Regex = new Regex(DataCenterMapper.Pattern, RegexOptions.Compiled);

            // Keys are compared case-insensitively, and lookups also upper-case the name.
            DatacenterMap = new Dictionary<string, DataCenter>(StringComparer.InvariantCultureIgnoreCase);
            // The map loads once per process; a missing section throws from the static
            // constructor, so every later use of this type fails with TypeInitializationException.
            DataCenterMappingSection dataCenterMappingSection = (DataCenterMappingSection)ConfigurationManager.GetSection("DataCenterMapping");

            if (dataCenterMappingSection == null)
            {
                throw new ArgumentException("Cannot load DataCenterMapping.  Ensure the .config file is in same directory with the executable.");
            }

            DataCenterCollection dataCenters = dataCenterMappingSection.DataCenterItems;
            foreach (DataCenter datacenter in dataCenters)
            {
                // Add throws on a duplicate DnsPrefix, failing type initialization.
                DatacenterMap.Add(datacenter.DnsPrefix, datacenter);
            }
        }

        /// <summary>
        /// Logic to map GetDatacenterFromServerName based off a specific name.
        /// </summary>
        /// <param name="serverName">The server we are trying to match datacenter on</param>
        /// <returns>DataCenter entry matching the server name</returns>
        /// <remarks>This method is blocking and should not be called directly in performance-sensitive paths.
        /// Either implement a new method which is async or cache the result</remarks>
        public static DataCenter GetDatacenterFromServerName(string serverName)
        {
            IPHostEntry hostEntry = GetHostEntry(serverName);

            string hostName = hostEntry.HostName;

            // Host names with this suffix are used whole as the key; any other host name must
            // match Pattern.
            if (!hostEntry.HostName.EndsWith(@"INT.MSCDS.COM", StringComparison.InvariantCultureIgnoreCase))
            {
                Match match = Regex.Match(hostEntry.HostName);

                if (!match.Success)
                {
                    throw new ArgumentException(string.Format("Unable to detect data center for the server name {0}", serverName));
                }

                // For example data.abc.database.windows.net gives the key abc, looked up as ABC.
                hostName = match.Groups[1].Value;
            }

            DataCenter dataCenter;
            // Unmatched and unmapped names both surface as ArgumentException with the same
            // message.
            if (!DatacenterMap.TryGetValue(hostName.ToUpperInvariant(), out dataCenter))
            {
                throw new ArgumentException(string.Format("Unable to detect data center for the server name {0}", serverName));
            }

            return dataCenter;
        }

        public static Task<DataCenter> GetDatacenterFromServerNameAsync(string serverName)
        {
            // Uses the asynchronous DNS lookup instead of the blocking GetHostEntry; the mapping
            // rules below match the synchronous method.
            var request = Task<IPHostEntry>.Factory.FromAsync(Dns.BeginGetHostEntry, Dns.EndGetHostEntry, serverName, null);
            var dataCenter = request.ContinueWith(t =>
            {
                var errorMessage = string.Format("Unable to detect data center for the server name {0}", serverName);

                if (t.IsFaulted)
                {
                    // A lookup failure becomes ArgumentException with the DNS exception as inner,
                    // matching the synchronous path.
                    throw new ArgumentException(errorMessage, "serverName", t.Exception);        
                }

                IPHostEntry hostEntry = t.Result;

                string hostName = hostEntry.HostName;

                if (!hostEntry.HostName.EndsWith(@"INT.MSCDS.COM", StringComparison.InvariantCultureIgnoreCase))
                {
                    Match match = Regex.Match(hostEntry.HostName);

                    if (!match.Success)
                    {
                        throw new ArgumentException(errorMessage, "serverName");
                    }

                    hostName = match.Groups[1].Value;
                }

                DataCenter returnValue;
                if (!DatacenterMap.TryGetValue(hostName.ToUpperInvariant(), out returnValue))
                {
                    throw new ArgumentException(errorMessage, "serverName");
                }

                return returnValue;
            });

            return dataCenter;
        }

        private static IPHostEntry GetHostEntry(string serverName)
        {
            IPHostEntry hostEntry;

            try
            {
                hostEntry = Dns.GetHostEntry(serverName);
            }
            catch (Exception ex)
            {
                // Wraps any DNS failure so callers only need to handle ArgumentException.
                throw new ArgumentException(string.Format("Unable to detect data center for the server name {0}", serverName), ex);
            }

            return hostEntry;
        }
    }
}
