/*
 * Forwards peer-to-peer digitizer transfers to the receiver port chosen by index, programs the
 * receiver for sweeps, and builds the hardware capability report. Sweep setup sets front-end gain
 * and power, the signal input port and an IF bandwidth chosen from the sweep's start frequency,
 * then applies them. GetCapabilities parses XML-defined capabilities, adds shifted-IF wideband DIF
 * entries, applies transceiver limits and options, then sets sync and frequency-reference
 * capabilities by model and MIMO option before caching the result in m_HWCapabilities.
 * IsMimoSupported is shared state: GetCapabilities clears it when the MMO option is absent, and
 * that value then drives the PXI trigger and sync settings.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.Linq;
using System.Text;

using HADS;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Peer2Peer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Digitizer;
using Agilent.ModularInstruments.Core.Module;

namespace Agilent.ObtPhysics
{
    /// <summary>
    /// IPimReceiver implementation for B2xxx receiver
    /// </summary>
    public partial class PimB2Receiver : PimObject, IPimReceiver, IPimDiagAccess, SAPhysics.SAPhysicsIntegration.IPimSharingResources, ModularInstruments.Core.Module.ICapability
    {
        #region IPimReceiver implementation


        /// <summary>
        /// Copies the request into the port's argument type, lets the port prepare, then copies
        /// format, scale factor, overload and byte count back into args so that values set by the
        /// port reach the caller; CaptureID, NumSamples and StartSample are passed in only.
        /// </summary>
        public void PrepareMaster(HADS.SigGen.PhysicsPeerToPeerDigitizerArgs args, int PortIndex)
        {
            PeerToPeerDigitizerArgs portArgs = new PeerToPeerDigitizerArgs();
            portArgs.CaptureID = args.CaptureID;
            portArgs.NumSamples = args.NumSamples;
            portArgs.NumBytes = args.NumBytes;
            portArgs.DataFormat = args.DataFormat;
            portArgs.Overload = args.Overload;
            portArgs.ScaleFactor = args.ScaleFactor;
            portArgs.StartSample = args.StartSample;
            // PortIndex selects the port directly; StartAsync, Wait and Stop address the port by
            // the same index, so one transfer must use one index throughout.
            m_receiver.AvailablePeerToPeerPorts[PortIndex].Prepare(portArgs);

            args.DataFormat = portArgs.DataFormat;
            args.ScaleFactor = portArgs.ScaleFactor;
            args.Overload = portArgs.Overload;
            args.NumBytes = portArgs.NumBytes;
        }

        /// <summary>
        /// Returns the LadaId the port writes to its out parameter; the initial 0 is always
        /// overwritten, because a C# out argument must be assigned by the callee.
        /// </summary>
        public int StartAsync(int PeerVisaSessionId, short PeerSpace, ulong PeerOffset, long Length, int PortIndex)
        {
            int LadaId = 0;
            m_receiver.AvailablePeerToPeerPorts[PortIndex].StartAsync(PeerVisaSessionId, PeerSpace, PeerOffset, Length, out LadaId);
            return LadaId;
        }

        public Boolean Wait(Int32 timeoutMs, int PortIndex)
        {
            return m_receiver.AvailablePeerToPeerPorts[PortIndex].Wait(timeoutMs);
        }

        public void Stop(int PortIndex)
        {
            m_receiver.AvailablePeerToPeerPorts[PortIndex].Stop();
        }


        /// <summary>
        /// Sets up the receiver for sweeping: front-end gain and power, signal input port and IF bandwidth.
        /// </summary>
        /// <param name="inputs">Spec specific inputs object.</param>
        /// <param name="abortHandler">Handler that is checked for a user abort request.</param>
        /// <returns>ok, or stoppedByUser when an abort was requested</returns>
		public SacqReturnCODE SetupSweep(SteppedBuckets.SteppedBucketsParameters inputs, AbortHandler abortHandler)
		{
			// Lower edge of the span: center 1 GHz and span 100 MHz give 950 MHz, which later
			// picks the IF bandwidth.
			double start = inputs.CenterFrequency - 0.5 * inputs.Span;

			// Abort is checked once, before any receiver setting changes, so a request arriving
			// after this point still lets the whole setup finish.
			if (abortHandler.abortRequested() == true)
			{
				return SacqReturnCODE.stoppedByUser;
			}

		    // With no front-end setup, auto gain is used and power is set to -10 plus this 10,
		    // which is 0.
		    double ConversionLoss = 10.0;
			if (inputs.FrontEndSetup == null)
			{
				m_receiver.FEGainModeAuto = true;
				m_receiver.Power = -10.0 + ConversionLoss;
			}
			else
			{
				switch (inputs.FrontEndSetup.RangingMode)
				{ 
					case SAPhysics.PowerRanging.PowerRangingMode.Auto:
						// Auto mode requires FrontEndSetup to be a ModularFrontEndSetup; any other
						// type leaves mfes null, and reading NominalPower then throws.
						SAPhysics.PowerRanging.ModularFrontEndSetup mfes = inputs.FrontEndSetup as SAPhysics.PowerRanging.ModularFrontEndSetup;
						m_receiver.FEGainModeAuto = true;
						m_receiver.Power = mfes.NominalPower;
						m_receiver.DownConverter.MixerLevelOffset = mfes.MixerLevelOffset;
						m_receiver.DownConverter.PeakToAverage = mfes.PeakToAveragePowerRatio;
						break;
					case SAPhysics.PowerRanging.PowerRangingMode.Manual:
						// Manual mode requires a ManualFrontEndSetup in the same way;
						// PeakToAverage is zeroed so that no value from an earlier auto setup
						// remains.
						SAPhysics.PowerRanging.ManualFrontEndSetup mafes = inputs.FrontEndSetup as SAPhysics.PowerRanging.ManualFrontEndSetup;
						m_receiver.FEGainModeAuto = false;
						m_receiver.Power = mafes.InputPower;
						m_receiver.DownConverter.MixerLevelOffset = mafes.MixerLevelOffset;
						m_receiver.FEGainState = mafes.FrontEndGain;
						m_receiver.DownConverter.PeakToAverage = 0;
						break;
					default:
						throw new System.Exception("SetupSignalPath: Invalid RangingMode");
				}
			}

			SetSignalInputPort( inputs.SignalInput);

            // Bandwidth grows with start frequency and each bound is inclusive: start 70 MHz gets
            // 20 MHz, 100 MHz gets 40 MHz, 950 MHz gets 160 MHz; a negative start (span wider than
            // twice the center) falls in the first band.
            if (start <= 70e6)
            {
                m_receiver.IFBandwidth = 20e6;
            }
            else if (start <= 230e6)
            {
                m_receiver.IFBandwidth = 40e6;
            }
            else if (start <= 400e6)
            {
                m_receiver.IFBandwidth = 80e6;
            }
            else
            {
                m_receiver.IFBandwidth = 160e6;
            }

            // Apply runs after the input port and IF bandwidth are set, so it sees the complete
            // configuration made by this call.
            m_receiver.Apply();

            return SacqReturnCODE.ok;
		}

        #endregion //IPim...

        #region set/get values

        /// <summary>
        /// Key and value pass straight to the receiver with no checking here.
        /// </summary>
        public void SetValue(string key, string value)
        {
            m_receiver.SetValue(key, value);
        }
        public string GetValue(string key)
        {
            return m_receiver.GetValue(key);
        }
        #endregion //set/get values

        public void AbortIQPairRequest()
        {
            // B2 does not have a Timing SuperVisor. Manually stop all ports from Primary slot.
            if (m_inputs.SyncRoute != Physics.SyncConfig.None)
            {
                // Sync routing is reconfigured before ForceIdle; PXIe sync is always enabled,
                // while trigger I/O sync is enabled only for the MultiAggregate route.
                m_receiver.Digitizer.SetupSyncForMIMO(
                    syncPxieToSource: true,
                    syncTrigIoToSource: m_inputs.SyncRoute == SyncConfig.MultiAggregate,
                    connectedModules: m_inputs.SyncRouteConnectedModules,
                    IsForMultipleChassisMimo: true);
                m_receiver.Digitizer.ForceIdle();
            }
        }

        #region Capabilities

        public void GetCapability(SAPhysics.HWCapability.CompleteEventArgs eventArgs)
        {
        }

        public void GetCapabilities(ref HWCapabilitiesContainer hwCapabilities, HWConstructInfo hwConstructInfo)
        {
            Transceiver transceiver = m_receiver.TransceiverModule;

            // Dynamically create HW Capabilities from XML file
            hwConstructInfo.HadsPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            hwConstructInfo.ModuleIdentifier = transceiver.ModelNumber;
            // The XML parse must come first, because the spur update that follows clones the
            // "WBDIF_Extended" DIF it creates, and the license update then clamps every DIF,
            // including the added ones.
            HWCapablitiesUtility.GetCapabilitiesByParsingXml(Assembly.GetExecutingAssembly(), ref hwCapabilities, hwConstructInfo);

            // Dynamically update HW Capabilities from Receiver IFRoutingRows settings
            UpdateDifCapabilitiedForSpurs(ref hwCapabilities);


            // Runs before the license update and the MMO and MTS checks below, all of which read
            // transceiver.Options.
            transceiver.UpdateSwOptions(hwConstructInfo.Options);
            Boolean hasCalOption = hwConstructInfo.Options != null && hwConstructInfo.Options.Contains("CAL");
            UpdateCapabilitiesPerLicense(ref hwCapabilities, hwConstructInfo, hasCalOption);

            hwCapabilities.SignalInputs = SignalInputs;
            
            // transceiver.Options is a string, so this is a substring test; it only clears the
            // flag, and when MMO is present IsMimoSupported keeps whatever value it already had.
            if (!transceiver.Options.Contains("MMO"))
            {
                IsMimoSupported = false;
            }

            bool canMics = false;
            if (transceiver.Options.Contains("MTS"))
            {
                canMics = true;
            }
            else
            {
                canMics = false;
            }

            // The PXI trigger is reported as supported only when MIMO is not.
            hwCapabilities.PxiTriggerSuppported = !IsMimoSupported;
            foreach (DifCapabilitiesContainer difc in hwCapabilities.DifCapabilitiesContainer())
            {
                // For M9420A and M9421A, PXIe sync follows MIMO support; every other model always
                // reports it, with the digitizer's zero-index module number as the ID;
                // multi-chassis sync follows the MTS option for every DIF.
                if (hwConstructInfo.InstrumentModelNumber == "M9420A" || 
						hwConstructInfo.InstrumentModelNumber == "M9421A")
                {
                    if (IsMimoSupported)
                    {
                        difc.SyncPXIeSupported = true;
                        difc.SyncPXIeID = m_receiver.Digitizer.GetZeroIndexModuleNumber();
                    }
                    else
                    {
                        difc.SyncPXIeSupported = false;
                        difc.SyncPXIeID = 0;
                    }
                }
                else
                {
                    difc.SyncPXIeSupported = true;
                    difc.SyncPXIeID = m_receiver.Digitizer.GetZeroIndexModuleNumber();
                }
                difc.SyncMultipleChassisSupported = canMics;
            }

            // These two models get an internal-only frequency reference when MIMO is not
            // supported; otherwise the XML-defined reference settings stay.
            if (hwConstructInfo.InstrumentModelNumber == "M9420A" ||
                    hwConstructInfo.InstrumentModelNumber == "M9421A")
            {
                if (!IsMimoSupported)
                {
                    UpdateFreqRefCapabilities(ref hwCapabilities);
                }
            }

            // Stored only after every update, so the cache holds the final container.
            m_HWCapabilities = hwCapabilities;
        }

        /// <summary>
        /// Sets the frequency limits, lowers each DIF's IF bandwidth to the transceiver maximum (it
        /// is never raised), sets capture sample limits, and builds HwReportedOptions from the
        /// transceiver options, extended when hasCalOption is true.
        /// </summary>
        private void UpdateCapabilitiesPerLicense(ref HWCapabilitiesContainer hwCapabilities, HWConstructInfo hwConstructInfo, bool hasCalOption)
        {
            Transceiver transceiver = m_receiver.TransceiverModule;
            double maxFreq = transceiver.MaxFreq;
            double minFreq = transceiver.MinFreq;
            double maxBW = transceiver.MaxBW;
            ulong maxCaptureSamples = MaxCaptureSamples();

            hwCapabilities.MaxFreq = maxFreq;
            hwCapabilities.MinFreq = minFreq;
            foreach (DifCapabilitiesContainer difc in hwCapabilities.DifCapabilitiesContainer())
            {
                if (difc.MaxIFBw > maxBW)
                {
                    difc.MaxIFBw = maxBW;
                }
                // The 64-bit field keeps the full count, while the int cast wraps for counts above
                // Int32.MaxValue in the default unchecked context.
                difc.MaxCaptureSamples = (int)maxCaptureSamples;
                difc.MaxCaptureSamples64 = maxCaptureSamples;
            }

            try
            {
                String strOptions = transceiver.Options;

                if (hasCalOption)
                {
                    // When this file exists, the transceiver's options are replaced by a fixed
                    // list before the additions below.
                    if (File.Exists("e:\\Agilent\\Instrument\\LegacyOptionDisplay.xml"))
                    {
                        strOptions = "506,B1X,B1Y,B25,B40,B85";
                    }

                    try //protect option string
                    {
                        StringBuilder strBld = new StringBuilder();
                        strBld.Append(strOptions);
                        // A non-empty list gets BTS and MSS appended if missing, plus HDX and FDX
                        // for M9420A or HDX for M9421A; for example "B40" on an M9421A becomes
                        // "B40,BTS,MSS,HDX", with presence tested by substring on the starting
                        // string.
                        if (strBld.Length > 0)
                        {
                            if (strOptions.Contains("BTS") == false)
                                strBld.Append(",BTS");
                            if(strOptions.Contains("MSS") == false)
                                strBld.Append(",MSS");
                            if (hwConstructInfo.InstrumentModelNumber == "M9420A")
                            {
                                if (strOptions.Contains("HDX") == false)
                                    strBld.Append(",HDX");
                                if (strOptions.Contains("FDX") == false)
                                    strBld.Append(",FDX");
                            }
                            if (hwConstructInfo.InstrumentModelNumber == "M9421A")
                            {
                                if (strOptions.Contains("HDX") == false)
                                    strBld.Append(",HDX");
                            }
                        }
                        else
                        {
                            // An empty list gets a fixed set with no leading comma; M9420A
                            // receives MDX here rather than the FDX added in the non-empty branch.
                            if (hwConstructInfo.InstrumentModelNumber == "M9420A")
                            {
                                strBld.Append("BTS,MSS,HDX,MDX");
                            }
                            else if (hwConstructInfo.InstrumentModelNumber == "M9421A")
                            {
                                strBld.Append("BTS,MSS,HDX");
                            }
                            else
                            {
                                strBld.Append("BTS,MSS");
                            }
                        }
                        strOptions = strBld.ToString();
                    }
                    catch (Exception ex)
                    {
                        // The outer catch wraps this again, so the message reads "Update
                        // Capabilities Failure:Update Capabilities for CAL Failure:" followed by
                        // the original text.
                        throw new Exception("Update Capabilities for CAL Failure:" + ex.Message);
                    }
                }

                // An empty option string without the CAL additions splits into a one-element array
                // holding an empty string.
                string[] strOptionArray = strOptions.Split(',');
                hwCapabilities.HwReportedOptions = strOptionArray;

            }
            catch (Exception ex)
            {
                throw new Exception("Update Capabilities Failure:" + ex.Message);
            }

            // Sits outside the try, so its exceptions propagate unwrapped.
            hwCapabilities.AllowedFreqRanges = transceiver.GetAllowedFreqRanges(true);
 
        }
        /// <summary>
        /// For each shifted-IF band, ordered by start frequency, clones the "WBDIF_Extended"
        /// wideband DIF with that band's center-frequency range, maximum span and IF offset added
        /// to the template's IF; nothing is added when there are no bands or no such template.
        /// </summary>
        private void UpdateDifCapabilitiedForSpurs(ref HWCapabilitiesContainer hwCapabilities)
        {
            List<DifCapabilitiesContainer> difList = new List<DifCapabilitiesContainer>();
            IOrderedEnumerable<ReceiverModule.FrequencyBandWithShiftedIF> bands = m_receiver.GetFrequencyBandsWithShiftedIF().OrderBy(v => v.startFreq);
            DifCapabilitiesContainer wbDifTemplate = null;
            // bands is a deferred query, so Count() and the foreach each run through the ordered
            // sequence separately.
            if(bands.Count() > 0)
            {
                wbDifTemplate = hwCapabilities.GetAllDifsByType(IFTypes.WideBand).FirstOrDefault(d => d.Name == "WBDIF_Extended");
                if(wbDifTemplate != null)
                {
                    foreach (var band in bands)
                    {
                        DifCapabilitiesContainer difc = new DifCapabilitiesContainer();
                        difc.Copy(wbDifTemplate);
                        difc.MinCenterFrequency = band.startFreq;
                        difc.MaxCenterFrequency = band.stopFreq;
                        difc.MaxIFBw = band.maxSpan;
                        difc.IFFreq = wbDifTemplate.IFFreq + band.ifOffset;
                        // The name uses the start frequency in whole MHz, truncated and
                        // zero-padded to four digits: 700e6 gives "WBDIF_Shifted_Freq0700" and
                        // 3.8e9 gives "WBDIF_Shifted_Freq3800".
                        difc.Name = String.Format("WBDIF_Shifted_Freq{0}", ((int)(difc.MinCenterFrequency / 1e6)).ToString("D4"));
                        difList.Add(difc);
                    }
                    hwCapabilities.AddDifCapabilities(difList);
                }
            }
        }

        /// <summary>
        /// Replaces the frequency-reference capabilities with an internal-only source, no external
        /// pulse, a 14-bit timebase DAC, and an external reference range fixed at 100e6 for both
        /// minimum and maximum.
        /// </summary>
        private void UpdateFreqRefCapabilities(ref HWCapabilitiesContainer hwCapabilities)
        {
            FrequencyRefCapabilitiesContainer freqRefCapabilities = new FrequencyRefCapabilitiesContainer();
            freqRefCapabilities.RefFreqSource = new FrequencyReferenceType[1] { FrequencyReferenceType.Internal };
            freqRefCapabilities.ExtRefPulseCapable = false;
            freqRefCapabilities.RefTimebaseDACBitness = 14;
            freqRefCapabilities.IsExtRefLockBWPathWideAvailable = false;
            freqRefCapabilities.IsExtRefLockBWPathXWideAvailable = false;
            freqRefCapabilities.MaxExtRefFreq = 100e6;
            freqRefCapabilities.MinExtRefFreq = 100e6;

            hwCapabilities.SetFreqRefCapabilitiesContainer(freqRefCapabilities);
        }
        #endregion //Capabilities

        public bool IsMimoSupported
        {
            get { return m_IsMimoSupported; }
            set { m_IsMimoSupported = value; }
        }

        #region IfBwInfo

        /// <summary>
        /// Groups an IF bandwidth with its coarseDec and fineDec values.
        /// </summary>
        public struct IfBwInfo
        {
            public IfBwInfo(double ifbw, int coarseDec, int fineDec)
            {
                this.ifbw = ifbw;
                this.coarseDec = coarseDec;
                this.fineDec = fineDec;
            }
            public double ifbw;
            public int coarseDec;
            public int fineDec;

            /// <summary>
            /// Copies this instance's fields into rhs, so the argument is written and this one is
            /// left unchanged, and returns a copy of this struct.
            /// </summary>
            public IfBwInfo Assign(ref IfBwInfo rhs)
            {
                rhs.ifbw = ifbw;
                rhs.coarseDec = coarseDec;
                rhs.fineDec = fineDec;
                return this;
            }

        }
        #endregion
    }
}
