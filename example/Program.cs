// The host's part, short: reads an AppConfig XML file and, for each transceiver group, does what
// the measurement host does with it.
using System;
using System.IO;
using System.Xml.Serialization;
using Agilent.ObtPhysics.ModuleDriver;
using Agilent.SAPhysics;

namespace Agilent.ObtPhysics.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument, the AppConfig path, is accepted. Any other count prints the
            // usage and exits with 2, the only non-zero code Main returns.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example <AppConfig.xml>");
                return 2;
            }
            AppConfig config;
            // The using block closes the file as soon as deserialization ends. XmlSerializer
            // reports a malformed file as an InvalidOperationException, and nothing here catches
            // it, so Main stops at that point.
            using (FileStream file = File.OpenRead(args[0]))
            {
                config = (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(file);
            }
            // This is read once and handed to every valid group below, so all groups get the same
            // MIMO values.
            MimoConfig mimo = PimB2ModuleUtility.GetMimoConfig();
            foreach (B2Config group in config.HwConfigs)
            {
                string configError;
                // An invalid group is still reported, and its chassis and reference are still
                // opened and shut down. Only the source and receiver block below depends on valid.
                bool valid = group.ValidateConfiguration(out configError);
                Console.WriteLine("Group {0}: simulated {1}, configuration {2}", group, group.IsSimulated, valid ? "OK" : configError);
                PimChassis chassis = new PimChassis(group.CommonHwControlInstance, group.IsSimulated);
                // Only the chassis open is guarded. On failure its InitStatus is printed and
                // continue skips the rest of the group, so none of that group's other PIMs is
                // created. Exceptions from the later calls are not caught in this method.
                try
                {
                    chassis.Open();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  chassis: Open failed: {0} (InitStatus \"{1}\")", ex.Message, chassis.InitStatus);
                    continue;
                }
                chassis.SetMaxRPMTemperature(group.MaxRPMTemperature);
                PrintPim("chassis", chassis, chassis);
                Console.WriteLine("  chassis: InitStatus \"{0}\"", chassis.InitStatus);

                PimM9300aReference reference = new PimM9300aReference(group.M9300A, true, group.IsSimulated);
                reference.Open();
                reference.Initialize();
                Console.WriteLine("  reference: InitStatus {0}, SetupStatus {1}", reference.InitStatus, reference.SetupStatus);
                PrintPim("reference", reference, reference);
                // The container is passed by ref, so GetCapabilities can fill it or put another in
                // its place. The values printed are those the variable holds afterward.
                HWCapabilitiesContainer capabilities = new HWCapabilitiesContainer();
                reference.GetCapabilities(ref capabilities, new HWConstructInfo());
                Console.WriteLine("  reference capabilities: sources {0}, external {1} Hz to {2} Hz",
                    string.Join(" ", capabilities.FreqRefCapabilities.RefFreqSource),
                    capabilities.FreqRefCapabilities.MinExtRefFreq, capabilities.FreqRefCapabilities.MaxExtRefFreq);

                if (valid)
                {
                    PimB2Receiver receiver;
                    PimB2Source source;
                    PimB2ModuleUtility.CreatePimB2Modules(group.M9430AR, group.M9430AS, group.DriverOptions, group.IsSimulated, out receiver, out source);
                    // The MIMO flag and latencies are set before the source and receiver are
                    // opened and initialized.
                    HandOverMimoConfig(mimo, reference, source, receiver);
                    source.Open();
                    source.Initialize();
                    receiver.Open();
                    receiver.Initialize();
                    // From here on, each ReferenceStatusChange the reference raises calls both
                    // handlers, the source's first.
                    reference.ReferenceStatusChange += source.ReferenceStatusChangedHandler;
                    reference.ReferenceStatusChange += receiver.ReferenceStatusChangedHandler;
                    PrintPim("source", source, source);
                    PrintPim("receiver", receiver, receiver);
                    HWCapabilitiesContainer sourceCaps = new HWCapabilitiesContainer();
                    // Unlike the reference's empty HWConstructInfo, this one carries the module's
                    // model name.
                    source.GetCapabilities(ref sourceCaps, new HWConstructInfo { InstrumentModelNumber = source.ModelName });
                    Console.WriteLine("  source capabilities: ARB memory {0} bytes, list sequence {1}",
                        sourceCaps.InternalSourceCapabilities.SourceArbMemorySizeBytes, sourceCaps.InternalSourceCapabilities.SourceListSequence);
                    HWCapabilitiesContainer receiverCaps = new HWCapabilitiesContainer();
                    receiver.GetCapabilities(ref receiverCaps, new HWConstructInfo { InstrumentModelNumber = receiver.ModelName });
                    // Each DIF is printed as its name and its maximum IF bandwidth, and the
                    // entries are joined by spaces. For example, a DIF named X with MaxIFBw
                    // 40000000 gives "X 40000000 Hz".
                    Console.WriteLine("  receiver capabilities: {0} Hz to {1} Hz, IF bandwidths {2}", receiverCaps.MinFreq, receiverCaps.MaxFreq,
                        string.Join(" ", Array.ConvertAll(receiverCaps.DifCapabilitiesContainer(), dif => dif.Name + " " + dif.MaxIFBw + " Hz")));

                    // Source and receiver are shut down before ClearPimB2Modules. The reference
                    // and chassis follow outside the if, so they are shut down for invalid groups
                    // too.
                    source.Shutdown();
                    receiver.Shutdown();
                    PimB2ModuleUtility.ClearPimB2Modules();
                }
                reference.Shutdown();
                chassis.Shutdown();
            }
            // Main returns 0 even when a group was invalid or its chassis failed to open. Those
            // cases show only in the printed lines.
            return 0;
        }

        /// <summary>
        /// Sets the MIMO settings file's values on the PIMs of one group and prints what it set.
        /// </summary>
        public static void HandOverMimoConfig(MimoConfig mimo, PimM9300aReference reference, PimB2Source source, PimB2Receiver receiver)
        {
            // All three PIMs get the same MIMO flag, while the source and receiver each get their
            // own latency.
            reference.IsMimoSupported = mimo.MIMOModeFlag;
            source.IsMimoSupported = mimo.MIMOModeFlag;
            receiver.IsMimoSupported = mimo.MIMOModeFlag;
            source.SyncMultipleChassisLatency = mimo.MultipleChassisSourceLatency;
            receiver.SyncMultipleChassisLatency = mimo.MultipleChassisReceiverLatency;
            // The latencies printed are read back from the PIMs, so the line shows what they hold
            // after the assignments.
            Console.WriteLine("  MIMO settings: IsMimoSupported {0}, source latency {1} s, receiver latency {2} s",
                mimo.MIMOModeFlag, source.SyncMultipleChassisLatency, receiver.SyncMultipleChassisLatency);
        }

        /// <summary>
        /// The same object arrives both as a PimObject and as an IPimDiagAccess. GetAssemblyHeader
        /// fills header through its out parameter. Each header line is then printed under the PIM's
        /// name, after the model and serial line.
        /// </summary>
        private static void PrintPim(string name, PimObject pim, IPimDiagAccess diag)
        {
            string[] header;
            diag.GetAssemblyHeader(out header);
            Console.WriteLine("  {0}: {1} {2}", name, pim.ModelName, pim.SerialNumber);
            foreach (string line in header)
                Console.WriteLine("  {0} header: {1}", name, line);
        }
    }
}
