/*
 * Exercises the Keithley2000 driver over its text protocol: switching between volts and amps,
 * display messages cut to 12 characters, CSV logging, overflow readings reported as NaN under a
 * comma-decimal culture, and an unknown measuring function forced back to volts on reconnect.
 * Device reads a raw query through Keithley2000System so tests can check the meter's own settings.
 */
using System.Globalization;
using System.Threading;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Keithley2000;
using Xunit;

namespace BriraDex.Power.Protocol.Tests
{
    using Keithley2000 = BriraDex.Power.Protocol.Keithley2000.Keithley2000;

    public class Keithley2000Tests
    {
        // What the stand-in's input terminals see, read on its default ranges (10 V, 1 A).
        private const double Volts = 0.51235, Amps = 0.012346;

        /// <summary>
        /// The cast throws InvalidCastException if System is not a Keithley2000System; the 500 is
        /// the query's timeout argument.
        /// </summary>
        private static string Device(Keithley2000 meter, string name)
        {
            return ((Keithley2000System)meter.System).UserProtocol_GetString(name, 500);
        }

        [Fact]
        public void Job_SwitchesModesReadsMeasurementsShowsATwelveCharacterMessageAndLogsCsv()
        {
            using var dev = new DeviceUnderTest("KEITHLEY2000");
            var meter = dev.Connect<Keithley2000>();
            try
            {
                // The identity string and the default Volts mode are available when Connect
                // returns.
                Assert.Equal("KEITHLEY INSTRUMENTS INC. MODEL 2000", meter.System.SystemType);
                Assert.Equal(MeterMode.Volts, meter.Input.Mode);
                // Readings arrive by polling and are compared with exact double equality against
                // the constants above.
                DeviceUnderTest.WaitFor(() => meter.Input.Measurment == Volts, "volts reading");

                meter.Input.Mode = MeterMode.Amps;
                DeviceUnderTest.WaitFor(() => meter.Input.Measurment == Amps, "amps reading");
                // The meter reports its function in quotes, here as CURR:DC.
                Assert.Equal("\"CURR:DC\"", Device(meter, ":SENS:FUNC"));
                meter.Input.Mode = MeterMode.Volts;
                DeviceUnderTest.WaitFor(() => meter.Input.Measurment == Volts, "volts reading again");

                // The display holds 12 characters; the meter refuses longer text.
                meter.System.OnScreenMessage("VOLTAGE READING", 1500);
                // The 15-character text reaches the display cut to its first 12 characters.
                DeviceUnderTest.WaitFor(() => Device(meter, ":DISP:TEXT:DATA") == "\"VOLTAGE READ\"", "message shown");
                // STAT reads 1 while the message is shown, then goes back to 0 once the 1500 given
                // to OnScreenMessage has passed.
                Assert.Equal("1", Device(meter, ":DISP:TEXT:STAT"));
                DeviceUnderTest.WaitFor(() => Device(meter, ":DISP:TEXT:STAT") == "0", "message cleared");

                // The CSV row must have as many fields as the header.
                int columns = meter.ToCsvHeader().Split(',').Length;
                Assert.Equal(columns, meter.ToCsv().Split(',').Length);
            }
            finally
            {
                meter.Close();
            }
            Assert.Equal(ConnectionStates.Disconnected, meter.ConnectionState);
        }

        [Fact]
        public void Overflow_IsReportedAsNaNAndNumbersKeepPointDecimalsInAnyCulture()
        {
            // Ranges are sent, and readings parsed, with a point whatever the caller's culture.
            CultureInfo.DefaultThreadCurrentCulture = DeviceUnderTest.CommaDecimal();
            // The culture is set before connecting, so threads the driver starts without their own
            // culture default to comma decimals.
            using var dev = new DeviceUnderTest("KEITHLEY2000");
            var meter = dev.Connect<Keithley2000>();
            try
            {
                // The default volts range reads back as 10.
                Assert.Equal(10, meter.Input.RangeVolts);
                // 0.51235 is too large for the 0.1 range, so the overflow reading must come out as
                // NaN.
                meter.Input.RangeVolts = 0.1;
                DeviceUnderTest.WaitFor(() => double.IsNaN(meter.Input.Measurment), "overflow as NaN");
                meter.Input.RangeVolts = 1;
                // The 1 V range gives the finer reading 0.512346.
                DeviceUnderTest.WaitFor(() => meter.Input.Measurment == 0.512346, "reading on the 1 V range");
            }
            finally
            {
                meter.Close();
                // DefaultThreadCurrentCulture applies to the whole app domain, so it is reset in
                // finally to keep other tests off the comma culture.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void ModeReadBack_ForcesAnUnknownFunctionBackToVolts()
        {
            using var dev = new DeviceUnderTest("KEITHLEY2000");
            var meter = dev.Connect<Keithley2000>();
            ((Keithley2000System)meter.System).UserProtocol_SetString(":SENS:FUNC", "'RES'", 500);
            // With the function set to RES, polling returns the ohms reading 4702.81.
            DeviceUnderTest.WaitFor(() => meter.Input.Measurment == 4702.81, "ohms reading");
            meter.Close();
            // Replies carry no name: let a reading still on its way land before the port reopens,
            // or it would answer the next session's first query.
            Thread.Sleep(300);

            // The driver reopens on the same port without making a new DeviceUnderTest.
            meter.Open(dev.Port);
            try
            {
                DeviceUnderTest.WaitFor(() => meter.ConnectionState == ConnectionStates.Connected, "reconnected");
                // On reconnecting, the unknown function is replaced: the mode reads Volts and the
                // meter reports VOLT:DC.
                Assert.Equal(MeterMode.Volts, meter.Input.Mode);
                Assert.Equal("\"VOLT:DC\"", Device(meter, ":SENS:FUNC"));
                DeviceUnderTest.WaitFor(() => meter.Input.Measurment == Volts, "volts reading");
            }
            finally
            {
                meter.Close();
            }
        }
    }
}
