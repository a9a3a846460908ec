/*
 * Exercises the receiver and source PIMs of a simulated transceiver built by PimB2ModuleUtility:
 * latches, test points, calibration files, alignments, MIMO settings and the chassis scan. The
 * transceiver, DeviceFinder's instrument list and the MIMO settings file are static or on disk, so
 * every test shares them. The constructor and Dispose reset all three to keep the tests
 * independent. Tests go through the PIMs, then look at the module underneath through the Module
 * property to see where each call landed: registers, cal models or the shared error log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.ModularInstruments;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Example;
using Agilent.ObtPhysics.ModuleDriver.Common;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.Physics;
using Agilent.SAPhysics.CRFSPlay;
using HADS.SigGen;
using Xunit;

namespace ObtPhysics.Tests
{
    public class ModuleUtilityTests : IDisposable
    {
        /// <summary>
        /// GetMimoConfig reads this path; the tests write it and Dispose deletes it.
        /// </summary>
        private static readonly string s_mimoFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight", "X-Series Instrument", "MimoConfig.xml");

        private PimB2Receiver m_receiver;
        private PimB2Source m_source;

        public ModuleUtilityTests()
        {
            // Clearing first drops any modules left by another test class, so CreatePimB2Modules
            // builds a fresh transceiver.
            PimB2ModuleUtility.ClearPimB2Modules();
            // The receiver and source addresses are given in simulation, and the two PIMs come
            // back through the out parameters.
            PimB2ModuleUtility.CreatePimB2Modules("PXI0::10-0.0::INSTR", "PXI0::11-0.0::INSTR", "Simulate=true", true, out m_receiver, out m_source);
            DeviceFinder.Instruments.Clear();
            // CreateDirectory does nothing if the folder exists, so tests can write the file
            // straight away.
            Directory.CreateDirectory(Path.GetDirectoryName(s_mimoFile));
        }

        public void Dispose()
        {
            PimB2ModuleUtility.ClearPimB2Modules();
            DeviceFinder.Instruments.Clear();
            // File.Delete does not throw for a missing file, so tests that never wrote it still
            // dispose cleanly.
            File.Delete(s_mimoFile);
        }

        private static Transceiver Module
        {
            // Both PIMs work on this one transceiver, which the tests inspect directly.
            get { return PimB2ModuleUtility.TransceiverObject; }
        }

        private static LatchBase Latch(IPimDiagAccess pim, string name)
        {
            // The cast to LatchBase gives the tests the Value and Lock members.
            return (LatchBase)pim.GetLatch(name);
        }

        [Fact]
        public void LatchesReadAndWriteWhatTheModuleHolds()
        {
            // Comparing the whole array pins the order as well as the names. No latch of the
            // Buffers group is among them.
            Assert.Equal(new[] { "UseCalDiskFile", "EnableTemperatureCorrections", "DebugTraceLevel", "RESET", "ENABLE", "MODE", "GAIN",
                "ATTEN_CTRL", "DacConstant-I", "DacConstant-Q", "BOARD_STATUS" }, m_receiver.GetSupportedLatchNames());
            // In simulation these two latches read 1 before any write.
            Assert.Equal(1UL, Latch(m_receiver, "BOARD_STATUS").Value);
            Assert.Equal(1UL, Latch(m_receiver, "EnableTemperatureCorrections").Value);

            Assert.True(m_source.GetLatch("DacConstant-I").Set(0x1234));
            Assert.True(m_source.GetLatch("MODE").Set(5));
            // Reading the register through the module service shows that the latch write reached
            // the register itself.
            Assert.Equal(0x1234L, Module.SourceModule.Service.ReadRegisterByName("Control", "DacConstant-I"));
            Assert.Equal(5UL, Latch(m_source, "MODE").Value);

            // An unknown latch name throws KeyNotFoundException rather than returning null.
            Assert.Throws<KeyNotFoundException>(() => m_receiver.GetLatch("NO_SUCH_LATCH"));
        }

        [Fact]
        public void TestPointsGiveEveryAnalogBusNodeWithItsReading()
        {
            IDictionary<string, double> points = m_receiver.GetAllTestPoints();
            // Keys and values come back in the same node order, each with its simulated reading.
            Assert.Equal(new[] { "+3V3_DIG", "+5V_ANA", "-5V_ANA", "+12V_IN", "TEMP_SENSE" }, points.Keys);
            Assert.Equal(new[] { 3.3, 5.0, -5.0, 12.0, 0.75 }, points.Values);
            Assert.Equal(-5.0, m_source.MeasureTestPoint("-5V_ANA"));
        }

        [Fact]
        public void CalFilesAreMappedAddressedWrittenClearedAndReadBack()
        {
            // The map is keyed by file id, and GetCalFileIds lists the same ids in ascending order
            // for base 1000 and prefix "Src".
            Assert.Equal("Src_IQMap_IQPhase", m_source.GetCalFileMap(1000, "Src")[1302]);
            Assert.Equal(new[] { 1101, 1201, 1301, 1302, 1501, 1601, 1701, 1801, 1901, 2201, 2301 }, m_source.GetCalFileIds(1000, "Src"));
            // From here file 302 is used, where the map above listed 1302 under base 1000.
            Assert.Equal(16, m_source.GetCalFileSize(302));

            // Write keeps the table, Clear zeroes it and Read restores what was written, so entry
            // 5 goes 1.5, then 0.0, then 1.5.
            Assert.True(m_source.SetCalFileValue(302, 5, 1.5));
            m_source.WriteCalFile(302);
            m_source.ClearCalFile(302);
            double value;
            Assert.True(m_source.GetCalFileValue(302, 5, out value));
            Assert.Equal(0.0, value);

            m_source.ReadCalFile(302);
            m_source.GetCalFileValue(302, 5, out value);
            Assert.Equal(1.5, value);
            // No cal model is left selected after these calls.
            Assert.DoesNotContain(Module.SourceModule.CalModel, m => m.Selected);
        }

        [Fact]
        public void AlignmentRunsStampsTheModelAndStoresItsResults()
        {
            // With false, index 7 names RfResponseCal; with true the list has 12 entries.
            Assert.Equal("RfResponseCal", m_receiver.GetAlignments(false)[7]);
            Assert.Equal(12, m_receiver.GetAlignments(true).Count);
            // The temperature and a file 701 value are set before the run, so the run can be seen
            // to stamp the temperature and store the table.
            Module.ReceiverModule.Temperature = 31.5;
            m_receiver.SetCalFileValue(701, 3, 0.25);
            // The time taken before the run lets the stamp be checked as no earlier than the
            // start.
            DateTime before = DateTime.Now;

            Assert.True(m_receiver.RunSingleAlignment(7, 0));

            double temperature;
            DateTime time;
            m_receiver.GetTimeandTemperatureOfAlignment(7, out temperature, out time);
            Assert.Equal(31.5, temperature);
            Assert.True(time >= before);
            // The 0.25 surviving the reload shows that the alignment stored the table.
            m_receiver.ReloadCalData();
            double value;
            m_receiver.GetCalFileValue(701, 3, out value);
            Assert.Equal(0.25, value);
            // The run logs "Aligning" plus the alignment name to the shared HadsErrorBuilder.
            Assert.Equal("Aligning RfResponseCal", HadsErrorBuilder.Instance.Entries.Last().Message);
        }

        [Fact]
        public void MimoConfigComesFromTheSettingsFileOrDefaults()
        {
            // With no file, the defaults are: MIMO off, chassis 1 and a receiver latency of
            // 0.54e-6.
            File.Delete(s_mimoFile);
            MimoConfig defaults = PimB2ModuleUtility.GetMimoConfig();
            Assert.False(defaults.MIMOModeFlag);
            Assert.Equal(1, defaults.MIMOChassisNumber);
            Assert.Equal(0.54e-6, defaults.MultipleChassisReceiverLatency);

            // The file overrides only the elements it holds; the receiver latency is absent, so it
            // keeps its default.
            File.WriteAllText(s_mimoFile, "<MimoConfig><MIMOModeFlag>true</MIMOModeFlag><MIMOChassisNumber>3</MIMOChassisNumber>"
                + "<MultipleChassisSourceLatency>1E-06</MultipleChassisSourceLatency></MimoConfig>");
            MimoConfig config = PimB2ModuleUtility.GetMimoConfig();
            Assert.True(config.MIMOModeFlag);
            Assert.Equal(3, config.MIMOChassisNumber);
            Assert.Equal(1e-6, config.MultipleChassisSourceLatency);
            Assert.Equal(0.54e-6, config.MultipleChassisReceiverLatency);
        }

        [Fact]
        public void HostHandsTheMimoSettingsToThePims()
        {
            File.WriteAllText(s_mimoFile, "<MimoConfig><MIMOModeFlag>true</MIMOModeFlag><MultipleChassisSourceLatency>2.5E-07</MultipleChassisSourceLatency>"
                + "<MultipleChassisReceiverLatency>7.5E-07</MultipleChassisReceiverLatency></MimoConfig>");
            // A reference PIM in simulation, to receive the settings along with the two PIMs.
            var reference = new PimM9300aReference("PXI0::12-0.0::INSTR", true, true);
            // After the hand-over, all three report MIMO support and the receiver takes the file's
            // receiver latency.
            Program.HandOverMimoConfig(PimB2ModuleUtility.GetMimoConfig(), reference, m_source, m_receiver);
            Assert.True(reference.IsMimoSupported && m_source.IsMimoSupported && m_receiver.IsMimoSupported);
            Assert.Equal(7.5e-7, m_receiver.SyncMultipleChassisLatency);

            // A multi-chassis master moves its baseband by half the file's source latency.
            m_source.Open();
            m_source.Initialize();
            // PlayArb with extend-oscillator sync and a single CW step is enough to drive the
            // signal generation setup.
            var config = new CRFSPlayParameters { OperatingMode = CRFSOperatingMode.PlayArb, SyncRoute = SyncConfig.ExtendOscillator, SyncRouteGroup = SyncRouteGroup.Group1 };
            config.TimeStepData.Add(new TimeStepData { WaveformType = CRFSWaveformType.Cw, Frequency = 1e9, Amplitude = -10, RFOutputOn = true });
            m_source.InitiateSignalGeneration(config, new AbortHandler());
            m_source.SetupSignalGeneration();
            m_source.Shutdown();
            // Worked: the file's 2.5e-7 source latency halved is 1.25e-7, compared to 12 places.
            Assert.Equal(1.25e-7, Module.SourceModule.BBG.BasebandDelay, 12);
        }

        [Fact]
        public void ChassisScanGivesTheOneChassisFound()
        {
            // The two entries differ in resource form and device id; only the second is taken as
            // the chassis.
            DeviceFinder.Instruments.Add(new FoundDevice { ResourceName = "PXI0::10-0.0::INSTR", DeviceId = "15BC:1234" });
            DeviceFinder.Instruments.Add(new FoundDevice { ResourceName = "PXI15::0::0::INSTR", DeviceId = "15BC:123C" });
            Assert.Equal("PXI15::0::0::INSTR", PimB2ModuleUtility.GetChassisAddress());
        }

        [Fact]
        public void GetLatchesSkipsBuffersAndSplitsMultiFieldRegisters()
        {
            Dictionary<LatchDef, IPimLatchAccess> latches = null;
            // The dictionary starts null and is filled through ref, keyed by latch definition.
            Module.ReceiverModule.GetLatches(ref latches);
            Dictionary<string, LatchDef> defs = latches.Keys.ToDictionary(k => k.Name);

            // Latches of the Buffers group are left out.
            Assert.DoesNotContain(latches.Keys, k => k.GroupName == "Buffers");
            Assert.Equal(LatchType.Software, defs["UseCalDiskFile"].LatchType);
            Assert.Equal(LatchType.Register, defs["ATTEN_CTRL"].LatchType);
            Assert.Equal(LatchAccessType.Read | LatchAccessType.Write, defs["ATTEN_CTRL"].AccessType);
            Assert.Equal(LatchAccessType.Read, defs["BOARD_STATUS"].AccessType);
            LatchDef gain = defs["GAIN"];
            // GAIN is a bit field of MAIN_CTRL that starts at bit 5 and is 8 bits wide.
            Assert.Equal(new object[] { LatchType.BitField, "MAIN_CTRL", 5, 8 }, new object[] { gain.LatchType, gain.RegisterName, gain.StartBit, gain.NumBits });
        }

        [Fact]
        public void BitFieldWriteChangesOnlyItsField()
        {
            // RESET sets bit 0 of MAIN_CTRL first, so the GAIN write can be seen to keep other
            // bits.
            Latch(m_receiver, "RESET").Set(1);
            // 0x1FF has nine bits, and only the low eight fit the field, so GAIN reads back 0xFF.
            Latch(m_receiver, "GAIN").Set(0x1FF);
            Assert.Equal(0xFFUL, Latch(m_receiver, "GAIN").Value);
            // Worked: 0xFF shifted left by 5 is 0x1FE0, and OR with the RESET bit gives 0x1FE1.
            Assert.Equal((0xFFL << 5) | 1, Module.ReceiverModule.Service.ReadRegisterByName("Control", "MAIN_CTRL"));
        }

        [Fact]
        public void LockedLatchesSkipTheWriteAndStillReportSuccess()
        {
            IModuleService service = Module.ReceiverModule.Service;
            // The same lock rule is checked on each of the three latches.
            foreach (string name in new[] { "ATTEN_CTRL", "ENABLE", "DebugTraceLevel" })
            {
                LatchBase latch = Latch(m_receiver, name);
                latch.Lock = true;
                // A locked latch returns true from Set but keeps its value at 0; unlocked, the
                // write goes through.
                Assert.True(latch.Set(1));
                Assert.Equal(0UL, latch.Value);
                latch.Lock = false;
                Assert.True(latch.Set(1));
                Assert.Equal(1UL, latch.Value);
            }

            // Locking the register through the service shows up as Lock on the latch mapped to it.
            service.LockRegisterByName("Control", "DacConstant-Q");
            Assert.True(Latch(m_receiver, "DacConstant-Q").Lock);
        }

        [Fact]
        public void BufferWritesSucceedOnlyWhenLocked()
        {
            LatchBase latch = Latch(m_source, "ATTEN_CTRL");
            // Array Set and Get both fail on an unlocked latch, and Set succeeds once it is
            // locked.
            Assert.False(latch.Set(new ulong[] { 1, 2 }));
            Assert.False(latch.Get(new ulong[2]));
            latch.Lock = true;
            Assert.True(latch.Set(new ulong[] { 1, 2 }));
        }

        [Fact]
        public void CalFileRangesMapFlatIndexesAndAReversedRangeIsRefused()
        {
            // Three values go to flat indexes 5 to 7, so the range end is exclusive, and receiver
            // file 401 maps flat index 7 to row 7, column 0.
            Assert.True(m_receiver.SetCalFileRangeValue(401, 5, 8, new[] { 1.0, 2.0, 3.0 }));
            double value;
            Module.ReceiverModule.CalModel.GetTableData(401, 7, 0, out value);
            Assert.Equal(3.0, value);
            // Source file 101 maps flat index 4 to row 2, column 0, so the flat index follows the
            // table's row width. Reading 2 to 5 gives the untouched 0.0, then 4.0 and 5.0.
            Assert.True(m_source.SetCalFileRangeValue(101, 3, 5, new[] { 4.0, 5.0 }));
            double[] values;
            Assert.True(m_source.GetCalFileRangeValue(101, 2, 5, out values));
            Assert.Equal(new[] { 0.0, 4.0, 5.0 }, values);
            Module.SourceModule.CalModel.GetTableData(101, 2, 0, out value);
            Assert.Equal(5.0, value);

            // A reversed range with no values is accepted by Set, while Get on it throws
            // OverflowException.
            Assert.True(m_source.SetCalFileRangeValue(101, 5, 3, new double[0]));
            Assert.Throws<OverflowException>(() => m_source.GetCalFileRangeValue(101, 5, 3, out values));
        }

        [Fact]
        public void CalFileAllGoesToTheDiskFileWhichIsReadOnlyWhenTheLatchSaysSo()
        {
            m_receiver.SetCalFileValue(101, 0, 7.0);
            m_receiver.SetCalFileValue(1401, 0, 8.0);
            // The id -1 writes all files, which goes to the disk file; both values are then
            // cleared in memory.
            m_receiver.WriteCalFile(-1);
            m_receiver.ClearCalFile(101);
            m_receiver.ClearCalFile(1401);
            m_receiver.WriteCalFile(9901);

            // While UseCalDiskFile is 0, reading all leaves file 1401 at its cleared 0.0.
            m_receiver.ReadCalFile(-1);
            double value;
            m_receiver.GetCalFileValue(1401, 0, out value);
            Assert.Equal(0.0, value);

            // With the latch at 1, the same read brings back both values from the disk file.
            m_receiver.GetLatch("UseCalDiskFile").Set(1);
            m_receiver.ReadCalFile(-1);
            m_receiver.GetCalFileValue(1401, 0, out value);
            Assert.Equal(8.0, value);
            m_receiver.GetCalFileValue(101, 0, out value);
            Assert.Equal(7.0, value);
            Assert.DoesNotContain(Module.ReceiverModule.CalModel, m => m.Selected);
        }

        [Fact]
        public void AlignmentWithUnknownIdIsRecordedAndGivesFalse()
        {
            // Source alignment id 4 is unknown. The run returns false and logs an AlignmentError
            // entry, and the stamp reads -999 and DateTime.MinValue.
            Assert.False(m_source.RunSingleAlignment(4, 0));
            HadsErrorBuilder.Entry entry = HadsErrorBuilder.Instance.Entries.Last();
            Assert.Equal(ReportEnumType.AlignmentError, entry.Report);
            Assert.Equal("No alignment with id 4", entry.Message);

            double temperature;
            DateTime time;
            m_source.GetTimeandTemperatureOfAlignment(4, out temperature, out time);
            Assert.Equal(-999.0, temperature);
            Assert.Equal(DateTime.MinValue, time);
        }

        [Fact]
        public void AlignmentExceptionFromTheEventIsThrownAfterHandlersAreDetached()
        {
            Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common.Calibration cal = Module.GetCalibrationObject();
            InvalidOperationException cause = new InvalidOperationException("LO unlocked");
            // The handler raises the alignment exception from inside the status event.
            EventHandler<StatusEventArgs> fail = (s, e) => cal.RaiseAlignmentException(new AlignExceptionStatusEventArgs { Message = "align failed", Exception = cause });
            cal.AlignmentStatus += fail;

            // The run throws a plain Exception that carries the event's message and has the cause
            // as its InnerException.
            Exception ex = Assert.Throws<Exception>(() => m_source.RunSingleAlignment(3, 0));

            cal.AlignmentStatus -= fail;
            Assert.Equal("align failed", ex.Message);
            Assert.Same(cause, ex.InnerException);
            int entries = HadsErrorBuilder.Instance.Entries.Count;
            // A status event after the throw adds no log entry, so the PIM's handlers were
            // detached. The next run still succeeds.
            cal.RaiseAlignmentStatus(new StatusEventArgs { StatusMessage = "late" });
            Assert.Equal(entries, HadsErrorBuilder.Instance.Entries.Count);
            Assert.True(m_source.RunSingleAlignment(3, 0));
        }

        [Fact]
        public void VerificationStoresNothing()
        {
            m_source.SetCalFileValue(501, 0, 2.0);
            // With -1 as the second argument nothing is stored, so the 2.0 is gone after the
            // reload.
            Assert.True(m_source.RunSingleAlignment(5, -1));
            m_source.ReloadCalData();
            double value;
            m_source.GetCalFileValue(501, 0, out value);
            Assert.Equal(0.0, value);
        }

        [Fact]
        public void UnreadableMimoFileGivesDefaults()
        {
            // A chassis number that is not an integer makes the file unreadable, and the default
            // of 1 is used.
            File.WriteAllText(s_mimoFile, "<MimoConfig><MIMOChassisNumber>three</MIMOChassisNumber></MimoConfig>");
            Assert.Equal(1, PimB2ModuleUtility.GetMimoConfig().MIMOChassisNumber);
        }

        [Fact]
        public void ChassisScanGivesEmptyForNoneOrSeveral()
        {
            // A TCPIP resource is not counted even with the chassis device id, and two PXI chassis
            // also give empty.
            DeviceFinder.Instruments.Add(new FoundDevice { ResourceName = "TCPIP0::chassis::INSTR", DeviceId = "15BC:123C" });
            Assert.Equal(string.Empty, PimB2ModuleUtility.GetChassisAddress());
            DeviceFinder.Instruments.Add(new FoundDevice { ResourceName = "PXI15::0::0::INSTR", DeviceId = "15BC:123C" });
            DeviceFinder.Instruments.Add(new FoundDevice { ResourceName = "PXI16::0::0::INSTR", DeviceId = "15BC:123C" });
            Assert.Equal(string.Empty, PimB2ModuleUtility.GetChassisAddress());
        }
    }
}
