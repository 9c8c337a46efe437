using System;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Core.Helpers;
using System.Text;

namespace BriraDex.Power.Protocol.EG323.V1
{
    /// <summary>
    /// Combination of C# object and COM RS-232 legacy connection to the hardware
    /// </summary>
    public class EG323 : PowerSupply
    {
    #region Implementation

        /// <summary>
        /// Reference to the system in EG323
        /// </summary>
        public ISystem_EG323 System;

        /// <summary>
        /// Reference to the Grounded Module in EG323
        /// </summary>
        public IModule_EG323 Grounded;

        /// <summary>
        /// Reference to the Floating Module in EG323
        /// </summary>
        public IModule_EG323 Floating;

        /// <summary>
        /// Reference to the Beam in EG323
        /// </summary>
        public IOutput_EG323 Beam;

        /// <summary>
        /// Reference to the Anode in EG323
        /// </summary>
        public IOutput_EG323 Anode;

        /// <summary>
        /// Reference to the Suppressor in EG323
        /// </summary>
        public IOutput_EG323 Suppressor;

        /// <summary>
        /// Reference to the Extractor in EG323
        /// </summary>
        public IOutput_EG323 Extractor;

        /// <summary>
        /// Reference to the Filament in EG323
        /// </summary>
        public IOutput_EG323 Filament;

        UnitUpdateTask pollingEngine;

        EG323Unit_WithPollableInterface pollablePSU;

        /// <summary>
        ///  Constructor
        /// </summary>
        public EG323()
        {
            // The callbacks are handed in here so the pollable unit reports monitor changes and
            // debug text back through this class.
            pollablePSU = new EG323Unit_WithPollableInterface(onMonitorChange, onDebugMessage);

            // The public references alias the same objects the polling task updates, so readers
            // always see the latest polled values without copying.
            System = pollablePSU.System_internal;
            Grounded = pollablePSU.Grounded_internal;
            Floating = pollablePSU.Floating_internal;
            Beam = pollablePSU.Beam_internal;
            Anode = pollablePSU.Anode_internal;
            Suppressor = pollablePSU.Suppressor_internal;
            Extractor = pollablePSU.Extractor_internal;
            Filament = pollablePSU.Filament_internal;


            // Polling starts in the constructor, before any port is opened; the engine is expected
            // to wait in its unconnected state until Open is called.
            pollingEngine = new UnitUpdateTask(pollablePSU, onConnectionChange);

            pollingEngine.Start();
            // The debug handler is attached after Start, so messages raised by the engine before
            // this line reach no subscriber.
            pollingEngine.DebugMessage += onDebugMessage;
        }

        /// <summary>
        ///  Open the COM port 
        /// </summary>
        /// <param name="port">Port ("COM1","COM2" etc)</param>
        public override void Open(string port)
        {
            pollingEngine.Open(port);
        }

        /// <summary>
        /// Close the COM port
        /// </summary>
        public override void Close()
        {
            pollingEngine.Close();
        }

        /// <summary>
        /// The connection state
        /// </summary>
        public override ConnectionStates ConnectionState
        {
            get { return pollingEngine.Connectionstate; }
        }


        /// <summary>
        /// Update the contents of the debug view
        /// </summary>
        public override String ToString()
        {
            StringBuilder s = new StringBuilder(200);

            s.Append(System.ToString() + ", ");

            String V1 = pollablePSU.Grounded_internal.SoftwareVersion;
            String V2 = pollablePSU.Floating_internal.SoftwareVersion;

            s.Append("Firmware:");
            // Matching versions print once; "unknown" on both sides also counts as a match.
            if (V1 == V2)
            {
                s.Append(V2);
            }
            else
            {
                // "r0" from the floating module with a known grounded version is reported as an
                // open interlock rather than a version mismatch.
                if ((V1 != "unknown") && (V2 == "r0"))
                {
                    s.Append(V1 + "(interlock is open)"); // Late fitting firmware support was not always there
                }
                else
                {
                    // Any other difference prints both versions, for example "GND=r5FLOAT=r4(Mixed
                    // versions not recommended)".
                    s.Append("GND=" + V1 + "FLOAT=" + V2 + "(Mixed versions not recommended)");
                }
            }

            return s.ToString();
        }

        /// <summary>
        /// Generate CSV for logging 
        /// </summary>
        public override String ToCsvHeader()
        {
            StringBuilder s = new StringBuilder(200);
            s.Append(base.ToCsvHeader());

            // Header and row must list columns in the same order. The module and status headers
            // get a comma appended here, while their rows carry their own trailing comma.
            s.Append(Grounded.ToCsvHeader() + ",");
            s.Append(Floating.ToCsvHeader() + ",");
            s.Append(System.SystemStatus.ToCsvHeader() + ",");

            s.Append(Beam.ToCsvHeader() + ",");
            s.Append(Anode.ToCsvHeader() + ",");
            s.Append(Suppressor.ToCsvHeader() + ",");
            s.Append(Extractor.ToCsvHeader() + ",");
            s.Append(Filament.ToCsvHeader());

            return s.ToString();
        }

        /// <summary>
        /// Generate CSV for logging 
        /// </summary>
        public override String ToCsv()
        {
            StringBuilder s = new StringBuilder(200);
            s.Append(base.ToCsv());

            // Module ToCsv and SystemStatus ToCsv already end with a comma, so none is added;
            // adding one would shift every later column.
            s.Append(Grounded.ToCsv());
            s.Append(Floating.ToCsv());
            s.Append(System.SystemStatus.ToCsv());

            s.Append(Beam.ToCsv() + ",");
            s.Append(Anode.ToCsv() + ",");
            s.Append(Suppressor.ToCsv() + ",");
            s.Append(Extractor.ToCsv() + ",");
            s.Append(Filament.ToCsv());

            return s.ToString();
        }
    #endregion
    }
}
