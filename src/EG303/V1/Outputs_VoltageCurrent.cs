/*
 * Drives one EG303 output channel in one of two forms. VoltageOutput_EG303 regulates voltage and
 * reports current as its secondary reading, while CurrentOutput_EG303 regulates current and
 * reports voltage. Both build each device key by appending a suffix such as .VD or .ID to the
 * channel prefix. They read the key into a base-class field with RefreshWith and write settings
 * back with SendIfChanged. ToString and ToCsv return a do-not-parse warning on their first call
 * and formatted data on every later call.
 */
using System;

namespace BriraDex.Power.Protocol.EG303.V1
{
    // Runs an output on a system that has primary input voltage regulation and output voltage/current monitoring
    // Regulated voltage with current limiting
    internal class VoltageOutput_EG303 : Output_EG303, IOutput_EG303, BriraDex.Power.Protocol.Core.V1.IOutput, BriraDex.Power.Protocol.Core.V1.IPrimary, BriraDex.Power.Protocol.Core.V1.IWobble
    {
        /// <summary>
        /// Each flag starts true, so the first call of its method returns the warning text. That
        /// call clears the flag, and every later call on the same instance formats live values.
        /// </summary>
        private bool warning_ToString = true;
        private bool warning_ToCsv = true;

        public VoltageOutput_EG303(BriraDex.Power.Protocol.Core.V1.SimplePsu.Device d, ISystem_EG303 _system, string pfx, string _namelocal, string _classificationlocal)
            : base(d, _system, pfx, _namelocal, _classificationlocal) { }

        public void GetPMonitor()
        {
            // The primary monitor here is measured voltage (.VM) and the secondary is current
            // (.IM). The current class swaps these, so "primary" always means the regulated
            // quantity.
            pmonitor.RefreshWith(GetFloat(prefix + ".VM"));
        }

        public void GetSMonitor()
        {
            smonitor.RefreshWith(GetFloat(prefix + ".IM"));
        }

        public void GetPActual()
        {
            // The actual demand (.VA) is read here apart from the demand setpoint (.VD), which
            // GetAllParams fetches.
            pactual.RefreshWith(GetFloat(prefix + ".VA"));
        }

        public void GetPMax()
        {
            pmax.RefreshWith(GetFloat(prefix + ".VMAX"));
        }

        public string PrimaryUnits
        {
            get { return "V"; }
        }

        public string SecondaryUnits
        {
            get { return "A"; }
        }

        public void CheckForAndSetReadWriteParams()
        {
            // Each setting goes out under the same key that GetAllParams reads it from, so with
            // prefix P the demand is written to and read from P.VD.
            enable.SendIfChanged(this.SetBool, prefix + ".EN");
            pdemand.SendIfChanged(this.SetFloat, prefix + ".VD");
            pslew.SendIfChanged(this.SetFloat, prefix + ".VS");
            wobblerfrequency.SendIfChanged(this.SetFloat, prefix + ".WF");
            wobblerdepth.SendIfChanged(this.SetFloat, prefix + ".WD");
        }

        public void GetAllParams()
        {
            // The enable read acts as the first comms check. If it throws, enable shows as false
            // and the method returns at once, so demand, slew, wobble and maximum keep their
            // previous values and the exception goes no further.
            try { enable.RefreshWith(GetBool, prefix + ".EN"); }
            catch { enable.RefreshWith(false); return; }   // need to recover from failure even if not in RF mode. thread failure. and need to display.
            pdemand.RefreshWith(GetFloat, prefix + ".VD");
            pslew.RefreshWith(GetFloat, prefix + ".VS");
            wobblerfrequency.RefreshWith(GetFloat, prefix + ".WF");
            wobblerdepth.RefreshWith(GetFloat, prefix + ".WD");

            GetPMax();
        }

