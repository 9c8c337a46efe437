/*
 * Holds one EG353 output's settings and readings, each behind its own lock, on a Device shared
 * with the rest of the supply. Because the Device is shared, this part never opens or closes the
 * link. The property setters only store values in the read-write parameters. The read-only
 * readings change only through RefreshWith, as GetOutputStatus and GetFaults do, and every getter
 * returns whatever was stored last.
 */
using BriraDex.Power.Protocol.Core.V1;

using System;


namespace BriraDex.Power.Protocol.EG353.V1
{
    /// <summary>
    /// Shared base for one EG353 output. The setters only hold the values; the polling thread sends
    /// the changed ones, and the readings are refreshed either one key at a time or from the ALL
    /// frame (EG353Unit_WithPollableInterface).
    /// </summary>
    class Output_EG353 : SimplePsu
    {
        /// <summary>
        /// Prefix for every key this output reads and for its CSV column names; for example, a
        /// prefix of X gives the keys X.ST and X.FLT.
        /// </summary>
        protected internal String prefix;
        protected internal String name;
        protected internal String classification;
        /// <summary>
        /// Read-write parameters: the setters below store into these, and they hold false or zero
        /// until a value is set or read back.
        /// </summary>
        protected internal Param_ReadWrite<bool> enable = new Param_ReadWrite<bool>("enable", false);
        protected internal Param_ReadWrite<float> pdemand = new Param_ReadWrite<float>("pdemand", 0f);
        protected internal Param_ReadWrite<float> pslew = new Param_ReadWrite<float>("pslew", 0f);
        protected internal Param_ReadWrite<float> wobblerfrequency = new Param_ReadWrite<float>("wobblerfrequency", 0f);
        protected internal Param_ReadWrite<float> wobblerdepth = new Param_ReadWrite<float>("wobblerdepth", 0f);
        protected internal Param_ReadWrite<double> timestamp = new Param_ReadWrite<double>("timestamp", 0);

        /// <summary>
        /// Readings that only RefreshWith changes; they start at the default flag value or 0.
        /// </summary>
        protected internal Param_Readonly<EG353_FaultFlags> faults = new Param_Readonly<EG353_FaultFlags>("outputfaults", default(EG353_FaultFlags));
        protected internal Param_Readonly<Single> pactual = new Param_Readonly<Single>("pactual", 0f);
        protected internal Param_Readonly<Single> pmax = new Param_Readonly<Single>("pmax", 0f);
        protected internal Param_Readonly<Single> pmonitor = new Param_Readonly<Single>("pmonitor", 0f);
        protected internal Param_Readonly<Single> smonitor = new Param_Readonly<Single>("smonitor", 0f);
        protected internal Param_Readonly<EG353_OutputStatus> outputStatus = new Param_Readonly<EG353_OutputStatus>("outputstat", default(EG353_OutputStatus));

        /// <summary>
        /// Uses the sharing constructor of SimplePsu, so calling Open or Close on this output
        /// throws InvalidOperationException.
        /// </summary>
        public Output_EG353(Device d, string pfx, string _namelocal, string _classificationlocal) : base(d)
        {
            prefix = pfx;
            name = _namelocal;
            classification = _classificationlocal;
        }

        public string OutputName
        {
            get
            {
                return name;
            }
        }

        public string Classification
        {
            get
            {
                return classification;
            }
        }

        /// <summary>
        /// Each getter takes its own parameter's lock, so reading several properties one after
        /// another can mix values from different refreshes.
        /// </summary>
        public bool Enable
        {
            get
            {
                return enable.GetValue();
            }
            set
            {
                enable.SetValue(value);
            }
        }

        public float PrimaryDemand
        {
            get
            {
                return pdemand.GetValue();
            }
            set
            {
                pdemand.SetValue(value);
            }
        }

        public float PrimarySlewRate
        {
            get
            {
                return pslew.GetValue();
            }
            set
            {
                // The sign is dropped: setting -5 stores 5, and reading the property back gives 5.
                pslew.SetValue(Math.Abs(value));
            }
        }

        public float WobblerFrequency
        {
            get
            {
                return wobblerfrequency.GetValue();
            }
            set
            {
                wobblerfrequency.SetValue(value);
            }
        }

        public float WobblerDepth
        {
            get
            {
                return wobblerdepth.GetValue();
            }
            set
            {
                wobblerdepth.SetValue(value);
            }
        }

        /// <summary>
        /// Comes from the last output status read, not from the wobbler settings, so it changes
        /// only after the status is refreshed.
        /// </summary>
        public bool WobblerEnabled
        {
            get
            {
                return outputStatus.GetValue().Wobble;
            }
        }

        /// <summary>
        /// This class has no setter for it and never refreshes it, so its value depends on whatever
        /// updates the parameter, and it stays 0 until then.
        /// </summary>
        public double Timestamp
        {
            get
            {
                return timestamp.GetValue();
            }
        }

        /// <summary>
        /// Reads register key prefix.ST and wraps it in EG353_OutputStatus; if the read throws,
        /// RefreshWith is never reached and the old status stays.
        /// </summary>
        public void GetOutputStatus()
        {
            outputStatus.RefreshWith(new EG353_OutputStatus(GetRegister(prefix + ".ST")));
        }

        public EG353_OutputStatus OutputStatus
        {
            get
            {
                return outputStatus.GetValue();
            }
        }

        /// <summary>
        /// Same pattern with key prefix.FLT for the fault flags, leaving the old flags in place
        /// when the read throws.
        /// </summary>
        public void GetFaults()
        {
            faults.RefreshWith(new EG353_FaultFlags(GetRegister(prefix + ".FLT")));
        }

        public EG353_FaultFlags Faults
        {
            get
            {
                return faults.GetValue();
            }
        }

        public float PrimaryDemandActual
        {
            get
            {
                return pactual.GetValue();
            }
        }

        /// <summary>
        /// Both limits come from the one pmax reading: pmax 2000 gives MaxPos 2000 and MaxNeg 0,
        /// while pmax -500 gives MaxPos 0 and MaxNeg -500.
        /// </summary>
        public float PrimaryDemandMaxPos
        {
            get
            {
                return Math.Max(pmax.GetValue(), 0f);
            }
        }

        public float PrimaryDemandMaxNeg
        {
            get
            {
                return Math.Min(pmax.GetValue(), 0f);
            }
        }

        public float PrimaryMonitor
        {
            get
            {
                return pmonitor.GetValue();
            }
        }

        public float SecondaryMonitor
        {
            get
            {
                return smonitor.GetValue();
            }
        }

        /// <summary>
        /// Seven columns, the same for voltage and current outputs.
        /// </summary>
        public string ToCsvHeader()
        {
            // The status and fault header parts come from the current flag objects. With prefix B,
            // the other columns read B_Ena, B_PriDem, B_PriAct, B_PriMon and B_SecMon, and there
            // is no trailing comma.
            return String.Format("{0}_Ena,{1},{2},{0}_PriDem,{0}_PriAct,{0}_PriMon,{0}_SecMon",
                prefix, OutputStatus.ToCsvHeader(prefix), Faults.ToCsvHeader(prefix));
        }
    }
}
