using System;

namespace BriraDex.Power.Protocol.EG353.V1
{
    // Voltage-regulated output (beam, extractor, suppressor): the primary quantity is volts
    // (VD/VS/VA/VM/VMAX keys) and the secondary is the current monitor in amps.
    internal class VoltageOutput_EG353 : Output_EG353, IOutput_EG353
    {
        public VoltageOutput_EG353(Device d, string pfx, string _namelocal, string _classificationlocal)
            : base(d, pfx, _namelocal, _classificationlocal) { }

        public void GetPMonitor()
        {
            // The monitor and actual reads fetch the value first and pass it to RefreshWith,
            // whereas GetAllParams passes the getter and the key.
            pmonitor.RefreshWith(GetFloat(prefix + ".VM"));
        }

        public void GetSMonitor()
        {
            smonitor.RefreshWith(GetFloat(prefix + ".IM"));
        }

        public void GetPActual()
        {
            pactual.RefreshWith(GetFloat(prefix + ".VA"));
        }

        public void GetPMax()
        {
            // VMAX is only read, never written. GetAllParams calls this last, so every full read
            // also refreshes the maximum.
            pmax.RefreshWith(GetFloat(prefix + ".VMAX"));
        }

        public string PrimaryUnits
        {
            get { return "V"; }
        }

        public string SecondaryUnits
        {
            get { return "A"; }
        }

        /// <summary>
        /// Writes only values that changed since the last exchange, enable first.
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {
            // SendIfChanged takes the setter and the key, and these keys must match the ones
            // GetAllParams reads. When adding a parameter, add it to both lists.
            enable.SendIfChanged(this.SetBool, prefix + ".EN");
            pdemand.SendIfChanged(this.SetFloat, prefix + ".VD");
            pslew.SendIfChanged(this.SetFloat, prefix + ".VS");
            wobblerfrequency.SendIfChanged(this.SetFloat, prefix + ".WF");
            wobblerdepth.SendIfChanged(this.SetFloat, prefix + ".WD");
        }

        public void GetAllParams()
        {
            enable.RefreshWith(GetBool, prefix + ".EN");
            pdemand.RefreshWith(GetFloat, prefix + ".VD");
            pslew.RefreshWith(GetFloat, prefix + ".VS");
            wobblerfrequency.RefreshWith(GetFloat, prefix + ".WF");
            wobblerdepth.RefreshWith(GetFloat, prefix + ".WD");
            GetPMax();
        }

        public override string ToString()
        {
            // Arguments 3 and 4 are the unit strings. Demand and actual demand print with five
            // integer digits and one decimal, so 1500 V shows as 01500.0V. The monitor gets two
            // decimals, and the secondary current is right-aligned in 12 characters with six
            // significant digits.
            return String.Format("{0},[Status:{1}],[Faults:{2}],Dem={5:00000.0}{3},DemAct={6:00000.0}{3},Mon={7:00000.00}{3},{8,12:G6}{4}]",
                name, OutputStatus.ToString(), Faults.ToString(),
                PrimaryUnits, SecondaryUnits, PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
        }

        public string ToCsv()
        {
            // The columns are the enable flag as ENA or dis, then status, faults, demand and
            // actual demand. The two monitors follow with eight significant digits in 13-character
            // fields. Unlike ToString, the name and units are left out.
            return String.Format("{0},{1},{2},{3:00000.0},{4:00000.0},{5,13:G8},{6,13:G8}",
                Enable ? "ENA" : "dis", OutputStatus.ToCsv(), Faults.ToCsv(),
                PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
        }
    }

    // Current-regulated output (filament): the primary is amps (ID/IS/IA/IM/IMAX) and the
    // secondary is the voltage monitor, the reverse of VoltageOutput_EG353.
    internal class CurrentOutput_EG353 : Output_EG353, IOutput_EG353
    {
        public CurrentOutput_EG353(Device d, string pfx, string _namelocal, string _classificationlocal)
            : base(d, pfx, _namelocal, _classificationlocal) { }

        public void GetPMonitor()
        {
            // This is reversed against VoltageOutput_EG353: the primary monitor is the current IM
            // and the secondary is the voltage VM.
            pmonitor.RefreshWith(GetFloat(prefix + ".IM"));
        }

        public void GetSMonitor()
        {
            smonitor.RefreshWith(GetFloat(prefix + ".VM"));
        }

        public void GetPActual()
        {
            pactual.RefreshWith(GetFloat(prefix + ".IA"));
        }

        public void GetPMax()
        {
            pmax.RefreshWith(GetFloat(prefix + ".IMAX"));
        }

        public string PrimaryUnits
        {
            get { return "A"; }
        }

        public string SecondaryUnits
        {
            get { return "V"; }
        }

        public void CheckForAndSetReadWriteParams()
        {
            enable.SendIfChanged(this.SetBool, prefix + ".EN");
            // Demand and slew use ID and IS here, while EN, WF and WD are the same keys as on a
            // voltage output.
            pdemand.SendIfChanged(this.SetFloat, prefix + ".ID");
            pslew.SendIfChanged(this.SetFloat, prefix + ".IS");
            wobblerfrequency.SendIfChanged(this.SetFloat, prefix + ".WF");
            wobblerdepth.SendIfChanged(this.SetFloat, prefix + ".WD");
        }

        public void GetAllParams()
        {
            enable.RefreshWith(GetBool, prefix + ".EN");
            pdemand.RefreshWith(GetFloat, prefix + ".ID");
            pslew.RefreshWith(GetFloat, prefix + ".IS");
            wobblerfrequency.RefreshWith(GetFloat, prefix + ".WF");
            wobblerdepth.RefreshWith(GetFloat, prefix + ".WD");
            GetPMax();
        }

        public override string ToString()
        {
            // Amps print with fixed decimals instead of padded integers: demand and actual demand
            // use three, so 2.5 A shows as 2.500A. Both monitors use six.
            return String.Format("{0},[Status:{1}],[Faults:{2}],Dem={5:0.000}{3},DemAct={6:0.000}{3},Mon={7:0.000000}{3},{8:0.000000}{4}]",
                name, OutputStatus.ToString(), Faults.ToString(),
                PrimaryUnits, SecondaryUnits, PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
        }

        public string ToCsv()
        {
            // Demand keeps three decimals but actual demand has six, so these two CSV columns
            // differ in width. The monitor columns match the voltage output's.
            return String.Format("{0},{1},{2},{3:0.000},{4:0.000000},{5,13:G8},{6,13:G8}",
                Enable ? "ENA" : "dis", OutputStatus.ToCsv(), Faults.ToCsv(),
                PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
        }
    }
}
