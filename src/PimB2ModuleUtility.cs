/*
 * Static helpers for the transceiver that a receiver module and a source module share.
 * CreatePimB2Modules builds one Transceiver on first use and keeps it in the static
 * TransceiverObject, and ClearPimB2Modules closes it and clears the field. Extension methods on
 * IModule read test points, latches, FPGA versions and board indices through the module's Service.
 * Extension methods on CommonParentModule turn a flat table index into a row and column using the
 * table size, and they load or save cal models by marking entries Selected first.
 * RunSingleAlignment needs TransceiverObject to be set and reports its result through static
 * fields that its event handlers fill in, so every call shares that state.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.ServiceProcess;

using Agilent.ModularInstruments;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Common;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common;
using Agilent.Physics;
using Agilent.Physics.Logging;

namespace Agilent.ObtPhysics
{
    public static class PimB2ModuleUtility
    {
        /// <summary>
        /// Shared by every wrapper that CreatePimB2Modules builds, until ClearPimB2Modules resets
        /// it; RunSingleAlignment reads it without a null check, so a transceiver must have been
        /// created before any alignment runs.
        /// </summary>
        public static Transceiver TransceiverObject = null;

        /// <summary>
        /// Hardware IDs are compared as strings in GetBoardIndex; they are const so they can be
        /// used as switch case labels.
        /// </summary>
        public const string m_HardwareIDForBBG = "136";
        public const string m_HardwareIDForModulator = "137";
        public const string m_HardwareIDForWDIF = "138";
        public const string m_HardwareIDForDownConverter = "139";
        public const string m_HardwareIDForRFIO = "140";
        public const string m_HardwareIDForPowerSupply = "141";
        public const string m_HardwareIDForTRX = "142";

        /// <summary>
        /// Board index that both module kinds return for the TRX ID, kept apart from the 0 to 3
        /// indices used for the other boards.
        /// </summary>
        public const int m_TrxBoardIndex = 256;

        /// <summary>
        /// Set by Cal_AlignmentException while an alignment runs, and rethrown by OnCalDone once
        /// the handlers have been detached.
        /// </summary>
        private static Exception CalException;
        /// <summary>
        /// Each run starts at AlignFinished; the validation handler overwrites it, or the
        /// ArgumentException path sets AlignAborted. Only AlignSuccess makes RunSingleAlignment
        /// return true.
        /// </summary>
        private static AlignDoneStatusEnum m_ValidationStatus;
        /// <summary>
        /// Set by the ValidationCompleted handler to show that validation already stored the data,
        /// so RunSingleAlignment skips its own table write.
        /// </summary>
        private static Boolean m_DataStored;

        /// <summary>
        /// As there are many interdependency love between the modules, they are created in a just combined manner
        /// </summary>
        /// <param name="receiverAddress"></param>
        /// <param name="sourceAddress"></param>
        /// <param name="options"></param>
        /// <param name="simulate"></param>
        /// <param name="pimB2Receiver"></param>
        ///  <param name="pimB2Source"></param>
        ///  <param name="debugTraceLevel"></param>
        public static void CreatePimB2Modules(string receiverAddress,
                             string sourceAddress,
                            string options,
                            bool simulate,
                            out PimB2Receiver pimB2Receiver,
                            out PimB2Source pimB2Source,
                            SourceLevels debugTraceLevel = SourceLevels.Critical)
        {
            // The transceiver is built only on the first call; later calls reuse it whatever
            // addresses, options or simulate flag they pass, until ClearPimB2Modules sets the
            // field back to null.
            if (TransceiverObject == null)
                TransceiverObject = (new TRxModuleFactory()).CreateTransceiver(receiverAddress, sourceAddress, options, simulate);

            // Both wrappers get the same transceiver instance; Address only records the string the
            // caller passed.
            pimB2Receiver = new PimB2Receiver(TransceiverObject);
            pimB2Receiver.Address = receiverAddress;
            pimB2Source = new PimB2Source(TransceiverObject);
            pimB2Source.Address = sourceAddress;
        }

        /// <summary>
        /// Format Construction Errors to be logged.
        /// </summary>
        internal static Boolean GetConstructionErrors(List<ErrorLogItem> errorList, StringBuilder errorString, StringBuilder warningString)
        {
            // Only CriticalError items set failed; Warning items are collected but do not fail the
            // result, and other priorities are dropped.
            Boolean failed = false;

            if (errorList.Count > 0)
            {
                foreach (ErrorLogItem item in errorList)
                {
                    // Commas and newlines become spaces, so "a,b\nc" is appended as "(a b c)"; the
                    // entries follow each other with no separator, as in "(x)(y)".
                    String msg = item.Message.Replace(',', ' ').Replace('\n', ' ');
                    if (item.Priority == ErrorPriorities.CriticalError)
                    {
                        errorString.Append("(");
                        errorString.Append(msg);
                        errorString.Append(")");
                        failed = true;
                    }
                    else if (item.Priority == ErrorPriorities.Warning)
                    {
                        warningString.Append("(");
                        warningString.Append(msg);
                        warningString.Append(")");
                    }
                }
            }
            return failed;
        }

        /// <summary>
        /// As there are many interdependency love between the modules, they are closed in a just combined manner
        /// </summary>
        public static void ClearPimB2Modules()
        {
            // Closing and then nulling the field lets the next CreatePimB2Modules call build a
            // fresh transceiver; a second call here does nothing.
            if (TransceiverObject != null)
            {
                TransceiverObject.Close();
                TransceiverObject = null;
            }
        }

        /// <summary>
        /// Gets the chassisAddress
        /// </summary>
        /// <returns></returns>
        public static string GetChassisAddress()
        {
            // Scans VISA PXI resources with no config store, mapping one vendor:device ID pair to
            // a frame type name; Find below keeps only that frame type.
            DeviceFinder pimScanner =
               new DeviceFinder((AgilentIviConfigStore)null,
               "PXI?*INSTR",
               new Dictionary<string, string>() { { "15BC:123C", "M9018A" } },
               "agVisa32.dll");

            List<String> frameTypes = new List<String>() { "M9018A" };

            pimScanner.Find(frameTypes);

            // A resource name is returned only when exactly one matching chassis is found; finding
            // none or several both give an empty string.
            if (pimScanner.Modules.Count == 1)
                return pimScanner.Modules[0].ResourceName; //"PXI15::0::0::INSTR";
            else
                return string.Empty;
        }

        /// <summary>
        /// Gets the MimoConfig.xml files. This file tells which device reads which antenna
        /// </summary>
        public static MimoConfig GetMimoConfig()
        {
            // This default instance is returned when the file is missing or cannot be
            // deserialized, because the catch swallows every exception.
            MimoConfig mimoConfig = new MimoConfig();
            TextReader reader = null;
            try
            {
                // The file is read from the machine-wide common application data folder, not from
                // a per-user folder.
                reader = new StreamReader
                        (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight", "X-Series Instrument", "MimoConfig.xml"));

                XmlSerializer deserializer = new XmlSerializer(typeof(MimoConfig));
                mimoConfig = (MimoConfig)deserializer.Deserialize(reader);
                reader.Close();
            }
            catch (Exception)
            {
                // Closes the reader on the failure path as well; reader stays null if opening the
                // file was what failed.
                if (reader != null) reader.Close();
            }

            return mimoConfig;
        }

        /// <summary>
        /// Get all test points
        /// </summary>
        public static IDictionary<string, double> GetAllTestPoints(this IModule module)
        {
            Dictionary<string, double> result = new Dictionary<string, double>();
            string[] availableNodesName = new string[0];
            // Node names arrive as one comma-separated string; each name is measured once and the
            // first element of the returned array is stored, and a name listed twice makes
            // Dictionary.Add throw.
            availableNodesName = module.Service.GetABusNodeNames().Split(',');
            for (int i = 0; i < availableNodesName.Length; i++)
                result.Add(availableNodesName[i], module.Service.MeasureABus(availableNodesName[i], 800, 1, 0, 1)[0]);

            return result;
        }

        /// <summary>
        /// Splits on ',' or ';' and drops empty entries, then keeps only the even positions; for
        /// example "A,x;B,y" gives entries [A,x,B,y] and returns [A,B].
        /// </summary>
        private static List<string> GetRegisterNamesByGroupName(IModule module, string groupName)
        {
            String registerList = module.Service.GetRegisterNames(groupName);
            char[] delim = { ',', ';' };
            String[] entries = registerList.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            List<string> registerNames = new List<string>();
            for (int i = 0; i < entries.Length; i += 2)
            {
                registerNames.Add(entries[i]);
            }

            return registerNames;
        }

        /// <summary>
        /// Fills a latch dictionary to have access to chipkill latch values, for example.
        /// </summary>
        public static void GetLatches(this IModule module, ref Dictionary<LatchDef, IPimLatchAccess> latchContainer)
        {
            // The ref argument is replaced by a new dictionary, so whatever the caller passed in
            // is discarded; software latches are added first as read-access RegisterLatch entries
            // with an empty register name.
            latchContainer = new Dictionary<LatchDef, IPimLatchAccess>();

            foreach (String latchName in module.Service.GetSoftwareLatchNames().Split(','))
            {
                if (!string.IsNullOrEmpty(latchName))
                {
                    LatchDef latch = new LatchDef(latchName, "SoftwareLatches", "", LatchAccessType.Read, 0, 0, 1, LatchType.RegisterLatch);
                    PimB2LatchAccess pimB2LatchAccess = new PimB2LatchAccess(latch, module);
                    latchContainer.Add(latch, pimB2LatchAccess);
                }
            }

            foreach (String registerGroupName in module.Service.GetRegisterGroups().Split(','))
            {
                // The "Buffers" register group is always skipped.
                if (registerGroupName == "Buffers") continue;

                foreach (String registerName in GetRegisterNamesByGroupName(module, registerGroupName))
                {
                    // A register is skipped when a latch with the same RegisterName already
                    // exists, so a register name that appears in several groups is taken only from
                    // the first group listed.
                    if (!latchContainer.Keys.Any(k => k.RegisterName == registerName))
                    {
                        try
                        {
                            // The definition splits on ',' or ';' into a chip select number, then
                            // access flags joined by '|' (each parsed case-sensitively as a
                            // LatchAccessType name and ORed onto NoAccess), then groups of three:
                            // field name, start bit and bit count.
                            String[] registerDefinition = module.Service.GetRegisterDefinition(registerGroupName, registerName).Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                            int chipSelectNumber = int.Parse(registerDefinition[0]);
                            char[] delim = { '|' };
                            string[] accessType = registerDefinition[1].Split(delim, StringSplitOptions.RemoveEmptyEntries);
                            LatchAccessType registerLatchAccess = LatchAccessType.NoAccess;
                            for (int i = 0; i < accessType.Length; i++)
                            {
                                registerLatchAccess |= (LatchAccessType)Enum.Parse(typeof(LatchAccessType), accessType[i], false);
                            }

                            LatchType registerType;
                            // A definition of up to five entries holds at most one triple and
                            // gives one unnamed BitPerFieldRegister latch; for example
                            // "0,Read,F,3,2" gives start bit 3, two bits and field name "". Longer
                            // definitions keep the field names.
                            if (registerDefinition.Length <= 5)
                                registerType = LatchType.BitPerFieldRegister;
                            else
                                registerType = LatchType.FieldPerBitRegister;

                            // An incomplete final triple throws out of range and is caught below,
                            // but latches already added for that register stay in the container.
                            for (int i = 2; i < registerDefinition.Length; i += 3)
                            {
                                String fieldName = "";
                                if (registerType == LatchType.FieldPerBitRegister)
                                    fieldName = registerDefinition[i];
                                int startBitIndex = int.Parse(registerDefinition[i + 1]);
                                int numBits = int.Parse(registerDefinition[i + 2]);
                                LatchDef latch = new LatchDef(fieldName, registerGroupName, registerName, registerLatchAccess, startBitIndex, numBits, 1, registerType);
                                PimB2LatchAccess pimB2LatchAccess = new PimB2LatchAccess(latch, module);
                                latchContainer.Add(latch, pimB2LatchAccess);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure on one register is traced and only that register is
                            // skipped; the loop carries on with the rest.
                            PhysicsTrace.TraceException("PimB2.CreateLatches()", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the fpga version. 
        /// </summary>
        public static string GetFpgaVersionInfo(this IModule module, int boardIndex)
        {
            // boardIndex is expected to come from GetBoardIndex, for example m_TrxBoardIndex for
            // the TRX board.
            return module.Service.GetFpgaVersion(boardIndex);
        }

        /// <summary>
        /// Gets the boardIndex. 
        /// </summary>
        public static int GetBoardIndex(this IModule module, string hardwareID)
        {
            // Source and receiver modules number their boards differently; a receiver given "140"
            // returns 2, while a source given "140" returns -1, as does any unknown ID or any
            // other module type.
            if (module is SourceModule)
            {
                switch (hardwareID)
                {
                    case m_HardwareIDForBBG:
                        return 0;
                    case m_HardwareIDForModulator:
                        return 1;
                    case m_HardwareIDForTRX:
                        return m_TrxBoardIndex;
                    default:
                        return -1;
                }
            }
            else if (module is ReceiverModule)
            {
                switch (hardwareID)
                {
                    case m_HardwareIDForWDIF:
                        return 0;
                    case m_HardwareIDForDownConverter:
                        return 1;
                    case m_HardwareIDForRFIO:
                        return 2;
                    case m_HardwareIDForPowerSupply:
                        return 3;
                    case m_HardwareIDForTRX:
                        return m_TrxBoardIndex;
                    default:
                        return -1;
                }
            }
            return -1;

        }

        /// <summary>
        /// Get Column and Row by file tables offset
        /// </summary>
        private static void GetRowAndColumnByIndex(this CommonParentModule module, int fileN, int index, out int row, out int column)
        {
            // The second dimension is used as the row width: with dimension2 = 4, index 10 gives
            // row 2 and column 2. When dimension2 is 0 the table is treated as one-dimensional, so
            // row equals index and column is 0; dimension1 is not checked.
            int dimension1;
            int dimension2;
            module.CalModel.GetTableSize(fileN, out dimension1, out dimension2);
            row = dimension2 == 0 ? index : index / dimension2;
            column = dimension2 == 0 ? dimension2 : index % dimension2;
        }

        /// <summary>
        /// Write a file from EE cells directly.
        /// </summary>
        public static void WriteEECalFileDirect(this CommonParentModule module, int fileN, int[] newData)
        {
            //No support within the new cal model
        }

        /// <summary>
        /// Read a file from from EE cells directly.
        /// </summary>
        public static void ReadEECalFileDirect(this CommonParentModule module, int fileN, out int[] newData)
        {
            //No support within the new cal model
            newData = null;
        }

        /// <summary>
        /// Clears a file.
        /// </summary>
        public static void ClearCalFile(this CommonParentModule module, int fileN)
        {
            // Clearing goes entirely to the cal model's ResetTableData for this table number.
            module.CalModel.ResetTableData(fileN);
        }

        /// <summary>
        /// Writes a file in ee_memory.
        /// </summary>
        public static void WriteCalFile(this CommonParentModule module, int fileN)
        {
            int id;
            int tableNumber;

            // fileN is decoded into a cal ID and a table number; only the ID is used here, and an
            // ID of -1 selects every cal entry.
            module.CalModel.ParseCalTableNumber(fileN, out id, out tableNumber);

            String calFileName = String.Empty;

            // An ID of -1 forces disk-file mode without reading the latch, because ||
            // short-circuits; otherwise the module must be an AbstractCoreModule or the cast
            // throws.
            bool useCalDiskFile = id == -1 || ((AbstractCoreModule)module).ReadSoftwareLatchValue("UseCalDiskFile") != 0;
            // Matching entries are marked Selected so that WriteCalModels writes only them;
            // calFileName only records whether anything matched, and when nothing matched the
            // method returns without writing.
            foreach (var file in module.CalModel)
            {
                if ((file as BaseCal).ID == id || id == -1)
                {
                    (file as BaseCal).Selected = true;
                    calFileName = (file as BaseCal).Name;
                }
            }
            if (calFileName == String.Empty)
                return;

            // In non-disk mode the selected models are written to the calibration table first and
            // then to the DLL source; in disk mode they are written only to the cal file.
            if (!useCalDiskFile)
                module.CalModel.WriteCalModels(CalDataSources.CalibrationTable);
            module.CalModel.WriteCalModels(useCalDiskFile ? CalDataSources.CalFile : CalDataSources.CalDLL, true);

            // Selected is cleared on every entry so the next load or save starts with nothing
            // selected.
            foreach (var file in module.CalModel)
                (file as BaseCal).Selected = false;
        }

        /// <summary>
        /// Reads a file from ee_memory.
        /// </summary>
        public static void ReadCalFile(this CommonParentModule module, int fileN)
        {
            int id;
            int tableNumber;
            module.CalModel.ParseCalTableNumber(fileN, out id, out tableNumber);

            String calFileName = String.Empty;

            // Unlike WriteCalFile, an ID of -1 does not force disk mode here; the UseCalDiskFile
            // latch alone decides, and it is always read.
            bool useCalDiskFile = ((AbstractCoreModule)module).ReadSoftwareLatchValue("UseCalDiskFile") != 0;
            foreach (var file in module.CalModel)
            {
                if ((file as BaseCal).ID == id || id == -1)
                {
                    (file as BaseCal).Selected = true;
                    calFileName = (file as BaseCal).Name;
                }
            }
            if (calFileName == String.Empty)
                return;

            // Loads the selected models from either the cal file or the calibration table, based
            // on the latch value read above.
            module.CalModel.LoadCalModels(useCalDiskFile ? CalDataSources.CalFile : CalDataSources.CalibrationTable);

            foreach (var file in module.CalModel)
                (file as BaseCal).Selected = false;

        }

        /// <summary>
        /// Set value to an instruments table position.
        /// </summary>
        public static bool SetCalFileValue(this CommonParentModule module, int fileN, int index, double value)
        {
            int row;
            int column;
            // Always returns true; a failure shows up only as an exception from the cal model.
            module.GetRowAndColumnByIndex(fileN, index, out row, out column);
            module.CalModel.SetTableData(fileN, row, column, value);
            return true;
        }

        /// <summary>
        /// Set value to an instruments table position.
        /// </summary>
        public static bool SetCalFileRangeValue(this CommonParentModule module, int fileN, int startindex, int endindex, double[] value)
        {
            int row;
            int column;

            // The range is half-open, and value[0] goes to startindex: start 5 and end 8 write
            // value[0], value[1] and value[2] to indices 5, 6 and 7. value must hold at least
            // endindex - startindex items.
            for (int i = startindex; i < endindex; i++)
            {
                module.GetRowAndColumnByIndex(fileN, i, out row, out column);
                module.CalModel.SetTableData(fileN, row, column, value[i - startindex]);
            }

            return true;
        }

        /// <summary>
        /// Get a value from an instruments table position.
        /// </summary>
        public static bool GetCalFileValue(this CommonParentModule module, int fileN, int index, out double value)
        {
            int row;
            int column;
            module.GetRowAndColumnByIndex(fileN, index, out row, out column);
            // Always returns true; value is whatever GetTableData produces for the row and column
            // worked out above.
            module.CalModel.GetTableData(fileN, row, column, out value);
            return true;
        }

        /// <summary>
        /// Get a range of values from an instruments table position.
        /// </summary>
        public static bool GetCalFileRangeValue(this CommonParentModule module, int fileN, int startindex, int endindex, out double[] value)
        {
            // The result is sized endindex - startindex, so equal indices give an empty array and
            // endindex below startindex throws OverflowException.
            value = new double[endindex - startindex];
            int row;
            int column;

            for (int i = startindex; i < endindex; i++)
            {
                module.GetRowAndColumnByIndex(fileN, i, out row, out column);
                module.CalModel.GetTableData(fileN, row, column, out value[i - startindex]);
            }

            return true;
        }

        /// <summary>
        /// Gets all cal file information 
        /// </summary>
        public static void GetTableInformation(this CommonParentModule module, Int32 pimCalMinimumOffset, string prefix, Hashtable calibrationFileMap, List<int> calibrationFileIds)
        {
            // Table IDs are shifted by pimCalMinimumOffset and names are prefixed, so offset 1000,
            // key 3, prefix "Rx" and name "Gain" give 1003 and "Rx_Gain"; Hashtable.Add throws if
            // the map already holds that ID.
            foreach (KeyValuePair<int, String> table in module.CalModel.GetAllTableInformation())
            {
                int tableID = pimCalMinimumOffset + table.Key;
                String tableName = String.Format("{0}{1}{2}", prefix, "_", table.Value);

                calibrationFileMap.Add(tableID, tableName);
                calibrationFileIds.Add(tableID);
            }
        }

        /// <summary>
        /// Gets the calfile size
        /// </summary>
        public static Int32 GetCalFileSize(this CommonParentModule module, int calFileNumber)
        {
            int dimension1;
            int dimension2;
            module.CalModel.GetTableSize(calFileNumber, out dimension1, out dimension2);
            // Element count is dimension1 × dimension2, for example 3 × 4 gives 12.
            return dimension1 * dimension2;
        }

        /// <summary>
        /// Get all Alignment Information
        /// </summary>
        /// <returns></returns>
        public static IDictionary<int, string> GetAlignments(this CommonParentModule module, bool userOnly)
        {
            // Lists every cal entry by ID and name; two entries sharing an ID would make Add
            // throw.
            IDictionary<int, string> result = new Dictionary<int, string>();

            foreach (BaseCal file in module.CalModel)
            {
                result.Add(file.ID, file.Name);
            }

            return result;
        }

        /// <summary>
        /// Get time and temperature of an Alignment
        /// </summary>
        public static void GetTimeandTemperatureOfAlignment(this CommonParentModule module, int calId, out double temperature, out DateTime time)
        {

            // The first entry with a matching ID wins; when none matches, the caller gets -999 and
            // DateTime.MinValue as markers.
            foreach (BaseCal file in module.CalModel)
            {
                if (file.ID == calId)
                {
                    temperature = file.Temperature;
                    time = file.TimeStamp;
                    return;
                }
            }
            temperature = -999;
            time = DateTime.MinValue;
        }

        /// <summary>
        /// Run Single Alignment
        /// </summary>
        public static bool RunSingleAlignment(this CommonParentModule module, int calId, int setup)
        {
            // Clears any exception left over from an earlier run, so OnCalDone rethrows only what
            // this run raised.
            CalException = null;

            // Handlers are attached for this run only and detached in finally, so they do not pile
            // up across calls.
            Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common.Calibration cal = TransceiverObject.GetCalibrationObject() as Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common.Calibration;
            cal.AlignmentStatus += new EventHandler<StatusEventArgs>(Cal_AlignmentStatus);
            cal.AlignmentException += new EventHandler<AlignExceptionStatusEventArgs>(Cal_AlignmentException);
            cal.ValidationCompleted += new EventHandler<AlignDoneStatusEventArgs>(Cal_ValidationDone);
            try
            {
                // Resets both shared fields before the run, since the handlers may change them
                // while RunSingleAlignment executes.
                m_ValidationStatus = AlignDoneStatusEnum.AlignFinished;
                m_DataStored = false;

                module.CalModel.RunSingleAlignment(calId, cal, setup);
                // m_DataStored is reset above and set only by the ValidationCompleted handler, so
                // only this run's validation can skip this write.
                if (!m_DataStored)
                {
                    // Marks only the aligned entry Selected so that WriteCalModels writes just
                    // that table, then clears the flags again.
                    String calFileName = String.Empty;
                    foreach (var file in module.CalModel)
                    {
                        if ((file as BaseCal).ID == calId)
                        {
                            (file as BaseCal).Selected = true;
                            calFileName = (file as BaseCal).Name;
                        }
                    }
                    if (calFileName != String.Empty)
                    {
                        module.CalModel.WriteCalModels(CalDataSources.CalibrationTable);

                        foreach (var file in module.CalModel)
                            (file as BaseCal).Selected = false;
                    }
                }
            }
            catch (ArgumentException e)
            {
                // An ArgumentException is reported and marks the run aborted, so the call returns
                // false; any other exception propagates after finally detaches the handlers.
                HadsErrorBuilder.Instance.insertInformation(ReportEnumType.AlignmentError, e.Message);
                m_ValidationStatus = AlignDoneStatusEnum.AlignAborted;
            }
            finally
            {
                cal.AlignmentStatus -= new EventHandler<StatusEventArgs>(Cal_AlignmentStatus);
                cal.AlignmentException -= new EventHandler<AlignExceptionStatusEventArgs>(Cal_AlignmentException);
                cal.ValidationCompleted -= new EventHandler<AlignDoneStatusEventArgs>(Cal_ValidationDone);
            }
            // An exception raised through the AlignmentException event is thrown here, after the
            // handlers are gone, and in that case no boolean is returned.
            OnCalDone();
            // If ValidationCompleted never fires, the status stays AlignFinished and the result is
            // false.
            return m_ValidationStatus == AlignDoneStatusEnum.AlignSuccess;
        }

        private static void OnCalDone()
        {
            if (CalException is Exception)
            {
                throw CalException;
            }
        }

        private static void Cal_AlignmentException(object sender, AlignExceptionStatusEventArgs e)
        {
            // Wraps the reported message and inner exception; if the event fires more than once,
            // only the last one is kept.
            CalException = new Exception(e.Message, e.Exception);
        }

        private static void Cal_AlignmentStatus(object sender, StatusEventArgs e)
        {
            // Forwards each progress message to HadsErrorBuilder as AlignmentStatus information.
            HadsErrorBuilder.Instance.insertInformation(ReportEnumType.AlignmentStatus, e.StatusMessage);
        }

        private static void Cal_ValidationDone(object sender, AlignDoneStatusEventArgs e)
        {
            // Copies both the validation status and the stored flag that RunSingleAlignment checks
            // after the cal model returns.
            m_ValidationStatus = e.Status;
            m_DataStored = e.Stored;
        }


    }
}
