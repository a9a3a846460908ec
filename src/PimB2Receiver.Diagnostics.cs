using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Agilent.SAPhysics;
using Agilent.SAPhysics.PhysicsHardwareStatistics;

using Agilent.Physics;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.ReferenceControl;
using Agilent.Physics.Logging;


using Agilent.ObtPhysics.ModuleDriver.TRxModule.MockCore;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;



namespace Agilent.ObtPhysics
{
	/// <summary>
	/// This class is used to represent the receiver aspect of the front end.  It provides
	/// the interface between the receiver and the physics, tune, correction, calibrator and corruption classes.
	/// </summary>
	public partial class PimB2Receiver : PimObject, IPimReceiver, IPimDiagAccess, IPimSharingResources, ICapability
	{
		/// <summary>
		/// Method declaration used to get the alignment table.  This
		/// table is used by the cal/verify processing to display the alignments
		/// and tells the GUI if a Align All is required
		/// </summary>
		/// <param name="userOnly">a boolean telling if only cal and verification accessible alignments should be returned.</param>
		/// <returns>An ArrayList &lt;AlignmentInstanceInformation, containing information on the requested alignments&gt;</returns>
		public IDictionary<int, AlignmentInstanceInformation> GetAlignmentInfos(bool userOnly)
		{
			var alignments = new Dictionary<int, AlignmentInstanceInformation>();
            // Keys are only positions in this table and differ from AlignmentID. A "_Full" or
            // "Receiver" entry and its "_Verify" entry share one AlignmentID; the verify entry is
            // told apart by Setup = -1. userOnly is not consulted, so the whole table is always
            // returned.
            alignments.Add(1,   new AlignmentInstanceInformation { AlignmentID = 1,  AlignmentGroup = "Receiver_Full", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = true,  ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "RxVcoTuning",                Pim = this, Setup = 0,  RefTemperatureIndex = 0 });						
            alignments.Add(2,   new AlignmentInstanceInformation { AlignmentID = 3,  AlignmentGroup = "Receiver_Full", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = true,  ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "LoNullingCal",             Pim = this, Setup = 0,  RefTemperatureIndex = 0 });
            alignments.Add(3,   new AlignmentInstanceInformation { AlignmentID = 3,  AlignmentGroup = "Receiver_Verify", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = true,  ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "LoNullingCal_Verify",      Pim = this, Setup = -1, RefTemperatureIndex = 0 });
            alignments.Add(4,   new AlignmentInstanceInformation { AlignmentID = 4,  AlignmentGroup = "Receiver_Full", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = false, ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "StepCal",                   Pim = this, Setup = 0,  RefTemperatureIndex = 0 });
            alignments.Add(5,   new AlignmentInstanceInformation { AlignmentID = 4,  AlignmentGroup = "Receiver_Verify", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = true,  ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "StepCal_Verify",            Pim = this, Setup = -1, RefTemperatureIndex = 0 });
            alignments.Add(6,   new AlignmentInstanceInformation { AlignmentID = 5,  AlignmentGroup = "Receiver_Full", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = false, ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "IfAttenuator",               Pim = this, Setup = 0,  RefTemperatureIndex = 0 });
            alignments.Add(7,   new AlignmentInstanceInformation { AlignmentID = 5,  AlignmentGroup = "Receiver_Verify", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = true,  ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "IfAttenuator_Verify",        Pim = this, Setup = -1, RefTemperatureIndex = 0 });
            alignments.Add(8,   new AlignmentInstanceInformation { AlignmentID = 6,  AlignmentGroup = "Receiver_Full", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = true,  ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "RfResponseFactoryRefrence", Pim = this, Setup = 0,  RefTemperatureIndex = 0 });
            alignments.Add(9,   new AlignmentInstanceInformation { AlignmentID = 8,  AlignmentGroup = "Receiver_Full", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = false, ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "RfResponseFull",             Pim = this, Setup = 0,  RefTemperatureIndex = 0 });
            alignments.Add(10,  new AlignmentInstanceInformation { AlignmentID = 1,  AlignmentGroup = "Receiver_Verify", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = true,  ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "RxVcoTuning_Verify",         Pim = this, Setup = -1, RefTemperatureIndex = 0 });
            // Only the three "Receiver" entries are Align Now All entries. They stay valid for a 5
            // degree change or 7 days. Every other entry allows 65 degrees and never expires by
            // time.
            alignments.Add(11,  new AlignmentInstanceInformation { AlignmentID = 12, AlignmentGroup = "Receiver", IsAlignNowAll = true,  IsPowerUpAlign = false, IsFactoryOnly = false, ValidTemperatureChange = 5.0, ValidTimeChange = new TimeSpan(7, 0, 0, 0), AlignmentName = "RfResponseFast",          Pim = this, Setup = 0, RefTemperatureIndex = 0 });
            alignments.Add(13,  new AlignmentInstanceInformation { AlignmentID = 9,  AlignmentGroup = "Receiver", IsAlignNowAll = true,  IsPowerUpAlign = false, IsFactoryOnly = false, ValidTemperatureChange = 5.0, ValidTimeChange = new TimeSpan(7, 0, 0, 0, 0), AlignmentName = "IfSlope",               Pim = this, Setup = 0, RefTemperatureIndex = 0 });
            alignments.Add(14,  new AlignmentInstanceInformation { AlignmentID = 9,  AlignmentGroup = "Receiver_Verify", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = true,  ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "IfSlope_Verify",        Pim = this, Setup = -1, RefTemperatureIndex = 0 });
            // Key 12 is added after 13 and 14. A Dictionary does not promise enumeration order, so
            // callers must look entries up by key, not rely on their order.
            alignments.Add(12,  new AlignmentInstanceInformation { AlignmentID = 13, AlignmentGroup = "Receiver", IsAlignNowAll = true,  IsPowerUpAlign = false, IsFactoryOnly = false, ValidTemperatureChange = 5.0, ValidTimeChange = new TimeSpan(7, 0, 0, 0), AlignmentName = "ConversionGain",                Pim = this, Setup = 0,  RefTemperatureIndex = 0 });
            alignments.Add(15,  new AlignmentInstanceInformation { AlignmentID = 2,  AlignmentGroup = "Receiver_Full", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = true,  ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "LoPowerLevelCal",            Pim = this, Setup = 0,  RefTemperatureIndex = 0 });
            alignments.Add(16,  new AlignmentInstanceInformation { AlignmentID = 7,  AlignmentGroup = "Receiver_Full", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = true,  ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "RfResponseCal",              Pim = this, Setup = 0,  RefTemperatureIndex = 0 });
            // This ID is one more than the number of CalIDs_Receiver members, so it moves whenever
            // that enum gains or loses a member.
            alignments.Add(17,  new AlignmentInstanceInformation { AlignmentID = System.Enum.GetValues(typeof(Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Receiver.CalIDs_Receiver)).Length + 1, AlignmentGroup = "Corrections", IsAlignNowAll = false, IsPowerUpAlign = false, IsFactoryOnly = false, ValidTemperatureChange = 65.0, ValidTimeChange = TimeSpan.MaxValue, AlignmentName = "TemperatureCorrections", Pim = this, Setup = 0, RefTemperatureIndex = 0 });
			return alignments;
		}

