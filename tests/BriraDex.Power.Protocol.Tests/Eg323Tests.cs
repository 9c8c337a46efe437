/*
 * Exercises the EG323 driver against the device that DeviceUnderTest provides. Each test connects,
 * writes demands or raw device keys, then waits for the polled monitors and status to catch up
 * before asserting. A finally block closes the driver, so a failing assertion still releases the
 * connection. The first test runs a whole job, from identity checks through a refused demand, a
 * reboot and CSV logging. The second switches the ALL frame revision on the device and checks that
 * each output still reads its own block. The third covers calibration writes, flash reloads and
 * the timeouts raised once the device stops answering.
 */
using System;
using System.Linq;
using System.Threading;
using BriraDex.Power.Protocol.Core.V1;
using Xunit;

namespace BriraDex.Power.Protocol.Tests
{
    using EG323 = BriraDex.Power.Protocol.EG323.V1.EG323;
    using IOutput_EG323 = BriraDex.Power.Protocol.EG323.V1.IOutput_EG323;

    public class Eg323Tests
    {
        [Fact]
        public void Job_ConnectsSetsTwoOutputsReportsARefusedDemandAndLogsCsv()
        {
            // The using declaration disposes the device when the method ends, after the finally
            // block has already closed the driver.
            using var dev = new DeviceUnderTest("EG323");
            var psu = dev.Connect<EG323>();
            int refused = 0;
            // DebugMessage can be raised away from the test thread, so the count of messages
            // quoting 'E2' is bumped with Interlocked and later read with Volatile.Read.
            psu.DebugMessage += m => { if (m.Contains("'E2'")) Interlocked.Increment(ref refused); };
            try
            {
                // These are asserted straight after Connect with no wait, so identity and limits
                // must already be filled in when Connect returns.
                Assert.Equal("EG323-21", psu.System.SystemType);
                Assert.Equal(2u, psu.Grounded.Variant);
                Assert.Equal(20000f, psu.Beam.PrimaryDemandMaxPos);
                Assert.Equal(-2000f, psu.Suppressor.PrimaryDemandMaxNeg);

                psu.Beam.PrimaryDemand = 1234.5f;
                psu.Beam.Enable = true;
                psu.Filament.PrimaryDemand = 1.8f;
                psu.Filament.Enable = true;
                // Monitors change through polling, not through the setters, so the test waits
                // instead of asserting at once; exact float equality means each monitor must come
                // back as the very float that was written.
                DeviceUnderTest.WaitFor(() => psu.Beam.PrimaryMonitor == 1234.5f && psu.Filament.PrimaryMonitor == 1.8f, "monitors follow demands");
                Assert.True(psu.System.SystemStatus.BeamEnable && psu.System.SystemStatus.FilamentEnable);
                // Reading the raw key B.VD from the device shows the demand arrived as the text
                // 1234.5.
                Assert.Equal("1234.5", psu.System.UserProtocol_GetString("B.VD", 500));

                // Beyond the beam's maximum: the unit refuses, the poll reports it and stays connected.
                psu.Beam.PrimaryDemand = 25000f;
                // 25000 is above the 20000 PrimaryDemandMaxPos asserted earlier; the wait ends as
                // soon as one 'E2' message has been counted.
                DeviceUnderTest.WaitFor(() => Volatile.Read(ref refused) > 0, "refusal reported");
                // A refused demand must not drop the connection.
                Assert.Equal(ConnectionStates.Connected, psu.ConnectionState);
                // A later in-range demand is still applied, so the refusal does not stall the
                // demand path.
                psu.Beam.PrimaryDemand = 1500f;
                DeviceUnderTest.WaitFor(() => psu.Beam.PrimaryMonitor == 1500f, "next demand taken");

                // RebootReconnects receives Reboot as the action to run; the CSV checks that
                // follow run on the reconnected driver.
                DeviceUnderTest.RebootReconnects(psu, psu.System.Reboot);
                // Header and row must split into the same number of fields, or logged values would
                // sit under the wrong columns.
                int columns = psu.ToCsvHeader().Split(',').Length;
                Assert.Equal(columns, psu.ToCsv().Split(',').Length);
            }
            finally
            {
                psu.Close();
            }
            // Close must leave the driver Disconnected; this is checked outside the try block.
            Assert.Equal(ConnectionStates.Disconnected, psu.ConnectionState);
        }

