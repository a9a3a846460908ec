// Stand-in for the transceiver module driver (the namespaces under Agilent.ObtPhysics.ModuleDriver
// other than ModuleDriver itself): a simulated transceiver with only the members the driver uses.

using System;
using Agilent.ObtPhysics;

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

namespace Agilent.ObtPhysics.ModuleDriver.Common
{
    /// <summary>
    /// One latch of a module as the host reaches it.
    /// </summary>
    public abstract class LatchBase : IPimLatchAccess
    {
        protected LatchDef m_LatchDef;
        protected bool m_Lock;

        protected LatchBase(LatchDef latchDef)
        {
            m_LatchDef = latchDef;
        }

        public abstract bool Lock { get; set; }
        public abstract UInt64 Value { get; }
        public abstract bool Set(UInt64 value);
        public abstract bool Set(UInt64[] buffer);
        public abstract bool Get(UInt64[] buffer);
    }
}

namespace Agilent.ModularInstruments
{
    /// <summary>
    /// A module of the transceiver as the driver's utilities reach it.
    /// </summary>
    public interface IModule
    {
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Common
{
    /// <summary>
    /// What the receiver and source modules share: registers, latches, calibration tables and
    /// alignments.
    /// </summary>
    public abstract class CommonParentModule : Agilent.ModularInstruments.IModule
    {
        protected CommonParentModule(Transceiver transceiver)
        {
            TransceiverModule = transceiver;
        }

        public Transceiver TransceiverModule { get; private set; }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule
{
    /// <summary>
    /// Builds the simulated transceiver.
    /// </summary>
    public class TRxModuleFactory
    {
        public Transceiver CreateTransceiver(string receiverAddress, string sourceAddress, string options, bool simulate)
        {
            return new Transceiver(receiverAddress, sourceAddress, options, simulate);
        }
    }

    /// <summary>
    /// One simulated transceiver: a receiver module and a source module that share it.
    /// </summary>
    public class Transceiver
    {
        public Transceiver(string receiverAddress, string sourceAddress, string options, bool simulate)
        {
            ReceiverModule = new Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver.ReceiverModule(this);
            SourceModule = new Agilent.ObtPhysics.ModuleDriver.TRxModule.Source.SourceModule(this);
        }

        public Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver.ReceiverModule ReceiverModule { get; private set; }

        public Agilent.ObtPhysics.ModuleDriver.TRxModule.Source.SourceModule SourceModule { get; private set; }
    }
}
