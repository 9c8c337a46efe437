/*
 * Presents a current-regulated G703 output, with amps as the primary unit and volts as the
 * secondary, as display text and CSV log rows. The shared state and readings come from
 * Output_G703. The first ToCsv call on each instance returns a notice row, and every later call
 * returns a data row whose columns follow ToCsvHeader.
 */
using System;
using SimpleAMAT;

namespace BriraDex.Power.Protocol.G703.V1
{
    internal class CurrentOutput_G703 : Output_G703, IOutput_G703
    {
        public CurrentOutput_G703(Device d, String pfx, String _namelocal, String _classificationlocal) :
            base(d, pfx, _namelocal, _classificationlocal) {;}

        public String PrimaryUnits
        {
            get { return "A"; }
        }

        public String SecondaryUnits
        {
            get { return "V"; }
        }

        public override String ToString()
        {
            // The placeholder indexes are out of argument order: {10} (Warnings) comes second in
            // the text. Demands use three decimals and monitors six.
            return
                String.Format("{0},[Status:{1}],[Warnings:{10}],[Faults:{2}],Dem={5:0.000}{3},DemSP={6:0.000}{3},DemAct={7:0.000}{3},Mon={8:0.000000}{3},{9:0.000000}{4}]",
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
                                      Warnings.ToString()
                    );
        }

        /// <summary>
        /// Per instance, true until the first ToCsv call. Each new object therefore starts its CSV
        /// output with the notice row.
        /// </summary>
        private bool warning_ToCsv = true;

        public String ToCsvHeader()
        {
            // Column order matches ToCsv: name, time, enable, status, warnings, faults, then the
            // five numeric fields. The warning and fault headers get "W" and "F" prefixes so their
            // columns differ from the status columns.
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
                // Substring(0, 3) throws ArgumentOutOfRangeException when OutputName is shorter
                // than three characters. The trailing comma joins this part to the numeric part
                // below.
                s = String.Format("{0},{1:000000.000000},{2},{3},{4},{5},",
                                          OutputName.Substring(0, 3),
                                          timestamp.GetValue(),
                                          Enable ? "ENA" : "dis",
                                          OutputStatus.ToCsv(),
                                          Warnings.ToCsv(),
                                          Faults.ToCsv());
                // {3,13:G8} right-aligns in 13 characters with up to 8 significant digits, so
                // monitor columns line up, e.g. 0.0012345678 becomes "   0.00123457".
                s += String.Format("{0:0.000},{1:0.000000},{2:0.000000},{3,13:G8},{4,13:G8}",
                                          PrimaryDemand,
                                          PrimaryDemandSetpoint,
                                          PrimaryDemandActual,
                                          PrimaryMonitor,
                                          SecondaryMonitor);
            }
            else
            {
                // The trailing commas make the notice look like a CSV row.
                s = "Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,,,,";
                // Cleared after the notice so every later call on this instance returns data.
                warning_ToCsv = false;
            }
            return s;
        }
    }
}
