// Stand-in for the EG353 supply (src/EG353/V1): a plain stand-in, a table of parameters with
// believable start values, no canned replies. Voltage outputs B, E, S and current output F, the
// GND/FD modules, and both poll paths of the library: PROTOCOL 2 (model EG353) reads the binary
// ALL frame (revision C, or A/B when ALLREV is set over the wire), PROTOCOL 1 (model EG353-P1, or
// PROTOCOL=1 set over the wire before a reconnect) reads one parameter at a time.
using System;

namespace PsuDevice
{
    [Model("EG353")]
    public class Eg353Model : SimplePsuModel
    {
        /// <summary>
        /// Prefix, primary/secondary quantity letter (V or I), maximum, slew, secondary monitor per
        /// unit of demand, enable bit in STAT (the "on" bit is the next one up). Order = ALL frame order.
        /// </summary>
        static readonly (string P, string Q, string S, double Max, double Slew, double SecScale, uint StatBit)[] Outputs =
        {
            ("B", "V", "I", 30000, 500, 1e-9, 0x001),
            ("E", "V", "I", 12000, 500, 2e-9, 0x010),
            ("S", "V", "I", -3000, 500, 1e-9, 0x040),
            ("F", "I", "V", 3, 0.1, 1.5, 0x004),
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
            foreach ((string m, double temp, double v24) in new[] { ("GND", 36.1, 24.02), ("FD", 34.6, 23.94) })
            {
                Add(m + ".SWVER", Kind.Text, "3.1.2");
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

                // Actual and primary monitor follow the demand while enabled; the secondary is
                // proportional (beam current from voltage, filament voltage from current).
                Follow(x + o.Q + "A", x + o.Q + "D", x + "EN");
                Follow(x + o.Q + "M", x + o.Q + "D", x + "EN");
                Follow(x + o.S + "M", x + o.Q + "D", x + "EN", o.SecScale);
                // Output status (EG353_SystemStatus.cs): bit 0 enable, 1 on, 5 wobble, 13 fault.
                Bit(x + "ST", 0x0001, x + "EN");
                Bit(x + "ST", 0x0002, x + "EN");
                Bit(x + "ST", 0x0020, () => On(x + "EN") && On(x + "WD") && On(x + "WF"));
                Bit(x + "ST", 0x2000, x + "FLT");
                // System status: this output's enable/on pair.
                Bit("STAT", o.StatBit | o.StatBit << 1, x + "EN");
            }
            Bit("STAT", 0x2000, () => Array.Exists(Outputs, o => On(o.P + ".FLT")));
            Frame("ALL", All);
        }

        /// <summary>
        /// EG353Unit_WithPollableInterface.ReadBackProtocol2: u16 identity, revision char, u16 system
        /// status, then per output (B, E, S, F) u16 status, u16 faults, f32 actual, f32 primary
        /// monitor, f32 secondary monitor. Revision A puts the voltage monitor before the secondary
        /// monitor and a CAN monitor (not modelled, 0) after it: 24-byte blocks, 101 bytes. B: 69
        /// bytes. C: as B with 16 further bytes (zeros here) after the beam block, 85 bytes.
        /// </summary>
        byte[] All()
        {
            char rev = Table["ALLREV"][0];
            FrameWriter f = new FrameWriter().U16(353).Byte((byte)rev).U16(Reg("STAT"));
            foreach (var o in Outputs)
            {
                string x = o.P + ".";
                f.U16(Reg(x + "ST")).U16(Reg(x + "FLT")).F32(Num(x + o.Q + "A")).F32(Num(x + o.Q + "M"));
                if (rev == 'A')
                {
                    f.F32(Num(x + "VM"));
                }
                f.F32(Num(x + o.S + "M"));
                if (rev == 'A')
                {
                    f.F32(0);
                }
                if (rev == 'C' && o.P == "B")
                {
                    f.F32(0).F32(0).F32(0).F32(0);
                }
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
