/*
 * Checks a frequency-reference driver built in simulation. The helper constructs it, opens it and
 * initializes it in that order before the other calls are made. The tests cover the status flags
 * through the lifecycle, setup calls that must not throw, and status changes that reach both event
 * subscribers and the StatusReporter singleton. They also cover service values looked up by
 * command number, FPGA queries with no connection, and the reference sources listed in the
 * capabilities depending on whether the reference can be controlled.
 */
using System;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.ReferenceControl;
using Agilent.Physics;
using Agilent.SAPhysics;
using Xunit;

namespace ObtPhysics.Tests
{
    public class ReferenceTests
    {
        /// <summary>
        /// The final constructor argument is true here. The first test shows that with false, Open
        /// tries to reach a Windows service and throws.
        /// </summary>
        private static PimM9300aReference OpenSimulated(bool canControl = true)
        {
            PimM9300aReference reference = new PimM9300aReference("PXI0::12-0.0::INSTR", canControl, true);
            reference.Open();
            reference.Initialize();
            return reference;
        }

        [Fact]
        public void OpenInitializeAndShutdown()
        {
            PimM9300aReference reference = OpenSimulated();
            Assert.True(reference.InitStatus);
            Assert.True(reference.SetupStatus);
            // Open and Initialize set the init and setup flags, but in simulation IsOpen stays
            // false.
            Assert.False(reference.IsOpen);
            reference.Shutdown();
            Assert.False(reference.InitStatus);
            Assert.False(reference.SetupStatus);

            PimM9300aReference real = new PimM9300aReference("PXI0::12-0.0::INSTR", true, false);
            Exception ex = Assert.Throws<Exception>(() => real.Open());
            // Only the message prefix and a fragment are checked, because the rest depends on the
            // state of the machine's services.
            Assert.StartsWith("PimB2Reference.ConnectToService start check failed: ", ex.Message);
            Assert.Contains("Windows services", ex.Message);
        }

        [Fact]
        public void SetupWithoutAClientSetsNothing()
        {
            PimM9300aReference reference = OpenSimulated();
            // Several type and frequency combinations must pass without throwing and leave
            // SetupStatus true.
            reference.Setup(FrequencyReferenceType.Internal, 10e6);
            reference.Setup(FrequencyReferenceType.External, 10e6);
            reference.Setup(FrequencyReferenceType.Internal, 20e6);
            Assert.True(reference.SetupStatus);
            // Setup must not throw even on a non-simulated instance that was never opened.
            new PimM9300aReference("PXI0::12-0.0::INSTR", true, false).Setup(FrequencyReferenceType.External, 20e6);

            // Setup must also be accepted without throwing when control of the reference is turned
            // off.
            reference.CanControlReference = false;
            reference.Setup(FrequencyReferenceType.External, 20e6);
        }

        [Fact]
        public void StatusChangeReachesStatusReporterAndSubscribers()
        {
            PimM9300aReference reference = OpenSimulated();
            object sender = null;
            reference.ReferenceStatusChange += (s, e) => sender = s;
            ReferenceStatusEventArgs args = new ReferenceStatusEventArgs
            {
                SelectedReferenceSource = FreqReferenceType.AutoExternalFrequencyReference,
                ExternalValid = true, ExternalPresent = false, Unlocked = true
            };

            // Raises ReferenceStatusChange with the args object as the sender and copies each
            // field into the StatusReporter singleton, mapping FreqReferenceType onto
            // FrequencyReferenceType.
            reference.StatusChanged(args);

            Assert.Same(args, sender);
            // StatusReporter.Instance is process-wide, so these values remain for any later test
            // that reads it.
            StatusReporter status = StatusReporter.Instance;
            Assert.Equal(FrequencyReferenceType.AutoExternalFrequencyReference, status.FrequencyReferenceSource);
            Assert.True(status.ExternalReferenceValid);
            Assert.False(status.ExternalReferencePresent);
            Assert.True(status.ReferenceUnlocked);
        }

        [Fact]
        public void ServiceValuesFromCalFiles()
        {
            PimM9300aReference reference = OpenSimulated();
            double value;
            // Commands 991 and 992 give 19700101.010101 and 993 gives 730. Command 5 returns false
            // without throwing, while 994 throws.
            Assert.True(reference.GetCalFileValue(991, 0, out value));
            Assert.Equal(19700101.010101, value, 6);
            Assert.True(reference.GetCalFileValue(992, 0, out value));
            Assert.Equal(19700101.010101, value, 6);
            Assert.True(reference.GetCalFileValue(993, 0, out value));
            Assert.Equal(730, value);
            Assert.False(reference.GetCalFileValue(5, 0, out value));
            Exception ex = Assert.Throws<Exception>(() => reference.GetCalFileValue(994, 0, out value));
            Assert.Equal("Unknown service command", ex.Message);
        }

        [Fact]
        public void FpgaReprogramNeedsAConnection()
        {
            PimM9300aReference reference = OpenSimulated();
            // Both FpgaReprogram overloads are called. The string one must report false.
            reference.FpgaReprogram(7, "carrier.bit");
            Assert.False(reference.FpgaReprogram("0166", "carrier.bit"));
            Assert.False(reference.IsFpgaReprogramable(1));
            // Without a connection, version codes for FPGAs 1 and 2 read as dotted zeros, and FPGA
            // 3 reads "0".
            Assert.Equal("00.00.00.00", reference.GetFPGAVersionCode(1));
            Assert.Equal("00.00.00.00", reference.GetFPGAVersionCode(2));
            Assert.Equal("0", reference.GetFPGAVersionCode(3));
        }

        [Fact]
        public void CapabilitiesListSourcesOnlyWhenControllable()
        {
            foreach (bool canControl in new[] { true, false })
            {
                HWCapabilitiesContainer container = new HWCapabilitiesContainer();
                OpenSimulated(canControl).GetCapabilities(ref container, new HWConstructInfo());
                FrequencyRefCapabilitiesContainer part = container.FreqRefCapabilities;
                // The source list has three entries only when the reference can be controlled. The
                // external reference range is 1 to 50 MHz either way.
                Assert.Equal(canControl ? 3 : 0, part.RefFreqSource.Length);
                Assert.Equal(1e6, part.MinExtRefFreq);
                Assert.Equal(50e6, part.MaxExtRefFreq);
            }
            HWCapabilitiesContainer full = new HWCapabilitiesContainer();
            OpenSimulated().GetCapabilities(ref full, new HWConstructInfo());
            // The controllable list is, in order, Internal, External and
            // AutoExternalFrequencyReference.
            Assert.Equal(new[] { FrequencyReferenceType.Internal, FrequencyReferenceType.External, FrequencyReferenceType.AutoExternalFrequencyReference },
                full.FreqRefCapabilities.RefFreqSource);
        }
    }
}