		/// <summary>
		/// Method implementation for running a single alignment.
		/// </summary>
		/// <param name="calId"></param>
		/// <param name="setup"></param>
		/// <returns></returns>
		public bool RunSingleAlignment(int calId, int setup)
		{
			// The whole alignment run is delegated to the module utility using this receiver's
			// hardware object.
			return PimB2ModuleUtility.RunSingleAlignment(m_receiver, calId, setup);
        }

		/// <summary>
		/// Method implementation for querying the time and temperature of an alignment.
		/// </summary>
		/// <param name="calId"></param>
		/// <param name="temperature"></param>
		/// <param name="time"></param>
		public void GetTimeandTemperatureOfAlignment(int calId, out double temperature, out DateTime time)
		{
			PimB2ModuleUtility.GetTimeandTemperatureOfAlignment(m_receiver, calId, out temperature, out time);
        }

        /// <summary>
		/// Returns whether the FPGA on the requested board is reprogrammable or not.
		/// </summary>
		/// <param name="boardIndex">The board index to query for reprogrammable state.</param>
		/// <returns>True if the requested board is reprogrammable.  False otherwise</returns>
		public bool IsFpgaReprogramable(int boardIndex)
        {
            // Only the FDTD FPGA's need to be reprogrammable, this is all we need
            // to test if, boardIndex will be zero based.
            return boardIndex < 2;
		}

		/// <summary>
		///  Method implementation for updating FPGAs.
		/// </summary>
		/// <param name="boardIndex">The board index to be programmed.</param>
		/// <param name="srcFile">The location of the file containing the programming bitstream.</param>
		public void FpgaReprogram(int boardIndex, string srcFile)
		{
			m_receiver.Service.ProgramFpga(boardIndex, srcFile, false, ModularInstruments.FpgaUpdateOptionEnum.SoftwareDriven, true);
		}

