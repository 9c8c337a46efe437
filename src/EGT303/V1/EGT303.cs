/*
 * Presents an EGT303 supply as a PowerSupply. The constructor builds the internal pollable unit,
 * republishes its system, two modules and six outputs through read-only interface properties, and
 * starts a background UnitUpdateTask that polls that unit. Open and Close only pass the port to
 * the polling task, and ConnectionState reads that task's state. EGT303_FaultFlags decodes a raw
 * fault register into named flags for text and CSV output. ToString, ToCsvHeader and ToCsv build
 * their text from the properties the polling task refreshes.
 */
using BriraDex.Power.Protocol.Core.Helpers;
using BriraDex.Power.Protocol.Core.V1;
using System;
using System.Collections.Generic;
using System.Text;

namespace BriraDex.Power.Protocol.EGT303.V1
{
    /// <summary>
    /// Keeps the raw register in myBV next to the decoded flags. The flags are set once by the
    /// constructor, and ToString and ToCsv then read both.
    /// </summary>
    public struct EGT303_FaultFlags
    {

        bool fInterlock;
        bool f24v;
        bool fInternal;
        bool fTemp;
        bool f_oc_ov;

        System.Collections.Specialized.BitVector32 myBV;

        public bool Interlock
        {
            get
            {
                return fInterlock;
            }
            set
            {
                fInterlock = value;
            }
        }

        public bool Supply24V
        {
            get
            {
                return f24v;
            }
            set
            {
                f24v = value;
            }
        }

        public bool Internal
        {
            get
            {
                return fInternal;
            }
            set
            {
                fInternal = value;
            }
        }

        public bool Temperature
        {
            get
            {
                return fTemp;
            }
            set
            {
                fTemp = value;
            }
        }

        public bool OverCurrent_OverVoltage
        {
            get
            {
                return f_oc_ov;
            }
            set
            {
                f_oc_ov = value;
            }
        }

        internal EGT303_FaultFlags(uint bits)
        {
            myBV = new System.Collections.Specialized.BitVector32((int)bits);
            // BitVector32 is indexed here by bit masks, so 1, 16, 32 and 256 test bits 0, 4, 5 and
            // 8. OverCurrent_OverVoltage is set if either bit 12 or bit 13 is set. For example,
            // 0x2011 gives Interlock, Supply24V and OverCurrent_OverVoltage.
            Interlock = myBV[1];
            Supply24V = myBV[16];
            Internal = myBV[32];
            Temperature = myBV[256];
            OverCurrent_OverVoltage = myBV[4096] | myBV[8192];
        }

        public override string ToString()
        {
            string val;
            // Tests the whole raw word, so a register holding only bits outside the decoded ones
            // still takes the else branch. For example, 0x0002 yields an empty string after
            // trimming.
            if (myBV.Data == 0)
            {
                val = "none";
            }
            else
            {
                // Every flag adds either its label with a comma or a bare comma, and TrimEnd
                // removes only trailing commas. So 0x0010 builds ",V24,,,," and returns ",V24".
                val = (Interlock ? "ILOCK," : ",") +
                      (Supply24V ? "V24," : ",") +
                      (Internal ? "INT," : ",") +
                      (Temperature ? "TEMP," : ",") +
                      (OverCurrent_OverVoltage ? "OC_OV," : ",");
                val = val.TrimEnd(',');
            }
            return (val);
        }

        internal string ToCsvHeader(string pre)
        {
            return (pre + "_Fault");
        }

        internal string ToCsv()
        {
            // Writes the whole raw register, not only the decoded bits, as four hex digits. The
            // example register above prints as 0x2011.
            return (String.Format("0x{0:X4}", myBV.Data));
        }


    }


    /// <summary>
    /// The polling unit owns all the device objects; this class only holds references to them and
    /// to the task that polls them.
    /// </summary>
    public class EGT303 : PowerSupply
    {
        // private members
        private UnitUpdateTask pollingEngine;
        private EGT303Unit_WithPollableInterface pollablePSU;
        // local list for constructing OutputList
        private readonly List<IOutput_EGT303> local;

        // public members

        // PSU Structure
        // IModule_EGT303 GND
        // IModule_EGT303 FLOAT
        // IOutput_EGT303 F1
        // IOutput_EGT303 FIL
        // IOutput_EGT303 B
        // IOutput_EGT303 G1
        // IOutput_EGT303 G2
        // IOutput_EGT303 G3

        public ISystem_EGT303 System { get; }
        public IModule_EGT303 Grounded { get; }
        public IModule_EGT303 Floating { get; }

        public IOutput_EGT303 Beam { get; }

        public IOutput_EGT303 G1 { get; }
        public IOutput_EGT303 G2 { get; }
        public IOutput_EGT303 G3 { get; }

        public IOutput_EGT303 F1 { get; }

