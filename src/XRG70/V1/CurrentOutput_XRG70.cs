/*
 * Drives the filament current output of an XRG70 supply through single-letter registers. Writes
 * clamp a float demand to the 3.5 A maximum and scale it to a three-hex-digit code where 4095 is
 * full scale; reads scale raw counts back to amps or volts by the same ratio.
 * CheckForAndSetReadWriteParams pushes changed enable, demand and standby demand, GetPolledParams
 * refreshes monitors and the timestamp, and GetPolledDemands refreshes the read-back demands that
 * GetAllParams copies into the write parameters. ToString and ToCsv each return a notice instead
 * of data on their first call for an instance.
 */
using BriraDex.Power.Protocol.Core.V1;
using System;

namespace BriraDex.Power.Protocol.XRG70.V1
{
    /// <summary>
    /// Filament output adding a standby demand to the base output and fixing the primary range at 0
    /// to 3.5 A and the secondary at 0 to 10 V.
    /// </summary>
    internal class CurrentOutput_XRG70 : Output_XRG70, IFilament_XRG70
    {
        //Local params
        protected internal Param_ReadWrite<float> pdemandstandby = new Param_ReadWrite<float>("pdemandstandby", 0);
        /// <summary>
        /// Standby demand read back from register B by GetPolledDemands and exposed through
        /// PrimaryDemandStandbyActual.
        /// </summary>
        protected internal Param_Readonly<float> p_standby_actual = new Param_Readonly<float>("p_standby_actual", 0);
        //
        public CurrentOutput_XRG70(SimplePsu.Device d, string _namelocal, string _classificationlocal) : base(d, _namelocal, _classificationlocal)
        {
        }

        /// <summary>
        /// The string, timeout and retries arguments are ignored; register E is always written with
        /// -1 for both limits.
        /// </summary>
        void SetEnable(string unused, bool enable, int timeout, int retries)
        {
            if (enable)
                SetString("E", "0", -1, -1);    //enable, active low
            else
                SetString("E", "1", -1, -1);
        }

        void SetFIlDemand(string unused, float demand, int timeout, int retries)
        {
            // Only the upper end is clamped; the 0 to 4095 scaling below maps 3.5 A to 4095, which
            // X3 prints as "FFF".
            if (demand > PrimaryDemandMaxPos) demand = PrimaryDemandMaxPos;

            // Example: 0.7 A gives 0.7 / (3.5 / 4095) = 819, sent as "333"; Convert.ToUInt16
            // rounds to the nearest integer.
            var tmp = System.Convert.ToUInt16(demand / (PrimaryDemandMaxPos / System.Convert.ToSingle(4095)));

            SetString("F", tmp.ToString("X3"), -1, -1);
        }

        void SetFIlDemand_Standby(string unused, float demand, int timeout, int retries)
        {
            // Same clamp and scaling as the primary demand, but written to register H.
            if (demand > PrimaryDemandMaxPos) demand = PrimaryDemandMaxPos;

            var tmp = System.Convert.ToUInt16(demand / (PrimaryDemandMaxPos / System.Convert.ToSingle(4095)));

            SetString("H", tmp.ToString("X3"), -1, -1);
        }

        public void GetPolledParams()
        {
            // Register F is read back here as the primary monitor and Y as the secondary monitor.
            var aRaw = GetRegister("F", -1, -1);
            var sRaw = GetRegister("Y", -1, -1);

            primaryAdc.RefreshWith(aRaw);
            secondardAdc.RefreshWith(sRaw);

            //Refresh the time now we know the read was successfull
            timestamp.RefreshWith(GetTimestamp());

            // Inverse of the write scaling: a raw 819 gives 819 x 3.5 / 4095 = 0.7 A, and on the
            // secondary a raw 4095 gives 10 V.
            pmonitor.RefreshWith(System.Convert.ToSingle(aRaw) * (PrimaryDemandMaxPos / System.Convert.ToSingle(4095)));
            smonitor.RefreshWith(System.Convert.ToSingle(sRaw) * (SecondaryDemandMaxPos / System.Convert.ToSingle(4095)));
        }

