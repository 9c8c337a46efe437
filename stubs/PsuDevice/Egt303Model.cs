// Stand-in for the EGT303 supply (src/EGT303/V1): a plain stand-in, a table of parameters with
// believable start values, no canned replies. Voltage outputs B, G1, G2, G3 and current outputs
// F1, H, the GND/FD modules, calibration constants and the binary ALL frame (revision A).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PsuDevice
{
    [Model("EGT303")]
    public sealed class Egt303Model : SimplePsuModel
    {
        /// <summary>
        /// Prefix, primary/secondary quantity letter (V or I), maximum, slew, secondary monitor per
        /// unit of demand, enable bit in STAT (the "on" bit is the next one up). Order = ALL frame order.
        /// </summary>
        static readonly (string P, string Q, string S, double Max, double Slew, double SecScale, uint StatBit)[] Outputs =
        {
            ("B", "V", "I", 30000, 500, 1e-9, 0x001),
            ("G1", "V", "I", 10000, 200, 2e-9, 0x010),
            ("G2", "V", "I", 600, 50, 1e-7, 0x040),
            ("G3", "V", "I", 1500, 100, 1e-9, 0x100),
            ("F1", "I", "V", 0.01, 0.001, 120, 0x400),
            ("H", "I", "V", 3, 0.1, 1.5, 0x004),
        };

        /// <summary>Calibration names (Output_EGT303.CalMessages) and this unit's factory values.</summary>
        static readonly string[] Cal = { "PDAC", "PADC", "RFB", "SADC" };
        static readonly double[] CalDefaults = { 2.5, 26180.5, 0, -1.2, 0.00012512, 0, 0, 0, 0, 0.8, 0.0032198, 0 };

        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Dictionary<string, string> savedCal = new Dictionary<string, string>();

        public Egt303Model()
        {
            Add("SYSTYPE", Kind.Text, "EGT303");
            Add("PROTOCOL", Kind.Text, "1");
            Add("SYSVER", Kind.Text, "2");
            Add("SER", Kind.Text, "EGT303-0112", true);
            Add("PASSWORD", Kind.Text, "", true);
            Add("STAT", Kind.Register, "0000");
            foreach ((string m, string ver, double temp, double v24) in new[] { ("GND", "1.8.2", 34.6, 24.02), ("FD", "1.8.2", 36.1, 23.91) })
            {
                Add(m + ".SWVER", Kind.Text, ver);
                Add(m + ".TEMP", temp);
                Add(m + ".V24", v24);
            }

            foreach (var o in Outputs)
            {
                string x = o.P + ".";
                Add(x + "EN", Kind.Bool, "0", true);
                Add(x + o.Q + "D", 0, true);
                Add(x + o.Q + "S", o.Slew, true);
                Add(x + "WF", 0, true);
                Add(x + "WD", 0, true);
                Add(x + o.Q + "MAX", o.Max);
                Add(x + o.Q + "A", 0);
                Add(x + o.Q + "M", 0);
                Add(x + o.S + "M", 0);
                Add(x + "ST", Kind.Register, "0000");
                Add(x + "FLT", Kind.Register, "0000", true);   // settable so a test can inject a fault for CLEAR
                for (int i = 0; i < 12; i++)
                {
                    Add(CalKey(x, i), CalDefaults[i], true);
                    savedCal[CalKey(x, i)] = Table[CalKey(x, i)];
                }
                Command(x + "CAL_SAVE", () => CopyCal(x, Table, savedCal));
                Command(x + "CAL_LOAD", () => CopyCal(x, savedCal, Table));
                Command(x + "CAL_DEFAULT", () => Enumerable.Range(0, 12).ToList().ForEach(i => Table[CalKey(x, i)] = Text(CalDefaults[i])));

                // Actual and primary monitor follow the demand while enabled; the secondary is
                // proportional (load current from voltage, voltage from current).
                Follow(x + o.Q + "A", x + o.Q + "D", x + "EN");
                Follow(x + o.Q + "M", x + o.Q + "D", x + "EN");
                Follow(x + o.S + "M", x + o.Q + "D", x + "EN", o.SecScale);
                // Output status (EGT303_OutputStatus.cs): bit 0 enable, 1 on, 5 wobble, 13 fault.
                Bit(x + "ST", 0x0001, x + "EN");
                Bit(x + "ST", 0x0002, x + "EN");
                Bit(x + "ST", 0x0020, () => On(x + "EN") && On(x + "WD") && On(x + "WF"));
                Bit(x + "ST", 0x2000, x + "FLT");
                // System status: this output's enable/on pair.
                Bit("STAT", o.StatBit | o.StatBit << 1, x + "EN");
            }
            Bit("STAT", 0x8000, () => Array.Exists(Outputs, o => On(o.P + ".FLT")));
            Frame("ALL", All);
        }

        static string CalKey(string x, int i)
        {
            return x + "CAL_" + Cal[i / 3] + "_" + new[] { "C", "X1", "X2" }[i % 3];
        }

        static void CopyCal(string x, Dictionary<string, string> from, Dictionary<string, string> to)
        {
            for (int i = 0; i < 12; i++)
            {
                to[CalKey(x, i)] = from[CalKey(x, i)];
            }
        }

        /// <summary>
        /// EGT303Unit_WithPollableInterface.ReadBackProtocol1: u16 timestamp (ms), revision 'A',
        /// u16 system status, then per output u16 status, u16 faults, f32 actual, f32 primary
        /// monitor, f32 secondary monitor (101 bytes).
        /// </summary>
        byte[] All()
        {
            FrameWriter f = new FrameWriter().U16((uint)clock.ElapsedMilliseconds).Byte((byte)'A').U16(Reg("STAT"));
            foreach (var o in Outputs)
            {
                string x = o.P + ".";
                f.U16(Reg(x + "ST")).U16(Reg(x + "FLT")).F32(Num(x + o.Q + "A")).F32(Num(x + o.Q + "M")).F32(Num(x + o.S + "M"));
            }
            return f.ToArray();
        }
    }
}
