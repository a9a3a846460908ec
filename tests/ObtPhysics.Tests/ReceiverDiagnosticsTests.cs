/*
 * Each test starts from a freshly built simulated transceiver. The constructor clears and
 * recreates the receiver and source PIMs, then opens and initializes the receiver before any test
 * calls it, and Dispose clears the modules again. Assertions look past the PIM to the objects
 * behind it, such as the transceiver, the receiver module, its digitizer, the secure settings and
 * the simulated module service, to see where each call landed. Service values are read and written
 * as cal file values at fixed file ids, entry 0. One test switches the process's current directory
 * and restores it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.ModuleDriver.Common;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.MockCore;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Peer2Peer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.SAPhysics.PhysicsHardwareStatistics;
using HADS;
using HADS.SigAcq;
using Xunit;

namespace ObtPhysics.Tests
{
    /// <summary>
    /// The receiver PIM's diagnostics, service values and option upgrade, capabilities and IF
    /// bandwidth tables, simulated data, peer-to-peer streaming and settings.
    /// </summary>
    public class ReceiverDiagnosticsTests : IDisposable
    {
        /// <summary>
        /// Cal file calls at these ids read and write service values instead of table data.
        /// </summary>
        private const int AdjustDateFile = 0x3B6;
        private const int VerifyDateFile = 0x3B7;
        private const int CalIntervalFile = 0x3B8;
        private const int OptionUpgradeFile = 0x3B9;

        private PimB2Receiver m_receiver;
        private PimB2Source m_source;

        public ReceiverDiagnosticsTests()
        {
            PimB2ModuleUtility.ClearPimB2Modules();
            PimB2ModuleUtility.CreatePimB2Modules("PXI0::10-0.0::INSTR", "PXI0::11-0.0::INSTR", "Simulate=true", true, out m_receiver, out m_source);
            m_receiver.Open();
            m_receiver.Initialize();
        }

        public void Dispose()
        {
            PimB2ModuleUtility.ClearPimB2Modules();
        }

        private static Transceiver Trx
        {
            get { return PimB2ModuleUtility.TransceiverObject; }
        }

        private static ReceiverModule Module
        {
            get { return Trx.ReceiverModule; }
        }

        private static IQSignal Signal(int points, int offset = 0)
        {
            return new IQSignal { Data = new IQSignalData { Offset = offset, DataType = DataType.DataType64, Buffer = new double[offset + 2 * points] } };
        }

        private HWCapabilitiesContainer Capabilities(string model, params string[] options)
        {
            HWCapabilitiesContainer caps = new HWCapabilitiesContainer();
            // An empty option list is passed as null rather than as an empty array.
            m_receiver.GetCapabilities(ref caps, new HWConstructInfo { InstrumentModelNumber = model, Options = options.Length == 0 ? null : options });
            return caps;
        }

        private double Service(int file)
        {
            double value;
            // Every service read must succeed, and only entry 0 is used.
            Assert.True(m_receiver.GetCalFileValue(file, 0, out value));
            return value;
        }

        [Fact]
        public void DiagnosticsReadTheModulesHeadersFpgasSensorsAndSelfTest()
        {
            Module.Temperature = 31.5;
            Module.DownConverter.Temperature = 40.0;
            // The header is written for the down converter and reads back as the third entry,
            // after the transceiver's own.
            m_receiver.SetAssemblyHeader("139,9.9,M9430A,US00000001,2024,2,Down Converter,-,-");

            string[] headers;
            Assert.True(m_receiver.GetAssemblyHeader(out headers));
            Assert.Equal("142,3.0.1,M9430A,US00000001,,,Transceiver,-,-", headers[0]);
            Assert.Equal("139,9.9,M9430A,US00000001,2024,2,Down Converter,-,-", headers[2]);
            Assert.Equal("2.1.0", m_receiver.GetFPGAVersionCode(0));
            // Thermometers are listed module first, then down converter, matching the two
            // temperatures set above.
            Assert.Equal(new[] { 31.5, 40.0 }, m_receiver.GetListOfThermometers().Select(m_receiver.GetTemperatorSensorShadowValue));
            m_receiver.StoreHardwareStatistics();
            // After storing and then defaulting, the statistics list is empty.
            m_receiver.DefaultHardwareStatistics(default(ResetHardwareStats));
            Assert.Empty(m_receiver.GetHardwareStatistics());
            m_receiver.ResetTranceiver();
            // The PIM call reaches the module's ResetTransceiver count.
            Assert.Equal(1, Module.ResetTransceiver);
            Assert.True(m_receiver.RunSelfTest("selftest.txt", true));
            // The history file name is built from model and serial number.
            Assert.Equal("AlignmentHistory_M9430A_US00000001.txt", m_receiver.GetAlignmentFileHistoryName());
            Assert.Contains("UseCalDiskFile", m_receiver.GetSupportedLatchNames());
            Assert.Equal(5.0, m_receiver.MeasureTestPoint("+5V_ANA"));
            Assert.Equal(16, m_receiver.GetCalFileSize(m_receiver.GetCalFileIds(0, "Rx").First()));
            // ClearCalOverrides drops the value set here, so "gain" reads 0.0.
            m_receiver.SetValueInCalibration("gain", 3.0);
            m_receiver.ClearCalOverrides();
            Assert.Equal(0.0, m_receiver.GetValueInCalibration("gain"));
        }

        [Fact]
        public void ServiceDatesAndIntervalAreWrittenThroughTheSecureSettingsAndReadBackPacked()
        {
            // The adjust date is stored in SecureSettings as formatted text, through an authorized
            // write whose code is ComputeAuth of the serial number.
            m_receiver.SetCalFileValue(AdjustDateFile, 0, 20140307.090502);
            Assert.Equal("3-7-2014 9:5:2", Trx.SecureSettings.ModuleAdjustDate);
            Assert.Equal(SecureWriteType.SecureWriteUseAuth, Trx.SecureSettings.LastWriteType);
            Assert.Equal(PimB2Receiver.ComputeAuth(Trx.SerialNumber), Trx.SecureSettings.LastAuthorization);
            m_receiver.SetCalFileValue(VerifyDateFile, 0, 20231231.235959);
            // The interval is stored as a plain number.
            m_receiver.SetCalFileValue(CalIntervalFile, 0, 24);

            // Reads convert back to the packed double, compared to six places because the fraction
            // holds the time.
            Assert.Equal(20140307.090502, Service(AdjustDateFile), 6);
            Assert.Equal(20231231.235959, Service(VerifyDateFile), 6);
            Assert.Equal(24, Service(CalIntervalFile));
            // The interval write, the last one, uses SecureWriteNoPin rather than the authorized
            // type.
            Assert.Equal(SecureWriteType.SecureWriteNoPin, Trx.SecureSettings.LastWriteType);
        }

        [Fact]
        public void CapabilitiesComeFromTheShippedXmlWithinTheModuleLimits()
        {
            HWCapabilitiesContainer caps = Capabilities("M9430A");

            // Only the extended wideband DIF is reported, with a 40e6 IF bandwidth limit and the
            // digitizer's capture limit.
            DifCapabilitiesContainer dif = caps.DifCapabilitiesContainer().Single();
            Assert.Equal("WBDIF_Extended", dif.Name);
            Assert.Equal(40e6, dif.MaxIFBw);
            Assert.Equal((ulong)Module.Digitizer.Max64BitSamplesPerCapture, dif.MaxCaptureSamples64);
            Assert.True(dif.SyncPXIeSupported);
            Assert.False(dif.SyncMultipleChassisSupported);
            Assert.Equal(50e6, caps.MaxIFBWGaussian);
            // A single allowed range, from 60e6 to 3.8e9.
            Assert.Equal(Tuple.Create(60e6, 3.8e9), caps.AllowedFreqRanges.Single());
            // With no options the list holds one empty string, not zero entries.
            Assert.Equal(new[] { "" }, caps.HwReportedOptions);
            Assert.Equal(m_receiver.SignalInputs, caps.SignalInputs);
            // This model reports no reference capabilities; the M9421A test further down gets
            // Internal.
            Assert.Null(caps.FreqRefCapabilities);
            // The previews read what was stored: a power acquisition is held to the Gaussian limit.
            PowAcqResolvedSettings resolved;
            m_receiver.PreviewPowerAcquisition(new PowerAcquisitionParameters { AcquisitionBW = 80e6, AcquisitionPoints = 101, AcquisitionTime = 1e-3 }, true, out resolved);
            // Worked: 80e6 is asked for, the stored Gaussian limit is 50e6, so 50e6 is resolved.
            Assert.Equal(50e6, resolved.AcquisitionBW);
        }

        [Fact]
        public void SimulatedDataHoldsTheTestDataTheGeneratorLevelAndTheFileValues()
        {
            // The dummy signal has 6 pairs after 2 leading slots; the others have no offset.
            IQSignal dummy = Signal(6, 2);
            IQSignal cw = Signal(3);
            IQSignal modulated = Signal(3);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "2 0.1 -0.2 0.3 -0.4\n");
            IQSignal fromFile = Signal(2);
            try
            {
                m_receiver.SimulateDummyData(dummy);
                // With true every slot becomes 0.0707107; with false every slot becomes 1e-8.
                m_receiver.SimulateSignalGenerator(cw, true, 3, 0.0);
                m_receiver.SimulateSignalGenerator(modulated, false, 3, 0.0);
                // With noise off the file values come back exactly, and the return is the number
                // of pairs read.
                Assert.Equal(2, m_receiver.SimulateFromFile(fromFile, file, 2, 1e6, false));
            }
            finally
            {
                File.Delete(file);
            }

            double[] data = (double[])dummy.Data.Buffer;
            // The two offset slots stay 0.0, and the dummy pattern follows them.
            Assert.Equal(new[] { 0.0, 0.0, -2.23606e-05, -2.23606e-05, -0.2236068, 0.2236068, 0.707107, 0.707107 }, data.Take(8));
            Assert.All((double[])cw.Data.Buffer, v => Assert.Equal(0.0707107, v));
            Assert.All((double[])modulated.Data.Buffer, v => Assert.Equal(1e-8, v));
            Assert.Equal(new[] { 0.1, -0.2, 0.3, -0.4 }, (double[])fromFile.Data.Buffer);
        }

        [Fact]
        public void PeerToPeerStreamingRunsOnTheModulesPort()
        {
            // PrepareMaster sets NumBytes: 1000 samples in format 1 give 8000 bytes.
            HADS.SigGen.PhysicsPeerToPeerDigitizerArgs args = new HADS.SigGen.PhysicsPeerToPeerDigitizerArgs { CaptureID = 1, NumSamples = 1000, DataFormat = 1 };
            m_receiver.PrepareMaster(args, 0);
            // The session id, space and offset land on the module's first peer-to-peer port with
            // NumBytes as its length, and the call returns id 1.
            int id = m_receiver.StartAsync(7, 2, 0x1000, args.NumBytes, 0);

            Assert.Equal(8000, args.NumBytes);
            Assert.Equal(1, id);
            StreamingPeerToPeerPort port = (StreamingPeerToPeerPort)Module.AvailablePeerToPeerPorts[0];
            Assert.Equal(new object[] { 7, (short)2, 0x1000UL, 8000L }, new object[] { port.PeerVisaSessionId, port.PeerSpace, port.PeerOffset, port.Length });
            // Port 0 exists and waits successfully; there is no port 1, so indexing it throws.
            Assert.True(m_receiver.Wait(100, 0));
            m_receiver.Stop(0);
            Assert.Throws<IndexOutOfRangeException>(() => m_receiver.Wait(100, 1));
        }

        [Fact]
        public void SettingsAreKeptByTheModuleAndNoHardwareOptionIsAvailable()
        {
            // Settings are kept as strings, and an unknown key reads as empty.
            m_receiver.SetValue("TraceLevel", "3");
            m_receiver.AbortIQPairRequest();

            Assert.Equal("3", m_receiver.GetValue("TraceLevel"));
            Assert.Equal(string.Empty, m_receiver.GetValue("NoSuchKey"));
            // An abort with no setup before it leaves PXIe sync to the source off.
            Assert.False(Module.Digitizer.SyncPxieToSource);
            Assert.False(m_receiver.HwOptionIsAvailable("MMO"));
        }

        [Fact]
        public void OptionUpgradeLogsNoUpgradeThenRefusesTheListedOneAndUnknownFilesThrow()
        {
            // A fresh folder per run, so the log read below holds only this test's lines.
            string dir = Path.Combine(Path.GetTempPath(), "rxdiag-" + Guid.NewGuid().ToString("N"));
            // The code names the folder E:\AlignDataStorage; on this platform that is a folder of
            // that name in the current directory.
            string folder = Path.Combine(dir, @"E:\AlignDataStorage");
            Directory.CreateDirectory(folder);
            string cwd = Directory.GetCurrentDirectory();
            // Switching the current directory makes the relative folder resolve inside the temp
            // folder; the finally switches it back.
            Directory.SetCurrentDirectory(dir);
            try
            {
                // The value reads 0 before any upgrade is run.
                Assert.Equal(0, Service(OptionUpgradeFile));
                // With nothing pending, writing 1 logs "No upgrades found", and the value then
                // reads 1.
                m_receiver.SetCalFileValue(OptionUpgradeFile, 0, 1);
                // Of the two pending licenses, only the one for this module's serial, ARB, is
                // tried. It does not install, so the second write throws.
                Trx.PendingUpgradeLicenses = "920_ARB,US00000001;920_B40,MY99999999";
                Assert.Equal(1, Service(OptionUpgradeFile));
                Exception ex = Assert.Throws<Exception>(() => m_receiver.SetCalFileValue(OptionUpgradeFile, 0, 1));
                Assert.Equal("Some options failed to be verified", ex.Message);

                // Lines starting "Log at:" are stamps, so they are filtered out before comparing
                // the rest in order.
                string[] log = File.ReadAllLines(Path.Combine(folder, "OptionUpgrade_M9430A_US00000001.txt"));
                Assert.Equal(new[] { "No upgrades found", "Adding Option: ARB", "Error! Option ARB was not installed", "Upgrade Failed Some options failed to be verified" },
                    log.Where(l => !l.StartsWith("Log at:")));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                Directory.Delete(dir, true);
            }
            // The failed upgrade leaves the options empty and ARB unavailable.
            Assert.Equal(string.Empty, Trx.Options);
            Assert.False(m_receiver.HwOptionIsAvailable("ARB"));

            double value;
            // Ids outside the known service files throw "Unknown service command" on both read and
            // write.
            Assert.Equal("Unknown service command", Assert.Throws<Exception>(() => m_receiver.GetCalFileValue(0x3BA, 0, out value)).Message);
            Assert.Equal("Unknown service command", Assert.Throws<Exception>(() => m_receiver.SetCalFileValue(0x3DE, 0, 1)).Message);
        }

        [Fact]
        public void UnsetServiceDatesReadAsTheEpochFallback()
        {
            // With no dates stored, both read the fallback value, compared to six places.
            Assert.Equal(19700101.010101, Service(AdjustDateFile), 6);
            Assert.Equal(19700101.010101, Service(VerifyDateFile), 6);
        }

        [Fact]
        public void FpgaReprogramByHardwareIdPicksTheBoardAndUnknownIdsProgramNothing()
        {
            string image = Path.GetTempFileName();
            SimulatedModuleService service = (SimulatedModuleService)Module.Service;
            try
            {
                // Hardware id 139 is known and programs, while 136 is not and returns false.
                Assert.True(m_receiver.FpgaReprogram("139", image));
                Assert.False(m_receiver.FpgaReprogram("136", image));
                m_receiver.FpgaReprogram(0, image);
            }
            finally
            {
                File.Delete(image);
            }
            // After the calls, FPGAs 0 and 1 hold the image and 2 and 3 hold none, so the unknown
            // id programmed nothing.
            Assert.Equal(new[] { image, image, null, null }, new[] { 0, 1, 2, 3 }.Select(service.ProgrammedFpgaFile));
            // Only FPGAs 0 and 1 report as reprogrammable.
            Assert.Equal(new[] { true, true, false }, new[] { 0, 1, 2 }.Select(m_receiver.IsFpgaReprogramable));
        }

        [Fact]
        public void SelfTestRunsTheBoardSetNamedByTheLogFileAndUnknownThermometersReadMinusTen()
        {
            // The model in the file name picks the tests run. The log gets one start line, from
            // the first run, and one end line, from the second, which passed true.
            m_receiver.RunSelfTest("M9421A_selftest.txt", false);
            m_receiver.RunSelfTest("M9430A_selftest.txt", true);

            Assert.Equal(new[] { "Self test log M9421A_selftest.txt", "Test 1: Pass", "Test 900: Pass", "Test 1000: Pass", "Test 1200: Pass", "Test 1300: Pass",
                "Test 1: Pass", "Test 2900: Pass", "Test 3000: Pass", "Test 3200: Pass", "Test 3300: Pass", "End of self test log M9430A_selftest.txt" },
                Trx.SelfTestLog);
            // An unknown thermometer name reads -10.0.
            Assert.Equal(-10.0, m_receiver.GetTemperatorSensorShadowValue("FAN"));
        }

        [Fact]
        public void CapabilitiesAddShiftedIfDifsFromTheTemplateAndGateModelAndCalOptions()
        {
            // The two bands come back as DIFs after the extended one, sorted by start frequency
            // and named by the start in MHz padded to four digits.
            Module.SetFrequencyBandsWithShiftedIF(new[]
            {
                new ReceiverModule.FrequencyBandWithShiftedIF { startFreq = 2.4e9, stopFreq = 2.5e9, maxSpan = 20e6, ifOffset = 5e6 },
                new ReceiverModule.FrequencyBandWithShiftedIF { startFreq = 850e6, stopFreq = 900e6, maxSpan = 80e6, ifOffset = -5e6 },
            });
            HWCapabilitiesContainer caps = Capabilities("M9421A", "CAL");

            DifCapabilitiesContainer[] difs = caps.DifCapabilitiesContainer();
            Assert.Equal(new[] { "WBDIF_Extended", "WBDIF_Shifted_Freq0850", "WBDIF_Shifted_Freq2400" }, difs.Select(d => d.Name));
            Assert.Equal(new[] { 0.0, -5e6, 5e6 }, difs.Select(d => d.IFFreq));
            // Each band's max span is held to 40e6, so 80e6 gives 40e6 and 20e6 stays 20e6.
            Assert.Equal(new[] { 40e6, 40e6, 20e6 }, difs.Select(d => d.MaxIFBw));
            // A shifted DIF's max center frequency is its band's stop frequency; the extended DIF
            // gives 6e9 for this model.
            Assert.Equal(new[] { 6e9, 900e6, 2.5e9 }, difs.Select(d => d.MaxCenterFrequency));
            // For this model no DIF supports PXIe sync and MIMO is off.
            Assert.All(difs, d => Assert.False(d.SyncPXIeSupported));
            Assert.False(m_receiver.IsMimoSupported);
            // With CAL, this model reports three options and an internal reference.
            Assert.Equal(new[] { "BTS", "MSS", "HDX" }, caps.HwReportedOptions);
            Assert.Equal(new[] { FrequencyReferenceType.Internal }, caps.FreqRefCapabilities.RefFreqSource);
        }

        [Fact]
        public void IfBandwidthTablesPickNearestGaussianRoundFlatUpAndClampToTheirEnds()
        {
            Func<double, RBWType, string> lookup = (bw, type) =>
            {
                // The info starts at zero, so a failed lookup shows as "0 0 0".
                PimB2Receiver.IfBwInfo info = new PimB2Receiver.IfBwInfo(0, 0, 0);
                bool found = m_receiver.GetIfBwInfo(ref info, bw, type);
                return string.Format("{0} {1} {2} {3}", found, info.ifbw, info.coarseDec, info.fineDec);
            };

            // Gaussian takes the nearest table entry: 950 gives 910 and 3200 gives 3300. Below the
            // table it clamps to 1, and above it to 8e6.
            Assert.Equal("True 910 4 247", lookup(950, RBWType.Gaussian));
            Assert.Equal("True 3300 1 170", lookup(3200, RBWType.Gaussian));
            Assert.Equal("True 1 4095 255", lookup(0.5, RBWType.Gaussian));
            Assert.Equal("True 8000000 0 0", lookup(9e6, RBWType.Gaussian));
            // Flat rounds up: 950 gives 1000, and 7e6 gives the top 8e6 entry.
            Assert.Equal("True 1000 12 237", lookup(950, RBWType.Flat));
            Assert.Equal("True 8000000 0 0", lookup(7e6, RBWType.Flat));
            // Custom takes the nearest of its entries: 50e3 is 20e3 from 30e3 and 50e3 from 100e3,
            // so it gives 30e3; 70e3 gives 100e3.
            Assert.Equal("True 30000 0 36", lookup(50e3, RBWType.Custom));
            Assert.Equal("True 100000 0 9", lookup(70e3, RBWType.Custom));
            // AUTO has no table, so the lookup fails and the info stays zero. Worked: 1050
            // Gaussian gives (4 + 1) × (225 + 1) = 1130, and a video decimation of 9 is clamped to
            // 4, giving 4520.
            Assert.Equal("False 0 0 0", lookup(1e6, RBWType.AUTO));
            // (coarse + 1) * (fine + 1), times the video decimation clamped to 1..4.
            Assert.Equal(new[] { 5 * 226, 5 * 226 * 4, 1 }, new[] { m_receiver.PreviewIQDecRate(1050, RBWType.Gaussian, 0),
                m_receiver.PreviewIQDecRate(1050, RBWType.Gaussian, 9), m_receiver.PreviewIQDecRate(1e6, RBWType.AUTO, 1) });
        }

        [Fact]
        public void PreviewedIfBandwidthFollowsTheFilterTableThenTheFixedWideBands()
        {
            Func<double, RBWType, double> preview = (bw, type) =>
            {
                SacqResolvedSettings resolved = new SacqResolvedSettings();
                m_receiver.PreviewIQ(new FixedTunedAcquisitionParameters { IFBW = bw, FilterShape = type, AcquisitionPoints = 100 }, ref resolved);
                return resolved.IfBandwidth;
            };

            // At 1050, Gaussian resolves to the 1000 entry, Flat rounds up to 1100 and Custom goes
            // to its 30e3 entry.
            Assert.Equal(new[] { 1000.0, 1100.0, 30e3 }, new[] { RBWType.Gaussian, RBWType.Flat, RBWType.Custom }.Select(t => preview(1050, t)));
            // Above the filter's table (8 MHz, or 100 kHz for Custom): 10, 25 or 40 MHz.
            Assert.Equal(new[] { 10e6, 10e6, 25e6, 40e6 },
                new[] { preview(9e6, RBWType.Gaussian), preview(200e3, RBWType.Custom), preview(20e6, RBWType.Flat), preview(30e6, RBWType.Gaussian) });
        }

        [Fact]
        public void SimulateFromFileReadsOnePairPerLineAddsNoiseAndFallsBackToDummyData()
        {
            string file = Path.GetTempFileName();
            // Values come out in file order whether a pair sits on one line or is split over two,
            // and the blank line is skipped.
            File.WriteAllText(file, "3\n0.1 0.2\n\n0.3\n0.4\n0.5 0.6\n");
            IQSignal lines = Signal(3);
            IQSignal noisy = Signal(2);
            IQSignal missing = Signal(5);
            try
            {
                // Asking for 5 pairs from a file holding 3 returns 3.
                Assert.Equal(3, m_receiver.SimulateFromFile(lines, file, 5, 0.0, false));
                Assert.Equal(2, m_receiver.SimulateFromFile(noisy, file, 2, 1e6, true));
                // A missing file returns 0 and falls back to dummy data.
                Assert.Equal(0, m_receiver.SimulateFromFile(missing, file + ".none", 5, 1e6, false));
            }
            finally
            {
                File.Delete(file);
            }

            Assert.Equal(new[] { 0.1, 0.2, 0.3, 0.4, 0.5, 0.6 }, (double[])lines.Data.Buffer);
            // Noise is 0.7071 * sqrt(1 MHz) * 2e-8 V at most.
            Assert.All(((double[])noisy.Data.Buffer).Zip(new[] { 0.1, 0.2, 0.3, 0.4 }, (v, e) => Math.Abs(v - e)), d => Assert.InRange(d, 0.0, 1.5e-5));
            // With no offset, index 4 is the third pair's I, the same 0.707107 the dummy pattern
            // held after its two offset slots.
            Assert.Equal(0.707107, ((double[])missing.Data.Buffer)[4]);
        }

        [Fact]
        public void AbortIqPairRequestRoutesTheMimoSyncOfTheLastSetupThenIdles()
        {
            // A2 routing with connected modules 3 and 4; the preview fills the resolved settings
            // that the setup takes.
            FixedTunedAcquisitionParameters input = new FixedTunedAcquisitionParameters { CenterFrequency = 1e9, IFBW = 4e6, FilterShape = RBWType.Gaussian, AcquisitionPoints = 64,
                SyncRoute = SyncConfig.A2, SyncRouteConnectedModules = new[] { 3, 4 } };
            SacqResolvedSettings resolved = new SacqResolvedSettings();
            m_receiver.PreviewIQ(input, ref resolved);
            m_receiver.SetupIQPairs(input, resolved, new AbortHandler());

            // The abort applies the last setup's sync routing: PXIe sync on, trigger IO sync off,
            // the connected modules passed on, and multi-chassis set.
            m_receiver.AbortIQPairRequest();

            var digitizer = Module.Digitizer;
            Assert.True(digitizer.SyncPxieToSource);
            Assert.False(digitizer.SyncTrigIoToSource);
            Assert.Equal(new[] { 3, 4 }, digitizer.SyncConnectedModules);
            Assert.True(digitizer.SyncForMultipleChassis);
        }
    }
}
