// Stand-in for the receiver half of the simulated transceiver (the TRxModule.Receiver namespaces and
// its digitizer, LO and RFIO boards).
using System;

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver
{
    public class SteppedBuckets
    {
        public class SteppedBucketsParameters { }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver
{
    /// <summary>
    /// The receiver half of the simulated transceiver.
    /// </summary>
    public class ReceiverModule : Agilent.ObtPhysics.ModuleDriver.TRxModule.Common.CommonParentModule
    {
        public ReceiverModule(Transceiver transceiver)
            : base(transceiver)
        {
        }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer
{
    public class DigitizerSubModule
    {
    }
}
