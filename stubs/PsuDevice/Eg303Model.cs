// Stand-in for the EG303 supply (src/EG303/V1): a plain stand-in, a table of parameters with
// believable start values, no canned replies. Voltage outputs B, E, R, S and current output F,
// the GND/FD modules, calibration constants and the binary ALL frame (revision D, or B when
// ALLREV=B is set over the wire).
using System.Diagnostics;
using System.Linq;

namespace PsuDevice
{
    [Model("EG303", "EG303-22")]
    public sealed class Eg303Model : EgFamilyModel
    {
        /// <summary>Order = ALL frame order.</summary>
        static readonly Output[] Outputs =
        {
            new Output("B", "V", "I", 30000, 500, 1e-9, 0x001),
            new Output("E", "V", "I", 10000, 500, 2e-9, 0x010),
            new Output("R", "V", "I", 5000, 500, 1e-9, 0x100),
            new Output("S", "V", "I", -3000, 500, 1e-9, 0x040),
            new Output("F", "I", "V", 3, 0.1, 1.5, 0x004),
        };

        /// <summary>Calibration new-build defaults (Output_EG303.cs, constants_of_counts).</summary>
        static readonly double[] CalDefaults = { 0, 655.35, 0, 0, 0.000011920931, 0, 0, 0, 0, 0, 0.000011920931, 0 };

        readonly Stopwatch clock = Stopwatch.StartNew();

        public Eg303Model()
        {
            Add("SYSTYPE", Kind.Text, "EG303-22");
            Add("PROTOCOL", Kind.Text, "1");
            Add("SYSVER", Kind.Text, "3");
            Add("SER", Kind.Text, "EG303-22-0417", true);
            Add("PASSWORD", Kind.Text, "", true);
            Add("STAT", Kind.Register, "0000", true);   // settable: bit 10 (0400) opens the chamber interlock
            Add("ALLREV", Kind.Text, "D", true, v => v.Length == 1 && char.IsLetter(v[0]));
            AddModules(("GND", "2.4.1", 35.2, 24.05), ("FD", "2.3.7", 33.8, 23.96));
            // Output status as in EG303_Core.cs; STAT bit 13: a fault on any output.
            AddOutputs(Outputs, 0x2000, CalDefaults);
            Frame("ALL", All);
        }

        /// <summary>
        /// EG303Unit_WithPollableInterface.ReadBackProtocol1: u16 timestamp (ms), revision char,
        /// u16 system status, then the output blocks. Revision B has no R block (D: 85 bytes, B: 69).
        /// </summary>
        byte[] All()
        {
            string rev = Table["ALLREV"];
            FrameWriter f = new FrameWriter().U16((uint)clock.ElapsedMilliseconds).Byte((byte)rev[0]).U16(Reg("STAT"));
            return AllBlocks(f, Outputs.Where(o => rev != "B" || o.P != "R")).ToArray();
        }
    }
}
