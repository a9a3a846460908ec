// Stand-in for the transceiver module driver (the namespaces under Agilent.ObtPhysics.ModuleDriver
// other than ModuleDriver itself): a simulated transceiver with only the members the driver uses.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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

    /// <summary>
    /// The service access of a module: registers, bit fields, software latches, the analog test
    /// bus and the FPGAs.
    /// </summary>
    public interface IModuleService
    {
        string GetRegisterGroups();
        string GetRegisterNames(string groupName);
        string GetRegisterDefinition(string groupName, string registerName);
        long ReadRegisterByName(string groupName, string registerName);
        void WriteRegisterByName(string groupName, string registerName, long value, bool ignoreLock);
        bool RegisterLockedByName(string groupName, string registerName);
        void LockRegisterByName(string groupName, string registerName);
        void UnlockRegisterByName(string groupName, string registerName);
        long ReadField(string groupName, string registerName, string fieldName);
        void WriteField(string groupName, string registerName, string fieldName, long value);
        bool FieldLocked(string groupName, string registerName, string fieldName);
        void LockField(string groupName, string registerName, string fieldName);
        void UnlockField(string groupName, string registerName, string fieldName);
        string GetSoftwareLatchNames();
        long ReadSoftwareLatchValue(string latchName);
        void WriteSoftwareLatchValue(string latchName, long value, bool ignoreLock);
        bool GetSoftwareLatchLockStatus(string latchName);
        void SetSoftwareLatchLockStatus(string latchName, bool locked);
        string GetABusNodeNames();
        double[] MeasureABus(string nodeName, int settleTimeUs, int numReadings, int delayUs, int numAverages);
        string GetFpgaVersion(int boardIndex);
        void ProgramFpga(int boardIndex, string fileName, bool verifyOnly,
            Agilent.ModularInstruments.FpgaUpdateOptionEnum updateOption, bool reset);
    }

    /// <summary>
    /// The simulated module service. Registers, fields and software latches are filled from the
    /// small register table below; every write is kept and read back.
    /// </summary>
    public class SimulatedModuleService : IModuleService
    {
        private class FieldEntry
        {
            public string Name;
            public int StartBit;
            public int NumBits;
            public bool Locked;
        }

        private class RegisterEntry
        {
            public string Group;
            public string Name;
            public int Address;
            public int ChipSelect;
            public string Access;
            public List<FieldEntry> Fields = new List<FieldEntry>();
            public long Value;
            public bool Locked;

            public int Width
            {
                get { return Fields.Max(f => f.StartBit + f.NumBits); }
            }
        }

        private class SoftwareLatch
        {
            public long Value;
            public bool Locked;
        }

        // Group, register, address, chip select, access (latch access names joined by '|'),
        // initial value, then the fields as (name, start bit, bit count). MAIN_CTRL is the
        // register with several named fields.
        private static readonly object[][] s_registerTable =
        {
            new object[] { "Control", "MAIN_CTRL", 0x0000, 1, "Read|Write", 0L,
                new object[] { "RESET", 0, 1, "ENABLE", 1, 1, "MODE", 2, 3, "GAIN", 5, 8 } },
            new object[] { "Control", "ATTEN_CTRL", 0x0004, 1, "Read|Write", 0L,
                new object[] { "ATTEN", 0, 6 } },
            new object[] { "Control", "DacConstant-I", 0x0010, 2, "Read|Write", 0L,
                new object[] { "DAC_I", 0, 16 } },
            new object[] { "Control", "DacConstant-Q", 0x0014, 2, "Read|Write", 0L,
                new object[] { "DAC_Q", 0, 16 } },
            new object[] { "Status", "BOARD_STATUS", 0x0100, 3, "Read", 1L,
                new object[] { "STATUS", 0, 32 } },
            new object[] { "Buffers", "CAPTURE_BUFFER", 0x1000, 4, "Read|Write", 0L,
                new object[] { "DATA", 0, 32 } },
        };

        private static readonly string[] s_softwareLatchNames =
        {
            "UseCalDiskFile", "EnableTemperatureCorrections", "DebugTraceLevel"
        };

        private static readonly long[] s_softwareLatchDefaults = { 0, 1, 0 };

        private static readonly string[] s_aBusNodeNames = { "+3V3_DIG", "+5V_ANA", "-5V_ANA", "+12V_IN", "TEMP_SENSE" };
        private static readonly double[] s_aBusNodeVolts = { 3.3, 5.0, -5.0, 12.0, 0.75 };

        private static readonly int[] s_fpgaBoards = { 0, 1, 2, 3, 256 };
        private static readonly string[] s_fpgaVersions = { "2.1.0", "1.4.2", "1.1.0", "1.0.3", "3.0.1" };

        private readonly List<RegisterEntry> m_registers = new List<RegisterEntry>();
        private readonly Dictionary<string, SoftwareLatch> m_softwareLatches = new Dictionary<string, SoftwareLatch>();
        private readonly Dictionary<int, string> m_fpgaVersions = new Dictionary<int, string>();
        private readonly Dictionary<int, string> m_programmedFpgaFiles = new Dictionary<int, string>();

        public SimulatedModuleService()
        {
            foreach (object[] row in s_registerTable)
            {
                RegisterEntry reg = new RegisterEntry
                {
                    Group = (string)row[0],
                    Name = (string)row[1],
                    Address = (int)row[2],
                    ChipSelect = (int)row[3],
                    Access = (string)row[4],
                    Value = (long)row[5]
                };
                object[] fields = (object[])row[6];
                for (int i = 0; i < fields.Length; i += 3)
                {
                    reg.Fields.Add(new FieldEntry { Name = (string)fields[i], StartBit = (int)fields[i + 1], NumBits = (int)fields[i + 2] });
                }
                m_registers.Add(reg);
            }
            for (int i = 0; i < s_softwareLatchNames.Length; i++)
            {
                m_softwareLatches.Add(s_softwareLatchNames[i], new SoftwareLatch { Value = s_softwareLatchDefaults[i] });
            }
            for (int i = 0; i < s_fpgaBoards.Length; i++)
            {
                m_fpgaVersions.Add(s_fpgaBoards[i], s_fpgaVersions[i]);
            }
        }

        public string GetRegisterGroups()
        {
            return string.Join(",", m_registers.Select(r => r.Group).Distinct());
        }

        /// <summary>
        /// "name,address;name,address;..." for the registers of the group.
        /// </summary>
        public string GetRegisterNames(string groupName)
        {
            List<RegisterEntry> regs = m_registers.Where(r => r.Group == groupName).ToList();
            if (regs.Count == 0)
            {
                throw new ArgumentException("Unknown register group: " + groupName);
            }
            return string.Join(";", regs.Select(r => string.Format("{0},0x{1:X4}", r.Name, r.Address)));
        }

        /// <summary>
        /// "chipSelect,access;field,startBit,numBits;..." for one register.
        /// </summary>
        public string GetRegisterDefinition(string groupName, string registerName)
        {
            RegisterEntry reg = FindRegister(groupName, registerName);
            StringBuilder sb = new StringBuilder();
            sb.Append(reg.ChipSelect).Append(',').Append(reg.Access);
            foreach (FieldEntry f in reg.Fields)
            {
                sb.Append(';').Append(f.Name).Append(',').Append(f.StartBit).Append(',').Append(f.NumBits);
            }
            return sb.ToString();
        }

        public long ReadRegisterByName(string groupName, string registerName)
        {
            return FindRegister(groupName, registerName).Value;
        }

        public void WriteRegisterByName(string groupName, string registerName, long value, bool ignoreLock)
        {
            RegisterEntry reg = FindRegister(groupName, registerName);
            if (reg.Locked && !ignoreLock)
            {
                return;
            }
            reg.Value = value & Mask(reg.Width);
        }

        public bool RegisterLockedByName(string groupName, string registerName)
        {
            return FindRegister(groupName, registerName).Locked;
        }

        public void LockRegisterByName(string groupName, string registerName)
        {
            FindRegister(groupName, registerName).Locked = true;
        }

        public void UnlockRegisterByName(string groupName, string registerName)
        {
            FindRegister(groupName, registerName).Locked = false;
        }

        public long ReadField(string groupName, string registerName, string fieldName)
        {
            RegisterEntry reg = FindRegister(groupName, registerName);
            FieldEntry field = FindField(reg, fieldName);
            return (reg.Value >> field.StartBit) & Mask(field.NumBits);
        }

        /// <summary>
        /// A write to a locked field, or to a field of a locked register, is ignored.
        /// </summary>
        public void WriteField(string groupName, string registerName, string fieldName, long value)
        {
            RegisterEntry reg = FindRegister(groupName, registerName);
            FieldEntry field = FindField(reg, fieldName);
            if (reg.Locked || field.Locked)
            {
                return;
            }
            long mask = Mask(field.NumBits) << field.StartBit;
            reg.Value = (reg.Value & ~mask) | ((value << field.StartBit) & mask);
        }

        public bool FieldLocked(string groupName, string registerName, string fieldName)
        {
            return FindField(FindRegister(groupName, registerName), fieldName).Locked;
        }

        public void LockField(string groupName, string registerName, string fieldName)
        {
            FindField(FindRegister(groupName, registerName), fieldName).Locked = true;
        }

        public void UnlockField(string groupName, string registerName, string fieldName)
        {
            FindField(FindRegister(groupName, registerName), fieldName).Locked = false;
        }

        public string GetSoftwareLatchNames()
        {
            return string.Join(",", m_softwareLatches.Keys);
        }

        public long ReadSoftwareLatchValue(string latchName)
        {
            return FindSoftwareLatch(latchName).Value;
        }

        public void WriteSoftwareLatchValue(string latchName, long value, bool ignoreLock)
        {
            SoftwareLatch latch = FindSoftwareLatch(latchName);
            if (latch.Locked && !ignoreLock)
            {
                return;
            }
            latch.Value = value;
        }

        public bool GetSoftwareLatchLockStatus(string latchName)
        {
            return FindSoftwareLatch(latchName).Locked;
        }

        public void SetSoftwareLatchLockStatus(string latchName, bool locked)
        {
            FindSoftwareLatch(latchName).Locked = locked;
        }

        public string GetABusNodeNames()
        {
            return string.Join(",", s_aBusNodeNames);
        }

        /// <summary>
        /// Returns numReadings readings of the node's nominal voltage.
        /// </summary>
        public double[] MeasureABus(string nodeName, int settleTimeUs, int numReadings, int delayUs, int numAverages)
        {
            int index = Array.IndexOf(s_aBusNodeNames, nodeName);
            if (index < 0)
            {
                throw new ArgumentException("Unknown analog bus node: " + nodeName);
            }
            if (numReadings < 1)
            {
                throw new ArgumentOutOfRangeException("numReadings");
            }
            double[] result = new double[numReadings];
            for (int i = 0; i < numReadings; i++)
            {
                result[i] = s_aBusNodeVolts[index];
            }
            return result;
        }

        /// <summary>
        /// An unknown board index has no FPGA and gives an empty string.
        /// </summary>
        public string GetFpgaVersion(int boardIndex)
        {
            string version;
            return m_fpgaVersions.TryGetValue(boardIndex, out version) ? version : string.Empty;
        }

        public void ProgramFpga(int boardIndex, string fileName, bool verifyOnly,
            Agilent.ModularInstruments.FpgaUpdateOptionEnum updateOption, bool reset)
        {
            if (!m_fpgaVersions.ContainsKey(boardIndex))
            {
                throw new ArgumentOutOfRangeException("boardIndex", boardIndex, "No FPGA on this board");
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("FPGA image not found", fileName);
            }
            if (!verifyOnly)
            {
                m_programmedFpgaFiles[boardIndex] = fileName;
            }
        }

        /// <summary>
        /// The image last programmed into the board's FPGA, or null.
        /// </summary>
        public string ProgrammedFpgaFile(int boardIndex)
        {
            string fileName;
            return m_programmedFpgaFiles.TryGetValue(boardIndex, out fileName) ? fileName : null;
        }

        private RegisterEntry FindRegister(string groupName, string registerName)
        {
            RegisterEntry reg = m_registers.FirstOrDefault(r => r.Group == groupName && r.Name == registerName);
            if (reg == null)
            {
                throw new ArgumentException(string.Format("Unknown register {0}/{1}", groupName, registerName));
            }
            return reg;
        }

        private static FieldEntry FindField(RegisterEntry reg, string fieldName)
        {
            // A register with a single field is reached with that field's name or with none.
            FieldEntry field = reg.Fields.FirstOrDefault(f => f.Name == fieldName);
            if (field == null && string.IsNullOrEmpty(fieldName) && reg.Fields.Count == 1)
            {
                field = reg.Fields[0];
            }
            if (field == null)
            {
                throw new ArgumentException(string.Format("Unknown field {0} of register {1}", fieldName, reg.Name));
            }
            return field;
        }

        private SoftwareLatch FindSoftwareLatch(string latchName)
        {
            SoftwareLatch latch;
            if (!m_softwareLatches.TryGetValue(latchName, out latch))
            {
                throw new ArgumentException("Unknown software latch: " + latchName);
            }
            return latch;
        }

        private static long Mask(int numBits)
        {
            return numBits >= 64 ? -1L : (1L << numBits) - 1;
        }
    }
}

