/*
 * Exercises the source PIM's waveform handling on a simulated transceiver, and checks the results
 * both through the PIM's own calls and by reading the source module's ARB memory directly. The
 * constructor gives each test a fresh module pair and Dispose clears it, so no waveform, sequence
 * or catalogue entry carries over between tests. Chunk builds test data from a fixed linear
 * formula, so every sample read back can be predicted. Memory use is checked at eight bytes per
 * sample throughout: reserving N samples takes 8N free bytes, and deleting them returns those
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.ModularInstruments.M9214.MoonstoneAPI;
using Agilent.ModularInstruments.Receiver;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using Agilent.Physics;
using Agilent.SAPhysics.CRFSArbMemoryConfigure;
using HADS.SigGen;
using Xunit;

namespace ObtPhysics.Tests
{
    /// <summary>
    /// The source PIM's ARB memory (segments loaded in chunks, sequences) and the module's waveform
    /// catalogue, playback, generated waveforms and licence slots, on the simulated transceiver.
    /// </summary>
    public class ArbTests : IDisposable
    {
        private PimB2Receiver m_receiver;
        private PimB2Source m_source;

        public ArbTests()
        {
            // Clearing first removes any modules left registered, so CreatePimB2Modules builds a
            // new simulated pair; the source is then opened and initialized before any test
            // touches its ARB memory.
            PimB2ModuleUtility.ClearPimB2Modules();
            PimB2ModuleUtility.CreatePimB2Modules("PXI0::10-0.0::INSTR", "PXI0::11-0.0::INSTR", "Simulate=true", true, out m_receiver, out m_source);
            m_source.Open();
            m_source.Initialize();
        }

        public void Dispose()
        {
            // Shutdown also ends the PIM's signal-generation monitor thread.
            m_source.Shutdown();
            PimB2ModuleUtility.ClearPimB2Modules();
        }

        /// <summary>
        /// Module and Memory read through the static TransceiverObject, so they see the transceiver
        /// built by the current test's constructor; Memory is the ARB of baseband channel 0, where
        /// the tests expect every loaded segment to land.
        /// </summary>
        private static SourceModule Module
        {
            get { return PimB2ModuleUtility.TransceiverObject.SourceModule; }
        }

        private static Arb Memory
        {
            get { return Module.BBG.Channels[0].Arb; }
        }

        // Sample n of the test waveform: I = 100 n - 5000, Q = -I.
        private static short I(int n)
        {
            // For n from 0 to 99 this runs from -5000 to 4900, inside the short range; for example
            // I(0) = -5000 and Q(0) = 5000.
            return (short)(100 * n - 5000);
        }

        /// <summary>Samples first to first+count-1 as big-endian 16-bit I/Q, marker n % 16.</summary>
        private static CRFSArbMemoryConfigureParameters Chunk(string id, int first, int count)
        {
            var bytes = new List<byte>();
            foreach (int n in Enumerable.Range(first, count))
            {
                bytes.AddRange(new[] { (byte)(I(n) >> 8), (byte)I(n), (byte)(-I(n) >> 8), (byte)-I(n) });
            }
            // NumberOfSamples here is this chunk's count, not the waveform's declared length,
            // which Register sets separately.
            return new CRFSArbMemoryConfigureParameters
            {
                ID = id, DataType = DataType.ArbWaveform, NumberOfSamples = (ulong)count, WaveformData = bytes.ToArray(),
                MarkerData = Enumerable.Range(first, count).Select(n => (byte)(n % 16)).ToArray(),
            };
        }

        private static CRFSArbMemoryConfigureParameters Register(string id, ulong samples)
        {
            // A register request carries no data; it only reserves space for the declared number
            // of samples under the ID.
            return new CRFSArbMemoryConfigureParameters { ID = id, DataType = DataType.ArbWaveform, NumberOfSamples = samples };
        }

        [Fact]
        public void ArbMemoryLoadsChunksAndHeldBackSamplesArriveIntact()
        {
            ulong free = m_source.GetFreeBytesInArbMemory();
            Assert.True(m_source.InitiateArbWaveform(Register("wave", 100)));
            // Registering 100 samples takes 800 bytes, eight per sample, before any data is
            // loaded.
            Assert.Equal(free - 800, m_source.GetFreeBytesInArbMemory());

            // A 10-sample chunk loads 8 and holds 2 back for the next, which then loads 12.
            ulong[] loaded = Enumerable.Range(0, 10).Select(c => m_source.LoadArb(Chunk("wave", 10 * c, 10))).ToArray();
            // LoadArb returns the running total loaded for the ID; the tenth chunk brings it to
            // the declared 100, so nothing is left held back.
            Assert.Equal(new ulong[] { 8, 20, 28, 40, 48, 60, 68, 80, 88, 100 }, loaded);

            MemorySegment segment = Memory.DramSegmentList.Segments.Single();
            double[] iq = Memory.GetMemory<double>(segment);
            Assert.Equal(Enumerable.Range(0, 100).SelectMany(n => new[] { I(n) / 32768.0, -I(n) / 32768.0 }), iq);
            Assert.Equal(Enumerable.Range(0, 100).Select(n => (byte)(n % 16)), Memory.GetMarkers(segment));
        }

        [Fact]
        public void ArbChunkIsCutAtTheDeclaredLengthAndAnExactChunkLoadsWhole()
        {
            m_source.InitiateArbWaveform(Register("wave", 14));
            // A chunk exactly as long as the declared length loads in full, with nothing held
            // back.
            Assert.Equal(14UL, m_source.LoadArb(Chunk("wave", 0, 14)));
            // Registering the same ID again with 6 samples replaces the earlier entry, since
            // Single below would fail on two segments; the 10-sample chunk is then cut to its
            // first 6.
            m_source.InitiateArbWaveform(Register("wave", 6));
            Assert.Equal(6UL, m_source.LoadArb(Chunk("wave", 0, 10)));
            Assert.Equal(Enumerable.Range(0, 6).SelectMany(n => new[] { I(n) / 32768.0, -I(n) / 32768.0 }),
                Memory.GetMemory<double>(Memory.DramSegmentList.Segments.Single()));
        }

        [Fact]
        public void ArbMemoryKeepsWaveformsAndSequencesUntilDeleted()
        {
            ulong free = m_source.GetFreeBytesInArbMemory();
            m_source.InitiateArbWaveform(Register("a", 100));
            m_source.InitiateArbWaveform(Register("b", 50));
            var records = new List<SequenceRecord> { new SequenceRecord { ID = "a", Repetitions = 2 }, new SequenceRecord { ID = "b", Repetitions = 1 } };
            Assert.True(m_source.InitiateArbWaveform(new CRFSArbMemoryConfigureParameters { ID = "seq", DataType = DataType.Sequence, SequenceData = records }));

            Assert.True(m_source.ContainsArb("seq"));
            // Sizes are 8 bytes per sample, 100 × 8 = 800 and 50 × 8 = 400, while the sequence
            // only refers to its waveforms and takes no space.
            Assert.Equal(new Dictionary<string, ulong> { { "a", 800 }, { "b", 400 }, { "seq", 0 } }, m_source.ViewCurrentMemoryContent());
            Assert.Equal(free - 1200, m_source.GetFreeBytesInArbMemory());

            Assert.True(m_source.DeleteArb("b"));
            Assert.False(m_source.ContainsArb("b"));
            // Deleting an ID that is already gone reports false rather than throwing.
            Assert.False(m_source.DeleteArb("b"));
            Assert.Equal(free - 800, m_source.GetFreeBytesInArbMemory());
            // DeleteAllArb returns the IDs it removed, here in registration order, and afterwards
            // the content view is null rather than empty.
            Assert.Equal(new[] { "a", "seq" }, m_source.DeleteAllArb());
            Assert.Equal(free, m_source.GetFreeBytesInArbMemory());
            Assert.Null(m_source.ViewCurrentMemoryContent());
        }

        [Fact]
        public void ArbWaveformLargerThanTheFreeMemoryIsRefused()
        {
            ulong freeSamples = m_source.GetFreeBytesInArbMemory() / 8;
            // One sample beyond the free space is refused and leaves nothing registered, while the
            // exact fit succeeds and uses every free byte.
            Assert.False(m_source.InitiateArbWaveform(Register("big", freeSamples + 1)));
            Assert.False(m_source.ContainsArb("big"));
            Assert.True(m_source.InitiateArbWaveform(Register("big", freeSamples)));
            Assert.Equal(0UL, m_source.GetFreeBytesInArbMemory());
        }

        [Fact]
        public void CatalogueKeepsDoublesFloatsAndShortsWithTheirInformation()
        {
            long available, allocated, largest;
            m_source.CheckAvailableMemory(out available, out allocated, out largest);
            // The catalogue counts I/Q pairs: four doubles make 2 samples, two floats make 1 and
            // six shorts make 3, so 6 samples at 8 bytes each give the 48 bytes checked below.
            m_source.LoadArbDoubles("d", new[] { 0.5, -0.5, 0.25, 0 }, 100e6, 0.7, 0.9);
            m_source.LoadArbFloats("f", new[] { 0.5f, -0.5f }, 50e6, 0.8, 1.0);
            m_source.LoadArbShorts("s", new short[] { 16384, -16384, 0, 0, 8192, 0 }, 25e6, 0.6, 0.5);

            double rate = 0, rms = 0, scale = 0;
            m_source.ArbInformation("s", ref rate, ref rms, ref scale);
            Assert.Equal(new[] { 25e6, 0.6, 0.5 }, new[] { rate, rms, scale });
            m_source.EditArbInformation("s", 10e6, 0.5, 0.4);
            m_source.ArbInformation("s", ref rate, ref rms, ref scale);
            Assert.Equal(new[] { 10e6, 0.5, 0.4 }, new[] { rate, rms, scale });
            // Each line reads ID, samples, sample rate, RMS and scale, with s showing its edited
            // values.
            Assert.Equal("d,2,100000000,0.7,0.9|f,1,50000000,0.8,1|s,3,10000000,0.5,0.4|",
                m_source.GetCatalogContents().Replace(Environment.NewLine, "|"));

            long nowAvailable, nowAllocated;
            m_source.CheckAvailableMemory(out nowAvailable, out nowAllocated, out largest);
            Assert.Equal(new[] { available - 48, allocated + 48 }, new[] { nowAvailable, nowAllocated });
            m_source.RemoveArb("f");
            Assert.DoesNotContain("f,", m_source.GetCatalogContents());
            // Clearing the catalogue empties it and returns all 48 bytes to available memory.
            m_source.ClearModulationCatalog();
            Assert.Equal("", m_source.GetCatalogContents());
            m_source.CheckAvailableMemory(out nowAvailable, out nowAllocated, out largest);
            Assert.Equal(new[] { available, allocated }, new[] { nowAvailable, nowAllocated });
        }

        [Fact]
        public void PlayStartsTheNamedWaveformOrSequenceAndStops()
        {
            // 2000 doubles are 1000 samples, 10 us at 100 MHz; after PlayArbSubSet,
            // PlayingWaveform still names the same waveform.
            m_source.LoadArbDoubles("pulse", new double[2000], 100e6, 1, 1);
            m_source.PlayArb("pulse", StartTriggerType.None);
            Assert.Equal("pulse", Module.PlayingWaveform);
            Assert.True(Module.IsPlaying);
            m_source.PlayArbSubSet("pulse", 5e-6, StartTriggerType.None);
            Assert.Equal("pulse", Module.PlayingWaveform);

            // The generated sequence is catalogued as Sequence, and PlaySequence then starts it by
            // that name.
            m_source.GeneratePulseArbSequence("pulse", 0, 0.5, false);
            m_source.PlaySequence("Sequence");
            Assert.Equal("Sequence", Module.PlayingWaveform);
            m_source.PlayArbStop();
            Assert.Null(Module.PlayingWaveform);
            Assert.False(Module.IsPlaying);
        }

        [Fact]
        public void PowerRampRisesFromTheMinimumToTheMaximumAndFallsBack()
        {
            // 1 us at 100 MHz gives 100 samples, which are 200 interleaved values.
            m_source.GeneratePowerRampArb("ramp", -20, 0, 1e-6, 100e6);

            double[] iq = Memory.GetMemory<double>(Memory.DramSegmentList.Segments.Single());
            Assert.Equal(200, iq.Length);
            Func<double, double> amplitude = dB => Math.Sqrt(2) / 2 * Math.Pow(10, dB / 20);
            Assert.Equal(amplitude(-20), iq[0], 12);
            Assert.Equal(amplitude(-20 + 10 * 0.4), iq[20], 12);
            Assert.Equal(iq[20], iq[21]);
            Assert.Equal(amplitude(0), iq[100], 12);
            // Sample 50 peaks at 0 dB and the fall then loses 0.4 dB a sample, which puts sample
            // 99 (value 198) at -19.6 dB.
            Assert.Equal(amplitude(-0.4 * 49), iq[198], 12);
            // The ramp is catalogued with an RMS of 1 and a scale of 0.9.
            Assert.StartsWith("ramp,100,100000000,1,0.9", m_source.GetCatalogContents());
        }

        [Fact]
        public void PulseSequenceIsBuiltAtTheWaveformsSampleRateAndAlignedTo10MHz()
        {
            m_source.LoadArbDoubles("pulse", new double[2000], 100e6, 1, 1);
            // 1000 samples (10 us) with 1 us lead at a duty cycle of 10 / 39.935: 2893 trailing
            // samples, rounded so the total is a whole number of 100 ns periods.
            m_source.GeneratePulseArbSequence("pulse", 1e-6, 1e-5 / 3.9935e-5, true);

            double rate = 0, rms = 0, scale = 0;
            m_source.ArbInformation("TrailingZeros", ref rate, ref rms, ref scale);
            // The zero waveforms take the pulse waveform's 100 MHz rate.
            Assert.Equal(100e6, rate);
            string[] catalogue = m_source.GetCatalogContents().Split(Environment.NewLine);
            // At 100 MHz the 1 us lead is 100 samples and the trailing part is 2890, so the
            // sequence totals 100 + 1000 + 2890 = 3990 samples, a multiple of 10.
            Assert.Contains("LeadingZeros,100,100000000,1,1", catalogue);
            Assert.Contains("TrailingZeros,2890,100000000,1,1", catalogue);
            Assert.Contains("Sequence,3990", catalogue);

            // At a duty cycle of 0.99 the period is about 1010 samples, too short to hold the
            // 1000-sample pulse plus the 100-sample lead, and the call throws.
            Exception ex = Assert.Throws<Exception>(() => m_source.GeneratePulseArbSequence("pulse", 1e-6, 0.99, false));
            Assert.StartsWith("Pulse Arb setting error", ex.Message);
        }

        [Fact]
        public void SlotsAreRefusedWithoutAWaveformLicence()
        {
            // Without a licence every slot write throws, while ReadSlot still answers and reports
            // the slot as Unlicensed.
            Assert.Throws<InvalidOperationException>(() => m_source.LockSlot(1));
            Assert.Throws<InvalidOperationException>(() => m_source.UpdateSlot(1, "file.wfm", "id"));
            Assert.Throws<InvalidOperationException>(() => m_source.RestoreSlot(1, "/tmp"));
            string status, time, file, identifier;
            m_source.ReadSlot(1, out status, out time, out file, out identifier);
            Assert.Equal("Unlicensed", status);
            Assert.Equal("No waveform licence is installed.", m_source.Summary());
        }
    }
}
