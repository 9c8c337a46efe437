/*
 * Models one output channel of the device as a set of cached parameters, with voltage-mode and
 * current-mode variants that differ only in which register suffixes they use and in their
 * formatting. Every register name is the instance prefix plus a dotted suffix, so a prefix P reads
 * its demand from "P.VD" in voltage mode or "P.ID" in current mode. The Get* methods and
 * GetAllParams pull values from the device into the parameter objects, and the property getters
 * then read from those objects. CheckForAndSetReadWriteParams pushes writable values that have
 * changed. ToCsv returns a warning row on its first call and data rows after that.
 */
using BriraDex.Power.Protocol.Core.V1;
using System;

namespace BriraDex.Power.Protocol.EG603.V1
{
    internal class Output_EG603 : SimplePsu
    {
        // Cannot be 'const string' if pfx is to have meaningful values
        // Cannot use inherited-CLASS constructors in a multi-inheritance world
        protected internal string prefix;
        protected internal string name;
        protected internal string classification;

        /// <summary>
        /// Writable parameters: the property setters call SetValue, and the subclasses'
        /// CheckForAndSetReadWriteParams passes each one to SendIfChanged. Timestamp has no setter
        /// here and is never sent or refreshed in this code.
        /// </summary>
        protected internal Param_ReadWrite<bool> enable = new Param_ReadWrite<bool>("enable", false);
        protected internal Param_ReadWrite<float> pdemand = new Param_ReadWrite<float>("pdemand", 0f);
        protected internal Param_ReadWrite<float> pslew = new Param_ReadWrite<float>("pslew", 0f);
        protected internal Param_ReadWrite<float> wobblerfrequency = new Param_ReadWrite<float>("wobblerfrequency", 0f);
        protected internal Param_ReadWrite<float> wobblerdepth = new Param_ReadWrite<float>("wobblerdepth", 0f);
        protected internal Param_ReadWrite<double> timestamp = new Param_ReadWrite<double>("timestamp", 0.0);

        /// <summary>
        /// Read-only parameters, updated only by the Get* methods of this class and its subclasses.
        /// </summary>
        protected internal Param_Readonly<EG603_FaultWarningFlags> faults = new Param_Readonly<EG603_FaultWarningFlags>("outputfaults", new EG603_FaultWarningFlags());
        protected internal Param_Readonly<float> pactual = new Param_Readonly<float>("pactual", 0);
        protected internal Param_Readonly<float> pmaxpos = new Param_Readonly<float>("pmaxpos", 0);
        protected internal Param_Readonly<float> pmaxneg = new Param_Readonly<float>("pmaxneg", 0);
        protected internal Param_Readonly<float> pmonitor = new Param_Readonly<float>("pmonitor", 0);
        protected internal Param_Readonly<float> smonitor = new Param_Readonly<float>("smonitor", 0);
        protected internal Param_Readonly<EG603_OutputStatus> outputStatus = new Param_Readonly<EG603_OutputStatus>("outputstat", new EG603_OutputStatus());

        // Cannot use inherited-CLASS constructors in a multi-inheritance world
        public Output_EG603(Device d, string pfx, string _namelocal, string _classificationlocal)
            : base(d)
        {
            prefix = pfx;
            name = _namelocal;
            classification = _classificationlocal;
        }

        public string OutputName { get { return name; } }
        public string Classification { get { return classification; } }
        public bool Enable { get { return enable.GetValue(); } set { enable.SetValue(value); } }
        public float PrimaryDemand { get { return pdemand.GetValue(); } set { pdemand.SetValue(value); } }
        /// <summary>
        /// Only the magnitude is stored, so setting -5 stores 5.
        /// </summary>
        public float PrimarySlewRate { get { return pslew.GetValue(); } set { pslew.SetValue(Math.Abs(value)); } }
        public float WobblerFrequency { get { return wobblerfrequency.GetValue(); } set { wobblerfrequency.SetValue(value); } }
        public float WobblerDepth { get { return wobblerdepth.GetValue(); } set { wobblerdepth.SetValue(value); } }
        /// <summary>
        /// Reads the Wobble flag of the status parameter, so its value changes only after
        /// GetOutputStatus has run.
        /// </summary>
        public bool WobblerEnabled { get { return outputStatus.GetValue().Wobble; } } // Based on status flags.  But no 'Get' needed
        public double Timestamp { get { return timestamp.GetValue(); } }

        public void GetOutputStatus()
        {
            // Reads the raw "prefix.ST" register and wraps the uint in an EG603_OutputStatus
            // before caching it.
            uint value = GetRegister(prefix + ".ST", -1, -1);
            outputStatus.RefreshWith(new EG603_OutputStatus(value));
        }

        public EG603_FaultWarningFlags Faults { get { return faults.GetValue(); } }
        public void GetFaults()
        {
            uint value = GetRegister(prefix + ".FLT", -1, -1);
            faults.RefreshWith(new EG603_FaultWarningFlags(value));
        }

