/*
 * Integration tests for the EG303 supply class against a simulated EG303 on a socat
 * pseudo-terminal. Each test starts its own device and connects through the supply's polling
 * thread. It changes demands or raw parameters, then uses WaitFor until the polled monitors, fault
 * flags or status show the change, since these values change asynchronously. Every test closes the
 * supply in finally, and DeviceUnderTest stops the device when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using BriraDex.Power.Protocol.Core.V1;
using Xunit;

namespace BriraDex.Power.Protocol.Tests
{
    using EG303 = BriraDex.Power.Protocol.EG303.V1.EG303;

    public class Eg303Tests
    {
        [Fact]
        public void Job_ConnectsSetsADemandReadsItBackClearsFaultsAndLogsCsv()
        {
            using var dev = new DeviceUnderTest("EG303");
            var psu = dev.Connect<EG303>();
            try
            {
                Assert.Equal("EG303-22", psu.System.SystemType);
                Assert.Equal(30000f, psu.Beam.PrimaryDemandMaxPos);

                psu.Beam.PrimaryDemand = 1234.5f;
                psu.Beam.Enable = true;
                // The monitor is polled until it equals the demand exactly; 1234.5 is exactly
                // representable as a float, so == can match.
                DeviceUnderTest.WaitFor(() => psu.Beam.PrimaryMonitor == 1234.5f, "beam monitor follows demand");
                Assert.True(psu.System.SystemStatus.BeamEnable);
                // The raw parameter read returns the text form "1234.5".
                Assert.Equal("1234.5", psu.System.UserProtocol_GetString("B.VD", 500));

                // Writing "0100" to E.FLT on the device sets Extractor's Temperature flag, which
                // ClearAllOutputFaultFlags must then clear.
                psu.System.UserProtocol_SetString("E.FLT", "0100", 500);
                DeviceUnderTest.WaitFor(() => psu.Extractor.Faults.Temperature, "fault seen");
                psu.System.ClearAllOutputFaultFlags();
                DeviceUnderTest.WaitFor(() => !psu.Extractor.Faults.Temperature, "fault cleared");

                // A calibration array shorter than twelve entries reaches the caller as an error.
                Assert.Throws<IndexOutOfRangeException>(() => psu.Beam.SetCalibration_WithStoreOption(new[] { float.NaN }, true));

                int columns = psu.ToCsvHeader().Split(',').Length;
                // ToCsv is called twice to check that repeated rows keep the header's column
                // count.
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
        public void AllFrame_RevisionsDAndBDecodeIntoTheRightOutputs()
        {
            using var dev = new DeviceUnderTest("EG303");
            var psu = dev.Connect<EG303>();
            try
            {
                psu.Reference.PrimaryDemand = 300f;
                psu.Reference.Enable = true;
                psu.Suppressor.PrimaryDemand = -400f;
                psu.Suppressor.Enable = true;
                psu.Filament.PrimaryDemand = 1.5f;
                psu.Filament.Enable = true;
                DeviceUnderTest.WaitFor(() => psu.Filament.PrimaryMonitor == 1.5f && psu.Reference.PrimaryMonitor == 300f
                                              && psu.Suppressor.PrimaryMonitor == -400f, "rev D monitors");
                // Extractor was never given a demand, so its monitor stays 0.
                Assert.Equal(0f, psu.Extractor.PrimaryMonitor);
                Assert.Equal(2.25f, psu.Filament.SecondaryMonitor, 3);

                // Revision B has no Reference block: the blocks after Extractor move up one.
                psu.System.UserProtocol_SetString("ALLREV", "B", 500);
                psu.Reference.Enable = false;
                // The pauses let several poll cycles pass before the checks.
                Thread.Sleep(300);
                DeviceUnderTest.WaitFor(() => psu.Suppressor.PrimaryMonitor == -400f && psu.Filament.PrimaryMonitor == 1.5f, "rev B monitors");
                Thread.Sleep(300);
                Assert.Equal(300f, psu.Reference.PrimaryMonitor);   // no longer refreshed
            }
            finally
            {
                psu.Close();
            }
        }

        [Fact]
        public void Connect_LeavesTheFloatingModuleAloneWhileTheInterlockIsOpen()
        {
            using var dev = new DeviceUnderTest("EG303");
            var psu = dev.Connect<EG303>();
            Assert.Equal("2.3.7", psu.Floating.SoftwareVersion);
            // "0400" in STAT makes the next connection report the chamber interlock as open.
            psu.System.UserProtocol_SetString("STAT", "0400", 500);
            psu.Close();

            var again = dev.Connect<EG303>();
            try
            {
                Assert.True(again.System.SystemStatus.ChamberInterlockOpen);
                // With the interlock open, the new connection leaves Floating's version unread,
                // while Grounded is still read.
                Assert.Equal("unknown", again.Floating.SoftwareVersion);
                Assert.Equal("2.4.1", again.Grounded.SoftwareVersion);
            }
            finally
            {
                again.Close();
            }
        }

        [Fact]
        public void ResetAndReboot_MakeTheUnitReconnect()
        {
            using var dev = new DeviceUnderTest("EG303");
            var psu = dev.Connect<EG303>();
            var states = new List<ConnectionStates>();
            psu.ConnectionStateChange += s => { lock (states) states.Add(s); };
            try
            {
                // The serial number is changed on the device first, so the reconnect after
                // ResetOutputs must read it again.
                psu.System.UserProtocol_SetString("SER", "NEW-SERIAL", 500);
                psu.System.ResetOutputs();
                // States are collected only after connecting, so exactly one Connecting and one
                // Connected must follow the reset.
                DeviceUnderTest.WaitFor(() => { lock (states) return states.SequenceEqual(new[] { ConnectionStates.Connecting, ConnectionStates.Connected }); }, "reconnect");
                Assert.Equal("NEW-SERIAL", psu.System.SerialNumber);
                // Reboot must also cause a Connecting and then a return to Connected.
                DeviceUnderTest.RebootReconnects(psu, psu.System.Reboot);
            }
            finally
            {
                psu.Close();
            }
        }
    }
}
