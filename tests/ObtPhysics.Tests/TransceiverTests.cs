/*
 * Runs the PIM B2 transceiver in simulation and checks it end to end. The constructor and Dispose
 * clear the shared transceiver around each test, because xUnit builds a new class instance for
 * every test and the transceiver is static state that would otherwise carry over. The tests check
 * that the transceiver is shared, how error-log items become messages, how module events update
 * StatusReporter, and which signal inputs the board ID gives.
 */
using System;
using System.Linq;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using Xunit;

namespace ObtPhysics.Tests
{
    public class TransceiverTests : IDisposable
    {
        private PimB2Receiver m_receiver;
        private PimB2Source m_source;

        public TransceiverTests()
        {
            // Clearing first means no transceiver left by an earlier failed test can be reused.
            PimB2ModuleUtility.ClearPimB2Modules();
            PimB2ModuleUtility.CreatePimB2Modules("PXI0::10-0.0::INSTR", "PXI0::11-0.0::INSTR", "Simulate=true", true, out m_receiver, out m_source);
        }

        public void Dispose()
        {
            PimB2ModuleUtility.ClearPimB2Modules();
        }

        /// <summary>
        /// Reads the static transceiver the utility holds, so every test sees the object created in
        /// the constructor.
        /// </summary>
        private static Transceiver Module
        {
            get { return PimB2ModuleUtility.TransceiverObject; }
        }

        [Fact]
        public void CreateSharesOneTransceiverUntilCleared()
        {
            Transceiver first = Module;
            Assert.Equal("PXI0::10-0.0::INSTR", m_receiver.Address);
            Assert.Equal("PXI0::11-0.0::INSTR", m_source.Address);
            PimB2Receiver receiver;
            PimB2Source source;
            // A second create call while a transceiver exists leaves Module as the same object.
            PimB2ModuleUtility.CreatePimB2Modules("other", "other", "", false, out receiver, out source);
            Assert.Same(first, Module);

            PimB2ModuleUtility.ClearPimB2Modules();
            Assert.Null(Module);
            PimB2ModuleUtility.CreatePimB2Modules("other", "other", "", true, out receiver, out source);
            Assert.NotSame(first, Module);
        }

        [Fact]
        public void SourceInitializeStopsOnConstructionErrorAndReportsEvents()
        {
            SourceModule module = Module.SourceModule;
            module.ErrorLog.ErrorList.Add(new ErrorLogItem { Priority = ErrorPriorities.Warning, Message = "fan, slow" });
            // Counting entries first lets the check read only what Initialize adds, and Single
            // requires exactly one.
            int before = HadsErrorBuilder.Instance.Entries.Count;
            m_source.Open();
            m_source.Initialize();
            // A warning does not stop Initialize; its comma becomes a space and the text is
            // wrapped in parentheses, so "fan, slow" becomes "(fan  slow)".
            Assert.Equal("(fan  slow)", HadsErrorBuilder.Instance.Entries.Skip(before).Single().Message);

            // Each raised event sets a StatusReporter flag; the next raise checks that the flag
            // clears again.
            module.Modulator.RaiseLo1Unlock();
            Assert.True(StatusReporter.Instance.SourceFrequencyUnlocked);
            module.Modulator.RaiseLo1Lock();
            Assert.False(StatusReporter.Instance.SourceFrequencyUnlocked);
            module.Modulator.RaiseExtRefMissing();
            Assert.Equal(FrequencyReferenceType.External, StatusReporter.Instance.FrequencyReferenceSource);
            Assert.False(StatusReporter.Instance.ExternalReferencePresent);
            module.RaiseTemperatureAlarmDetected();
            Assert.True(StatusReporter.Instance.TemperatureAlarm);

            module.ErrorLog.ErrorList.Add(new ErrorLogItem { Priority = ErrorPriorities.CriticalError, Message = "no\nLO" });
            // A critical item makes Initialize throw, with the newline turned into a space:
            // "no\nLO" becomes "(no LO)".
            Exception ex = Assert.Throws<Exception>(() => m_source.Initialize());
            Assert.Equal("(no LO)", ex.Message);

            // The failed Initialize leaves the source open, so Shutdown is still needed to close
            // it.
            Assert.True(m_source.IsOpen);
            m_source.Shutdown();
            Assert.False(m_source.IsOpen);
        }

        [Fact]
        public void ReceiverInitializeReportsEventsAndSignalInputsFollowTheBoard()
        {
            ReceiverModule module = Module.ReceiverModule;
            Assert.Equal(new[] { SignalInput.Preamp, SignalInput.PreampBypass, SignalInput.ZeroOrFive, SignalInput.PreampMinus63, SignalInput.PreampZero },
                m_receiver.SignalInputs);
            // Setting HardwareID to 180 before another create call gives the wider input list,
            // nine entries instead of five.
            module.RFIO.HardwareID = 180;
            PimB2Receiver wide;
            PimB2Source source;
            PimB2ModuleUtility.CreatePimB2Modules("rx", "src", "", true, out wide, out source);
            Assert.Equal(new[] { SignalInput.Input0, SignalInput.PreampBypass, SignalInput.Preamp, SignalInput.Diplexer, SignalInput.PathAB,
                SignalInput.PathC, SignalInput.ZeroOrFive, SignalInput.PreampMinus63, SignalInput.PreampZero }, wide.SignalInputs);

            m_receiver.Open();
            m_receiver.Initialize();
            module.DownConverter.RaiseLo1Unlock();
            Assert.True(StatusReporter.Instance.LOUnlocked);
            module.DownConverter.RaiseLo1Lock();
            Assert.False(StatusReporter.Instance.LOUnlocked);
            // Recovery of the external reference reports the 10 MHz external type and marks it
            // present, unlike the source's missing-reference event.
            module.DownConverter.RaiseExtRefRecover();
            Assert.Equal(FrequencyReferenceType.External10MHz, StatusReporter.Instance.FrequencyReferenceSource);
            Assert.True(StatusReporter.Instance.ExternalReferencePresent);

            module.ErrorLog.ErrorList.Add(new ErrorLogItem { Priority = ErrorPriorities.CriticalError, Message = "cal" });
            Assert.Equal("(cal)", Assert.Throws<Exception>(() => m_receiver.Initialize()).Message);
            m_receiver.Shutdown();
            Assert.False(m_receiver.IsOpen);
        }
    }
}