        public float PrimaryDemandActual { get { return pactual.GetValue(); } }
        public float PrimaryDemandMaxPos { get { return pmaxpos.GetValue(); } }

        /// <summary>
        /// Reports 0 when the cached value is exactly 25000 and passes any other value through
        /// unchanged. The float comparison is exact, so 24999.9 is returned as it is.
        /// </summary>
        public float PrimaryDemandMaxNeg
        {   // Workaround for I5 soft connect testing issue
            // Known Issue with "not ready" yet (GUI1-26523)  I5 EG603 port of I5 PQ531ReplaceSoftConnectControl Soft Connect Testing Issue
            get { return pmaxneg.GetValue()!=25000 ? pmaxneg.GetValue() : 0; }
        }

        public float PrimaryMonitor { get { return pmonitor.GetValue(); } }
        public float SecondaryMonitor { get { return smonitor.GetValue(); } }
        public EG603_OutputStatus OutputStatus { get { return outputStatus.GetValue(); } }
    }




    internal class VoltageOutput_EG603 : Output_EG603, IOutput_EG603
    {
        /// <summary>
        /// Kept per instance, so each output returns its own warning row on its first ToCsv call.
        /// </summary>
        private bool warning_ToCsv = true;        // First Call gets a warning

        public VoltageOutput_EG603(Device d, string pfx, string _namelocal, string _classificationlocal)
               : base(d,pfx,_namelocal, _classificationlocal) { }  // Explicit call as overloading doesn't inherit the constructor from SimplePSU

        /// <summary>
        /// In voltage mode the primary monitor is the voltage register (.VM) and the secondary is
        /// the current register (.IM). The current-mode class swaps these two.
        /// </summary>
        public void GetPMonitor() { pmonitor.RefreshWith(GetFloat(prefix + ".VM", -1, -1)); }
        public void GetSMonitor() { smonitor.RefreshWith(GetFloat(prefix + ".IM", -1, -1)); }

        public void GetPActual() { pactual.RefreshWith(GetFloat(prefix + ".VA", -1, -1)); }
        public void GetPMaxPos() { pmaxpos.RefreshWith(GetFloat(prefix + ".VPOS", -1, -1)); }
        public void GetPMaxNeg() { pmaxneg.RefreshWith(GetFloat(prefix + ".VNEG", -1, -1)); }

        public string PrimaryUnits { get { return "V"; } }
        public string SecondaryUnits { get { return "A"; } }


        /// <summary>
        /// Sends in this order: enable, demand, slew, wobbler frequency, wobbler depth. Only values
        /// that SendIfChanged finds changed are written.
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {   // NOTE: Timestamp not supported
            enable.SendIfChanged(SetBool, prefix + ".EN");
            pdemand.SendIfChanged(SetFloat, prefix + ".VD");
            pslew.SendIfChanged(SetFloat, prefix + ".VR");

            wobblerfrequency.SendIfChanged(SetFloat, prefix + ".WF");
            wobblerdepth.SendIfChanged(SetFloat, prefix + ".WD");
        }

        public void GetAllParams()
        {
            enable.RefreshWith(GetBool, prefix + ".EN");
            pdemand.RefreshWith(GetFloat, prefix + ".VD");
            pslew.RefreshWith(GetFloat, prefix + ".VR");

            // Any exception from the wobbler reads is caught and the value is set to 0. This lets
            // GetAllParams still reach the limit reads below.
            try
            {
                wobblerfrequency.RefreshWith(GetFloat, prefix + ".WF");
            }
            catch
            {
                wobblerfrequency.RefreshWith(0);      // No wobbles, no problem
            }

            try
            {
                wobblerdepth.RefreshWith(GetFloat, prefix + ".WD");
            }
            catch
            {
                wobblerdepth.RefreshWith(0);      // No wobbles, no problem
            }

            // Only the limits are refreshed here. Status, faults, the actual demand and the
            // monitors need their own Get* calls.
            GetPMaxPos();
            GetPMaxNeg();
        }

