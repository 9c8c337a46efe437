/*
 * Base class for one output channel of the unit. It holds cached settings that callers change and
 * readings that the polling frame or the Get methods refresh. Device keys are the prefix plus a
 * suffix such as .ST, .FLT or .CAL_SAVE. Calibration is twelve values addressed in CalMessages
 * order. GetCalibration reads them and SetCalibration_WithStoreOption writes them.
 * SetCalToConstant writes fixed tables or runs a device command, and it pauses the shared system's
 * polling around that work so Poll makes no frame reads meanwhile.
 */
using BriraDex.Power.Protocol.Core.V1;

using System;


namespace BriraDex.Power.Protocol.EG303.V1
{
    class Output_EG303 : SimplePsu
    {
        protected ISystem_EG303 _system;
        protected internal String prefix;
        protected internal String name;
        protected internal String classification;
        protected internal Param_ReadWrite<bool> enable = new Param_ReadWrite<bool>("enable", false);
        protected internal Param_ReadWrite<float> pdemand = new Param_ReadWrite<float>("pdemand", 0f);
        protected internal Param_ReadWrite<float> pslew = new Param_ReadWrite<float>("pslew", 0f);
        protected internal Param_ReadWrite<float> wobblerfrequency = new Param_ReadWrite<float>("wobblerfrequency", 0f);
        protected internal Param_ReadWrite<float> wobblerdepth = new Param_ReadWrite<float>("wobblerdepth", 0f);
        /// <summary>
        /// Refreshed from GetTimestamp each time the unit decodes a frame block for this output.
        /// </summary>
        protected internal Param_ReadWrite<double> timestamp = new Param_ReadWrite<double>("timestamp", 0);

        /// <summary>
        /// faults and outputStatus start as default structs until a frame block or
        /// GetFaults/GetOutputStatus fills them. pactual, pmonitor and smonitor are likewise
        /// refreshed by the frame decoder.
        /// </summary>
        protected internal Param_Readonly<EG303_FaultFlags> faults = new Param_Readonly<EG303_FaultFlags>("outputfaults", default(EG303_FaultFlags));
        protected internal Param_Readonly<Single> pactual = new Param_Readonly<Single>("pactual", 0f);
        protected internal Param_Readonly<Single> pmax = new Param_Readonly<Single>("pmax", 0f);
        protected internal Param_Readonly<Single> pmonitor = new Param_Readonly<Single>("pmonitor", 0f);
        protected internal Param_Readonly<Single> smonitor = new Param_Readonly<Single>("smonitor", 0f);
        protected internal Param_Readonly<EG303_OutputStatus> outputStatus = new Param_Readonly<EG303_OutputStatus>("outputstat", default(EG303_OutputStatus));

        /// <summary>
        /// The order fixes each array index: three entries (C, X1, X2) each for PDAC, PADC, RFB and
        /// SADC, so index 4 is CAL_PADC_X1. Every calibration array used here is indexed this way.
        /// </summary>
        string[] CalMessages = new string[]   {"CAL_PDAC_C", "CAL_PDAC_X1", "CAL_PDAC_X2",
                                        "CAL_PADC_C", "CAL_PADC_X1", "CAL_PADC_X2",
                                        "CAL_RFB_C", "CAL_RFB_X1", "CAL_RFB_X2",
                                        "CAL_SADC_C", "CAL_SADC_X1", "CAL_SADC_X2"
                                         };

