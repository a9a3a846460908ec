/*
 * Presents the chassis to the rest of the physics layer by talking to a local Windows service over
 * a duplex WCF named-pipe channel. Open checks that the service is running, optionally starting it
 * first, then builds the client, asks whether the chassis is available, and reads the model,
 * serial number and address, falling back to fixed defaults. Once open, the MIMO and
 * fan-temperature calls go to the service; while closed they return the simulation flag instead.
 * FpgaReprogram turns the service-reported Address into a bus number, pauses temperature
 * monitoring, runs an external updater process and then restores the poll time. Most calibration,
 * alignment and test-point members return empty, null or fixed results.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Win32;
using Agilent.ObtPhysics.ObtCommonControl;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using System.Collections.Specialized;

namespace Agilent.ObtPhysics
{
    /// <summary>
    /// Implementation of the lowest level physics driver object -- abstracts the hardware
    /// Virtualizes the hardware to communicate with the OBT Common Control Service
    /// </summary>
    
    public partial class PimChassis : PimObject, Agilent.ObtPhysics.IPimDiagAccess, global::IObtCommonControlCallback
    {
        /// <summary>
        /// Private member additions
        /// </summary>
        ObtCommonControlClient m_client;
        /// <summary>
        /// Set to true only by a successful GetAvailability in Open and cleared by Open's start and
        /// by Shutdown; IsOpen also requires m_client to be non-null.
        /// </summary>
        bool m_chassisAvailable;
        /// <summary>
        /// In simulation Open returns before connecting, so IsOpen stays false and the forwarding
        /// methods return true; IsFpgaReprogramable returns false.
        /// </summary>
        bool m_simulation;
        /// <summary>
        /// Decides whether ConnectToService tries to start a stopped service before it waits for
        /// the Running state.
        /// </summary>
        bool m_tryTostartService;

        /// <summary>
        /// 120000 ms is two minutes; FpgaReprogram restores this poll time after the updater run,
        /// whether or not it launched.
        /// </summary>
        const int DEFAULT_TEMPERATURE_POLL_TIME = 120000; // milliseconds
        /// <summary>
        /// Used as the first header field and matched by substring in FpgaReprogram(string,
        /// string).
        /// </summary>
        const string ModuleHwid = "171";
        /// <summary>
        /// These defaults stay in place when Open is never called, runs in simulation, or a
        /// property read fails, because SafeGetProp is given the same strings as fallbacks.
        /// </summary>
        private string m_chassisModel = "M9018A";
        private string m_chassisSerialNumber = "US00000000";

        /// <summary>
        /// Constructor for a PimChassis object.  
        /// </summary>
        public PimChassis(bool tryTostartService = false, bool simulation = false)
        {
            // With an empty Address, GetBusNumber gets [""] from the split, TryParse fails and it
            // returns -1, so FpgaReprogram throws until Open has filled Address.
            Address = "";  // Used by the instrument to fill in the bustype and location
            m_simulation = simulation;
            m_tryTostartService = tryTostartService;
        }

        /// <summary>
        /// Works in two phases: wait up to five minutes for the service to be Running, then build a
        /// new client. Each phase wraps its failure in its own exception.
        /// </summary>
        void ConnectToService()
        {
            try
            { 
                // check for the OBT Common Control Service in the services manager.
                using(ServiceController svc = new ServiceController("Obt Common Control Service"))
                {
                    if (m_tryTostartService)
                    {
                        // Start errors are only traced, so the wait below still runs and decides
                        // the outcome.
                        StartIfStoppedBestYouCan(svc);
                    }
                    // Throws after five minutes if the service never reaches Running; the catch
                    // passes on only the message text.
                    svc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 5, 0));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("PimChassis.ConnectToService check failed: " + ex.Message);
            }
            
            try
            {
                // Makes this object the callback target of the duplex channel, so service messages
                // arrive at ModuleMessage.
                InstanceContext context = new InstanceContext(this);
                NetNamedPipeBinding binding;
                binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                binding.Name = "NetNamedPipeBinding_IObtCommonControl";
                binding.CloseTimeout = new System.TimeSpan(0, 2, 0); // timeout is 2 min
                binding.OpenTimeout = new System.TimeSpan(0, 5, 0); // timeout is 5 min
                // An infinite receive timeout keeps the session from being dropped while no calls
                // or callbacks pass for a long time.
                binding.ReceiveTimeout = System.TimeSpan.MaxValue;
                binding.SendTimeout = new System.TimeSpan(0, 5, 0); // timeout is 5 min
                // A 512 KiB buffer pool and a 64 KiB cap per received message; WCF rejects larger
                // replies with an exception.
                binding.MaxBufferPoolSize = 524288;
                binding.MaxReceivedMessageSize = 65536;
                EndpointAddress addr = new EndpointAddress("net.pipe://localhost/ServicesObtCommonControl/Service");
                // A client left by an earlier Open is aborted before it is replaced.
                if (m_client != null)
                    m_client.Abort();
                // The client is only constructed here; WCF opens the channel on the first service
                // call, which is GetAvailability in Open.
                m_client = new ObtCommonControlClient(context, binding, addr);
            }
            catch (Exception ex)
            {
                throw new Exception("PimChassis.Open failed.  Cannot connect to Obt Common Control Service.", ex);
            }

        }

        /// <summary>
        /// Acts only when the status is exactly Stopped and does not wait for the start to
        /// complete, leaving that to the caller's WaitForStatus.
        /// </summary>
        void StartIfStoppedBestYouCan(ServiceController serviceController)
        {
            try
            { 
                if (serviceController.Status == ServiceControllerStatus.Stopped)
                {
                    serviceController.Start();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }

        public override void Open()
        {
            // Clearing the status and the availability flag first means a failed or simulated Open
            // always leaves IsOpen false.
            InitStatus = "";
            m_chassisAvailable = false;
            if (m_simulation)
                return;

            ConnectToService();

            string status = "";
            try
            {
                // The service reports availability as the return value and a status text through
                // the out parameter; a null status is turned into "" so the later empty-string
                // test works.
                m_chassisAvailable = m_client.GetAvailability(out status, ModuleType.Chassis);
                if (status == null)
                {
                    status = "";
                }
            }
            catch (Exception ex)
            {
                m_chassisAvailable = false;
                // The exception message is appended directly after the fixed text, without a
                // separator.
                status = "Chassis not available - Unable to get status from service" + ex.Message;
            }
            InitStatus = status;

            // try to identify the chassis
            if (m_chassisAvailable)
            {
                // Address comes from the service here and is later parsed by GetBusNumber; "0" is
                // used when it cannot be read.
                m_chassisModel = SafeGetProp("Model", "M9018A");
                m_chassisSerialNumber = SafeGetProp("SerialNumber", "US00000000");
                Address = SafeGetProp("Address", "0");
            }
            else
            {
                // A status given by the service is kept; only an empty one is replaced. The
                // exception uses the local status, so with an empty status its message is just
                // "PimChassis.Open: error.".
                if (InitStatus == "")
                {
                    InitStatus = "Chassis not available";
                }
                throw new Exception("PimChassis.Open: error." + status);
            }

        }

        public string InitStatus
        {
            get;
            set;
        }
        
        public override void Initialize()
        {
        }

        /// <summary>
        /// Availability is cleared and the client set to null, so IsOpen turns false and a later
        /// Open builds a new client.
        /// </summary>
        public override void Shutdown()
        {
            m_chassisAvailable = false;
            if (m_client != null)
            {
                m_client.Close();
                m_client = null;
            }
        }

        /// <summary>
        /// True if the physics component has displaced the physical device and is presently communicating with it.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return m_chassisAvailable && m_client != null;
            }
        }

        /// <summary>
        /// Make and model on the hardware.
        /// </summary>
        public override string ModelName
        {
            get
            {
                return m_chassisModel;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        
        public override bool FpgaVersionMismatch
        {
            get
            {
                // Asks the service for the Fabric property on each read; true only when board 0
                // can be reprogrammed and that property lacks "4x4".
                return IsFpgaReprogramable(0) && !IsFabricSetCorrectly();
            }
        }

        public override bool OFCalDataMissingFromEE
        {
            get
            {
                return false;
            }
        }

        public override string SerialNumber
        {
            get
            {
                return m_chassisSerialNumber;
            }
        }


        /// <summary>
        /// The type of this hardware, as far as HADS is concerned
        /// </summary>
        public override HwDeploymentType Type
        {
            get
            {
                return HwDeploymentType.Chassis;
            }
        }

        /// <summary>
        /// Exceptions from the service call pass to the caller here, while SetMaxRPMTemperature
        /// turns them into false.
        /// </summary>
        public bool SetupMimoConfiguration(int[] moduleList, bool isMaster, int slot, bool isBBG)
        {
            if (!IsOpen)
            {
                return m_simulation;
            }
            else
            {
                return m_client.ChassisSetupMimoConfiguration(moduleList, isMaster, slot, isBBG);
            }
        }

        public bool SetMaxRPMTemperature(int maxRPGTemperature)
        {
            try
            {
                if (!IsOpen)
                {
                    return m_simulation;
                }
                else
                {
                    // Any exception from the service is caught below and reported as false.
                    return m_client.ChassisSetMaxRPMTemperature(maxRPGTemperature);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Callback entry point for messages sent by the service over the duplex channel; messages
        /// are ignored.
        /// </summary>
        public void ModuleMessage(ModuleType type, int messageID, string message)
        {}

        /// <summary>
        /// Returns defaultValue when GetInfo reports false or anything throws, including when
        /// m_client is null before Open; for example SafeGetProp("Fabric", "4x4") with no client
        /// gives "4x4".
        /// </summary>
        public string SafeGetProp(string property, string defaultValue)
        {
            string data;
            try
            { 
                if (!m_client.GetInfo(out data, ModuleType.Chassis, property))
                {
                    data = defaultValue;
                }
            }
            catch (Exception)
            {
                data = defaultValue;
            }
            return data;
        }

        public bool SetAssemblyHeader(string headerString)
        {
            return false;
        }

        // **** from PimObject 
        public bool GetAssemblyHeader(out string[] headerString)
        {
            headerString = new string[1];
            headerString[0] = MakeMainHeaderString(ModuleHwid, ModelName, "Chassis");
            return true;
        }

        /// <summary>
        /// Builds nine comma-separated fields; with the defaults the result is
        /// "171,0,M9018A,US00000000,,,Chassis,-,-". The two empty fields are options and
        /// calibration status.
        /// </summary>
        private string MakeMainHeaderString(string hwID, string partNumber, string assemblyName)
        {
            StringBuilder sb = new StringBuilder();

            string serialNumber = SerialNumber;
            string opts = "";  // Options -- "MEM","MW",etc.
            string rev = "0"; // revision -- "A1E",etc.
            string calStatus = "";  // "" means does not apply

            sb.Append(hwID);
            sb.Append(",");
            sb.Append(rev);
            sb.Append(",");
            sb.Append(partNumber);
            sb.Append(",");
            sb.Append(serialNumber);
            sb.Append(",");
            sb.Append(opts);
            sb.Append(",");
            sb.Append(calStatus);
            sb.Append(",");
            sb.Append(assemblyName);
            sb.Append(",");
            sb.Append("-");
            sb.Append(",");
            sb.Append("-");

            return sb.ToString();
        }

        public string AssemblyHeaderName
        {
            get
            { 
                return "Chassis";
            }
        }


        /// <summary>
        /// Reprogram one of the modules FPGA device with a new HEX file
        /// </summary>
        /// <param name="boardIndex">zero based index of FPGA device on module</param>
        /// <param name="srcFile">file path and name of the HEX file image that will become the new FPGA image</param>
        public void FpgaReprogram(int boardIndex, string srcFile)
        {
            int busNumber = GetBusNumber();

            // A negative value means Address did not begin with a parsable number, see
            // GetBusNumber.
            if (busNumber < 0)
            {
                throw new Exception("Unable to find Address of Chassis");
            }

            using Process prog = new Process();
            int reprogramMode = 1;
            int biosParameter = 2;

            // The updater is looked up next to the running application, not on the search path.
            prog.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChassisUpdater.exe");
            // For bus number 5 the command line is "5 1 2"; the last two values are passed exactly
            // as set above.
            prog.StartInfo.Arguments = string.Format("{0} {1} {2}", busNumber, reprogramMode, biosParameter);
            prog.StartInfo.CreateNoWindow = true;
            // Shell execute is turned off because the process class ignores CreateNoWindow when it
            // is on.
            prog.StartInfo.UseShellExecute = false;

            // Temperature monitoring is reconfigured with -1 before the updater runs and reset in
            // the finally block; SetMonitorTime swallows errors and its result is not checked.
            SetMonitorTime(-1);
            try
            {
                prog.Start();
                // Blocks with no timeout until the updater exits.
                prog.WaitForExit();
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to launch chassis updater " + prog.StartInfo.FileName + ", Error: " + ex.Message);
            }
            finally
            {
                SetMonitorTime(DEFAULT_TEMPERATURE_POLL_TIME);
            }
            // Only exit code 0 counts as success; any other code is put into the exception
            // message.
            int exitCode = prog.ExitCode;
            if (exitCode != 0)
            {
                throw new Exception("Chassis update failed with error: " + exitCode.ToString());
            }
        }

        #region PimObject implementation

        public bool FpgaReprogram(string hardwareId, string srcFile)
        {
            // A substring test, so any id containing "171", such as "1710", also triggers board 0
            // reprogramming.
            if (hardwareId.Contains(ModuleHwid))
            {
                FpgaReprogram(0, srcFile);
                return true;
            }
            else
            {
                return false;
            }
        }

        private int GetBusNumber()
        {
            int busNumber = -1;

            // Example: "PXI12:0" loses "PXI" to become "12:0", splits into ["12", "0"] and gives
            // 12. An address of "0" gives bus 0.
            string[] busParts = Regex.Split(Regex.Replace(this.Address, "PXI", string.Empty), ":");

            if (busParts.Length >= 1)
            {
                if (!int.TryParse(busParts[0], out busNumber))
                {
                    busNumber = -1;
                }
            }
            return busNumber;
        }

        private bool SetMonitorTime(int milliSeconds)
        {
            bool temperatureConfigured;
            try
            {
                // A null client or a failing service call is caught below and gives false.
                temperatureConfigured = this.m_client.ConfigureTemperatureMonitor(milliSeconds);

                Thread.Sleep(10);
            }
            catch
            {
                temperatureConfigured = false;
            }
            return temperatureConfigured;
        }

        public bool IsFpgaReprogramable(int boardIndex)
        {
            if (m_simulation)
            {
                return false;
            }
            else
            {
                // Location comes from the base class; the test is for the character '1' anywhere,
                // so "1", "10" and "21" all pass.
                return (boardIndex == 0) && this.Location.Contains('1') && IsThisControllerSupportedForUpgrade();
            }
        }

        public string GetFPGAVersionCode(int boardIndex)
        {
            if (boardIndex == 0)
            {
                if (IsFabricSetCorrectly())
                {
                    return "0.0.2.0";
                }
                else
                {
                    return "0.0.1.0";
                }
            }
            else
            {
                return "0.0.2.0";
            }
        }

        private bool IsFabricSetCorrectly()
        {
            // Because the fallback is "4x4", an unreachable service or unknown property counts as
            // correctly set, which keeps FpgaVersionMismatch false.
            return this.SafeGetProp("Fabric", "4x4").Contains("4x4");
        }

        private bool IsThisControllerSupportedForUpgrade()
        {
            // The checks short-circuit left to right, and each one opens the registry key again.
            return GetControllerBiosRegistrySetting("SystemManufacturer").Contains("Agilent") ||
                   GetControllerBiosRegistrySetting("SystemProductName").Contains("M9036") ||
                   GetControllerBiosRegistrySetting("SystemProductName").Contains("M9037");
        }

        private string GetControllerBiosRegistrySetting(string setting)
        {
            try
            {
                // A missing key or value gives "", and so does a non-string value, because the
                // failing cast is caught below.
                using (RegistryKey hkLM = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    if (hkLM != null)
                    {
                        object regResult = hkLM.GetValue(setting, "");
                        if (regResult != null)
                        {
                            return (string)regResult;
                        }
                    }
                }
            }
            catch
            { }

            return "";
        }

        public string GetFpgaFileExtension()
        {
            return "bit";
        }

        /// <summary>
        /// Set the USB Id of the box.  Returns false if not available.
       /// </summary>
        public bool SetChassisID(ushort usbID, string serialNumber, string description)
        { 
            return false; // Normal implementation is not available
        }


        /// <summary>
        /// Cal File Reads and Writes operate directly and do not require WriteCalFile/CalReloadData calls
        /// </summary>
        /// <param name="fileN"></param>
        /// <param name="newData"></param>
        public void WriteEECalFileDirect(int fileN, int[] newData)
        {
        }
       
        public void ReadEECalFileDirect(int fileN, out int[] newData)
        {
            newData = null;
        }

        public void WriteCalFile(int fileN)
        {
        }

        public void ReadCalFile(int fileN)
        {
        }

        public bool SetCalFileValue(int fileN, int index, double value)
        {
            return false; // unexpected situation
        }

        public bool SetCalFileRangeValue(int fileN, int startindex, int endindex, double[] value)
        {
            return false; // unexpected situation
        }

        public bool GetCalFileValue(int fileN, int index, out double value)
        {
            value = double.NaN;
            return false; // unexpected situation
        }

        public bool GetCalFileRangeValue(int fileN, int startindex, int endindex, out double[] value)
        {
            value = null;
            return false; // unexpected situation
        }

        /// <summary>
        /// A new empty dictionary is returned on each call, so callers never get null here.
        /// </summary>
        public IDictionary<int, string> GetAlignments(bool userOnly)
        {
            // get alignments is no longer supported.
            return new Dictionary<int, string>();
        }

        public IDictionary<int, AlignmentInstanceInformation> GetAlignmentInfos(bool userOnly)
        {
            // get alignments is no longer supported.
            return new Dictionary<int, AlignmentInstanceInformation>();
        }

        public bool RunSingleAlignment(int calId, int setup)
        {
            // get alignments is no longer supported.
            return false;
        }

        public void GetTimeandTemperatureOfAlignment(int calId, out double temperature, out DateTime time)
        {
            // The same fixed values come back for every calId.
            temperature = -999.0;
            time = DateTime.MinValue;
        }

        public void ClearCalFile(int fileN)
        {
        }

        public void ReloadCalData()
        {
        }

        public IPimLatchAccess GetLatch(string latchName)
        {
            return null;
        }

        /// <summary>
        /// Returns null, unlike GetSupportedLatchNames, which returns an empty list; callers must
        /// check for null.
        /// </summary>
        public IEnumerable<int> GetSupportedCalFiles()
        {
            return null;
        }

        public IEnumerable<string> GetSupportedLatchNames()
        {
            return new List<string>();
        }


        /// <summary>
        /// Get a listing of the test points available for this module type and their values.
        /// </summary>
        /// <returns>StringDictionary containing the test points as keys and their current values as values</returns>
        public IDictionary<string, double> GetAllTestPoints()
        {
            return new Dictionary<string, double>();
        }


        /// <summary>
        /// Retrieve the value from the specified test point
        /// </summary>
        /// <param name="name">String value for the named test point</param>
        /// <returns></returns>
        public double MeasureTestPoint(string name)
        {
            // NaN for any test point name, matching the empty GetAllTestPoints.
            return double.NaN;
        }

        public double GetTemperatorSensorShadowValue(string thermometerName)
        {
            return 0;
        }

        public string[] GetListOfThermometers()
        {
            return new string[0];
        }

        public ArrayList GetHardwareStatistics()
        {
            return new ArrayList();
        }

        public void StoreHardwareStatistics()
        {
        }

        public void DefaultHardwareStatistics(SAPhysics.PhysicsHardwareStatistics.ResetHardwareStats arg)
        {
        }

        /// <summary>
        /// Both cal file lookups return null for any arguments.
        /// </summary>
        public Hashtable GetCalFileMap(int pimCalFileOffsetMinimum, string prefix)
        {
            return null;
        }

        public List<int> GetCalFileIds(int pimCalFileOffsetMinimum, string prefix)
        {
            return null;
        }

        public int GetCalFileSize(int calFileNumber)
        {
            return 0;
        }

        public void SetValueInCalibration(string cmd, double input)
        {
            // cal data is accessed differently on the chassis
        }

        public double GetValueInCalibration(string cmd)
        {
            // cal data is accessed differently on the chassis
            return double.NaN;
        }

        public void ClearCalOverrides()
        {
            // nothing to do
        }

        #endregion PimObject implementation

        public string GetAlignmentFileHistoryName()
        {
            return "AlignmentHistory_M9018.txt";
        }

        #region Self-Test 
        /// <summary>
        /// Performs in-service tests on the module.  Returns pass/fail status.
        /// </summary>
        /// <param name="logFileName">file to log results</param>
        /// <returns>true for pass</returns>
        public bool RunSelfTest(string logFileName, bool closeLog)
        {
            // Reports a pass without running any test or writing to logFileName.
            return true;
        }
        #endregion Self-Test

    }

}
