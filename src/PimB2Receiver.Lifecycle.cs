/*
 * Wraps a transceiver's receiver module as a PIM receiver and handles its life cycle, its
 * signal-input list, its IF bandwidth tables and the preview of I/Q acquisition settings. The
 * constructor takes the receiver from the transceiver, defaults its input to Input2 and builds the
 * signal-input list from the ports the RFIO board reports. Initialize turns construction errors
 * into an exception, logs construction warnings, and then sets up and registers status events.
 * Shutdown clears the latch container, unregisters events, closes the module and drops the
 * reference, so later Initialize calls skip their work and the mismatch flags read false.
 * PreviewIQ works out sample period, IF bandwidth, point count and acquisition time from a
 * configuration without acquiring data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Agilent.SAPhysics;
using Agilent.Physics;
using Agilent.ModularInstruments;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Common;
using System.ServiceProcess;
using System.ServiceModel;

namespace Agilent.ObtPhysics
{
	public partial class PimB2Receiver : PimObject, IPimReceiver, IPimDiagAccess, IPimSharingResources, ICapability
	{
        /// <summary>
        /// Two labels, each ending with a trailing comma.
        /// </summary>
        private string[] HardwareStatisticsList = new string[] { "Time Of Last Reference Clock Output Alignment,", "Temperature Of Last Reference Clock Output Alignment,"};

        private Random m_RandomNumberGenerator = new Random();
        private readonly Object m_lockobject = new Object();

        /// <summary>
        /// A public mutable field, so callers can replace the default of 540e-9 per instance.
        /// </summary>
        public double SyncMultipleChassisLatency = 540e-9;

        /// <summary>
        /// The order matters here: m_receiver must be assigned before BuildSignalInputList, which
        /// queries m_receiver.RFIO for its valid ports.
        /// </summary>
        public PimB2Receiver(Agilent.ObtPhysics.ModuleDriver.TRxModule.Transceiver transceiver)
        {
            // A null transceiver throws NullReferenceException here, before any other state is
            // set.
            m_receiver = transceiver.ReceiverModule;
            // The default input is Input2, which BuildSignalInputList maps to SignalInput.Preamp
            // on every board type.
            m_receiver.PortIn = (Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio.RFIOPort) RFIOPort.Input2;
            m_receiver.CalModel.AllowDefaultWrites = true;
            StatusReporter = Agilent.ObtPhysics.StatusReporter.Instance;
            // Runs after PortIn is set, but the list depends only on the ports the RFIO board
            // reports, not on the selected port.
            BuildSignalInputList();
            // The handler wraps ReferenceStatusChanged and is kept in a field so the same delegate
            // is available for later subscription.
            ReferenceStatusChangedHandler = new System.EventHandler(ReferenceStatusChanged); 
        }

        /// <summary>
        /// Select which ports are valid for each SA board
        /// </summary>
        private void BuildSignalInputList()
        {
            // The order of these ports sets the order of the resulting signal inputs.
            RFIOPort[] validPorts = m_receiver.RFIO.GetValidPorts();
            // These two hardware IDs use a growable list, and only Input2, Input1 and End are
            // mapped; any other reported port is dropped. For example, ports {Input1, Input2,
            // Input3} give [PreampBypass, Preamp, PreampMinus63, PreampZero].
            if(m_receiver.RFIO.HardwareID == (int)HADS.SigAcq.RFIO.M9113HardwareIDEnum.M9113Serial || m_receiver.RFIO.HardwareID == (int)HADS.SigAcq.RFIO.M9117HardwareIDEnum.M9117Serial)
            {
                // This will go through the valid inputs and map them to signal inputs
                // so that we will still do calibration iterations on these channels
                List<SignalInput> fixedValidPorts = new List<SignalInput>();
                foreach (var port in validPorts)
                {
                    switch (port)
                    {
                        case RFIOPort.Input2: // the preamp
                            fixedValidPorts.Add(SignalInput.Preamp);
                            break;
                        case RFIOPort.Input1:
                            fixedValidPorts.Add(SignalInput.PreampBypass);
                            break;
                        case RFIOPort.End:
                            fixedValidPorts.Add(SignalInput.ZeroOrFive);
                            break;
                        default:
                            break;
                    }
                }
                // The two pseudo-inputs are appended whatever ports were found, so the list always
                // ends with PreampMinus63 then PreampZero, even when no port matched.
                fixedValidPorts.Add(SignalInput.PreampMinus63 );
                fixedValidPorts.Add(SignalInput.PreampZero );
                m_SignalInputs = fixedValidPorts.ToArray();
            }
            else
            {
                // The array is sized to the reported ports plus the two pseudo-inputs. For
                // example, ports {Input2, Input3, End} give [Preamp, Diplexer, ZeroOrFive,
                // PreampMinus63, PreampZero].
                m_SignalInputs = new SignalInput[validPorts.Length + 2];
                // The write index advances only when a port matches a case, so the mapped inputs
                // stay packed at the front in port order.
                int loop = 0;
                foreach (RFIOPort port in validPorts)
                {
                    switch (port)
                    {
                        case RFIOPort.Input2:
                            m_SignalInputs[loop++] = SignalInput.Preamp;
                            break;
                        case RFIOPort.Input3:
                            m_SignalInputs[loop++] = SignalInput.Diplexer;
                            break;
                        case RFIOPort.Input4:
                            m_SignalInputs[loop++] = SignalInput.PathAB;
                            break;
                        case RFIOPort.LO:
                            m_SignalInputs[loop++] = SignalInput.PathC;
                            break;
                        case RFIOPort.Input1:
                            m_SignalInputs[loop++] = SignalInput.PreampBypass;
                            break;
                        case RFIOPort.Input0:
                            m_SignalInputs[loop++] = SignalInput.Input0;
                            break;
                        case RFIOPort.End:
                            m_SignalInputs[loop++] = SignalInput.ZeroOrFive; // Default SigIn Type
                            break;
                        default:
                            break;
                    }
                }
                // loop continues from the last mapped port, which places the two pseudo-inputs
                // right after the mapped ones.
                m_SignalInputs[loop++] = SignalInput.PreampMinus63;
                m_SignalInputs[loop++] = SignalInput.PreampZero;
            }
        }

		//from IPimReceiving
        public override string ModelName
        {
            // There is no null check, so reading this after Shutdown has cleared m_receiver throws
            // NullReferenceException.
            get { return this.m_receiver.ModelNumber; }
        }

        //from IPimReceiving
        public override string SerialNumber
        {
            // Like ModelName, this throws NullReferenceException once Shutdown has cleared
            // m_receiver.
            get { return this.m_receiver.SerialNumber; }
        }

        //from IPimReceiving
        public override HwDeploymentType Type
        {
            // A constant that does not depend on the module, so it stays readable after Shutdown.
            get { return HwDeploymentType.Receiver; }
        }

		//from IPimLifeCycle
		public override void Open()
		{
		}

		//from IPimLifeCycle
		public override void Initialize()
		{
            // After Shutdown m_receiver is null, so calling Initialize again does nothing and
            // registers no events.
            if (m_receiver != null)
            {
                // These are the entries the receiver's error log gathered while the module was
                // built.
                List<ErrorLogItem> constructionWarnings = m_receiver.ErrorLog.ErrorList;
                StringBuilder sbUnixError = new StringBuilder();
                StringBuilder sbUnixWarning = new StringBuilder();
                // A true result is fatal: the collected error text becomes the exception message,
                // and status events are never initialized or registered.
                if (PimB2ModuleUtility.GetConstructionErrors(constructionWarnings, sbUnixError, sbUnixWarning))
                {
                    throw new Exception(sbUnixError.ToString());
                }
                else if (sbUnixWarning.Length > 0)
                {
                    // Warnings don't stop initialization; they are recorded with code 99 under the
                    // given source name, and the last argument is left blank.
                    HadsErrorBuilder.Instance.insertConstructionWarning(99, "TRxReceiver::Initialization", sbUnixWarning.ToString(), "");
                }
                // Reached only when no construction error was thrown; event state is set up first
                // and then registered.
                InitStatusEvent();
                RegisterStatusEvents();
            }
		}

		//from IPimLifeCycle
		public override void Shutdown()
		{
            // Clear the latch container.
            if (m_LatchContainer != null)
            {
                // Nulling the container after clearing it makes a second Shutdown skip this block.
                m_LatchContainer.Clear();
                m_LatchContainer = null;
            }
            if (m_receiver != null)
            {
                // Events are unregistered while the module is still open, and then the module is
                // closed; nulling the reference makes repeated Shutdown calls no-ops.
                UnRegisterStatusEvents();
                m_receiver.Close();
                m_receiver = null;
            }
		}

        /// <summary>
        /// Returns false, rather than throwing, when no receiver is attached (before construction
        /// succeeds or after Shutdown).
        /// </summary>
        public override bool FpgaVersionMismatch
        {
            get
            {
                return m_receiver != null && m_receiver.ErrorLog.FpgaVersionMismatch;
            }
        }

        /// <summary>
        /// Same guard as FpgaVersionMismatch: false when m_receiver is null, otherwise the error
        /// log's flag.
        /// </summary>
        public override bool OFCalDataMissingFromEE
        {
            get
            {
                return m_receiver != null && m_receiver.ErrorLog.OFCalDataMissingFromEE;
            }
        }

        #region Hardware Tables

        // Gauss filter base on M9391A-201.
        private readonly IfBwInfo[] m_GaussIfBw = new IfBwInfo[]
        {
            // SRD.RE.1.2F.IF_BANDWIDTHS_TABLE_IF_GAUSS
            new IfBwInfo( 1.0, 4095, 255 ),
            new IfBwInfo( 1.1, 4012, 255 ),
            new IfBwInfo( 1.2, 3678, 255 ),
            new IfBwInfo( 1.3, 3395, 255 ),
            new IfBwInfo( 1.5, 2942, 255 ),
            new IfBwInfo( 1.6, 2758, 255 ),
            new IfBwInfo( 1.8, 2452, 255 ),
            new IfBwInfo( 2.0, 2206, 255 ),
            new IfBwInfo( 2.2, 2006, 255 ),
            new IfBwInfo( 2.4, 1839, 255 ),
            new IfBwInfo( 2.7, 1634, 255 ),
            new IfBwInfo( 3.0, 1471, 255 ),
            new IfBwInfo( 3.3, 1337, 255 ),
            new IfBwInfo( 3.6, 1226, 255 ),
            new IfBwInfo( 3.9, 1131, 255 ),
            new IfBwInfo( 4.3, 1026, 255 ),
            new IfBwInfo( 4.7, 939, 255 ),
            new IfBwInfo( 5.1, 865, 255 ),
            new IfBwInfo( 5.6, 788, 255 ),
            new IfBwInfo( 6.2, 711, 255 ),
            new IfBwInfo( 6.8, 649, 255 ),
            new IfBwInfo( 7.5, 588, 255 ),
            new IfBwInfo( 8.2, 538, 255 ),
            new IfBwInfo( 9.1, 485, 254 ),
            new IfBwInfo( 10.0, 441, 255 ),
            new IfBwInfo( 11.0, 401, 255 ),
            new IfBwInfo( 12.0, 367, 255 ),
            new IfBwInfo( 13.0, 339, 255 ),
            new IfBwInfo( 15.0, 294, 254 ),
            new IfBwInfo( 16.0, 275, 255 ),
            new IfBwInfo( 18.0, 245, 254 ),
            new IfBwInfo( 20.0, 220, 255 ),
            new IfBwInfo( 22.0, 200, 255 ),
            new IfBwInfo( 24.0, 183, 255 ),
            new IfBwInfo( 27.0, 163, 254 ),
            new IfBwInfo( 30.0, 147, 253 ),
            new IfBwInfo( 33.0, 133, 255 ),
            new IfBwInfo( 36.0, 122, 254 ),
            new IfBwInfo( 39.0, 113, 253 ),
            new IfBwInfo( 43.0, 102, 254 ),
            new IfBwInfo( 47.0, 93, 255 ),
            new IfBwInfo( 51.0, 86, 254 ),
            new IfBwInfo( 56.0, 78, 254 ),
            new IfBwInfo( 62.0, 71, 252 ),
            new IfBwInfo( 68.0, 64, 255 ),
            new IfBwInfo( 75.0, 58, 254 ),
            new IfBwInfo( 82.0, 53, 254 ),
            new IfBwInfo( 91.0, 48, 252 ),
            new IfBwInfo( 100.0, 44, 250 ),
            new IfBwInfo( 110.0, 40, 250 ),
            new IfBwInfo( 120.0, 36, 253 ),
            new IfBwInfo( 130.0, 33, 255 ),
            new IfBwInfo( 150.0, 29, 250 ),
            new IfBwInfo( 160.0, 27, 251 ),
            new IfBwInfo( 180.0, 24, 250 ),
            new IfBwInfo( 200.0, 22, 245 ),
            new IfBwInfo( 220.0, 20, 244 ),
            new IfBwInfo( 240.0, 18, 247 ),
            new IfBwInfo( 270.0, 16, 245 ),
            new IfBwInfo( 300.0, 14, 250 ),
            new IfBwInfo( 330.0, 13, 244 ),
            new IfBwInfo( 360.0, 12, 240 ),
            new IfBwInfo( 390.0, 11, 240 ),
            new IfBwInfo( 430.0, 10, 238 ),
            new IfBwInfo( 470.0, 9, 239 ),
            new IfBwInfo( 510.0, 8, 245 ),
            new IfBwInfo( 560.0, 7, 251 ),
            new IfBwInfo( 620.0, 7, 227 ),
            new IfBwInfo( 680.0, 6, 236 ),
            new IfBwInfo( 750.0, 5, 250 ),
            new IfBwInfo( 820.0, 5, 229 ),
            new IfBwInfo( 910.0, 4, 247 ),
            new IfBwInfo( 1.0E+3, 4, 225 ),
            new IfBwInfo( 1.1E+3, 4, 204 ),
            new IfBwInfo( 1.2E+3, 3, 234 ),
            new IfBwInfo( 1.3E+3, 3, 216 ),
            new IfBwInfo( 1.5E+3, 2, 250 ),
            new IfBwInfo( 1.6E+3, 2, 234 ),
            new IfBwInfo( 1.8E+3, 2, 208 ),
            new IfBwInfo( 2.0E+3, 2, 187 ),
            new IfBwInfo( 2.2E+3, 2, 170 ),
            new IfBwInfo( 2.4E+3, 1, 234 ),
            new IfBwInfo( 2.7E+3, 1, 208 ),
            new IfBwInfo( 3.0E+3, 1, 187 ),
            new IfBwInfo( 3.3E+3, 1, 170 ),
            new IfBwInfo( 3.6E+3, 1, 156 ),
            new IfBwInfo( 3.9E+3, 1, 144 ),
            new IfBwInfo( 4.3E+3, 1, 130 ),
            new IfBwInfo( 4.7E+3, 0, 239 ),
            new IfBwInfo( 5.1E+3, 0, 221 ),
            new IfBwInfo( 5.6E+3, 0, 201 ),
            new IfBwInfo( 6.2E+3, 0, 181 ),
            new IfBwInfo( 6.8E+3, 0, 165 ),
            new IfBwInfo( 7.5E+3, 0, 150 ),
            new IfBwInfo( 8.2E+3, 0, 137 ),
            new IfBwInfo( 9.1E+3, 0, 123 ),
            new IfBwInfo( 10.0E+3, 0, 112 ),
            new IfBwInfo( 11.0E+3, 0, 102 ),
            new IfBwInfo( 12.0E+3, 0, 93 ),
            new IfBwInfo( 13.0E+3, 0, 86 ),
            new IfBwInfo( 15.0E+3, 0, 74 ),
            new IfBwInfo( 16.0E+3, 0, 70 ),
            new IfBwInfo( 18.0E+3, 0, 62 ),
            new IfBwInfo( 20.0E+3, 0, 55 ),
            new IfBwInfo( 22.0E+3, 0, 50 ),
            new IfBwInfo( 24.0E+3, 0, 46 ),
            new IfBwInfo( 27.0E+3, 0, 41 ),
            new IfBwInfo( 30.0E+3, 0, 37 ),
            new IfBwInfo( 33.0E+3, 0, 33 ),
            new IfBwInfo( 36.0E+3, 0, 30 ),
            new IfBwInfo( 39.0E+3, 0, 28 ),
            new IfBwInfo( 43.0E+3, 0, 25 ),
            new IfBwInfo( 47.0E+3, 0, 23 ),
            new IfBwInfo( 51.0E+3, 0, 21 ),
            new IfBwInfo( 56.0E+3, 0, 19 ),
            new IfBwInfo( 62.0E+3, 0, 17 ),
            new IfBwInfo( 68.0E+3, 0, 16 ),
            new IfBwInfo( 75.0E+3, 0, 14 ),
            new IfBwInfo( 82.0E+3, 0, 13 ),
            new IfBwInfo( 91.0E+3, 0, 11 ),
            new IfBwInfo( 100.0E+3, 0, 10 ),
            new IfBwInfo( 110.0E+3, 0, 9 ),
            new IfBwInfo( 120.0E+3, 0, 8 ),
            new IfBwInfo( 130.0E+3, 0, 8 ),
            new IfBwInfo( 150.0E+3, 0, 7 ),
            new IfBwInfo( 160.0E+3, 0, 6 ),
            new IfBwInfo( 180.0E+3, 0, 5 ),
            new IfBwInfo( 200.0E+3, 0, 5 ),
            new IfBwInfo( 220.0E+3, 0, 4 ),
            new IfBwInfo( 240.0E+3, 0, 4 ),
            new IfBwInfo( 270.0E+3, 0, 3 ),
            new IfBwInfo( 300.0E+3, 0, 3 ),
            new IfBwInfo( 330.0E+3, 0, 3 ),
            new IfBwInfo( 360.0E+3, 0, 2 ),
            new IfBwInfo( 390.0E+3, 0, 2 ),
            new IfBwInfo( 430.0E+3, 0, 2 ),
            new IfBwInfo( 470.0E+3, 0, 2 ),
            new IfBwInfo( 510.0E+3, 0, 2 ),
            new IfBwInfo( 560.0E+3, 0, 1 ),
            new IfBwInfo( 620.0E+3, 0, 1 ),
            new IfBwInfo( 680.0E+3, 0, 1 ),
            new IfBwInfo( 750.0E+3, 0, 1 ),
            new IfBwInfo( 820.0E+3, 0, 1 ),
            new IfBwInfo( 910.0E+3, 0, 1 ),
            new IfBwInfo( 1.0E+6, 0, 1 ),
            new IfBwInfo( 1.1E+6, 0, 0 ),
            new IfBwInfo( 1.2E+6, 0, 0 ),
            new IfBwInfo( 1.3E+6, 0, 0 ),
            new IfBwInfo( 1.5E+6, 0, 0 ),
            new IfBwInfo( 1.6E+6, 0, 0 ),
            new IfBwInfo( 1.8E+6, 0, 0 ),
            new IfBwInfo( 2.0E+6, 0, 0 ),
            new IfBwInfo( 2.2E+6, 0, 0 ),
            new IfBwInfo( 2.4E+6, 0, 0 ),
            new IfBwInfo( 2.7E+6, 0, 0 ),
            new IfBwInfo( 3.0E+6, 0, 0 ),
            new IfBwInfo( 4.0E+6, 0, 0 ),
            new IfBwInfo( 5.0E+6, 0, 0 ),
            new IfBwInfo( 6.0E+6, 0, 0 ),
            new IfBwInfo( 8.0E+6, 0, 0 )
        };

        // Flat filter base on M9391A-201
        private readonly IfBwInfo[] m_FlatIfBw = new IfBwInfo[]
        {
           // SRD.RE.1.2F.IF_BANDWIDTHS_TABLE_IF_FLAT
            new IfBwInfo( 3.0, 4033, 255 ),
            new IfBwInfo( 3.3, 3666, 255 ),
            new IfBwInfo( 3.6, 3361, 255 ),
            new IfBwInfo( 3.9, 3102, 255 ),
            new IfBwInfo( 4.3, 2813, 255 ),
            new IfBwInfo( 4.7, 2574, 255 ),
            new IfBwInfo( 5.1, 2372, 255 ),
            new IfBwInfo( 5.6, 2160, 255 ),
            new IfBwInfo( 6.2, 1951, 255 ),
            new IfBwInfo( 6.8, 1779, 255 ),
            new IfBwInfo( 7.5, 1613, 255 ),
            new IfBwInfo( 8.2, 1475, 255 ),
            new IfBwInfo( 9.1, 1329, 255 ),
            new IfBwInfo( 10.0, 1210, 255 ),
            new IfBwInfo( 11.0, 1100, 255 ),
            new IfBwInfo( 12.0, 1008, 255 ),
            new IfBwInfo( 13.0, 930, 255 ),
            new IfBwInfo( 15.0, 806, 255 ),
            new IfBwInfo( 16.0, 756, 255 ),
            new IfBwInfo( 18.0, 672, 255 ),
            new IfBwInfo( 20.0, 605, 255 ),
            new IfBwInfo( 22.0, 550, 255 ),
            new IfBwInfo( 24.0, 504, 255 ),
            new IfBwInfo( 27.0, 448, 255 ),
            new IfBwInfo( 30.0, 403, 255 ),
            new IfBwInfo( 33.0, 366, 255 ),
            new IfBwInfo( 36.0, 336, 254 ),
            new IfBwInfo( 39.0, 310, 254 ),
            new IfBwInfo( 43.0, 281, 254 ),
            new IfBwInfo( 47.0, 257, 254 ),
            new IfBwInfo( 51.0, 237, 254 ),
            new IfBwInfo( 56.0, 216, 254 ),
            new IfBwInfo( 62.0, 195, 254 ),
            new IfBwInfo( 68.0, 177, 255 ),
            new IfBwInfo( 75.0, 161, 254 ),
            new IfBwInfo( 82.0, 147, 254 ),
            new IfBwInfo( 91.0, 132, 255 ),
            new IfBwInfo( 100.0, 121, 253 ),
            new IfBwInfo( 110.0, 109, 255 ),
            new IfBwInfo( 120.0, 100, 255 ),
            new IfBwInfo( 130.0, 93, 252 ),
            new IfBwInfo( 150.0, 80, 254 ),
            new IfBwInfo( 160.0, 75, 254 ),
            new IfBwInfo( 180.0, 67, 252 ),
            new IfBwInfo( 200.0, 60, 253 ),
            new IfBwInfo( 220.0, 54, 255 ),
            new IfBwInfo( 240.0, 50, 252 ),
            new IfBwInfo( 270.0, 44, 254 ),
            new IfBwInfo( 300.0, 40, 251 ),
            new IfBwInfo( 330.0, 36, 253 ),
            new IfBwInfo( 360.0, 33, 252 ),
            new IfBwInfo( 390.0, 31, 247 ),
            new IfBwInfo( 430.0, 28, 247 ),
            new IfBwInfo( 470.0, 25, 252 ),
            new IfBwInfo( 510.0, 23, 252 ),
            new IfBwInfo( 560.0, 21, 250 ),
            new IfBwInfo( 620.0, 19, 249 ),
            new IfBwInfo( 680.0, 17, 252 ),
            new IfBwInfo( 750.0, 16, 242 ),
            new IfBwInfo( 820.0, 14, 251 ),
            new IfBwInfo( 910.0, 13, 242 ),
            new IfBwInfo( 1.0E+3, 12, 237 ),
            new IfBwInfo( 1.1E+3, 11, 234 ),
            new IfBwInfo( 1.2E+3, 10, 234 ),
            new IfBwInfo( 1.3E+3, 9, 237 ),
            new IfBwInfo( 1.5E+3, 8, 228 ),
            new IfBwInfo( 1.6E+3, 7, 241 ),
            new IfBwInfo( 1.8E+3, 6, 245 ),
            new IfBwInfo( 2.0E+3, 6, 220 ),
            new IfBwInfo( 2.2E+3, 5, 234 ),
            new IfBwInfo( 2.4E+3, 5, 214 ),
            new IfBwInfo( 2.7E+3, 4, 228 ),
            new IfBwInfo( 3.0E+3, 4, 205 ),
            new IfBwInfo( 3.3E+3, 3, 234 ),
            new IfBwInfo( 3.6E+3, 3, 214 ),
            new IfBwInfo( 3.9E+3, 3, 198 ),
            new IfBwInfo( 4.3E+3, 2, 239 ),
            new IfBwInfo( 4.7E+3, 2, 219 ),
            new IfBwInfo( 5.1E+3, 2, 201 ),
            new IfBwInfo( 5.6E+3, 2, 183 ),
            new IfBwInfo( 6.2E+3, 1, 249 ),
            new IfBwInfo( 6.8E+3, 1, 227 ),
            new IfBwInfo( 7.5E+3, 1, 205 ),
            new IfBwInfo( 8.2E+3, 1, 188 ),
            new IfBwInfo( 9.1E+3, 1, 169 ),
            new IfBwInfo( 10.0E+3, 1, 154 ),
            new IfBwInfo( 11.0E+3, 1, 140 ),
            new IfBwInfo( 12.0E+3, 1, 128 ),
            new IfBwInfo( 13.0E+3, 0, 237 ),
            new IfBwInfo( 15.0E+3, 0, 205 ),
            new IfBwInfo( 16.0E+3, 0, 193 ),
            new IfBwInfo( 18.0E+3, 0, 171 ),
            new IfBwInfo( 20.0E+3, 0, 154 ),
            new IfBwInfo( 22.0E+3, 0, 140 ),
            new IfBwInfo( 24.0E+3, 0, 128 ),
            new IfBwInfo( 27.0E+3, 0, 114 ),
            new IfBwInfo( 30.0E+3, 0, 102 ),
            new IfBwInfo( 33.0E+3, 0, 93 ),
            new IfBwInfo( 36.0E+3, 0, 85 ),
            new IfBwInfo( 39.0E+3, 0, 78 ),
            new IfBwInfo( 43.0E+3, 0, 71 ),
            new IfBwInfo( 47.0E+3, 0, 65 ),
            new IfBwInfo( 51.0E+3, 0, 60 ),
            new IfBwInfo( 56.0E+3, 0, 54 ),
            new IfBwInfo( 62.0E+3, 0, 49 ),
            new IfBwInfo( 68.0E+3, 0, 45 ),
            new IfBwInfo( 75.0E+3, 0, 40 ),
            new IfBwInfo( 82.0E+3, 0, 37 ),
            new IfBwInfo( 91.0E+3, 0, 33 ),
            new IfBwInfo( 100.0E+3, 0, 30 ),
            new IfBwInfo( 110.0E+3, 0, 27 ),
            new IfBwInfo( 120.0E+3, 0, 25 ),
            new IfBwInfo( 130.0E+3, 0, 23 ),
            new IfBwInfo( 150.0E+3, 0, 20 ),
            new IfBwInfo( 160.0E+3, 0, 18 ),
            new IfBwInfo( 180.0E+3, 0, 16 ),
            new IfBwInfo( 200.0E+3, 0, 14 ),
            new IfBwInfo( 220.0E+3, 0, 13 ),
            new IfBwInfo( 240.0E+3, 0, 12 ),
            new IfBwInfo( 270.0E+3, 0, 10 ),
            new IfBwInfo( 300.0E+3, 0, 9 ),
            new IfBwInfo( 330.0E+3, 0, 8 ),
            new IfBwInfo( 390.0E+3, 0, 7 ),
            new IfBwInfo( 430.0E+3, 0, 6 ),
            new IfBwInfo( 510.0E+3, 0, 5 ),
            new IfBwInfo( 620.0E+3, 0, 4 ),
            new IfBwInfo( 750.0E+3, 0, 3 ),
            new IfBwInfo( 1.0E+6, 0, 2 ),
            new IfBwInfo( 1.5E+6, 0, 1 ),
            new IfBwInfo( 3.0E+6, 0, 0 ),
            new IfBwInfo( 4.0E+6, 0, 0 ),
            new IfBwInfo( 5.0E+6, 0, 0 ),
            new IfBwInfo( 6.0E+6, 0, 0 ),
            new IfBwInfo( 8.0E+6, 0, 0 )
        };

        /// <summary>
        /// Only two entries, at 30e3 and 100e3, in the same three-argument form as the Gauss and
        /// Flat tables above. Those tables are sorted ascending by first argument, from 1.0 (Gauss)
        /// or 3.0 (Flat) up to 8.0E+6.
        /// </summary>
        private readonly IfBwInfo[] m_CustomIfBw = new IfBwInfo[]
        {
            new IfBwInfo(30e3, 0, 36 ),
            new IfBwInfo(100e3, 0, 9 ),
        };

        #endregion

        /// <summary>
        /// Ten values, symmetric about the middle pair.
        /// </summary>
        private readonly double[] TESTDATA = new double[] { -2.23606e-05, -2.23606e-05, -0.2236068, 0.2236068, 0.707107, 0.707107, 0.2236068, -0.2236068, -2.23606e-05, -2.23606e-05 };

        /// <summary>
        /// Starts at 1.0 for each new receiver instance.
        /// </summary>
        private double windowEnbw = 1.0;

        public void AdjustIQInput(FixedTunedAcquisitionParameters input)
        {
            
        }

        /// <summary>
        /// This method only computes settings; it does not touch m_receiver. Its outputs are
        /// resolvedSettings.SamplePeriod, IfBandwidth, AcquisitionTime and NumberOfPoints, and it
        /// may also set config.CaptureBitPacking. The sample rate comes from one of three paths: an
        /// arbitrary rate scaled from IFBW, a tiered rate chosen by the IFBW size, or the sample
        /// time when IFBW is zero.
        /// </summary>
        public void PreviewIQ(FixedTunedAcquisitionParameters config, ref HADS.SigAcq.SacqResolvedSettings resolvedSettings)
        {
            // Every branch below assigns both values before they are used.
            double samplePeriod, sampleRate;
            double ifBw = 0.0;

            // This rate is used only for IFBW values above the wide-band threshold.
            const double maxFreq = 60.0e+6;
            if (config.IFBW != 0.0)
            {
                if (config.ArbitrarySampleRate)   // IFBW is derived from a custom sample rate.
                {
                    // The requested IFBW is reported unchanged, and only the rate is scaled by the
                    // oversample ratio.
                    sampleRate = sm_OverSampleRatio * config.IFBW;
                    samplePeriod = 1 / sampleRate;
                    ifBw = config.IFBW;
                }
                else // IFBW is derived from a custom ifBw
                {
                    // The tiers are tested from narrowest to widest and the first match wins, so
                    // an IFBW within GetMaxBandwidth for the filter shape always takes the
                    // decimated path.
                    if (config.IFBW <= GetMaxBandwidth(config.FilterShape))
                    {
                        const double SlowSampleRate = 30E06;     // Slow sample rate in sample/second.
                        int decRate = 1;

                        // The video decimation limit is worked out first because it bounds the
                        // decimation rate PreviewIQDecRate may choose.
                        int videoDecRate = LimitVideoDecimation(config);
                        decRate = PreviewIQDecRate(config.IFBW, config.FilterShape, videoDecRate);
                        // The rate halves the 30 MS/s base and then divides by the decimation
                        // rate: decRate 1 gives 15e6, and decRate 5 gives 30e6 / 10 = 3e6.
                        sampleRate = SlowSampleRate / (2 * decRate);
                    }
                    else if (config.IFBW <= sm_MediumBandIFBWThesholdInHz)
                    {
                        // A fixed rate for IFBW above the narrow-band maximum and up to the medium
                        // threshold.
                        sampleRate = sm_MediumBandSampleRateInHz;
                    }
                    else if (config.IFBW <= sm_WideBandIFBWInHz)
                    {
                        // A fixed rate for IFBW above the medium threshold and up to the wide-band
                        // limit.
                        sampleRate = sm_WideBandSampleRateInHz;
                    }
                    else
                    {
                        sampleRate = maxFreq;
                    }
                    samplePeriod = 1 / sampleRate;
                    // The reported IF bandwidth is the value PreviewIfBandwidth resolves from the
                    // request, filter shape and IF settings, not config.IFBW itself.
                    ifBw = PreviewIfBandwidth(config.IFBW, config.SampleTime, config.FilterShape, config.IFWideMax, config.IFType, config.ArbitrarySampleRate);
                }
            }
            else // IFBW is zero, therefore smaple rate will be derived from the sample time.
            {
                // Example: SampleTime 1e-6 gives a rate of 1e6 and an ifBw of 0.8e6. A SampleTime
                // of 0 makes the double division yield positive infinity.
                samplePeriod = config.SampleTime;
                sampleRate = 1.0 / samplePeriod;
                ifBw = sampleRate * 0.8;
            }

            // Period and bandwidth are stored now because the steps below change only the packing
            // and the point count.
            resolvedSettings.SamplePeriod = samplePeriod;
            resolvedSettings.IfBandwidth = ifBw;

            // ADCDirect forces Pkt28AB whatever packing was requested. Otherwise a computed
            // packing replaces only Invalid, and any explicit choice is kept.
            if (config.ADCDirect)
            {
                config.CaptureBitPacking = CaptureBitPackingEnum.Pkt28AB;
            }
            else if (config.CaptureBitPacking == CaptureBitPackingEnum.Invalid)
            {
                config.CaptureBitPacking = ComputeCaptureBitPacking(sampleRate);
            }

            // A nonzero AcquisitionPoints takes priority. Otherwise the time-based count is
            // truncated and then given one more point: 1e-3 s at 1e6 samples/s gives 1001.
            int nPoints = (config.AcquisitionPoints != 0) ? config.AcquisitionPoints : (int)(config.AcquisitionTime * sampleRate) + 1;

            // Digital accumulation with a count above 1 multiplies the points: 1001 with a count
            // of 4 gives 4004. A count of 0 or 1 leaves the number unchanged.
            if ((config.AccumulationMode == AccumulationModeEnum.Digital) && (config.AccumulationCount > 1))
            {
                nPoints *= config.AccumulationCount;
            }

            if (config.CaptureBitPacking == CaptureBitPackingEnum.Pkt28AB)
            {
                // Pkt28AB needs an even count, so an odd count rises by one: 1001 becomes 1002,
                // while an even count is left alone.
                nPoints += (nPoints % 2);
            }

            // The time is recomputed from the final count, so it can differ from the request: 1002
            // points at 1e-6 s give 1.001e-3 s.
            resolvedSettings.AcquisitionTime = (nPoints - 1) * samplePeriod;
            resolvedSettings.NumberOfPoints = nPoints;
        }
    }
}
