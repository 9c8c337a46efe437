using System;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Core.Helpers;

namespace BriraDex.Power.Protocol.EG323.V1
{
    /// <summary>
    /// Access to Output at protocol level
    /// </summary>
    internal class Output_EG323 : SimplePsu
    {
    #region Implementation

        protected internal string prefix;
        protected internal string name;
        protected internal string classification;

        /// <summary>
        /// Control the on and off of the HV Output
        /// </summary>
        protected internal Param_ReadWrite<bool> enable = new Param_ReadWrite<bool>("enable", false);

        /// <summary>
        /// Demand the HV Output
        /// </summary>
        protected internal Param_ReadWrite<float> pdemand = new Param_ReadWrite<float>("pdemand", 0);

        /// <summary>
        /// Change the rate of change of HV current or voltage
        /// </summary>
        protected internal Param_ReadWrite<float> pslew = new Param_ReadWrite<float>("pslew", 0);

        /// <summary>
        /// Control the wobbler frequency
        /// </summary>
        protected internal Param_ReadWrite<float> wobblerfrequency = new Param_ReadWrite<float>("wobblerfrequency", 0);

        /// <summary>
        /// Control the wobbler depth as a percentage of primary demand
        /// </summary>
        protected internal Param_ReadWrite<float> wobblerdepth = new Param_ReadWrite<float>("wobblerdepth", 0);

        /// <summary>
        /// The preset time information
        /// </summary>
        protected internal Param_ReadWrite<double> timestamp = new Param_ReadWrite<double>("timestamp", 0);

        /// <summary>
        /// Faults that have caused the output to go off
        /// </summary>
        protected internal Param_Readonly<EG323_FaultFlags> faults = new Param_Readonly<EG323_FaultFlags>("outputfaults", default(EG323_FaultFlags));

        /// <summary>
        /// Actual value of Set at last execution
        /// </summary>
        protected internal Param_Readonly<float> pactual = new Param_Readonly<float>("pactual", 0);

        /// <summary>
        /// Max Power set for this unit
        /// </summary>
        protected internal Param_Readonly<float> pmax = new Param_Readonly<float>("pmax", 0);

        /// <summary>
        /// Monitor of Primary V or I
        /// </summary>
        protected internal Param_Readonly<float> pmonitor = new Param_Readonly<float>("pmonitor", 0);

        /// <summary>
        /// Monitor of Secondary V or I
        /// </summary>
        protected internal Param_Readonly<float> smonitor = new Param_Readonly<float>("smonitor", 0);

        /// <summary>
        /// Read back the status of the output registers
        /// </summary>
        protected internal Param_Readonly<EG323_OutputStatus> outputStatus = new Param_Readonly<EG323_OutputStatus>("outputstat", default(EG323_OutputStatus));

        /// <summary>
        /// Constructor
        /// </summary>
        public Output_EG323(Device d, String pfx, String _namelocal)
            : base(d)
        {
            prefix = pfx;
            name = _namelocal;
            // The beam sits on the grounded module; every other output floats on the beam
            // potential with the floating module.
            classification = (pfx == "B") ? "GROUNDED" : "FLOATING";
        }

        /// <summary>
        /// Fit name, very handle on user interface side
        /// </summary>
        public String OutputName
        {
            get { return name; }
        }

        /// <summary>
        /// Module the output sits on: "GROUNDED" or "FLOATING"
        /// </summary>
        public String Classification
        {
            get { return classification; }
        }

    #region Control Registers
        /// <summary>
        /// Enable HV Voltage or Current from the related PSU
        /// </summary>
        public bool Enable
        {
            get { return enable.GetValue(); }
            set { enable.SetValue(value); }
        }

        /// <summary>
        /// Demand the primary quantity ( V or I )
        /// </summary>
        public float PrimaryDemand
        {
            get { return pdemand.GetValue(); }
            set { pdemand.SetValue(value); }
        }

        /// <summary>
        /// Control the slew rate of the module ramps
        /// </summary>
        public float PrimarySlewRate
        {
            get { return pslew.GetValue(); }
            // The slew rate is stored as a magnitude, so -10 becomes 10.
            set { pslew.SetValue(Math.Abs(value)); }
        }

        /// <summary>
        /// Control the signal frequency of the wobbler
        /// </summary>
        public float WobblerFrequency
        {
            get { return wobblerfrequency.GetValue(); }
            set { wobblerfrequency.SetValue(value); }
        }

        /// <summary>
        /// Control the signal depth of the wobbler
        /// </summary>
        public float WobblerDepth
        {
            get { return wobblerdepth.GetValue(); }
            set { wobblerdepth.SetValue(value); }
        }

        /// <summary>
        /// Wobbler running, from the output status bits
        /// </summary>
        public bool WobblerEnabled
        {
            get { return outputStatus.GetValue().Wobble; }
        }

