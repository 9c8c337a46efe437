/*
 * Exercises the EGT303 driver and its six outputs: a full job with serial number and CSV logging,
 * decoding of the six-block revision A ALL frame, including per-block fault words, and calibration
 * tables set to constants. Each test connects through DeviceUnderTest, waits for polled values
 * after writing, and closes the driver in a finally block.
 */
using System;
using System.Linq;
using BriraDex.Power.Protocol.Core.V1;
using Xunit;

namespace BriraDex.Power.Protocol.Tests
{
    using EGT303 = BriraDex.Power.Protocol.EGT303.V1.EGT303;

    public class Egt303Tests
    {
        [Fact]
        public void Job_ConnectsSetsADemandReadsItBackWritesTheSerialAndLogsCsv()
        {
            using var dev = new DeviceUnderTest("EGT303");
            var psu = dev.Connect<EGT303>();
            try
            {
                Assert.Equal("EGT303", psu.System.SystemType);
                // Floating software version, grounded 24 V reading and the filament limit are all
                // filled in by the time Connect returns.
                Assert.Equal("1.8.2", psu.Floating.SoftwareVersion);
                Assert.Equal(24.02f, psu.Grounded.V24);
                Assert.Equal(3f, psu.Filament.PrimaryDemandMaxPos);

                psu.Beam.PrimaryDemand = 1234.5f;
                psu.Beam.Enable = true;
                // Once the beam monitor matches, the system and output status both report the beam
                // on, and B.VD on the device holds the demand as text.
                DeviceUnderTest.WaitFor(() => psu.Beam.PrimaryMonitor == 1234.5f, "beam monitor follows demand");
                Assert.True(psu.System.SystemStatus.BeamOn);
                Assert.True(psu.Beam.OutputStatus.On);
                Assert.Equal("1234.5", psu.System.UserProtocol_GetString("B.VD", 500));

                // The write reaches SER only some time after the setter returns, so the raw key is
                // polled until it matches.
                psu.System.SerialNumber = "EGT303-0999";
                DeviceUnderTest.WaitFor(() => psu.System.UserProtocol_GetString("SER", 500) == "EGT303-0999", "serial number sent");
                DeviceUnderTest.RebootReconnects(psu, psu.System.Reboot);

                // The first row of each output is a warning line: it too must fill its columns.
                int columns = psu.ToCsvHeader().Split(',').Length;
                // The first row is a warning line and the second a normal one; both must have as
                // many fields as the header.
                Assert.Equal(columns, psu.ToCsv().Split(',').Length);
                Assert.Equal(columns, psu.ToCsv().Split(',').Length);
            }
            finally
            {
                psu.Close();
            }
            Assert.Equal(ConnectionStates.Disconnected, psu.ConnectionState);
        }

        [Fact]
        public void AllFrame_RevisionADecodesSixBlocksIntoTheRightOutputs()
        {
            using var dev = new DeviceUnderTest("EGT303");
            var psu = dev.Connect<EGT303>();
            try
            {
                // Distinct demands are set in Outputs order, so any block decoded into another
                // output shows a wrong value.
                var demands = new[] { 1000f, 2000f, 300f, 400f, 0.005f, 2.5f };
                for (int i = 0; i < 6; i++)
                {
                    psu.Outputs[i].PrimaryDemand = demands[i];
                    psu.Outputs[i].Enable = true;
                }
                // Each monitor must equal its own demand.
                DeviceUnderTest.WaitFor(() => Enumerable.Range(0, 6).All(i => psu.Outputs[i].PrimaryMonitor == demands[i]), "six monitors");
                // G1's PrimaryDemandActual equals demands[1], which ties Outputs[1] to G1.
                Assert.Equal(2000f, psu.G1.PrimaryDemandActual);
                // Secondary monitors are compared to 4 or 7 decimal places instead of exactly.
                Assert.Equal(3.75f, psu.Filament.SecondaryMonitor, 4);   // filament volts, the last block
                Assert.Equal(0.6f, psu.F1.SecondaryMonitor, 4);
                Assert.Equal(3e-5f, psu.G2.SecondaryMonitor, 7);
                var stat = psu.System.SystemStatus;
                // All six per-output on bits must be set in the system status.
                Assert.True(stat.BeamOn && stat.G1_On && stat.G2_On && stat.G3_On && stat.F1_On && stat.FilamentOn);

                // A fault word lands in its own block only, after that block's status word.
                psu.System.UserProtocol_SetString("G3.FLT", "0100", 500);
                // Writing 0100 to G3.FLT must set G3's Temperature fault, its status Fault bit and
                // the system Fault.
                DeviceUnderTest.WaitFor(() => psu.G3.Faults.Temperature, "G3 fault seen");
                Assert.True(psu.G3.OutputStatus.Fault);
                Assert.True(psu.System.SystemStatus.Fault);
                // The neighbouring G2 and F1 must stay clear, which shows the fault word is read
                // from G3's block only.
                Assert.False(psu.G2.Faults.Temperature || psu.F1.Faults.Temperature || psu.G2.OutputStatus.Fault);
                psu.System.ClearAllOutputFaultFlags();
                // The wait covers both the G3 flag and the system flag, so both are refreshed
                // after clearing.
                DeviceUnderTest.WaitFor(() => !psu.G3.Faults.Temperature && !psu.System.SystemStatus.Fault, "fault cleared");
            }
            finally
            {
                psu.Close();
            }
        }