		/// <summary>
		/// Method implementation for updating FPGAs.
		/// </summary>
		/// <param name="hardwareId">Location where FPGA is installed.  Its format will be as in "Down Converter|System|1"</param>
		/// <param name="srcFile">The location of the file containing the programming bitstream.</param>
		public bool FpgaReprogram(string hardwareId, string srcFile)
		{
			int index = PimB2ModuleUtility.GetBoardIndex(m_receiver, hardwareId);
			// -1 means no board matched hardwareId. Nothing is programmed and false is returned.
			if(index == -1)
			{
				return false;
			}
			else
			{
				FpgaReprogram(index, srcFile);
			}
			return true;		
		}

		/// <summary>
		/// Method implementation for querying the version of the FPGA.
		/// </summary>
		/// <param name="boardIndex">The board under test.</param>
		/// <returns>The version string with the format "DigitalDown Processor x.xx"</returns>
		public string GetFPGAVersionCode(int boardIndex)
		{
			return PimB2ModuleUtility.GetFpgaVersionInfo(m_receiver, boardIndex);
		}

		/// <summary>
		/// Return the file extension to be used when loading a file in a given download directory or through the scripting command center.
		/// </summary>
		/// <returns>A string representing the file extension we will use.</returns>
		public string GetFpgaFileExtension()
		{
			return "bit";
		}

		/// <summary>
		/// Returns the latch access object which can be used to control the requested latch.
		/// </summary>
		/// <param name="latchName">Name of the latch to control.</param>
		/// <returns>Latch access object.</returns>
		public IPimLatchAccess GetLatch(string latchName)
		{
			// The latch container is built lazily, by the same call that lists the latch names.
			if (m_LatchContainer == null)
			{
				GetSupportedLatchNames();
			}
			return m_LatchContainer[new LatchDef(latchName)];
		}

		/// <summary>
		/// Returns the collection of supported Cal files for the current system.
		/// Note that for PimB2 this does  not return anything as this is a mini-PIM.
		/// </summary>
		/// <returns>A collection representing the requested cal files.</returns>
		public IEnumerable<int> GetSupportedCalFiles()
		{
			// Returns null rather than an empty sequence, so callers must check for null before
			// enumerating.
			return null;
		}

		/// <summary>
		/// Returns the names of the latches available in the PIM.
		/// </summary>
		/// <returns>A collection of latch names.</returns>
		public IEnumerable<string> GetSupportedLatchNames()
		{
			// Latches are read from the module once and then cached for the life of this object.
			if (m_LatchContainer == null)
			{
				PimB2ModuleUtility.GetLatches(m_receiver, ref m_LatchContainer);
			}

			//The collection is the collection of keys in our instance dictionary.
			return m_LatchContainer.Keys.Select(k => k.Name);
		}

		/// <summary>
		/// Return all test points with their names and current values as a (name, value) dictionary.
		/// Returns a dictionary of TestPointName to TestPointValue.
		/// </summary>
		/// <returns>A dictionary of TestPointName to TestPointValue</returns>
		public IDictionary<string, double> GetAllTestPoints()
		{
			return PimB2ModuleUtility.GetAllTestPoints(m_receiver);
		}

		/// <summary>
		/// Method implementation of callback.
		/// </summary>
        /// <param name="Name"></param>
		/// <returns></returns>
        public double MeasureTestPoint(string Name)
        {
            // The measurement returns an array and only its first element is used as the test
            // point value.
            return m_receiver.Service.MeasureABus(Name, 800, 1, 0, 1)[0];
        }

		#region Temperature Sensors
		/// <summary>
		/// Method implementation of callback.
		/// </summary>
		/// <param name="thermometerName"></param>
		public double GetTemperatorSensorShadowValue(string thermometerName)
		{
			// -10.0 is what comes back for any name other than the two in GetListOfThermometers.
			// The unknown name is only traced, not thrown.
			double temperature = -10.0;

			// Figure out which temperature sensor we are reading
			if (thermometerName == "TEMP_SENSOR")
			{
				temperature = m_receiver.Temperature;
			}
			else if (thermometerName == "DC_A_TEMP")
			{
				temperature = m_receiver.DownConverter.Temperature;
			}
			else
			{
				Trace.WriteLine("Unknown thermometer: " + thermometerName);
			}

			return temperature;
		}

