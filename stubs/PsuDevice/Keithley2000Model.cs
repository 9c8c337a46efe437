// Stand-in for the Keithley 2000 multimeter (src/Keithley2000): a plain stand-in, a table of SCPI
// settings with believable power-on values, no canned replies. `NAME?` gets a value, `NAME value`
// sets one and is never acknowledged; each reply is one line ending in LF only (the library reads
// replies in Raw mode, where a CR LF pair would put the LF in front of the next reply). The input
// terminals see a fixed source per function: :READ? gives it at the resolution of the range set
// (6½ digits), in dB of the reference when the volts unit is DB, and 9.9E37 past 120 % of the
// range. Display text is shown on stderr, the stand-in's front panel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PsuDevice
{
    [Model("KEITHLEY2000", "K2000")]
    public sealed class Keithley2000Model : Model
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>What is wired to the input terminals, per function.</summary>
        static readonly Dictionary<string, double> Input = new Dictionary<string, double>
        {
            ["VOLT:DC"] = 0.5123456, ["CURR:DC"] = 0.0123456, ["RES"] = 4702.81,
        };

        readonly Dictionary<string, string> table = new Dictionary<string, string>();
        /// <summary>Per settable name: the value as stored, or null when the meter refuses it.</summary>
        readonly Dictionary<string, Func<string, string>> stored = new Dictionary<string, Func<string, string>>();

        public Keithley2000Model()
        {
            // Quoted text reads back in double quotes, switches as 1/0, numbers in SCPI form.
            Func<string, string> number = v => double.TryParse(v, NumberStyles.Float, Inv, out double d) && d > 0 ? Sci(d) : null;
            Func<string, string> onOff = v => v == "ON" || v == "1" ? "1" : v == "OFF" || v == "0" ? "0" : null;
            Func<string, string> quoted = v => v.Length >= 2 && v[0] == '\'' && v[^1] == '\'' ? '"' + v[1..^1] + '"' : null;
            Add("*IDN", "KEITHLEY INSTRUMENTS INC.,MODEL 2000,4103271,A20  /A02", null);
            Add(":SENS:FUNC", "\"VOLT:DC\"", v => Input.ContainsKey(v.Trim('\'')) ? quoted(v) : null);
            Add(":UNIT:VOLT:DC", "V", v => v == "V" || v == "DB" ? v : null);
            Add(":UNIT:VOLT:DC:DB:REF", Sci(1), number);
            foreach (string f in Input.Keys)
            {
                Add(":SENS:" + f + ":RANG", Sci(f == "VOLT:DC" ? 10 : f == "CURR:DC" ? 1 : 10000), number);
                Add(":SENS:" + f + ":NPLC", Sci(1), number);
                Add(":SENS:" + f + ":AVER:STAT", "1", onOff);
            }
            Add(":SYST:AZER:STAT", "1", onOff);
            Add(":INIT:CONT", "1", onOff);
            Add(":DISP:TEXT:STAT", "0", onOff);
            Add(":DISP:TEXT:DATA", "\"\"", v => v.Length <= 14 ? quoted(v) : null);   // 12 characters
        }

        void Add(string name, string value, Func<string, string> store)
        {
            table[name] = value;
            if (store != null)
            {
                stored[name] = store;
            }
        }

        static string Sci(double value) => value.ToString("+0.00000000E+00;-0.00000000E+00", Inv);

        double Num(string name) => double.Parse(table[name], Inv);

        public override byte[] Handle(string line)
        {
            int space = line.IndexOf(' ');
            string name = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
            if (space < 0 && name.EndsWith('?'))
            {
                name = name.TrimEnd('?');
                string reply = name == ":READ" ? Read() : table.GetValueOrDefault(name);
                if (reply != null)
                {
                    return Encoding.ASCII.GetBytes(reply + "\n");
                }
            }
            else if (space > 0 && stored.TryGetValue(name, out Func<string, string> store))
            {
                string value = store(line.Substring(space + 1).Trim());
                if (value != null)
                {
                    table[name] = value;
                    if (name.StartsWith(":DISP:TEXT"))
                    {
                        Console.Error.WriteLine("K2000 display: " + (table[":DISP:TEXT:STAT"] == "1" ? table[":DISP:TEXT:DATA"] : "(reading)"));
                    }
                    return null;
                }
            }
            // A real meter beeps and queues an SCPI error; nothing goes back on the line.
            Console.Error.WriteLine("K2000: refused '" + line + "'");
            return null;
        }

        /// <summary>One reading of the present function and range.</summary>
        string Read()
        {
            string function = table[":SENS:FUNC"].Trim('"');
            double range = Num(":SENS:" + function + ":RANG"), step = range * 1e-6;
            double reading = Math.Round(Input[function] / step) * step;
            if (Math.Abs(reading) > 1.2 * range)
            {
                return Sci(9.9e37);
            }
            if (function == "VOLT:DC" && table[":UNIT:VOLT:DC"] == "DB")
            {
                reading = 20 * Math.Log10(Math.Abs(reading) / Num(":UNIT:VOLT:DC:DB:REF"));
            }
            return Sci(reading);
        }
    }
}
