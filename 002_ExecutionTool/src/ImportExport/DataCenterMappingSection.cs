/*
 * Exposes the DataCenters element of this configuration section as a DataCenterCollection, read
 * through the base indexer.
 */
namespace ExecutionTool.ImportExport
{
    using System.Configuration;

    public class DataCenterMappingSection : ConfigurationSection
    {
        [ConfigurationProperty("DataCenters")]
        public DataCenterCollection DataCenterItems
        {
            get
            {
                return (DataCenterCollection)this["DataCenters"];
            }
        }
    }
}
