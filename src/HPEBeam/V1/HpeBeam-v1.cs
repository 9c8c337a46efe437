/*
 * Models the outputs of one power supply as three classes: a beam, a grid and a filament output.
 * They share a base that holds the per-output prefix, name and classification and the readings
 * common to all three. Each value lives in a Param_ReadWrite or Param_Readonly wrapper, and
 * property setters only change that wrapper. CheckForAndSetReadWriteParams later hands each
 * writable wrapper to SendIfChanged, with a setter and a command name built as prefix plus a
 * suffix such as ".EN" or ".VD". Readings come in through RefreshWith calls in GetAllParams and
 * the Get methods, each pairing a getter such as GetFloat with a command name. Each output's
 * ToString and ToCsv return a fixed warning text on their first call and formatted values after
 * that.
 */
using System;
using System.Text;
using BriraDex.Power.Protocol.Core.V1;


namespace BriraDex.Power.Protocol.HPEBeam.V1
{
    /// <summary>
    /// Base for every output type: the Device goes to SimplePsu, and the prefix passed in starts
    /// every command name the subclasses build.
    /// </summary>
    internal class Output_HPEBeam : SimplePsu
    {
        protected internal Param_ReadWrite<double> timestamp = new Param_ReadWrite<double>("timestamp", 0d);
        protected internal Param_Readonly<HPEBeam_OutputStatus> outputStatus = new Param_Readonly<HPEBeam_OutputStatus>("outputstat", default(HPEBeam_OutputStatus));
        protected internal Param_ReadWrite<bool> enable = new Param_ReadWrite<bool>("enable", false);
        protected internal Param_Readonly<float> pmonitor = new Param_Readonly<float>("pmonitor", float.NaN);        // A generic name for output monitors
        protected internal Param_Readonly<float> smonitor = new Param_Readonly<float>("smonitor", float.NaN);        // A generic name for output monitors
        protected internal Param_Readonly<float> temperature = new Param_Readonly<float>("temperature", float.NaN);

        /// <summary>
        /// Maximum positive demand for primary monitor (up to) PrimaryMonitor 
        /// </summary>
        protected internal Param_Readonly<float> pmax = new Param_Readonly<float>("pmax", float.NaN);               // Maximum positive(?) primary demand
        /// <summary>
        /// Maximum positive demand for secondary monitor (up to) SecondaryMonitor 
        /// </summary>
        protected internal Param_Readonly<float> smax = new Param_Readonly<float>("smax", float.NaN);               // Maximum positive(?) secondary demand

        /// <summary>
        /// Always set with prefix (i.e. OUT1_CLAS)
        /// </summary>
        protected internal string prefix;

        /// <summary>
        /// Name was (ilegal) already used (by SimplePsu?)
        /// </summary>
        protected internal string name;

        /// <summary>
        /// Classification was (ilegal) already used (by SimplePsu?)
        /// </summary>
        protected internal string classification;

        /// <summary>
        /// The three strings are stored as given with no check, so a null prefix still yields
        /// command names such as ".EN", because C# string concatenation treats null as empty.
        /// </summary>
        public Output_HPEBeam(Device d, string pfx, string _namelocal, string _classificationlocal) : base(d)
        {
            prefix = pfx;
            name = _namelocal;
            classification = _classificationlocal;
        }

        public string OutputName { get { return (name); } }
        public string Classification { get { return (classification); } }

        public Double Timestamp { get { return (timestamp.GetValue()); } }
        public HPEBeam_OutputStatus OutputStatus { get { return (outputStatus.GetValue()); } }

        public bool Enable
        {
            get { return (enable.GetValue()); }
            set { enable.SetValue(value); }
        }

        public float PrimaryMonitor { get { return (pmonitor.GetValue()); } }
        public float SecondaryMonitor { get { return (smonitor.GetValue()); } }
        public float Temperature { get { return (temperature.GetValue()); } }
        /// <summary>
        /// Refreshes the temperature with GetFloat under prefix plus ".TEMP". Unlike GetArcLimit or
        /// GetBlankTime, this method catches nothing.
        /// </summary>
        public void GetTemperature() { temperature.RefreshWith(GetFloat, prefix + ".TEMP"); }


