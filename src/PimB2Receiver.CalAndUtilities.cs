/*
 * Helpers for the receiver wrapper. They translate between enum vocabularies, look up IF
 * bandwidths in sorted tables, and preview decimation rates. They also copy captured digitizer
 * samples into caller buffers and pass calibration-file access to module utilities. A fixed block
 * of calibration file ids is routed to service handlers that read and write the transceiver's
 * secure settings and apply option upgrades. The members share m_receiver, the three IF bandwidth
 * tables with their lengths, the trigger state fields and their event delegates. Bandwidth
 * previews run PreviewPdsfDecRate or PreviewIfBandwidth, then GetIfBwInfo, then FindIfBwIndex.
 * Authenticated service writes pair ComputeAuth with the seed read just before each write.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using HADS;
using HADS.SigAcq;
using System.ServiceModel;

using Agilent.Physics;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Mpa;

using Agilent.ModularInstruments;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ModularInstruments.Trigger;
using M9214 = Agilent.ModularInstruments.M9214;
using M9000PseAdapter = Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter.M9000PseAdapter;
using PseAdapterM9000Pse = Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter.M9000Pse;
using PseAdapterM9000PseSettings = Keysight.ObtPhysics.ModuleDriver.TRxModule.PseAdapter.M9000PseSettings;
using Agilent.ModularInstruments.Receiver;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.LO;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common;

using Agilent.SAPhysics;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.SAPhysics.HADS;

using System.Security.Cryptography;

namespace Agilent.ObtPhysics
{
    public partial class PimB2Receiver : PimObject, IPimReceiver, IPimDiagAccess, IPimSharingResources, ICapability
    {
        #region ComputeCaptureBitPacking

        /// <summary>
        /// Chooses the sample packing for a capture rate. The required bit count grows by one for
        /// every factor-of-four drop in sample rate below 200e6, starting from 14 bits at that
        /// rate.
        /// </summary>
        private CaptureBitPackingEnum ComputeCaptureBitPacking(double sampleRate)
        {
            // The factors of 2.0 cancel, so this is 14 + log4(200e6 / sampleRate). At 200e6 the
            // result is 14. At 12.5e6 it is 14 + log4(16) = 16. At 6.25e6 it is 14 + 2.5 = 16.5.
            double reqBits = 12 + 2 + Math.Log(2.0 * 200.0e6 / (2.0 * sampleRate)) / Math.Log(4);

            // The cut-off is inclusive, so 12.5e6 still gets sixteen-bit packing, while 6.25e6 and
            // any lower rate fall to eight-bit.
            if (reqBits <= 16.0)
                return CaptureBitPackingEnum.SixteenBit;
            else
                return CaptureBitPackingEnum.EightBit;
        }

        #endregion

        #region Translators

        /// <summary>
        /// Maps the shared channel filter shape enum onto the M9214 filter shape, one case per
        /// shape.
        /// </summary>
        private M9214.MoonstoneAPI.Filter.FilterShapes TranslateChannelFilterShape(ChannelFilterShapeEnum arg)
        {
            M9214.MoonstoneAPI.Filter.FilterShapes ret;
            switch (arg)
            {
                case ChannelFilterShapeEnum.Flat:
                    ret = M9214.MoonstoneAPI.Filter.FilterShapes.Flat;
                    break;
                case ChannelFilterShapeEnum.Gaussian:
                    ret = M9214.MoonstoneAPI.Filter.FilterShapes.Gaussian;
                    break;
                case ChannelFilterShapeEnum.Nuttall:
                    ret = M9214.MoonstoneAPI.Filter.FilterShapes.Nuttall;
                    break;
                case ChannelFilterShapeEnum.Hanning:
                    ret = M9214.MoonstoneAPI.Filter.FilterShapes.Hanning;
                    break;
                case ChannelFilterShapeEnum.Hamming:
                    ret = M9214.MoonstoneAPI.Filter.FilterShapes.Hamming;
                    break;
                case ChannelFilterShapeEnum.EMIImpulse:
                    ret = M9214.MoonstoneAPI.Filter.FilterShapes.EMIImpulse;
                    break;
                case ChannelFilterShapeEnum.Promixis5:
                    ret = M9214.MoonstoneAPI.Filter.FilterShapes.Promixis5;
                    break;
                default:
                    // ChannelFilterShapeEnum.None and any value without its own case become
                    // Undefined.
                    ret = M9214.MoonstoneAPI.Filter.FilterShapes.Undefined;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Reverse of the overload above. Undefined and unknown M9214 shapes both come back as
        /// None, so a round trip keeps every named shape.
        /// </summary>
        private ChannelFilterShapeEnum TranslateChannelFilterShape(M9214.MoonstoneAPI.Filter.FilterShapes arg)
        {
            ChannelFilterShapeEnum ret;
            switch (arg)
            {
                case M9214.MoonstoneAPI.Filter.FilterShapes.Flat:
                    ret = ChannelFilterShapeEnum.Flat;
                    break;
                case M9214.MoonstoneAPI.Filter.FilterShapes.Gaussian:
                    ret = ChannelFilterShapeEnum.Gaussian;
                    break;
                case M9214.MoonstoneAPI.Filter.FilterShapes.Nuttall:
                    ret = ChannelFilterShapeEnum.Nuttall;
                    break;
                case M9214.MoonstoneAPI.Filter.FilterShapes.Hanning:
                    ret = ChannelFilterShapeEnum.Hanning;
                    break;
                case M9214.MoonstoneAPI.Filter.FilterShapes.Hamming:
                    ret = ChannelFilterShapeEnum.Hamming;
                    break;
                case M9214.MoonstoneAPI.Filter.FilterShapes.EMIImpulse:
                    ret = ChannelFilterShapeEnum.EMIImpulse;
                    break;
                case M9214.MoonstoneAPI.Filter.FilterShapes.Promixis5:
                    ret = ChannelFilterShapeEnum.Promixis5;
                    break;
                case M9214.MoonstoneAPI.Filter.FilterShapes.Undefined:
                default:
                    ret = ChannelFilterShapeEnum.None;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Maps only Nuttall, Flat, Gaussian and EMIImpulse to the interface enum. Hanning,
        /// Hamming, Promixis5 and None all yield ChannelFilterShapes.None.
        /// </summary>
        private ChannelFilterShapes TranslateToIChannelFilterShape(ChannelFilterShapeEnum arg)
        {
            ChannelFilterShapes ret;
            switch (arg)
            {
                case ChannelFilterShapeEnum.Nuttall:
                    ret = ChannelFilterShapes.Nuttall;
                    break;
                case ChannelFilterShapeEnum.Flat:
                    ret = ChannelFilterShapes.Flat;
                    break;
                case ChannelFilterShapeEnum.Gaussian:
                    ret = ChannelFilterShapes.Gaussian;
                    break;
                case ChannelFilterShapeEnum.EMIImpulse:
                    ret = ChannelFilterShapes.EMIImpulse;
                    break;
                case ChannelFilterShapeEnum.None:
                default:
                    ret = ChannelFilterShapes.None;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Only Average and PeakToPeak are carried over. None and any unlisted value turn off
        /// digitizer accumulation.
        /// </summary>
        private Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.AccumulationModes TranslateAccumulationMode(AccumulationModeEnum arg)
        {
            Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.AccumulationModes ret;
            switch (arg)
            {
                case AccumulationModeEnum.Average:
                    ret = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.AccumulationModes.Average;
                    break;
                case AccumulationModeEnum.PeakToPeak:
                    ret = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.AccumulationModes.PeakToPeak;
                    break;
                case AccumulationModeEnum.None:
                default:
                    ret = Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.AccumulationModes.None;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Every slope except Negative, including values outside the enum, is sent to the digitizer
        /// as Positive.
        /// </summary>
        private M9214.MoonstoneAPI.TriggerSlopes TranslateTriggerSlope(Agilent.Physics.TriggerSlope arg)
        {
            M9214.MoonstoneAPI.TriggerSlopes ret;
            switch (arg)
            {
                case Agilent.Physics.TriggerSlope.Negative:
                    ret = M9214.MoonstoneAPI.TriggerSlopes.Negative;
                    break;
                case Agilent.Physics.TriggerSlope.Positive:
                default:
                    ret = M9214.MoonstoneAPI.TriggerSlopes.Positive;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Overload selected by argument type: it converts the M9214 slope back to a
        /// trigger-framework polarity, again treating everything except Negative as Positive.
        /// </summary>
        private Agilent.ModularInstruments.Trigger.TriggerPolarity TranslateTriggerSlope(M9214.MoonstoneAPI.TriggerSlopes arg)
        {
            Agilent.ModularInstruments.Trigger.TriggerPolarity ret;
            switch (arg)
            {
                case M9214.MoonstoneAPI.TriggerSlopes.Negative:
                    ret = Agilent.ModularInstruments.Trigger.TriggerPolarity.Negative;
                    break;
                case M9214.MoonstoneAPI.TriggerSlopes.Positive:
                default:
                    ret = Agilent.ModularInstruments.Trigger.TriggerPolarity.Positive;
                    break;
            }
            return ret;
        }

        #endregion

        #region Signal Waiting

        // Handles WAIT_FOR_TRIGGER signaling.
        private void SignalWaitForTriggerState(bool newState)
        {
            // Fires only on a change of state and only when a handler is attached. The stored
            // state is updated after the handler returns, so a throwing handler leaves the old
            // state and the next call fires again. With no handler the field is not updated at
            // all.
            if ((m_FireWaitForTriggerMethod != null) && (newState != m_WaitForTriggerState))
            {
                m_FireWaitForTriggerMethod(this, new WaitForTriggerEventArgs(newState));
                m_WaitForTriggerState = newState;
            }
        }

        // Handles Trigger Received signaling.
        private void SignalTriggeredState(bool newState)
        {
            // Follows the same change-only rule as the wait-for-trigger signal, but the event
            // carries no state.
            if ((m_FireTriggerMethod != null) && (newState != m_TriggeredState))
            {
                // Only the transition to true raises the event. A change back to false is just
                // recorded, so the next true fires again.
                if (newState == true)
                {
                    m_FireTriggerMethod(this, new EventArgs());
                }
                m_TriggeredState = newState;
            }
        }

        // Handles WAITING_TO_ARM_TRIGGER signaling.
        private void SignalWaitingToArmTriggerState(bool newState)
        {
            // Applies the same change-only and handler-present rule to the waiting-to-arm state.
            if ((m_FireWaitingToArmTriggerMethod != null) && (newState != m_WaitingToArmTriggerState))
            {
                m_FireWaitingToArmTriggerMethod(this, new WaitingToArmTriggerEventArgs(newState));
                m_WaitingToArmTriggerState = newState;
            }
        }

        #endregion

        #region Utility

        /// <summary>
        /// Gives the largest request that may be snapped to a table entry in PreviewIfBandwidth.
        /// Custom tables stop at 100 kHz, while Gaussian, Flat and any other type allow 8 MHz.
        /// </summary>
        private double GetMaxBandwidth(RBWType IfBwType)
        {
            double ret = 0;
            switch (IfBwType)
            {
                // The default label sits with Gaussian and Flat, so an unknown filter type gets
                // the 8 MHz limit rather than the Custom one.
                case RBWType.Gaussian:
                case RBWType.Flat:
                default:
                    ret = 8.0e6;
                    break;
                case RBWType.Custom:
                    // Custom BW's can be very small.
                    ret = 100e3; 
                    break;
            }
            return ret;
        }

        #endregion

        #region BW Bin Search methods

        /// <summary>
        /// Recursive binary search for the entry whose ifbw is nearest reqBw within
        /// array[start..start+length), which must be sorted in ascending ifbw. It returns an exact
        /// match as soon as one is hit.
        /// </summary>
        private int FindIfBwIndex(double reqBw, IfBwInfo[] array, int start, int length)
        {
            // Base case: it compares the current entry with its right-hand neighbour and keeps the
            // closer one, preferring the lower entry on a tie. The caller's range checks keep
            // reqBw inside the table.
            if (length <= 1)
            {
                //Determine Nearest value
                double val1 = array[start + 1].ifbw;
                double val2 = array[start].ifbw;
                
                if (Math.Abs(val1 - reqBw) < Math.Abs(val2 - reqBw))
                    return start+1;
                else
                    return start;
            }
            else
            {
                // Worked example: for ifbw values 1,2,4,8 with reqBw 3, mid=2 (value 4 > 3)
                // recurses on start 0, length 2. Then mid=1 (value 2 < 3) recurses on start 1,
                // length 1. The base case sees |4-3| equal to |2-3| and returns index 1.
                int mid = start + (length / 2);
                // Going left keeps only the entries before mid. Going right restarts at mid, so
                // mid itself stays a candidate for the nearest-neighbour comparison.
                if (array[mid].ifbw > reqBw)
                {
                    // array length 1 less than mid point
                    return FindIfBwIndex(reqBw, array, start, (mid - start) );
                }
                else if (array[mid].ifbw < reqBw)
                {
                    // array length 1 greater than mid point
                    return FindIfBwIndex(reqBw, array, mid, (length - (mid - start)) );
                }
                else
                {
                    // found!
                    return mid;
                }
            }
        }

        /// <summary>
        /// Copies the table entry for the requested bandwidth and filter type into IFBWInfo. It
        /// returns false only for an unsupported type; out-of-range requests are clamped to the
        /// first or last entry.
        /// </summary>
        public bool GetIfBwInfo(ref IfBwInfo IFBWInfo, double reqBw, RBWType type)
        {
            IfBwInfo[] array;
            int length=0;

            // Each type has its own table and a separate valid-entry count, and only the first
            // length entries are searched.
            switch (type)
            {
                case RBWType.Gaussian:
                    array = m_GaussIfBw;
                    length = m_GaussLength;
                    break;
                case RBWType.Flat:
                    array = m_FlatIfBw;
                    length = m_FlatLength;
                    break;
                case RBWType.Custom:
                    array = m_CustomIfBw;
                    length = m_CustomLength;
                    break;
                default:
                    return false;
            }

            // Check Range
            if (reqBw > array[length - 1].ifbw)
            {
                // Requests above the widest entry are clamped to that entry instead of failing.
                array[length - 1].Assign(ref IFBWInfo);
                return true;
            }
            else if (reqBw < array[0].ifbw)
            {
                array[0].Assign(ref IFBWInfo);
                return true;
            }
            else
            {
                // FindIfBwIndex never returns a negative index, so once the range checks pass this
                // branch always assigns and returns true.
                int rn;
                if ((rn = FindIfBwIndex(reqBw, array, 0, length)) >= 0)
                {
                    // starting from 0, shift to the next for flat as
                    // there are no entries which correlate to Flat reqBw - 8 MHz
                    if (type == RBWType.Flat && reqBw > array[rn].ifbw)
                        rn++;

                    // For Flat, a request that lies between two entries is rounded up to the wider
                    // one instead of the nearest. The range check above keeps rn+1 inside the
                    // table, because reqBw cannot exceed the last entry here.
                    array[rn].Assign(ref IFBWInfo);
                    return true;
                }
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Predicts the total IQ decimation: the filter decimation for the bandwidth times a video
        /// decimation held to 1..4. For example, vidDecRate 7 is cut to 4, and 0 is raised to 1.
        /// </summary>
        public int PreviewIQDecRate(double requestBw, RBWType mode, int vidDecRate)
        {
            if (vidDecRate > 4)
                vidDecRate = 4;
            else if (vidDecRate < 1)
                vidDecRate = 1;

            // With coarse index 3 and fine index 1 the filter part is 4*2=8, so vidDecRate 2 gives
            // 16.
            return PreviewPdsfDecRate(requestBw, mode) * vidDecRate;
        }

        /// <summary>
        /// The coarse and fine decimation fields are stored zero-based, so each is incremented
        /// before multiplying.
        /// </summary>
        private int PreviewPdsfDecRate(double bw, RBWType mode)
        {
            int ci = 0, fi = 0;
            IfBwInfo ifinfo = new IfBwInfo(0.0, 0, 0);

            // When the lookup fails for an unsupported filter type, both indices stay 0 and the
            // rate is 1.
            if (GetIfBwInfo(ref ifinfo, bw, mode))
            {
                ci = ifinfo.coarseDec;
                fi = ifinfo.fineDec;
            }

            return (ci + 1) * (fi + 1);
        }

        // Determine the bandwidth client gets for all contributing equations
        // get bw preview equation
        // compute bandwidth
        private double PreviewIfBandwidth(
            double requestedBw,
            double requestedSampleTime,
            RBWType ifBwType,
            bool ifWideMax,
            IFTypes ifPath,
            bool arbitrary)
        {
            // The first branch that matches sets the result. A bandwidth request takes precedence
            // over a sample time, and with neither positive the preview is 0.
            double ret = 0.0;

            if (requestedBw > 0.0)
            {
                // Table path: a non-arbitrary request within GetMaxBandwidth is snapped to the
                // nearest table entry, or the next wider one for Flat. The return value of
                // GetIfBwInfo is not checked, so an unsupported type leaves ifbw at 0.0.
                if (arbitrary == false && requestedBw <= GetMaxBandwidth(ifBwType))
                {
                    IfBwInfo ifinfo = new IfBwInfo(0.0, 0, 0);
                    GetIfBwInfo(ref ifinfo, requestedBw, ifBwType);
                    ret = ifinfo.ifbw;
                }
                else if (arbitrary == true)
                {
                    // Arbitrary requests are used as given, capped at MaxIFBw for the filter type.
                    ret = requestedBw;
                    if (ret > MaxIFBw(ifBwType))
                        ret = MaxIFBw(ifBwType);
                }
                else if (requestedBw <= sm_MediumBandIFBWThesholdInHz)
                    ret = sm_MediumBandIFBWThesholdInHz;
                else if (requestedBw <= sm_WideBandIFBWInHz)
                    ret = sm_WideBandIFBWInHz;
                else
                {
                    // Non-arbitrary requests beyond the table are stepped up: first to the
                    // medium-band threshold, then to the wide-band width, and otherwise to this
                    // fixed 40 MHz value.
                    ret = 0.04e9;
                }
            }
            else if (requestedSampleTime > 0)
            {
                // The sample-time path derives a bandwidth from the oversampling ratio: it is the
                // reciprocal of sample time times ratio, capped at MaxIFBw.
                ret = 1.0 / (requestedSampleTime * sm_OverSampleRatio);
                if (ret > MaxIFBw(ifBwType))
                    ret = MaxIFBw(ifBwType);
            }

            return ret;
        }

        /// <summary>
        /// Chooses the video decimation for a fixed-tuned acquisition. A manual value is kept only
        /// inside 1..4, otherwise it becomes 1.
        /// </summary>
        private int LimitVideoDecimation(FixedTunedAcquisitionParameters config)
        {
            int videoDecimation;
            if (config.VideoDecimation <= 0 || config.VideoDecimation > 4)
                videoDecimation = 1;
            else
                videoDecimation = config.VideoDecimation;

            // In Auto mode the manual value is ignored: Flat filters at or below the video
            // decimation bandwidth limit get 2, and everything else gets 1.
            if (config.VideoDecimationMode == Agilent.Physics.AutoManual.Auto)
            {
                // determine the decimation 
                if ((config.FilterShape == RBWType.Flat) && (config.IFBW <= sm_videoDecBWLimit))
                {
                    videoDecimation = 2;
                }
                else
                    videoDecimation = 1;
            }
            return videoDecimation;
        }

        #region Data Acquisition Methods

        /// <summary>
        /// Reads captured samples for one channel into the caller's buffer. It starts digitizer
        /// output, then calls the GetData overload that matches the buffer type, and reports
        /// over-range and the count read. Output must be started before GetData.
        /// </summary>
        public SacqReturnCODE ReadCaptureData(CapturePlaybackSettings settings, CapturePlaybackResults results, object captureSegment)
        {
            var retCode = SacqReturnCODE.SACQ_OK;

            // An odd count matters only for eight-bit packing, where it is padded by one sample
            // below.
            var oddNumSamplesRequested = (settings.Length % 2) != 0;

            // The abort check runs before any digitizer output is started, so an aborted read
            // leaves the digitizer untouched.
            if (settings.AbortHandler != null)
            {
                if (settings.AbortHandler.abortRequested())
                    return SacqReturnCODE.SACQ_ABORT;
            }

            // Without explicit capture settings, the channel's current sample size is used.
            // Otherwise Pack value 1 means sixteen-bit, and any other Pack value means eight-bit.
            DataSizes dataSampleSize;

            if (settings.CaptureSettings == null)
            {
                dataSampleSize = m_receiver.Digitizer.Channels[settings.Channel].DataSampleSize;
            }
            else
            {
                dataSampleSize = ((Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.CaptureSettings) settings.CaptureSettings).Channel[settings.Channel].Pack == 1
                    ? DataSizes.Sixteen
                    : DataSizes.Eight;
            }

            // This factor is applied whatever the packing, so both byte counts below are simply
            // twice their sample counts.
            var dataSampleSizeInBytes = 2;

            // Example: 1001 samples at eight-bit packing are fetched as 1002. At sixteen-bit
            // packing, or for an even count, the request is unchanged.
            var actualNumSamplesRequested = (oddNumSamplesRequested &&
                                             (dataSampleSize == Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.DataSizes.Eight))
                ? settings.Length + 1
                : settings.Length;

            var capSettings = (Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.CaptureSettings)settings.CaptureSettings;

            // Multi-capture mode reads from a specific capture memory segment, so captureSegment
            // must be a CaptureMemorySegment in that mode. Otherwise output starts from the offset
            // in the active capture.
            if (capSettings != null && capSettings.MultiCaptureMode)
            {
                m_receiver.Digitizer.StartDataOutput(settings.Channel, 
                    capSettings,
                    (CaptureMemorySegment)captureSegment,
                    (int)settings.Offset,
                    (int)actualNumSamplesRequested);
            }
            else
            {
                // Allow one extra sample at the end to avoid an odd number of samples in BIT packed transfer
                m_receiver.Digitizer.StartDataOutput(settings.Channel,
                    capSettings,
                    (int)settings.Offset,
                    (int)actualNumSamplesRequested);
            }

            double gainCompensationFactor = settings.GainCompensation;
            bool overRangedRamp;

            // The total covers the padded count and tells GetData how much the digitizer will
            // deliver. The read length uses the requested count and sizes the caller's view, so a
            // padding sample is fetched but not stored.
            var totalDataLengthInBytes = (int)actualNumSamplesRequested * dataSampleSizeInBytes;
            var readLengthInBytes = (int)settings.Length * dataSampleSizeInBytes;

            // Buffers are matched by exact runtime type before DataType is consulted, so a derived
            // segment type falls through to the array casts below.
            if(settings.OutputBuffer.GetType() == typeof(Agilent.Common.MemoryManager.ArraySegmentEx<double>))
            {
                var arraySegment = (Agilent.Common.MemoryManager.ArraySegmentEx<double>)settings.OutputBuffer;

                var innerArray = arraySegment.InnerArray();

                // The segment must have at least Length*2 elements; for example, Length 1000 needs
                // 2000. The view starts at the segment's lower bound in its backing array, not at
                // that array's index 0.
                if (arraySegment.Count < readLengthInBytes) throw new Exception("ReadCaptureData: outputBuffer.Count < storeLength");

                var ramp = new ArraySegment<double>(innerArray, arraySegment.InnerLowerBound, readLengthInBytes);

                m_receiver.Digitizer.GetData<double>(
                    settings.Channel,
                    ramp,
                    gainCompensationFactor,
                    capSettings,
                    totalDataLengthInBytes,
                    out overRangedRamp);
            }
            else if(settings.OutputBuffer.GetType() == typeof(Agilent.Common.MemoryManager.ArraySegmentEx<float>))
            {
                var arraySegment = (Agilent.Common.MemoryManager.ArraySegmentEx<float>)settings.OutputBuffer;

                var innerArray = arraySegment.InnerArray();

                if (arraySegment.Count < readLengthInBytes) throw new Exception("ReadCaptureData: outputBuffer.Count < storeLength");

                var ramp = new ArraySegment<float>(innerArray, arraySegment.InnerLowerBound, readLengthInBytes);

                m_receiver.Digitizer.GetData<float>(
                    settings.Channel,
                    ramp,
                    gainCompensationFactor,
                    capSettings,
                    totalDataLengthInBytes,
                    out overRangedRamp);
            }
            else if (settings.DataType == DataType.Double)
            {
                // Plain arrays are written from index 0 and are not checked here. An array shorter
                // than the read length makes the ArraySegment constructor throw.
                var buffer = (Double[])settings.OutputBuffer;
                var ramp = new ArraySegment<Double>(buffer,
                                                0,
                                                readLengthInBytes);

                m_receiver.Digitizer.GetData(
                    settings.Channel,
                    ramp,
                    gainCompensationFactor,
                    capSettings,
                    totalDataLengthInBytes,
                    out overRangedRamp);
            }
            else if (settings.DataType == DataType.Float)
            {
                var buffer = (Single[])settings.OutputBuffer;
                var ramp = new ArraySegment<Single>(buffer,
                                                0,
                                                readLengthInBytes);

                m_receiver.Digitizer.GetData(
                    settings.Channel,
                    ramp,
                    gainCompensationFactor,
                    capSettings,
                    totalDataLengthInBytes,
                    out overRangedRamp);
            }
            else
            {
                // Any other buffer kind, or a DataType that is neither Double nor Float, ends the
                // read after output has already been started.
                throw new Exception("ReadCaptureData: data type is not supported" + settings.OutputBuffer.GetType().ToString());
            }

            // Every branch that returns reaches here with overRangedRamp set by GetData.
            results.OverRange = overRangedRamp;
            // The reported count is the requested Length, not the padded count given to the
            // digitizer.
            results.SamplesRead = settings.Length;

            return retCode;
        }

        #endregion

        public Agilent.ObtPhysics.Mpa.IMpa Mpa { get; set; }

        /// <summary>
        /// The receiver counts as open whenever the module driver instance is present.
        /// </summary>
        public bool IsOpen => m_receiver != null;

        #region Cal / Align Support / Module Level Methods
        
        public bool SetAssemblyHeader(string headerString)
        {
            return TRxModuleFactoryUtility.SetAssemblyHeader(m_receiver, headerString, true);
        }
        /// <summary>
        /// The return value is always true; only the out array carries the result.
        /// </summary>
        public bool GetAssemblyHeader(out string[] headerString)
        {
            TRxModuleFactoryUtility.GetAllAssemblyHeaders(m_receiver, out headerString, true);
            return true;
        }
        public string AssemblyHeaderName
        {
            get { return "Receiver"; }
        }
        public bool SetChassisID(ushort usbID, string serialNumber, string description)
        {
            return true;
        }
        public void WriteEECalFileDirect(int fileN, int[] newData)
        {
            PimB2ModuleUtility.WriteEECalFileDirect(m_receiver, fileN, newData);
        }
        public void ReadEECalFileDirect(int fileN, out int[] newData)
        {
            PimB2ModuleUtility.ReadEECalFileDirect(m_receiver, fileN, out newData);
        }

        public void ClearCalFile(int fileN)
        {
            PimB2ModuleUtility.ClearCalFile(m_receiver, fileN);
        }

        /// <summary>
        /// Rebuilds the receiver calibration models from the module's stored data, so values
        /// changed through the file methods take effect.
        /// </summary>
        public void ReloadCalData()
        {
            m_receiver.ReceiverCalibrationModel.InitializeCalModels();
        }

        public void WriteCalFile(int fileN)
        {
            PimB2ModuleUtility.WriteCalFile(m_receiver, fileN);
        }
        public void ReadCalFile(int fileN)
        {
            PimB2ModuleUtility.ReadCalFile(m_receiver, fileN);
        }

        /// <summary>
        /// Service file ids go to the secure-settings handlers, where index is ignored. All other
        /// ids go to the module calibration utility.
        /// </summary>
        public bool SetCalFileValue(int fileN, int index, double value)
        {
            if (IsServiceFile(fileN))
            {
                SetServiceValue(fileN, index, value);
                return true;
            }

            return PimB2ModuleUtility.SetCalFileValue(m_receiver, fileN, index, value);
        }

        public bool GetCalFileValue(int fileN, int index, out double value)
        {
            if (IsServiceFile(fileN))
            {
                value = GetServiceValue(fileN, index);
                return true;
            }

            return PimB2ModuleUtility.GetCalFileValue(m_receiver, fileN, index, out value);
        }

        /// <summary>
        /// The range methods do not check for service ids, so a service id here goes straight to
        /// the module utility.
        /// </summary>
        public bool SetCalFileRangeValue(int fileN, int startindex, int endindex, double[] value)
        {
            return PimB2ModuleUtility.SetCalFileRangeValue(m_receiver, fileN, startindex, endindex, value);
        }

        public bool GetCalFileRangeValue(int fileN, int startindex, int endindex, out double[] value)
        {
            return PimB2ModuleUtility.GetCalFileRangeValue(m_receiver, fileN, startindex, endindex, out value);
        }

        // Support for exposing service data from the EEPROM which will not be exposed to the PIM.
        private bool IsServiceFile(int fileN)
        {
            // The range is inclusive, but GetServiceValue and SetServiceValue handle only its
            // first four ids. Any other id in the range throws Unknown service command instead of
            // reaching the calibration files.
            return (fileN >= 0x3B6) && (fileN <= 0x3DE);
        }

        /// <summary>
        /// Returns a secure-settings value as a double. Dates go through DateUtil.DateToDouble, the
        /// interval is returned as is, and the upgrade id reports 1 when upgrades are pending and 0
        /// when not.
        /// </summary>
        private double GetServiceValue(int fileN, int index)
        {
            Transceiver trx = m_receiver.TransceiverModule;
            switch (fileN)
            {
                // A missing or unparsable adjustment date does not throw. A fixed fallback date is
                // converted instead.
                case 0x3B6:
                    DateTime caldate;
                    try
                    {
                        caldate = System.DateTime.Parse(trx.SecureSettings.ModuleAdjustDate);
                    }
                    catch
                    {
                        caldate = new DateTime(1970, 1, 1, 1, 1, 1);
                    }
                    return DateUtil.DateToDouble(caldate);

                case 0x3B7:
                    DateTime verdate;
                    try
                    {
                        verdate = System.DateTime.Parse(trx.SecureSettings.ModuleVerifyDate);
                    }
                    catch
                    {
                        verdate = new DateTime(1970, 1, 1, 1, 1, 1);
                    }
                    return DateUtil.DateToDouble(verdate);

                case 0x3B8:
                    int caldue;
                    try
                    {
                        // Any exception while reading the interval makes it report 0.
                        caldue = trx.SecureSettings.ModuleCalInterval;
                    }
                    catch
                    {
                        caldue = 0;
                    }
                    return caldue;

                case 0x3B9:
                    // return 1 if upgrades are available.
                    string serial = trx.SerialNumber;
                    // Only options licensed to this serial that are not yet installed count as
                    // available.
                    var list = GetListUpgradeOptions(trx, serial);
                    return (((list != null) && (list.Count > 0)) ? 1 : 0);

                default:
                    throw new Exception("Unknown service command");
            }
        }

        /// <summary>
        /// Writes a service value through the secure settings. Each case clears pending changes
        /// first, so only the field set here is written.
        /// </summary>
        private void SetServiceValue(int fileN, int index, double value)
        {
            Transceiver trx = m_receiver.TransceiverModule;
            switch (fileN)
            {
                case 0x3B6:
                    // The seed is read after the pending date is set and turned into an auth code
                    // for the authenticated write.
                    trx.SecureSettings.Clear();
                    trx.SecureSettings.PendingModuleAdjustDate = DateUtil.DoubleToDateString(value);
                    string auth1 = ComputeAuth(trx.SecureSettings.Seed);
                    trx.SecureSettings.Write(SecureWriteType.SecureWriteUseAuth, auth1);
                    break;

                case 0x3B7:
                    trx.SecureSettings.Clear();
                    trx.SecureSettings.PendingModuleVerifyDate = DateUtil.DoubleToDateString(value);
                    string auth2 = ComputeAuth(trx.SecureSettings.Seed);
                    trx.SecureSettings.Write(SecureWriteType.SecureWriteUseAuth, auth2);
                    break;

                case 0x3B8:
                    trx.SecureSettings.Clear();
                    int due = (int)value;
                    trx.SecureSettings.PendingModuleCalInterval = due;
                    // The calibration interval is written in the no-PIN mode with an empty auth
                    // string, unlike the two dates.
                    trx.SecureSettings.Write(SecureWriteType.SecureWriteNoPin, "");
                    break;

                case 0x3B9:
                    PimB2Logger log = new PimB2Logger();
                    string serial = trx.SerialNumber;
                    // Each upgrade attempt logs to a file named by model and serial number in a
                    // fixed folder.
                    log.CreateLog(@"E:\AlignDataStorage",
                        "OptionUpgrade_" + trx.ModelNumber + "_" + serial + ".txt", true);
                    // Without a valid serial no license can match, so the attempt is logged and
                    // rejected before any option is added.
                    if (!trx.SerialNumberValid)
                    {
                        string msg = "Upgrade failed, TRX missing valid serial number";
                        log.Write(msg);
                        throw new Exception(msg);
                    }

                    // The list is built before any AddOption call. A missing or empty list is
                    // logged and ends the case without an error.
                    List<string> list = GetListUpgradeOptions(trx, serial);
                    if ((list == null) || (list.Count <= 0))
                    {
                        log.Write("No upgrades found");
                        break;
                    }

                    // We may have multiple upgrades, add them all and then check capabilities.
                    try
                    {
                        // All options are added first and committed with a single authenticated
                        // write, then checked one by one.
                        foreach (var opt in list)
                        {
                            log.Write("Adding Option: " + opt);
                            trx.AddOption("", opt);
                        }

                        string auth3 = ComputeAuth(trx.SecureSettings.Seed);
                        trx.SecureSettings.Write(SecureWriteType.SecureWriteUseAuth,
                            auth3);

                        //Check capability and remove license
                        bool fail = false;
                        foreach (var opt in list)
                        {
                            // A failed verification marks the whole upgrade as failed but the loop
                            // continues. A failed license removal is only logged.
                            if (!trx.SecureSettings.VerifyCapability(opt))
                            {
                                log.Write(string.Format("Error! Option {0} was not installed", opt));
                                fail = true;
                            }
                            else if (!trx.RemoveOptionLicense("", opt, serial))
                            {
                                log.Write(string.Format("Error! Option {0} was not removed", opt));
                            }
                            else
                            {
                                log.Write(string.Format("Option {0} was Upgraded", opt));
                            }
                        }

                        // The throw after the loop lets every option's result be logged first.
                        if (fail)
                        {
                            throw new Exception("Some options failed to be verified");
                        }
                    }
                    catch (System.Exception e)
                    {
                        log.Write("Upgrade Failed " + e.Message);
                        // A bare rethrow keeps the original exception and stack trace after
                        // logging.
                        throw;
                    }
                    break;

                default:
                    throw new Exception("Unknown service command");

            }

        }

        // parse the result of GetAvailableUpgradeOptions and see if serial number matches
        // this must be called before AddOptions to the module b/c of the orientation of the way we generate auth codes.
        private System.Collections.Generic.List<string> GetListUpgradeOptions(Transceiver trx, string serial)
        {
            // The license string holds entries separated by semicolons. Each entry is a module and
            // key joined by an underscore, and the key is an option and serial joined by a comma.
            string upgrade = trx.UpgradeLicenses("");

            List<string> lo = new List<string>();
            // An empty license string yields one empty entry, which fails the length check below,
            // so the list comes back empty.
            foreach (var key in upgrade.Split(';'))
            {
                // 920_ARB,MY12345678
                var info = key.Split('_');
                if ((info != null) && (info.Length > 1))
                {
                    string module = info[0];
                    // For an entry such as M_X,S1, module is M, the option is X and the licensed
                    // serial is S1.
                    var keyParts = info[1].Split(',');
                    string opt = keyParts[0];
                    string lServ = keyParts[1];

                    try
                    {
                        // ignore verified options.
                        if (trx.SecureSettings.VerifyCapability(opt))
                        {
                            // Options the secure settings already verify are skipped, so only
                            // pending ones are returned.
                            continue;
                        }

                        // The serial comparison is exact and case-sensitive. Licenses for another
                        // module are dropped.
                        if (lServ.Equals(serial))
                        {
                            lo.Add(opt);
                        }
                    }

                    catch (Exception ex)
                    {
                        string.Format("Error with option {0} on module {1}: " , opt, module);
                    }
                }
            }

            return lo;
        }

        /// <summary>
        /// Derives the auth string for a secure write from the module's seed. A fixed number is
        /// built from constants and appended as decimal text to the seed, and the ASCII bytes of
        /// the result are MD5-hashed.
        /// </summary>
        internal static string ComputeAuth(string seed)
        {
            long index = 919;
            index *= 353;
            index *= 3;
            index *= 2;
            index += 1;
            index *= 109;
            index = index * (-2);

            // Compute the Hash
            string authstr = "";
            authstr = index.ToString();
            // The seed comes first and the number second; changing this order or the encoding
            // changes the digest.
            Byte[] key = System.Text.Encoding.ASCII.GetBytes(seed + authstr);
            MD5CryptoServiceProvider md5sp = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // MD5 yields 16 bytes.
            key = md5sp.ComputeHash(key);                       // Hash the data

            System.Text.StringBuilder sBuilder = new System.Text.StringBuilder();

            // Create a string with hex formating
            foreach (Byte b in key)
            {
                // Each byte becomes two lowercase hex digits, so the result is always 32
                // characters.
                sBuilder.Append(b.ToString("x2"));
            }
            return sBuilder.ToString();
        }

        /// <summary>
        /// The userOnly flag is passed straight to the module utility, which builds the id-to-name
        /// map of alignments.
        /// </summary>
        public System.Collections.Generic.IDictionary<int, string> GetAlignments(bool userOnly)
        {
            return PimB2ModuleUtility.GetAlignments(m_receiver, userOnly);
        }

        #endregion
    }
}
