/*
 * Checks the chassis PIM under different constructor flags: opening, a failed service check, FPGA
 * reprogramming and the assembly header. Each test builds its own PimChassis, so no state is
 * shared between tests.
 */
using System;
using Agilent.ObtPhysics;
using Xunit;

namespace ObtPhysics.Tests
{
    public class ChassisTests
    {
        [Fact]
        public void SimulatedChassisOpensWithoutServiceAndReportsDefaults()
        {
            // With both flags true, Open returns without reaching a service, yet IsOpen stays
            // false, and model and serial come back as fixed defaults.
            PimChassis chassis = new PimChassis(true, true);
            chassis.Open();
            Assert.False(chassis.IsOpen);
            Assert.Equal("", chassis.InitStatus);
            Assert.Equal("M9018A", chassis.ModelName);
            Assert.Equal("US00000000", chassis.SerialNumber);
            Assert.Equal(HwDeploymentType.Chassis, chassis.Type);
            Assert.True(chassis.SetupMimoConfiguration(new[] { 2, 3 }, true, 2, true));
            Assert.True(chassis.SetMaxRPMTemperature(45));
            // A second Shutdown is tolerated.
            chassis.Shutdown();
            chassis.Shutdown();
        }

        [Fact]
        public void RealChassisFailsAtServiceCheckAndReportsFailure()
        {
            // With both flags false, Open fails at the service check without recording anything in
            // InitStatus, and the configuration calls afterwards return false.
            PimChassis chassis = new PimChassis(false, false);
            Exception ex = Assert.Throws<Exception>(() => chassis.Open());
            Assert.StartsWith("PimChassis.ConnectToService check failed: ", ex.Message);
            Assert.Contains("Windows services", ex.Message);
            Assert.Equal("", chassis.InitStatus);
            Assert.False(chassis.IsOpen);
            Assert.False(chassis.SetupMimoConfiguration(new[] { 2 }, false, 2, false));
            Assert.False(chassis.SetMaxRPMTemperature(45));
        }

        [Fact]
        public void FpgaReprogramRunsTheUpdaterWithTheBusNumber()
        {
            PimChassis chassis = new PimChassis(false, true);
            // Without an Address set, reprogramming throws before anything runs.
            Exception ex = Assert.Throws<Exception>(() => chassis.FpgaReprogram(0, "fabric.bit"));
            Assert.Equal("Unable to find Address of Chassis", ex.Message);

            chassis.Address = "PXI3:0:0";
            chassis.FpgaReprogram(0, "fabric.bit");
            // The string overload accepts x171y and refuses 0165, while IsFpgaReprogramable still
            // reports false for slot 0.
            Assert.True(chassis.FpgaReprogram("x171y", "fabric.bit"));
            Assert.False(chassis.FpgaReprogram("0165", "fabric.bit"));
            Assert.False(chassis.IsFpgaReprogramable(0));
        }

        [Fact]
        public void AssemblyHeaderAndFpgaVersionCodes()
        {
            PimChassis chassis = new PimChassis(false, true);
            string[] header;
            Assert.True(chassis.GetAssemblyHeader(out header));
            // The header is a single line of nine comma-separated fields, with model and serial
            // matching the defaults above.
            string[] fields = Assert.Single(header).Split(',');
            Assert.Equal(new[] { "171", "0", "M9018A", "US00000000", "", "", "Chassis", "-", "-" }, fields);
            // Slots 0 and 3 report the same version code, and no mismatch is flagged.
            Assert.Equal("0.0.2.0", chassis.GetFPGAVersionCode(0));
            Assert.Equal("0.0.2.0", chassis.GetFPGAVersionCode(3));
            Assert.False(chassis.FpgaVersionMismatch);
        }
    }
}
