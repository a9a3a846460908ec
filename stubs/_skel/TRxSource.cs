// Stand-in skeleton (temporary): empty types placed where the driver looks for them.
using System;

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG
{
    public enum SignalSources { }
    public enum eMimoRole { }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Source
{
    public class SourceEvents { }
    public enum SourceEventBits { }
}