		#endregion Temperature Sensors
				
        /// <summary>
		/// Method implementation of callback.
		/// </summary>
		public ArrayList GetHardwareStatistics()
		{
			//No active module operating hours for PimB2.

			ArrayList hardStats = new ArrayList();
			// The array is empty, so the loop never runs and an empty list is always returned.
			string[] moduleModelNumbers = { };
			for (int i = 0; i < moduleModelNumbers.Length; i++)
			{
				hardStats.Add("Receiver " + moduleModelNumbers[i] + moduleModelNumbers[i]);
			}
			return hardStats;
		}

        /// <summary>
		/// Method implementation of callback.
		/// </summary>
		public void StoreHardwareStatistics()
		{
            //No active module operating hours for PimB2.
		}

		/// <summary>
		/// Method implementation of callback.
		/// </summary>
		/// <param name="arg"></param>
		public void DefaultHardwareStatistics(ResetHardwareStats arg)
		{
            //No active module operating hours for PimB2.
		}

		/// <summary>
		/// Method implementation of callback.
		/// </summary>
		public void ResetTranceiver()
		{
			// Writing this property is what requests the transceiver reset. The value 1 is the
			// only one written here.
			m_receiver.ResetTransceiver = 1;
		}

        /// <summary>
		/// Method implementation of callback.
		/// </summary>
		/// <param name="pimCalFileOffsetMinimum"></param>
		/// <param name="prefix"></param>
		public Hashtable GetCalFileMap(int pimCalFileOffsetMinimum, string prefix)
        {
            //A mapping of CalFileNumber to Sector in the PIM EEPROM
            //Where the cal file should be written to or read from.
			if (m_calibraionFileMap == null)
			{
				m_calibraionFileMap = new Hashtable();
                m_calibrationFileIds = new List<int>(); // the sorted list of Ids
                PimB2ModuleUtility.GetTableInformation(m_receiver, pimCalFileOffsetMinimum, prefix, m_calibraionFileMap, m_calibrationFileIds);
			}

			return m_calibraionFileMap;
		}

        /// <summary>
        /// Method implementation of callback.
        /// </summary>
        /// <param name="pimCalFileOffsetMinimum"></param>
        /// <param name="prefix"></param>
        public List<int> GetCalFileIds(int pimCalFileOffsetMinimum, string prefix)
        {
            //A List of CalFileId Ordered by the Sector in the PIM EEPROM
            //Where the cal file should be written to or read from.
            if (m_calibrationFileIds == null)
            {
                // Mirrors GetCalFileMap. The map is replaced along with the id list, so the two
                // always come from the same fill.
                m_calibraionFileMap = new Hashtable();
                m_calibrationFileIds = new List<int>(); // the sorted list of Ids
                PimB2ModuleUtility.GetTableInformation(m_receiver, pimCalFileOffsetMinimum, prefix, m_calibraionFileMap, m_calibrationFileIds);
            }

            return m_calibrationFileIds;
        }

        /// <summary>
        /// Method implementation of callback.
        /// </summary>
        /// <param name="calFileNumber"></param>
		public int GetCalFileSize(int calFileNumber)
		{
			return PimB2ModuleUtility.GetCalFileSize(m_receiver, calFileNumber);
		}

        #region Calibration Overrides and Set/Get Calibration
        /// <summary>
		/// Method implementation of callback.
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="input"></param>
		public void SetValueInCalibration(string cmd, double input)
        {
		}

		/// <summary>
		/// Method implementation of callback.
		/// </summary>
		/// <param name="cmd"></param>
		public double GetValueInCalibration(string cmd)
		{
			return 0.0;
		}

		/// <summary>
		/// Method implementation of callback.
		/// </summary>
		public void ClearCalOverrides()
		{
        }
		#endregion

		/// <summary>
		/// The file name of the history file.
		/// </summary>
		/// <returns>History file name.</returns>
		public string GetAlignmentFileHistoryName()
		{
			Agilent.ObtPhysics.ModuleDriver.TRxModule.Transceiver transceiver = m_receiver.TransceiverModule;

			// Reading model or serial number can throw. The catch keeps a usable file name instead
			// of letting history logging fail.
			try
			{
				string ModelNumber = transceiver.ModelNumber;
				string SerialNumber = transceiver.SerialNumber;
				return string.Format("AlignmentHistory_{0}_{1}.txt", ModelNumber, SerialNumber);
			}
			catch
			{
				return "AlignmentHistory_M9430A_USXXXXXXXXXX.txt";
			}
		}