        /// <summary>
        /// Takes the positive part of the signed pmax: a non-negative pmax comes back as is and a
        /// negative one as 0. For pmax -5000 this gives 0, while PrimaryDemandMaxNeg gives -5000;
        /// for 0 both give 0. NaN, the starting value, fails both comparisons, so both properties
        /// give 0 until pmax holds a number.
        /// </summary>
        public float PrimaryDemandMaxPos
        {
            get
            {
                if (pmax.GetValue() >= 0)
                {
                    return (pmax.GetValue());
                }
                else
                {
                    return (0.0F);
                }
            }
        }
        /// <summary>
        /// Mirror of PrimaryDemandMaxPos for the negative side: a value at or below zero is
        /// returned and a positive one becomes 0. For example, pmax 2.5 gives 0 here and 2.5 from
        /// PrimaryDemandMaxPos.
        /// </summary>
        public float PrimaryDemandMaxNeg
        {
            get
            {
                if (pmax.GetValue() <= 0)
                {
                    return (pmax.GetValue());
                }
                else
                {
                    return (0.0F);
                }
            }
        }
        /// <summary>
        /// Same split as for pmax, applied to smax; a NaN smax makes both secondary limit
        /// properties return 0.
        /// </summary>
        public float SecondaryDemandMaxPos
        {
            get
            {
                if (smax.GetValue() >= 0)
                {
                    return (smax.GetValue());
                }
                else
                {
                    return (0.0F);
                }
            }
        }
        public float SecondaryDemandMaxNeg
        {
            get
            {
                if (smax.GetValue() <= 0)
                {
                    return (smax.GetValue());
                }
                else
                {
                    return (0.0F);
                }
            }
        }

    } // Output_HPEBeam

    /// <summary>
    /// Beam output. It holds a signed primary demand and slew, a secondary demand with a limit, a
    /// trip mask, range, compensation and arc settings, plus actual values, a fault word and a trip
    /// counter read from the device.
    /// </summary>
    internal class Beam_HPEBeam : Output_HPEBeam, IBeam_HPEBeam, IOutput, IPrimary, ISecondary
    {
        // The cached values
        protected internal Param_ReadWrite<float> pdemand = new Param_ReadWrite<float>("pdemand", float.NaN);       // Primary Demand
        protected internal Param_ReadWrite<float> sdemand = new Param_ReadWrite<float>("sdemand", float.NaN);       // Secondary Demand
        protected internal Param_ReadWrite<float> sdemandlimit = new Param_ReadWrite<float>("sdemandlimit", float.NaN); // Secondary Demand Limit set point
        protected internal Param_ReadWrite<float> pslew = new Param_ReadWrite<float>("pslew", float.NaN);           // Primary Slew Rate
        protected internal Param_ReadWrite<float> sslew = new Param_ReadWrite<float>("sslew", float.NaN);           // Secondary Slew Rate

        /// <summary>
        /// Both the trip mask and the fault word start as a beam fault word built from 0u.
        /// </summary>
        protected internal Param_ReadWrite<HPEBeam_BeamFault> tripmask = new Param_ReadWrite<HPEBeam_BeamFault>("tripmask", new HPEBeam_BeamFault(0u));
        protected internal Param_ReadWrite<bool> range = new Param_ReadWrite<bool>("range", false);
        protected internal Param_ReadWrite<UInt32> compensation = new Param_ReadWrite<UInt32>("compensation", 0u);
        protected internal Param_ReadWrite<UInt32> arcLimit = new Param_ReadWrite<UInt32>("AL", 0u);
        protected internal Param_ReadWrite<float> arcPeriod = new Param_ReadWrite<float>("AP", 0f);
        protected internal Param_ReadWrite<float> blankTime = new Param_ReadWrite<float>("BL", 0f);



