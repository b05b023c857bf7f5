/*
 * Configuration collection of DataCenter elements, created by CreateNewElement and keyed by
 * DnsPrefix, so elements with equal prefixes share one key; the indexer reads by position.
 */
namespace ExecutionTool.ImportExport
{
    using System.Configuration;

    [ConfigurationCollection(typeof(DataCenter))]
    public class DataCenterCollection : ConfigurationElementCollection
    {
        public DataCenter this[int idx]
        {
            get
            {
                return (DataCenter)BaseGet(idx);
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new DataCenter();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DataCenter)element).DnsPrefix;
        }
    }
}