        [Fact]
        public void SetCalToConstant_WritesTheOutputsTableAndSavesIt()
        {
            using var dev = new DeviceUnderTest("EGT303");
            var psu = dev.Connect<EGT303>();
            try
            {
                // The Beam table is taken as a reference before any change; it must contain no
                // NaN.
                float[] factory = psu.Beam.GetCalibration();
                Assert.DoesNotContain(float.NaN, factory);

                // G1 measures its primary with a 15-bit 4.096 V ADC and its secondary with a
                // 10-bit 3.3 V ADC.
                psu.G1.SetCalToConstant(CalibrationConstants.VOLTS, true);
                // The expected 12-entry VOLTS table for G1; it was written with store set to true.
                float[] volts = { 0f, 26214.4f, 0f, 0f, 0.000125f, 0f, 0f, 0f, 0f, 0f, 0.0032226562f, 0f };
                Assert.Equal(volts, psu.G1.GetCalibration());
                // Index 4 of the table is held on the device under the key G1.CAL_PADC_X1.
                Assert.Equal("0.000125", psu.System.UserProtocol_GetString("G1.CAL_PADC_X1", 500));
                // Changing G1 leaves the Beam table untouched.
                Assert.Equal(factory, psu.Beam.GetCalibration());

                // F1 shares the filament's 15-bit ADC and gets the same percent table.
                psu.F1.SetCalToConstant(CalibrationConstants.PERCENT, false);
                // The PERCENT table gives F1 the same value at indices 4 and 10.
                Assert.Equal(new[] { 0f, 655.35f, 0f, 0f, 0.003051851f, 0f, 0f, 0f, 0f, 0f, 0.003051851f, 0f }, psu.F1.GetCalibration());

                // New-build defaults make G1's table equal to the Beam reference taken earlier.
                psu.G1.SetCalToConstant(CalibrationConstants.NEW_BUILD_DEFAULTS, false);
                Assert.Equal(factory, psu.G1.GetCalibration());
                // Restoring from flash brings back the VOLTS table, because it was stored earlier.
                psu.G1.SetCalToConstant(CalibrationConstants.RESTORE_FROM_FLASH, false);
                Assert.Equal(volts, psu.G1.GetCalibration());
                // A table shorter than the expected 12 entries throws IndexOutOfRangeException.
                Assert.Throws<IndexOutOfRangeException>(() => psu.G1.SetCalibration_WithStoreOption(new[] { float.NaN }, true));

                // Polling runs again afterwards.
                psu.G1.PrimaryDemand = 50f;
                // G1 has to follow a new demand, which shows the calibration calls leave polling
                // running.
                psu.G1.Enable = true;
                DeviceUnderTest.WaitFor(() => psu.G1.PrimaryMonitor == 50f, "polling resumed");
            }
            finally
            {
                psu.Close();
            }
        }
    }
}
