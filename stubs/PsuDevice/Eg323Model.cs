// Stand-in for the EG323 supply (src/EG323/V1): a plain stand-in, a table of parameters with
// believable start values, no canned replies. Voltage outputs B, E, A, S and current output F
// (a demand beyond the output's maximum is refused), the GND/FD modules, calibration constants
// and the binary ALL frame (revision D, or C or B when ALLREV is set over the wire).
using System;
using System.Collections.Generic;
using System.Linq;

namespace PsuDevice
{
    [Model("EG323", "EG323-21")]
    public sealed class Eg323Model : SimplePsuModel
    {
        /// <summary>
        /// Prefix, primary/secondary quantity letter (V or I), maximum, slew, secondary monitor per
        /// unit of demand, enable bit in STAT (the "on" bit is the next one up).
        /// </summary>
        static readonly (string P, string Q, string S, double Max, double Slew, double SecScale, uint StatBit)[] Outputs =
        {
            ("B", "V", "I", 20000, 400, 5e-9, 0x001),
            ("E", "V", "I", 8000, 400, 2e-9, 0x010),
            ("A", "V", "I", 4000, 400, 1e-9, 0x100),
            ("S", "V", "I", -2000, 400, 1e-9, 0x040),
            ("F", "I", "V", 2.7, 0.05, 1.2, 0x004),
        };

        /// <summary>Output blocks of the ALL frame per revision (EG323Unit_WithPollableInterface.ReadBackProtocol1).</summary>
        static readonly Dictionary<string, string> Order = new Dictionary<string, string> { ["D"] = "BEASF", ["C"] = "BAESF", ["B"] = "BESF" };

        /// <summary>Calibration names and their new-build defaults (DAC counts per unit, units per ADC count).</summary>
        static readonly string[] Cal = { "PDAC", "PADC", "RFB", "SADC" };
        static readonly double[] CalDefaults = { 0, 655.35, 0, 0, 0.000011920931, 0, 0, 0, 0, 0, 0.000011920931, 0 };

        readonly Dictionary<string, string> savedCal = new Dictionary<string, string>();

        public Eg323Model()
        {
            Add("SYSTYPE", Kind.Text, "EG323-21");
            Add("PROTOCOL", Kind.Text, "1");
            Add("SYSVER", Kind.Text, "2");
            Add("SER", Kind.Text, "EG323-21-0288", true);
            Add("PASSWORD", Kind.Text, "", true);
            Add("STAT", Kind.Register, "0000");
            Add("ALLREV", Kind.Text, "D", true, Order.ContainsKey);
            foreach ((string m, string ver, double temp, double v24) in new[] { ("GND", "r7", 31.4, 24.02), ("FD", "r7", 29.9, 23.91) })
            {
                Add(m + ".SWVER", Kind.Text, ver);
                Add(m + ".TEMP", temp);
                Add(m + ".V24", v24);
            }

            foreach (var o in Outputs)
            {
                string x = o.P + ".";
                double low = Math.Min(0, o.Max), high = Math.Max(0, o.Max);
                Add(x + "EN", Kind.Bool, "0", true);
                Add(x + o.Q + "D", Kind.Number, "0", true, v => double.Parse(v, Inv) >= low && double.Parse(v, Inv) <= high);
                Add(x + o.Q + "S", o.Slew, true);
                Add(x + "WF", 0, true);
                Add(x + "WD", 0, true);
                Add(x + o.Q + "MAX", o.Max);
                Add(x + o.Q + "A", 0);
                Add(x + o.Q + "M", 0);
                Add(x + o.S + "M", 0);
                Add(x + "ST", Kind.Register, "0000");
                Add(x + "FLT", Kind.Register, "0000", true);   // settable so a fault can be injected for CLEAR
                for (int i = 0; i < 12; i++)
                {
                    Add(CalKey(x, i), CalDefaults[i], true);
                    savedCal[CalKey(x, i)] = Table[CalKey(x, i)];
                }
                Command(x + "CAL_SAVE", () => CopyCal(x, Table, savedCal));
                Command(x + "CAL_LOAD", () => CopyCal(x, savedCal, Table));
                Command(x + "CAL_DEFAULT", () => Enumerable.Range(0, 12).ToList().ForEach(i => Table[CalKey(x, i)] = Text(CalDefaults[i])));

                // Actual and primary monitor follow the demand while enabled; the secondary is
                // proportional (beam current from voltage, filament voltage from current).
                Follow(x + o.Q + "A", x + o.Q + "D", x + "EN");
                Follow(x + o.Q + "M", x + o.Q + "D", x + "EN");
                Follow(x + o.S + "M", x + o.Q + "D", x + "EN", o.SecScale);
                // Output status (EG323_Interfaces.cs): bit 0 enable, 1 on, 5 wobble, 13 fault.
                Bit(x + "ST", 0x0003, x + "EN");
                Bit(x + "ST", 0x0020, () => On(x + "EN") && On(x + "WD") && On(x + "WF"));
                Bit(x + "ST", 0x2000, x + "FLT");
                // System status: this output's enable/on pair.
                Bit("STAT", o.StatBit | o.StatBit << 1, x + "EN");
            }
            Bit("STAT", 0x2000, () => Array.Exists(Outputs, o => On(o.P + ".FLT")));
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
        /// u16 system status, revision char, u16 system status, then per output in the revision's
        /// order u16 status, u16 faults, f32 actual, f32 primary monitor, f32 secondary monitor
        /// (D and C: 85 bytes, B without the anode: 69).
        /// </summary>
        byte[] All()
        {
            string rev = Table["ALLREV"];
            FrameWriter f = new FrameWriter().U16(Reg("STAT")).Byte((byte)rev[0]).U16(Reg("STAT"));
            foreach (char p in Order[rev])
            {
                var o = Outputs.First(output => output.P[0] == p);
                string x = o.P + ".";
                f.U16(Reg(x + "ST")).U16(Reg(x + "FLT")).F32(Num(x + o.Q + "A")).F32(Num(x + o.Q + "M")).F32(Num(x + o.S + "M"));
            }
            return f.ToArray();
        }
    }
}