namespace Agilent.ModularInstruments
{
    /// <summary>
    /// A module of the transceiver as the driver's utilities reach it.
    /// </summary>
    public interface IModule
    {
        Agilent.ObtPhysics.ModuleDriver.Common.IModuleService Service { get; }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Common
{
    using Agilent.ModularInstruments.Trigger;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;

    /// <summary>
    /// What the receiver and source modules share: registers, latches, calibration tables and
    /// alignments.
    /// </summary>
    public abstract class CommonParentModule : AbstractCoreModule, Agilent.ModularInstruments.IModule
    {
        private readonly global::Agilent.ObtPhysics.ModuleDriver.Common.SimulatedModuleService m_service =
            new global::Agilent.ObtPhysics.ModuleDriver.Common.SimulatedModuleService();
        private readonly List<ICoreTrigger> m_triggers = new List<ICoreTrigger>();
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        protected CommonParentModule(Transceiver transceiver)
        {
            TransceiverModule = transceiver;
            ErrorLog = new ModuleErrorLog();
            CalModel = new CalModelCollection(this);
            RecordingControl = new ModuleRecordingControl();
            Temperature = 25.0;
        }

        public Transceiver TransceiverModule { get; private set; }

        public global::Agilent.ObtPhysics.ModuleDriver.Common.IModuleService Service
        {
            get { return m_service; }
        }

        /// <summary>
        /// Construction errors and warnings that were put there.
        /// </summary>
        public ModuleErrorLog ErrorLog { get; private set; }

        /// <summary>
        /// The calibration models (alignments) of the module with their tables.
        /// </summary>
        public CalModelCollection CalModel { get; private set; }

        public ModuleRecordingControl RecordingControl { get; private set; }

        public string ModelNumber
        {
            get { return TransceiverModule.ModelNumber; }
        }

        public string SerialNumber
        {
            get { return TransceiverModule.SerialNumber; }
        }

        /// <summary>
        /// The module's temperature sensor in degrees Celsius.
        /// </summary>
        public double Temperature { get; set; }

        /// <summary>
        /// The number of trigger lines the module has (the receiver's two by default).
        /// </summary>
        protected virtual int TriggerLineCount
        {
            get { return 2; }
        }

        /// <summary>
        /// The module's trigger lines, created as they are first asked for.
        /// </summary>
        public IList<ICoreTrigger> Triggers
        {
            get
            {
                EnsureTriggers(TriggerLineCount);
                return m_triggers.AsReadOnly();
            }
        }

        public ICoreTrigger GetTrigger(int index)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            EnsureTriggers(index + 1);
            return m_triggers[index];
        }

        public override long ReadSoftwareLatchValue(string latchName)
        {
            return Service.ReadSoftwareLatchValue(latchName);
        }

        /// <summary>
        /// The simulated module keeps each setting as it is written, so there is nothing to send.
        /// </summary>
        public virtual void Apply(bool force = false)
        {
        }

        /// <summary>
        /// Records a wait for a module event into the recording, while recording is on.
        /// </summary>
        public void RegisterRecordingWaitForEvent(ModuleEvent moduleEvent, int instance = 0)
        {
            RecordingControl.AddStep("WaitForEvent:" + moduleEvent + ":" + instance);
        }

        public void SetValue(string key, string value)
        {
            m_values[key] = value;
        }

        /// <summary>
        /// A key that was never set gives an empty string.
        /// </summary>
        public string GetValue(string key)
        {
            string value;
            return m_values.TryGetValue(key, out value) ? value : string.Empty;
        }

        public virtual void Close()
        {
            RecordingControl.Abort();
        }

        private void EnsureTriggers(int count)
        {
            while (m_triggers.Count < count)
            {
                m_triggers.Add(new CoreTrigger((global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.LogicalTrigger)m_triggers.Count));
            }
        }
    }

