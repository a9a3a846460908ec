// Stand-in for the transceiver module driver (the namespaces under Agilent.ObtPhysics.ModuleDriver
// other than ModuleDriver itself): a simulated transceiver with only the members the driver uses.

namespace Agilent.ObtPhysics.ModuleDriver.Core.TriggerSettings
{
    /// <summary>
    /// A setting object whose changes take effect on Apply.
    /// </summary>
    public interface ICoreSettings
    {
        void Apply();
    }
}
