// Stand-in for the EG603 supply (src/EG603/V1): a plain stand-in, a table of parameters with
// believable start values, no canned replies. Voltage outputs B (accelerator), E, S, F and current
// output H (filament), each read one parameter at a time (the EG603 has no ALL frame); SWVER and
// TEMP reply two '|'-separated fields (grounded|floating).
using System;

namespace PsuDevice
{
    [Model("EG603")]
    public sealed class Eg603Model : EgFamilyModel
    {
        /// <summary>
        /// Prefix, primary/secondary quantity letter (V or I), positive and negative limit, slew,
        /// secondary monitor per unit of demand, enable bit in STAT (the "on" bit is the next one up).
        /// </summary>
        static readonly (string P, string Q, string S, double Pos, double Neg, double Slew, double SecScale, uint StatBit)[] Outputs =
        {
            ("B", "V", "I", 30000, 0, 500, 1e-9, 0x001),
            ("E", "V", "I", 10000, -10000, 500, 2e-9, 0x010),
            ("S", "V", "I", 5000, -5000, 500, 1e-9, 0x040),
            ("F", "V", "I", 15000, -15000, 500, 1e-9, 0x100),
            ("H", "I", "V", 3, 0, 0.1, 1.5, 0x004),
        };

        public Eg603Model()
        {
            Add("SYSTYPE", Kind.Text, "EG603");
            Add("PROTOCOL", Kind.Text, "1");
            Add("SER", Kind.Text, "EG603-0212", true);
            Add("PASSWORD", Kind.Text, "", true);
            Add("STAT", Kind.Register, "0000");
            Add("SWVER", Kind.Text, "3.2.0|3.1.8", true);   // settable so a test can give other replies
            Add("TEMP", Kind.Text, "35.2|33.8", true);

            foreach (var o in Outputs)
            {
                string x = o.P + ".";
                Add(x + "EN", Kind.Bool, "0", true);
                Add(x + o.Q + "D", 0, true);
                Add(x + o.Q + "R", o.Slew, true);
                if (o.Q == "V")
                {
                    Add(x + "WF", 0, true);
                    Add(x + "WD", 0, true);
                }
                Add(x + o.Q + "POS", o.Pos);
                Add(x + o.Q + "NEG", o.Neg);
                // Output status as in EG603.cs (no wobble on the current output).
                AddMonitors(x, o.Q, o.S, o.SecScale, o.StatBit, o.Q == "V");
            }
            Bit("STAT", 0x2000, () => Array.Exists(Outputs, o => On(o.P + ".FLT")));
        }
    }
}
