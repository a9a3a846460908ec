/*
 * Drives an M9300A frequency reference through a local Windows service reached over a named pipe,
 * and offers reference control, status events and a set of diagnostic and calibration entry
 * points. The constructor only stores the address and flags and fills m_hwInfo with fixed default
 * strings. Unless simulated, Open makes sure the service is running, builds a duplex WCF client
 * with this object as the callback target, opens a session, applies an auto-external 10E6
 * reference when control is allowed, and reads the hardware info. Initialize then reports the
 * current status and subscribes to changes, which arrive through StatusChanged, and Shutdown
 * unsubscribes and closes. Setup sends a reference only when it differs from the last one applied;
 * most diagnostic and calibration members return fixed empty, false, null or NaN values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Agilent.ObtPhysics.ReferenceControl;
using Agilent.Physics;
using Agilent.SAPhysics;
using System.ServiceProcess;
using Agilent.ObtPhysics.HWCapability;

namespace Agilent.ObtPhysics
{
    /// <summary>
    /// M9300A frequency reference PIM module
    /// </summary>
    public class PimM9300aReference : PimObject, IPimReference, IPimDiagAccess, IReferenceControlCallback, ICapability
    {
        // m_client is created from proxy that we made from wsdl file
        public event EventHandler ReferenceStatusChange;

        /// <summary>
        /// Last external frequency applied or assumed; Setup compares requests against this and
        /// m_referenceType to skip ones that change nothing.
        /// </summary>
        private double m_externalReferenceFrequency = 10.0E6;
        private bool m_isSimulated;
        private FreqReferenceType m_referenceType;
        /// <summary>
        /// Null before Open, after Shutdown and whenever simulated; IsOpen, Initialize, Setup and
        /// the FPGA methods test it before touching the service.
        /// </summary>
        private ReferenceControlClient m_client;
        /// <summary>
        /// Replaced wholesale by the service's info in Open; the header, service-value and
        /// FPGA-version members all read from it.
        /// </summary>
        private ReferenceHardwareInfo m_hwInfo;
        private bool m_canControlReference;
        /// <summary>
        /// Hardware IDs written as the first field of the three assembly header lines; the carrier
        /// and plugin IDs also select the board in FpgaReprogram(string, string).
        /// </summary>
        private const string ModuleHwid = "0165";
        private const string CarrierBoardHwid = "0166";
        private const string PluginBoardHwid = "0167";
        /// <summary>
        /// Only stored and returned by IsMimoSupported; nothing else in this class reads it.
        /// </summary>
        private bool m_IsMimoSupported;

        /// <summary>
        /// Does not contact the service; the simulation flag is fixed here, while the control flag
        /// can still change later through CanControlReference.
        /// </summary>
        public PimM9300aReference(string address, bool canControlReference, bool toSimulate)
        {
            Address = address;
            m_isSimulated = toSimulate;
            m_canControlReference = canControlReference;

            // Defaults let the header, version and file-name members produce strings before Open,
            // or at any time when simulated.
            m_hwInfo = new ReferenceHardwareInfo();
            m_hwInfo.SerialNumber = "US00000000";
            m_hwInfo.CarrierBoardVersion = "0,0,0";
            m_hwInfo.CarrierFpgaVersion = "00.00.00.00";
            m_hwInfo.CarrierSerialNumber = "US00000000";
            m_hwInfo.PluginBoardVersion = "0,0,0";
            m_hwInfo.PluginFpgaVersion = "00.00.00.00";
            m_hwInfo.PluginSerialNumber = "US00000000";

            InitStatus = false;
            SetupStatus = false;
        }

        public override string ModelName
        {
            get { return "M9300A"; }
        }

        public override string SerialNumber
        {
            get { return m_hwInfo.SerialNumber; }
        }

        public override HwDeploymentType Type
        {
            get { return HwDeploymentType.External; }
        }

        /// <summary>
        /// Runs in two phases: first it waits up to three minutes for the service to reach Running,
        /// starting it only when control is allowed, otherwise relying on something else to start
        /// it; then it builds the client. Failures in either phase are rethrown as a plain
        /// Exception carrying only the inner message.
        /// </summary>
        private void ConnectToService()
        {
            try
            {
                using (ServiceController sc = new ServiceController("Agilent Frequency Reference Service"))
                {
                    if (m_canControlReference)
                    {
                        StartIfStoppedBestYouCan(sc);
                    }
                    // Runs even when the start attempt failed silently, so a service that never
                    // comes up surfaces here as a timeout, which the catch below wraps.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(3));
                }
            }
            catch (Exception e)
            {
                throw new Exception("PimB2Reference.ConnectToService start check failed: " + e.Message);
            }

            try
            {
                // Makes this object the callback target, so notifications pushed by the service
                // arrive as calls to StatusChanged.
                InstanceContext ic = new InstanceContext(this);
                NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                binding.Name = "NetNamedPipeBinding_IReferenceControl";
                binding.CloseTimeout = TimeSpan.FromMinutes(1);
                binding.OpenTimeout = TimeSpan.FromMinutes(2);
                // An infinite receive timeout keeps the duplex session from closing while it sits
                // idle waiting for callbacks.
                binding.ReceiveTimeout = TimeSpan.MaxValue;
                binding.SendTimeout = TimeSpan.FromMinutes(2);
                binding.MaxBufferPoolSize = 524288;
                // Replies larger than 65536 bytes are rejected by the binding.
                binding.MaxReceivedMessageSize = 65536;

                // A client left by an earlier Open is aborted before it is replaced.
                if (m_client != null)
                    m_client.Abort();
                // Constructing the client does not open the channel; the first service call in
                // Open does.
                m_client = new ReferenceControlClient(ic, binding, new EndpointAddress("net.pipe://localhost/ServicesReferenceControl/Service"));
            }
            catch (Exception e)
            {
                throw new Exception("PimB2Reference.ConnectToService failed: " + e.Message);
            }
        }

        /// <summary>
        /// Only a Stopped service is started; other states are left to the caller's WaitForStatus,
        /// and any exception is traced and swallowed.
        /// </summary>
        private void StartIfStoppedBestYouCan(ServiceController serviceController)
        {
            try
            {
                if (serviceController.Status == ServiceControllerStatus.Stopped)
                {
                    serviceController.Start();
                }
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(exception.Message);
            }
        }

        //---------------------------
        #region IPimReference Members
        public override void Open()
        {
            // In simulation no client is created, both statuses report success and m_hwInfo keeps
            // its defaults.
            if (m_isSimulated)
            {
                SetupStatus = true;
                InitStatus = true;
                return;
            }

            // Connect to service
            ConnectToService();

            // A false result from OpenSession is recorded but does not stop the remaining steps.
            InitStatus = m_client.OpenSession(Address);
            // Resets the cached reference on every real Open, so a reopened module compares later
            // Setup calls against auto-external 10E6 regardless of earlier settings.
            m_referenceType = FreqReferenceType.AutoExternalFrequencyReference;
            m_externalReferenceFrequency = 10.0E6;
            // Without control the hardware is left as it is, yet the cache still holds
            // auto-external 10E6 and SetupStatus reports true.
            if (m_canControlReference)
                SetupStatus = m_client.SetReference(m_referenceType, m_externalReferenceFrequency);
            else
                SetupStatus = true;
            // Get hardware information
            m_hwInfo = m_client.GetHardwareInfo();
        }

        public bool InitStatus { get; set; }

        public bool SetupStatus { get; set; }

        public void Setup(FrequencyReferenceType refSource, double externalFrequency)
        {
            // Converts between two distinct enum types by underlying value, so the two must keep
            // matching numbering.
            FreqReferenceType refType = (FreqReferenceType)refSource;
            // The flag can be changed after construction through CanControlReference. Open reads
            // it only once, so changing it later affects Setup and capabilities only. Without a
            // client, as when simulated or before Open, nothing is set, as in FpgaReprogram.
            if (CanControlReference == true && m_client != null)  // Don't allow to setup if the radio doesn't support it (by device model)
            {
                // Example: right after Open the cache is AutoExternal at 10E6; Setup(External,
                // 10E6) differs in type and is sent, and repeating the same call returns without
                // contacting the service.
                if (refType != m_referenceType || externalFrequency != m_externalReferenceFrequency)
                {
                    // The source has changed, so make the hardware
                    // change (through the service)
                    bool status;
                    // Service exceptions are wrapped with the original kept as inner exception;
                    // the cache is not updated, so the next identical call retries.
                    try
                    {
                        status = m_client.SetReference(refType, externalFrequency);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Exception from Reference Control Service caught in " + ToString() + ".Setup", e);
                    }
                    // A false reply also leaves the cache unchanged before throwing.
                    if (!status)
                        throw new Exception("Unable to setup Frequency Reference");
                    m_referenceType = refType;
                    m_externalReferenceFrequency = externalFrequency;
                }
            }
        }
        /// <summary>
        /// Invoked by the service through the callback channel and directly by Initialize; it
        /// forwards the status to StatusReporter, then raises ReferenceStatusChange. Any exception,
        /// including one from an event handler, is traced and never leaves this method.
        /// </summary>
        public void StatusChanged(ReferenceStatusEventArgs eventArgs)
        {
            try
            {
                StatusReporter.SetFrequencyReferenceStatus((FrequencyReferenceType)eventArgs.SelectedReferenceSource,
                    eventArgs.ExternalValid,
                    eventArgs.ExternalPresent,
                    eventArgs.Unlocked);

                // The sender passed to handlers is the status arguments object, not this module,
                // so subscribers read the status by casting the sender.
                if (ReferenceStatusChange != null)
                    ReferenceStatusChange(eventArgs, new EventArgs());
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine("Exception sending reference status: " + exception.Message);
            }
        }

        //---------------------------

        public bool CanControlReference
        {
            get
            {
                return m_canControlReference;
            }
            set
            {
                m_canControlReference = value;
            }
        }

        /// <summary>
        /// Reports the current status before subscribing, so listeners get a starting state before
        /// change callbacks begin; the subscription key is Location, and Shutdown unsubscribes with
        /// Location, so it should not change in between. Does nothing without a client.
        /// </summary>
        public override void Initialize()
        {
            if (m_client != null)
            {
                string key = Location;
                ReferenceStatusEventArgs eventArgs = m_client.GetReferenceStatus();
                StatusChanged(eventArgs);
                m_client.SubscribeStatusChangedEx(key);
            }
        }


        /// <summary>
        /// Unsubscribes, closes the session, then the channel, and drops the client; if any of
        /// these throws, m_client stays set and the statuses keep their values.
        /// </summary>
        public override void Shutdown()
        {
            if (m_client != null)
            {
                m_client.UnsubscribeStatusChangedEx(Location);
                m_client.CloseSession();
                m_client.Close();
                m_client = null;
            }
            InitStatus = false;
            SetupStatus = false;
        }

        public override bool FpgaVersionMismatch
        {
            get { return false; }
        }

        public override bool OFCalDataMissingFromEE
        {
            get { return false; }
        }

        /// <summary>
        /// Builds the nine comma-separated fields of the module header; only HWID, part number,
        /// serial and assembly name are filled, version, date and cal version stay empty and both
        /// user fields are "-". With defaults: "0165,,M9300A,US00000000,,,Reference,-,-".
        /// </summary>
        private string MakeMainHeaderString(string hwID, string partNumber, string assemblyName)
        {
            StringBuilder sb = new StringBuilder();

            string sn = m_hwInfo.SerialNumber;
            string date = "";
            string ver = "";
            string cver = "";

            // HWID,Version,PartNumber,SerialNumber,Date,CalVersion,AssemblyName,User1,User2
            sb.Append(hwID); //HWID
            sb.Append(",");
            sb.Append(ver); //Version
            sb.Append(",");
            sb.Append(partNumber);  //Part Number
            sb.Append(",");
            sb.Append(sn); //Serial Number
            sb.Append(",");
            sb.Append(date); // Date
            sb.Append(",");
            sb.Append(cver); // CalVersion
            sb.Append(",");
            sb.Append(assemblyName); //AssemblyName
            sb.Append(",");
            sb.Append(@"-"); //User1
            sb.Append(",");
            sb.Append(@"-"); //User2
            return sb.ToString();
        }

        /// <summary>
        /// boardNum 0 selects the carrier board and any other value the plugin board. Example with
        /// defaults for board 0: "0166,00,M9300A,US00000000,,0.0.0,Reference Carrier,-,-".
        /// </summary>
        private string MakeBoardHeaderString(string hwID, string partNumber, string assemblyName, int boardNum)
        {
            StringBuilder sb = new StringBuilder();

            string sn;
            string date;
            string ver;
            string cver;
            try
            {
                if (boardNum == 0)
                {
                    sn = m_hwInfo.CarrierSerialNumber;
                    cver = m_hwInfo.CarrierBoardVersion.Replace(',', '.');
                }
                else
                {
                    sn = m_hwInfo.PluginSerialNumber;
                    cver = m_hwInfo.PluginBoardVersion.Replace(',', '.');
                }
                // Version is the text before the first dot padded to two digits: "12,3,4" gives
                // cal version "12.3.4" and version "12". A board version with no comma makes
                // IndexOf return -1, Substring throw, and the catch fill every field, date
                // included, with "-"; a null version ends the same way.
                ver = cver.Substring(0, cver.IndexOf('.')).PadLeft(2, '0');
                date = "";
            }
            catch
            {
                sn = @"-";
                date = @"-";
                ver = @"-";
                cver = @"-";
            }
            // HWID,Version,PartNumber,SerialNumber,Date,CalVersion,AssemblyName,User1,User2
            sb.Append(hwID); //HWID
            sb.Append(",");
            sb.Append(ver); //Version
            sb.Append(",");
            sb.Append(partNumber);  //Part Number
            sb.Append(",");
            sb.Append(sn); //Serial Number
            sb.Append(",");
            sb.Append(date); // Date
            sb.Append(",");
            sb.Append(cver); // CalVersion
            sb.Append(",");
            sb.Append(assemblyName); //AssemblyName
            sb.Append(",");
            sb.Append(@"-"); //User1
            sb.Append(",");
            sb.Append(@"-"); //User2
            return sb.ToString();
        }
        #endregion


        #region IPimDiagAccess Members
        /// <summary>
        /// True only while a client exists, so a simulated module reports false even after Open.
        /// </summary>
        public bool IsOpen
        {
            get { return m_client != null; }
        }

        public bool SetAssemblyHeader(string headerString)
        {
            return false;
        }

        /// <summary>
        /// Always returns three lines in fixed order: module, carrier (board 0) and plugin (board
        /// 1). These board numbers differ from the 1 and 2 used by the FPGA methods.
        /// </summary>
        public bool GetAssemblyHeader(out string[] headerString)
        {
            headerString = new string[3];
            int x = 0;
            headerString[x++] = MakeMainHeaderString(ModuleHwid, "M9300A", "Reference");
            headerString[x++] = MakeBoardHeaderString(CarrierBoardHwid, "M9300A", "Reference Carrier", 0);
            headerString[x++] = MakeBoardHeaderString(PluginBoardHwid, "M9300A", "Reference Plugin", 1);

            return true;
        }

        public string AssemblyHeaderName
        {
            get { return "Reference";  }
        }

        public bool SetChassisID(ushort usbID, string serialNumber, string description)
        {
            return false;
        }

        public void WriteEECalFileDirect(int fileN, int[] newData)
        {
            return;
        }

        public void ReadEECalFileDirect(int fileN, out int[] newData)
        {
            newData = null;
            return;
        }

        public void WriteCalFile(int fileN)
        {
            return;
        }

        public void ReadCalFile(int fileN)
        {
            return;
        }

        public bool SetCalFileValue(int fileN, int index, double value)
        {
            return false;
        }

        public bool SetCalFileRangeValue(int fileN, int startindex, int endindex, double[] value)
        {
            return false;
        }

        /// <summary>
        /// Only file numbers 991 to 999 are answered; any other gives 0 and false. Numbers 994 to
        /// 999 pass the range check but make GetServiceValue throw.
        /// </summary>
        public bool GetCalFileValue(int fileN, int index, out double value)
        {
            if ( IsServiceFile( fileN) )
            {
                value = GetServiceValue(fileN, index);
                return true;
            }
            value = 0;
            return false;
        }

        private bool IsServiceFile(int fileN)
        {
            return (fileN >= 991 && fileN < 1000);
        }

        /// <summary>
        /// The index is ignored. Files 991 and 992 convert the adjust and verify dates through
        /// DateUtil.DateToDouble; text DateTime.Parse cannot read, or null, falls back to
        /// 1970-01-01 01:01:01. Parsing follows the current culture.
        /// </summary>
        private double GetServiceValue(int fileN, int index)
        {
            if (fileN == 991)
            {
                DateTime cvDate;
                try
                {
                    cvDate = DateTime.Parse(m_hwInfo.ModuleAdjustDate);
                }
                catch
                { 
                    cvDate = new DateTime(1970, 1, 1, 1, 1, 1); 
                }
                return DateUtil.DateToDouble(cvDate);
            }
            else if (fileN == 992)
            {
                DateTime cvDate;
                try
                {
                    cvDate = DateTime.Parse(m_hwInfo.ModuleVerifyDate);
                }
                catch
                { 
                    cvDate = new DateTime(1970, 1, 1, 1, 1, 1); 
                }
                return DateUtil.DateToDouble(cvDate);
            }
            else if (fileN == 993)
            {
                return 730;
            }
            else
            {
                throw new Exception("Unknown service command");
            }
        }

        public bool GetCalFileRangeValue(int fileN, int startindex, int endindex, out double[] value)
        {
            value = null;
            return false;
        }

        public IDictionary<int, string> GetAlignments(bool userOnly)
        {
            return new Dictionary<int, string>();
        }

        public IDictionary<int, AlignmentInstanceInformation> GetAlignmentInfos(bool userOnly)
        {
            return new Dictionary<int, AlignmentInstanceInformation>();
        }


        public bool RunSingleAlignment(int calId, int setup)
        {
            return false;
        }

        /// <summary>
        /// Returns the fixed values -999 and DateTime.MinValue for any calId.
        /// </summary>
        public void GetTimeandTemperatureOfAlignment(int calId, out double temperature, out DateTime time)
        {
            temperature = -999;
            time = DateTime.MinValue;
        }

        public void ClearCalFile(int fileN)
        {
        }

        public void ReloadCalData()
        {
        }

        /// <summary>
        /// Board 1 is the carrier and 2 the plugin. Without a client this returns before checking
        /// the index, so an invalid index is only reported once the module is open.
        /// </summary>
        public void FpgaReprogram(int boardIndex, string srcFile)
        {
            if (m_client == null)
            {
                return;
            }
            if (boardIndex != 1 && boardIndex != 2)
            {  // strict parameter check
                throw new Exception("Invalid boardIndex");

            }
            bool isPlugin = boardIndex == 2;
            m_client.ProgramFpga(srcFile, isPlugin);
        }


        /// <summary>
        /// The plugin HWID programs the plugin, the carrier HWID the carrier, any other ID returns
        /// false, as does a missing client; otherwise the service's result is returned.
        /// </summary>
        public bool FpgaReprogram(string hardwareId, string srcFile)
        {
            bool isPlugin = (hardwareId == PluginBoardHwid);
            if (m_client != null)
            {
                if (isPlugin || hardwareId == CarrierBoardHwid)
                {
                    return m_client.ProgramFpga(srcFile, isPlugin);

                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same client and board-index conditions as FpgaReprogram(int, string).
        /// </summary>
        public bool IsFpgaReprogramable(int boardIndex)
        {
            return (m_client != null && ((boardIndex == 1) || (boardIndex == 2)));
        }

        /// <summary>
        /// Reads m_hwInfo, so before a real Open this returns the constructor defaults; any index
        /// other than 1 or 2 gives "0".
        /// </summary>
        public string GetFPGAVersionCode(int boardIndex)
        {
            if (boardIndex == 1)
            {
                return m_hwInfo.CarrierFpgaVersion;
            }
            else if (boardIndex == 2)
            {
                return m_hwInfo.PluginFpgaVersion;
            }
            return "0";
        }

        public string GetFpgaFileExtension()
        {
            return "bit";
        }

        public IPimLatchAccess GetLatch(string latchName)
        {
            return null;
        }

        /// <summary>
        /// Returns null rather than an empty sequence, so callers must check before enumerating.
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
        /// Get all supported test point names
        /// </summary>
        /// <returns>test point name list</returns>
        public IDictionary<string, double> GetAllTestPoints()
        {
            return new Dictionary<string, double>();
        }

        /// <summary>
        /// Get a test point value
        /// </summary>
        /// <param name="name">test point name</param>
        /// <returns>test point value</returns>
        public double MeasureTestPoint(string name)
        {
            // Returns NaN for every name; GetAllTestPoints lists none.
            return double.NaN;
        }

        /// <summary>
        /// Get last temperatureof the specified thermometer
        /// </summary>
        /// <param name="thermometerName"></param>
        /// <returns></returns>
        public double GetTemperatorSensorShadowValue(string thermometerName)
        {
            return 0;
        }

        /// <summary>
        /// Get Thermometers available in upper level
        /// </summary>
        /// <returns></returns>
        public string[] GetListOfThermometers()
        {
            return new string[] { };
        }

        public System.Collections.ArrayList GetHardwareStatistics()
        {
            return new System.Collections.ArrayList();
        }

        public void StoreHardwareStatistics()
        {
        }

        public void DefaultHardwareStatistics(SAPhysics.PhysicsHardwareStatistics.ResetHardwareStats arg)
        {
        }
        #endregion

        #region IPimCalibration Members

        public System.Collections.Hashtable GetCalFileMap(int pimCalFileOffsetMinimum, string prefix)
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
        }

        public double GetValueInCalibration(string cmd)
        {
            return double.NaN;
        }

        public void ClearCalOverrides()
        {
        }

        /// <summary>
        /// Example with the default serial: "AlignmentHistory_M9300A_US00000000.txt"; after Open
        /// the service's serial is used.
        /// </summary>
        public string GetAlignmentFileHistoryName()
        {
            return String.Format("AlignmentHistory_{0}_{1}.txt", "M9300A", this.m_hwInfo.SerialNumber);
        }

        /// <summary>
        /// Run a receiver self test and store log in the specified file.
        /// </summary>
        /// <param name="logFileName">The name of self test log file</param>
        /// <param name="closeLog">Should true after complete</param>
        /// <returns>If self test pass or not</returns>
        public bool RunSelfTest(string logFileName, bool closeLog)
        {
            // Reports a pass without running anything or writing to logFileName.
            return true;
        }

        #endregion

        #region ICapeablity Members

        /// <summary>
        /// Reads the control flag at call time, so changes through CanControlReference show up
        /// here; only the source list differs, empty when control is not allowed, while the DAC
        /// width and external frequency limits are the same in both branches.
        /// </summary>
        public void GetCapabilities(ref HWCapabilitiesContainer hwCapabilities, HWConstructInfo hwConstructInfo)
        {
            FrequencyRefCapabilitiesContainer localContainer = new FrequencyRefCapabilitiesContainer();
            if (m_canControlReference)
            {
                localContainer.RefFreqSource =  new FrequencyReferenceType[] 
                { 
                    FrequencyReferenceType.Internal,
                    FrequencyReferenceType.External,
                    FrequencyReferenceType.AutoExternalFrequencyReference,
                };
                localContainer.ExtRefPulseCapable = false;
                localContainer.RefTimebaseDACBitness = 14;
                localContainer.IsExtRefLockBWPathWideAvailable = false;
                localContainer.IsExtRefLockBWPathXWideAvailable = false;
                localContainer.MaxExtRefFreq = 50000000;
                localContainer.MinExtRefFreq = 1000000;
            }
            else
            {
                localContainer.RefFreqSource = new FrequencyReferenceType[]
                {
                };
                localContainer.ExtRefPulseCapable = false;
                localContainer.RefTimebaseDACBitness = 14;
                localContainer.IsExtRefLockBWPathWideAvailable = false;
                localContainer.IsExtRefLockBWPathXWideAvailable = false;
                localContainer.MaxExtRefFreq = 50000000;
                localContainer.MinExtRefFreq = 1000000;
            }
            // The container is handed over through a method call on the passed object; the ref
            // parameter itself is never reassigned.
            hwCapabilities.SetFreqRefCapabilitiesContainer(localContainer);
        }


        public bool IsMimoSupported
        {
            get
            {
                return m_IsMimoSupported;
            }
            set
            {
                m_IsMimoSupported = value;
            }
        }

        #endregion
    }
}
