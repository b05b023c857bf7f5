/*
 * Data-contract pair of a description and a location string for on-premises storage.
 */
using System.Runtime.Serialization;

namespace ExecutionTool.Profile
{
    [DataContract]
    public class OnPremisesLocation
    {
        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Location { get; set; }
    }
}