        /// <summary>
        /// Send Preset question
        /// </summary>
        public double Timestamp
        {
            get { return timestamp.GetValue(); }
        }
    #endregion

    #region Diadnostic (read only) registers

        /// <summary>
        /// Read back the status bits
        /// </summary>
        public void GetOutputStatus()
        {
            UInt32 regs = GetRegister(prefix + ".ST", -1, -1);
            outputStatus.RefreshWith(new EG323_OutputStatus(regs));
        }

        /// <summary>
        /// Read back the Output fault register
        /// </summary>
        public EG323_FaultFlags Faults
        {
            get { return faults.GetValue(); }
        }

        /// <summary>
        /// Read back the fault status bits
        /// </summary>
        public void GetFaults()
        {
            UInt32 regs = GetRegister(prefix + ".FLT", -1, -1);
            faults.RefreshWith(new EG323_FaultFlags(regs));
        }

        /// <summary>
        /// Actual value of Primary Demand at last execution
        /// </summary>
        public float PrimaryDemandActual
        {
            get { return pactual.GetValue(); }
        }

        /// <summary>
        /// Max total power setting of the output module 
        /// </summary>
        public float PrimaryDemandMaximum
        {
            get { return pmax.GetValue(); }
        }

        /// <summary>
        /// Positive limit: the maximum when it is positive, else 0
        /// </summary>
        public float PrimaryDemandMaxPos
        {
            get { return (pmax.GetValue() >= 0) ? pmax.GetValue() : 0; }
        }

        /// <summary>
        /// Negative limit: the maximum when it is negative, else 0
        /// </summary>
        public float PrimaryDemandMaxNeg
        {
            get { return (pmax.GetValue() <= 0) ? pmax.GetValue() : 0; }
        }

        /// <summary>
        /// Ongoing monitor of primary V or I
        /// </summary>
        public float PrimaryMonitor
        {
            get { return pmonitor.GetValue(); }
        }

        /// <summary>
        /// Ongoing monitor of secondary V or I
        /// </summary>
        public float SecondaryMonitor
        {
            get { return smonitor.GetValue(); }
        }

        /// <summary>
        /// Read back the status bits
        /// </summary>
        public EG323_OutputStatus OutputStatus
        {
            get { return outputStatus.GetValue(); }
        }


        private string[] CalMessages = new string[] {"CAL_PDAC_C", "CAL_PDAC_X1", "CAL_PDAC_X2",
        "CAL_PADC_C", "CAL_PADC_X1", "CAL_PADC_X2",
        "CAL_RFB_C", "CAL_RFB_X1", "CAL_RFB_X2",
        "CAL_SADC_C", "CAL_SADC_X1", "CAL_SADC_X2"};

        public float[] GetCalibration()
        {
            // Twelve entries, one for each CalMessages entry, in the same order.
            float[] f = new float[12];

            int i = 0;
            foreach (string cm in CalMessages)
            {
                // Values start as NaN, so after a failed read every unread entry stays NaN while
                // earlier ones keep their values.
                f[i++] = Single.NaN;
            }

            i = 0;
            try
            {
                foreach (string message in CalMessages)
                {
                    // Reading stops at the first failure; the error goes only to the console and
                    // the partial array is returned.
                    f[i++] = device.protocol.GetFloat(prefix + "." + message, -1, -1);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return f;
        }

        public void SetCalibration(float[] calparams)
        {
            SetCalibration_WithStoreOption(calparams, true);
        }
        public void SetCalibration_WithStoreOption(float[] calparams, bool CommitToStorage)
        {
            int i = 0;
            try
            {
                foreach (string message in CalMessages)
                {
                    // calparams needs at least 12 entries. A shorter array throws partway, after
                    // the earlier values are sent, and nothing is saved; the caller gets the error.
                    float p = calparams[i++];
                    // NaN entries are skipped, so an array from GetCalibration can be written back
                    // and will change only the values that were read.
                    if (!Single.IsNaN(p))
                    {
                        device.protocol.SetFloat(prefix + "." + message, p, -1, -1);
                    }
                }
                // CAL_SAVE runs only if every write succeeded, with a 1000 ms timeout; failures
                // are logged on the console and passed on to the caller.
                if (CommitToStorage)
                    device.protocol.RunCommand(prefix + ".CAL_SAVE", 1000, -1);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }
        public void SetCalibrationNewBuildDefault()
        {
            try
            {
                // The reset-to-default and load-from-flash commands log a failure on the
                // console and pass it on to the caller.
                device.protocol.RunCommand(prefix + ".CAL_DEFAULT", -1, -1);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }
        public void SetCalibrationLoadFromFlash()
        {
            try
            {
                device.protocol.RunCommand(prefix + ".CAL_LOAD", -1, -1);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

    #endregion
    #endregion
    }
}