    /// <summary>
    /// The error log of a module: what went wrong while it was built.
    /// </summary>
    public class ModuleErrorLog
    {
        public ModuleErrorLog()
        {
            ErrorList = new List<ErrorLogItem>();
        }

        public List<ErrorLogItem> ErrorList { get; private set; }
        public bool FpgaVersionMismatch { get; set; }
        public bool OFCalDataMissingFromEE { get; set; }
    }

    /// <summary>
    /// The recording of a module: steps written while Record is on are replayed by Start.
    /// </summary>
    public class ModuleRecordingControl
    {
        private readonly List<string> m_steps = new List<string>();
        // What each step does again when the stream plays it (null for a step with no setting).
        private readonly List<Action> m_replays = new List<Action>();
        private bool m_running;
        private int m_iterations;
        private int m_loopCount;
        private bool m_waitForArm;
        private int m_mainSectionIndex;
        private int m_loopbackSectionIndex;
        private int m_endSectionIndex;

        public bool Record { get; set; }

        /// <summary>
        /// Raised by Start, for the module's own answer to a started stream.
        /// </summary>
        internal event EventHandler Started;

        public void Clear()
        {
            m_steps.Clear();
            m_replays.Clear();
            m_mainSectionIndex = 0;
            m_loopbackSectionIndex = 0;
            m_endSectionIndex = 0;
        }

