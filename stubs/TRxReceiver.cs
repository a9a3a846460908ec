// Stand-in for the receiver half of the simulated transceiver (the TRxModule.Receiver namespaces and
// its digitizer, LO and RFIO boards).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio
{
    public enum RFIOPort
    {
        Input0,
        Input1,
        Input2,
        Input3,
        Input4,
        LO,
        End,
        Port0,
        Port1,
        Port2,
        Port3,
        Port4,
        Port5,
        Port6,
        RFIOPort0,
        RFIOPort1,
        RFIOPort2,
        RFIOPort3,
        RFIOPort4,
        RFIOPort5,
        RFIOPort6,
        RFOutputPath,
        RFOutAux,
        ExternalPortOutPath
    }

    public enum WorkOptimization
    {
        General,
        Speed,
        Accuracy,
        WorkingBand
    }

    /// <summary>
    /// The RF input/output board as the receiver sees it.
    /// </summary>
    public class RfioSubModule
    {
        // Boards with these hardware IDs carry only the preamp input, its bypass and the
        // terminated input.
        private const int CompactBoardID = 175;
        private const int CompactBoardID2 = 193;

        internal RfioSubModule()
        {
            HardwareID = CompactBoardID;
        }

        public int HardwareID { get; set; }

        public bool LoopBackLimiting { get; set; }

        /// <summary>
        /// The input ports the fitted board (HardwareID) has.
        /// </summary>
        public RFIOPort[] GetValidPorts()
        {
            if (HardwareID == CompactBoardID || HardwareID == CompactBoardID2)
            {
                return new RFIOPort[] { RFIOPort.Input2, RFIOPort.Input1, RFIOPort.End };
            }
            return new RFIOPort[] { RFIOPort.Input0, RFIOPort.Input1, RFIOPort.Input2, RFIOPort.Input3, RFIOPort.Input4, RFIOPort.LO, RFIOPort.End };
        }

        /// <summary>
        /// Seconds to wait after a switch change; the simulated switches settle at once.
        /// </summary>
        public double GetSettleWaitTime()
        {
            return 0.0;
        }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.LO
{
    /// <summary>
    /// The down-converter board with its LOs. Its lock and reference events are raised only
    /// through the Raise methods.
    /// </summary>
    public class DownConverterSubModule
    {
        internal DownConverterSubModule()
        {
            Temperature = 25.0;
        }

        public event EventHandler Lo1Lock;
        public event EventHandler Lo1Unlock;
        public event EventHandler Lo2Lock;
        public event EventHandler Lo2Unlock;
        public event EventHandler ExtRefMissing;
        public event EventHandler ExtRefRecover;

        /// <summary>
        /// Frequency error of the conversion in Hz.
        /// </summary>
        public double FrequencyError { get; set; }

        public bool SpectralInversion { get; set; }

        public double MixerLevelOffset { get; set; }

        public double PeakToAverage { get; set; }

        public bool NoiseFigure { get; set; }

        public bool UseExtRfCorrection { get; set; }

        public bool UseRfTrigger { get; set; }

        public bool RfTriggerEnable { get; set; }

        public double RfTriggerPower { get; set; }

        /// <summary>
        /// Board temperature in degrees Celsius.
        /// </summary>
        public double Temperature { get; set; }

        public void RaiseLo1Lock()
        {
            Raise(Lo1Lock);
        }

        public void RaiseLo1Unlock()
        {
            Raise(Lo1Unlock);
        }

        public void RaiseLo2Lock()
        {
            Raise(Lo2Lock);
        }

        public void RaiseLo2Unlock()
        {
            Raise(Lo2Unlock);
        }

        public void RaiseExtRefMissing()
        {
            Raise(ExtRefMissing);
        }

        public void RaiseExtRefRecover()
        {
            Raise(ExtRefRecover);
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.TriggerConstants
{
    /// <summary>
    /// Trigger lines of the receiver, as indexes for ReceiverModule.GetTrigger.
    /// </summary>
    public enum RoutableTriggers
    {
        TriggerPort1 = 0,
        TriggerPort2 = 1,
        TriggerBus_0 = 2,
        DSPPort3 = 3,
        FramePulse = 4
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer
{
    using Agilent.ModularInstruments.M9214.MoonstoneAPI;
    using Agilent.ModularInstruments.M9214.MoonstoneAPI.Filter;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;
    using CaptureMemorySegment = HADS.SigAcq.CaptureMemorySegment;
    using DataTypes = HADS.SigAcq.DataTypes;
    using ReceiverOptions = HADS.SigAcq.ReceiverOptions;

    public enum AccumulationModes
    {
        None,
        Average,
        Continuous,
        PeakToPeak
    }

    public enum DataSelection
    {
        Off,
        Nothing,
        IQ,
        AC,
        CompleFloatOnly,
        IFLogCorrectedPostLogCorrection
    }

    public enum DataSizes
    {
        Eight,
        Sixteen,
        SixteenBit,
        INT16,
        ThirtyTwoBit,
        Bits32,
        IqFloat32,
        Bits64
    }

    [Flags]
    public enum DigitizerEventBits
    {
        Armed = 0x1,
        Triggered = 0x2,
        Done = 0x4,
        CaptureAvailable = 0x8,
        BlockOverwrite = 0x10,
        IOConnectionError = 0x20,
        OutputFifoOverflow = 0x40,
        RfBurstStop = 0x80,
        SequenceDone = 0x100,
        UserEvent2 = 0x200
    }

    public enum FFTWindowShapeEnum
    {
        Uniform,
        Hanning,
        Hamming,
        Gaussian,
        Flattop,
        Flat_Top,
        BlackmanHarris,
        Blackman_Harris
    }

    public enum FftWindowShapes
    {
        uniform,
        hamming,
        gaussian,
        flatTop,
        blackmanHarris
    }

    public enum IQUnitsEnum
    {
        Time
    }

    /// <summary>
    /// The line behind a trigger: trigger index i of a module is line (LogicalTrigger)i.
    /// </summary>
    public enum LogicalTrigger
    {
        Trigger0,
        TriggerPort1,
        Trigger2,
        DSPTrigOut_P2,
        DSPTrigIn_P1,
        MeasTrigIn
    }

    public enum OutputDomains
    {
        Time,
        Frequency
    }

    public enum PeriodTrigSyncSource
    {
        None,
        ExternalTrigger1,
        ExternalTrigger2,
        PXITrigger0,
        PXITrigger2,
        PXIClk10,
        SlotsTrigger8,
        SlotsTrigger9,
        SlotsTrigger10,
        SlotsTrigger11,
        SlotsTrigger12,
        SlotsTrigger13,
        SlotsTrigger14,
        SlotsTrigger15
    }

    public enum PowerUnits
    {
        dBm,
        Linear
    }

    public enum RxSources
    {
        I = 0,
        Q = 1
    }

    public enum ScheduleResetModes
    {
        TriggerArmReset
    }

    public enum SpectrumAveragesType
    {
        Linear,
        Exponential,
        Maximum,
        Minimum
    }

    public enum SpectrumAveragingTypes
    {
        off,
        Linear,
        Exponential,
        Maximum,
        Minimum
    }

    public enum SyncModes
    {
        Sync,
        Master,
        MasterModule,
        LeadingBoard,
        Slave
    }

    public enum TriggerModes
    {
        None,
        Single,
        OneShot,
        Average,
        Edge,
        Level,
        BlockMode,
        ChannelMode
    }

    /// <summary>
    /// Trigger sources of a digitizer channel. Every source after Rf1Segment is a
    /// measurement-block source; keep that order.
    /// </summary>
    public enum TriggerSources
    {
        None,
        Immediate,
        Auto,
        Continuous,
        TimeoutElapsed,
        Internal,
        Line,
        External,
        External3,
        Source_EXT,
        TrigIn1,
        TrigIn2,
        TrigIn3,
        TrigIn4,
        DigitizerTrig2,
        Digstart,
        TTLTransition,
        Rf1Segment,
        IFMagnitude,
        Channel
    }

    /// <summary>
    /// Delivers the receiver's stepped-spectrum data to the power spectral engine.
    /// </summary>
    public interface ISteppedSpectrumAdapter
    {
    }

    /// <summary>
    /// Accumulation (averaging) of a digitizer channel.
    /// </summary>
    public class DigitizerAccumulation
    {
        public AccumulationModes Mode { get; set; }
    }

    /// <summary>
    /// The decimation (channel) filter of a digitizer channel.
    /// </summary>
    public class DigitizerChannelFilter
    {
        private double[] m_customTaps = new double[0];

        public FilterShapes Shape { get; set; }

        public FilterModes Mode { get; set; }

        public int TapCount { get; set; }

        /// <summary>
        /// Group delay in samples.
        /// </summary>
        public double Delay { get; set; }

        public double Alpha { get; set; }

        /// <summary>
        /// Bandwidth as a fraction of the channel sample rate.
        /// </summary>
        public double Bandwidth { get; set; }

        public void SetCustomFilterTaps(double[] taps)
        {
            m_customTaps = taps == null ? new double[0] : (double[])taps.Clone();
        }
    }

    /// <summary>
    /// One channel of the digitizer: what it captures and how it is triggered.
    /// </summary>
    public class DigitizerChannel
    {
        internal DigitizerChannel()
        {
            ChannelFilter = new DigitizerChannelFilter();
            Accumulation = new DigitizerAccumulation();
            InputSampleRate = DigitizerSubModule.AdcSampleRate;
            Reset();
        }

        public DigitizerAccumulation Accumulation { get; private set; }

        public DigitizerChannelFilter ChannelFilter { get; private set; }

        /// <summary>
        /// Rate of the samples entering the channel (the ADC rate), in samples per second.
        /// </summary>
        public double InputSampleRate { get; set; }

        /// <summary>
        /// Output sample rate of the channel, in samples per second.
        /// </summary>
        public double SampleRate { get; set; }

        public double OffsetFrequency { get; set; }

        public int BlockSize { get; set; }

        public int BlocksPerCapture { get; set; }

        public bool AutoDataOutput { get; set; }

        public bool ContinuousMode { get; set; }

        public bool FifoMode { get; set; }

        public DataSizes DataSampleSize { get; set; }

        public DataSelection InputDataSelect { get; set; }

        public DataTypes OutputDataType { get; set; }

        public OutputDomains OutputDomain { get; set; }

        public CaptureMemorySegment CaptureSegment { get; set; }

        public bool SampleSelectEnable { get; set; }

        public int[] SampleSelectArray { get; set; }

        /// <summary>
        /// Index of the last valid entry of SampleSelectArray.
        /// </summary>
        public int SampleSelectSegmentcount { get; set; }

        public bool SyncFreeRun { get; set; }

        public bool TriggerArmRequired { get; set; }

        public TriggerSources TriggerSource { get; set; }

        public TriggerModes TriggerMode { get; set; }

        public TriggerSlopes TriggerSlope { get; set; }

        /// <summary>
        /// Trigger delay in samples.
        /// </summary>
        public int TriggerDelay { get; set; }

        /// <summary>
        /// Trigger holdoff in input samples.
        /// </summary>
        public uint TriggerHoldoff { get; set; }

        /// <summary>
        /// Trigger level as a fraction of full scale.
        /// </summary>
        public double TriggerLevel { get; set; }

        public double TriggerHysteresis { get; set; }

        /// <summary>
        /// Glitch mask in samples; its sign selects the edge.
        /// </summary>
        public int TriggerLevelStable { get; set; }

        /// <summary>
        /// Period of the periodic trigger in seconds; 0 is automatic.
        /// </summary>
        public double TriggerPeriod { get; set; }

        /// <summary>
        /// Back to the power-on settings (the input sample rate is the ADC's and stays).
        /// </summary>
        public void Reset()
        {
            SampleRate = InputSampleRate;
            OffsetFrequency = 0.0;
            BlockSize = 1024;
            BlocksPerCapture = 1;
            AutoDataOutput = false;
            ContinuousMode = false;
            FifoMode = false;
            DataSampleSize = DataSizes.Bits64;
            InputDataSelect = DataSelection.IQ;
            OutputDataType = default(DataTypes);
            OutputDomain = OutputDomains.Time;
            CaptureSegment = null;
            SampleSelectEnable = false;
            SampleSelectArray = null;
            SampleSelectSegmentcount = 0;
            SyncFreeRun = false;
            TriggerArmRequired = false;
            TriggerSource = TriggerSources.Immediate;
            TriggerMode = TriggerModes.None;
            TriggerSlope = default(TriggerSlopes);
            TriggerDelay = 0;
            TriggerHoldoff = 0;
            TriggerLevel = 0.0;
            TriggerHysteresis = 0.0;
            TriggerLevelStable = 0;
            TriggerPeriod = 0.0;
            Accumulation.Mode = AccumulationModes.None;
            ChannelFilter.Shape = FilterShapes.Disabled;
            ChannelFilter.Mode = default(FilterModes);
            ChannelFilter.TapCount = 0;
            ChannelFilter.Delay = 0.0;
            ChannelFilter.Alpha = 0.0;
            ChannelFilter.Bandwidth = 0.0;
            ChannelFilter.SetCustomFilterTaps(null);
        }
    }

    /// <summary>
    /// The capture settings of one channel as they were when the capture was set up.
    /// </summary>
    public class ChannelCaptureSettings
    {
        /// <summary>
        /// 1 when the channel packs its samples into 16 bits, otherwise 0.
        /// </summary>
        public int Pack { get; set; }

        internal double SampleRate { get; set; }

        internal int BlockSize { get; set; }
    }

    /// <summary>
    /// The digitizer settings of one capture, as GetCaptureSettings took them.
    /// </summary>
    public class CaptureSettings
    {
        public bool MultiCaptureMode { get; set; }

        public ChannelCaptureSettings[] Channel { get; set; }

        internal CapturedSignal Signal { get; set; }
    }

    /// <summary>
    /// What reached the receiver input during a capture: the source's tone (if the source
    /// played), and the receiver's full scale at that time.
    /// </summary>
    internal sealed class CapturedSignal
    {
        // Power into 50 ohms: P[mW] = 1000 * V^2 / 50.
        private const double MilliwattsPerVoltSquared = 20.0;

        public CapturedSignal(bool playing, double toneFrequency, double toneLevelDbm, double fullScaleVolts)
        {
            Playing = playing;
            ToneFrequency = toneFrequency;
            Amplitude = playing ? Math.Sqrt(Math.Pow(10.0, toneLevelDbm / 10.0) / MilliwattsPerVoltSquared) : 0.0;
            FullScale = fullScaleVolts;
        }

        public bool Playing { get; private set; }

        /// <summary>
        /// Frequency of the tone relative to the receiver centre, in Hz.
        /// </summary>
        public double ToneFrequency { get; private set; }

        /// <summary>
        /// RMS voltage (the magnitude of the complex baseband samples), in volts.
        /// </summary>
        public double Amplitude { get; private set; }

        /// <summary>
        /// Peak volts that make ADC full scale.
        /// </summary>
        public double FullScale { get; private set; }

        public bool OverRange
        {
            get { return FullScale > 0.0 && Amplitude > FullScale; }
        }

        /// <summary>
        /// Mean power of the samples in mW.
        /// </summary>
        public double PowerMilliwatts
        {
            get { return MilliwattsPerVoltSquared * Amplitude * Amplitude; }
        }

        /// <summary>
        /// Mean power of the samples relative to full scale.
        /// </summary>
        public double NormalizedPower
        {
            get { return FullScale > 0.0 ? (Amplitude * Amplitude) / (FullScale * FullScale) : 0.0; }
        }

        /// <summary>
        /// The complex sample (volts) at the given index for the given sample rate.
        /// </summary>
        public void Sample(long index, double sampleRate, out double i, out double q)
        {
            if (!Playing)
            {
                i = 0.0;
                q = 0.0;
                return;
            }
            double phase = sampleRate > 0.0 ? 2.0 * Math.PI * ToneFrequency * (index / sampleRate) : 0.0;
            i = Amplitude * Math.Cos(phase);
            q = Amplitude * Math.Sin(phase);
        }

        /// <summary>
        /// Fills interleaved I/Q values, first sample at startIndex, scaled from volts to
        /// scaleFactor units (full scale maps to scaleFactor).
        /// </summary>
        public void Fill<T>(ArraySegment<T> buffer, long startIndex, double sampleRate, double scaleFactor)
        {
            double toOutput = FullScale > 0.0 ? scaleFactor / FullScale : 0.0;
            T[] array = buffer.Array;
            for (int k = 0; k < buffer.Count; k += 2)
            {
                double i;
                double q;
                Sample(startIndex + k / 2, sampleRate, out i, out q);
                array[buffer.Offset + k] = Convert<T>(i * toOutput);
                if (k + 1 < buffer.Count)
                {
                    array[buffer.Offset + k + 1] = Convert<T>(q * toOutput);
                }
            }
        }

        private static T Convert<T>(double value)
        {
            if (typeof(T) == typeof(double))
            {
                return (T)(object)value;
            }
            if (typeof(T) == typeof(float))
            {
                return (T)(object)(float)value;
            }
            throw new ArgumentException("Capture data can be read as double or float only, not " + typeof(T).Name + ".");
        }
    }

    /// <summary>
    /// Window functions and the transform behind the receiver's spectrum results.
    /// </summary>
    internal static class SpectrumMath
    {
        internal enum Window
        {
            Uniform,
            Hanning,
            Hamming,
            BlackmanHarris,
            FlatTop,
            Gaussian
        }

        public static double[] WindowValues(Window window, int n)
        {
            double[] w = new double[n];
            for (int k = 0; k < n; k++)
            {
                double x = 2.0 * Math.PI * k / n;
                switch (window)
                {
                    case Window.Hanning:
                        w[k] = 0.5 - 0.5 * Math.Cos(x);
                        break;
                    case Window.Hamming:
                        w[k] = 0.54 - 0.46 * Math.Cos(x);
                        break;
                    case Window.BlackmanHarris:
                        w[k] = 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x);
                        break;
                    case Window.FlatTop:
                        w[k] = 0.21557895 - 0.41663158 * Math.Cos(x) + 0.277263158 * Math.Cos(2 * x)
                            - 0.083578947 * Math.Cos(3 * x) + 0.006947368 * Math.Cos(4 * x);
                        break;
                    case Window.Gaussian:
                        double u = (k - n / 2.0) / (n / 2.0);
                        w[k] = Math.Exp(-0.5 * (2.5 * u) * (2.5 * u));
                        break;
                    default:
                        w[k] = 1.0;
                        break;
                }
            }
            return w;
        }

        /// <summary>
        /// Equivalent noise bandwidth of the window, in bins.
        /// </summary>
        public static double NoiseBandwidthBins(Window window)
        {
            const int n = 4096;
            double[] w = WindowValues(window, n);
            double sum = 0.0;
            double sumSquares = 0.0;
            foreach (double v in w)
            {
                sum += v;
                sumSquares += v * v;
            }
            return n * sumSquares / (sum * sum);
        }

        /// <summary>
        /// Power per bin in mW, lowest frequency first (the centre at index n/2), of n samples of
        /// the signal at the given rate. A tone's bins add up to its power times the window's
        /// noise bandwidth.
        /// </summary>
        public static double[] PowerSpectrum(CapturedSignal signal, int n, double sampleRate, Window window)
        {
            double[] w = WindowValues(window, n);
            double[] re = new double[n];
            double[] im = new double[n];
            double windowSum = 0.0;
            for (int k = 0; k < n; k++)
            {
                double i;
                double q;
                signal.Sample(k, sampleRate, out i, out q);
                re[k] = i * w[k];
                im[k] = q * w[k];
                windowSum += w[k];
            }
            Transform(re, im);
            double[] bins = new double[n];
            double norm = windowSum * windowSum;
            for (int k = 0; k < n; k++)
            {
                int source = (k + n / 2) % n;
                double magnitudeSquared = re[source] * re[source] + im[source] * im[source];
                bins[k] = norm > 0.0 ? 20.0 * magnitudeSquared / norm : 0.0;
            }
            return bins;
        }

        private static void Transform(double[] re, double[] im)
        {
            int n = re.Length;
            if (n > 1 && (n & (n - 1)) == 0)
            {
                Radix2(re, im);
            }
            else
            {
                Direct(re, im);
            }
        }

        private static void Radix2(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    double t = re[i];
                    re[i] = re[j];
                    re[j] = t;
                    t = im[i];
                    im[i] = im[j];
                    im[j] = t;
                }
            }
            for (int length = 2; length <= n; length <<= 1)
            {
                double angle = -2.0 * Math.PI / length;
                double wRe = Math.Cos(angle);
                double wIm = Math.Sin(angle);
                for (int start = 0; start < n; start += length)
                {
                    double curRe = 1.0;
                    double curIm = 0.0;
                    for (int k = 0; k < length / 2; k++)
                    {
                        int a = start + k;
                        int b = a + length / 2;
                        double tRe = re[b] * curRe - im[b] * curIm;
                        double tIm = re[b] * curIm + im[b] * curRe;
                        re[b] = re[a] - tRe;
                        im[b] = im[a] - tIm;
                        re[a] += tRe;
                        im[a] += tIm;
                        double nextRe = curRe * wRe - curIm * wIm;
                        curIm = curRe * wIm + curIm * wRe;
                        curRe = nextRe;
                    }
                }
            }
        }

        private static void Direct(double[] re, double[] im)
        {
            int n = re.Length;
            double[] outRe = new double[n];
            double[] outIm = new double[n];
            for (int k = 0; k < n; k++)
            {
                for (int t = 0; t < n; t++)
                {
                    double angle = -2.0 * Math.PI * ((long)k * t % n) / n;
                    outRe[k] += re[t] * Math.Cos(angle) - im[t] * Math.Sin(angle);
                    outIm[k] += re[t] * Math.Sin(angle) + im[t] * Math.Cos(angle);
                }
            }
            Array.Copy(outRe, re, n);
            Array.Copy(outIm, im, n);
        }
    }

    /// <summary>
    /// The digitizer board of the receiver. A capture takes place at once when the board is
    /// started; its samples follow from the receiver settings and the transceiver's source.
    /// </summary>
    public class DigitizerSubModule
    {
        /// <summary>
        /// One entry of a channel's sample-select list: a run of samples that is kept (and
        /// output as one result) or discarded. The hardware adds a 5-sample pipeline to each run.
        /// </summary>
        public struct SampleSelect
        {
            private const int PipelineSamples = 5;
            private const int CountMask = 0x3FFFFFFF;

            private readonly int m_keep;
            private readonly int m_output;
            private readonly int m_count;

            public SampleSelect(int keep, int output, int count)
            {
                m_keep = keep & 1;
                m_output = output & 1;
                m_count = count & CountMask;
            }

            internal bool Output
            {
                get { return m_keep != 0 && m_output != 0; }
            }

            internal int Samples
            {
                get { return m_count + PipelineSamples; }
            }

            public int ToInt32()
            {
                return unchecked((m_keep << 31) | (m_output << 30) | m_count);
            }

            internal static SampleSelect FromInt32(int value)
            {
                return new SampleSelect((value >> 31) & 1, (value >> 30) & 1, value & CountMask);
            }
        }

        internal const double AdcSampleRate = 200e6;
        private const int ChannelCount = 2;
        private const ulong CaptureMemoryWords = 1UL << 28;
        private const int CaptureTagWords = 4;
        private const int MaxCaptureCount = 1024;
        private const int MeasDataPipelineDepth = 64;
        private const int DefaultFilterTaps = 128;
        // Power results are 64-bit sums of the normalized sample power in units of 2^-47.
        private const double PowerSumScale = 140737488355328.0;

        private readonly ReceiverModule m_module;
        private readonly object m_lock = new object();
        private readonly Dictionary<int, int> m_userRegisters = new Dictionary<int, int>();
        private readonly Queue<ulong> m_powerFifo = new Queue<ulong>();
        private readonly long[] m_readPosition = new long[ChannelCount];
        private readonly ManualResetEvent m_captureDone = new ManualResetEvent(false);
        private CapturedSignal m_lastCapture;
        private bool m_triggerPending;
        private bool m_syncPxieToSource;
        private bool m_syncTrigIoToSource;
        private int[] m_syncConnectedModules = new int[0];
        private bool m_syncForMultipleChassis;

        internal DigitizerSubModule(ReceiverModule module)
        {
            m_module = module;
            Channels = new DigitizerChannel[ChannelCount];
            for (int i = 0; i < ChannelCount; i++)
            {
                Channels[i] = new DigitizerChannel();
            }
            MemoryManager = new Agilent.M9010.BlockMemoryManager.CaptureMemoryManager(CaptureMemoryWords, CaptureTagWords);
            FilterTapsNum = DefaultFilterTaps;
            SyncMode = SyncModes.Sync;
        }

        public DigitizerChannel[] Channels { get; private set; }

        /// <summary>
        /// The receiver's event bits (the same object as ReceiverModule.CoreEvents).
        /// </summary>
        public Agilent.ModularInstruments.Core.Events.CoreEvents CoreEvents
        {
            get { return m_module.CoreEvents; }
        }

        public Agilent.M9010.BlockMemoryManager.CaptureMemoryManager MemoryManager { get; private set; }

        public ulong TotalMemorySizeWords
        {
            get { return MemoryManager.TotalSizeWords; }
        }

        public int MaxCaptures
        {
            get { return MaxCaptureCount; }
        }

        /// <summary>
        /// The largest capture in 64-bit samples: the memory left beside the tag buffer.
        /// </summary>
        public long Max64BitSamplesPerCapture
        {
            get { return (long)MemoryManager.TotalSizeWords - (long)MaxCaptureCount * MemoryManager.TagSizeWords; }
        }

        public double MaxSampleRate
        {
            get { return AdcSampleRate; }
        }

        /// <summary>
        /// Depth of the measurement data pipeline, in power samples.
        /// </summary>
        public int MaxMeasDataDelay
        {
            get { return MeasDataPipelineDepth; }
        }

        public bool MultiCaptureMode { get; set; }

        public ReceiverOptions Options { get; set; }

        public SyncConnections SyncConnection { get; set; }

        public SyncModes SyncMode { get; set; }

        public int SyncIn { get; set; }

        public int SyncOut { get; set; }

        public int SyncMask { get; set; }

        public double IfInputLevel { get; set; }

        public bool DitherEnable { get; set; }

        public bool DitherLevelLarge { get; set; }

        public double DitherRate { get; set; }

        public int FilterTapsNum { get; set; }

        public double ScheduleNext { get; set; }

        public bool SchedulePeriodEnabled { get; set; }

        public double SchedulePeriod { get; set; }

        public double SchedulePeriodOffset { get; set; }

        public ScheduleResetModes ScheduleResetMode { get; set; }

        /// <summary>
        /// Index of the trigger state saved by the last SaveTriggerState.
        /// </summary>
        internal int SavedTriggerState { get; private set; }

        internal bool IsRunning { get; private set; }

        internal WaitHandle CaptureDone
        {
            get { return m_captureDone; }
        }

        /// <summary>
        /// Samples through the channel filter: its group delay (half the taps) when a filter is
        /// fitted. The simulated data path has no other delay.
        /// </summary>
        public static int EstimateTransitDelay(int channel, double channelSampleRate, FilterShapes filterShape, int tapCount, double captureSampleRate, bool rfBurstTrigger)
        {
            if (filterShape == FilterShapes.Disabled || filterShape == FilterShapes.Undefined)
            {
                return 0;
            }
            return Math.Max(0, tapCount) / 2;
        }

        public int EstimateTransitDelay(int channel)
        {
            DigitizerChannel ch = Channels[channel];
            return EstimateTransitDelay(channel, ch.SampleRate, ch.ChannelFilter.Shape, ch.ChannelFilter.TapCount, ch.SampleRate, false);
        }

        /// <summary>
        /// A standalone module is number 0 of its synchronisation group.
        /// </summary>
        public int GetZeroIndexModuleNumber()
        {
            return 0;
        }

        /// <summary>
        /// Settings take effect as they are written, so there is nothing left to send.
        /// </summary>
        public void Apply()
        {
        }

        public void WriteUserRegister(int register, int value)
        {
            lock (m_lock)
            {
                m_userRegisters[register] = value;
            }
            if (register == 3 && value == (int)HADS.SigAcq.DigitizerCommand.Abort)
            {
                // The abort command ends a replayed sequence.
                m_module.RecordingControl.Finish();
            }
        }

        public int ReadUserRegister(int register)
        {
            lock (m_lock)
            {
                int value;
                return m_userRegisters.TryGetValue(register, out value) ? value : 0;
            }
        }

        /// <summary>
        /// Register writes take effect as they are made, so the user event has nothing to load.
        /// </summary>
        public void SetUserEvent()
        {
        }

        /// <summary>
        /// Raises user event 2; a sequence armed in the recording control runs on it.
        /// </summary>
        public void SetUserEvent2()
        {
            CoreEvents.RaiseEvent(DigitizerEventBits.UserEvent2);
            if (m_module.RecordingControl.TryBeginReplay())
            {
                CoreEvents.RaiseEvent(DigitizerEventBits.RfBurstStop | DigitizerEventBits.CaptureAvailable | DigitizerEventBits.SequenceDone);
                // The board reports the end of the sequence by going back to the idle (abort) command.
                WriteUserRegister(3, (int)HADS.SigAcq.DigitizerCommand.Abort);
            }
        }

        public void SaveTriggerState(int state)
        {
            SavedTriggerState = state;
        }

        /// <summary>
        /// The two channels of the simulated board always run from one clock, so there is nothing
        /// to align.
        /// </summary>
        public void ArmFeldsparChannelSynchronization()
        {
        }

        /// <summary>
        /// Starts the board: the capture is taken at once (armed, triggered and done), unless
        /// channel 0 waits for a trigger line from outside (see WaitsForTriggerLine): then it is
        /// armed only, and ForceTrigger takes the capture. A channel set up for power results
        /// adds them to the power FIFO.
        /// </summary>
        public void Start(bool multiCapture)
        {
            bool waits = WaitsForTriggerLine(Channels[0]);
            lock (m_lock)
            {
                IsRunning = true;
                m_triggerPending = waits;
            }
            if (waits)
            {
                CoreEvents.RaiseEvent(DigitizerEventBits.Armed);
                return;
            }
            Capture();
            CoreEvents.RaiseEvent(DigitizerEventBits.Armed | DigitizerEventBits.Triggered | DigitizerEventBits.Done | DigitizerEventBits.CaptureAvailable);
        }

        /// <summary>
        /// Nothing in the simulation drives the front-panel trigger input (External) or a PXI
        /// trigger line (Internal, fed by trigger line 2 set as an input), so a channel triggered
        /// from one of them waits.
        /// </summary>
        private bool WaitsForTriggerLine(DigitizerChannel channel)
        {
            if (channel.TriggerSource == TriggerSources.External)
            {
                return true;
            }
            if (channel.TriggerSource != TriggerSources.Internal)
            {
                return false;
            }
            Agilent.ModularInstruments.Trigger.TriggerDirection direction = m_module.GetTrigger(2).Direction;
            return direction == Agilent.ModularInstruments.Trigger.TriggerDirection.In
                || direction == Agilent.ModularInstruments.Trigger.TriggerDirection.Input;
        }

        private void Capture()
        {
            CapturedSignal signal = m_module.SampleInputSignal();
            lock (m_lock)
            {
                m_lastCapture = signal;
                for (int i = 0; i < ChannelCount; i++)
                {
                    m_readPosition[i] = 0;
                }
                DigitizerChannel power = Channels[0];
                if (power.OutputDataType == DataTypes.Power && power.InputDataSelect != DataSelection.Nothing
                    && power.InputDataSelect != DataSelection.Off)
                {
                    foreach (int samples in PowerRuns(power))
                    {
                        m_powerFifo.Enqueue(PowerSum(signal, samples));
                    }
                }
            }
            m_captureDone.Set();
        }

        public void Stop()
        {
            IsRunning = false;
            m_triggerPending = false;
        }

        public void StopWithoutForceIdle()
        {
            IsRunning = false;
            m_triggerPending = false;
        }

        public void ForceIdle()
        {
            IsRunning = false;
            m_triggerPending = false;
        }

        /// <summary>
        /// Triggers the board now; a capture waiting for its trigger is taken.
        /// </summary>
        public void ForceTrigger()
        {
            bool pending;
            lock (m_lock)
            {
                pending = m_triggerPending;
                m_triggerPending = false;
            }
            if (pending)
            {
                Capture();
                CoreEvents.RaiseEvent(DigitizerEventBits.CaptureAvailable);
            }
            CoreEvents.RaiseEvent(DigitizerEventBits.Triggered | DigitizerEventBits.Done);
        }

        public void ForceTrigger(int channel)
        {
            ForceTrigger();
        }

        public void TriggerArm(int channel)
        {
            CoreEvents.RaiseEvent(DigitizerEventBits.Armed);
        }

        /// <summary>
        /// The simulated board keeps no marker latch, so there is nothing to clear.
        /// </summary>
        public void ClearFeldSparMark1()
        {
        }

        /// <summary>
        /// The MIMO sync set up last: PXIe and TrigIO following the source, the connected
        /// modules, and whether it spans chassis.
        /// </summary>
        public bool SyncPxieToSource { get { return m_syncPxieToSource; } }
        public bool SyncTrigIoToSource { get { return m_syncTrigIoToSource; } }
        public int[] SyncConnectedModules { get { return (int[])m_syncConnectedModules.Clone(); } }
        public bool SyncForMultipleChassis { get { return m_syncForMultipleChassis; } }

        public void SetupSyncForMIMO(bool syncPxieToSource, bool syncTrigIoToSource, int[] connectedModules, bool IsForMultipleChassisMimo)
        {
            m_syncPxieToSource = syncPxieToSource;
            m_syncTrigIoToSource = syncTrigIoToSource;
            m_syncConnectedModules = connectedModules == null ? new int[0] : (int[])connectedModules.Clone();
            m_syncForMultipleChassis = IsForMultipleChassisMimo;
        }

        /// <summary>
        /// Takes the 10 MHz reference sync back up after the reference returns: the MIMO sync set
        /// up last stays as it was.
        /// </summary>
        public void InitializeSyncRef10()
        {
            SetupSyncForMIMO(m_syncPxieToSource, m_syncTrigIoToSource, m_syncConnectedModules, m_syncForMultipleChassis);
        }

        public CaptureSettings GetCaptureSettings()
        {
            CaptureSettings settings = new CaptureSettings();
            settings.MultiCaptureMode = MultiCaptureMode;
            settings.Channel = new ChannelCaptureSettings[ChannelCount];
            for (int i = 0; i < ChannelCount; i++)
            {
                ChannelCaptureSettings channel = new ChannelCaptureSettings();
                channel.Pack = IsPacked(Channels[i].DataSampleSize) ? 1 : 0;
                channel.SampleRate = Channels[i].SampleRate;
                channel.BlockSize = Channels[i].BlockSize;
                settings.Channel[i] = channel;
            }
            settings.Signal = m_module.SampleInputSignal();
            return settings;
        }

        /// <summary>
        /// Sets where the next data read of the channel starts, in samples.
        /// </summary>
        public void StartDataOutput(int channel, CaptureSettings settings, int offset, int length)
        {
            lock (m_lock)
            {
                m_readPosition[channel] = offset;
            }
        }

        public void StartDataOutput(int channel, CaptureSettings settings, CaptureMemorySegment segment, int offset, int length)
        {
            StartDataOutput(channel, settings, offset, length);
        }

        /// <summary>
        /// Reads interleaved I/Q values of the channel, full scale giving scaleFactor.
        /// </summary>
        public void GetData<T>(int channel, ArraySegment<T> buffer, double scaleFactor, CaptureSettings settings, out bool overRange)
        {
            GetData(channel, buffer, scaleFactor, settings, buffer.Count, out overRange);
        }

        /// <summary>
        /// As GetData, with the length of the transfer (values, at least the buffer) given; the
        /// next read starts after it.
        /// </summary>
        public void GetData<T>(int channel, ArraySegment<T> buffer, double scaleFactor, CaptureSettings settings, int totalDataLength, out bool overRange)
        {
            CapturedSignal signal;
            double sampleRate;
            long start;
            lock (m_lock)
            {
                signal = (settings != null && settings.Signal != null) ? settings.Signal : (m_lastCapture ?? m_module.SampleInputSignal());
                sampleRate = (settings != null && settings.Channel != null && channel < settings.Channel.Length)
                    ? settings.Channel[channel].SampleRate
                    : Channels[channel].SampleRate;
                start = m_readPosition[channel];
                m_readPosition[channel] = start + Math.Max(totalDataLength, buffer.Count) / 2;
            }
            signal.Fill(buffer, start, sampleRate, scaleFactor);
            overRange = signal.OverRange;
        }

        /// <summary>
        /// Reads power results from the power FIFO: each is a 64-bit sum, low word first, with the
        /// clipping flag in bit 0. An empty FIFO reads as zeros.
        /// </summary>
        public void GetRawData(int channel, ArraySegment<int> buffer)
        {
            int[] array = buffer.Array;
            lock (m_lock)
            {
                for (int k = 0; k + 1 < buffer.Count; k += 2)
                {
                    ulong word = m_powerFifo.Count > 0 ? m_powerFifo.Dequeue() : 0UL;
                    array[buffer.Offset + k] = unchecked((int)(uint)(word & 0xFFFFFFFFUL));
                    array[buffer.Offset + k + 1] = unchecked((int)(uint)(word >> 32));
                }
            }
        }

        /// <summary>
        /// The capture starts on the trigger sample, so no sync adjustment is left over.
        /// </summary>
        public void GetTriggerAdjustments(out double adjustmentNeeded, out double carryOver)
        {
            adjustmentNeeded = 0.0;
            carryOver = 0.0;
        }

        /// <summary>
        /// The capture starts on the trigger sample, so neither offset applies.
        /// </summary>
        public void GetTriggerAdjustments(int channel, CaptureMemorySegment segment, CaptureSettings settings, out double triggerOffset0, out double triggerOffset1)
        {
            triggerOffset0 = 0.0;
            triggerOffset1 = 0.0;
        }

        internal CapturedSignal LastCapture
        {
            get
            {
                lock (m_lock)
                {
                    return m_lastCapture;
                }
            }
        }

        private static bool IsPacked(DataSizes size)
        {
            return size == DataSizes.Sixteen || size == DataSizes.SixteenBit || size == DataSizes.INT16 || size == DataSizes.Bits32;
        }

        /// <summary>
        /// The sample counts of the power results one capture of the channel gives.
        /// </summary>
        private static IEnumerable<int> PowerRuns(DigitizerChannel channel)
        {
            if (channel.SampleSelectEnable && channel.SampleSelectArray != null)
            {
                int last = Math.Min(channel.SampleSelectSegmentcount, channel.SampleSelectArray.Length - 1);
                for (int k = 0; k <= last; k++)
                {
                    SampleSelect entry = SampleSelect.FromInt32(channel.SampleSelectArray[k]);
                    if (entry.Output)
                    {
                        yield return entry.Samples;
                    }
                }
            }
            else
            {
                yield return Math.Max(0, channel.BlockSize);
            }
        }

        private static ulong PowerSum(CapturedSignal signal, int samples)
        {
            double sum = samples * signal.NormalizedPower * PowerSumScale;
            ulong word = sum >= 18446744073709549568.0 ? ulong.MaxValue : (ulong)sum;
            word &= ~1UL;
            if (signal.OverRange)
            {
                word |= 1UL;
            }
            return word;
        }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Digitizer
{
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver;

    /// <summary>
    /// Hands the receiver's stepped-spectrum data to the power spectral engine.
    /// </summary>
    public class SteppedSpectrumAdapter : Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer.ISteppedSpectrumAdapter
    {
        private readonly ReceiverModule m_receiver;

        public SteppedSpectrumAdapter(ReceiverModule receiver)
        {
            m_receiver = receiver;
        }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Peer2Peer
{
    using PeerToPeerDigitizerArgs = HADS.PeerToPeerDigitizerArgs;

    public class PeerToPeerVectorModulatorArgs
    {
        public string ReferenceName { get; set; }
        public int ModulationType { get; set; }
        public long NumBytes { get; set; }
        public int DataFormat { get; set; }
    }

    /// <summary>
    /// A port that streams data straight to another module of the chassis.
    /// </summary>
    public interface IPeerToPeerPort
    {
        int PortID { get; }
        string Role { get; }
        bool IsFifo { get; }
        int VisaSessionID { get; }
        void Prepare(PeerToPeerDigitizerArgs args);
        void Prepare(PeerToPeerVectorModulatorArgs args);
        void StartAsync(int peerVisaSessionId, short peerSpace, ulong peerOffset, long length, out int handle);
        bool Wait(int timeoutMs);
        void Stop();
    }

    /// <summary>
    /// A simulated peer-to-peer port. A transfer completes as soon as it is started.
    /// </summary>
    public class StreamingPeerToPeerPort : IPeerToPeerPort
    {
        private readonly object m_lock = new object();
        private readonly ManualResetEvent m_idle = new ManualResetEvent(true);
        private int m_lastHandle;
        private object m_preparedArgs;
        private int m_peerVisaSessionId;
        private short m_peerSpace;
        private ulong m_peerOffset;
        private long m_length;

        public StreamingPeerToPeerPort(int portId, string role, bool isFifo, int visaSessionId)
        {
            PortID = portId;
            Role = role;
            IsFifo = isFifo;
            VisaSessionID = visaSessionId;
        }

        public int PortID { get; private set; }

        public string Role { get; private set; }

        public bool IsFifo { get; private set; }

        public int VisaSessionID { get; private set; }

        /// <summary>
        /// A digitizer transfer streams each IQ sample as two 32-bit words: 8 bytes a sample.
        /// </summary>
        public void Prepare(PeerToPeerDigitizerArgs args)
        {
            args.NumBytes = args.NumSamples * 8;
            m_preparedArgs = args;
        }

        public void Prepare(PeerToPeerVectorModulatorArgs args)
        {
            m_preparedArgs = args;
        }

        /// <summary>
        /// The peer session, address space, offset and length of the last transfer started.
        /// </summary>
        public int PeerVisaSessionId { get { return m_peerVisaSessionId; } }
        public short PeerSpace { get { return m_peerSpace; } }
        public ulong PeerOffset { get { return m_peerOffset; } }
        public long Length { get { return m_length; } }

        public void StartAsync(int peerVisaSessionId, short peerSpace, ulong peerOffset, long length, out int handle)
        {
            lock (m_lock)
            {
                m_peerVisaSessionId = peerVisaSessionId;
                m_peerSpace = peerSpace;
                m_peerOffset = peerOffset;
                m_length = length;
                handle = ++m_lastHandle;
            }
            m_idle.Set();
        }

        public bool Wait(int timeoutMs)
        {
            return m_idle.WaitOne(timeoutMs);
        }

        public void Stop()
        {
            m_idle.Set();
        }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Receivers
{
    using Agilent.ModularInstruments.Trigger;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;

    /// <summary>
    /// External fixture-loss tables (dB against frequency). Without a sequence one set of tables
    /// applies; in sequence mode each step has its own set, picked by the sequence index.
    /// </summary>
    public class FixtureLossTables
    {
        private const int BaseSet = -1;

        private readonly object m_lock = new object();
        private readonly Dictionary<int, Dictionary<string, double[][]>> m_sets = new Dictionary<int, Dictionary<string, double[][]>>();
        private bool m_sequenceMode;
        private int m_sequenceCount;
        private int m_sequenceIndex;

        public bool Enabled { get; set; }

        public void SetTable(string name, double[] frequencies, double[] offsets)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (frequencies == null || offsets == null || frequencies.Length != offsets.Length || frequencies.Length == 0)
            {
                throw new ArgumentException("A fixture-loss table needs as many offsets as frequencies, and at least one of each.");
            }
            lock (m_lock)
            {
                CurrentSet(true)[name] = new double[][] { (double[])frequencies.Clone(), (double[])offsets.Clone() };
            }
        }

        /// <summary>
        /// Sum of the tables at the frequency (0 when disabled), interpolated linearly and held
        /// constant beyond the table ends.
        /// </summary>
        public void GetOffset(double frequency, out double offset)
        {
            offset = 0.0;
            if (!Enabled)
            {
                return;
            }
            lock (m_lock)
            {
                Dictionary<string, double[][]> set = CurrentSet(false);
                if (set == null)
                {
                    return;
                }
                foreach (double[][] table in set.Values)
                {
                    offset += Interpolate(table[0], table[1], frequency);
                }
            }
        }

        /// <summary>
        /// The offset at the given point of the named table; throws if there is no such table.
        /// </summary>
        public void GetTableOffset(string name, int index, out double offset)
        {
            lock (m_lock)
            {
                Dictionary<string, double[][]> set = CurrentSet(false);
                double[][] table;
                if (set == null || !set.TryGetValue(name, out table))
                {
                    throw new KeyNotFoundException("No fixture-loss table named " + name + ".");
                }
                offset = table[1][index];
            }
        }

        /// <summary>
        /// Names of the tables in use; none while disabled.
        /// </summary>
        public List<string> GetEnabledTables()
        {
            lock (m_lock)
            {
                Dictionary<string, double[][]> set = CurrentSet(false);
                if (!Enabled || set == null)
                {
                    return new List<string>();
                }
                return new List<string>(set.Keys);
            }
        }

        /// <summary>
        /// Removes the named table if there is one.
        /// </summary>
        public void RemoveSafely(string name)
        {
            lock (m_lock)
            {
                Dictionary<string, double[][]> set = CurrentSet(false);
                if (set != null && name != null)
                {
                    set.Remove(name);
                }
            }
        }

        public void Clear()
        {
            lock (m_lock)
            {
                Dictionary<string, double[][]> set = CurrentSet(false);
                if (set != null)
                {
                    set.Clear();
                }
            }
        }

        internal void SetupSequence(bool sequenceMode, bool clearSequenceTables, int sequenceCount)
        {
            lock (m_lock)
            {
                m_sequenceMode = sequenceMode;
                m_sequenceCount = Math.Max(0, sequenceCount);
                m_sequenceIndex = 0;
                if (clearSequenceTables)
                {
                    List<int> steps = new List<int>(m_sets.Keys);
                    foreach (int step in steps)
                    {
                        if (step != BaseSet)
                        {
                            m_sets.Remove(step);
                        }
                    }
                }
            }
        }

        internal void SelectSequenceIndex(int index)
        {
            lock (m_lock)
            {
                if (index < 0 || (m_sequenceCount > 0 && index >= m_sequenceCount))
                {
                    throw new ArgumentOutOfRangeException("index", index, "The fixture-loss sequence has " + m_sequenceCount + " steps.");
                }
                m_sequenceIndex = index;
            }
        }

        private Dictionary<string, double[][]> CurrentSet(bool create)
        {
            int key = m_sequenceMode ? m_sequenceIndex : BaseSet;
            Dictionary<string, double[][]> set;
            if (!m_sets.TryGetValue(key, out set) && create)
            {
                set = new Dictionary<string, double[][]>();
                m_sets.Add(key, set);
            }
            return set;
        }

        private static double Interpolate(double[] x, double[] y, double at)
        {
            int n = x.Length;
            if (n == 1 || at <= x[0])
            {
                return y[0];
            }
            if (at >= x[n - 1])
            {
                return y[n - 1];
            }
            for (int k = 1; k < n; k++)
            {
                if (at <= x[k])
                {
                    double span = x[k] - x[k - 1];
                    return span == 0.0 ? y[k] : y[k - 1] + (y[k] - y[k - 1]) * (at - x[k - 1]) / span;
                }
            }
            return y[n - 1];
        }
    }

    /// <summary>
    /// Records a control sequence (module-event waits and register writes) and replays it. An
    /// armed replay runs when the digitizer raises user event 2.
    /// </summary>
    public class ReceiverRecordingControl
    {
        private readonly object m_lock = new object();
        private readonly List<KeyValuePair<ModuleEvent, int>> m_waits = new List<KeyValuePair<ModuleEvent, int>>();
        private readonly ManualResetEvent m_finished = new ManualResetEvent(true);
        private bool m_armed;
        private int m_iterations;

        public bool Record { get; set; }

        public void Clear()
        {
            lock (m_lock)
            {
                m_waits.Clear();
            }
        }

        /// <summary>
        /// Arms the replay of the recorded sequence for the given number of iterations; it runs on
        /// the next user event 2, or at once when waitUntilDone is set.
        /// </summary>
        public void Start(int iterations, bool waitUntilDone)
        {
            lock (m_lock)
            {
                m_iterations = iterations;
                m_armed = true;
                m_finished.Reset();
            }
            if (waitUntilDone && TryBeginReplay())
            {
                Finish();
            }
        }

        public void Abort()
        {
            Finish();
        }

        /// <summary>
        /// Waits for the replay to end; reports no frames lost and no error flags.
        /// </summary>
        public void WaitUntilFinished(int timeoutMs, out int endLoss, out int flags)
        {
            m_finished.WaitOne(timeoutMs);
            endLoss = 0;
            flags = 0;
        }

        internal void AddWait(ModuleEvent moduleEvent, int count)
        {
            lock (m_lock)
            {
                if (Record)
                {
                    m_waits.Add(new KeyValuePair<ModuleEvent, int>(moduleEvent, count));
                }
            }
        }

        /// <summary>
        /// Starts an armed replay; false when none is armed.
        /// </summary>
        internal bool TryBeginReplay()
        {
            lock (m_lock)
            {
                if (!m_armed)
                {
                    return false;
                }
                m_armed = false;
                return true;
            }
        }

        internal void Finish()
        {
            lock (m_lock)
            {
                m_armed = false;
                m_finished.Set();
            }
        }
    }

    /// <summary>
    /// Settings of the receiver's power acquisition.
    /// </summary>
    public class PowerAcquisitionSettings
    {
        public PowerAcquisitionSettings()
        {
            ChannelFilter = new Agilent.ModularInstruments.Receiver.ReceiverChannelFilter();
        }

        public Agilent.ModularInstruments.Receiver.IChannelFilter ChannelFilter { get; private set; }

        /// <summary>
        /// Measurement time in seconds.
        /// </summary>
        public double Duration { get; set; }

        public void Validate()
        {
            if (!(Duration > 0.0))
            {
                throw new ArgumentOutOfRangeException("Duration", Duration, "The power acquisition duration must be positive.");
            }
            if (ChannelFilter.Bandwidth < 0.0)
            {
                throw new ArgumentOutOfRangeException("Bandwidth", ChannelFilter.Bandwidth, "The channel filter bandwidth must not be negative.");
            }
        }
    }

    /// <summary>
    /// Averaging of the receiver's spectrum acquisition.
    /// </summary>
    public class SpectrumAveragingSettings
    {
        public SpectrumAveragingTypes AveragingType { get; set; }

        public int Count { get; set; }

        public double Duration { get; set; }

        public double Overlap { get; set; }
    }

    /// <summary>
    /// Settings of the receiver's spectrum acquisition.
    /// </summary>
    public class SpectrumAcquisitionSettings
    {
        public SpectrumAcquisitionSettings()
        {
            Averaging = new SpectrumAveragingSettings();
            FftWindowShape = FftWindowShapes.blackmanHarris;
        }

        public SpectrumAveragingSettings Averaging { get; private set; }

        public FftWindowShapes FftWindowShape { get; set; }

        /// <summary>
        /// Number of bins the last ConfigureSpectrumAcquisition chose.
        /// </summary>
        public int Bins { get; internal set; }
    }
}

namespace Agilent.ObtPhysics.ModuleDriver.TRxModule.Receiver
{
    using Agilent.ModularInstruments.Core.Events;
    using Agilent.ModularInstruments.Trigger;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Digitizer;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.LO;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Boards.Rfio;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Common;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Peer2Peer;
    using Agilent.ObtPhysics.ModuleDriver.TRxModule.Receivers;

    public enum AlignDoneStatusEnum
    {
        AlignSuccess,
        AlignFinished,
        AlignAborted
    }

    public enum CalDataSources
    {
        CalibrationTable,
        CalFile,
        CalDLL
    }

    public enum ErrorPriorities
    {
        Warning,
        CriticalError
    }

    [Flags]
    public enum LatchAccessType
    {
        NoAccess = 0,
        Read = 1,
        Write = 2
    }

    public enum ReportEnumType
    {
        HARDWARE,
        DigitizerReportCarrier,
        AlignmentStatus,
        AlignmentError
    }

    public class AlignDoneStatusEventArgs : EventArgs
    {
        public AlignDoneStatusEnum Status { get; set; }

        /// <summary>
        /// True when the alignment stored its results itself.
        /// </summary>
        public bool Stored { get; set; }
    }

    public class AlignExceptionStatusEventArgs : EventArgs
    {
        public string Message { get; set; }

        public Exception Exception { get; set; }
    }

    public class StatusEventArgs : EventArgs
    {
        public string StatusMessage { get; set; }
    }

    /// <summary>
    /// One calibration (alignment) model of a module.
    /// </summary>
    public class BaseCal
    {
        public int ID { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Temperature in degrees Celsius when the model was last aligned.
        /// </summary>
        public double Temperature { get; set; }

        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Marks the model for the next read or write of the models.
        /// </summary>
        public bool Selected { get; set; }
    }

    public class ErrorLogItem
    {
        public ErrorPriorities Priority { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// A module the core reaches by registers and software latches.
    /// </summary>
    public abstract class AbstractCoreModule
    {
        public abstract long ReadSoftwareLatchValue(string latchName);
    }

    /// <summary>
    /// The IVI configuration store a device scan can consult.
    /// </summary>
    public class AgilentIviConfigStore
    {
    }

    /// <summary>
    /// A module found by a DeviceFinder scan.
    /// </summary>
    public class FoundDevice
    {
        public string ResourceName { get; set; }

        /// <summary>
        /// "vendor:model" PCI ids, for example "15BC:123C".
        /// </summary>
        public string DeviceId { get; set; }

        public string Model { get; set; }
    }

    /// <summary>
    /// Scans the VISA resources for modules of given models.
    /// </summary>
    public class DeviceFinder
    {
        private readonly AgilentIviConfigStore m_configStore;
        private readonly string m_resourcePattern;
        private readonly Dictionary<string, string> m_modelsByDeviceId;
        private readonly string m_visaLibrary;

        public DeviceFinder(AgilentIviConfigStore configStore, string resourcePattern, IDictionary<string, string> modelsByDeviceId, string visaLibrary)
        {
            m_configStore = configStore;
            m_resourcePattern = resourcePattern;
            m_modelsByDeviceId = new Dictionary<string, string>(modelsByDeviceId ?? new Dictionary<string, string>());
            m_visaLibrary = visaLibrary;
            Modules = new List<FoundDevice>();
        }

        /// <summary>
        /// The modules the last Find found.
        /// </summary>
        public List<FoundDevice> Modules { get; private set; }

        /// <summary>
        /// The instruments on the simulated VISA bus (resource name and device id): what a scan
        /// can find. Empty until a caller puts instruments there.
        /// </summary>
        public static List<FoundDevice> Instruments { get; } = new List<FoundDevice>();

        /// <summary>
        /// Finds the instruments whose resource name matches the resource pattern and whose device
        /// id maps to one of the given models.
        /// </summary>
        public void Find(IEnumerable<string> models)
        {
            Modules.Clear();
            List<string> wanted = new List<string>(models);
            // VISA resource expression: '?' is any one character, '*' repeats the one before it.
            System.Text.StringBuilder regex = new System.Text.StringBuilder("^");
            foreach (char c in m_resourcePattern ?? string.Empty)
            {
                regex.Append(c == '?' ? "." : c == '*' ? "*" : System.Text.RegularExpressions.Regex.Escape(c.ToString()));
            }
            System.Text.RegularExpressions.Regex pattern = new System.Text.RegularExpressions.Regex(
                regex.Append('$').ToString(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (FoundDevice instrument in Instruments)
            {
                string model;
                if (instrument.ResourceName != null && pattern.IsMatch(instrument.ResourceName) && instrument.DeviceId != null
                    && m_modelsByDeviceId.TryGetValue(instrument.DeviceId, out model) && wanted.Contains(model))
                {
                    Modules.Add(new FoundDevice { ResourceName = instrument.ResourceName, DeviceId = instrument.DeviceId, Model = model });
                }
            }
        }
    }

    /// <summary>
    /// Parameters of a stepped (bucket) sweep.
    /// </summary>
    public static class SteppedBuckets
    {
        public class SteppedBucketsParameters
        {
            public double CenterFrequency { get; set; }

            public double Span { get; set; }

            public HADS.SigAcq.IFrontEndSetup FrontEndSetup { get; set; }

            public Agilent.ModularInstruments.Core.Utility.SignalInput SignalInput { get; set; }
        }
    }

    /// <summary>
    /// Assembly headers of the transceiver's receiver and source sides: one for the transceiver
    /// and one for each board of the side, "hwID,rev,model,serial,date,calVersion,name,-,-", the
    /// revision being the board's FPGA version. A header written through SetAssemblyHeader
    /// replaces the one with the same hardware ID.
    /// </summary>
    public static class TRxModuleFactoryUtility
    {
        private static readonly string[,] ReceiverBoards = { { "142", "Transceiver" }, { "138", "WDIF" }, { "139", "Down Converter" }, { "140", "RFIO" }, { "141", "Power Supply" } };
        private static readonly string[,] SourceBoards = { { "142", "Transceiver" }, { "136", "BBG" }, { "137", "Modulator" } };

        private static readonly ConditionalWeakTable<CommonParentModule, Dictionary<string, string>> s_written =
            new ConditionalWeakTable<CommonParentModule, Dictionary<string, string>>();

        public static bool SetAssemblyHeader(CommonParentModule module, string headerString, bool receiverSide)
        {
            if (module == null || string.IsNullOrEmpty(headerString))
            {
                return false;
            }
            Dictionary<string, string> written = s_written.GetOrCreateValue(module);
            lock (written)
            {
                written[headerString.Split(',')[0]] = headerString;
            }
            return true;
        }

        public static void GetAllAssemblyHeaders(CommonParentModule module, out string[] headerStrings, bool receiverSide)
        {
            string[,] boards = receiverSide ? ReceiverBoards : SourceBoards;
            headerStrings = new string[boards.GetLength(0)];
            Dictionary<string, string> written = s_written.GetOrCreateValue(module);
            lock (written)
            {
                for (int i = 0; i < headerStrings.Length; i++)
                {
                    string hwId = boards[i, 0];
                    string header;
                    if (!written.TryGetValue(hwId, out header))
                    {
                        int boardIndex = i == 0 ? 256 : i - 1;
                        header = string.Join(",", hwId, module.Service.GetFpgaVersion(boardIndex), module.ModelNumber,
                            module.SerialNumber, "", "", boards[i, 1], "-", "-");
                    }
                    headerStrings[i] = header;
                }
            }
        }
    }

    /// <summary>
    /// The receiver half of the simulated transceiver.
    /// </summary>
    public class ReceiverModule : Agilent.ObtPhysics.ModuleDriver.TRxModule.Common.CommonParentModule
    {
        public enum TriggerIndexes
        {
            Trigger1 = 0,
            Trig2 = 1
        }

        /// <summary>
        /// A frequency band in which the receiver works with a shifted IF.
        /// </summary>
        public struct FrequencyBandWithShiftedIF
        {
            public double startFreq;
            public double stopFreq;
            public double maxSpan;
            public double ifOffset;
        }

        // Thermal noise density at 290 K, in dBm/Hz.
        private static readonly double ThermalNoiseDensity = 10.0 * Math.Log10(1.380649e-23 * 290.0 * 1000.0);
        private const double OversampleRatio = 1.25;
        // Peak level (dBm) the front end keeps at the mixer, and the loss (dB) of the input limiter.
        private const double MixerLevel = -10.0;
        private const double LimiterLoss = 3.0;
        private const int MinSpectrumBins = 16;
        private const int MaxSpectrumBins = 65536;

        private readonly object m_lock = new object();
        private readonly List<FrequencyBandWithShiftedIF> m_shiftedIfBands = new List<FrequencyBandWithShiftedIF>();
        private int m_fftSize;
        private double m_fftSampleRate;
        private int m_fftAverages;
        private SpectrumMath.Window m_fftWindow = SpectrumMath.Window.Uniform;
        private bool m_fftContinuous;
        private double m_spectrumSpan;
        private double m_spectrumRbw;

        public ReceiverModule(Transceiver transceiver)
            : base(transceiver)
        {
            CoreEvents = new CoreEvents();
            Digitizer = new DigitizerSubModule(this);
            DownConverter = new DownConverterSubModule();
            RFIO = new RfioSubModule();
            ExternalFixtureLoss = new FixtureLossTables();
            RecordingControl = new ReceiverRecordingControl();
            PowerAcquisition = new PowerAcquisitionSettings();
            SpectrumAcquisition = new SpectrumAcquisitionSettings();
            AvailablePeerToPeerPorts = new IPeerToPeerPort[] { new StreamingPeerToPeerPort(0, "Master", true, 0) };
            PortIn = RFIOPort.Input2;
            AcquisitionMode = Agilent.ModularInstruments.Receiver.AcquisitionMode.Iq;
            FEGainModeAuto = true;
            IFBandWidthAutoMdoe = true;
        }

        #region Boards and parts

        public DigitizerSubModule Digitizer { get; private set; }

        public DownConverterSubModule DownConverter { get; private set; }

        public RfioSubModule RFIO { get; private set; }

        public CoreEvents CoreEvents { get; private set; }

        public FixtureLossTables ExternalFixtureLoss { get; private set; }

        /// <summary>
        /// The receiver's recording works with its digitizer (a replay runs on user event 2), so
        /// it takes the place of the module's plain recording control.
        /// </summary>
        public new ReceiverRecordingControl RecordingControl { get; private set; }

        public PowerAcquisitionSettings PowerAcquisition { get; private set; }

        public SpectrumAcquisitionSettings SpectrumAcquisition { get; private set; }

        public IPeerToPeerPort[] AvailablePeerToPeerPorts { get; private set; }

        #endregion

        #region Settings

        /// <summary>
        /// The receiver's calibration models.
        /// </summary>
        public Agilent.ObtPhysics.ModuleDriver.TRxModule.Cal.Common.CalModelCollection ReceiverCalibrationModel
        {
            get { return CalModel; }
        }

        /// <summary>
        /// Centre frequency in Hz.
        /// </summary>
        public double Frequency { get; set; }

        public double BasebandFrequencyOffset { get; set; }

        /// <summary>
        /// Expected input level (reference power) in dBm.
        /// </summary>
        public double Power { get; set; }

        public bool FEGainModeAuto { get; set; }

        public int FEGainState { get; set; }

        public double IFBandwidth { get; set; }

        public bool IFBandWidthAutoMdoe { get; set; }

        public int IfFilter { get; set; }

        public RFIOPort PortIn { get; set; }

        public bool LoopBack { get; set; }

        public Agilent.ModularInstruments.Receiver.AcquisitionMode AcquisitionMode { get; set; }

        public bool EmhencePhoisNoise { get; set; }

        public bool ImageProtectionEnabled { get; set; }

        public bool UseIfAttenCorrection { get; set; }

        public bool UseIfSlopeCorrection { get; set; }

        public bool UseStepCalCorrection { get; set; }

        public bool FetchIntEnabled { get; set; }

        public int FetchIntCount { get; set; }

        /// <summary>
        /// Writing requests a transceiver reset; the last value written is kept.
        /// </summary>
        public int ResetTransceiver { get; set; }

        /// <summary>
        /// The input level (dBm) that makes ADC full scale: the expected power, plus the
        /// peak-to-average headroom when the gain is ranged automatically.
        /// </summary>
        public double ActualRfInputLevel
        {
            get { return FEGainModeAuto ? Power + DownConverter.PeakToAverage : Power; }
        }

        #endregion

        #region Events

        public event EventHandler SignalResetAfterExtRefRecover;

        public void RaiseSignalResetAfterExtRefRecover()
        {
            EventHandler handler = SignalResetAfterExtRefRecover;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Control

        /// <summary>
        /// Settings take effect as they are written, so Apply has nothing left to send.
        /// </summary>
        public override void Apply(bool force = false)
        {
            Digitizer.Apply();
        }

        public void PreApply()
        {
            Digitizer.Apply();
        }

        public void UpdateRegValues(bool force)
        {
            Digitizer.Apply();
        }

        public void Abort()
        {
            Digitizer.Stop();
            RecordingControl.Abort();
        }

        public override void Close()
        {
            Digitizer.Stop();
            RecordingControl.Abort();
            base.Close();
        }

        /// <summary>
        /// True once a capture has been taken, waiting up to timeoutMs for one.
        /// </summary>
        public bool WaitForData(int timeoutMs)
        {
            return Digitizer.CaptureDone.WaitOne(timeoutMs);
        }

        public new void RegisterRecordingWaitForEvent(ModuleEvent moduleEvent, int count = 0)
        {
            RecordingControl.AddWait(moduleEvent, count);
        }

        /// <summary>
        /// Sets up the fixture-loss tables: sequence mode (one set per step, sequenceCount steps)
        /// or one set for all; clearSequenceTables drops the per-step sets.
        /// </summary>
        public void SetupFixtureLoss(bool sequenceMode, bool clearSequenceTables, int sequenceCount)
        {
            ExternalFixtureLoss.SetupSequence(sequenceMode, clearSequenceTables, sequenceCount);
        }

        public void SetupFixtureLossSequenceIndex(int index)
        {
            ExternalFixtureLoss.SelectSequenceIndex(index);
        }

        /// <summary>
        /// Bands where the receiver shifts its IF (its IF routing rows); none until they are set.
        /// </summary>
        public IEnumerable<FrequencyBandWithShiftedIF> GetFrequencyBandsWithShiftedIF()
        {
            lock (m_lock)
            {
                return m_shiftedIfBands.ToArray();
            }
        }

        public void SetFrequencyBandsWithShiftedIF(IEnumerable<FrequencyBandWithShiftedIF> bands)
        {
            lock (m_lock)
            {
                m_shiftedIfBands.Clear();
                m_shiftedIfBands.AddRange(bands);
            }
        }

        /// <summary>
        /// Displayed average noise level in dBm/Hz: the thermal floor plus the noise figure of the
        /// path (indexed by RFIOPath), plus the attenuation that brings a peak power above the
        /// mixer level down to it, plus the limiter's loss when it is active.
        /// </summary>
        public double GetDanlValue(double frequency, double peakPower, HADS.SigAcq.RFIOPath path, bool activeLimiting)
        {
            double[] noiseFigures = { 8.0, 10.0, 12.0, 14.0, 10.0, 16.0, 20.0 };
            double attenuation = Math.Max(0.0, peakPower - MixerLevel);
            return ThermalNoiseDensity + noiseFigures[(int)path] + attenuation + (activeLimiting ? LimiterLoss : 0.0);
        }

        #endregion

        #region Acquisitions

        public void ConfigureIQAcquisition(OutputDomains domain, int samples, double sampleRate)
        {
            AcquisitionMode = Agilent.ModularInstruments.Receiver.AcquisitionMode.Iq;
            DigitizerChannel channel = Digitizer.Channels[0];
            channel.OutputDomain = domain;
            channel.BlockSize = samples;
            channel.SampleRate = sampleRate;
        }

        public void ConfigurePowerAcquisition(double bandwidth, double duration)
        {
            AcquisitionMode = Agilent.ModularInstruments.Receiver.AcquisitionMode.Power;
            IFBandwidth = bandwidth;
            PowerAcquisition.Duration = duration;
        }

        public void ConfigureFFTAcquisition(int fftSize, double sampleRate, int averages, HADS.SigAcq.FftWindows window, bool continuous)
        {
            AcquisitionMode = Agilent.ModularInstruments.Receiver.AcquisitionMode.Iq;
            DigitizerChannel channel = Digitizer.Channels[0];
            channel.OutputDomain = OutputDomains.Frequency;
            channel.BlockSize = fftSize;
            channel.SampleRate = sampleRate;
            m_fftSize = fftSize;
            m_fftSampleRate = sampleRate;
            m_fftAverages = averages;
            m_fftContinuous = continuous;
            switch (window)
            {
                case HADS.SigAcq.FftWindows.Hanning:
                    m_fftWindow = SpectrumMath.Window.Hanning;
                    break;
                case HADS.SigAcq.FftWindows.Blackman:
                    m_fftWindow = SpectrumMath.Window.BlackmanHarris;
                    break;
                case HADS.SigAcq.FftWindows.FlatTop:
                    m_fftWindow = SpectrumMath.Window.FlatTop;
                    break;
                default:
                    m_fftWindow = SpectrumMath.Window.Uniform;
                    break;
            }
        }

        /// <summary>
        /// Sets up the spectrum acquisition: the span is sampled with 1.25 oversampling and the
        /// bin count is the power of two that gives the resolution bandwidth with the window.
        /// </summary>
        public void ConfigureSpectrumAcquisition(double span, double rbw, bool apply)
        {
            AcquisitionMode = Agilent.ModularInstruments.Receiver.AcquisitionMode.Spectrum;
            m_spectrumSpan = span;
            m_spectrumRbw = rbw;
            double sampleRate = span * OversampleRatio;
            double wanted = rbw > 0.0 ? SpectrumMath.NoiseBandwidthBins(SpectrumWindow()) * sampleRate / rbw : MaxSpectrumBins;
            int bins = MinSpectrumBins;
            while (bins < wanted && bins < MaxSpectrumBins)
            {
                bins <<= 1;
            }
            SpectrumAcquisition.Bins = bins;
            if (apply)
            {
                Apply();
            }
        }

        /// <summary>
        /// Mean power of the last capture, in dBm or mW.
        /// </summary>
        public void GetPower(int channel, PowerUnits units, out double power, out bool overload)
        {
            CapturedSignal signal = CurrentCapture();
            power = ToUnits(signal.PowerMilliwatts, units);
            overload = signal.OverRange;
        }

        /// <summary>
        /// I/Q samples of the last capture in volts, interleaved, from sample offset on.
        /// </summary>
        public void GetIQData(int channel, Agilent.ModularInstruments.Receiver.IQUnits units, int offset, int numSamples, ref double[] data, ref bool overload)
        {
            CapturedSignal signal = CurrentCapture();
            if (data == null || data.Length < 2 * numSamples)
            {
                data = new double[2 * numSamples];
            }
            signal.Fill(new ArraySegment<double>(data, 0, 2 * numSamples), offset, Digitizer.Channels[channel].SampleRate, signal.FullScale);
            overload = signal.OverRange;
        }

        /// <summary>
        /// Power per FFT bin (mW) of the last capture with the FFT set up by
        /// ConfigureFFTAcquisition, lowest frequency first with the centre at bin size/2. The
        /// frames of an average are alike for a steady tone, so one frame gives the average.
        /// </summary>
        public void GetFFTSpectrum(int samples, ref double[] data, out bool overload)
        {
            CapturedSignal signal = CurrentCapture();
            int size = samples > 0 ? samples : (m_fftSize > 0 ? m_fftSize : Digitizer.Channels[0].BlockSize);
            double sampleRate = m_fftSampleRate > 0.0 ? m_fftSampleRate : Digitizer.Channels[0].SampleRate;
            if (data == null)
            {
                data = new double[size];
            }
            double[] bins = SpectrumMath.PowerSpectrum(signal, size, sampleRate, m_fftWindow);
            Array.Copy(bins, data, Math.Min(bins.Length, data.Length));
            overload = signal.OverRange;
        }

        /// <summary>
        /// Power spectrum of the last capture as set up by ConfigureSpectrumAcquisition, in dBm or
        /// mW per bin; fStart and fDelta give the bin frequencies in Hz.
        /// </summary>
        public void GetPowerSpectrum(int channel, PowerUnits units, ref double[] data, ref bool overload, ref double fStart, ref double fDelta)
        {
            CapturedSignal signal = CurrentCapture();
            int bins = SpectrumAcquisition.Bins > 0 ? SpectrumAcquisition.Bins : MinSpectrumBins;
            double sampleRate = m_spectrumSpan * OversampleRatio;
            double[] spectrum = SpectrumMath.PowerSpectrum(signal, bins, sampleRate, SpectrumWindow());
            if (data == null || data.Length != bins)
            {
                data = new double[bins];
            }
            for (int k = 0; k < bins; k++)
            {
                data[k] = ToUnits(spectrum[k], units);
            }
            fDelta = sampleRate / bins;
            fStart = Frequency + BasebandFrequencyOffset - (bins / 2) * fDelta;
            overload = signal.OverRange;
        }

        #endregion

        /// <summary>
        /// What reaches the receiver now: while the transceiver's source plays with its output on,
        /// its tone at (source frequency minus receiver centre frequency, baseband offsets
        /// included) and at its programmed level; nothing otherwise.
        /// </summary>
        internal CapturedSignal SampleInputSignal()
        {
            double fullScale = Math.Pow(10.0, (ActualRfInputLevel - 13.01) / 20.0) * Math.Sqrt(2.0);
            Agilent.ObtPhysics.ModuleDriver.TRxModule.Source.SourceModule source =
                TransceiverModule == null ? null : TransceiverModule.SourceModule;
            if (source == null || !source.OutputEnabled || !source.IsPlaying)
            {
                return new CapturedSignal(false, 0.0, 0.0, fullScale);
            }
            double toneFrequency = (source.Frequency + source.BasebandFrequencyOffset) - (Frequency + BasebandFrequencyOffset);
            // The programmed output level is the RF level plus the baseband power offset.
            return new CapturedSignal(true, toneFrequency, source.PowerLevel + source.BasebandPowerOffset, fullScale);
        }

        private CapturedSignal CurrentCapture()
        {
            return Digitizer.LastCapture ?? SampleInputSignal();
        }

        private SpectrumMath.Window SpectrumWindow()
        {
            switch (SpectrumAcquisition.FftWindowShape)
            {
                case FftWindowShapes.uniform:
                    return SpectrumMath.Window.Uniform;
                case FftWindowShapes.hamming:
                    return SpectrumMath.Window.Hamming;
                case FftWindowShapes.gaussian:
                    return SpectrumMath.Window.Gaussian;
                case FftWindowShapes.flatTop:
                    return SpectrumMath.Window.FlatTop;
                default:
                    return SpectrumMath.Window.BlackmanHarris;
            }
        }

        private static double ToUnits(double milliwatts, PowerUnits units)
        {
            return units == PowerUnits.dBm ? 10.0 * Math.Log10(milliwatts) : milliwatts;
        }
    }
}