        protected internal Param_Readonly<HPEBeam_BeamFault> outputfault = new Param_Readonly<HPEBeam_BeamFault>("outputfault", new HPEBeam_BeamFault(0u));
        protected internal Param_Readonly<float> pactual = new Param_Readonly<float>("pactual", float.NaN);        // The actual power demand during regulation
        protected internal Param_Readonly<float> sactual = new Param_Readonly<float>("sactual", float.NaN);        // The actual power demand during regulation
        protected internal Param_Readonly<UInt32> tripCounter = new Param_Readonly<UInt32>("tcounter", 0u);
        protected internal Param_ReadWrite<bool> openLoopControl = new Param_ReadWrite<bool>("openloopcontrol", false);


        public Beam_HPEBeam(Device d, string pfx, string _namelocal, string _classificationlocal) : base(d, pfx, _namelocal, _classificationlocal) { }

        /// <summary>
        /// The setter stores -|value|, so the cached primary demand is never positive: setting 3000
        /// or -3000 both store -3000. The secondary demand, limit and slew setters below store
        /// |value| instead.
        /// </summary>
        public float PrimaryDemand { get { return (pdemand.GetValue()); } set { pdemand.SetValue(-Math.Abs(value)); } }
        public float SecondaryDemand { get { return (sdemand.GetValue()); } set { sdemand.SetValue(Math.Abs(value)); } }
        public float SecondaryDemandLimit { get { return (sdemandlimit.GetValue()); } set { sdemandlimit.SetValue(Math.Abs(value)); } }
        public float PrimarySlewRate { get { return (pslew.GetValue()); } set { pslew.SetValue(Math.Abs(value)); } }
        public float SecondarySlewRate { get { return (sslew.GetValue()); } set { sslew.SetValue(Math.Abs(value)); } }

        public HPEBeam_BeamFault OutputTripMask { get { return (tripmask.GetValue()); } set { tripmask.SetValue(value); } }
        public bool Range { get { return (range.GetValue()); } set { range.SetValue(value); } }
        public UInt32 Compensation { get { return (compensation.GetValue()); } set { compensation.SetValue(value); } }

        public UInt32 ArcLimit { get { return (arcLimit.GetValue()); } set { arcLimit.SetValue(value); } }
        /// <summary>
        /// Refreshes the arc limit through GetUInteger under prefix ".AL". Any exception from that
        /// read is caught and the cache is refreshed with 0u instead, so a failed read does not
        /// leave the method, and the result is read back through ArcLimit.
        /// </summary>
        public UInt32 GetArcLimit()
        {
            try
            {
                arcLimit.RefreshWith(GetUInteger, prefix + ".AL");
            }
            catch (Exception)
            {
                // Version does not support the command
                arcLimit.RefreshWith(0u);  // can be a default value or a stale value.
            }
            return ArcLimit;
        }

        public float ArcPeriod { get { return (arcPeriod.GetValue()); } set { arcPeriod.SetValue(value); } }
        /// <summary>
        /// Same pattern as GetArcLimit for the arc period under ".AP", with 0f as the fallback.
        /// </summary>
        public float GetArcPeriod()
        {
            try
            {
                arcPeriod.RefreshWith(GetFloat, prefix + ".AP");
            }
            catch (Exception)
            {
                // Version does not support the command
                arcPeriod.RefreshWith(0f);  // can be a default value or a stale value.
            }
            return ArcPeriod;
        }

        public float BlankTime { get { return (blankTime.GetValue()); } set { blankTime.SetValue(value); } }
        /// <summary>
        /// Same pattern as GetArcLimit for the blank time under ".BL", with 0f as the fallback.
        /// </summary>
        public float GetBlankTime()
        {
            try
            {
                blankTime.RefreshWith(GetFloat, prefix + ".BL");
            }
            catch (Exception)
            {
                // Version does not support the command
                blankTime.RefreshWith(0f);  // can be a default value or a stale value.
            }
            return BlankTime;
        }


