// Stand-in for the measurement host's PIM interfaces and types that the host's framework declares
// in the driver's own namespace: what the host calls on a PIM, and the plain types it hands over.
using System;
using System.Collections;
using System.Collections.Generic;
using Agilent.Physics;
using Agilent.SAPhysics;

namespace Agilent.ObtPhysics
{
    /// <summary>
    /// The kind of hardware a PIM stands for.
    /// </summary>
    public enum HwDeploymentType
    {
        Chassis,
        External,
        Receiver,
        SourcePim
    }

    /// <summary>
    /// Access to one latch of a module.
    /// </summary>
    public interface IPimLatchAccess
    {
        bool Set(UInt64 value);
    }

    /// <summary>
    /// Describes one latch: a software latch, a whole register or a bit field of a register.
    /// Two definitions are equal when their names are equal, so a name alone finds a latch.
    /// </summary>
    public class LatchDef
    {
        public LatchDef(string name)
        {
            Name = name ?? string.Empty;
            BitFieldName = Name;
            GroupName = string.Empty;
            RegisterName = string.Empty;
        }

        public LatchDef(string name, string groupName, string registerName,
            Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver.LatchAccessType accessType,
            int startBit, int numBits, int count, Agilent.ModularInstruments.LatchType latchType)
        {
            // A latch without a field name (a whole register) is named after its register.
            BitFieldName = name ?? string.Empty;
            Name = BitFieldName.Length > 0 ? BitFieldName : (registerName ?? string.Empty);
            GroupName = groupName;
            RegisterName = registerName;
            AccessType = accessType;
            StartBit = startBit;
            NumBits = numBits;
            Count = count;
            LatchType = latchType;
        }

        public string Name { get; private set; }
        public string GroupName { get; private set; }
        public string RegisterName { get; private set; }
        public string BitFieldName { get; private set; }
        public Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver.LatchAccessType AccessType { get; private set; }
        public int StartBit { get; private set; }
        public int NumBits { get; private set; }
        public int Count { get; private set; }
        public Agilent.ModularInstruments.LatchType LatchType { get; private set; }

        public override bool Equals(object obj)
        {
            LatchDef other = obj as LatchDef;
            return other != null && string.Equals(Name, other.Name, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Describes one alignment a PIM offers.
    /// </summary>
    public class AlignmentInstanceInformation
    {
        public int AlignmentID { get; set; }
        public string AlignmentName { get; set; }
        public string AlignmentGroup { get; set; }
        public bool IsAlignNowAll { get; set; }
        public bool IsPowerUpAlign { get; set; }
        public bool IsFactoryOnly { get; set; }
        public double ValidTemperatureChange { get; set; }
        public TimeSpan ValidTimeChange { get; set; }
        public object Pim { get; set; }
        public int Setup { get; set; }
        public int RefTemperatureIndex { get; set; }
    }

    /// <summary>
    /// What the host calls on a receiver PIM: peer-to-peer streaming and stepped sweep setup.
    /// </summary>
    public interface IPimReceiver
    {
        void PrepareMaster(HADS.SigGen.PhysicsPeerToPeerDigitizerArgs args, int PortIndex);
        int StartAsync(int PeerVisaSessionId, short PeerSpace, ulong PeerOffset, long Length, int PortIndex);
        bool Wait(Int32 timeoutMs, int PortIndex);
        void Stop(int PortIndex);
        HADS.SacqReturnCODE SetupSweep(
            Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver.SteppedBuckets.SteppedBucketsParameters inputs,
            AbortHandler abortHandler);
    }

    /// <summary>
    /// What the host calls on a source PIM: signal generation.
    /// </summary>
    public interface IPimSource
    {
        void PreviewStepSettleTimes(HADS.SigGen.CRFSPlayParameters config, float[] sourceSettleTimes);
        HADS.SigGen.SigGenReturnCode InitiateSignalGeneration(HADS.SigGen.CRFSPlayParameters config, AbortHandler abortHandler);
        HADS.SigGen.SigGenReturnCode SetupSignalGeneration();
        HADS.SigGen.SigGenReturnCode StartSignalGeneration();
        void CleanupSignalGeneration();
        void stop();
        void SwTrigger();
    }

    /// <summary>
    /// A PIM that drives a front-panel LED for the host.
    /// </summary>
    public interface IPimLedControl
    {
    }

    /// <summary>
    /// Diagnostic and calibration access the host uses on a PIM.
    /// </summary>
    public interface IPimDiagAccess
    {
        bool IsOpen { get; }
        bool SetAssemblyHeader(string headerString);
        bool GetAssemblyHeader(out string[] headerString);
        string AssemblyHeaderName { get; }
        bool SetChassisID(ushort usbID, string serialNumber, string description);
        void WriteEECalFileDirect(int fileN, int[] newData);
        void ReadEECalFileDirect(int fileN, out int[] newData);
        void WriteCalFile(int fileN);
        void ReadCalFile(int fileN);
        bool SetCalFileValue(int fileN, int index, double value);
        bool SetCalFileRangeValue(int fileN, int startindex, int endindex, double[] value);
        bool GetCalFileValue(int fileN, int index, out double value);
        bool GetCalFileRangeValue(int fileN, int startindex, int endindex, out double[] value);
        IDictionary<int, string> GetAlignments(bool userOnly);
        IDictionary<int, AlignmentInstanceInformation> GetAlignmentInfos(bool userOnly);
        bool RunSingleAlignment(int calId, int setup);
        void GetTimeandTemperatureOfAlignment(int calId, out double temperature, out DateTime time);
        void ClearCalFile(int fileN);
        void ReloadCalData();
        void FpgaReprogram(int boardIndex, string srcFile);
        bool FpgaReprogram(string hardwareId, string srcFile);
        bool IsFpgaReprogramable(int boardIndex);
        string GetFPGAVersionCode(int boardIndex);
        string GetFpgaFileExtension();
        IPimLatchAccess GetLatch(string latchName);
        IEnumerable<int> GetSupportedCalFiles();
        IEnumerable<string> GetSupportedLatchNames();
        IDictionary<string, double> GetAllTestPoints();
        double MeasureTestPoint(string name);
        double GetTemperatorSensorShadowValue(string thermometerName);
        string[] GetListOfThermometers();
        ArrayList GetHardwareStatistics();
        void StoreHardwareStatistics();
        void DefaultHardwareStatistics(Agilent.SAPhysics.PhysicsHardwareStatistics.ResetHardwareStats arg);

        // calibration access
        Hashtable GetCalFileMap(int pimCalFileOffsetMinimum, string prefix);
        List<int> GetCalFileIds(int pimCalFileOffsetMinimum, string prefix);
        int GetCalFileSize(int calFileNumber);
        void SetValueInCalibration(string cmd, double input);
        double GetValueInCalibration(string cmd);
        void ClearCalOverrides();
        string GetAlignmentFileHistoryName();
        bool RunSelfTest(string logFileName, bool closeLog);
    }
}

namespace Agilent.ObtPhysics
{
    /// <summary>
    /// What the host calls on a frequency reference PIM.
    /// </summary>
    public interface IPimReference
    {
        void Open();
        bool InitStatus { get; set; }
        bool SetupStatus { get; set; }
        void Setup(FrequencyReferenceType refSource, double externalFrequency);
        bool CanControlReference { get; set; }
        void Initialize();
        void Shutdown();
        bool FpgaVersionMismatch { get; }
        bool OFCalDataMissingFromEE { get; }
    }
}