        public void GetPolledDemands()
        {
            // Registers C and B return the primary and standby demands the unit holds, scaled like
            // the monitor readings.
            var pdemand = GetRegister("C", -1, -1);
            var pstandby = GetRegister("B", -1, -1);

            pactual.RefreshWith(System.Convert.ToSingle(pdemand) * (PrimaryDemandMaxPos / System.Convert.ToSingle(4095)));
            p_standby_actual.RefreshWith(System.Convert.ToSingle(pstandby) * (PrimaryDemandMaxPos / System.Convert.ToSingle(4095)));
        }

        #region IFilament_XRG70
        /// <summary>
        /// The setter stores the absolute value, so a negative standby demand is sent as its
        /// positive size.
        /// </summary>
        public float PrimaryDemandStandby
        {
            get
            {
                return pdemandstandby.GetValue();
            }
            set
            {
                pdemandstandby.SetValue(Math.Abs(value));
            }
        }

        public float PrimaryDemandStandbyActual
        {
            get
            {
                return p_standby_actual.GetValue();
            }
        }

        public string PrimaryUnits { get { return "A"; } }
        #endregion

        #region  IOutputHardwareParams Members
        /// <summary>
        /// Full-scale value used for both clamping and count scaling; changing it moves every
        /// conversion in this class.
        /// </summary>
        public float PrimaryDemandMaxPos { get { return 3.5f; } }
        public float PrimaryDemandMaxNeg { get { return 0.0F; } }
        #endregion

        #region ISecondary Members
        public string SecondaryUnits { get { return "V"; } }
        #endregion

        #region ISecondaryHardwareParams Members
        public float SecondaryDemandMaxPos { get { return 10; } }
        public float SecondaryDemandMaxNeg { get { return 0.0F; } }
        #endregion

        #region Write/Readback
        /// <summary>
        /// Each changed parameter goes out through its own setter, enable on register E, demand on
        /// F and standby on H.
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {
            enable.SendIfChanged(SetEnable, "");
            pdemand.SendIfChanged(SetFIlDemand, "");    //N.B. Alarm Limits are ignored in this (single) operating mode
            pdemandstandby.SendIfChanged(SetFIlDemand_Standby, "");
        }

        /// <summary>
        /// Seeds the demand parameters from the latest read-back values, so it gives current
        /// figures only after GetPolledDemands has run.
        /// </summary>
        public void GetAllParams()
        {
            pdemand.RefreshWith(PrimaryDemandActual);
            pdemandstandby.RefreshWith(PrimaryDemandStandbyActual);
        }
        #endregion

        /// <summary>
        /// Per-instance flag: the first ToString returns the notice, and later calls format the
        /// live values.
        /// </summary>
        bool warning_ToString = true;
        public override string ToString()
        {
            if (warning_ToString)
            {
                warning_ToString = false;
                return "Do not parse this string. For display / debug / Logging only. Subject to change without notice.";
            }

            // Gives the name, the demand to 3 significant places and the primary and secondary
            // monitors to 6, e.g. a name with amps then volts.
            return string.Format("{0}:{1}A {2}A,{3}V", name, Core.Helpers.Formatter.ToString_SI(PrimaryDemand, 3), Core.Helpers.Formatter.ToString_SI(PrimaryMonitor, 6), Core.Helpers.Formatter.ToString_SI(SecondaryMonitor, 6));
        }

        #region IToCsv
        public string ToCsvHeader()
        {
            // Seven columns; the string has no format placeholders, so string.Format returns it
            // unchanged.
            return string.Format(
                "f_Ena," +
                "f_PriDem," +
                "f_PriAct," +
                "f_PriDemStby," +
                "f_PriActStby," +
                "f_PriMon," +
                "f_SecMon"
                );
        }

        bool warning_ToCsv = true;
        public string ToCsv()
        {
            if (warning_ToCsv)
            {
                warning_ToCsv = false;
                // The six commas give the notice the same seven columns as the header, keeping the
                // first CSV row aligned.
                return "Do not parse this string. For display / debug / Logging only. Subject to change without notice,,,,,,";
            }

            var n = (Enable) ? ("ENA") : ("dis");
            n += string.Format(",{0:0.000},{1:0.000000},{2:0.000},{3:0.000000},{4:0.000000},{5:0.000000}",
                PrimaryDemand,
                PrimaryDemandActual,
                PrimaryDemandStandby,
                PrimaryDemandStandbyActual,
                PrimaryMonitor,
                SecondaryMonitor
                );

            return n;
        }
        #endregion
    }
}