        public override string ToString()
        {
            string str;
            if (warning_ToString == false)
            {
                // {5:00000.0} pads to five integer digits and one decimal, so a demand of 12.34
                // prints as 00012.3. {8,12:G6} right-aligns the secondary monitor in 12 characters
                // with up to six significant digits.
                str = String.Format("{0}," +
             "[Status:{1}],[Faults:{2}]," +
             "Dem={5:00000.0}{3},DemAct={6:00000.0}{3},Mon={7:00000.00}{3},{8,12:G6}{4}]",
             name,
             OutputStatus.ToString(), Faults.ToString(),
             PrimaryUnits, SecondaryUnits, PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
            }
            else
            {
                str = "Do not parse this string. For display / debug / Logging only. Subject to change without notice.";
                warning_ToString = false;
            }
            return str;
        }

        public string ToCsvHeader()
        {
            // The header has the same column order as ToCsv: enable, then the status and fault
            // columns, then primary demand, actual demand, primary monitor and secondary monitor.
            return String.Format("{0}_Ena,{1},{2},{0}_PriDem,{0}_PriAct,{0}_PriMon,{0}_SecMon",
                prefix, OutputStatus.ToCsvHeader(prefix), Faults.ToCsvHeader(prefix));
        }

        public string ToCsv()
        {
            string str;
            if (warning_ToCsv == false)
            {
                // Enable prints as ENA or dis. The trailing comma joins this part to the numeric
                // part appended next.
                str = String.Format("{0},{1},{2},",
                        Enable ? "ENA" : "dis", OutputStatus.ToCsv(), Faults.ToCsv());
                // {2,13:G8} right-aligns each monitor in 13 characters with up to eight
                // significant digits, so the columns stay the same width from row to row.
                str += String.Format("{0:00000.0},{1:00000.0},{2,13:G8},{3,13:G8}", PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
            }
            else
            {
                // The six trailing commas keep the column count equal to the header so the first
                // row still lines up.
                str = "Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,";
                warning_ToCsv = false;
            }
            return str;
        }
    }

    // current controlled output
    internal class CurrentOutput_EG303 : Output_EG303, IOutput_EG303, BriraDex.Power.Protocol.Core.V1.IOutput, BriraDex.Power.Protocol.Core.V1.IPrimary, BriraDex.Power.Protocol.Core.V1.IWobble
    {
        private bool warning_ToString = true;
        private bool warning_ToCsv = true;

        public CurrentOutput_EG303(BriraDex.Power.Protocol.Core.V1.SimplePsu.Device d, ISystem_EG303 _system, string pfx, string _namelocal, string _classificationlocal)
            : base(d, _system, pfx, _namelocal, _classificationlocal) { }

        public void GetPMonitor()
        {
            pmonitor.RefreshWith(GetFloat(prefix + ".IM"));
        }

        public void GetSMonitor()
        {
            smonitor.RefreshWith(GetFloat(prefix + ".VM"));
        }

        public void GetPActual()
        {
            pactual.RefreshWith(GetFloat(prefix + ".IA"));
        }

        public void GetPMax()
        {
            pmax.RefreshWith(GetFloat(prefix + ".IMAX"));
        }

        public string PrimaryUnits
        {
            get { return "A"; }
        }

        public string SecondaryUnits
        {
            get { return "V"; }
        }

        public void CheckForAndSetReadWriteParams()
        {
            enable.SendIfChanged(this.SetBool, prefix + ".EN");
            // The current class uses .ID and .IS for demand and slew. The enable and wobble keys
            // are the same as in the voltage class.
            pdemand.SendIfChanged(this.SetFloat, prefix + ".ID");
            pslew.SendIfChanged(this.SetFloat, prefix + ".IS");
            wobblerfrequency.SendIfChanged(this.SetFloat, prefix + ".WF");
            wobblerdepth.SendIfChanged(this.SetFloat, prefix + ".WD");
        }

        public void GetAllParams()
        {
            try { enable.RefreshWith(GetBool, prefix + ".EN"); }
            catch { enable.RefreshWith(false); return; }   // need to recover from failure even if not in RF mode. thread failure. and need to display.
            pdemand.RefreshWith(GetFloat, prefix + ".ID");
            pslew.RefreshWith(GetFloat, prefix + ".IS");
            wobblerfrequency.RefreshWith(GetFloat, prefix + ".WF");
            wobblerdepth.RefreshWith(GetFloat, prefix + ".WD");

            GetPMax();
        }

        public override string ToString()
        {
            string str;
            if (warning_ToString == false)
            {
                // Current values use fixed decimals instead of zero-padded integers: a demand of
                // 1.5 prints as 1.500 and a monitor of 0.25 prints as 0.250000.
                str = String.Format("{0}" +
                     "[Status:{1}],[Faults:{2}]," +
                     "Dem={5:0.000}{3},DemAct={6:0.000}{3},Mon={7:0.000000}{3},{8:0.000000}{4}]",
                     name,
                     OutputStatus.ToString(), Faults.ToString(),
                     PrimaryUnits, SecondaryUnits,
                     PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
            }
            else
            {
                str = "Do not parse this string. For display / debug / Logging only. Subject to change without notice.";
                warning_ToString = false;
            }
            return str;
        }

        public string ToCsvHeader()
        {
            return String.Format("{0}_Ena,{1},{2},{0}_PriDem,{0}_PriAct,{0}_PriMon,{0}_SecMon",
                prefix, OutputStatus.ToCsvHeader(prefix), Faults.ToCsvHeader(prefix));
        }

        public string ToCsv()
        {
            string str;
            if (warning_ToCsv == false)
            {
                str = String.Format("{0},{1},{2},",
                        Enable ? "ENA" : "dis", OutputStatus.ToCsv(), Faults.ToCsv());
                // Demand actual gets six decimals here but only three in ToString.
                str += String.Format("{0:0.000},{1:0.000000},{2,13:G8},{3,13:G8}", PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
            }
            else
            {
                str = "Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,";
                warning_ToCsv = false;
            }
            return str;
        }
    }
}