        public override string ToString()
        {
            // Arguments {3} and {4} are the primary and secondary units. The demand is
            // zero-padded, so 12.5 prints as "00012.5". The secondary monitor is right-aligned in
            // 12 characters using G6.
            return string.Format("{0},[Status:{1}],[Faults:{2}],Dem={5:00000.0}{3},DemAct={6:00000.0}{3},Mon={7:00000.00}{3},{8,12:G6}{4}]",
                    name, OutputStatus.ToString(), Faults.ToString(), PrimaryUnits, SecondaryUnits, PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
        }

        public string ToCsvHeader()
        {   // Prefix with "_" because before& after values both are around
            // With prefix P the line starts "P_Ena". It is followed by the status and fault column
            // headers, then "P_PriDem,P_PriAct,P_PriMon,P_SecMon".
            return string.Format("{0}_Ena,{1},{2},{0}_PriDem,{0}_PriAct,{0}_PriMon,{0}_SecMon",
                    prefix, OutputStatus.ToCsvHeader(prefix), Faults.ToCsvHeader(prefix));
        }

        public string ToCsv()
        {
            string ret;

            // After the first call this always builds a data row: "ENA" or "dis", then the status
            // and fault fields, then the demand, actual and both monitors. The monitors are padded
            // to 13 characters using G8.
            if (!warning_ToCsv)
            {   // Later calls give the values
                ret = string.Format("{0},{1},{2},", Enable ? "ENA" : "dis", OutputStatus.ToCsv(), Faults.ToCsv());
                ret += string.Format("{0:00000.0},{1:00000.0},{2,13:G8},{3,13:G8}", PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
            }
            else
            {   // First Call gets a warning
                // The six trailing commas keep the column count equal to the header.
                ret = "Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,";
                warning_ToCsv = false;
            }

            return ret;
        }
        
  // End of Voltage mode
    }




    /// <summary>
    /// Demand and slew use the .ID and .IR registers, and the primary monitor is current. Wobbler
    /// parameters are neither read nor written here, so they keep their initial or last set values.
    /// </summary>
    internal class CurrentOutput_EG603 : Output_EG603, IOutput_EG603
    {   // class to work just like VoltageOutput_EG603, but with Current Demand

        private bool warning_ToCsv = true;        // First Call gets a warning

        public CurrentOutput_EG603(Device d, string pfx, string _namelocal, string _classificationlocal)
                : base(d, pfx, _namelocal, _classificationlocal) { }  // Explicit call as overloading doesn't inherit the constructor from SimplePSU

        public void GetPMonitor() { pmonitor.RefreshWith(GetFloat(prefix + ".IM", -1, -1)); }
        public void GetSMonitor() { smonitor.RefreshWith(GetFloat(prefix + ".VM", -1, -1)); }

        public void GetPActual() { pactual.RefreshWith(GetFloat(prefix + ".IA", -1, -1)); }
        public void GetPMaxPos() { pmaxpos.RefreshWith(GetFloat(prefix + ".IPOS", -1, -1)); }
        public void GetPMaxNeg() { pmaxneg.RefreshWith(GetFloat(prefix + ".INEG", -1, -1)); }

        public string PrimaryUnits { get { return "A"; } }
        public string SecondaryUnits { get { return "V"; } }


        /// <summary>
        /// Only enable, demand and slew are sent. Values put into WobblerFrequency or WobblerDepth
        /// on this class are stored but never written to the device.
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {   // NOTE: Timestamp not supported
            enable.SendIfChanged(SetBool, prefix + ".EN");
            pdemand.SendIfChanged(SetFloat, prefix + ".ID");
            pslew.SendIfChanged(SetFloat, prefix + ".IR");
        }

        /// <summary>
        /// As in voltage mode, only the writable values and the two limits are refreshed. No
        /// exceptions are caught here, so a failed read stops the method.
        /// </summary>
        public void GetAllParams()
        {
            enable.RefreshWith(GetBool, prefix + ".EN");
            pdemand.RefreshWith(GetFloat, prefix + ".ID");
            pslew.RefreshWith(GetFloat, prefix + ".IR");

            GetPMaxPos();
            GetPMaxNeg();
        }

        public override string ToString()
        {
            // The demand uses three decimals (1.5 prints "1.500"). Both monitors use six decimals
            // with no padding.
            return string.Format("{0}[Status:{1}],[Faults:{2}],Dem={5:0.000}{3},DemAct={6:0.000}{3},Mon={7:0.000000}{3},{8:0.000000}{4}]",
                    name, OutputStatus.ToString(), Faults.ToString(), PrimaryUnits, SecondaryUnits, PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
        }

        public string ToCsvHeader()
        {   // Prefix with "_" because before& after values both are around
            return string.Format("{0}_Ena,{1},{2},{0}_PriDem,{0}_PriAct,{0}_PriMon,{0}_SecMon",
                    prefix, OutputStatus.ToCsvHeader(prefix), Faults.ToCsvHeader(prefix));
        }

        public string ToCsv()
        {
            string ret;

            if (!warning_ToCsv)
            {   // Later calls give the values
                ret = string.Format("{0},{1},{2},", Enable ? "ENA" : "dis", OutputStatus.ToCsv(), Faults.ToCsv());
                // The actual demand gets six decimals while the demand itself gets three. The
                // monitors use the same 13-character G8 fields as voltage mode.
                ret += string.Format("{0:0.000},{1:0.000000},{2,13:G8},{3,13:G8}", PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
            }
            else
            {   // First Call gets a warning
                // This is the same fixed warning row as in voltage mode. It is returned once and
                // then the flag is cleared.
                ret = "Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,";
                warning_ToCsv = false;
            }

            return ret;
        }



    }

}