        public HPEBeam_BeamFault OutputFault { get { return (outputfault.GetValue()); } }
        public float PrimaryDemandActual { get { return (pactual.GetValue()); } }
        public float SecondaryDemandActual { get { return (sactual.GetValue()); } }

        public UInt32 TripCounter { get { return (tripCounter.GetValue()); } }
        /// <summary>
        /// The trip count is read with GetUInteger from prefix ".ARC", a different suffix from the
        /// arc limit's ".AL".
        /// </summary>
        public void GetTripCounter() { tripCounter.RefreshWith(GetUInteger, prefix + ".ARC"); }
        public bool OpenLoopControl { get { return (openLoopControl.GetValue()); } set { openLoopControl.SetValue(value); } }
        /// <summary>
        /// Refreshes the control-mode flag with GetBool from prefix ".CTRL"; no exception is caught
        /// here.
        /// </summary>
        public void GetOpenLoopControl() { openLoopControl.RefreshWith(GetBool, prefix + ".CTRL"); }

        /// <summary>
        /// Fixed unit strings used as suffixes in ToString. The beam reports primary in V and
        /// secondary in A; the filament uses them the other way round.
        /// </summary>
        public string PrimaryUnits { get { return ("V"); } }
        public string SecondaryUnits { get { return ("A"); } }

        /// <summary>
        /// Sends the writable values in a fixed order: enable, primary demand and slew, secondary
        /// demand, limit and slew, trip mask, range, compensation, then the arc settings. Only the
        /// limit send is guarded, so an exception from any other send leaves the method at that
        /// point and the sends after it are not made in this call.
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {
            enable.SendIfChanged(SetBool, prefix + ".EN");
            pdemand.SendIfChanged(SetFloat, prefix + ".VD");
            pslew.SendIfChanged(SetFloat, prefix + ".VS");
            sdemand.SendIfChanged(SetFloat, prefix + ".ID");

            try
            {
                // Any exception from this send is dropped and the method goes on to the secondary
                // slew.
                sdemandlimit.SendIfChanged(SetFloat, prefix + ".ILIMIT");
            }
            catch (Exception)
            {
                // Version may not support the command
            }
            sslew.SendIfChanged(SetFloat, prefix + ".IS");
            // The trip mask goes through the local SetFlag instead of a shared setter, so it
            // reaches the device as a string.
            tripmask.SendIfChanged(SetFlag, prefix + ".MASK");
            range.SendIfChanged(SetBool, prefix + ".RANGE");
            compensation.SendIfChanged(SetInteger, prefix + ".COMP");

            // These commands may not be available on older versions, do them last
            arcLimit.SendIfChanged(SetInteger, prefix + ".AL");
            arcPeriod.SendIfChanged(SetFloat, prefix + ".AP");
            blankTime.SendIfChanged(SetFloat, prefix + ".BL");
        }

        /// <summary>
        /// Converts a beam fault word into the text sent with Device.SetString under name: its CSV
        /// form minus the first two characters. Timeout and Retries pass straight through, with -1
        /// as their default. A ToCsv result shorter than two characters makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void SetFlag(string name, HPEBeam_BeamFault value, int Timeout = -1, int Retries = -1)
        {
            // Work around to remove the 16-bit hex prefix.
            String dataString = value.ToCsv().Substring(2);   // throw away the 16-bit hex prefix
            GetDevice().SetString(name, dataString, Timeout, Retries);
        }


        /// <summary>
        /// Reads VMAX into pmax and IMAX into smax, then the arc limit, arc period and blank time.
        /// The VMAX read is unguarded, so an exception there leaves before the rest. Each Get call
        /// already catches its own read failure, so the outer catch is reached only if a fallback
        /// refresh throws, and then the Get calls after it in the block are skipped.
        /// </summary>
        public void GetAllParams()
        {
            pmax.RefreshWith(GetFloat, prefix + ".VMAX");
            try
            {
                smax.RefreshWith(GetFloat, prefix + ".IMAX");
            }
            catch (Exception)
            {
                // Version did not support command
            }
            try
            {
                GetArcLimit();
                GetArcPeriod();
                GetBlankTime();
            }
            catch (Exception)
            {
                // Version did not support command.
            }
        }

