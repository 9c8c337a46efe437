/*
 * Caches readings for one module of the unit: software version, temperature, V24 and variant. Each
 * value is fetched from the device by a Get method and read back through a property. Device keys
 * are the constructor's prefix plus a suffix, so prefix GND and suffix .TEMP give GND.TEMP. The
 * properties never talk to the device; they return what the last Get call stored, or the
 * parameter's initial value before that.
 */
using BriraDex.Power.Protocol.Core.V1;

using System;

namespace BriraDex.Power.Protocol.EG303.V1
{

    /// <summary>
    /// An EG303 module represents either the "Grounded" of "Floating" Module and provides access to these layers.
    /// </summary>
    class EG303Module : SimplePsu, IModule_EG303
    {
        private String prefix;
        private String name;

        private Param_Readonly<String> softwareVersion = new Param_Readonly<String>("Software", "unknown");
        private Param_Readonly<Single> temperature = new Param_Readonly<Single>("temperature", 0f);
        private Param_Readonly<Single> v24 = new Param_Readonly<Single>("v24", 0f);
        protected internal Param_Readonly<uint> variant = new Param_Readonly<uint>("SYSVER", 0);

        public EG303Module(Device d, string pfx, string _namelocal) : base(d)
        { 
            prefix = pfx;
            name = _namelocal;
        }
       
        public string SoftwareVersion
        {
            get
            {
                return softwareVersion.GetValue();
            }
        }

        /// <summary>
        /// Any failure of the read stores r?? as the version, so a module that does not answer
        /// still yields a printable value.
        /// </summary>
        public void GetSoftwareVersion()
        {
            try
            {
                softwareVersion.RefreshWith(GetString(prefix + ".SWVER").ToString());
            }
            catch
            {
                softwareVersion.RefreshWith("r??");
            }
        }

        public float Temperature
        {
            get
            {
                return temperature.GetValue();
            }
        }

        public void GetTemperature()
        {
            temperature.RefreshWith(GetFloat(prefix + ".TEMP"));
        }

        public float V24
        {
            get
            {
                return v24.GetValue();
            }
        }

        public void GetV24()
        {
            v24.RefreshWith(GetFloat(prefix + ".V24"));
        }

        public uint Variant { get { return variant.GetValue(); } set { } }

        /// <summary>
        /// Unlike the other reads, this one uses the bare key SYSVER without the module prefix.
        /// </summary>
        public void GetVariant()
        {
            variant.RefreshWith(GetUInteger("SYSVER"));
        }

        /// <summary>
        /// The 00.00 format gives two decimals and at least two integer digits, so a temperature of
        /// 7.456 prints as 07.46.
        /// </summary>
        public override String ToString()
        {
            return String.Format("{0}[SwVer={1},Temp={2:00.00},V24={3:00.00}]",
                this.name, this.SoftwareVersion, this.Temperature, this.V24);
        }
        /// <summary>
        /// Columns follow ToCsv's order, temperature then V24, each named after the prefix, for
        /// example GND_Temp,GND_V24.
        /// </summary>
        public string ToCsvHeader()
        {
            string csv = prefix + "_Temp," + prefix + "_V24";
            return csv;
        }
        public string ToCsv()
        {
            string csv = String.Format("{0:00.00},{1:00.00},", this.Temperature, this.V24);
            return csv;
        }
    }
}
