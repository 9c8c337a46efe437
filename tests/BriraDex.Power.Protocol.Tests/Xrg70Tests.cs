/*
 * Runs the XRG70 driver against a simulated unit from DeviceUnderTest. Each fact connects, sets
 * demands or enables, and uses WaitFor until the polled read-backs reflect them. It then checks
 * the raw values the unit holds through UserProtocol_GetString, along with the scaled monitors and
 * status flags. Each fact closes the connection in finally, so it is closed even when an assertion
 * throws; the theory decodes status words with no connection at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.XRG70.V1;
using Xunit;

namespace BriraDex.Power.Protocol.Tests
{
    using XRG70 = BriraDex.Power.Protocol.XRG70.V1.XRG70;

    public class Xrg70Tests
    {
        [Fact]
        public void Job_HvOnBeamAndFilamentDemandsReadBackScaledResetAndCsv()
        {
            using var dev = new DeviceUnderTest("XRG70");
            var psu = dev.Connect<XRG70>();
            var debug = new List<string>();
            // Messages are collected under a lock, and the check at the end reads the list under
            // the same lock.
            psu.DebugMessage += m => { lock (debug) debug.Add(m); };
            try
            {
                Assert.Equal("XRG70 60kV-70W", psu.System.SystemType);

                // 30 kV is 2047.5 counts of 60 kV / 4095, sent as 800; the monitor reads 2048 counts back.
                psu.Beam.PrimaryDemand = 30000f;
                psu.Beam.Enable = true;
                psu.Filament.PrimaryDemand = 1.75f;
                psu.Filament.Enable = true;
                DeviceUnderTest.WaitFor(() => psu.Beam.OutputStatus.On && psu.Filament.PrimaryMonitor > 0, "HV and filament on");
                Assert.Equal("800", psu.System.UserProtocol_GetString("A", 500));
                Assert.Equal(2048f, psu.Beam.PrimaryMonitorRaw);
                // 2048 counts × 60000 / 4095 = 30007.326 V.
                Assert.Equal(30007.326f, psu.Beam.PrimaryMonitor, 2);
                // 2048 counts of 3.5 A full scale: 2048 × 3.5 / 4095 = 1.750427 A.
                Assert.Equal(1.750427f, psu.Filament.PrimaryMonitor, 5);
                Assert.Equal(2.998779f, psu.Filament.SecondaryMonitor, 5);  // 1228 counts of 10 V
                Assert.True(psu.System.SystemStatus.HvEnable && psu.System.SystemStatus.FilEnable);

                psu.System.ResetOutputs();
                // The header fixes the column count, and both rows after the reset must match it.
                int columns = psu.ToCsvHeader().Split(',').Length;
                Assert.Equal(columns, psu.ToCsv().Split(',').Length);     // the outputs' warning row
                Assert.Equal(columns, psu.ToCsv().Split(',').Length);

                psu.Beam.Enable = false;
                DeviceUnderTest.WaitFor(() => !psu.System.SystemStatus.HvOn && psu.Beam.PrimaryMonitor == 0, "HV off");
                // Any debug message starting with "Poll:" logged at any point in the run fails the
                // test.
                lock (debug) Assert.DoesNotContain(debug, m => m.StartsWith("Poll:"));
            }
            finally
            {
                psu.Close();
            }
            Assert.Equal(ConnectionStates.Disconnected, psu.ConnectionState);
        }

        [Fact]
        public void Scaling_DemandsClampToFullScaleAndCountsReadBackInUnits()
        {
            using var dev = new DeviceUnderTest("XRG70");
            var psu = dev.Connect<XRG70>();
            try
            {
                psu.Beam.PrimaryDemand = 75000f;            // above 60 kV: sent as FFF
                psu.Beam.SecondaryDemand = 0.0006f;         // half of 1.2 mA: 800
                psu.Beam.PrimarySlewRate = 1000f;           // 60000 / (0.05 * 1000) = 1200 = 4B0
                psu.Filament.PrimaryDemandStandby = 0.875f; // 1023.75 counts of 3.5 A: 400
                psu.Beam.Enable = true;
                // Thresholds rather than exact values are used here, and the exact read-backs are
                // asserted once they are reached.
                DeviceUnderTest.WaitFor(() => psu.Beam.PrimaryDemandActual > 59000f && psu.Filament.PrimaryDemandStandbyActual > 0.8f
                                              && psu.Beam.SecondaryMonitor > 0, "read-backs");
                // FFF is 4095 counts, exactly full scale, so the clamped 75 kV demand reads back
                // as 60000.
                Assert.Equal(60000f, psu.Beam.PrimaryDemandActual, 1);
                Assert.Equal("4B0", psu.System.UserProtocol_GetString("U", 500));
                Assert.Equal(2048f, psu.Beam.SecondaryMonitorRaw);
                // 2048 counts × 0.0012 A / 4095 = 0.00060015 A.
                Assert.Equal(0.0006001f, psu.Beam.SecondaryMonitor, 7);
                Assert.Equal(0.875214f, psu.Filament.PrimaryDemandStandbyActual, 5);    // 1024 counts

                psu.Beam.PrimarySlewRate = 0f;              // the slowest rate: FFF
                DeviceUnderTest.WaitFor(() => psu.System.UserProtocol_GetString("U", 500) == "FFF", "zero slew sent");
            }
            finally
            {
                psu.Close();
            }
        }

        [Fact]
        public void FilamentEnable_IsActiveLowOnTheWireAndInTheStatusReadAtConnect()
        {
            using var dev = new DeviceUnderTest("XRG70");
            var psu = dev.Connect<XRG70>();
            // "0" on the wire means enabled, because the line is active low.
            psu.System.UserProtocol_SetString("E", "0", 500);  // enabled at the unit, not through the library
            psu.Close();

            // A second connection to the same device has to pick up that enable from the status it
            // reads at connect.
            var again = dev.Connect<XRG70>();
            try
            {
                Assert.True(again.Filament.Enable);
                again.Filament.Enable = false;
                DeviceUnderTest.WaitFor(() => !again.System.SystemStatus.FilEnable, "filament disabled");
                // Disabling writes "1", the inactive level.
                Assert.Equal("1", again.System.UserProtocol_GetString("E", 500));
                again.Filament.Enable = true;
                DeviceUnderTest.WaitFor(() => again.System.SystemStatus.FilOn, "filament enabled");
                Assert.Equal("0", again.System.UserProtocol_GetString("E", 500));
            }
            finally
            {
                again.Close();
            }
        }

        /// <summary>
        /// The two words are bitwise complements (0x0C10 | 0xF3EF = 0xFFFF), so every bit is set in
        /// exactly one row.
        /// </summary>
        [Theory]
        [InlineData(0x0C10u, true)]     // only the active-high bits set (interlock, fil on, HV on): every flag raised
        [InlineData(0xF3EFu, false)]    // every other bit set: no flag raised
        public void SystemStatus_DecodesActiveLowAndActiveHighBits(uint raw, bool raised)
        {
            var status = new XRG70_SystemStatus(raw);
            // Every public bool property is checked by reflection, so any added flag must follow
            // the same polarity split or one row fails.
            foreach (var flag in typeof(XRG70_SystemStatus).GetProperties().Where(p => p.PropertyType == typeof(bool)))
            {
                Assert.True(raised == (bool)flag.GetValue(status), flag.Name);
            }
        }
    }
}
