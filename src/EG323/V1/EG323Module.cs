using System;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Core.Helpers;

namespace BriraDex.Power.Protocol.EG323.V1
{
    /// <summary>
    /// Access to Module at protocol level
    /// </summary>
   internal  class EG323Module : SimplePsu, IModule_EG323
    {
    #region Implementation
        string prefix;
        string name;

        /// <summary>
        /// Version of software
        /// </summary>
        Param_Readonly<String> softwareVersion = new Param_Readonly<String>("Software", "unknown");

        /// <summary>
        /// Temperature in deg C
        /// </summary>
        Param_Readonly<float> temperature = new Param_Readonly<float>("temperature", 0);

        /// <summary>
        /// The V24 measured on the module
        /// </summary>
        Param_Readonly<float> v24 = new Param_Readonly<float>("v24", 0);

        /// <summary>
        /// Variant configuration number of the unit
        /// </summary>
        Param_Readonly<uint> variant = new Param_Readonly<uint>("SYSVER", 0);

        /// <summary>
        /// Constructor
        /// </summary>
        public EG323Module(Device d, String pfx, String _namelocal)
            : base(d)
        {
            prefix = pfx;
            name = _namelocal;
        }

        /// <summary>
        /// Software version of the module
        /// </summary>
        public String SoftwareVersion
        {
            get { return softwareVersion.GetValue(); }
        }

        /// <summary>
        /// Update the software version from the module
        /// </summary>
        public void GetSoftwareVersion()
        {
            // Not present in some units, dont fail
            try
            {
                // Units without SWVER report "r??". This differs from "unknown", which means the
                // version was never read.
                softwareVersion.RefreshWith(GetString(prefix + ".SWVER", -1, -1).ToString());
            }
            catch{
                softwareVersion.RefreshWith("r??");
            }
        }


        /// <summary>
        /// The temperature in deg C
        /// </summary>
        public float Temperature
        {
            get { return temperature.GetValue(); }
        }

        /// <summary>
        /// The temperature in deg C
        /// </summary>
        public void GetTemperature()
        {
            temperature.RefreshWith(GetFloat(prefix + ".TEMP", -1, -1));
        }

        /// <summary>
        /// The v24 in Volt
        /// </summary>
        public float V24
        {
            get { return v24.GetValue(); }
        }

        /// <summary>
        /// The v24 in Volt
        /// </summary>
        public void GetV24()
        {
            v24.RefreshWith(GetFloat(prefix + ".V24", -1, -1));
        }

        /// <summary>
        /// Variant configuration number, as last read by GetVariant
        /// </summary>
        public uint Variant
        {
            get { return variant.GetValue(); }
        }

        /// <summary>
        /// Update the variant from the unit. SYSVER is sent without the module prefix, so both
        /// modules read the same unit-wide value.
        /// </summary>
        public void GetVariant()
        {
            variant.RefreshWith(GetUInteger("SYSVER", -1, -1));
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Dump all class contents as a string
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}[SwVer={1},Temp={2:00.00},V24={3:00.00}]", name, SoftwareVersion, Temperature, V24);
        }

        /// <summary>
        /// Dump CSV Header
        /// </summary>
        public string ToCsvHeader()
        {
            // The header has two columns and no trailing comma, while ToCsv emits a trailing
            // comma; the caller adds the header comma.
            return prefix + "_Temp," + prefix + "_V24";
        }

        /// <summary>
        /// Dump CSV
        /// </summary>
        public string ToCsv()
        {
            // "00.00" pads to two integer digits, for example 5.3 gives "05.30"; negative values
            // keep their sign.
            return String.Format("{0:00.00},{1:00.00},", Temperature, V24);
        }
        #endregion
    }
}
