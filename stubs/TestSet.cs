// Stand-in for the external test-set pieces (Agilent.ObtPhysics.Mpa, IMpa, MpaObject, TunerControl,
// PimPowerSpectralEngine, FDTCorrection, CarrierCommon, Common, Tools, HWCapability, PimInterfaces)
// and the power spectral engine (Keysight.M9000): plain types with the members the driver uses.
using System;

namespace Agilent.ObtPhysics.HWCapability
{
    /// <summary>
    /// Arguments of the host's capability-complete notice.
    /// </summary>
    public class CompleteEventArgs : EventArgs
    {
    }
}
