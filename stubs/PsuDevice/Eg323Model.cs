// Stand-in for the EG323 supply (src/EG323/V1): a plain stand-in, a table of parameters with
// believable start values, no canned replies. Voltage outputs B, E, A, S and current output F
// (a demand beyond the output's maximum is refused), the GND/FD modules, calibration constants
// and the binary ALL frame (revision D, or C or B when ALLREV is set over the wire).
using System.Collections.Generic;
using System.Linq;

namespace PsuDevice
{
    [Model("EG323", "EG323-21")]
    public sealed class Eg323Model : EgFamilyModel
    {
        static readonly Output[] Outputs =
        {
            new Output("B", "V", "I", 20000, 400, 5e-9, 0x001),
            new Output("E", "V", "I", 8000, 400, 2e-9, 0x010),
            new Output("A", "V", "I", 4000, 400, 1e-9, 0x100),
            new Output("S", "V", "I", -2000, 400, 1e-9, 0x040),
            new Output("F", "I", "V", 2.7, 0.05, 1.2, 0x004),
        };

        /// <summary>Output blocks of the ALL frame per revision (EG323Unit_WithPollableInterface.ReadBackProtocol1).</summary>
        static readonly Dictionary<string, string> Order = new Dictionary<string, string> { ["D"] = "BEASF", ["C"] = "BAESF", ["B"] = "BESF" };

        /// <summary>Calibration new-build defaults (DAC counts per unit, units per ADC count).</summary>
        static readonly double[] CalDefaults = { 0, 655.35, 0, 0, 0.000011920931, 0, 0, 0, 0, 0, 0.000011920931, 0 };

        public Eg323Model()
        {
            Add("SYSTYPE", Kind.Text, "EG323-21");
            Add("PROTOCOL", Kind.Text, "1");
            Add("SYSVER", Kind.Text, "2");
            Add("SER", Kind.Text, "EG323-21-0288", true);
            Add("PASSWORD", Kind.Text, "", true);
            Add("STAT", Kind.Register, "0000");
            Add("ALLREV", Kind.Text, "D", true, Order.ContainsKey);
            AddModules(("GND", "r7", 31.4, 24.02), ("FD", "r7", 29.9, 23.91));
            // Output status as in EG323_Interfaces.cs; STAT bit 13: a fault on any output.
            AddOutputs(Outputs, 0x2000, CalDefaults, limited: true);
            Frame("ALL", All);
        }

        /// <summary>
        /// u16 system status, revision char, u16 system status, then the output blocks in the
        /// revision's order (D and C: 85 bytes, B without the anode: 69).
        /// </summary>
        byte[] All()
        {
            string rev = Table["ALLREV"];
            FrameWriter f = new FrameWriter().U16(Reg("STAT")).Byte((byte)rev[0]).U16(Reg("STAT"));
            return AllBlocks(f, Order[rev].Select(p => Outputs.First(o => o.P[0] == p))).ToArray();
        }
    }
}
