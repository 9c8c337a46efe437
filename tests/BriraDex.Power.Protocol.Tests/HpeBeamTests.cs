/*
 * Exercises the HPEBeam driver, which polls an ALL frame for monitors and status and an ALL2 frame
 * for health values, settings, masks and temperatures. The tests check a full job with faults and
 * CSV logging, where fields sit in both frames and that their little-endian fields are read after
 * a big-endian header, and that a value the unit has refused stays in the driver while ALL2
 * refreshes the others.
 */
using System;
using BriraDex.Power.Protocol.Core.V1;
using Xunit;

namespace BriraDex.Power.Protocol.Tests
{
    using HPEBeam = BriraDex.Power.Protocol.HPEBeam.V1.HPEBeam;
    using HPEBeam_BeamFault = BriraDex.Power.Protocol.HPEBeam.V1.HPEBeam_BeamFault;

    public class HpeBeamTests
    {
        [Fact]
        public void Job_ConnectsSetsBeamAndFilamentReadsThemBackClearsFaultsAndLogsCsv()
        {
            using var dev = new DeviceUnderTest("HPEBeam");
            var psu = dev.Connect<HPEBeam>();
            try
            {
                Assert.Equal("HPEBeam", psu.System.SystemType);
                Assert.Equal("HPEB-30-0112", psu.System.SerialNumber);
                // The board temperature arrives through polling, so it is waited for rather than
                // asserted straight after Connect.
                DeviceUnderTest.WaitFor(() => psu.System.Temperature == 36.5f, "board temperature read");
                Assert.Equal(-30000f, psu.Beam.PrimaryDemandMaxNeg);

                // A positive beam demand of 1500 reads back as a monitor of -1500, in line with
                // the negative PrimaryDemandMaxNeg.
                psu.Beam.PrimaryDemand = 1500f;
                psu.Beam.SecondaryDemand = 0.05f;
                psu.Beam.Enable = true;
                psu.Filament.PrimaryDemand = 2.5f;
                psu.Filament.Enable = true;
                DeviceUnderTest.WaitFor(() => psu.Beam.PrimaryMonitor == -1500f && psu.Beam.SecondaryMonitor == 0.05f
                                              && psu.Filament.PrimaryMonitor == 2.5f, "monitors follow demands");
                // The filament's secondary monitor is compared to 3 decimal places.
                Assert.Equal(4f, psu.Filament.SecondaryMonitor, 3);
                Assert.True(psu.System.SystemStatus.BeamOn && psu.System.SystemStatus.FilamentOn);
                Assert.True(psu.Filament.OutputStatus.On);

                // A setting changed on the unit is taken from ALL2 and not sent back.
                psu.System.UserProtocol_SetString("F.IS", "0.25", 500);
                // F.IS changed on the device becomes PrimarySlewRate, and the device still holds
                // 0.25 afterwards, so the driver did not write an older value back.
                DeviceUnderTest.WaitFor(() => psu.Filament.PrimarySlewRate == 0.25f, "filament slew from ALL2");
                Assert.Equal("0.25", psu.System.UserProtocol_GetString("F.IS", 500));

                // 00004000 in both fault keys must show as Arc on the beam and as the text "Fault:
                // Arc; " on the filament.
                psu.System.UserProtocol_SetString("B.FLT", "00004000", 500);
                psu.System.UserProtocol_SetString("F.FLT", "00004000", 500);
                DeviceUnderTest.WaitFor(() => psu.Beam.OutputFault.Arc && psu.System.SystemStatus.BeamFault
                                              && psu.Filament.OutputFault.ToFaultStr() == "Fault: Arc; ", "arcs seen");
                psu.System.ClearAllOutputFaultFlags();
                // Once cleared, ToFaultStr returns an empty string.
                DeviceUnderTest.WaitFor(() => !psu.Beam.OutputFault.Arc && psu.Filament.OutputFault.ToFaultStr() == "", "faults cleared");
                DeviceUnderTest.RebootReconnects(psu, psu.System.Reboot);

                // Each of the B, G and F outputs logs an En column followed by an EnAct column.
                string header = psu.ToCsvHeader();
                Assert.Contains(",B_En,B_EnAct,", header);
                Assert.Contains(",G_En,G_EnAct,", header);
                Assert.Contains(",F_En,F_EnAct,", header);
                int columns = header.Split(',').Length;
                // Two rows are checked, so both the first row and a later one must fill every
                // header column.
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
        public void Frames_ReadLittleEndianFieldsAfterTheBigEndianHeader()
        {
            using var dev = new DeviceUnderTest("HPEBeam");
            var psu = dev.Connect<HPEBeam>();
            try
            {
                // ALL2: health values, then settings and temperatures at their offsets.
                Assert.Equal(1u, psu.System.InterfaceType);
                // These ALL2 values are asserted with no wait, so they are already read when
                // Connect returns.
                Assert.Equal(1.85f, psu.System.SupplyCurrent);
                Assert.Equal(15.02f, psu.System.V15);
                Assert.Equal(23.91f, psu.System.V24);
                Assert.Equal(1274u, psu.System.HoursRun);
                Assert.Equal(0.3f, psu.Beam.SecondaryDemandLimit);
                Assert.Equal(41.2f, psu.Beam.Temperature);
                Assert.Equal(120u, psu.Beam.Compensation);
                Assert.Equal(38.7f, psu.Grid.Temperature);
                Assert.Equal(0.1f, psu.Filament.PrimarySlewRate);
                Assert.Equal(44.9f, psu.Filament.Temperature);

                // The masks and range written on the device must appear through ALL2.
                psu.System.UserProtocol_SetString("G.MASK", "00000800", 500);
                psu.System.UserProtocol_SetString("F.MASK", "00002000", 500);
                psu.System.UserProtocol_SetString("B.RANGE", "1", 500);
                DeviceUnderTest.WaitFor(() => psu.Grid.OutputTripMask.FanFail && psu.Filament.OutputTripMask.FilamentOpenCircuit
                                              && psu.Beam.Range, "masks and range from ALL2");

                // ALL: the grid block sits between the beam and filament blocks.
                psu.Grid.Enable = true;
                // Enabling the grid with no demand gives -150; Beam and Filament stay 0, so the
                // grid block between them does not spill into either.
                DeviceUnderTest.WaitFor(() => psu.Grid.PrimaryMonitor == -150f && psu.System.SystemStatus.GridOn, "grid monitor");
                Assert.True(psu.Grid.OutputStatus.Enable);
                Assert.Equal(0f, psu.Filament.PrimaryMonitor);
                Assert.Equal(0f, psu.Beam.PrimaryMonitor);
            }
            finally
            {
                psu.Close();
            }
        }

        [Fact]
        public void Poll_KeepsAValueNotYetTakenByTheUnitWhileAll2ReadsTheOthers()
        {
            using var dev = new DeviceUnderTest("HPEBeam");
            var psu = dev.Connect<HPEBeam>();
            try
            {
                // The unit refuses a limit above 150 % of B.IMAX, so the value stays unsent.
                psu.Beam.SecondaryDemandLimit = 0.5f;
                // The trip mask is built from the raw word 0x4000, which the driver sends as
                // 00004000.
                psu.Beam.OutputTripMask = new HPEBeam_BeamFault(0x4000u);
                DeviceUnderTest.WaitFor(() => psu.System.UserProtocol_GetString("B.MASK", 500) == "00004000", "mask sent");
                psu.System.UserProtocol_SetString("B.IS", "0.07", 500);
                // Waiting for B.IS through ALL2 shows at least one ALL2 read has run since the
                // limit was set.
                DeviceUnderTest.WaitFor(() => psu.Beam.SecondarySlewRate == 0.07f, "slew from ALL2");

                // The driver still holds 0.5 while the device keeps 0.3, so an unsent value is not
                // overwritten by the ALL2 read.
                Assert.Equal(0.5f, psu.Beam.SecondaryDemandLimit);
                Assert.Equal("0.3", psu.System.UserProtocol_GetString("B.ILIMIT", 500));
                Assert.True(psu.Beam.OutputTripMask.Arc);
            }
            finally
            {
                psu.Close();
            }
        }
    }
}
