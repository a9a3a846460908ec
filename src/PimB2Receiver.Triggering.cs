using System;

using Agilent.SAPhysics;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.Physics;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Trigger;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerConstants;
using Agilent.ObtPhysics.ModuleDriver.Core;
using TriggerSource = Agilent.Physics.TriggerSource;
using PortTriggerSource = Agilent.ModularInstruments.Trigger.TriggerSource;

namespace Agilent.ObtPhysics
{
    public partial class PimB2Receiver: PimObject, IPimReceiver, IPimDiagAccess, IPimSharingResources, ICapability
    {
        #region triggering
        private void SetupTrigger(HADS.SigAcq.TriggerConfigureSpecs trigConfig, double cf)
        {
            // Null when the configuration is not IQ-specific, and the delay falls back to the
            // plain TriggerDelay in that case.
            Agilent.SAPhysics.HADS.SigAcq.IQTriggerConfigureSpecs iqTrigger = trigConfig as Agilent.SAPhysics.HADS.SigAcq.IQTriggerConfigureSpecs;
            ICoreTrigger extTrigger = null;
            ICoreTrigger framePulseTrigger = null;
            // Set Trigger Mode for Acquire Frame and Continuous
            if (m_inputs.AccumulationMode == AccumulationModeEnum.FramesAveraged && m_inputs.AccumulationCount > 1)
            {
                // Averaging mode is used only when frames are averaged and more than one frame is
                // accumulated. A count of 1 or 0 uses Single.
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerMode = TriggerModes.Average;
            }
            else
            {
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerMode = TriggerModes.Single;
            }

            double trigDelay = 0.0;
            if (iqTrigger != null)
            {
                // A delay given in points takes priority over the time delay, unless it is zero.
                // Example: a SamplePeriod of 10 ns and TriggerDelayPoints of 5 give 50 ns.
                if (iqTrigger.TriggerDelayPoints == 0)
                {
                    trigDelay = trigConfig.TriggerDelay;
                }
                else
                {
                    trigDelay = m_resolvedSettings.SamplePeriod * iqTrigger.TriggerDelayPoints;
                }
            }
            else
            {
                trigDelay = trigConfig.TriggerDelay;
            }
            
            // Only an exactly Positive slope gives true, so any other slope value is treated as
            // negative here.
            bool trigSlope = trigConfig.TriggerSlope == TriggerSlope.Positive ? true : false;   // Used in SetupTriggerDelayAndGlitchMask
            switch (trigConfig.TriggerSource)
            {
            case TriggerSource.Auto:
                // True on a direct Auto request. False when reached by goto from the IF case with
                // PXIClk10 sync, so the TTLTransition source set there is kept.
                if ((trigConfig.TriggerSource != TriggerSource.IF) && (trigConfig.TriggerSource != TriggerSource.IF_TIME))
                {
                    m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.Auto;
                }
                //Line triggering needs voltage domain level, not dBm domain, reported by receiver level
                double cv = Math.Pow(10.0, (trigConfig.TriggerLevel - 10.0) / 20.0);
                // Both terms are converted from dB to linear voltage, and their ratio is the level
                // relative to the receiver's range. Example: a TriggerLevel of -10 and an
                // ActualRfInputLevel of 0 give cv = 0.1 and onep4v ≈ 0.2236 × 1.414 ≈ 0.316, so
                // the level is ≈ 0.316.
                double onep4v = Math.Pow(10.0, (m_receiver.ActualRfInputLevel - 13.01) / 20.0) * Math.Sqrt(2.0);
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerLevel = cv / onep4v;

                //  This makes the OFDM TP EVM test case happy under worst case situation
                double hyst = 5.0 / 8000.0;
                // 5/8000 = 0.000625, in the same relative units as TriggerLevel.
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerHysteresis = hyst;
                break;
            case TriggerSource.External:
                if ((trigConfig.TriggerSource != TriggerSource.IF) && (trigConfig.TriggerSource != TriggerSource.IF_TIME))
                {
                    m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.External;   // Apply to Single Buffers as well
                }
                // This port is only fetched here. Its direction, threshold, pulse width and Apply
                // are set after the switch.
                extTrigger = m_receiver.GetTrigger((int)RoutableTriggers.TriggerPort2);
                break;
            case TriggerSource.External3:
                // This case does not test for IF/IF_TIME, and it is not a goto target. It drives
                // DSPPort3 as a TTL event output.
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.External3;	// Apply to Single Buffers as well

                extTrigger = m_receiver.GetTrigger((int)RoutableTriggers.DSPPort3);
                extTrigger.Direction = TriggerDirection.Output;
                extTrigger.OutputPortSource = PortTriggerSource.TTL;
                extTrigger.Mode = TriggerMode.Event;
                extTrigger.Invert = false;
                break;
            case TriggerSource.RFBurst:
                {
                    // Set the trigger source for digitalizer
                    TriggerSlopes slope = TranslateTriggerSlope(trigConfig.TriggerSlope);
                    // Sense stays false for any slope other than Positive or Negative.
                    bool sense = false;
                    if (slope == TriggerSlopes.Positive)
                    {
                        sense = true;
                    }
                    else if (slope == TriggerSlopes.Negative)
                    {
                        sense = false;
                    }
                    // This feeds the baseband generator's trigger-in signal with the requested
                    // polarity and level. The digitizer then sees it as a TTL edge.
                    RouteTrigInSignalFromBBG(sense, trigConfig.TriggerLevel);

                    // There is a RFBURST trigger that comes in from the baseband signal generator which comes into
                    // the digitizer as a TTL signal. This should be setup when doing a source loop.
                    if ((trigConfig.TriggerSource != TriggerSource.IF) && (trigConfig.TriggerSource != TriggerSource.IF_TIME))
                    {
                        m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.TTLTransition;
                    }
                    break;
                }
            case TriggerSource.RF:
            case TriggerSource.RF_TIME:
                {
                    // The external fixture loss is read only when external RF correction is
                    // enabled. Otherwise the offset stays 0 dB.
                    double extrfoffset = 0.0;
                    if (m_receiver.DownConverter.UseExtRfCorrection)
                    {
                        m_receiver.ExternalFixtureLoss.GetOffset(cf,out extrfoffset);
                    }
                    if ((trigConfig.TriggerSource != TriggerSource.IF) && (trigConfig.TriggerSource != TriggerSource.IF_TIME))
                    {
                        m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.External3;
                    }
                    m_receiver.DownConverter.UseRfTrigger = true;

                    m_receiver.DownConverter.RfTriggerEnable = true;
                  
                    // The fixture offset is taken out of the requested level. Example: a
                    // TriggerLevel of -20 and an offset of 2 give an RfTriggerPower of -22.
                    m_receiver.DownConverter.RfTriggerPower = trigConfig.TriggerLevel - extrfoffset;
                    // The down-converter's RF trigger is sent out on DSPPort3. Because this case
                    // also runs through goto from the PXITrigger0 and PXITrigger2 sync options,
                    // the RF trigger stays routed alongside the frame pulse.
                    extTrigger = m_receiver.GetTrigger((int)RoutableTriggers.DSPPort3);
                    extTrigger.Direction = TriggerDirection.Output;
                    extTrigger.OutputPortSource = PortTriggerSource.RfTrigger;
                    extTrigger.Mode = TriggerMode.Event;
                    extTrigger.Enabled = true;
                    break;
                }
            case TriggerSource.IF:
            case TriggerSource.IF_TIME:
                // Periodic (time-based) triggering: the digitizer runs its own schedule, and a
                // trigger arm resets that schedule.
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.TTLTransition;
                m_receiver.Digitizer.ScheduleNext = 0;
                m_receiver.Digitizer.SchedulePeriodEnabled = true;

                // FrameTrigPeriod is used as given.
                m_receiver.Digitizer.SchedulePeriod = trigConfig.FrameTrigPeriod;

                // Only the change since the last synced offset is programmed. Example: a request
                // of 1.0 ms after a synced 0.4 ms programs 0.6 ms. The request is stored next, and
                // ArmAcquisition promotes it to synced only when a sync source is in use.
                m_receiver.Digitizer.SchedulePeriodOffset = trigConfig.FrameTrigOffsetOnce- m_PeriodicTriggerLastSyncedOffset;
                m_PeriodicTriggerLastRequestedOffset = trigConfig.FrameTrigOffsetOnce;
                m_receiver.Digitizer.ScheduleResetMode = ScheduleResetModes.TriggerArmReset;

                // The frame pulse is an 8 ns positive output pulse. Each sync option below only
                // picks its output line and then jumps to the case that routes the matching input.
                framePulseTrigger = m_receiver.GetTrigger((int)RoutableTriggers.FramePulse);
                framePulseTrigger.Enabled = true;
                framePulseTrigger.Direction = TriggerDirection.Output;
                framePulseTrigger.Duration = 8e-9;
                framePulseTrigger.Mode = TriggerMode.Pulse;
                framePulseTrigger.Polarity = TriggerPolarity.Positive;

                // With no sync source, the pulse output is disabled. None of the later tests
                // match, so the switch ends at the break below.
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.None)
                {
                    framePulseTrigger.Enabled = false;
                }
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.PXITrigger0)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.PXI0;
                    goto case TriggerSource.RF;
                }
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.PXITrigger2)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.PXI0;
                    goto case TriggerSource.RF;
                }
                // PXIClk10 jumps to the Auto case without choosing a frame-pulse output line. The
                // Auto case then sets the level and hysteresis, but it keeps TTLTransition as the
                // source.
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.PXIClk10)
                {
                    goto case TriggerSource.Auto;
                }
                // ExternalTrigger1 and ExternalTrigger2 reuse the RFBurst and External cases.
                // Those cases skip their source assignment while the source is IF/IF_TIME.
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.ExternalTrigger1)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.PXI0;
                    goto case TriggerSource.RFBurst;
                }
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.ExternalTrigger2)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.DSP0;
                    goto case TriggerSource.External;
                }

                // Slot triggers 8–15 jump to TriggerBus_0–7. Those cases set External3 without an
                // IF test, so in these paths the digitizer source ends as External3, not
                // TTLTransition.
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.SlotsTrigger8)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.PXI0;
                    goto case TriggerSource.TriggerBus_0;
                }
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.SlotsTrigger9)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.PXI0;
                    goto case TriggerSource.TriggerBus_1;
                }
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.SlotsTrigger10)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.PXI0;
                    goto case TriggerSource.TriggerBus_2;
                }
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.SlotsTrigger11)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.PXI0;
                    goto case TriggerSource.TriggerBus_3;
                }
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.SlotsTrigger12)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.PXI0;
                    goto case TriggerSource.TriggerBus_4;
                }
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.SlotsTrigger13)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.PXI0;
                    goto case TriggerSource.TriggerBus_5;
                }
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.SlotsTrigger14)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.PXI0;
                    goto case TriggerSource.TriggerBus_6;
                }
                if (trigConfig.FrameTrigSync == PeriodTrigSyncSource.SlotsTrigger15)
                {
                    framePulseTrigger.OutputPortSource = PortTriggerSource.PXI0;
                    goto case TriggerSource.TriggerBus_7;
                }

                // Sync values not tested above leave the frame pulse enabled with no output line
                // chosen here.
                break;
            // TriggerBus_0 through TriggerBus_7 differ only in the PXI line selected.
            case TriggerSource.TriggerBus_0:            
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.External3;
                extTrigger = m_receiver.GetTrigger((int)RoutableTriggers.DSPPort3);
                if (extTrigger != null)
                {
                    // DSPPort3 is turned into an input from the PXI line only when the trigger
                    // returned is the DSPTrigOut_P2 one. Otherwise it keeps its current direction
                    // and is only given a width, polarity and Apply below.
                    if (extTrigger.TriggerId == LogicalTrigger.DSPTrigOut_P2)
                    {
                        extTrigger.Direction = TriggerDirection.Input;
                        extTrigger.PxiTriggerSelect = PxiTrigger.PXI_TRIG0;
                        extTrigger.OutputDriveEnabled = true;
                    }
                }
                break;
            case TriggerSource.TriggerBus_1:
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.External3;
                extTrigger = m_receiver.GetTrigger((int)RoutableTriggers.DSPPort3);
                if (extTrigger != null)
                {
                    if (extTrigger.TriggerId == LogicalTrigger.DSPTrigOut_P2)
                    {
                        extTrigger.Direction = TriggerDirection.Input;
                        extTrigger.PxiTriggerSelect = PxiTrigger.PXI_TRIG1;
                        extTrigger.OutputDriveEnabled = true;
                    }
                }
                break;
            case TriggerSource.TriggerBus_2:
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.External3;
                extTrigger = m_receiver.GetTrigger((int)RoutableTriggers.DSPPort3);
                if (extTrigger != null)
                {
                    if (extTrigger.TriggerId == LogicalTrigger.DSPTrigOut_P2)
                    {
                        extTrigger.Direction = TriggerDirection.Input;
                        extTrigger.PxiTriggerSelect = PxiTrigger.PXI_TRIG2;
                        extTrigger.OutputDriveEnabled = true;
                    }
                }
                break;
            case TriggerSource.TriggerBus_3:
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.External3;
                extTrigger = m_receiver.GetTrigger((int)RoutableTriggers.DSPPort3);
                if (extTrigger != null)
                {
                    if (extTrigger.TriggerId == LogicalTrigger.DSPTrigOut_P2)
                    {
                        extTrigger.Direction = TriggerDirection.Input;
                        extTrigger.PxiTriggerSelect = PxiTrigger.PXI_TRIG3;
                        extTrigger.OutputDriveEnabled = true;
                    }
                }
                break;
            case TriggerSource.TriggerBus_4:
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.External3;
                extTrigger = m_receiver.GetTrigger((int)RoutableTriggers.DSPPort3);
                if (extTrigger != null)
                {
                    if (extTrigger.TriggerId == LogicalTrigger.DSPTrigOut_P2)
                    {
                        extTrigger.Direction = TriggerDirection.Input;
                        extTrigger.PxiTriggerSelect = PxiTrigger.PXI_TRIG4;
                        extTrigger.OutputDriveEnabled = true;
                    }
                }
                break;
            case TriggerSource.TriggerBus_5:
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.External3;
                extTrigger = m_receiver.GetTrigger((int)RoutableTriggers.DSPPort3);
                if (extTrigger != null)
                {
                    if (extTrigger.TriggerId == LogicalTrigger.DSPTrigOut_P2)
                    {
                        extTrigger.Direction = TriggerDirection.Input;
                        extTrigger.PxiTriggerSelect = PxiTrigger.PXI_TRIG5;
                        extTrigger.OutputDriveEnabled = true;
                    }
                }
                break;
            case TriggerSource.TriggerBus_6:
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.External3;
                extTrigger = m_receiver.GetTrigger((int)RoutableTriggers.DSPPort3);
                if (extTrigger != null)
                {
                    if (extTrigger.TriggerId == LogicalTrigger.DSPTrigOut_P2)
                    {
                        extTrigger.Direction = TriggerDirection.Input;
                        extTrigger.PxiTriggerSelect = PxiTrigger.PXI_TRIG6;
                        extTrigger.OutputDriveEnabled = true;
                    }
                }
                break;
            case TriggerSource.TriggerBus_7:
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.External3;
                extTrigger = m_receiver.GetTrigger((int)RoutableTriggers.DSPPort3);
                if (extTrigger != null)
                {
                    if (extTrigger.TriggerId == LogicalTrigger.DSPTrigOut_P2)
                    {
                        extTrigger.Direction = TriggerDirection.Input;
                        extTrigger.PxiTriggerSelect = PxiTrigger.PXI_TRIG7;
                        extTrigger.OutputDriveEnabled = true;
                    }
                }
                break;
            // Immediate, and any source not listed above, acquires continuously without waiting
            // for a trigger.
            case TriggerSource.Immediate:
            default:
                m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSource = TriggerSources.Continuous;
                break;
            }
            SetupTriggerDelayAndGlitchMask(m_receiver.Digitizer.Channels[(int)RxSources.I], 0, trigDelay,
                trigConfig.TriggerGlitchMaskHigh, trigConfig.TriggerGlitchMaskLow, trigSlope, m_receiver.Digitizer.Channels[(int)RxSources.Q]);
            // MIMO sync is set up only when a route is configured. A route of In makes this module
            // the receiving side.
            if (m_inputs.SyncRoute != SyncConfig.None)
            {
                bool state = m_inputs.SyncRoute == SyncConfig.In ? true : false;
                m_receiver.Digitizer.SetupSyncForMIMO(true, state, m_inputs.SyncRouteConnectedModules, true);
            }

            // Holdoff is given in seconds and stored as a sample count, truncated by the uint
            // cast. Example: 1 µs at 100 MHz gives 100. A negative holdoff has no defined uint
            // value here.
            m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerHoldoff = (uint)(trigConfig.TriggerHoldoff * m_receiver.Digitizer.Channels[(int)RxSources.I].InputSampleRate);
            m_receiver.Digitizer.Channels[(int)RxSources.I].TriggerSlope = TranslateTriggerSlope(trigConfig.TriggerSlope);
            // These port settings are applied only after the switch, so a goto path that picked a
            // port gets them too.
            if (extTrigger != null)
            {
                // Only these two trigger ids are set up as thresholded high-impedance inputs.
                // Other ports keep the direction their case gave them.
                if (extTrigger.TriggerId == LogicalTrigger.TriggerPort1 || extTrigger.TriggerId == LogicalTrigger.DSPTrigIn_P1)
                {
                    extTrigger.Direction = TriggerDirection.Input;
                    extTrigger.Threshold = trigConfig.TriggerLevel;
                    extTrigger.InputTermination = TriggerTermination.HighImpedance;
                    extTrigger.Mode = TriggerMode.Pulse;
                    extTrigger.Invert = false;
                }
                // Every port picked in the switch gets a 1 µs positive pulse and is applied.
                extTrigger.Duration = 1e-6;
                extTrigger.Polarity = TriggerPolarity.Positive;
                extTrigger.Apply();
            }
            if (null != framePulseTrigger)
            {
                framePulseTrigger.Apply();
            }

            //  Setup WDIF-Trigger1 Output
            ICoreTrigger wdifTrigger1 = m_receiver.GetTrigger((int)RoutableTriggers.TriggerPort1);
            // A User tag of "Source" means the signal source has claimed this shared port. The
            // receiver then accepts only CausesError, which leaves the port untouched, and throws
            // for any other output request.
            if ("Source" == (string)wdifTrigger1.User)
            {
                if (trigConfig.Trigger1Output != Agilent.Physics.TriggerOutType.CausesError)
                    throw new Exception("Sharing WDIF-Trigger1 port is used by source, not available for receiver");
            }
            else
            {
                // The same claim-or-release logic is repeated in SetupReceiverTrigOutput. A change
                // to one of them likely needs the same change in the other.
                PortTriggerSource source = MapTriggerOutTypeToTriggerSource(trigConfig.Trigger1Output);

                // An output type that cannot be mapped releases the port. The User tag is cleared
                // so the source can claim it, and Undefined is still written as the output source
                // below.
                if (source == PortTriggerSource.Undefined)
                {
                    wdifTrigger1.User = string.Empty;
                    wdifTrigger1.Enabled = false;
                }
                else
                {
                    // The receiver tags the port as its own, and it is then driven as a 1 µs event
                    // output with the configured polarity.
                    wdifTrigger1.User = "Receiver";
                    wdifTrigger1.Direction = TriggerDirection.Output;
                    wdifTrigger1.Polarity = trigConfig.Trigger1OutputPolarity == TriggerOutPolarity.Positive ?
                            TriggerPolarity.ActiveHigh : TriggerPolarity.ActiveLow;
                    wdifTrigger1.Enabled = true;
                    wdifTrigger1.Duration = 1e-6;

                    //  Output gate signal need to special treatment if WDIF ext trigger is used
                    if (Agilent.Physics.TriggerOutType.GateSignal == trigConfig.Trigger1Output)
                    {
                        // For a free-running trigger (Auto or Immediate) on a module that is not
                        // sharing sync, the gate output is replaced by EventFZ.
                        if (TriggerSource.Auto == trigConfig.TriggerSource
                         || TriggerSource.Immediate == trigConfig.TriggerSource)
                        {
                            // Sync mode is set as paervious and empty sync mask (no sharing with other module)
                            if (SyncConnections.None == m_receiver.Digitizer.SyncConnection)
                            {
                                source = PortTriggerSource.EventFZ;
                            }
                        }
                    }

                    wdifTrigger1.Mode = TriggerMode.Event;
                }

                // This is applied in both branches, so a released port is also written out with an
                // Undefined source.
                wdifTrigger1.OutputPortSource = source;
                wdifTrigger1.Apply();
            }

            // Setup WDIF Trigger Bus 0 as PA_Clock Strobe until PA_CLK can be selected from Settings of Digitizer
            // There is no such PA_Clock Strobe concept, just make Trigger Output as marker
            ICoreTrigger wdifTrigger3 = m_receiver.GetTrigger((int)RoutableTriggers.TriggerBus_0);
            // Trigger Bus 0 is always driven as an active-high EventFZ pulse output, whatever
            // trigger source was chosen.
            wdifTrigger3.Direction = TriggerDirection.Output;
            wdifTrigger3.Polarity = TriggerPolarity.ActiveHigh;
            wdifTrigger3.Mode = TriggerMode.Pulse;
            wdifTrigger3.Enabled = true;
            // The pulse width comes from the NOISE_VOLT_DENSITY constant.
            wdifTrigger3.Duration = NOISE_VOLT_DENSITY;
            wdifTrigger3.OutputPortSource = PortTriggerSource.EventFZ; 
            wdifTrigger3.Apply();
        }

        /// <summary>
        /// This is the output stage of SetupTrigger on its own. It programs WDIF Trigger1 and
        /// Trigger Bus 0 without touching the digitizer's acquisition trigger. It reads the
        /// free-running test from TriggerType in the SacqTriggerConfig, and throws in the same case
        /// SetupTrigger does.
        /// </summary>
        public void SetupReceiverTrigOutput(HADS.SigAcq.SacqTriggerConfig trigConfig)
        {
            ICoreTrigger wdifTrigger1 = m_receiver.GetTrigger((int)RoutableTriggers.TriggerPort1);
            if ("Source" == (string)wdifTrigger1.User)
            {
                if (trigConfig.Trigger1Output != Agilent.Physics.TriggerOutType.CausesError)
                    throw new Exception("Sharing WDIF-Trigger1 port is used by source, not available for receiver");
            }
            else
            {
                PortTriggerSource source = MapTriggerOutTypeToTriggerSource(trigConfig.Trigger1Output);

                if (source == PortTriggerSource.Undefined)
                {
                    wdifTrigger1.User = string.Empty;
                    wdifTrigger1.Enabled = false;
                }
                else
                {
                    wdifTrigger1.User = "Receiver";
                    wdifTrigger1.Direction = TriggerDirection.Output;
                    wdifTrigger1.Polarity = trigConfig.Trigger1OutputPolarity == TriggerOutPolarity.Positive ?
                            TriggerPolarity.ActiveHigh : TriggerPolarity.ActiveLow;
                    wdifTrigger1.Enabled = true;
                    wdifTrigger1.Duration = 1e-6;

                    //  Output gate signal need to special treatment if WDIF ext trigger is used
                    if (Agilent.Physics.TriggerOutType.GateSignal == trigConfig.Trigger1Output)
                    {
                        // The same Auto/Immediate test as in SetupTrigger, taken from TriggerType
                        // instead of TriggerSource.
                        if (TriggerSource.Auto == trigConfig.TriggerType
                         || TriggerSource.Immediate == trigConfig.TriggerType)
                        {
                            // Sync mode is set as paervious and empty sync mask (no sharing with other module)
                            if (SyncConnections.None == m_receiver.Digitizer.SyncConnection)
                            {
                                source = PortTriggerSource.EventFZ;
                            }
                        }
                    }

                    wdifTrigger1.Mode = TriggerMode.Event;
                }

                wdifTrigger1.OutputPortSource = source;
                wdifTrigger1.Apply();
            }

            // Setup WDIF Trigger Bus 0 as PA_Clock Strobe until PA_CLK can be selected from Settings of Digitizer
            // There is no such PA_Clock Strobe concept, just make Trigger Output as marker
            ICoreTrigger wdifTrigger3 = m_receiver.GetTrigger((int)RoutableTriggers.TriggerBus_0);
            wdifTrigger3.Direction = TriggerDirection.Output;
            wdifTrigger3.Polarity = TriggerPolarity.ActiveHigh;
            wdifTrigger3.Mode = TriggerMode.Pulse;
            wdifTrigger3.Enabled = true;
            wdifTrigger3.Duration = NOISE_VOLT_DENSITY;  // 2e-8
            wdifTrigger3.OutputPortSource = PortTriggerSource.EventFZ;
            wdifTrigger3.Apply();
        }

        /// <summary>
        /// This configures multi-module sync over trigger lines rather than digital connections,
        /// then pushes the settings with m_receiver.Apply. connectedModules holds zero-based module
        /// numbers. The master path reads its first entry, so the array must not be empty there.
        /// </summary>
        private void SetupSyncRef10(SyncConfig syncConfig, Int32[] connectedModules)
        {
            DigitizerSubModule dig = m_receiver.Digitizer;

            // The mask is cleared first, so the slave path below builds it only from the modules
            // passed in this call.
            dig.SyncMask = 0x00;

            // CAUTION !!! : we must use int instead of byte because shifting to 256(8bit) rotates it to 0
            int moduleNumber = GetZeroIndexModuleNumber();

            dig.SyncConnection = SyncConnections.Trigger; // Use trigger connections instead of Digital (DCON) system for Receiver 
            dig.SyncIn = 4;

            if (syncConfig == SyncConfig.In)
            {
                // A slave listens on the lines chosen by the mask, and its own SyncOut stays at 4.
                dig.SyncMode = SyncModes.Slave;
                dig.SyncOut = 4;

                if (connectedModules.Length == 1
                    && moduleNumber == 2)
                {
                    dig.SyncMask = 0x80;
                    dig.SyncIn = 6;
                }
                else
                {
                    // Each peer index n sets bit 4+n. Example: peers {1, 3} give 0x20 | 0x80 =
                    // 0xA0. An empty array leaves the mask at 0.
                    for (int connectedModule = 0; connectedModule < connectedModules.Length; connectedModule++)
                    {
                        // On each module (probably slave ones), command to take PXI trigger line that comes from previous module
                        dig.SyncMask |= 0x10 << connectedModules[connectedModule];
                    }
                }
            }
            else
            {
                // Works as master module
                dig.SyncMode = SyncModes.Master;

                // The master triggers immediately. The slaves start from its sync output rather
                // than from their own trigger.
                dig.Channels[(int)RxSources.I].TriggerSource = TriggerSources.Immediate;

                // Only the first peer is checked. If it is index 2, the master uses output 7 and
                // input 6.
                if (connectedModules[0] == 2)
                {
                    dig.SyncOut = 7;
                    dig.SyncIn = 6;
                }
                else
                {
                    dig.SyncOut = moduleNumber + 4;
                }
            }
            // Nothing above reaches the hardware until this call.
            m_receiver.Apply();
        }

        /// <summary>
        /// Only a few output types have a hardware signal. Several types share a port source, and
        /// any type not listed, including CausesError, maps to Undefined. Both callers treat
        /// Undefined as an instruction to release and disable WDIF Trigger1.
        /// </summary>
        private PortTriggerSource MapTriggerOutTypeToTriggerSource(Agilent.Physics.TriggerOutType triggerOutType)
        {
            // According to HALF driver explanation, TTL trigger outputs can be routed to a limited number of conditions.
            switch (triggerOutType)
            {
                case Agilent.Physics.TriggerOutType.FrameTrigger:
                    return PortTriggerSource.TTL1;
                case Agilent.Physics.TriggerOutType.Marker1:
                case Agilent.Physics.TriggerOutType.Windows:
                case Agilent.Physics.TriggerOutType.FrameARFT:
                    return PortTriggerSource.EventFZ;
                case Agilent.Physics.TriggerOutType.Marker2:
                    return PortTriggerSource.HardwareDone;
                case Agilent.Physics.TriggerOutType.GateSignal:
                case Agilent.Physics.TriggerOutType.FramePXIM09:
                    return PortTriggerSource.Gate;
                case Agilent.Physics.TriggerOutType.HardwareDonePXIM09:
                    return PortTriggerSource.TTL2;
                case Agilent.Physics.TriggerOutType.WindowsPXIM09:
                    return PortTriggerSource.TTL3;
                case Agilent.Physics.TriggerOutType.PulseReceive:
                    return PortTriggerSource.DSP2;

                default:
                    return PortTriggerSource.Undefined;
            }
        }

        /// <summary>
        /// True for the IF/IF_TIME periodic trigger when it runs free, with no sync source.
        /// </summary>
        private bool IsUsingTimePeriodicTrigger
        {
            get
            {
                return (((m_inputs.TriggerSource == TriggerSource.IF) || (m_inputs.TriggerSource == TriggerSource.IF_TIME))
                        && (m_inputs.FrameTriggerSync == PeriodTrigSyncSource.None));
            }
        }

        /// <summary>
        /// True for the IF/IF_TIME periodic trigger when it has a sync source. It is the complement
        /// of IsUsingTimePeriodicTrigger within IF/IF_TIME, and ArmAcquisition uses it to commit
        /// the requested frame offset.
        /// </summary>
        private bool IsSynchronizingForTimePeriodicTrigger
        {
            get
            {
                return (((m_inputs.TriggerSource == TriggerSource.IF) || (m_inputs.TriggerSource == TriggerSource.IF_TIME))
                        && (m_inputs.FrameTriggerSync != PeriodTrigSyncSource.None));
            }
        }

        #endregion

        #region Method
        /// <summary>
        /// The digitizer is stopped, the Armed, Triggered and Done events are registered, and the
        /// digitizer is restarted. The method then blocks until Armed or abort. On success the
        /// Triggered and Done registrations stay in their fields for later waits, and the capture
        /// settings and scale factor are refreshed. An abort, whether already pending or raised
        /// during the wait, returns WasAbort. The abort event is released on every exit, including
        /// an exception other than abort.
        /// </summary>
        public HADS.SacqReturnCODE ArmAcquisition(Int32 acquisitionID, AbortHandler abortHandler, bool signalWaitingArmState)
        {
            bool wasAbortEventOn = false;

            // Cleared first, so a failure before registration leaves no stale Armed handle from a
            // previous arm.
            m_armed = null;
            try
            {
                abortEvent = abortHandler.getAbortEvent(ref wasAbortEventOn);
                
                // An abort already pending returns before the digitizer is touched. The finally
                // block still releases the abort event.
                if (wasAbortEventOn == true)
                {
                    return HADS.SacqReturnCODE.WasAbort;
                }

                // A slave of a sync route (In) stops without being forced idle. Every other
                // configuration uses a full Stop.
                if (m_inputs.SyncRoute != SyncConfig.In)
                {
                    m_receiver.Digitizer.Stop();
                }
                else
                {
                    m_receiver.Digitizer.StopWithoutForceIdle();
                }

                // The three events are registered before Start, so the events Start raises have a
                // registered waiter when they occur.
                m_armed = m_receiver.CoreEvents.RegisterWaitForEvent(DigitizerEventBits.Armed);
                m_triggeredEvent = m_receiver.CoreEvents.RegisterWaitForEvent(DigitizerEventBits.Triggered);
                m_doneEvent = m_receiver.CoreEvents.RegisterWaitForEvent(DigitizerEventBits.Done);
                m_receiver.Digitizer.Start(false);
                if (signalWaitingArmState)
                {
                    // The waiting-to-arm state is signalled true only around the blocking wait,
                    // and it is cleared once Armed arrives.
                    SignalWaitingToArmTriggerState(true);
                }
                // -1 is passed as the timeout. The wait ends when Armed is signalled or when
                // abortEvent raises WaitForEventAbortException.
                m_receiver.CoreEvents.WaitForEvent(m_armed, -1, abortEvent);
                if (signalWaitingArmState)
                {
                    SignalWaitingToArmTriggerState(false);
                }
            }
            catch (WaitForEventAbortException)
            {
                // handle the WaitForEventAbortException gracefully
                m_receiver.CoreEvents.RemoveSignal(m_armed);
                // All three registrations are removed on abort. Both waiting states are cleared
                // and the digitizer is stopped, so nothing is left armed.
                m_receiver.CoreEvents.RemoveSignal(m_triggeredEvent);
                m_receiver.CoreEvents.RemoveSignal(m_doneEvent);
                if (signalWaitingArmState)
                {
                    SignalWaitingToArmTriggerState(false);
                }
                SignalWaitForTriggerState(false);
                m_receiver.Digitizer.Stop();
                return HADS.SacqReturnCODE.WasAbort;
            }
            finally
            {
                // This runs on every exit path, including the early WasAbort return and the abort
                // handler's return.
                abortHandler.releaseAbortEvent();
            }

            // The offset requested in SetupTrigger counts as synced only after a successful arm.
            // The next SetupTrigger then programs only the difference from it.
            if (IsSynchronizingForTimePeriodicTrigger)
            {
                m_PeriodicTriggerLastSyncedOffset = m_PeriodicTriggerLastRequestedOffset;
            }
            m_captureSettings = m_receiver.Digitizer.GetCaptureSettings();
            // The same linear full-scale voltage that the Auto trigger level is divided by.
            // Example: an ActualRfInputLevel of 13.01 gives 1 × √2 ≈ 1.414.
            m_scaleFactor = Math.Pow(10.0, (m_receiver.ActualRfInputLevel - 13.01) / 20.0) * Math.Sqrt(2.0);

            return HADS.SacqReturnCODE.Success;
        }

        #endregion
    }
}