        /// <summary>
        /// Reads the named register as a UInt32 through GetDevice().GetRegister and wraps the raw
        /// value in a beam fault word.
        /// </summary>
        protected HPEBeam_BeamFault GetFlag(string name, int Timeout = -1, int Retries = -1)
        {
            UInt32 flagValue = GetDevice().GetRegister(name, Timeout, Retries);
            return (new HPEBeam_BeamFault(flagValue));
        }

        /// <summary>
        /// Per-instance flag: true until the first ToString call, which returns the warning text
        /// and clears it.
        /// </summary>
        private bool warning_ToString = true;
        public override string ToString()
        {
            String retValue;
            if (warning_ToString == false)
            {
                // Slots {4} and {5} hold the demand and actual demand in 00000.0 with {2} ("V")
                // after them, and {6} holds the primary monitor in 00000.00. Slot {7} is the
                // secondary monitor, right-aligned in 12 characters with six significant digits
                // and then {3} ("A"). A demand of -3000 prints as Dem:-03000.0V.
                retValue = String.Format("{0},[Status:{1}],Dem:{4:00000.0}{2},DemAct:{5:00000.0}{2},Mon:{6:00000.00}{2},{7,12:G6}{3}", name, OutputStatus.ToString(), PrimaryUnits, SecondaryUnits, PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
            }
            else
            {
                retValue = "Do not parse this string. For display / debug / Logging only. Subject to change without notice.";
                warning_ToString = false;
            }
            return (retValue);
        }



        public String ToCsvHeader()
        {
            // Starts with capacity 100 and a maximum of 1000 characters; appending past 1000
            // throws ArgumentOutOfRangeException, which a long prefix or status header could
            // reach.
            StringBuilder sb = new StringBuilder(100, 1000);
            // Column names are prefix plus a suffix, so with prefix P the first two are P_En and
            // P_EnAct. They line up with the ENA/dis pair that ToCsv writes first.
            sb.Append(prefix + "_En," + prefix + "_EnAct,");
            sb.Append(OutputStatus.ToCsvHeader(prefix) + ",");
            sb.Append(prefix + "_PriDem,");
            sb.Append(prefix + "_SecDem,");
            sb.Append(prefix + "_SecDemLim,");
            sb.Append(prefix + "_PriAct,");
            sb.Append(prefix + "_SecAct,");
            sb.Append(prefix + "_PriMon,");
            sb.Append(prefix + "_SecMon,");
            sb.Append(prefix + "_Temp,");
            // Every appended column, the last one too, ends in a comma, just as each field ToCsv
            // writes does.
            return (sb.ToString());
        }

        /// <summary>
        /// Separate from warning_ToString, so the first ToCsv call returns the warning even if
        /// ToString has already run.
        /// </summary>
        private bool warning_ToCsv = true;
        public String ToCsv()
        {
            StringBuilder sb = new StringBuilder(100, 1000);
            if (warning_ToCsv == false)
            {
                // The first two fields read "ENA" or "dis": the cached Enable setting, then
                // OutputStatus.Enable. The text of OutputStatus.ToCsv() follows them.
                sb.Append(String.Format("{0},{1},{2},", Enable ? "ENA" : "dis", OutputStatus.Enable ? "ENA" : "dis", OutputStatus.ToCsv()));

                // Primary demand uses the fixed 00000.0 pattern, so -3000 gives -03000.0. The
                // secondary values use G6 or G7 right-aligned in 10 or 11 characters, so 1.5 in a
                // 10-wide field gives seven spaces then 1.5.
                sb.Append(String.Format("{0:00000.0},", PrimaryDemand));
                sb.Append(String.Format("{0,10:G6},", SecondaryDemand));
                sb.Append(String.Format("{0,10:G6},", SecondaryDemandLimit));
                sb.Append(String.Format("{0:00000.0},", PrimaryDemandActual));
                sb.Append(String.Format("{0,11:G7},", SecondaryDemandActual));
                sb.Append(String.Format("{0:00000.000},", PrimaryMonitor));
                sb.Append(String.Format("{0,11:G7},", SecondaryMonitor));
                // Temperature uses the 00.0 pattern, which pads to two integer digits but does not
                // cut extra ones: 7.2 gives 07.2 and 125.4 stays 125.4.
                sb.Append(String.Format("{0:00.0},", Temperature));
            }
            else
            {
                sb.Append("Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,,,,,,");
                warning_ToCsv = false;
            }
            return (sb.ToString());
        }

    } // Beam_HPEBeam