		/// <summary>
		/// Needed for self test logging on the ESU board.
		/// </summary>
		/// <param name="fileName">Needed for self test logging only</param>
		/// <param name="closeLog">Needed for self test logging only</param>
		public bool RunSelfTest(string fileName, bool closeLog)
		{
			// As of U2008 -- we need this for ESU self test.

			if (!closeLog)
			{
				m_receiver.TransceiverModule.StartSelfTestLog(fileName);
			}

			bool passed = true;

			// &= keeps running every remaining test after a failure, so the log records all
			// boards. The result is true only if all of them passed.
			passed &= m_receiver.TransceiverModule.RunSelfTest(1);   //Downconverter	

			// The log file name selects which set of self-test IDs is run. The two sets differ by
			// 2000 for each board.
			if (fileName.Contains("M9421A"))
			{
				passed &= m_receiver.TransceiverModule.RunSelfTest(900);  //Power Split w/ BW Switch 
				passed &= m_receiver.TransceiverModule.RunSelfTest(1000);  //System Preamplifier Board 
				passed &= m_receiver.TransceiverModule.RunSelfTest(1200);  //Lo Translator 
				passed &= m_receiver.TransceiverModule.RunSelfTest(1300);  //Front End Conn - includes Limiter Board now
			}
			else
			{
				passed &= m_receiver.TransceiverModule.RunSelfTest(2900);  //Power Split w/ BW Switch 
				passed &= m_receiver.TransceiverModule.RunSelfTest(3000);  //System Preamplifier Board 
				passed &= m_receiver.TransceiverModule.RunSelfTest(3200);  //Lo Translator 
				passed &= m_receiver.TransceiverModule.RunSelfTest(3300);  //Front End Conn - includes Limiter Board now
			}


			if (closeLog)
			{
				m_receiver.TransceiverModule.CloseSelfTestLog(fileName);
			}

			return passed;
		}

		/// <summary>
		/// Method implementation of simulation callback.
		/// </summary>
		/// <param name="destination"></param>
		public void SimulateDummyData(IQSignal destination)
        {
			int desination_offset = destination.Data.Offset;
			//Load ten pts of test data into the measurement signal.
			//will not always have this large buffer and the macro will fail
			//if we attempt to write beyond the bounds of the signal's data buffer
			//This is for M9000 driver simulator or debugging only.
			for (int index = 0; index < SIMULATED_TEST_DATA_SIZE; index++)
			{
				// The element type must match the buffer's data type, so each value is cast to
				// double or float before SetValue.
				if (destination.Data.DataType == DataType.DataType64)
				{
					destination.Data.Buffer.SetValue((double)TESTDATA[index], desination_offset + index);
				}
				else
				{
					destination.Data.Buffer.SetValue((float)TESTDATA[index], desination_offset + index);
				}
			}
        }

		/// <summary>
		/// Method implementation of simulation callback.
		/// </summary>
		/// <param name="destination"></param>
		/// <param name="cw"></param>
		/// <param name="numberOfPoints"></param>
		/// <param name="ifBandwidth"></param>
		public void SimulateSignalGenerator(IQSignal destination, bool cw, int numberOfPoints, double ifBandwidth)
		{
			double IrampValue = 0.00000001;
			double QrampValue = 0.00000001;

			if (cw)
			{
				IrampValue = 0.0707107;
				QrampValue = IrampValue;
			}

			int desination_offset = destination.Data.Offset;
			for (int index = 0; index < numberOfPoints; index++)
			{
				if (destination.Data.DataType == DataType.DataType64)
				{
					destination.Data.Buffer.SetValue(IrampValue, desination_offset + (index * 2));
					destination.Data.Buffer.SetValue(QrampValue, desination_offset + (index * 2 + 1));
				}
				else
				{
					destination.Data.Buffer.SetValue((float)IrampValue, desination_offset + (index * 2));
					destination.Data.Buffer.SetValue((float)QrampValue, desination_offset + (index * 2 + 1));
				}
			}
			// Noise is added to the values just written, so it must come after the ramp loop.
			ApplySimulatedNoise(destination, ifBandwidth, numberOfPoints);
		}

