/*
 * Front object for the EG303 supply. The constructor builds the pollable unit and exposes its
 * system object, two module objects and five output objects as properties. It then starts a
 * UnitUpdateTask over that unit, so polling runs from construction onward. Open, Close and
 * ConnectionState forward to that task. ToString, ToCsvHeader and ToCsv build text from the same
 * child objects, and the CSV pair uses one fixed column order.
 */
using System.Collections.Generic;

using System.Text;

using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.EGT303.V1;
namespace BriraDex.Power.Protocol.EG303.V1
{
    public class EG303 : PowerSupply
    {
        public ISystem_EG303        System  { get; }
        public IModule_EG303        Grounded { get; }
        public IModule_EG303        Floating { get; }
        public IOutput_EG303        Beam { get; }
        public IOutput_EG303        Extractor { get; }
        public IOutput_EG303        Reference { get; }
        public IOutput_EG303        Suppressor { get; }
        public IOutput_EG303        Filament { get; }
        public IReadOnlyList<IOutput_EG303> Outputs { get; }

        EG303Unit_WithPollableInterface pollablePSU;
        UnitUpdateTask pollingEngine;


        private readonly List<IOutput_EG303> local;

        public EG303()
        {
            // The unit receives the monitor-change and debug callbacks here. Every exposed
            // property below is taken from it, so the supply, the lists and the CSV methods all
            // read one shared set of objects.
            pollablePSU         = new EG303Unit_WithPollableInterface(onMonitorChange, onDebugMessage);
            System              = pollablePSU.System_internal;
            Grounded            = pollablePSU.Grounded_internal;
            Floating            = pollablePSU.Floating_internal;
            Beam                = pollablePSU.Beam_internal;          
            Filament            = pollablePSU.Filament_internal;     
            Extractor           = pollablePSU.Extractor_internal;
            Reference           = pollablePSU.Reference_internal;
            Suppressor          = pollablePSU.Suppressor_internal;

            // Outputs lists Beam, Filament, Extractor, Reference, Suppressor. This differs from
            // the CSV column order, where Filament comes last.
            local = new List<IOutput_EG303>();
            local.Add(Beam);
            local.Add(Filament);
            local.Add(Extractor);
            local.Add(Reference);
            local.Add(Suppressor);
            Outputs = local.AsReadOnly();


            // Polling is started inside the constructor, before any port is given. Open later
            // hands the port to this running task.
            this.pollingEngine = new UnitUpdateTask(pollablePSU, onConnectionChange);
            pollingEngine.Start();
            pollingEngine.DebugMessage += onDebugMessage; 
         


        }

        #region IPollingControl Members

        public override void Open(string port)
        {
            pollingEngine.Open(port);
        }

        public override void Close()
        {
            pollingEngine.Close();
        }

        public override ConnectionStates ConnectionState { get { return pollingEngine.Connectionstate; } }


        #endregion


        #region reporting


        public override string ToString()
        {
            StringBuilder result = new StringBuilder(200);

            result.Append(System.ToString() + ", ");
            // Example: Grounded "r5" with Floating "r0" gives "Firmware:r5(interlock is open)".
            // Grounded "unknown" with Floating "r0" falls through to the mixed-versions branch.
            string g = pollablePSU.Grounded_internal.SoftwareVersion;
            string f = pollablePSU.Floating_internal.SoftwareVersion;
            result.Append("Firmware:");
            if (g == f)
            {
                result.Append(f);
            }
            else if (g != "unknown" && f == "r0") // interlock is open therefore house keeping processor doesn't have clean version number
            {
                result.Append(g + "(interlock is open)");
            }
            else // other
            {
                result.Append("GND=" + g + "FLOAT=" + f + "(Mixed versions not recommended)");
            }


            return result.ToString();
        }

        /// <summary>
        /// Column order must match ToCsv: base, Grounded, Floating, system status, then Beam,
        /// Extractor, Reference, Suppressor, Filament.
        /// </summary>
        public override string ToCsvHeader()
        {
            StringBuilder sb = new StringBuilder(200);

            sb.Append(base.ToCsvHeader());
            sb.Append(
                Grounded.ToCsvHeader() + "," +
                Floating.ToCsvHeader() + "," +
                System.SystemStatus.ToCsvHeader() + ",");
            sb.Append(
                Beam.ToCsvHeader() + ",");
            sb.Append(
                Extractor.ToCsvHeader() + ",");
            sb.Append(
                Reference.ToCsvHeader() + ",");
            sb.Append(
                Suppressor.ToCsvHeader() + ",");
            sb.Append(
                Filament.ToCsvHeader());

            return sb.ToString();
        }


        public override string ToCsv()
        {
            StringBuilder sb = new StringBuilder(200);

            sb.Append(base.ToCsv());
            // Unlike the header, no comma is added after the Grounded, Floating and system-status
            // parts. Each of those ToCsv results has to end with its own separator for the row to
            // line up with the header.
            sb.Append(Grounded.ToCsv());
            sb.Append(Floating.ToCsv());
            sb.Append(System.SystemStatus.ToCsv());
            sb.Append(Beam.ToCsv() + ",");
            sb.Append(Extractor.ToCsv() + ",");
            sb.Append(Reference.ToCsv() + ",");
            sb.Append(Suppressor.ToCsv() + ",");
            sb.Append(Filament.ToCsv());

            return sb.ToString();
        }

        #endregion


    }
}
