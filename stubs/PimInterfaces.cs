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
    }

    /// <summary>
    /// Describes one alignment a PIM offers.
    /// </summary>
    public class AlignmentInstanceInformation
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
