using System;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Common;
using Agilent.Common.MemoryManager;
using System.Numerics;
using Agilent.ObtPhysics.ModuleDriver.TRxModule;

namespace Agilent.ObtPhysics
{
    public class SigGenArbWaveform
    {
        public SigGenArbWaveform()
        {
            this.ID = "";
            NumberOfSamples = 0;
            SamplesLoaded = 0;
            HeldBackData = null;
            DataType = default(DataType);
            DataFormat = ArbDataFormat.ArbDataIq16iqwOffset18;
            MemorySegment = null;
        }

        /// <summary>
        /// SamplesLoaded always starts at zero and HeldBackData at null; loading progress is
        /// tracked separately from NumberOfSamples.
        /// </summary>
        public SigGenArbWaveform(string id, ulong numberOfSamples, DataType dataType, ArbDataFormat dataFormat, MemorySegment memorySegment)
        {
            this.ID = id;
            NumberOfSamples = numberOfSamples;
            SamplesLoaded = 0;
            HeldBackData = null;
            DataType = dataType;
            DataFormat = dataFormat;
            MemorySegment = memorySegment;
        }

        /// <summary>
        /// Unique ID of waveform
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Actual number of samples in waveform
        /// </summary>
        public ulong NumberOfSamples { get; set; }

        /// <summary>
        /// Number of samples loaded into Moonstone memory
        /// </summary>
        public ulong SamplesLoaded { get; set; }

        /// <summary>
        /// Data that was held back because it could not be loaded into memory
        /// due to the DMA being full
        /// </summary>
        public ArraySegmentEx<double> HeldBackData { get; set; }

        /// <summary>
        /// Markers of the samples in HeldBackData
        /// </summary>
        public byte[] HeldBackMarkers { get; set; }

        /// <summary>
        /// Waveform Size in bytes
        /// </summary>
        public ulong SizeInBytes
        {
            // Eight bytes per sample, so 1000 samples give 8000 bytes. Large counts wrap silently
            // in ulong.
            get { return NumberOfSamples * 8; }
        }

        /// <summary>
        /// The data type required by a waveforom
        /// </summary>
        public DataType DataType { get; set; }

        /// <summary>
        /// Data Format needed by ARB Waveform
        /// </summary>
        public ArbDataFormat DataFormat { get; set; }

        /// <summary>
        /// Memory Segment that is used by the waveform
        /// </summary>
        public MemorySegment MemorySegment { get; set; }
    }
}