        [Fact]
        public void AllFrame_RevisionsDCAndBPutEachBlockInItsOwnOutput()
        {
            using var dev = new DeviceUnderTest("EG323");
            var psu = dev.Connect<EG323>();
            try
            {
                (IOutput_EG323 Output, float Demand)[] set =
                {
                    (psu.Beam, 1000f), (psu.Extractor, 2000f), (psu.Anode, 3000f), (psu.Suppressor, -400f), (psu.Filament, 1.5f),
                };
                foreach (var s in set)
                {
                    s.Output.PrimaryDemand = s.Demand;
                    s.Output.Enable = true;
                }
                // ALLREV is not set here, so the device's starting revision is in use; the wait's
                // label names it revision D.
                DeviceUnderTest.WaitFor(() => set.All(s => s.Output.PrimaryMonitor == s.Demand), "rev D monitors");

                // Revision C swaps Anode and Extractor; new values show the frames are decoded.
                psu.System.UserProtocol_SetString("ALLREV", "C", 500);
                // Only Anode and Extractor get new values; Suppressor and Filament are also
                // checked at their old values, so a block shifted by the swap would show up.
                psu.Anode.PrimaryDemand = 3100f;
                psu.Extractor.PrimaryDemand = 2100f;
                DeviceUnderTest.WaitFor(() => psu.Anode.PrimaryMonitor == 3100f && psu.Extractor.PrimaryMonitor == 2100f
                                              && psu.Suppressor.PrimaryMonitor == -400f && psu.Filament.PrimaryMonitor == 1.5f, "rev C monitors");

                // Revision B has no Anode block: Suppressor and Filament move up one.
                psu.System.UserProtocol_SetString("ALLREV", "B", 500);
                // Anode is disabled once the device sends revision B frames, since that revision
                // carries no Anode block.
                psu.Anode.Enable = false;
                psu.Suppressor.PrimaryDemand = -500f;
                psu.Filament.PrimaryDemand = 1.7f;
                DeviceUnderTest.WaitFor(() => psu.Suppressor.PrimaryMonitor == -500f && psu.Filament.PrimaryMonitor == 1.7f
                                              && psu.Extractor.PrimaryMonitor == 2100f, "rev B monitors");
                // After the 300 pause, Anode still holds its last revision C value, which shows
                // revision B decoding writes nothing into it.
                Thread.Sleep(300);
                Assert.Equal(3100f, psu.Anode.PrimaryMonitor);   // no longer refreshed
            }
            finally
            {
                psu.Close();
            }
        }

        [Fact]
        public void Calibration_CallsReachTheDeviceAndOnlyTheStoredOnesSurviveALoad()
        {
            using var dev = new DeviceUnderTest("EG323");
            var psu = dev.Connect<EG323>();
            try
            {
                // Index 1 of the Extractor's calibration starts at 655.35 on this device.
                Assert.Equal(655.35f, psu.Extractor.GetCalibration()[1]);

                // All 12 entries start as NaN so that only index 1 is written; the assert further
                // down shows NaN entries leave the unit's own value.
                float[] cal = Enumerable.Repeat(float.NaN, 12).ToArray();
                cal[1] = 700f;
                // With the store option false, 700 reaches the working value only, as the
                // E.CAL_PDAC_X1 read confirms.
                psu.Extractor.SetCalibration_WithStoreOption(cal, false);
                Assert.Equal("700", psu.System.UserProtocol_GetString("E.CAL_PDAC_X1", 500));
                // Loading from flash brings back 655.35, so the unstored 700 is lost.
                psu.Extractor.SetCalibrationLoadFromFlash();
                Assert.Equal("655.35", psu.System.UserProtocol_GetString("E.CAL_PDAC_X1", 500));

                cal[1] = 710f;
                // Plain SetCalibration stores the table, so 710 survives the reload that follows.
                psu.Extractor.SetCalibration(cal);
                psu.Extractor.SetCalibrationLoadFromFlash();
                float[] read = psu.Extractor.GetCalibration();
                Assert.Equal(710f, read[1]);
                Assert.Equal(0.000011920931f, read[4]);   // NaN entries leave the unit's value
                // The Beam table is unchanged, so the Extractor's writes only touched keys with
                // the E prefix.
                Assert.Equal(655.35f, psu.Beam.GetCalibration()[1]);   // the prefix picks the output

                // New-build defaults put index 1 back to 655.35.
                psu.Extractor.SetCalibrationNewBuildDefault();
                Assert.Equal("655.35", psu.System.UserProtocol_GetString("E.CAL_PDAC_X1", 500));

                // Failures reach the caller: a short array, and commands the unit never answers.
                Assert.Throws<IndexOutOfRangeException>(() => psu.Extractor.SetCalibration(new[] { float.NaN }));
                // Disposing the device before the driver closes leaves the next commands
                // unanswered, so each one must throw the protocol's TimeoutException instead of
                // failing silently.
                dev.Dispose();
                Assert.Throws<Core.FennovanProtocol.TimeoutException>(() => psu.Extractor.SetCalibrationLoadFromFlash());
                Assert.Throws<Core.FennovanProtocol.TimeoutException>(() => psu.Extractor.SetCalibrationNewBuildDefault());
            }
            finally
            {
                psu.Close();
            }
        }
    }
}
