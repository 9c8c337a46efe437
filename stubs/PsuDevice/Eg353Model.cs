// Stand-in for the EG353 supply (src/EG353/V1): a plain stand-in, a table of parameters with
// believable start values, no canned replies. Voltage outputs B, E, S and current output F, the
// GND/FD modules, and both poll paths of the library: PROTOCOL 2 (model EG353) reads the binary
// ALL frame (revision C, or A/B when ALLREV is set over the wire), PROTOCOL 1 (model EG353-P1, or
// PROTOCOL=1 set over the wire before a reconnect) reads one parameter at a time.
using System.Linq;

namespace PsuDevice
{
    [Model("EG353")]
    public class Eg353Model : EgFamilyModel
    {
        /// <summary>Order = ALL frame order.</summary>
        static readonly Output[] Outputs =
        {
            new Output("B", "V", "I", 30000, 500, 1e-9, 0x001),
            new Output("E", "V", "I", 12000, 500, 2e-9, 0x010),
            new Output("S", "V", "I", -3000, 500, 1e-9, 0x040),
            new Output("F", "I", "V", 3, 0.1, 1.5, 0x004),
        };

        public Eg353Model()
        {
            Add("SYSTYPE", Kind.Text, "EG353-30");
            Add("PROTOCOL", Kind.Text, "2", true, v => uint.TryParse(v, out _));
            Add("SYSVER", Kind.Text, "2");
            Add("SER", Kind.Text, "EG353-30-0112", true);
            Add("PASSWORD", Kind.Text, "", true);
            Add("STAT", Kind.Register, "0000", true);   // settable: bit 10 (0400) opens the chamber interlock
            Add("ALLREV", Kind.Text, "C", true, v => v.Length == 1 && char.IsLetter(v[0]));
            AddModules(("GND", "3.1.2", 36.1, 24.02), ("FD", "3.1.2", 34.6, 23.94));
            // Output status as in EG353_SystemStatus.cs; STAT bit 13: a fault on any output.
            AddOutputs(Outputs, 0x2000);
            Frame("ALL", All);
        }

        /// <summary>
        /// EG353Unit_WithPollableInterface.ReadBackProtocol2: u16 identity, revision char, u16 system
        /// status, then the output blocks (B, E, S, F): 69 bytes. Revision A puts the voltage monitor
        /// before the secondary monitor and a CAN monitor (not modelled, 0) after it: 24-byte blocks,
        /// 101 bytes. C: 16 further bytes (zeros here) after the beam block, 85 bytes.
        /// </summary>
        byte[] All()
        {
            char rev = Table["ALLREV"][0];
            FrameWriter f = new FrameWriter().U16(353).Byte((byte)rev).U16(Reg("STAT"));
            if (rev != 'A')
            {
                AllBlocks(f, Outputs[0]);
                return AllBlocks(rev == 'C' ? f.F32(0).F32(0).F32(0).F32(0) : f, Outputs.Skip(1)).ToArray();
            }
            foreach (Output o in Outputs)
            {
                string x = o.P + ".";
                f.U16(Reg(x + "ST")).U16(Reg(x + "FLT")).F32(Num(x + o.Q + "A")).F32(Num(x + o.Q + "M")).F32(Num(x + "VM")).F32(Num(x + o.S + "M")).F32(0);
            }
            return f.ToArray();
        }
    }

    /// <summary>The same EG353 answering PROTOCOL 1, so the library polls one parameter at a time.</summary>
    [Model("EG353-P1")]
    public sealed class Eg353P1Model : Eg353Model
    {
        public Eg353P1Model()
        {
            Table["PROTOCOL"] = "1";
        }
    }
}
