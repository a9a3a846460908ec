// Stand-in for the source half of the simulated transceiver (the TRxModule.Source namespaces, its
// baseband generator board and the ARB memory manager).
using System;

namespace Agilent.Common.MemoryManager
{
    public class ArraySegmentEx<T> { }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.BBG
{
    public class BBG_SubModule
    {
        public enum TrigSource { }
        public enum ModulationTypes { }
        public enum Inputs { }
        public enum Outputs { }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Source
{
    public class CRFSArbMemoryConfigure
    {
        public enum DataType { }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Source
{
    /// <summary>
    /// The source half of the simulated transceiver.
    /// </summary>
    public class SourceModule : Agilent.ObtPhysics.ModuleDriver.TRxModule.Common.CommonParentModule
    {
        public SourceModule(Transceiver transceiver)
            : base(transceiver)
        {
        }
    }
}
