/*
 * Presents a voltage-regulated G703 output, with volts as the primary unit and amps as the
 * secondary, as display text and CSV log rows. The structure matches the current output, but with
 * zero-padded voltage formats and a one-time notice row before CSV data. The state and readings
 * come from Output_G703.
 */
using System;
using SimpleAMAT;

namespace BriraDex.Power.Protocol.G703.V1
{
    internal class VoltageOutput_G703 : Output_G703, IOutput_G703
    {
        public VoltageOutput_G703(Device d, String pfx, String _namelocal, String _classificationlocal) :
            base(d, pfx, _namelocal, _classificationlocal) {;}

        public String PrimaryUnits
        {
            get { return "V"; }
        }
        public String SecondaryUnits
        {
            get { return "A"; }
        }

        public override String ToString()
        {
            // Demands are zero-padded to five integer digits with one decimal, e.g. 1234.56
            // becomes "01234.6". The secondary monitor uses width 12 with six significant digits.
            return
                String.Format("{0},[Status:{1}],[Warnings:{10}],[Faults:{2}],Dem={5:00000.0}{3},DemSP={6:00000.0}{3},DemAct={7:00000.0}{3},Mon={8:00000.00}{3},{9,12:G6}{4}]",
                                      name,
                                      OutputStatus.ToString(),
                                      Faults.ToString(),
                                      PrimaryUnits,
                                      SecondaryUnits,
                                      PrimaryDemand,
                                      PrimaryDemandSetpoint,
                                      PrimaryDemandActual,
                                      PrimaryMonitor,
                                      SecondaryMonitor,
                                      Warnings.ToString());
        }

        /// <summary>
        /// Per instance, true until the first ToCsv call. Each new object therefore starts its CSV
        /// output with the notice row.
        /// </summary>
        private bool warning_ToCsv = true;

        public String ToCsvHeader()
        {
            // Column order matches ToCsv. The "W" and "F" prefixes keep the warning and fault
            // column names apart.
            return String.Format("output,time,{0}_Ena,{1},{2},{3},{0}_PriDem,{0}_PriSp,{0}_PriAct,{0}_PriMon,{0}_SecMon",
                                      prefix,
                                      OutputStatus.ToCsvHeader(prefix),
                                      Warnings.ToCsvHeader("W"+prefix+"_"),
                                      Faults.ToCsvHeader("F"+prefix+"_"));
        }

        public String ToCsv()
        {
            String s;
            if (!warning_ToCsv)
            {
                // OutputName must have at least three characters, or Substring throws. The
                // timestamp pads to six integer and six decimal digits.
                s = String.Format("{0},{1:000000.000000},{2},{3},{4},{5},",
                                          OutputName.Substring(0, 3),
                                          timestamp.GetValue(),
                                          Enable ? "ENA" : "dis",
                                          OutputStatus.ToCsv(),
                                          Warnings.ToCsv(),
                                          Faults.ToCsv());
                // All three demand fields use five integer digits and three decimals here, e.g.
                // 12.5 becomes "00012.500". The monitors share the 13-wide G8 alignment.
                s += String.Format("{0:00000.000},{1:00000.000},{2:00000.000},{3,13:G8},{4,13:G8}",
                                          PrimaryDemand,
                                          PrimaryDemandSetpoint,
                                          PrimaryDemandActual,
                                          PrimaryMonitor,
                                          SecondaryMonitor);
            }
            else
            {
                // Placeholder row returned once, with trailing commas so it looks like a CSV row.
                s = "Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,,,,";
                // After this, every call on the instance takes the data branch.
                warning_ToCsv = false;
            }
            return s;
        }
    }
}