		/// <summary>
		/// Method implementation of simulation callback.
		/// </summary>
		/// <param name="destination"></param>
		/// <param name="filePath"></param>
		/// <param name="numberOfPoints"></param>
		/// <param name="ifBandwidth"></param>
		/// <param name="addNoise"></param>
		public int SimulateFromFile(IQSignal destination, string filePath, int numberOfPoints, double ifBandwidth, bool addNoise)
        {
            int captureSize = 0;
			// If the file is missing, dummy data is used and 0 is returned as the capture size.
			if (File.Exists(filePath))
			{
				try
				{
					using (StreamReader sr = new StreamReader(filePath))
					{

					    int desination_offset = destination.Data.Offset;

					    // The first line alone decides the format. If the file is empty, line is
					    // null and the Split below throws; the catch then falls back to dummy
					    // data.
					    string line = sr.ReadLine();


					    // An empty separator array makes Split break on whitespace, and
					    // RemoveEmptyEntries collapses runs of spaces.
					    char [] spaceDelimiter = new char[0];
					    string [] tokens = line.Split(spaceDelimiter, StringSplitOptions.RemoveEmptyEntries);
					    if(tokens.Length > 1) //We have multiple points on a single line
					    {

					      // The first token is a count and is skipped. The rest are interleaved
					      // I/Q values, capped at 2 * numberOfPoints. Example: "4 1 2 3 4" with
					      // numberOfPoints 1 writes 1 and 2 and returns 1.
					      int tokensToProcess = tokens.Length - 1; // The length we report back on the first line
					      if((numberOfPoints * 2) < tokensToProcess)
						tokensToProcess = numberOfPoints * 2;

					      for (int index = 0; index < tokensToProcess; index++)
				          {
					        if (destination.Data.DataType == DataType.DataType64)
					        {
					  	  destination.Data.Buffer.SetValue(double.Parse(tokens[index+1]), desination_offset + index);
					        }
					        else
					        {
					  	  destination.Data.Buffer.SetValue(float.Parse(tokens[index+1]), desination_offset + index);
					        }
				          }
					    // Integer division drops a trailing unpaired value, so an odd token count
					    // yields one fewer pair than the values written.
					    captureSize = tokensToProcess / 2;
					    }
					    else //We have single points per a line
					    {
					      // Reading stops at numberOfPoints pairs or at end of file. Blank lines
					      // are skipped and not counted.
					      while(captureSize < numberOfPoints && (line = sr.ReadLine()) != null)
					      {
						if(!line.Equals(""))
						{
						  tokens = line.Split(spaceDelimiter, StringSplitOptions.RemoveEmptyEntries);
						  if (destination.Data.DataType == DataType.DataType64)
						  {
						    destination.Data.Buffer.SetValue(double.Parse(tokens[0]), desination_offset + (captureSize * 2));
						  }
						  else
						  {
						    destination.Data.Buffer.SetValue(float.Parse(tokens[0]), desination_offset + (captureSize * 2));
						  }

						  if(tokens.Length == 2) //We have Q on the same line
						  {
						    if (destination.Data.DataType == DataType.DataType64)
						    {
						      destination.Data.Buffer.SetValue(double.Parse(tokens[1]), desination_offset + ((captureSize * 2) + 1));
						    }
						    else
						    {
						      destination.Data.Buffer.SetValue(float.Parse(tokens[1]), desination_offset + ((captureSize * 2) + 1));
						    }
						  }
						  else //Q is on next line
						  {
						    // If the Q line is missing, line is null and Trim throws. The catch
						    // then overwrites the buffer with dummy data.
						    line = sr.ReadLine();
						    if (destination.Data.DataType == DataType.DataType64)
						    {
						      destination.Data.Buffer.SetValue(double.Parse(line.Trim()), desination_offset + ((captureSize * 2) + 1));
						    }
						    else
						    {
						      destination.Data.Buffer.SetValue(float.Parse(line.Trim()), desination_offset + ((captureSize * 2) + 1));
						    }
						  }

						  captureSize++;
						}
					      }
					    }
					}
				}
				catch (Exception e)
				{
					// Any read or parse failure is traced and replaced by dummy data. captureSize
					// keeps the number of pairs completed before the failure.
					PhysicsTrace.TraceException("SimulateFromFile", e);
                    SimulateDummyData(destination);
				}

			}
			else
			{
				SimulateDummyData(destination);
			}

			// Noise is applied to whatever the buffer now holds, including dummy data, over
			// numberOfPoints pairs.
			if (addNoise)
			{
				ApplySimulatedNoise(destination, ifBandwidth, numberOfPoints);
			}

            return captureSize;

		}


