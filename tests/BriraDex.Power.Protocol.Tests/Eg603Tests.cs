/*
 * Exercises the EG603 driver, which reads each value on its own rather than from one frame, so its
 * waits cover every value being checked. Wire casts the driver's System to EG603System so that
 * tests can read and write raw device keys directly. The tests cover a full job with CSV logging,
 * module versions read again after a reset, and internal sensors that follow the TEMP fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriraDex.Power.Protocol.Core.V1;
using Xunit;

namespace BriraDex.Power.Protocol.Tests
{
    using EG603 = BriraDex.Power.Protocol.EG603.V1.EG603;
    using EG603System = BriraDex.Power.Protocol.EG603.V1.EG603System;

    public class Eg603Tests
    {
        /// <summary>Talks to the stand-in over the supply's own link, as a service tool would.</summary>
        private static EG603System Wire(EG603 psu)
        {
            // The cast throws InvalidCastException if System is not an EG603System.
            return (EG603System)psu.System;
        }

        [Fact]
        public void Job_ConnectsSetsDemandsReadsThemBackClearsFaultsAndLogsCsv()
        {
            using var dev = new DeviceUnderTest("EG603");
            var psu = dev.Connect<EG603>();
            try
            {
                // Type, serial number and the Accelerator limit are available as soon as Connect
                // returns.
                Assert.Equal("EG603", psu.System.SystemType);
                Assert.Equal("EG603-0212", psu.System.SerialNumber);
                Assert.Equal(30000f, psu.Accelerator.PrimaryDemandMaxPos);

                // This row is taken before any demand is set and, as noted, carries the warnings;
                // it must still fill every header column.
                int columns = psu.ToCsvHeader().Split(',').Length;
                Assert.Equal(columns, psu.ToCsv().Split(',').Length);   // the first row, with the warnings

                psu.Accelerator.PrimaryDemand = 1500f;
                psu.Accelerator.Enable = true;
                psu.Filament.PrimaryDemand = 1.5f;
                psu.Filament.Enable = true;
                psu.System.SerialNumber = "EG603-0999";
                // Each value is read on its own, so all of them are waited for.
                DeviceUnderTest.WaitFor(() => psu.Accelerator.PrimaryMonitor == 1500f && psu.Filament.PrimaryMonitor == 1.5f
                                              && Math.Abs(psu.Filament.SecondaryMonitor - 2.25f) < 1e-3
                                              && psu.System.SystemStatus.AcceleratorOn && psu.System.SystemStatus.FilamentOn, "monitors follow demands");
                // The Extractor was never enabled, so its monitor stays 0 and its status reads
                // off.
                Assert.Equal(0f, psu.Extractor.PrimaryMonitor);
                Assert.False(psu.System.SystemStatus.ExtractorOn);
                // The serial number set through the property is checked on the device's SER key.
                Assert.Equal("EG603-0999", Wire(psu).GetString("SER", 500));

                // Writing 0100 into S.FLT must set the Suppressor's Temperature fault and the
                // system Fault flag.
                Wire(psu).SetString("S.FLT", "0100", 500);
                DeviceUnderTest.WaitFor(() => psu.Suppressor.Faults.Temperature && psu.System.SystemStatus.Fault, "fault seen");
                psu.System.ClearAllOutputFaultFlags();
                DeviceUnderTest.WaitFor(() => !psu.Suppressor.Faults.Temperature, "fault cleared");

                // The column count taken before the reboot must still match rows written after the
                // reconnect.
                DeviceUnderTest.RebootReconnects(psu, psu.System.Reboot);
                Assert.Equal(columns, psu.ToCsv().Split(',').Length);
            }
            finally
            {
                psu.Close();
            }
            Assert.Equal(ConnectionStates.Disconnected, psu.ConnectionState);
        }

        [Fact]
        public void ModuleVersions_GroundedThenFloatingFromSwver_AndReadAgainAfterReset()
        {
            using var dev = new DeviceUnderTest("EG603");
            var psu = dev.Connect<EG603>();
            // The list only records changes made after Connect, and it is locked because the event
            // may fire away from the test thread.
            var states = new List<ConnectionStates>();
            psu.ConnectionStateChange += s => { lock (states) states.Add(s); };
            try
            {
                // Versions are formatted as Name=Version, grounded module first, then floating.
                Assert.Equal(new[] { "GROUNDED=3.2.0", "FLOATING=3.1.8" }, psu.System.ModuleVersions.Select(m => m.ToString()));

                // A unit with no floating module replies one field; SWVER is read on connecting.
                Wire(psu).SetString("SWVER", "3.3.0", 500);
                // ResetOutputs makes the driver reconnect; the wait expects exactly Connecting
                // then Connected, which shows SWVER is read again on the way.
                psu.System.ResetOutputs();
                DeviceUnderTest.WaitFor(() => { lock (states) return states.SequenceEqual(new[] { ConnectionStates.Connecting, ConnectionStates.Connected }); }, "reconnect");
                // Assert.Single fails unless exactly one module is reported, and returns that one.
                ModuleVersion only = Assert.Single(psu.System.ModuleVersions);
                Assert.Equal(("GROUNDED", "3.3.0"), (only.Name, only.Version));
            }
            finally
            {
                psu.Close();
            }
        }

        [Fact]
        public void InternalSensors_FollowTempFieldsInOrder()
        {
            using var dev = new DeviceUnderTest("EG603");
            var psu = dev.Connect<EG603>();
            try
            {
                // Sensor names and values follow the order of the TEMP fields: ground first, then
                // the floating one.
                Assert.Equal(new[] { ("Temp GND", 35.2f), ("Temp FLT", 33.8f) }, psu.System.InternalSensors.Select(s => (s.Name, s.Value)));

                Wire(psu).SetString("TEMP", "41.5|38.25", 500);
                // Waiting on the last value shows the whole TEMP reply was reparsed, and the first
                // value is then checked alongside it.
                DeviceUnderTest.WaitFor(() => psu.System.InternalSensors.Last().Value == 38.25f, "sensors refreshed");
                Assert.Equal(41.5f, psu.System.InternalSensors.First().Value);
                // The CSV writes the sensors with two decimals, so 41.5 becomes 41.50.
                Assert.Contains(",41.50,38.25,", psu.ToCsv());
            }
            finally
            {
                psu.Close();
            }
        }
    }
}
