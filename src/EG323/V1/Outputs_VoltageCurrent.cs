using System;
using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EG323.V1
{
    /// <summary>
    /// Voltage regulated output with current monitoring (Beam, Anode, Suppressor, Extractor)
    /// </summary>
    internal class VoltageOutput_EG323 : Output_EG323, IOutput_EG323
    {
    #region Implementation

        /// <summary>
        /// Constructor
        /// </summary>
        public VoltageOutput_EG323(Device d, String pfx, String _namelocal)
            : base(d, pfx, _namelocal)
        {
        }

        /// <summary>
        /// Units of the primary quantity
        /// </summary>
        public String PrimaryUnits
        {
            get { return "V"; }
        }

        /// <summary>
        /// Units of the secondary quantity
        /// </summary>
        public String SecondaryUnits
        {
            get { return "A"; }
        }

        /// <summary>
        /// Update the maximum demand from the unit
        /// </summary>
        public void GetPMax()
        {
            pmax.RefreshWith(GetFloat(prefix + ".VMAX", -1, -1));
        }

        /// <summary>
        /// Push the settings changed since the last exchange; enable goes first
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {
            enable.SendIfChanged(SetBool, prefix + ".EN");
            pdemand.SendIfChanged(SetFloat, prefix + ".VD");
            pslew.SendIfChanged(SetFloat, prefix + ".VS");
            wobblerfrequency.SendIfChanged(SetFloat, prefix + ".WF");
            wobblerdepth.SendIfChanged(SetFloat, prefix + ".WD");
        }

        /// <summary>
        /// Read every setting back from the unit, then the maximum
        /// </summary>
        public void GetAllParams()
        {
            enable.RefreshWith(GetBool, prefix + ".EN");
            pdemand.RefreshWith(GetFloat, prefix + ".VD");
            pslew.RefreshWith(GetFloat, prefix + ".VS");
            wobblerfrequency.RefreshWith(GetFloat, prefix + ".WF");
            wobblerdepth.RefreshWith(GetFloat, prefix + ".WD");
            GetPMax();
        }
    #endregion

    #region Overrides
        /// <summary>
        /// Dump all class contents as a string
        /// </summary>
        public override String ToString()
        {
            return String.Format("{0},[Status:{1}],[Faults:{2}],Dem={5:00000.0}{3},DemAct={6:00000.0}{3},Mon={7:00000.00}{3},{8,12:G6}{4}",
                name, OutputStatus, Faults, PrimaryUnits, SecondaryUnits, PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
        }

        /// <summary>
        /// Dump CSV Header, seven columns as in ToCsv
        /// </summary>
        public String ToCsvHeader()
        {
            return String.Format("{0}_Ena,{1},{2},{0}_PriDem,{0}_PriAct,{0}_PriMon,{0}_SecMon",
                prefix, OutputStatus.ToCsvHeader(prefix), Faults.ToCsvHeader(prefix));
        }

        /// <summary>
        /// Dump CSV, without a trailing comma
        /// </summary>
        public String ToCsv()
        {
            return String.Format("{0},{1},{2},{3:00000.0},{4:00000.0},{5,13:G8},{6,13:G8}",
                Enable ? "ENA" : "dis", OutputStatus.ToCsv(), Faults.ToCsv(), PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
        }
    #endregion
    }

    /// <summary>
    /// Current regulated output with voltage monitoring (Filament)
    /// </summary>
    internal class CurrentOutput_EG323 : Output_EG323, IOutput_EG323
    {
    #region Implementation

        /// <summary>
        /// Constructor
        /// </summary>
        public CurrentOutput_EG323(Device d, String pfx, String _namelocal)
            : base(d, pfx, _namelocal)
        {
        }

        /// <summary>
        /// Units of the primary quantity
        /// </summary>
        public String PrimaryUnits
        {
            get { return "A"; }
        }

        /// <summary>
        /// Units of the secondary quantity
        /// </summary>
        public String SecondaryUnits
        {
            get { return "V"; }
        }

        /// <summary>
        /// Update the maximum demand from the unit
        /// </summary>
        public void GetPMax()
        {
            pmax.RefreshWith(GetFloat(prefix + ".IMAX", -1, -1));
        }

        /// <summary>
        /// Push the settings changed since the last exchange; enable goes first
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {
            enable.SendIfChanged(SetBool, prefix + ".EN");
            pdemand.SendIfChanged(SetFloat, prefix + ".ID");
            pslew.SendIfChanged(SetFloat, prefix + ".IS");
            wobblerfrequency.SendIfChanged(SetFloat, prefix + ".WF");
            wobblerdepth.SendIfChanged(SetFloat, prefix + ".WD");
        }

        /// <summary>
        /// Read every setting back from the unit, then the maximum
        /// </summary>
        public void GetAllParams()
        {
            enable.RefreshWith(GetBool, prefix + ".EN");
            pdemand.RefreshWith(GetFloat, prefix + ".ID");
            pslew.RefreshWith(GetFloat, prefix + ".IS");
            wobblerfrequency.RefreshWith(GetFloat, prefix + ".WF");
            wobblerdepth.RefreshWith(GetFloat, prefix + ".WD");
            GetPMax();
        }
    #endregion

    #region Overrides
        /// <summary>
        /// Dump all class contents as a string
        /// </summary>
        public override String ToString()
        {
            return String.Format("{0},[Status:{1}],[Faults:{2}],Dem={5:0.000}{3},DemAct={6:0.000}{3},Mon={7:0.000000}{3},{8:0.000000}{4}",
                name, OutputStatus, Faults, PrimaryUnits, SecondaryUnits, PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
        }

        /// <summary>
        /// Dump CSV Header, seven columns as in ToCsv
        /// </summary>
        public String ToCsvHeader()
        {
            return String.Format("{0}_Ena,{1},{2},{0}_PriDem,{0}_PriAct,{0}_PriMon,{0}_SecMon",
                prefix, OutputStatus.ToCsvHeader(prefix), Faults.ToCsvHeader(prefix));
        }

        /// <summary>
        /// Dump CSV, without a trailing comma
        /// </summary>
        public String ToCsv()
        {
            return String.Format("{0},{1},{2},{3:0.000},{4:0.000000},{5,13:G8},{6,13:G8}",
                Enable ? "ENA" : "dis", OutputStatus.ToCsv(), Faults.ToCsv(), PrimaryDemand, PrimaryDemandActual, PrimaryMonitor, SecondaryMonitor);
        }
    #endregion
    }
}