		private void ApplySimulatedNoise(IQSignal destination, double ifBandwidth, int numberOfPoints)
		{
			// Noise scales with the square root of bandwidth: quadrupling ifBandwidth doubles
			// noiseVoltage.
			double noiseVoltage = Math.Sqrt(ifBandwidth) * NOISE_VOLT_DENSITY;

			int desination_offset = destination.Data.Offset;
			// Adds to the existing values rather than replacing them, so the buffer must already
			// hold data for offset + 2 * numberOfPoints entries.
			for (int index = 0; index < numberOfPoints; index++)
			{
			    if (destination.Data.DataType == DataType.DataType64)
			    {
			        destination.Data.Buffer.SetValue((double)destination.Data.Buffer.GetValue(desination_offset + (index * 2)) + GenerateRandomNoise(noiseVoltage), desination_offset + (index * 2));
			        destination.Data.Buffer.SetValue((double)destination.Data.Buffer.GetValue(desination_offset + (index * 2 + 1)) + GenerateRandomNoise(noiseVoltage), desination_offset + (index * 2 + 1));
			    }
			    else
			    {
			        destination.Data.Buffer.SetValue((float)destination.Data.Buffer.GetValue(desination_offset + (index * 2)) + (float)GenerateRandomNoise(noiseVoltage), desination_offset + (index * 2));
			        destination.Data.Buffer.SetValue((float)destination.Data.Buffer.GetValue(desination_offset + (index * 2 + 1)) + (float)GenerateRandomNoise(noiseVoltage), desination_offset + (index * 2 + 1));
			    }
			}
        }

		private double GenerateRandomNoise(double noiseVoltage)
		{
			// NextDouble is in [0, 1), so random lies in [-1, 1). For example, 0.75 gives 0.5.
			Double random = (2 * (m_RandomNumberGenerator.NextDouble() / 1 - .5));

			// Splitting off the sign and taking Abs then multiplying the sign back leaves the
			// value unchanged. The result is 0.7071 * noiseVoltage * random.
			double randomSign = 0;
			if (random < 0)
			{
				randomSign = -1;
				random = Math.Abs(random);
			}
			else
				randomSign = 1;

			return 0.7071 * noiseVoltage * random * randomSign;
        }

		/// <summary>
		/// Method implementation of simulation callback.
		/// </summary>
		public string[] GetListOfThermometers()
		{
			// These names are the only ones GetTemperatorSensorShadowValue recognizes. Keep the
			// two lists in step.
			return new string[] { "TEMP_SENSOR", "DC_A_TEMP" };
		}


		#region Status handling

		private void InitStatusEvent()
		{
			// The delegates are kept in fields so the same instances can be removed in
			// UnRegisterStatusEvents. This must run before RegisterStatusEvents.
			SetLOUnlockEventHandler = new EventHandler(SetLOUnlock);
			ClearLOUnlockEventHandler = new EventHandler(ClearLOUnlock);
			Set2ndLOUnlockEventHandler = new EventHandler(Set2ndLOUnlock);
			Clear2ndLOUnlockEventHandler = new EventHandler(Clear2ndLOUnlock);
			SetExternalReferenceMissingHandler = new EventHandler(SetExternalReferenceMissing);
			ClearExternalReferenceMissingHandler = new EventHandler(ClearExternalReferenceMissing);
			SignalResetAfterExtRefRecoverHandler = new EventHandler(SignalResetAfterExtRefRecover);
		}

		private void RegisterStatusEvents()
		{
			// Each lock or recover event clears the status that its paired unlock or missing event
			// sets.
			m_receiver.DownConverter.Lo1Lock += ClearLOUnlockEventHandler;
			m_receiver.DownConverter.Lo1Unlock += SetLOUnlockEventHandler;
			m_receiver.DownConverter.Lo2Lock += Clear2ndLOUnlockEventHandler;
			m_receiver.DownConverter.Lo2Unlock += Set2ndLOUnlockEventHandler;
			m_receiver.DownConverter.ExtRefMissing += SetExternalReferenceMissingHandler;
			m_receiver.DownConverter.ExtRefRecover += ClearExternalReferenceMissingHandler;
			m_receiver.SignalResetAfterExtRefRecover += SignalResetAfterExtRefRecoverHandler;
		}

