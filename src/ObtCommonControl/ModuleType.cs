/*
 * Lists the Chassis and FrequencyReference module kinds as a data contract that service calls can
 * carry.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Agilent.ObtPhysics.ObtCommonControl
{
    [DataContract]
    public enum ModuleType
    {
        [EnumMember]
        Chassis,
        [EnumMember]
        FrequencyReference
    }
}
