/*
 * Tracks arb waveforms and sequences by ID and manages the sample memory behind them in the Arb of
 * the source's first baseband channel, which keeps a DRAM segment list and a block RAM segment
 * list. Space queries first check the total free samples and then the largest free block, packing
 * the memory once if only the block is too small; the create methods run that query before adding
 * a new segment. The Load methods build a one-period I/Q table for CW, AM, FM or PM, empty block
 * RAM and write the table into a new block RAM segment. Registering an ID drops any earlier
 * waveform or sequence under it, so each ID sits in at most one dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HADS.SigGen;
using Agilent.SAPhysics.CRFSArbMemoryConfigure;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using Agilent.Common.MemoryManager;

namespace Agilent.ObtPhysics.SigGen
{
    public class SigGenFeldsparArbManager
    {
        public ulong FreeBytesInDram
        {
            get
            {
                // converts # samples into bytes.
                return ((ulong)m_Arb.DramSegmentList.FreeSpace * 8L);
            }
        }
        public ulong FreeBytesInBlockRam
        {
            get
            {
                // converts # samples into bytes.
                return ((ulong)m_Arb.BlockRamSegmentList.FreeSpace * 8L);
            }
        }
        /// <summary>
        /// Table lengths in I/Q pairs. GenerateWaveformData writes this many pairs, and the base
        /// generator multiplies the AM, FM and PM counts by the modulation rate to get the sample
        /// rate. QamModulationSamples is the single pair used for unmodulated CW.
        /// </summary>
        public uint QamModulationSamples
        {
            get
            {
                return sm_QamModulationSamples;
            }
        }
        public uint AmModulationSamples
        {
            get
            {
                return sm_AmModulationSamples;
            }
        }
        public uint FmModulationSamples
        {
            get
            {
                return sm_FmModulationSamples;
            }
        }
        public uint PmModulationSamples
        {
            get
            {
                return sm_PmModulationSamples;
            }
        }

        private SourceModule m_source;
        private Arb m_Arb;
        /// <summary>
        /// Holds waveforms by ID together with their memory segment; the segment is removed from
        /// the DRAM list when its entry is replaced or deleted.
        /// </summary>
        private Dictionary<string, SigGenArbWaveform> m_ArbWaveformManager;
        /// <summary>
        /// Sequences hold only their records, which refer to waveform IDs, and own no sample
        /// memory.
        /// </summary>
        private Dictionary<string, SigGenSequence> m_SequenceManager;

        private const uint sm_QamModulationSamples = 1;
        private const uint sm_AmModulationSamples = 1000;
        private const uint sm_FmModulationSamples = 1000;
        private const uint sm_PmModulationSamples = 1000;

        public SigGenFeldsparArbManager(SourceModule source)
        {
            m_source = source;
            // Channel 0's Arb is used for every memory operation in this class.
            m_Arb = m_source.BBG.Channels[0].Arb;
            m_ArbWaveformManager = new Dictionary<string, SigGenArbWaveform>();
            m_SequenceManager = new Dictionary<string, SigGenSequence>();
        }

        /// <summary>
        /// Returns true if there is enough free memory in block ram.
        /// </summary>
        /// <param name="numberOfSamples">number of samples required to load waveform.</param>
        /// <returns></returns>
        public bool QueryFreeBlockRamSpace(ulong numberOfSamples)
        {
            // For example, if 5000 samples are requested with 8000 free but a largest block of
            // 3000, block RAM is packed and the result is true only if the largest block then
            // reaches 5000. Because of the packing, the query can itself change block RAM.
            bool result = true;

            // check free space
            if ((uint)numberOfSamples > (uint)m_Arb.BlockRamSegmentList.FreeSpace)
            {
                // not enough space
                result = false;
            }
            else
            {
                // enough free space, but is it in maxfreeblock?
                if ((uint)numberOfSamples > (uint)m_Arb.BlockRamSegmentList.MaxFreeBlock)
                {
                    // not enough space in block.  pack memory.
                    m_Arb.PackBlockRam();

                    if ((uint)numberOfSamples > (uint)m_Arb.BlockRamSegmentList.MaxFreeBlock)
                    {
                        // still too big
                        result = false;
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Returns true if there is enough free memory in DRAM.
        /// </summary>
        /// <param name="numberOfSamples">number of samples required to load waveform.</param>
        /// <returns></returns>
        public bool QueryFreeDramSpace(ulong numberOfSamples)
        {
            // Uses the same two-stage check as the block RAM query, applied to the DRAM list and
            // packing DRAM when needed.
            bool result = true;

            // check free space
            if ((uint)numberOfSamples > (uint)m_Arb.DramSegmentList.FreeSpace)
            {
                // not enough space
                result = false;
            }
            else
            {
                // enough free space, but is it in maxfreeblock?
                if ((uint)numberOfSamples > (uint)m_Arb.DramSegmentList.MaxFreeBlock)
                {
                    // not enough space in block.  pack memory.
                    m_Arb.PackDram();

                    if ((uint)numberOfSamples > (uint)m_Arb.DramSegmentList.MaxFreeBlock)
                    {
                        // still too big
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// On success, memorySegment is replaced by a new segment of numberOfSamples that is added
        /// to block RAM. On failure it is left as passed in and nothing is added.
        /// </summary>
        public bool CreateBlockRamMemorySegment(ref MemorySegment memorySegment, ulong numberOfSamples, ArbDataFormat dataFormat, bool raw)
        {
            bool result = true;

            if (!this.QueryFreeBlockRamSpace(numberOfSamples))
            {
                result = false;
            }
            else
            {
                memorySegment = new MemorySegment((uint) numberOfSamples, dataFormat);
                m_Arb.BlockRamSegmentList.Add(memorySegment);
            }

            return result;
        }
        /// <summary>
        /// DRAM counterpart of CreateBlockRamMemorySegment, with the same success and failure
        /// behavior.
        /// </summary>
        public bool CreateDramMemorySegment(ref MemorySegment memorySegment, ulong numberOfSamples, ArbDataFormat dataFormat, bool raw)
        {
            bool result = true;

            if (!this.QueryFreeDramSpace(numberOfSamples))
            {
                result = false;
            }
            else
            {
                memorySegment = new MemorySegment((uint) numberOfSamples, dataFormat);
                m_Arb.DramSegmentList.Add(memorySegment);
            }

            return result;
        }

        /// <summary>
        /// Writes arbData into the segment starting at sampleOffset; the offset is cast to int
        /// before it reaches the Arb.
        /// </summary>
        public void SetArbMemory(MemorySegment memorySegment, ulong sampleOffset, System.ArraySegment<Int32> arbData)
        {
            m_Arb.SetMemory<Int32>(memorySegment, (int)sampleOffset, arbData);
        }
        public void SetArbMemory(MemorySegment memorySegment, ulong sampleOffset, System.ArraySegment<double> arbData)
        {
            m_Arb.SetMemory<double>(memorySegment, (int)sampleOffset, arbData);
        }
        /// <summary>
        /// This overload also writes marker bytes and passes the encrypt flag through to the Arb.
        /// </summary>
        public void SetArbMemory(MemorySegment memorySegment, ulong sampleOffset, System.ArraySegment<double> arbData, 
            System.ArraySegment<byte> markers, bool encrypt)
        {
            m_Arb.SetMemory<double>(memorySegment, (int)sampleOffset, arbData, markers, encrypt);
        }

        /// <summary>
        /// Empties the whole block RAM segment list, not just a CW segment.
        /// </summary>
        public void ClearBlockRam()
        {
            m_Arb.BlockRamSegmentList.Clear();
        }
        /// <summary>
        /// Empties the DRAM segment list; the waveform and sequence dictionaries are not changed.
        /// </summary>
        public void ClearDram()
        {
            m_Arb.DramSegmentList.Clear();
        }

        /// <summary>
        /// Generates the integer table, then replaces all block RAM contents with one segment
        /// holding it. The memorySegment argument ends up referring to that new segment.
        /// </summary>
        public void LoadCwData(CRFSModulationType modulationType, double modulationDepth, ref MemorySegment memorySegment)
        {
            // Dual arb -> 1 addr = 2 samples (EVEN sample = Ch 0, ODD sample = Ch 1)
            // Mapped to I and Q of XB 41GHz
            ArraySegmentEx<Int32> data = GenerateWaveformData(modulationType, modulationDepth);

            // Always clear block ram when setting CW data
            ClearBlockRam();
            // Sizes the segment in addresses, one address per I/Q pair; for example, AM's 2000
            // values need 1000 addresses.
            CreateBlockRamMemorySegment(ref memorySegment, (ulong)data.Count / 2, ArbDataFormat.m_18_Bit_LeftJustified | ArbDataFormat.m_18_Bit_Mode, true);
            // The ArraySegment covers only this table's window of the pooled inner array, starting
            // at InnerLowerBound.
            this.SetArbMemory(memorySegment, 0, new ArraySegment<Int32>(data.InnerArray(), data.InnerLowerBound, data.Count));

        }

        /// <summary>
        /// Same as LoadCwData, but writes unconverted double samples in the -1 to 1 range through
        /// the double SetArbMemory overload.
        /// </summary>
        public void LoadCwDataDouble(CRFSModulationType modulationType, double modulationDepth, ref MemorySegment memorySegment)
        {
            // Dual arb -> 1 addr = 2 samples (EVEN sample = Ch 0, ODD sample = Ch 1)
            // Mapped to I and Q of XB 41GHz
            ArraySegmentEx<double> data = GenerateWaveformDataDouble(modulationType, modulationDepth);

            // Always clear block ram when setting CW data
            ClearBlockRam();
            CreateBlockRamMemorySegment(ref memorySegment, (ulong)data.Count / 2, ArbDataFormat.m_18_Bit_LeftJustified | ArbDataFormat.m_18_Bit_Mode, true);
            this.SetArbMemory(memorySegment, 0, new ArraySegment<Double>(data.InnerArray(), data.InnerLowerBound, data.Count));

        }

        /// <summary>
        /// Returns interleaved I/Q integer samples for one modulation period, or null for any
        /// modulation type not listed.
        /// </summary>
        public ArraySegmentEx<Int32> GenerateWaveformData(CRFSModulationType modulationType, double modulationDepth)
        {
            ArraySegmentEx<Int32> data = null;
            double temp;
            //
            // Dual arb -> 1 addr = 2 samples (EVEN sample = Ch 0, ODD sample = Ch 1)
            // Mapped to I and Q of XB 41GHz
            // Max 1
            // Min -1
            //
            switch (modulationType)
            {
                case CRFSModulationType.CRFSModulationTypeNone:
                    {
                        data = MemoryManager.GetSegmentInt(2);
                        for (int i = 0; i < sm_QamModulationSamples; i++ )
                        {
                            data[i * 2] = ConvertToMoonstoneSample(1.0);
                            data[(i * 2) + 1] = ConvertToMoonstoneSample(0.0);                        
                        }
                        break;
                    }
                case CRFSModulationType.CRFSModulationTypeAM:
                    {
                        data = MemoryManager.GetSegmentInt(2 * (int)sm_AmModulationSamples);
                        double m = modulationDepth / 100.0;
                        double Vmin = (1 - m) / (1 + m);
                        double Offset = (1 + Vmin) / 2;
                        double Scale = (1 - Vmin) / 2;
                        for (int i = 0; i < sm_AmModulationSamples; ++i)
                        {
                            temp = Math.Cos((i * 2 * Math.PI) / sm_AmModulationSamples);    // Vcos(wt)
                            data[i * 2] = ConvertToMoonstoneSample(temp * Scale + Offset);

                            data[(i * 2) + 1] = ConvertToMoonstoneSample(0.0);
                        }
                        break;

                    }
                case CRFSModulationType.CRFSModulationTypeFM:
                    {
                        data = MemoryManager.GetSegmentInt(2 * (int)sm_FmModulationSamples);
                        for (int i = 0; i < sm_FmModulationSamples; ++i)
                        {
                            data[i * 2] = ConvertToMoonstoneSample(1.0);
                            data[(i * 2) + 1] = ConvertToMoonstoneSample(Math.Cos((i * 2 * Math.PI) / sm_FmModulationSamples));
                        }
                        break;
                    }
                case CRFSModulationType.CRFSModulationTypePM:
                    {
                        data = MemoryManager.GetSegmentInt(2 * (int)sm_PmModulationSamples);
                        for (int i = 0; i < sm_PmModulationSamples; ++i)
                        {
                            data[i * 2] = ConvertToMoonstoneSample(1.0);
                            data[(i * 2) + 1] = ConvertToMoonstoneSample(Math.Cos((i * 2 * Math.PI) / sm_PmModulationSamples));
                        }
                        break;
                    }

            }
            return data;
        }
        /// <summary>
        /// Converts a value in the -1 to 1 range to a 24-bit signed integer left-justified in 32
        /// bits: scale by 2^23, clamp to -8388608 through 8388607, round, then shift left 8. For
        /// example, 0.5 becomes 4194304, stored as 0x40000000, and 1.0 clamps to 8388607, stored as
        /// 0x7FFFFF00.
        /// </summary>
        private int ConvertToMoonstoneSample(double sample)
        {
            const int twentyThreeBits = 1 << (24 - 1);
            double temp = Math.Min(twentyThreeBits - 1, Math.Max(-twentyThreeBits, (sample * twentyThreeBits)));

            temp = Math.Round(temp);

            return ((int)temp << 8);
        }

        /// <summary>
        /// Double counterpart of GenerateWaveformData with the same tables and no integer
        /// conversion; it also returns null for unlisted modulation types.
        /// </summary>
        private ArraySegmentEx<double> GenerateWaveformDataDouble(CRFSModulationType modulationType, double modulationDepth)
        {
            ArraySegmentEx<double> data = null;
            double temp;
            //
            // Dual arb -> 1 addr = 2 samples (EVEN sample = Ch 0, ODD sample = Ch 1)
            // Mapped to I and Q of XB 41GHz
            // Max 1
            // Min -1
            //
            switch (modulationType)
            {
                case CRFSModulationType.CRFSModulationTypeNone:
                    {
                        data = MemoryManager.GetSegmentDouble(2);
                        for (int i = 0; i < sm_QamModulationSamples; i++ )
                         {
                            data[i * 2] = 1.0;
                            data[(i * 2) + 1] = 0.0;
                        }
                        break;
                    }
                case CRFSModulationType.CRFSModulationTypeAM:
                    {
                        data = MemoryManager.GetSegmentDouble(2 * (int)sm_AmModulationSamples);
                        double m = modulationDepth / 100.0;
                        double Vmin = (1 - m) / (1 + m);
                        double Offset = (1 + Vmin) / 2;
                        double Scale = (1 - Vmin) / 2;
                        for (int i = 0; i < sm_AmModulationSamples; ++i)
                        {
                            temp = Math.Cos((i * 2 * Math.PI) / sm_AmModulationSamples);    // Vcos(wt)
                            data[i * 2] = temp * Scale + Offset;

                            data[(i * 2) + 1] = 0.0;
                        }
                        break;

                    }
                case CRFSModulationType.CRFSModulationTypeFM:
                    {
                        data = MemoryManager.GetSegmentDouble(2 * (int)sm_FmModulationSamples);
                        for (int i = 0; i < sm_FmModulationSamples; ++i)
                        {
                            data[i * 2] = 1.0;
                            data[(i * 2) + 1] = Math.Cos((i * 2 * Math.PI) / sm_FmModulationSamples);   // Vcos(wt)
                        }
                        break;
                    }
                case CRFSModulationType.CRFSModulationTypePM:
                    {
                        data = MemoryManager.GetSegmentDouble(2 * (int)sm_PmModulationSamples);
                        for (int i = 0; i < sm_PmModulationSamples; ++i)
                        {
                            data[i * 2] = 1.0;
                            data[(i * 2) + 1] = Math.Cos((i * 2 * Math.PI) / sm_PmModulationSamples);   // Vcos(wt)
                        }
                        break;
                    }

            }
            return data;
        }

        /// <summary>
        /// Replacing an existing waveform ID removes its old segment from the DRAM list, and any
        /// sequence under the same ID is dropped. The given segment is stored as passed, not
        /// allocated here.
        /// </summary>
        public void RegisterArbWaveform(string id, ulong numberOfSamples, DataType dataType,
            ArbDataFormat dataFormat, MemorySegment memorySegment)
        {
            // if it is already registered, remove it first.  This will ensure
            // we can always replace existing wforms.
            if (m_ArbWaveformManager.ContainsKey(id))
            {
                m_Arb.DramSegmentList.Remove(m_ArbWaveformManager[id].MemorySegment);
                m_ArbWaveformManager.Remove(id);
            }
            if (m_SequenceManager.ContainsKey(id))
            {
                m_SequenceManager.Remove(id);
            }
            
            // add the new one
            m_ArbWaveformManager.Add(id, new SigGenArbWaveform(id, numberOfSamples, dataType, dataFormat, memorySegment));
        }

        /// <summary>
        /// Follows the same replacement rule as RegisterArbWaveform. The records are stored as
        /// given, and their waveform IDs are not checked here.
        /// </summary>
        public void RegisterSequence(string id, List<SequenceRecord> sequenceRecords)
        {
            // if it is already registered, remove it first.  This will ensure
            // we can always replace existing wforms.
            if (m_ArbWaveformManager.ContainsKey(id))
            {
                m_Arb.DramSegmentList.Remove(m_ArbWaveformManager[id].MemorySegment);
                m_ArbWaveformManager.Remove(id);
            }
            if (m_SequenceManager.ContainsKey(id))
            {
                m_SequenceManager.Remove(id);
            }

            // add the new one
            m_SequenceManager.Add(id, new SigGenSequence(id, sequenceRecords));
        }
        /// <summary>
        /// get waveform info through its id.
        /// </summary>
        /// <param name="id">waveform id</param>
        /// <returns>waveform info or null if the id does not exist</returns>
        public SigGenArbWaveform FindArbWaveform(string id)
        {
            SigGenArbWaveform arbWform = null;

            if (m_ArbWaveformManager.ContainsKey(id))
            {
                arbWform = m_ArbWaveformManager[id];
            }

            return arbWform;
        }
        /// <summary>
        /// Returns null for an unknown ID, like FindArbWaveform.
        /// </summary>
        public SigGenSequence FindSequence(string id)
        {
            SigGenSequence sequence = null;

            if (m_SequenceManager.ContainsKey(id))
            {
                sequence = m_SequenceManager[id];
            }
            
            return sequence;
        }

        /// <summary>
        /// Returns the ID when a waveform was removed and its DRAM segment released, or null when
        /// the ID is not a waveform; DeleteAllArbWaveformsAndSequences uses the null to fall back
        /// to DeleteSequence.
        /// </summary>
        public string DeleteArbWaveform(string id)
        {
            string arbWformId = null;

            if (m_ArbWaveformManager.ContainsKey(id))
            {
                m_Arb.DramSegmentList.Remove(m_ArbWaveformManager[id].MemorySegment);
                m_ArbWaveformManager.Remove(id);

                arbWformId = id;
            }
            return arbWformId;
        }
        /// <summary>
        /// Returns the ID or null. Only the dictionary entry is removed, because sequences own no
        /// memory.
        /// </summary>
        public string DeleteSequence(string id)
        {
            string sequenceId = null;

            if (m_SequenceManager.ContainsKey(id))
            {
                m_SequenceManager.Remove(id);

                sequenceId = id;
            }
            return sequenceId;
        }
        /// <summary>
        /// Copies the IDs into an array first so that neither dictionary is changed while it is
        /// being enumerated. With nothing registered, it returns an empty array rather than null.
        /// </summary>
        public string[] DeleteAllArbWaveformsAndSequences()
        {
            string[] ids = new string[m_ArbWaveformManager.Count + m_SequenceManager.Count];

            if (ids.Length > 0)
            {
                int i = 0;
                foreach (KeyValuePair<string,SigGenArbWaveform> item in m_ArbWaveformManager)
                {
                    ids[i++] = item.Key;
                }
                foreach (KeyValuePair<string, SigGenSequence> item in m_SequenceManager)
                {
                    ids[i++] = item.Key;
                }

                for (i = 0; i < ids.Length; i++)
                {
                    if (this.DeleteArbWaveform(ids[i]) == null)
                    {
                        this.DeleteSequence(ids[i]);
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// Return a list of Arb waveforms and number of bytes used in memory.
        /// </summary>
        /// <returns>Waveform and sequence IDs with the number of bytes used, or null if memory is empty.</returns>
        public Dictionary<string, ulong> ViewCurrentMemoryContent()
        {
            Dictionary<string, ulong> waveformSizes = null;

            if (!(m_ArbWaveformManager.Count == 0 && m_SequenceManager.Count == 0))
            {
                waveformSizes = new Dictionary<string, ulong>();

                foreach (KeyValuePair<string, SigGenArbWaveform> item in m_ArbWaveformManager)
                {
                    waveformSizes.Add(item.Key, item.Value.SizeInBytes);
                }
                foreach (KeyValuePair<string, SigGenSequence> item in m_SequenceManager)
                {
                    // Sequences are listed with 0 bytes because they hold no sample memory of
                    // their own.
                    waveformSizes.Add(item.Key, 0);
                }
            }

            return waveformSizes;
        }
        #region API Support
        /// <summary>
        /// Packs the four marker flags into bits 0 to 3, with marker 1 in the lowest bit; for
        /// example, markers 1 and 3 enabled give 0x5.
        /// </summary>
        public int GetDataMarkMask(SequenceRecord rec)
        {
            int markMask = 0;

            if (rec.Marker4Enabled)
            {
                markMask += 0x0008;
            }
            if (rec.Marker3Enabled)
            {
                markMask += 0x0004;
            }
            if (rec.Marker2Enabled)
            {
                markMask += 0x0002;
            }
            if (rec.Marker1Enabled)
            {
                markMask += 0x0001;
            }

            return markMask;
        }
        #endregion
    }
}