		private void UnRegisterStatusEvents()
		{
			// Removes exactly the delegate instances added in RegisterStatusEvents. Running it
			// before they are created has nothing to match.
			m_receiver.DownConverter.Lo1Lock -= ClearLOUnlockEventHandler;
			m_receiver.DownConverter.Lo1Unlock -= SetLOUnlockEventHandler;
			m_receiver.DownConverter.Lo2Lock -= Clear2ndLOUnlockEventHandler;
			m_receiver.DownConverter.Lo2Unlock -= Set2ndLOUnlockEventHandler;
			m_receiver.DownConverter.ExtRefMissing -= SetExternalReferenceMissingHandler;
			m_receiver.DownConverter.ExtRefRecover -= ClearExternalReferenceMissingHandler;
			m_receiver.SignalResetAfterExtRefRecover -= SignalResetAfterExtRefRecoverHandler;
		}

		private void SetLOUnlock(object sender, EventArgs args)
		{
			try
			{
				// Hardware events can arrive on other threads. The lock serializes updates to the
				// shared status reporter.
				lock (m_lockobject)
				{
					StatusReporter.SetLOUnlock();
				}
			}
			catch (Exception ex)
			{
				// The wrapped exception propagates back to whoever raised the hardware event.
				throw new Exception("Physics Status: Set LO UnLock error.", ex);
			}
		}

		private void ClearLOUnlock(object sender, EventArgs args)
		{
			try
			{
				lock (m_lockobject)
				{
					StatusReporter.ClearLOUnlock();
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Physics Status: Clear LO UnLock error.", ex);
			}
		}

		private void Set2ndLOUnlock(object sender, EventArgs args)
		{
			try
			{
				lock (m_lockobject)
				{
					// A second LO unlock is reported as an incorrect lock on the 4800 MHz second
					// LO status.
					StatusReporter.Set4800MHzSecondLOLockStatus(FrequencyReferenceLockStatus.UnlockIncorrectLock);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Physics Status: Set 2ndLO UnLock error.", ex);
			}
		}

		private void Clear2ndLOUnlock(object sender, EventArgs args)
		{
			try
			{
				lock (m_lockobject)
				{
					StatusReporter.Set4800MHzSecondLOLockStatus(FrequencyReferenceLockStatus.Locked);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Physics Status: Clear 2ndLO UnLock error.", ex);
			}
		}

		private void SetExternalReferenceMissing(object sender, EventArgs args)
		{
			try
			{
				lock (m_lockobject)
				{
					// The external 10 MHz reference is reported with all three flags false when
					// missing.
					StatusReporter.SetFrequencyReferenceStatus(FrequencyReferenceType.External10MHz, false, false, false);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Physics Status: Set External Reference Missing error.", ex);
			}
		}

		private void ClearExternalReferenceMissing(object sender, EventArgs args)
		{
			try
			{
				lock (m_lockobject)
				{
					// On recovery the first two flags become true; the third stays false in both
					// cases.
					StatusReporter.SetFrequencyReferenceStatus(FrequencyReferenceType.External10MHz, true, true, false);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Physics Status: Clear External Reference Missing error.", ex);
			}
		}

		/// <summary>
		/// Indicate to the Hardware that a reset is needed.
		/// Called after a "Reference recovered" event, we've determined that
		/// a refence is OK again.
        /// </summary>
		private void SignalResetAfterExtRefRecover(object sender, EventArgs args)
		{
			// Both events are set before subscribers are told, so anything waiting on them is
			// released first.
			m_armed.Set();
			abortEvent.Set();
            // The null check avoids invoking the event when there are no subscribers.
            if (AbortAndRestartAfterExtRefRecoverHandler != null)
				AbortAndRestartAfterExtRefRecoverHandler(this, new EventArgs());
		}

		#endregion


		/// <summary>
		/// Notification when the state of the reference changes
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void ReferenceStatusChanged(object sender, EventArgs args)
		{
			try
			{
				lock (m_lockobject)
				{
					// The status arguments are read from sender, not from args. If sender is
					// another type, nothing is done.
					ReferenceStatusEventArgs rsea = sender as ReferenceStatusEventArgs;

					if (IsMimoSupported && rsea != null)
					{

                        // InitializeSyncRef10 is called only when the reference reports locked and
                        // MIMO is supported.
                        if (m_receiver != null && rsea.Unlocked == false)
						{
							//For Mimo we must call InitializeSyncRef10 when the reference becomes available
							m_receiver.Digitizer.InitializeSyncRef10();
						}
					}                                       
                        
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Physics Status: Reference Status Changed.", ex);
			}
		}
	}
}