        public IOutput_EGT303 Filament { get; }

        // the Output List
        public IReadOnlyList<IOutput_EGT303> Outputs { get;  }

        /// <summary>
        /// Polling starts as soon as the object exists, and a port is given later through Open.
        /// Outputs wraps local in the fixed order Beam, G1, G2, G3, F1, Filament, so callers can
        /// read the list but not change it.
        /// </summary>
        public EGT303() : base()
        {

            //
            // new polling psu
            //
            pollablePSU = new EGT303Unit_WithPollableInterface(onMonitorChange, onDebugMessage);

            // publish the PSU Structure
            System = pollablePSU.System_internal;
            Grounded = pollablePSU.Grounded_internal;
            Floating = pollablePSU.Floating_internal;
            Beam = pollablePSU.Beam_internal;
            G1 = pollablePSU.G1_internal;
            G2 = pollablePSU.G2_internal;
            G3 = pollablePSU.G3_internal;
            F1 = pollablePSU.F1_internal;
            Filament = pollablePSU.Filament_internal;

            // create list of Outputs
            local = new List<IOutput_EGT303>();
            
            // add outputs in list
            local.Add(Beam);
            local.Add(G1);
            local.Add(G2);
            local.Add(G3);
            local.Add(F1);
            local.Add(Filament);
            
            // publish list of Outputs this instance supports
            Outputs = local.AsReadOnly();


            //
            // polling engine
            //
            pollingEngine = new UnitUpdateTask(pollablePSU, onConnectionChange);


            // start polling
            pollingEngine.Start();
            pollingEngine.DebugMessage += onDebugMessage;
        }



        public override void Open(string port)
        {
            pollingEngine.Open(port);
        }

        public override void Close()
        {
            pollingEngine.Close();
        }

        public override ConnectionStates ConnectionState => pollingEngine.Connectionstate;


        public override string ToString()
        {
            System.Text.StringBuilder sBuilder = new System.Text.StringBuilder(200);
            sBuilder.Append(System + ", ") ;

            // allow the two Firmware Versions to be different
            
            string Ver1 = pollablePSU.Grounded_internal.SoftwareVersion;
            string Ver2 = pollablePSU.Floating_internal.SoftwareVersion;


            sBuilder.Append("Firmware:");
            // Compares the two module versions. Equal versions print once. If the grounded version
            // is known and the floating one is "r0", the grounded version prints with an interlock
            // note. Any other pair prints both, such as GND=r5FLOAT=r4.
            if (Ver1 == Ver2)
            {
                    sBuilder.Append(Ver2);
            }
            else if ((Ver1 != "unknown") && (Ver2=="r0"))
            {
                sBuilder.Append(Ver1 + "(interlock is open)");
            }
            else
            {
                sBuilder.Append("GND=" + Ver1 + "FLOAT=" + Ver2 + "(Mixed versions not recommended)");
            }



            return sBuilder.ToString();
        }

        

        public override string ToCsvHeader()
        {
            StringBuilder strBuild = new StringBuilder(200);
            strBuild.Append(base.ToCsvHeader());

            // modules
            strBuild.Append(this.Grounded.ToCsvHeader() + ",");
            // Each module header is two columns with no trailing comma, so a comma is added after
            // each. ToCsv gets the same separators from the trailing comma that each module's own
            // ToCsv already writes.
            strBuild.Append(this.Floating.ToCsvHeader() + ",");

            // systemstatus
            strBuild.Append(this.System.SystemStatus.ToCsvHeader() + ",");

            // outputs
            strBuild.Append(this.Beam.ToCsvHeader() + ",");
            strBuild.Append(this.G1.ToCsvHeader() + ",");
            strBuild.Append(this.G2.ToCsvHeader() + ",");
            strBuild.Append(this.G3.ToCsvHeader() + ",");
            strBuild.Append(this.F1.ToCsvHeader() + ",");
            strBuild.Append(this.Filament.ToCsvHeader());

            return (strBuild.ToString());
        }

        public override string ToCsv()
        {
            // start with data common to all PSUs
            StringBuilder strBuild = new StringBuilder(200);
            strBuild.Append(base.ToCsv());

            // modules
            strBuild.Append(this.Grounded.ToCsv());
            strBuild.Append(this.Floating.ToCsv());

            strBuild.Append(this.System.SystemStatus.ToCsv());

            // outputs
            strBuild.Append(this.Beam.ToCsv() + ",");
            strBuild.Append(this.G1.ToCsv() + ",");
            strBuild.Append(this.G2.ToCsv() + ",");
            strBuild.Append(this.G3.ToCsv() + ",");
            strBuild.Append(this.F1.ToCsv() + ",");
            strBuild.Append(this.Filament.ToCsv());

            return (strBuild.ToString());
        }


    }

}
