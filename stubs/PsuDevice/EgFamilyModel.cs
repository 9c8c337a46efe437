// What the EG family stand-ins (EG303, EGT303, EG323, EG353, partly EG603) share: the GND/FD
// module rows, per output the same parameters, calibration constants, monitor rules and status
// bits, and the output blocks of the binary ALL frame. Each family model keeps its own values,
// STAT bit layout and frame header in its own file.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PsuDevice
{
    public abstract class EgFamilyModel : SimplePsuModel
    {
        /// <summary>
        /// Prefix, primary/secondary quantity letter (V or I), maximum, slew, secondary monitor per
        /// unit of demand, enable bit in STAT (the "on" bit is the next one up).
        /// </summary>
        protected sealed record Output(string P, string Q, string S, double Max, double Slew, double SecScale, uint StatBit);

        static readonly string[] Cal = { "PDAC", "PADC", "RFB", "SADC" };

        readonly Dictionary<string, string> savedCal = new Dictionary<string, string>();

        /// <summary>Per module (GND, FD): software version, temperature, 24 V supply.</summary>
        protected void AddModules(params (string M, string Ver, double Temp, double V24)[] modules)
        {
            foreach ((string m, string ver, double temp, double v24) in modules)
            {
                Add(m + ".SWVER", Kind.Text, ver);
                Add(m + ".TEMP", temp);
                Add(m + ".V24", v24);
            }
        }

        /// <summary>
        /// Per output: EN, demand (refused beyond 0..maximum when limited), slew, wobble frequency
        /// and depth, maximum, monitors and status (AddMonitors), the 12 calibration constants with
        /// CAL_SAVE/CAL_LOAD/CAL_DEFAULT when calDefaults is given; then STAT's fault bit.
        /// </summary>
        protected void AddOutputs(Output[] outputs, uint statFault, double[] calDefaults = null, bool limited = false)
        {
            foreach (Output o in outputs)
            {
                string x = o.P + ".";
                double low = Math.Min(0, o.Max), high = Math.Max(0, o.Max);
                Add(x + "EN", Kind.Bool, "0", true);
                Add(x + o.Q + "D", Kind.Number, "0", true, limited ? v => double.Parse(v, Inv) >= low && double.Parse(v, Inv) <= high : null);
                Add(x + o.Q + "S", o.Slew, true);
                Add(x + "WF", 0, true);
                Add(x + "WD", 0, true);
                Add(x + o.Q + "MAX", o.Max);
                AddMonitors(x, o.Q, o.S, o.SecScale, o.StatBit);
                if (calDefaults != null)
                {
                    AddCal(x, calDefaults);
                }
            }
            Bit("STAT", statFault, () => Array.Exists(outputs, o => On(o.P + ".FLT")));
        }

        /// <summary>
        /// Actual, primary and secondary monitor, ST and FLT of output x (FLT settable so a test can
        /// inject a fault for CLEAR). Actual and primary monitor follow the demand while enabled; the
        /// secondary is proportional (current from a voltage demand, voltage from a current demand).
        /// ST: bit 0 enable, 1 on, 5 wobble, 13 fault; STAT: the output's enable/on pair.
        /// </summary>
        protected void AddMonitors(string x, string q, string s, double secScale, uint statBit, bool wobble = true)
        {
            Add(x + q + "A", 0);
            Add(x + q + "M", 0);
            Add(x + s + "M", 0);
            Add(x + "ST", Kind.Register, "0000");
            Add(x + "FLT", Kind.Register, "0000", true);
            Follow(x + q + "A", x + q + "D", x + "EN");
            Follow(x + q + "M", x + q + "D", x + "EN");
            Follow(x + s + "M", x + q + "D", x + "EN", secScale);
            Bit(x + "ST", 0x0003, x + "EN");
            if (wobble)
            {
                Bit(x + "ST", 0x0020, () => On(x + "EN") && On(x + "WD") && On(x + "WF"));
            }
            Bit(x + "ST", 0x2000, x + "FLT");
            Bit("STAT", statBit | statBit << 1, x + "EN");
        }

        /// <summary>x + CAL_{PDAC,PADC,RFB,SADC}_{C,X1,X2}, and the commands that save, load and reset them.</summary>
        void AddCal(string x, double[] defaults)
        {
            string[] keys = Enumerable.Range(0, 12).Select(i => x + "CAL_" + Cal[i / 3] + "_" + new[] { "C", "X1", "X2" }[i % 3]).ToArray();
            for (int i = 0; i < 12; i++)
            {
                Add(keys[i], defaults[i], true);
                savedCal[keys[i]] = Table[keys[i]];
            }
            Command(x + "CAL_SAVE", () => Array.ForEach(keys, k => savedCal[k] = Table[k]));
            Command(x + "CAL_LOAD", () => Array.ForEach(keys, k => Table[k] = savedCal[k]));
            Command(x + "CAL_DEFAULT", () => Enumerable.Range(0, 12).ToList().ForEach(i => Table[keys[i]] = Text(defaults[i])));
        }

        /// <summary>Per output of the ALL frame: u16 status, u16 faults, f32 actual, f32 primary monitor, f32 secondary monitor.</summary>
        protected FrameWriter AllBlocks(FrameWriter f, params IEnumerable<Output> outputs)
        {
            foreach (Output o in outputs)
            {
                string x = o.P + ".";
                f.U16(Reg(x + "ST")).U16(Reg(x + "FLT")).F32(Num(x + o.Q + "A")).F32(Num(x + o.Q + "M")).F32(Num(x + o.S + "M"));
            }
            return f;
        }
    }
}
