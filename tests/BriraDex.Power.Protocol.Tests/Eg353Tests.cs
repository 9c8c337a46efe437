/*
 * Exercises the EG353 driver: a full job with demands, serial number, an injected fault and CSV
 * logging; a theory that checks which poll path each model uses; and a loop over three ALL frame
 * revisions. Each test connects through DeviceUnderTest, waits for polled values instead of
 * asserting straight after a write, and closes the driver in a finally block.
 */
using System;
using System.Threading;
using BriraDex.Power.Protocol.Core.V1;
using Xunit;

namespace BriraDex.Power.Protocol.Tests
{
    using EG353 = BriraDex.Power.Protocol.EG353.V1.EG353;

    public class Eg353Tests
    {
        [Fact]
        public void Job_ConnectsSetsDemandsReadsThemBackClearsFaultsAndLogsCsv()
        {
            using var dev = new DeviceUnderTest("EG353");
            var psu = dev.Connect<EG353>();
            try
            {
                // Asserted with no wait, so type, limits and Grounded temperature are all
                // available once Connect returns.
                Assert.Equal("EG353-30", psu.System.SystemType);
                Assert.Equal(30000f, psu.Beam.PrimaryDemandMaxPos);
                Assert.Equal(-3000f, psu.Suppressor.PrimaryDemandMaxNeg);
                Assert.Equal(36.1f, psu.Grounded.Temperature);

                psu.Beam.PrimaryDemand = 1234.5f;
                psu.Beam.Enable = true;
                psu.Filament.PrimaryDemand = 1.5f;
                psu.Filament.Enable = true;
                // The serial number is written through the property; the read of the SER key
                // further down confirms it reached the device.
                psu.System.SerialNumber = "EG353-30-0999";
                DeviceUnderTest.WaitFor(() => psu.Beam.PrimaryMonitor == 1234.5f && psu.Filament.PrimaryMonitor == 1.5f, "monitors follow demands");
                Assert.True(psu.System.SystemStatus.BeamEnable && psu.System.SystemStatus.FilamentOn);
                Assert.True(psu.Filament.OutputStatus.Enable);
                // The filament demand is held on the device under the key F.ID.
                Assert.Equal("1.5", psu.System.UserProtocol_GetString("F.ID", 500));
                Assert.Equal("EG353-30-0999", psu.System.UserProtocol_GetString("SER", 500));

                // Writing 0100 into E.FLT on the device must surface as the Extractor's
                // Temperature fault and the system Fault flag, so fault words are picked up by
                // polling.
                psu.System.UserProtocol_SetString("E.FLT", "0100", 500);
                DeviceUnderTest.WaitFor(() => psu.Extractor.Faults.Temperature && psu.System.SystemStatus.Fault, "fault seen");
                // Clearing goes through the driver, and the poll must then report the cleared
                // word.
                psu.System.ClearAllOutputFaultFlags();
                DeviceUnderTest.WaitFor(() => !psu.Extractor.Faults.Temperature, "fault cleared");

                // After the reboot and reconnect, the CSV row must still fill every header column.
                DeviceUnderTest.RebootReconnects(psu, psu.System.Reboot);
                int columns = psu.ToCsvHeader().Split(',').Length;
                Assert.Equal(columns, psu.ToCsv().Split(',').Length);
            }
            finally
            {
                psu.Close();
            }
            Assert.Equal(ConnectionStates.Disconnected, psu.ConnectionState);
        }

        /// <summary>
        /// PROTOCOL 2 reads every output from the ALL frame; any other value reads one key at a time
        /// and, with the chamber interlock open, only the grounded beam output.
        /// </summary>
        [Theory]
        [InlineData("EG353", true)]
        [InlineData("EG353-P1", false)]
        public void Protocol_ChoosesThePollPath(string model, bool frameRead)
        {
            // Each InlineData row pairs a model name with whether its outputs are expected to be
            // read from the ALL frame.
            using var dev = new DeviceUnderTest(model);
            var psu = dev.Connect<EG353>();
            try
            {
                // STAT 0400 opens the chamber interlock, as the next wait confirms.
                psu.System.UserProtocol_SetString("STAT", "0400", 500);
                DeviceUnderTest.WaitFor(() => psu.System.SystemStatus.ChamberInterlockOpen, "interlock open");
                psu.Beam.PrimaryDemand = 800f;
                psu.Beam.Enable = true;
                psu.Filament.PrimaryDemand = 2f;
                psu.Filament.Enable = true;
                // The beam monitor updates on both paths, so waiting on it shows polling is
                // running before the filament is checked.
                DeviceUnderTest.WaitFor(() => psu.Beam.PrimaryMonitor == 800f, "beam monitor");
                // After 300 more, the filament monitor reads 2 on the frame path; on the key path
                // it stays 0, because with the interlock open only the beam output is read.
                Thread.Sleep(300);
                Assert.Equal(frameRead ? 2f : 0f, psu.Filament.PrimaryMonitor);
                Assert.Equal(frameRead, psu.Filament.OutputStatus.On);
            }
            finally
            {
                psu.Close();
            }
        }

        /// <summary>
        /// Revision C steps over 16 bytes after the beam block, A has 24-byte blocks, B 16-byte
        /// ones; each must land every reading in its own output.
        /// </summary>
        [Fact]
        public void AllFrame_RevisionsCAAndBDecodeIntoTheRightOutputs()
        {
            using var dev = new DeviceUnderTest("EG353");
            var psu = dev.Connect<EG353>();
            try
            {
                // The chained assignment enables all four outputs once, and they stay enabled
                // across every revision.
                psu.Beam.Enable = psu.Extractor.Enable = psu.Suppressor.Enable = psu.Filament.Enable = true;
                // k scales every demand per revision: C uses 1, A uses 2 and B uses 3, so for
                // example the beam goes 1000, 2000, 3000, and values left from an earlier revision
                // can never satisfy the wait.
                float k = 1;
                foreach (string rev in new[] { "C", "A", "B" })
                {
                    psu.System.UserProtocol_SetString("ALLREV", rev, 500);
                    psu.Beam.PrimaryDemand = 1000f * k;
                    psu.Extractor.PrimaryDemand = 2000f * k;
                    psu.Suppressor.PrimaryDemand = -300f * k;
                    psu.Filament.PrimaryDemand = 0.5f * k;
                    DeviceUnderTest.WaitFor(() => psu.Beam.PrimaryMonitor == 1000f * k && psu.Extractor.PrimaryMonitor == 2000f * k
                        && psu.Suppressor.PrimaryMonitor == -300f * k && psu.Filament.PrimaryMonitor == 0.5f * k, "rev " + rev + " monitors");
                    // Fields decoded before the filament's primary monitor, so already this frame's.
                    Assert.Equal(1000f * k, psu.Beam.PrimaryDemandActual);
                    // The secondary monitors are doubles compared to 9 decimal places: 1e-6·k for
                    // Beam and 4e-6·k for Extractor.
                    Assert.Equal(1e-6 * k, psu.Beam.SecondaryMonitor, 9);
                    Assert.Equal(4e-6 * k, psu.Extractor.SecondaryMonitor, 9);
                    // Suppressor status must read On in each revision, so the status word is taken
                    // from the right block.
                    Assert.True(psu.Suppressor.OutputStatus.On);
                    k++;
                }
            }
            finally
            {
                psu.Close();
            }
        }
    }
}
