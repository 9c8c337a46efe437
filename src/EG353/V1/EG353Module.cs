using BriraDex.Power.Protocol.EG303.V1;

namespace BriraDex.Power.Protocol.EG353.V1
{
    /// <summary>
    /// The "Grounded" or "Floating" module of an EG353: the same module as the EG303's (same keys
    /// GND./FD. SWVER, TEMP, V24 and SYSVER), seen through the EG353 interface.
    /// </summary>
    class EG353Module : EG303Module, IModule_EG353
    {
        public EG353Module(Device d, string pfx, string _namelocal) : base(d, pfx, _namelocal)
        {
        }
    }
}
