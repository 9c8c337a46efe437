/*
 * Models one output channel of the supply over a device protocol. Output_EGT303 holds cached Param
 * objects for the settings, monitors, status and faults, plus the twelve-entry calibration table.
 * The two subclasses bind the same parameters to voltage-primary or current-primary register
 * names. Property setters store into the Param objects, and CheckForAndSetReadWriteParams hands
 * them to SendIfChanged. GetAllParams, the Get*Monitor methods, GetOutputStatus and GetFaults
 * query registers and refresh the cache. Calibration calls go straight to device.protocol, with
 * polling paused around constant changes. ToString and ToCsv return a warning text on their first
 * call.
 */
using System;
using System.Threading;
using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EGT303.V1
{
    internal class Output_EGT303 : SimplePsu
    { 
        /// <summary>
        /// Used here only to pause and resume polling around SetCalToConstant.
        /// </summary>
        protected       ISystem_EGT303                          _system;
        protected internal string prefix;
        /// <summary>
        /// Tables written by SetCalToConstant for VOLTS and PERCENT. Each is indexed in CalMessages
        /// order and needs at least 12 entries.
        /// </summary>
        internal float                              [] volt_cal;
        internal float                              [] percent_cal;
        protected internal string                               name;
        protected internal string                               classification;

        /// <summary>
        /// Settable parameters. The property setters store into these, and the subclasses'
        /// CheckForAndSetReadWriteParams passes each one to SendIfChanged with SetBool or SetFloat
        /// and a register name.
        /// </summary>
        protected internal Param_ReadWrite<bool>     enable                     = new Param_ReadWrite<bool>("enable", false);
        protected internal Param_ReadWrite<float>    pdemand                    = new Param_ReadWrite<float>("pdemand", 0);
        protected internal Param_ReadWrite<float>    pslew                      = new Param_ReadWrite<float>("pslew", 0);
        protected internal Param_ReadWrite<float>    wobblerfrequency           = new Param_ReadWrite<float>("wobblerfrequency", 0);
        protected internal Param_ReadWrite<float>    wobblerdepth               = new Param_ReadWrite<float>("wobblerdepth", 0);
        protected internal Param_ReadWrite<double>   timestamp                  = new Param_ReadWrite<double>("timestamp", 0);

        /// <summary>
        /// Read-only values filled through RefreshWith by the Get methods. The properties read them
        /// through GetValue.
        /// </summary>
        protected internal Param_Readonly<EGT303_FaultFlags> faults              = new Param_Readonly<EGT303_FaultFlags>("outputfaults", new EGT303_FaultFlags());
        protected internal Param_Readonly<float>             pactual             = new Param_Readonly<float>("pactual", 0);
        protected internal Param_Readonly<float>             pmax                = new Param_Readonly<float>("pmax", 0);
        protected internal Param_Readonly<float>             pmonitor            = new Param_Readonly<float>("pmonitor", 0);
        protected internal Param_Readonly<float>             smonitor            = new Param_Readonly<float>("smonitor", 0);
        protected internal Param_Readonly<EGT303_OutputStatus>   outputStatus    = new Param_Readonly<EGT303_OutputStatus>("outputstat", new EGT303_OutputStatus());

        /// <summary>
        /// Twelve register suffixes in four groups of C, X1 and X2. GetCalibration,
        /// SetCalibration_WithStoreOption and unityVal all index in this order, so reordering
        /// changes which value reaches which register.
        /// </summary>
        private string      [] CalMessages  = { 
            "CAL_PDAC_C", 
            "CAL_PDAC_X1", 
            "CAL_PDAC_X2",

            "CAL_PADC_C", 
            "CAL_PADC_X1", 
            "CAL_PADC_X2", 
            
            "CAL_RFB_C", 
            "CAL_RFB_X1", 
            "CAL_RFB_X2",

            "CAL_SADC_C", 
            "CAL_SADC_X1", 
            "CAL_SADC_X2"
        };

        /// <summary>
        /// pfx becomes the register prefix. For example, prefix "B" makes the status register
        /// "B.ST" and a calibration name "B.CAL_PDAC_C".
        /// </summary>
        public Output_EGT303(Device d, ISystem_EGT303 system, string pfx, string _namelocal, string _classificationlocal, float[] _volt_cal, float[] _percent_cal) : base(d)
        {
            prefix = pfx;
            name = _namelocal;
            classification = _classificationlocal;
            _system = system;
            volt_cal = _volt_cal;
            percent_cal = _percent_cal;
        }

        public string OutputName    { get { return name; } }
        public string Classification{ get { return classification; } }

        #region Write/Set
        public bool Enable
        {
            get { return enable.GetValue(); }
            set { enable.SetValue(value); }
        }
        public float PrimaryDemand
        {
            get { return pdemand.GetValue(); }
            set { pdemand.SetValue(value); }
        }
        public float PrimarySlewRate
        {
            get { return pslew.GetValue(); }
            // The sign is dropped before storing: setting -5 stores 5.
            set { pslew.SetValue(Math.Abs(value)); }
        }
        public float WobblerFrequency
        {
            get { return wobblerfrequency.GetValue(); }
            set { wobblerfrequency.SetValue(value); }
        }
        public float WobblerDepth
        {
            get { return wobblerdepth.GetValue(); }
            set { wobblerdepth.SetValue(value); }
        }
        public bool WobblerEnabled
        {
            // Read from the last status snapshot taken by GetOutputStatus, not from the wobbler
            // settings above.
            get { return this.outputStatus.GetValue().Wobble; }
        }
        #endregion
        public double Timestamp                 { get { return timestamp.GetValue(); } }

        public void GetOutputStatus()
        {
            // The status register's bits are decoded into EGT303_OutputStatus and replace the
            // cached snapshot. GetFaults does the same with prefix.FLT.
            uint bits = GetRegister(prefix + ".ST");
            outputStatus.RefreshWith(new EGT303_OutputStatus(bits));
        }

        public EGT303_FaultFlags Faults
        {
            get { return faults.GetValue(); }
        }

        public void GetFaults()
        {
            uint bits = GetRegister(prefix + ".FLT");
            faults.RefreshWith(new EGT303_FaultFlags(bits));
        }

        #region Monitors
        public float PrimaryDemandActual
        {
            get { return pactual.GetValue(); }
        }
        public float PrimaryDemandMaxPos
        {
            get {
                // pmax holds one signed limit. A reading of -3000 gives MaxPos 0 and MaxNeg -3000,
                // and 2500 gives MaxPos 2500 and MaxNeg 0. Zero gives 0 for both.
                if (pmax.GetValue() >= 0.0f) { return pmax.GetValue(); }
                                        else { return 0.0f; }
                }
        }
        public float PrimaryDemandMaxNeg
        {
            get {
                if (pmax.GetValue() <= 0.0f) { return pmax.GetValue(); }
                                        else { return 0.0f; }
                }
        }
        public float PrimaryMonitor
        {
            get { return pmonitor.GetValue(); }
        }
        public float SecondaryMonitor
        {
            get { return smonitor.GetValue(); }
        }
        #endregion

        #region OutputStatus
        public EGT303_OutputStatus OutputStatus
        {
            get { return outputStatus.GetValue(); }
        }
        #endregion

        #region calibration  
        public float[] GetCalibration()
        {
            // Every slot starts as NaN. If a read throws partway, the result still has 12 entries:
            // the ones read before the failure are filled and the rest stay NaN. The error is only
            // written to the console and is not rethrown.
            float[] result = new float[12];

            int i = 0;
            foreach (string s in CalMessages) result[i++] = float.NaN;

            i = 0;
            try
            {
                // Reads go directly to device.protocol and bypass the cached Param objects.
                foreach (string s in CalMessages)
                    result[i++] = device.protocol.GetFloat(prefix + "." + s);
            }
            catch (Exception e) { Console.WriteLine(e.Message); }

            return result;
        }

        /// <summary>
        /// A NaN entry is skipped, so the device keeps its current value for it. This lets a caller
        /// change a subset, including passing back a GetCalibration result. calparams needs at
        /// least 12 entries. A shorter array throws after the earlier entries have already been
        /// written, and the exception is logged and passed on to the caller, as is a failed write.
        /// </summary>
        public void SetCalibration_WithStoreOption(float[] calparams, Boolean CommitToStorage)
        {
            int i = 0;
            try
            {
                foreach (string s in CalMessages)
                {
                    float v = calparams[i++];

                    if (!float.IsNaN(v)) { device.protocol.SetFloat(prefix + "." + s, v); }

                }

                // CAL_SAVE runs only after every non-NaN value has been written without error.
                if(CommitToStorage) { device.protocol.RunCommand(prefix + ".CAL_SAVE", 1000); }
            }
            catch (Exception e) { Console.WriteLine(e.Message); throw; }
        }

        public void SetCalToConstant(CalibrationConstants type, Boolean CommitToStorage)
        {
            // Lines up with CalMessages. Indices 1 (CAL_PDAC_X1), 4 (CAL_PADC_X1) and 10
            // (CAL_SADC_X1) are 1. The other nine, including all three CAL_RFB entries, are 0.
            // With no NaN, all 12 registers are written.
            float[] unityVal = {0f, 1.0f, 0f, 0f, 1.0f, 0f, 0f, 0f, 0f, 0f, 1.0f, 0f };


            // Polling is paused for the whole calibration change. A branch that fails logs the
            // error and passes it on, and the re-enable in the finally is always reached.
            // CommitToStorage only affects the UNITY, PERCENT and VOLTS branches.
            _system.EnablePolling(false);

            try
            {
                // A CalibrationConstants value matched by none of these branches writes nothing,
                // but polling is still paused and resumed.
                if (type == CalibrationConstants.NEW_BUILD_DEFAULTS)
                {
                    // The device-side command is run directly, and nothing from this class's
                    // tables is written.
                    try { device.protocol.RunCommand(prefix + ".CAL_DEFAULT"); } 
                    catch(Exception e) { Console.WriteLine(e.Message); throw; }
                }
                else if (type == CalibrationConstants.RESTORE_FROM_FLASH)
                {
                    try { device.protocol.RunCommand(prefix + ".CAL_LOAD"); }
                    catch (Exception e) { Console.WriteLine(e.Message); throw; }
                }
                else if (type == CalibrationConstants.UNITY)
                {
                    SetCalibration_WithStoreOption(unityVal, CommitToStorage);
                }
                else if (type == CalibrationConstants.PERCENT)
                {
                    // If percent_cal or volt_cal has fewer than 12 entries, the write stops
                    // partway. The exception reaches the caller after polling has been re-enabled.
                    SetCalibration_WithStoreOption(percent_cal, CommitToStorage);
                }
                else if (type == CalibrationConstants.VOLTS)
                {
                    SetCalibration_WithStoreOption(volt_cal, CommitToStorage);
                }
            }
            finally
            {
                _system.EnablePolling(true);
            }

        }
        #endregion

    }




    #region specific to EGT303 (doesn't belong on this protocol layer)

    /// <summary>
    /// Voltage-primary binding: demand, slew and actual use the V registers, the primary monitor
    /// reads .VM and the secondary reads .IM. CurrentOutput_EGT303 swaps these.
    /// </summary>
    internal class VoltageOutput_EGT303 : Output_EGT303, IOutput_EGT303, IOutput, IPrimary, IWobble
    {
        /// <summary>
        /// Each flag makes the first call of its method return a fixed warning text instead of
        /// data. That call clears the flag, so later calls return real values.
        /// </summary>
        private Boolean warning_ToString = true;
        private Boolean warning_ToCsv = true;

        public VoltageOutput_EGT303(Device d, ISystem_EGT303 _system, string pfx, string _namelocal, string _classificationlocal, float[] _volt_cal, float[] _percent_cal ) :
            base(d, _system, pfx, _namelocal, _classificationlocal, _volt_cal, _percent_cal)
        { }

#region Monitor 
        public void GetPMonitor() { pmonitor.RefreshWith(GetFloat(prefix + ".VM")); }
        public void GetSMonitor() { smonitor.RefreshWith(GetFloat(prefix + ".IM")); }
        public void GetPActual() { pactual.RefreshWith(GetFloat(prefix + ".VA")); }
        public void GetPMax() { pmax.RefreshWith(GetFloat(prefix + ".VMAX")); }
        #endregion

#region Interface solely used inside BriraDexWrapper(TM) DLL
        public string PrimaryUnits		{ get { return "V"; } }
        public string SecondaryUnits	{ get { return "A"; } }

        /// <summary>
        /// Only the five settable parameters go out here. Monitors, status and faults are never
        /// written by this method.
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {
            enable                      .SendIfChanged(SetBool,  prefix + ".EN");
            pdemand                     .SendIfChanged(SetFloat, prefix + ".VD"); 
            pslew                       .SendIfChanged(SetFloat, prefix + ".VS"); 
            wobblerfrequency            .SendIfChanged(SetFloat, prefix + ".WF");
            wobblerdepth                .SendIfChanged(SetFloat, prefix + ".WD"); 
            

        }

        public void GetAllParams()
        {
            // If reading .EN throws, enable is set to false and the method returns at once.
            // Demand, slew, wobbler and pmax then keep whatever they held before.
            try { enable                   .RefreshWith(GetBool,  prefix + ".EN"); }
            catch { enable.RefreshWith(false); return; } // the GetAll can throw exception on initial run, but we don't want to use that condition to set all the other outputs as unknown!!!
            pdemand                  .RefreshWith(GetFloat, prefix + ".VD");
            pslew                    .RefreshWith(GetFloat, prefix + ".VS");
            wobblerfrequency         .RefreshWith(GetFloat, prefix + ".WF");
            wobblerdepth             .RefreshWith(GetFloat, prefix + ".WD");
            // pmax is refreshed here along with the settings rather than with the monitor reads.
            GetPMax();

        }


#endregion

#region ToString and CSV

        public override String ToString()
        {
            String ret;
            if (warning_ToString == false)
            {
                // Placeholders 3 and 4 are the unit strings and 5 to 8 are the values. A demand of
                // 1234.5 prints as Dem=01234.5V. The secondary monitor is right-aligned in 12
                // characters with up to 6 significant digits.
                ret = String.Format("{0},[Status:{1}],[Faults:{2}],Dem={5:00000.0}{3},DemAct={6:00000.0}{3},Mon={7:00000.00}{3},{8,12:G6}{4}]",
                name, OutputStatus.ToString(),
                Faults.ToString(),
                PrimaryUnits, SecondaryUnits,
                PrimaryDemand,
                PrimaryDemandActual,
                PrimaryMonitor,
                SecondaryMonitor
                ); 
            }
            else
            {
                ret = "Do not parse this string. For display / debug / Logging only. Subject to change without notice.";
                warning_ToString = false;
            }

            return ret;
        }

        /// <summary>
        /// Seven columns: enable, status, fault, then demand, actual, primary monitor and secondary
        /// monitor. ToCsv emits the same seven.
        /// </summary>
        public String ToCsvHeader()
        {
            return
                String.Format("{0}_Ena,", prefix) +

                  OutputStatus.ToCsvHeader(prefix) + "," +
                    Faults.ToCsvHeader(prefix) + "," +

                 prefix + "_PriDem," +
                 prefix + "_PriAct," +
                 prefix + "_PriMon,"  +
                 prefix + "_SecMon";
        }
        public String ToCsv()
        {
            String ret;
            if (warning_ToCsv == false)
            {
                // Status and faults appear as four-digit hex, and the numeric fields follow in
                // header order. The two monitors are padded to width 13 with up to 8 significant
                // digits.
                ret =
                    ((Enable == true) ? "ENA" : "dis") + "," +
                    OutputStatus.ToCsv() + "," +
                    Faults.ToCsv() + ",";

                ret +=
                String.Format(
                    "{0:00000.0},{1:00000.0},{2,13:G8},{3,13:G8}",
                    PrimaryDemand,
                    PrimaryDemandActual,
                    PrimaryMonitor,
                    SecondaryMonitor);
            }
            else
            {
                // The six commas pad the warning out to the header's seven columns, so the first
                // row has the same column count as later rows.
                ret = "Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,";
                warning_ToCsv = false;
            }

            return ret;
        }

        #endregion


    }

    internal class CurrentOutput_EGT303 : Output_EGT303, IOutput_EGT303, IOutput, IPrimary, IWobble
    {
        private Boolean warning_ToString = true;
        private Boolean warning_ToCsv = true;

        public CurrentOutput_EGT303(Device d, ISystem_EGT303 _system, string pfx, string _namelocal, string _classificationlocal, float[] _volt_cal, float[] _percent_cal) :
            base(d, _system, pfx, _namelocal, _classificationlocal, _volt_cal, _percent_cal)
        {}

        #region Monitor
        public void GetPMonitor() { pmonitor.RefreshWith(GetFloat(prefix + ".IM")); }
        public void GetSMonitor() { smonitor.RefreshWith(GetFloat(prefix + ".VM")); }
        public void GetPActual() { pactual.RefreshWith(GetFloat(prefix + ".IA")); }
        public void GetPMax() { pmax.RefreshWith(GetFloat(prefix + ".IMAX")); }
        #endregion



        #region Interface solely used inside BriraDexWrapper(TM) DLL
        public string PrimaryUnits		{ get { return "A"; } }
        public string SecondaryUnits	{ get { return "V"; } }

        public void CheckForAndSetReadWriteParams()
        {
            enable                      .SendIfChanged(SetBool,  prefix + ".EN");
            pdemand                     .SendIfChanged(SetFloat, prefix + ".ID"); 
            pslew                       .SendIfChanged(SetFloat, prefix + ".IS"); 
            wobblerfrequency            .SendIfChanged(SetFloat, prefix + ".WF");
            wobblerdepth                .SendIfChanged(SetFloat, prefix + ".WD");  
        }

        public void GetAllParams()
        {
            // As in the voltage version, a failed .EN read leaves the other settings and pmax
            // unrefreshed.
            try { enable                   .RefreshWith(GetBool,  prefix + ".EN"); }
            catch { enable.RefreshWith(false); return; }  // the GetAll can throw exception on initial run, but we don't want to use that condition to set all the other outputs as unknown!!!
            pdemand                     .RefreshWith(GetFloat, prefix + ".ID");
            pslew                    .RefreshWith(GetFloat, prefix + ".IS");
            wobblerfrequency            .RefreshWith(GetFloat, prefix + ".WF");
            wobblerdepth                .RefreshWith(GetFloat, prefix + ".WD");
            GetPMax();
        }


        #endregion

        #region ToString and CSV

        public override String ToString()
        {
            String ret;
            if (warning_ToString == false)
            {
                // Demand values use three decimals, so 1.5 prints as Dem=1.500A, and monitors use
                // six. Unlike the voltage output, no comma separates the name from the status
                // block.
                ret = name + "" + 
                "[Status:" + OutputStatus.ToString() + "]," +
                "[Faults:" + Faults.ToString() + "]," +
                "Dem=" + String.Format("{0:0.000}", PrimaryDemand) + PrimaryUnits + "," +
                "DemAct=" + String.Format("{0:0.000}", PrimaryDemandActual) + PrimaryUnits + "," +
                "Mon=" + String.Format("{0:0.000000}", PrimaryMonitor) + PrimaryUnits + "," +
                String.Format("{0:0.000000}", SecondaryMonitor) + SecondaryUnits + "]";
            }
            else
            {
                ret = "Do not parse this string. For display / debug / Logging only. Subject to change without notice.";
                warning_ToString = false;
            }

            return ret;
        }

        public String ToCsvHeader()
        {
            return
                String.Format("{0}_Ena,", prefix) +

                  OutputStatus.ToCsvHeader(prefix) + "," +
                    Faults.ToCsvHeader(prefix) + "," +

                 prefix + "_PriDem," +
                 prefix + "_PriAct," +
                 prefix + "_PriMon,"  +
                 prefix + "_SecMon";
        }
        public String ToCsv()
        {
            String ret;
            if (warning_ToCsv == false)
            {
                ret =
                    ((Enable == true) ? "ENA" : "dis") + "," +
                    OutputStatus.ToCsv() + "," +
                    Faults.ToCsv() + ",";

                // Actual demand gets six decimals while demand gets three. The monitor columns use
                // the same width-13 G8 format as the voltage output.
                ret +=
                String.Format(
                    "{0:0.000},{1:0.000000},{2,13:G8},{3,13:G8}",
                    PrimaryDemand,
                    PrimaryDemandActual,
                    PrimaryMonitor,
                    SecondaryMonitor);
            }
            else
            {
                ret = "Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,";
                warning_ToCsv = false;
            }
            return ret;
        }

        #endregion
    }

    #endregion
}