    /// <summary>
    /// Grid output, with enable, a grid fault word and trip mask, blank time, and the limits and
    /// monitors from the base.
    /// </summary>
    internal class Grid_HPEBeam : Output_HPEBeam, IGrid_HPEBeam, IOutput
    {
        protected internal Param_Readonly<HPEBeam_GridFault> outputfault = new Param_Readonly<HPEBeam_GridFault>("outputfault", default(HPEBeam_GridFault));
        protected internal Param_ReadWrite<HPEBeam_GridFault> tripmask = new Param_ReadWrite<HPEBeam_GridFault>("tripmask", default(HPEBeam_GridFault));
        protected internal Param_ReadWrite<float> blankTime = new Param_ReadWrite<float>("BL", 0f);

        public Grid_HPEBeam(Device d, string pfx, string _namelocal, string _classificationlocal) : base(d, pfx, _namelocal, _classificationlocal) { }


        public HPEBeam_GridFault OutputFault { get { return (outputfault.GetValue()); } }
        public HPEBeam_GridFault OutputTripMask { get { return (tripmask.GetValue()); } set { tripmask.SetValue(value); } }

        public float BlankTime { get { return (blankTime.GetValue()); } set { blankTime.SetValue(value); } }
        /// <summary>
        /// Same pattern as the beam's GetBlankTime: an exception from the ".BL" read is caught and
        /// the cache is refreshed with 0f.
        /// </summary>
        public float GetBlankTime()
        {
            try
            {
                blankTime.RefreshWith(GetFloat, prefix + ".BL");
            }
            catch (Exception)
            {
                // Version does not support the command
                blankTime.RefreshWith(0f);  // can be a default value or a stale value.
            }
            return BlankTime;
        }

        public string PrimaryUnits { get { return ("V"); } }
        /// <summary>
        /// The grid uses "-" as its secondary unit string.
        /// </summary>
        public string SecondaryUnits { get { return ("-"); } }

        /// <summary>
        /// Sends only enable, the trip mask and blank time, in that order. None is guarded, so an
        /// exception in one skips the sends after it.
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {
            enable.SendIfChanged(SetBool, prefix + ".EN");
            tripmask.SendIfChanged(SetFlag, prefix + ".MASK");
            blankTime.SendIfChanged(SetFloat, prefix + ".BL");
        }

        /// <summary>
        /// Same conversion as the beam's SetFlag, applied to a grid fault word.
        /// </summary>
        private void SetFlag(string name, HPEBeam_GridFault value, int Timeout = -1, int Retries = -1)
        {
            // Work around to remove the 16-bit hex prefix.
            String dataString = value.ToCsv().Substring(2);   // throw away the 16-bit hex prefix
            GetDevice().SetString(name, dataString, Timeout, Retries);
        }