        public void Wait(double seconds)
        {
            AddStep("Wait:" + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public void SetMainSectionIndex()
        {
            m_mainSectionIndex = m_steps.Count;
        }

        public void SetLoopbackSectionIndex()
        {
            m_loopbackSectionIndex = m_steps.Count;
        }

        public void SetEndSectionIndex()
        {
            m_endSectionIndex = m_steps.Count;
        }

        public void Start(int loopCount, bool waitForArm)
        {
            Start(1, loopCount, waitForArm);
        }

        public void Start(int iterations, int loopCount, bool waitForArm)
        {
            m_iterations = iterations;
            m_loopCount = loopCount;
            m_waitForArm = waitForArm;
            m_running = true;
            // The stream plays its recorded settings from the start up to its first wait for an
            // event (the first step's trigger), where it stays.
            for (int i = 0; i < m_steps.Count && !m_steps[i].StartsWith("WaitForEvent:", StringComparison.Ordinal); i++)
            {
                if (m_replays[i] != null)
                {
                    m_replays[i]();
                }
            }
            EventHandler started = Started;
            if (started != null)
            {
                started(this, EventArgs.Empty);
            }
        }

        public void Abort()
        {
            m_running = false;
        }

        /// <summary>
        /// The simulated recording has nothing to wait for: it ends at once, reporting the
        /// recorded steps as frames and no errors.
        /// </summary>
        public void WaitUntilFinished(int timeoutMs, out int frames, out int errors)
        {
            frames = m_running ? m_steps.Count : 0;
            errors = 0;
            m_running = false;
        }

        internal void AddStep(string step, Action replay = null)
        {
            if (Record)
            {
                m_steps.Add(step);
                m_replays.Add(replay);
            }
        }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common
{
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;

    /// <summary>
    /// The alignment engine of the transceiver; it reports through its events.
    /// </summary>
    public class Calibration
    {
        public event EventHandler<StatusEventArgs> AlignmentStatus;
        public event EventHandler<AlignExceptionStatusEventArgs> AlignmentException;
        public event EventHandler<AlignDoneStatusEventArgs> ValidationCompleted;

        public void RaiseAlignmentStatus(StatusEventArgs e)
        {
            EventHandler<StatusEventArgs> handler = AlignmentStatus;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public void RaiseAlignmentException(AlignExceptionStatusEventArgs e)
        {
            EventHandler<AlignExceptionStatusEventArgs> handler = AlignmentException;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public void RaiseValidationCompleted(AlignDoneStatusEventArgs e)
        {
            EventHandler<AlignDoneStatusEventArgs> handler = ValidationCompleted;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }

    /// <summary>
    /// The calibration models of a module and their in-memory tables. A table number is the
    /// model id times 100 plus the table's index in the model (from 1); -1 means every model.
    /// </summary>
    public class CalModelCollection : IEnumerable<BaseCal>
    {
        private class CalTable
        {
            public int ModelId;
            public string Name;
            public double[,] Data;
            public bool IsDefault = true;
        }

        // Id, model name, then each table as (name, rows, columns).
        private static readonly object[][] s_receiverModels =
        {
            new object[] { 1, "RxVcoTuning", new object[] { "VcoBands", 8, 2 } },
            new object[] { 2, "LoPowerLevelCal", new object[] { "LoPower", 6, 2 } },
            new object[] { 3, "LoNullingCal", new object[] { "LoNulling", 4, 2 } },
            new object[] { 4, "StepCal", new object[] { "StepGain", 8, 1 } },
            new object[] { 5, "IfAttenuator", new object[] { "IfAtten", 8, 1 } },
            new object[] { 6, "RfResponseFactoryRefrence", new object[] { "RefResponse", 10, 2 } },
            new object[] { 7, "RfResponseCal", new object[] { "RfResponse", 10, 2 } },
            new object[] { 8, "RfResponseFull", new object[] { "RfResponseFull", 10, 2, "IfResponseFull", 5, 2 } },
            new object[] { 9, "IfSlope", new object[] { "IfSlope", 5, 2 } },
            new object[] { 12, "RfResponseFast", new object[] { "RfResponseFast", 10, 2 } },
            new object[] { 13, "ConversionGain", new object[] { "ConversionGain", 6, 2 } },
            new object[] { 14, "TemperatureCorrections", new object[] { "TemperatureCoefficients", 4, 2 } },
        };

        private static readonly object[][] s_sourceModels =
        {
            new object[] { 1, "TxVcoTuningCal", new object[] { "VcoBands", 8, 2 } },
            new object[] { 2, "CModeVoltageCal", new object[] { "CModeVoltage", 4, 2 } },
            new object[] { 3, "IQMap", new object[] { "IQGain", 8, 2, "IQPhase", 8, 2 } },
            new object[] { 5, "RfGain", new object[] { "RfGain", 10, 2 } },
            new object[] { 6, "IfResponse", new object[] { "IfResponse", 5, 2 } },
            new object[] { 7, "SourceOffset", new object[] { "SourceOffset", 4, 2 } },
            new object[] { 8, "AttLoopbackCal", new object[] { "AttLoopback", 6, 2 } },
            new object[] { 9, "IfSlopeCal", new object[] { "IfSlope", 5, 2 } },
            new object[] { 12, "RfResponseFastDynamic", new object[] { "RfResponseFast", 10, 2 } },
            new object[] { 13, "ConversionGain", new object[] { "ConversionGain", 6, 2 } },
        };

        private readonly List<BaseCal> m_models = new List<BaseCal>();
        private readonly SortedDictionary<int, CalTable> m_tables = new SortedDictionary<int, CalTable>();
        private readonly Dictionary<CalDataSources, Dictionary<int, double[,]>> m_stores =
            new Dictionary<CalDataSources, Dictionary<int, double[,]>>();

        private readonly global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Common.CommonParentModule m_module;

        public CalModelCollection(global::Agilent.ObtPhysics.ModuleDriver.TRxModule.Common.CommonParentModule module)
        {
            m_module = module;
            foreach (object[] row in module is ReceiverModule ? s_receiverModels : s_sourceModels)
            {
                int id = (int)row[0];
                m_models.Add(new BaseCal { ID = id, Name = (string)row[1], Temperature = 25.0, TimeStamp = DateTime.MinValue });
                object[] tables = (object[])row[2];
                for (int i = 0; i < tables.Length; i += 3)
                {
                    m_tables.Add(id * 100 + i / 3 + 1, new CalTable
                    {
                        ModelId = id,
                        Name = (string)tables[i],
                        Data = new double[(int)tables[i + 1], (int)tables[i + 2]]
                    });
                }
            }
        }

        /// <summary>
        /// Lets WriteCalModels store tables that still hold their default values.
        /// </summary>
        public bool AllowDefaultWrites { get; set; }

        /// <summary>
        /// Reloads every model from the instrument's calibration table; tables never written
        /// there go back to their defaults.
        /// </summary>
        public void InitializeCalModels()
        {
            Dictionary<int, double[,]> store;
            m_stores.TryGetValue(CalDataSources.CalibrationTable, out store);
            foreach (KeyValuePair<int, CalTable> table in m_tables)
            {
                double[,] stored;
                if (store != null && store.TryGetValue(table.Key, out stored))
                {
                    table.Value.Data = (double[,])stored.Clone();
                    table.Value.IsDefault = false;
                }
                else
                {
                    table.Value.Data = new double[table.Value.Data.GetLength(0), table.Value.Data.GetLength(1)];
                    table.Value.IsDefault = true;
                }
            }
        }

        public void ParseCalTableNumber(int calTableNumber, out int id, out int tableNumber)
        {
            if (calTableNumber < 0)
            {
                id = -1;
                tableNumber = -1;
                return;
            }
            id = calTableNumber / 100;
            tableNumber = calTableNumber % 100;
        }

        /// <summary>
        /// Stores the tables of the selected models in the given place. Default tables are
        /// stored only with AllowDefaultWrites or force.
        /// </summary>
        public void WriteCalModels(CalDataSources destination, bool force = false)
        {
            Dictionary<int, double[,]> store;
            if (!m_stores.TryGetValue(destination, out store))
            {
                store = new Dictionary<int, double[,]>();
                m_stores.Add(destination, store);
            }
            foreach (KeyValuePair<int, CalTable> table in TablesOfSelectedModels())
            {
                if (table.Value.IsDefault && !AllowDefaultWrites && !force)
                {
                    continue;
                }
                store[table.Key] = (double[,])table.Value.Data.Clone();
            }
        }

        /// <summary>
        /// Loads the tables of the selected models from the given place; a table never stored
        /// there keeps its values.
        /// </summary>
        public void LoadCalModels(CalDataSources source)
        {
            Dictionary<int, double[,]> store;
            if (!m_stores.TryGetValue(source, out store))
            {
                return;
            }
            foreach (KeyValuePair<int, CalTable> table in TablesOfSelectedModels())
            {
                double[,] stored;
                if (store.TryGetValue(table.Key, out stored))
                {
                    table.Value.Data = (double[,])stored.Clone();
                    table.Value.IsDefault = false;
                }
            }
        }

        public void SetTableData(int calTableNumber, int row, int column, double value)
        {
            CalTable table = FindTable(calTableNumber);
            CheckIndex(table, row, column);
            table.Data[row, column] = value;
            table.IsDefault = false;
        }

        public void GetTableData(int calTableNumber, int row, int column, out double value)
        {
            CalTable table = FindTable(calTableNumber);
            CheckIndex(table, row, column);
            value = table.Data[row, column];
        }

        public void GetTableSize(int calTableNumber, out int rows, out int columns)
        {
            CalTable table = FindTable(calTableNumber);
            rows = table.Data.GetLength(0);
            columns = table.Data.GetLength(1);
        }

        public void ResetTableData(int calTableNumber)
        {
            CalTable table = FindTable(calTableNumber);
            table.Data = new double[table.Data.GetLength(0), table.Data.GetLength(1)];
            table.IsDefault = true;
        }

        /// <summary>
        /// Table number to "ModelName_TableName", in table number order.
        /// </summary>
        public IDictionary<int, string> GetAllTableInformation()
        {
            SortedDictionary<int, string> result = new SortedDictionary<int, string>();
            foreach (KeyValuePair<int, CalTable> table in m_tables)
            {
                BaseCal model = m_models.First(m => m.ID == table.Value.ModelId);
                result.Add(table.Key, model.Name + "_" + table.Value.Name);
            }
            return result;
        }

        /// <summary>
        /// Runs the alignment of one model and reports it through the calibration's events. An
        /// alignment (setup 0 or more) stamps the model with the time and the module temperature
        /// and leaves its results to be stored; a verification (negative setup) changes nothing.
        /// </summary>
        public void RunSingleAlignment(int calId, Calibration calibration, int setup)
        {
            BaseCal model = m_models.FirstOrDefault(m => m.ID == calId);
            if (model == null)
            {
                throw new ArgumentException("No alignment with id " + calId);
            }
            bool verify = setup < 0;
            calibration.RaiseAlignmentStatus(new StatusEventArgs { StatusMessage = (verify ? "Verifying " : "Aligning ") + model.Name });
            if (!verify)
            {
                model.TimeStamp = DateTime.Now;
                model.Temperature = m_module.Temperature;
                foreach (CalTable table in m_tables.Values.Where(t => t.ModelId == calId))
                {
                    table.IsDefault = false;
                }
            }
            calibration.RaiseValidationCompleted(new AlignDoneStatusEventArgs { Status = AlignDoneStatusEnum.AlignSuccess, Stored = verify });
        }

        public IEnumerator<BaseCal> GetEnumerator()
        {
            return m_models.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private IEnumerable<KeyValuePair<int, CalTable>> TablesOfSelectedModels()
        {
            HashSet<int> selected = new HashSet<int>(m_models.Where(m => m.Selected).Select(m => m.ID));
            return m_tables.Where(t => selected.Contains(t.Value.ModelId)).ToList();
        }

        private CalTable FindTable(int calTableNumber)
        {
            CalTable table;
            if (!m_tables.TryGetValue(calTableNumber, out table))
            {
                throw new ArgumentException("Unknown calibration table " + calTableNumber);
            }
            return table;
        }

        private static void CheckIndex(CalTable table, int row, int column)
        {
            if (row < 0 || row >= table.Data.GetLength(0))
            {
                throw new ArgumentOutOfRangeException("row");
            }
            if (column < 0 || column >= table.Data.GetLength(1))
            {
                throw new ArgumentOutOfRangeException("column");
            }
        }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Receiver
{
    /// <summary>
    /// The receiver's calibration ids (10 and 11 are not used by this module).
    /// </summary>
    public enum CalIDs_Receiver
    {
        RxVcoTuning = 1,
        LoPowerLevelCal = 2,
        LoNullingCal = 3,
        StepCal = 4,
        IfAttenuator = 5,
        RfResponseFactoryRefrence = 6,
        RfResponseCal = 7,
        RfResponseFull = 8,
        IfSlope = 9,
        Reserved10 = 10,
        Reserved11 = 11,
        RfResponseFast = 12,
        ConversionGain = 13
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.MockCore
{
    /// <summary>
    /// A block of IQ data handed to the simulation callbacks.
    /// </summary>
    public class IQSignal
    {
        public IQSignalData Data { get; set; }
    }

    /// <summary>
    /// The interleaved I/Q buffer of an IQSignal; DataType tells whether it holds doubles or
    /// floats.
    /// </summary>
    public class IQSignalData
    {
        public int Offset { get; set; }
        public Agilent.Physics.DataType DataType { get; set; }
        public Array Buffer { get; set; }
    }

    public enum FrequencyReferenceLockStatus
    {
        Locked,
        UnlockIncorrectLock
    }
}

namespace Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter
{
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;

    public class M9000Pse
    {
    }

    public class M9000PseSettings
    {
    }

    public class M9000PseAdapter
    {
    }

    /// <summary>
    /// Builds the adapter that feeds a receiver's stepped spectrum data to the power spectral
    /// engine.
    /// </summary>
    public static class AdaptorFactory
    {
        public static Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.ISteppedSpectrumAdapter Create(ReceiverModule receiver, bool simulate)
        {
            return new Agilent.ObtPhysics.ModuleDriver.TRxModule.Digitizer.SteppedSpectrumAdapter(receiver);
        }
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
    /// One simulated transceiver: a receiver module and a source module that share it. No option
    /// licence is installed, and none can be.
    /// </summary>
    public class Transceiver
    {
        private const double HardwareMaxFreq = 6.0e9;

        private readonly string m_receiverAddress;
        private readonly string m_sourceAddress;
        private readonly string m_driverOptions;
        private readonly bool m_simulate;
        private readonly Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common.Calibration m_calibration =
            new Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common.Calibration();
        private readonly List<string> m_selfTestLog = new List<string>();
        private string[] m_hostSwOptions = new string[0];

        public Transceiver(string receiverAddress, string sourceAddress, string options, bool simulate)
        {
            m_receiverAddress = receiverAddress;
            m_sourceAddress = sourceAddress;
            m_driverOptions = options;
            m_simulate = simulate;
            SecureSettings = new TransceiverSecureSettings(SerialNumber);
            ReceiverModule = new Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver.ReceiverModule(this);
            SourceModule = new Agilent.ObtPhysics.ModuleDriver.TRxModule.Source.SourceModule(this);
        }

        public Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver.ReceiverModule ReceiverModule { get; private set; }

        public Agilent.ObtPhysics.ModuleDriver.TRxModule.Source.SourceModule SourceModule { get; private set; }

        public string ModelNumber
        {
            get { return "M9430A"; }
        }

        public string SerialNumber
        {
            get { return "US00000001"; }
        }

        /// <summary>
        /// A serial number is two letters followed by eight digits.
        /// </summary>
        public bool SerialNumberValid
        {
            get
            {
                string s = SerialNumber;
                return s != null && s.Length == 10 && char.IsLetter(s[0]) && char.IsLetter(s[1]) && s.Skip(2).All(char.IsDigit);
            }
        }

        /// <summary>
        /// The installed licence options, comma separated: none.
        /// </summary>
        public string Options
        {
            get { return string.Empty; }
        }

        public TransceiverSecureSettings SecureSettings { get; private set; }

        /// <summary>
        /// Set while the external frequency reference is missing.
        /// </summary>
        public bool ExtRefMissingFlag { get; set; }

        /// <summary>
        /// The base frequency range and bandwidth: no option extends them.
        /// </summary>
        public double MinFreq
        {
            get { return 60.0e6; }
        }

        public double MaxFreq
        {
            get { return 3.8e9; }
        }

        public double MaxBW
        {
            get { return 40.0e6; }
        }

        public bool CheckFrequency(double frequency)
        {
            return frequency >= MinFreq && frequency <= MaxFreq;
        }

        /// <summary>
        /// The licensed range, or the range the hardware could tune to.
        /// </summary>
        public List<Tuple<double, double>> GetAllowedFreqRanges(bool licensedOnly)
        {
            return new List<Tuple<double, double>> { Tuple.Create(MinFreq, licensedOnly ? MaxFreq : HardwareMaxFreq) };
        }

        public double MaxPortPower(Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio.RFIOPort port)
        {
            switch (port)
            {
                case Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio.RFIOPort.RFOutAux:
                    return 10.0;
                case Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio.RFIOPort.ExternalPortOutPath:
                    return 0.0;
                default:
                    return 19.0;
            }
        }

        /// <summary>
        /// Keeps the host's software options; they do not install a licence.
        /// </summary>
        public void UpdateSwOptions(string[] hostOptions)
        {
            m_hostSwOptions = hostOptions == null ? new string[0] : (string[])hostOptions.Clone();
        }

        /// <summary>
        /// The upgrade licences waiting for this module ("module_option,serial;..."): none until a
        /// caller puts some there. Listing one installs nothing.
        /// </summary>
        public string PendingUpgradeLicenses { get; set; } = string.Empty;

        public string UpgradeLicenses(string licenseSource)
        {
            return PendingUpgradeLicenses ?? string.Empty;
        }

        /// <summary>
        /// Refused: no licence can be installed on the simulated module.
        /// </summary>
        public void AddOption(string module, string option)
        {
        }

        /// <summary>
        /// Nothing is installed, so nothing can be removed.
        /// </summary>
        public bool RemoveOptionLicense(string module, string option, string serialNumber)
        {
            return false;
        }

        public void StartSelfTestLog(string fileName)
        {
            m_selfTestLog.Clear();
            m_selfTestLog.Add("Self test log " + fileName);
        }

        /// <summary>
        /// The simulated boards pass every self test; each result is logged.
        /// </summary>
        public bool RunSelfTest(int testId)
        {
            m_selfTestLog.Add(string.Format("Test {0}: Pass", testId));
            return true;
        }

        public void CloseSelfTestLog(string fileName)
        {
            m_selfTestLog.Add("End of self test log " + fileName);
        }

        /// <summary>
        /// The lines of the self-test log so far.
        /// </summary>
        public string[] SelfTestLog
        {
            get { return m_selfTestLog.ToArray(); }
        }

        /// <summary>
        /// True once the access LED shows driver access.
        /// </summary>
        public bool DriverAccessLedOn { get; private set; }

        public void SetLedForDriverAccess()
        {
            DriverAccessLedOn = true;
        }

        public Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common.Calibration GetCalibrationObject()
        {
            return m_calibration;
        }

        public void Close()
        {
            ReceiverModule.Close();
            SourceModule.Close();
        }
    }

    /// <summary>
    /// The protected settings of the module: adjustment and verification dates and the
    /// calibration interval. Pending values take effect on Write.
    /// </summary>
    public class TransceiverSecureSettings
    {
        public TransceiverSecureSettings(string seed)
        {
            Seed = seed;
            ModuleAdjustDate = string.Empty;
            ModuleVerifyDate = string.Empty;
            Clear();
        }

        public string Seed { get; private set; }
        public string ModuleAdjustDate { get; private set; }
        public string ModuleVerifyDate { get; private set; }
        public int ModuleCalInterval { get; private set; }

        /// <summary>
        /// Null (or a negative interval) means no pending change.
        /// </summary>
        public string PendingModuleAdjustDate { get; set; }
        public string PendingModuleVerifyDate { get; set; }
        public int PendingModuleCalInterval { get; set; }

        public void Clear()
        {
            PendingModuleAdjustDate = null;
            PendingModuleVerifyDate = null;
            PendingModuleCalInterval = -1;
        }

        /// <summary>
        /// The write type and authorization of the last Write.
        /// </summary>
        public HADS.SigAcq.SecureWriteType LastWriteType { get; private set; }
        public string LastAuthorization { get; private set; }

        public void Write(HADS.SigAcq.SecureWriteType writeType, string authorization)
        {
            LastWriteType = writeType;
            LastAuthorization = authorization;
            if (PendingModuleAdjustDate != null)
            {
                ModuleAdjustDate = PendingModuleAdjustDate;
            }
            if (PendingModuleVerifyDate != null)
            {
                ModuleVerifyDate = PendingModuleVerifyDate;
            }
            if (PendingModuleCalInterval >= 0)
            {
                ModuleCalInterval = PendingModuleCalInterval;
            }
            Clear();
        }

        /// <summary>
        /// No option licence is installed.
        /// </summary>
        public bool VerifyCapability(string option)
        {
            return false;
        }
    }
}
