using System;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Core.Helpers;
namespace BriraDex.Power.Protocol.XRG70.V1
{
    #region Output base classes - Not Public
    internal class Output_XRG70 : SimplePsu
    {             // Base class, one for each power output. 
        // First step commonizes everything in both VolOut and CurOut that IS NOT class specific.
        #region Parameters        
        protected internal String name;
        protected internal String classification;

        protected internal Param_ReadWrite<Boolean> enable = new Param_ReadWrite<Boolean>("enable", false);
        protected internal Param_ReadWrite<Single> pdemand = new Param_ReadWrite<Single>("pdemand", 0);
        protected internal Param_ReadWrite<Single> pslew = new Param_ReadWrite<Single>("pslew", 0);
        protected internal Param_Readonly<XRG70_OutputStatus> outputStatus = new Param_Readonly<XRG70_OutputStatus>("outputstatus", new XRG70_OutputStatus(false, false,false,false,false));
        protected internal Param_Readonly<Single> pactual = new Param_Readonly<Single>("pactual", 0);
        protected internal Param_Readonly<Single> pmonitor = new Param_Readonly<Single>("pmonitor", 0);
        protected internal Param_Readonly<Single> smonitor = new Param_Readonly<Single>("smonitor", 0);
        protected internal Param_ReadWrite<double> timestamp = new Param_ReadWrite<double>("timestamp", 0);        
        protected internal Param_Readonly<Single> primaryAdc = new Param_Readonly<Single>("padc", 0);
        protected internal Param_Readonly<Single> secondardAdc = new Param_Readonly<Single>("sadc", 0);
        #endregion
        #region CTOR
        public Output_XRG70(Device d, String _namelocal, String _classificationlocal) : base(d) 
        {
            name = _namelocal;
            classification = _classificationlocal;
        }
        #endregion
        #region Getter/Setters
        public String OutputName { get { return name; } }
        public String Classification { get { return classification; } }

        public Boolean Enable { get { return enable.GetValue(); } set { enable.SetValue(value); } }
        
        public Single PrimaryDemand { get { return pdemand.GetValue(); } set { pdemand.SetValue(Math.Abs(value)); } } // Generic for mul inheritance.
        public Single PrimarySlewRate { get { return pslew.GetValue(); } set { pslew.SetValue(Math.Abs(value)); } }

        public XRG70_OutputStatus OutputStatus { get { return outputStatus.GetValue(); } }

        public Single PrimaryDemandActual { get { return pactual.GetValue(); } }
        public Single PrimaryMonitor { get { return pmonitor.GetValue(); } }
        public Single SecondaryMonitor { get { return smonitor.GetValue(); } }
        public double Timestamp { get { return timestamp.GetValue(); } }

        public Single PrimaryMonitorRaw { get { return primaryAdc.GetValue(); } }
        public Single SecondaryMonitorRaw { get { return secondardAdc.GetValue(); } }
        #endregion

    }
    #endregion
    #region MEAT of Main Classes
    internal class VoltageOutput_XRG70 : Output_XRG70, IBeam_XRG70
    {
        #region Parameters
        protected internal Param_ReadWrite<Single> sdemand = new Param_ReadWrite<Single>("sdemand", 0);                        
        protected internal Param_Readonly<Single> sdemandactual = new Param_Readonly<Single>("sdemandactual", 0);
        #endregion
        #region CTOR
        public VoltageOutput_XRG70(Device d, String _namelocal, String _classificationlocal): base(d, _namelocal, _classificationlocal) { }
        #endregion
        #region Getters/Setters
        public Single SecondaryDemand
        {
            get { return sdemand.GetValue(); }
            set { sdemand.SetValue(Math.Abs(value)); }
        }