        /// <summary>
        /// The VMAX read into pmax is unguarded and the IMAX read into smax is guarded.
        /// GetBlankTime catches its own read failure, so the outer catch sees only an exception
        /// from its fallback refresh.
        /// </summary>
        public void GetAllParams()
        {
            pmax.RefreshWith(GetFloat, prefix + ".VMAX");
            try
            {
                smax.RefreshWith(GetFloat, prefix + ".IMAX");
            }
            catch (Exception)
            {
                // Version not support
            }
            try
            {
                GetBlankTime();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private bool warning_ToString = true;
        public override string ToString()
        {
            String retValue;
            if (warning_ToString == false)
            {
                // Slot {2} is PrimaryMonitor in 00000.0 followed by the unit V, so 1250 prints as
                // Dem:01250.0V.
                retValue = String.Format("{0},[Status:{1}],Dem:{2:00000.0}{3}", name, OutputStatus.ToString(), PrimaryMonitor, PrimaryUnits);
            }
            else
            {
                retValue = "Do not parse this string. For display / debug / Logging only. Subject to change without notice.";
                warning_ToString = false;
            }
            return (retValue);
        }



        /// <summary>
        /// Builds the header for ToCsv: the enable pair, the status columns, then the primary
        /// monitor and temperature, each followed by a comma.
        /// </summary>
        public String ToCsvHeader()
        {
            StringBuilder sb = new StringBuilder(100, 1000);
            sb.Append(prefix + "_En," + prefix + "_EnAct,");
            sb.Append(OutputStatus.ToCsvHeader(prefix) + ",");
            sb.Append(prefix + "_PriMon,");
            sb.Append(prefix + "_Temp,");
            return (sb.ToString());
        }

        private bool warning_ToCsv = true;
        public String ToCsv()
        {
            StringBuilder sb = new StringBuilder(100, 1000);
            if (warning_ToCsv == false)
            {
                // Same leading fields as the beam: the cached and reported enable as ENA or dis,
                // then OutputStatus.ToCsv().
                sb.Append(String.Format("{0},{1},{2},", Enable ? "ENA" : "dis", OutputStatus.Enable ? "ENA" : "dis", OutputStatus.ToCsv()));
                sb.Append(String.Format("{0:00000.000},", PrimaryMonitor));
                sb.Append(String.Format("{0:00.0},", Temperature));
            }
            else
            {
                // The warning row pads with commas to the grid's column count, as the beam's does.
                sb.Append("Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,");
                warning_ToCsv = false;
            }
            return (sb.ToString());
        }

    } // Grid_HPEBeam



    /// <summary>
    /// Filament output, with a primary demand and slew in A, a trip mask, a fault word and an
    /// actual demand. Its limits come from IMAX into pmax and VMAX into smax, the reverse of the
    /// beam and grid.
    /// </summary>
    internal class Filament_HPEBeam : Output_HPEBeam, IFilament_HPEBeam, IOutput, IPrimary
    {
        protected internal Param_ReadWrite<float> pdemand = new Param_ReadWrite<float>("pdemand", float.NaN);       // Primary demand for filament power supply
        protected internal Param_ReadWrite<float> pslew = new Param_ReadWrite<float>("pslew", float.NaN);           // Primary slew rate
        protected internal Param_ReadWrite<HPEBeam_FilamentFault> tripmask = new Param_ReadWrite<HPEBeam_FilamentFault>("tripmask", default(HPEBeam_FilamentFault));
        protected internal Param_Readonly<HPEBeam_FilamentFault> outputfault = new Param_Readonly<HPEBeam_FilamentFault>("outputfault", default(HPEBeam_FilamentFault));
        protected internal Param_Readonly<float> pactual = new Param_Readonly<float>("pactual", float.NaN);        // The actual power demand during regulation

        public Filament_HPEBeam(Device d, string pfx, string _namelocal, string _classificationlocal) : base(d, pfx, _namelocal, _classificationlocal) { }

        /// <summary>
        /// Unlike the beam, the filament demand is stored as |value|, so setting -2.5 or 2.5 both
        /// cache 2.5.
        /// </summary>
        public float PrimaryDemand { get { return (pdemand.GetValue()); } set { pdemand.SetValue(Math.Abs(value)); } }
        public float PrimarySlewRate { get { return (pslew.GetValue()); } set { pslew.SetValue(Math.Abs(value)); } }
        public HPEBeam_FilamentFault OutputTripMask { get { return (tripmask.GetValue()); } set { tripmask.SetValue(value); } }

        public HPEBeam_FilamentFault OutputFault { get { return (outputfault.GetValue()); } }
        public float PrimaryDemandActual { get { return (pactual.GetValue()); } }

        public string PrimaryUnits { get { return ("A"); } }
        public string SecondaryUnits { get { return ("V"); } }

        /// <summary>
        /// Sends enable, then the demand under ".ID", the slew under ".IS" and the trip mask. No
        /// send is guarded, so an exception skips the ones after it.
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {
            enable.SendIfChanged(SetBool, prefix + ".EN");
            pdemand.SendIfChanged(SetFloat, prefix + ".ID");
            pslew.SendIfChanged(SetFloat, prefix + ".IS");
            tripmask.SendIfChanged(SetFlag, prefix + ".MASK");
        }

        private void SetFlag(string name, HPEBeam_FilamentFault value, int Timeout = -1, int Retries = -1)
        {
            // Work around to remove the 16-bit hex prefix.
            String dataString = value.ToCsv().Substring(2);   // throw away the 16-bit hex prefix
            GetDevice().SetString(name, dataString, Timeout, Retries);
        }


        public void GetAllParams()
        {
            // pmax takes IMAX here, matching PrimaryUnits "A". smax takes VMAX, and an exception
            // from that read is caught.
            pmax.RefreshWith(GetFloat, prefix + ".IMAX");
            try
            {
                smax.RefreshWith(GetFloat, prefix + ".VMAX");
            }
            catch (Exception)
            {
                // Version maybe is not supported.
            }
        }

        private bool warning_ToString = true;
        public override string ToString()
        {
            String retValue;
            if (warning_ToString == false)
            {
                // Uses fixed decimals instead of the beam's zero padding: demand and actual with
                // three, so 2.5 prints as 2.500A, and both monitors with six.
                retValue = String.Format("{0},[Status:{1}],Dem:{4:0.000}{2},DemAct:{5:0.000}{2},Mon:{6:0.000000}{2},{7:0.000000}{3}", name, OutputStatus.ToString(), PrimaryUnits, SecondaryUnits, PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
            }
            else
            {
                retValue = "Do not parse this string. For display / debug / Logging only. Subject to change without notice.";
                warning_ToString = false;
            }
            return (retValue);
        }



        public String ToCsvHeader()
        {
            StringBuilder sb = new StringBuilder(100, 1000);
            sb.Append(prefix + "_En," + prefix + "_EnAct,");
            sb.Append(OutputStatus.ToCsvHeader(prefix) + ",");
            sb.Append(prefix + "_PriDem,");
            sb.Append(prefix + "_PriAct,");
            sb.Append(prefix + "_PriMon,");
            sb.Append(prefix + "_SecMon,");
            sb.Append(prefix + "_Temp,");
            return (sb.ToString());
        }

        private bool warning_ToCsv = true;
        public String ToCsv()
        {
            StringBuilder sb = new StringBuilder(100, 1000);
            if (warning_ToCsv == false)
            {
                sb.Append(String.Format("{0},{1},{2},", Enable ? "ENA" : "dis", OutputStatus.Enable ? "ENA" : "dis", OutputStatus.ToCsv()));

                // Demand and actual use G6 in 10 characters and the primary monitor G7 in 11,
                // while the secondary monitor uses six fixed decimals.
                sb.Append(String.Format("{0,10:G6},", PrimaryDemand));
                sb.Append(String.Format("{0,10:G6},", PrimaryDemandActual));
                sb.Append(String.Format("{0,11:G7},", PrimaryMonitor));
                sb.Append(String.Format("{0:0.000000},", SecondaryMonitor));
                sb.Append(String.Format("{0:00.0},", Temperature));
            }
            else
            {
                sb.Append("Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,,,");
                warning_ToCsv = false;
            }
            return (sb.ToString());
        }

    }  // Filament_HPEBeam


}
