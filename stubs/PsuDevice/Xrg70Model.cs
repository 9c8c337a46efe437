// Stand-in for the XRG70 X-ray generator supply (src/XRG70/V1): a plain stand-in, a table of
// single-letter parameters with believable start values, no canned replies. Beam 0-60 kV and
// 0-1.2 mA, filament 0-3.5 A with a 0-10 V monitor; every demand, read-back and monitor is a raw
// 12-bit count in three hex digits (the library scales them), and Q is the 16-bit status word.
using System.Collections.Generic;
using System.Globalization;

namespace PsuDevice
{
    [Model("XRG70")]
    public sealed class Xrg70Model : SimplePsuModel
    {
        /// <summary>Counts last written to V, I, F (demands) and H (filament standby demand).</summary>
        readonly Dictionary<string, uint> demand = new Dictionary<string, uint> { ["V"] = 0, ["I"] = 0, ["F"] = 0, ["H"] = 0x200 };

        /// <summary>
        /// Row read, the demand it follows, whether it needs the high voltage (else the filament)
        /// on, and counts per demand count. V, I and F are written as demands and read as
        /// monitors; Y reads the filament voltage (about 6 V at full current).
        /// </summary>
        static readonly (string Row, string Demand, bool Hv, double Ratio)[] Monitors =
        {
            ("V", "V", true, 1), ("I", "I", true, 1), ("F", "F", false, 1), ("Y", "F", false, 0.6),
        };

        /// <summary>Read-backs of the demands the unit holds, on or off.</summary>
        static readonly (string Row, string Demand)[] Readbacks = { ("A", "V"), ("C", "F"), ("B", "H") };

        bool hv;    // X turns the high voltage on, O turns it off

        public Xrg70Model()
        {
            Add("N", Kind.Text, "XRG70");
            Add("G", Kind.Text, "60kV-70W");
            Add("R", Kind.Text, "2.07");
            Add("S", Kind.Text, "XRG70-0213");
            Add("Q", Kind.Register, "A3EF");                 // no faults, interlock closed, all off
            Add("U", Kind.Register, "08C", true, v => Count(v) <= 0xFFF);   // slew
            Add("E", Kind.Bool, "1", true);                  // filament enable, active low
            Add("Y", Kind.Register, "000", true, v => Count(v) == 1);       // "1": remote control
            Add("X", Kind.Text, "", true, v => v == "" && Switch(true));    // sent as "X=", no value
            Add("O", Kind.Text, "", true, v => v == "" && Switch(false));
            Command("T");                                    // reset: acknowledged, outputs kept
            foreach (string name in demand.Keys)
            {
                // The set lands in the row too; for V, I and F the monitor rules overwrite it before the next request.
                Add(name, Kind.Register, Hex(demand[name], 3), true, v => SetDemand(name, v));
            }
            foreach (var m in Monitors)
            {
                Rule(() => Table[m.Row] = Hex(Live(m.Hv) ? (uint)(demand[m.Demand] * m.Ratio) : 0, 3));
            }
            foreach (var r in Readbacks)
            {
                Add(r.Row, Kind.Register, "000");
                Rule(() => Table[r.Row] = Hex(demand[r.Demand], 3));
            }

            // Status (XRG70_SystemStatus): the enables are active low, the "on" bits active high.
            Bit("Q", 0x0008, () => !hv);
            Bit("Q", 0x0800, () => hv);
            Bit("Q", 0x0004, () => !Live(false));
            Bit("Q", 0x0400, () => Live(false));
        }

        /// <summary>The high voltage, or (false) the filament, is on.</summary>
        bool Live(bool hvOutput) => hvOutput ? hv : Table["E"] == "0";

        bool Switch(bool on)
        {
            hv = on;
            return true;
        }

        /// <summary>A written count (0 to FFF) becomes the demand.</summary>
        bool SetDemand(string name, string v)
        {
            if (Count(v) > 0xFFF)
            {
                return false;
            }
            demand[name] = Count(v);
            return true;
        }

        static uint Count(string v) => uint.Parse(v, NumberStyles.AllowHexSpecifier, Inv);
    }
}
