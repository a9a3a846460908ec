// Stand-in for the module's back-end libraries (the Agilent.ModularInstruments namespaces, the
// block memory manager and the models' back-end DLL namespaces): part of the simulated device.
using System;
using Agilent.SAPhysics;

namespace Agilent.ModularInstruments.Core.Module
{
    /// <summary>
    /// A PIM that reports its capabilities to the host.
    /// </summary>
    public interface ICapability
    {
        void GetCapabilities(ref HWCapabilitiesContainer hwCapabilities, HWConstructInfo hwConstructInfo);
        bool IsMimoSupported { get; set; }
    }
}
