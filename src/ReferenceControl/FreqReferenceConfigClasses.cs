using System.Runtime.Serialization;
using System.ServiceModel;
using Agilent.ObtPhysics.ReferenceControl;

namespace Agilent.ObtPhysics.ReferenceControl
{
    /// <summary>
    /// Defines which frequency reference source will be used.
    /// </summary>
    [DataContract]
    public enum FreqReferenceType
    {
        [EnumMember]
        InternalFrequencyReference = 0,    //Uses internal frequency reference
        [EnumMember]
        ExternalFrequencyReference = 1,    //Uses external frequency reference, config must specify the reference frequency value
        [EnumMember]
        AutoExternalFrequencyReference, //Uses external frequency reference, attempts to detect the reference frequency automatically
        [EnumMember]
        ExternalPulseFrequencyReference, //Reference input is external 1Hz pulse to external 10Mhz to phase lock to 10Mhz sinewave
    }

    /// <summary>
    /// IExtensibleDataObject keeps members a newer peer sends that this type does not declare, so
    /// they survive a round trip.
    /// </summary>
    [DataContract]
    public class ReferenceStatusEventArgs : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
        [DataMember]
        public bool ExternalPresent { get; set; }
        [DataMember]
        public bool ExternalValid { get; set; }
        [DataMember]
        public FreqReferenceType SelectedReferenceSource { get; set; }
        [DataMember]
        public bool Unlocked { get; set; }
    }

    /// <summary>
    /// ExtensionData lets unknown members pass through so either side can add fields without
    /// breaking the other.
    /// </summary>
    [DataContract]
    public class ReferenceHardwareInfo : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
        [DataMember]
        public string CarrierBoardVersion { get; set; }
        [DataMember]
        public string CarrierFpgaVersion { get; set; }
        [DataMember]
        public string CarrierSerialNumber { get; set; }
        [DataMember]
        public string ModuleAdjustDate { get; set; }
        /// <summary>
        /// Calibration interval is sent as a bare integer; its unit is not fixed here.
        /// </summary>
        [DataMember]
        public int ModuleCalInterval { get; set; }
        [DataMember]
        public string ModuleVerifyDate { get; set; }
        [DataMember]
        public string PluginBoardVersion { get; set; }
        [DataMember]
        public string PluginFpgaVersion { get; set; }
        [DataMember]
        public string PluginSerialNumber { get; set; }
        [DataMember]
        public string SerialNumber { get; set; }
    }
}
