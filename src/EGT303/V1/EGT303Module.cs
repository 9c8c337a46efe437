/*
 * Represents one of the two EGT303 modules that share the system's device link. The prefix given
 * at construction goes in front of each module query, so the same class serves both the grounded
 * and the floating board. Each Get method queries the device and stores the answer in a read-only
 * parameter, and the matching property returns that stored value.
 */
using BriraDex.Power.Protocol.Core.V1;
using System;

namespace BriraDex.Power.Protocol.EGT303.V1
{
    class EGT303Module : Core.V1.SimplePsu, IModule_EGT303
    {
        private string prefix;
        private string name;

        //
        // constructor
        //
        public EGT303Module(SimplePsu.Device d, string pfx, string _namelocal) : base(d)
        {
            this.prefix = pfx;
            this.name = _namelocal;
        }

        // This parameter is Readable but not settable
        private Param_Readonly<string> softwareVersion = new Param_Readonly<string>("Software", "unknown");
        public string SoftwareVersion { get { return (softwareVersion.GetValue()); } }
        public void GetSoftwareVersion()
        {
            // EGT303 can identify itself
            try
            {
                // Builds commands such as "GND.SWVER". A failed query stores "r??" instead of
                // throwing, while GetTemperature and GetV24 let the exception reach their caller,
                // which wraps the floating module's calls in a try block.
                softwareVersion.RefreshWith(GetString(prefix + ".SWVER"));
            }
            catch
            {
                softwareVersion.RefreshWith("r??");
            }
        }


        // This parameter is Readable but not settable
        private Param_Readonly<float> temperature = new Param_Readonly<float>("temperature", 0);
        public float Temperature { get { return (temperature.GetValue()); } }
        public void GetTemperature()
        {
            temperature.RefreshWith(GetFloat(prefix + ".TEMP"));
        }

        // This parameter is Readable but not settable 
        private Param_Readonly<float> v24 = new Param_Readonly<float>("v24", 0);
        public float V24 { get { return (v24.GetValue()); } }
        public void GetV24()
        {
            v24.RefreshWith(GetFloat(prefix + ".V24"));
        }

        protected internal Param_Readonly<UInt32> variant = new Param_Readonly<UInt32>("SYSVER", 0);
        public UInt32 Variant
        {
            get
            {
                return variant.GetValue();
            }
            // The setter discards its value, so Variant only changes through GetVariant.
            set
            {
                
            }
        }

        public void GetVariant()
        {
            // Sent without the prefix, so both modules issue the same SYSVER query.
            variant.RefreshWith(GetUInteger("SYSVER"));
        }

        //
        // ToString Interface
        //
        public override string ToString()
        {

            return (string.Format("{0}[SwVer={1},Temp={2:00.00},V24={3:00.00}]",
                                    name, SoftwareVersion, Temperature, V24));
        }


        public string ToCsvHeader()
        {
            return (prefix + "_Temp," + prefix + "_V24");
        }

        //needs to match ToCsvHeader
        public string ToCsv()
        {
            // Writes two values to match the two header columns, plus a trailing comma that
            // EGT303.ToCsv relies on as the separator.
            return (string.Format("{0:00.00},{1:00.00},", Temperature, V24));
        }
    }
}