        public Single SecondaryDemandActual { get { return sdemandactual.GetValue(); } }
        #endregion
        #region Primitive Send - "SendIfChanged" Actions
        // This is the send action for primitive enable.SendIfChanged() [See first line of "CheckForAndSetReadWriteParams"]
        public void SetEnable(String unused, bool enable, int timeout, int retries)
        {
            // Warning - if not careful you can just wait for response and do a SetString even when setting to disable.
            // This can potentially create a "deadlock" - i.e. drop communications and just sit there waiting.

            if (enable == true) SetString("X", "", -1, -1);
            else SetString("O", "", -1, -1); // Recommended not to wait for response here as stop output has no effect if there are comms issues.
        }
        private void SetVDemand(String unused, Single demand, int timeout, int retries)
        {
            if (demand > PrimaryDemandMaxPos) demand = PrimaryDemandMaxPos;
            UInt16 UIntDemand = Convert.ToUInt16(demand / (PrimaryDemandMaxPos / Convert.ToSingle(4095)));
            SetString("V", UIntDemand.ToString("X3"), -1, -1);
        }
        private void SetIDemand(String unused, Single demand, int timeout, int retries)
        {
            if (demand > SecondaryDemandMaxPos) demand = SecondaryDemandMaxPos;
            UInt16 UIntDemand = Convert.ToUInt16(demand / (SecondaryDemandMaxPos / Convert.ToSingle(4095)));
            SetString("I", UIntDemand.ToString("X3"), -1, -1);
        }
        private void SetSlewRate(String unused, Single slew, int timeout, int retries)
        {
            UInt32 scaledSlewRate = Convert.ToUInt32(Math.Min(4095f, PrimaryDemandMaxPos / (.05f * Math.Abs(slew)))); // Long winded equation from original Service Trace    
            SetString("U", scaledSlewRate.ToString("X3"), -1, -1);
        }
        #endregion
        #region Primitive Get - Polled updates
        public void GetPolledParams()
        {
            UInt32 adc_volt = GetRegister("V", -1, -1);
            UInt32 adc_curr = GetRegister("I", -1, -1);
            primaryAdc.RefreshWith(adc_volt);
            secondardAdc.RefreshWith(adc_curr);
            timestamp.RefreshWith(GetTimestamp());
            pmonitor.RefreshWith(Convert.ToSingle(adc_volt) * (PrimaryDemandMaxPos / Convert.ToSingle(4095)));
            smonitor.RefreshWith(Convert.ToSingle(adc_curr) * (SecondaryDemandMaxPos / Convert.ToSingle(4095)));
        }
        public void GetPolledDemands()
        {
            GetRegister("U", -1, -1);
            UInt32 timpsAct = GetRegister("A", -1, -1);
            pactual.RefreshWith(Convert.ToSingle(timpsAct) * (PrimaryDemandMaxPos / Convert.ToSingle(4095)));
            sdemandactual.RefreshWith(Convert.ToSingle(timpsAct) * (SecondaryDemandMaxPos / Convert.ToSingle(4095)));
        }
        #endregion
        #region Interface Implementation Body
        public String PrimaryUnits { get { return "V"; } }
        public String SecondaryUnits { get { return "A"; } }

        public Single PrimaryDemandMaxPos { get { return 60000; } } // identical for all variants
        public Single PrimaryDemandMaxNeg { get { return 0; } }
        public Single SecondaryDemandMaxPos { get { return 0.0012f; } } // Secondary demand is variant specific, these different for each child class.
        public Single SecondaryDemandMaxNeg { get { return 0; } }

        /// <summary>
        /// Uses the pair of getter and setter parameters to check if the intented values are different to the actual values, and if so reattempt to send the correct values.
        /// </summary>        
        public void CheckForAndSetReadWriteParams()
        {
            enable.SendIfChanged(SetEnable, "");
            pdemand.SendIfChanged(SetVDemand, "");
            sdemand.SendIfChanged(SetIDemand, "");
            pslew.SendIfChanged(SetSlewRate, "");
        }
        /// <summary>
        /// For nonpolled parameters that should be set (i.e. Read and Write) but don't change often, call during initial at connection and read the register to update the held copy at startup to reflect the unit.
        /// </summary>
        public void GetAllParams()
        {
            pdemand.RefreshWith(PrimaryDemandActual); // Read back the currently set value (may not be in loop yet) and make the value that the intended value for other to use declaratively
            sdemand.RefreshWith(SecondaryDemandActual);
            if (PrimarySlewRate == 0)
                pslew.RefreshWith(8600);
        }
        #endregion
        #region ToString and CSV
        bool warning_ToString = true;
        bool warning_ToCsv = true;
        public override string ToString()
        {
            string outString; if (warning_ToString == false)
            {
                outString = string.Format("{0}:{1}V,{2}A {3}V,{4}A", name, Formatter.ToString_SI(PrimaryDemand, 5), Formatter.ToString_SI(SecondaryDemand, 4), Formatter.ToString_SI(PrimaryMonitor, 6), Formatter.ToString_SI(SecondaryMonitor, 6));
            }
            else { outString = "Do not parse this string. For display / debug / Logging only. Subject to change without notice."; warning_ToString = false; }
            return outString;
        }
        public string ToCsvHeader()
        {
            return string.Format("b_Ena,b_PriDem,b_PriAct,b_SecDem,b_SecAct,b_PriMon,b_SecMon");
        }
        public string ToCsv()
        {
            string outString;
            if (warning_ToCsv == false)
            {
                outString = string.Format("{0},", Enable ? "ENA" : "dis");
                outString += string.Format("{0:00000.0},{1:00000.0},{2,12:G6},{3,12:G6},{4:00000.0},{5,12:G6}", PrimaryDemand, PrimaryDemandActual, SecondaryDemand, SecondaryDemandActual, PrimaryMonitor, SecondaryMonitor);
            }
            else { outString = "Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,"; warning_ToCsv = false; }
            return outString;
        }
        #endregion
    }
    #endregion
}