        /// <summary>
        /// The system interface is kept so that SetCalToConstant can pause polling and read
        /// SystemType.
        /// </summary>
        public Output_EG303(Device d, ISystem_EG303 system, string pfx, string _namelocal, string _classificationlocal) : base(d)
        {
            prefix = pfx;
            name = _namelocal;
            classification = _classificationlocal;
            _system = system;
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
                // Only the magnitude is stored, so setting -5 stores 5.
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

        public bool WobblerEnabled
        {
            get
            {
                // Taken from the Wobble bit of the last output status, not from the wobbler
                // frequency or depth settings.
                return outputStatus.GetValue().Wobble;
            }
        }

        public double Timestamp
        {
            get
            {
                return timestamp.GetValue();
            }
        }

        public void GetOutputStatus()
        {
            // These direct register reads refresh the same parameters that the polling frame
            // decoder writes, so whichever ran last wins.
            uint reg = GetRegister(prefix + ".ST");
            outputStatus.RefreshWith(new EG303_OutputStatus(reg));
        }

        public EG303_FaultFlags Faults
        {
            get
            {
                return faults.GetValue();
            }
        }

        public void GetFaults()
        {
            uint reg = GetRegister(prefix + ".FLT");
            faults.RefreshWith(new EG303_FaultFlags(reg));
        }

        public float PrimaryDemandActual
        {
            get
            {
                return pactual.GetValue();
            }
        }

        public float PrimaryDemandMaxPos
        {
            get
            {
                // pmax is split by sign. A pmax of 500 gives MaxPos 500 and MaxNeg 0, and -500
                // gives 0 and -500. A pmax of 0 gives 0 for both.
                if (this.pmax.GetValue() >= 0)
                {
                    return this.pmax.GetValue();
                }
                else
                {
                    return 0;
                }
            }
        }
 
        public float PrimaryDemandMaxNeg
        {
            get
            {
                if (this.pmax.GetValue() <= 0)
                {
                    return this.pmax.GetValue();
                }
                else
                {
                    return 0;
                }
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

        public EG303_OutputStatus OutputStatus
        {
            get
            {
                return outputStatus.GetValue();
            }
        }

        public float[] GetCalibration()
        {
            // All 12 slots start as NaN, then the keys are read in CalMessages order. The first
            // failure ends the loop and is only logged, so later entries stay NaN and no error
            // reaches the caller. Example: if CAL_PADC_X2 at index 5 fails, entries 0 to 4 hold
            // values and 5 to 11 are NaN.
            float[] settings = new float[12];
            int i = 0;
            foreach (string s in CalMessages)
            {
                settings[i++] = float.NaN;
            }
            i = 0;
            try
            {
                foreach (string s in CalMessages)
                {
                    settings[i++] = device.protocol.GetFloat(prefix + "." + s);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return settings;
        }

        /// <summary>
        /// NaN entries are skipped and keep the unit's current value, so a partial array from
        /// GetCalibration can be written back. calparams needs at least 12 entries; a shorter one
        /// stops at the index error, which is logged and passed on to the caller, as is a failed
        /// write or save.
        /// </summary>
        public void SetCalibration_WithStoreOption(float[] calparams, Boolean CommitToStorage)
        {
            int i = 0;
            try
            {
                foreach (string s in CalMessages)
                {
                    // The index advances before any write, so entry i always pairs with
                    // CalMessages key i, even when NaN entries are skipped.
                    float setting = calparams[i++];
                    if (!float.IsNaN(setting))
                    {
                        device.protocol.SetFloat(prefix + "." + s, setting);
 
                    }
                }
                // CAL_SAVE runs only after all twelve entries are handled; any earlier failure
                // skips the save.
                if(CommitToStorage)
                {
                    device.protocol.RunCommand(prefix + ".CAL_SAVE", 1000);
                }
 
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

        public void SetCalToConstant(CalibrationConstants type, bool CommitToStorage)
        {
            // Each table has twelve entries, laid out like CalMessages: C, X1, X2 for PDAC, PADC,
            // RFB and SADC in turn.
            float[] constants_of_one = new float[] {
                                            0, 1, 0,  //pdac
                                            0, 1, 0,  //padc
                                            0, 0, 0,  //rfb
                                            0, 1, 0,  //sadc
                                        };
            float[] constants_of_counts = new float[] {
                                            0, 655.35f, 0,  //pdac
                                            0, 0.000011920931f, 0,  //padc
                                            0, 0, 0,  //rfb
                                            0, 0.000011920931f, 0,  //sadc
                                        };
            float[] constants_of_volts_percent = new float[] {          //for the 353.GND, the percent for analog is an equivalent voltage
                                            0, 655.35f, 0,  //pdac
                                            100, 0.000011920931f, 0,  //padc
                                            0, 0, 0,  //rfb
                                            100, 0.000011920931f, 0,  //sadc
                                        };
            float[] constants_of_counts_lowpower = new float[] {
                                            0, 26214.4f, 0,
                                            0, 0.00000029802322f, 0,
                                            0, 0, 0,
                                            0, 0.00000029802322f, 0,
                                        };
            float[] constants_of_volts_lowpower = new float[] {
                                            0, 26214.4f, 0,
                                            2.5f, 0.00000029802322f, 0,
                                            0, 0, 0,
                                            2.5f, 0.00000029802322f, 0,
                                        };
            // Polling is paused before any device call so Poll stops its frame reads while
            // calibration keys are sent. EnablePolling also sleeps 50 ms.
            _system.EnablePolling(false);

            try
            {
                // Defaults and restore each run a single device command and ignore both the tables
                // and CommitToStorage.
                if (type == CalibrationConstants.NEW_BUILD_DEFAULTS)
                {
                    try
                    {
                        device.protocol.RunCommand(prefix + ".CAL_DEFAULT");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        throw;
                    }
                }
                else if (type == CalibrationConstants.RESTORE_FROM_FLASH)  //two different constants depending on the system type.  The 353.GND has unique calibration parameters to account for the input voltages
                {
                    try
                    {
                        device.protocol.RunCommand(prefix +  ".CAL_LOAD");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        throw;
                    }
                }
                else if (_system.SystemType.Contains("EG353.GND"))
                {
                    if(type == CalibrationConstants.UNITY)
                    {
                        SetCalibration_WithStoreOption(constants_of_one, CommitToStorage);
                    }
                    else if(type == CalibrationConstants.PERCENT)
                    {
                        SetCalibration_WithStoreOption(constants_of_volts_percent, CommitToStorage);
                    }
                    else if(type == CalibrationConstants.VOLTS)
                    {
                        SetCalibration_WithStoreOption(constants_of_volts_lowpower, CommitToStorage);
                    }

                }
                else   //typical systems
                {
                    // A type that no branch matches writes nothing, but polling is still paused
                    // and then resumed.
                    if(type == CalibrationConstants.UNITY)
                    {
                        SetCalibration_WithStoreOption(constants_of_one, CommitToStorage);
                    }
                    else if(type == CalibrationConstants.PERCENT)
                    {
                        SetCalibration_WithStoreOption(constants_of_counts, CommitToStorage);
                    }
                    else if(type == CalibrationConstants.VOLTS)
                    {
                        SetCalibration_WithStoreOption(constants_of_counts_lowpower, CommitToStorage);
                    }
                }
            }
            finally
            {
                // Reached on every path, also when a branch passes an error on, so polling
                // always resumes.
                _system.EnablePolling(true);
            }
        }



    }
}
