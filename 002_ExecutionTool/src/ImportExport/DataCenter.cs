namespace ExecutionTool.ImportExport
{
    using System.Configuration;

    /// <summary>
    /// A data center of the DataCenterMapping section: the DNS prefix that names it and the
    /// endpoint of its Import/Export service.
    /// </summary>
    public class DataCenter : ConfigurationElement
    {
        [ConfigurationProperty("DnsPrefix", IsRequired = true, IsKey = true)]
        public string DnsPrefix
        {
            get
            {
                return (string)this["DnsPrefix"];
            }
        }

        [ConfigurationProperty("Endpoint", IsRequired = true)]
        public string Endpoint
        {
            get
            {
                return (string)this["Endpoint"];
            }
        }
    }
}
