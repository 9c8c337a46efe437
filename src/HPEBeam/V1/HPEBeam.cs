/*
 * Decodes 32-bit status and fault words from an HPE beam supply into named flags, and exposes that
 * supply through one PowerSupply object. Each struct loads the word into a BitVector32 and reads
 * single-bit masks, but keeps the whole word so that CSV output, Value, Equals and GetHashCode use
 * the raw bits rather than the decoded booleans. HPEBeam builds a pollable unit, copies its
 * System, Beam, Grid and Filament interfaces into public fields, and hands the unit to a
 * UnitUpdateTask that is started in the constructor. Its CSV methods concatenate the base columns
 * and then System, Beam, Grid and Filament, in the same order for header and row.
 */
using BriraDex.Power.Protocol.Core.V1;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace BriraDex.Power.Protocol.HPEBeam.V1
{
    /// <summary>
    /// System status word split into interlock, beam, grid, filament and fan flags; each flag is
    /// true only when its own single bit is set in the word passed to the constructor.
    /// </summary>
    public struct HPEBeam_SystemStatus
    {
        public readonly bool AnalogueInterfaceInterlock;
        public readonly bool GridInterlock;
        public readonly bool FilamentInterlock;
        public readonly bool OLS10KInterlock;

        public readonly bool BeamEnable;
        public readonly bool BeamOn;
        public readonly bool BeamFault;

        public readonly bool GridEnable;
        public readonly bool GridOn;
        public readonly bool GridFault;

        public readonly bool FilamentEnable;
        public readonly bool FilamentOn;
        public readonly bool FilamentFault;

        public readonly bool GridFanFault_1;
        public readonly bool GridFanFault_2;
        public readonly bool FilamentFanFault_1;
        public readonly bool FilamentFanFault_2;

        /// <summary>
        /// Raw status word kept whole; ToCsv and Value read it rather than the flag fields.
        /// </summary>
        BitVector32 myBV;
        /// <summary>
        /// Under C#'s default unchecked context the UInt32 to int cast keeps the bit pattern, so a
        /// word with bit 31 set becomes a negative Data value instead of being rejected.
        /// </summary>
        internal HPEBeam_SystemStatus(UInt32 bits)
        {
            myBV = new BitVector32((int)bits);

            // Bits 0 to 3 are the four interlocks and bits 4 to 6 the beam flags; bit 7 is not
            // decoded.
            AnalogueInterfaceInterlock = myBV[0x0001];
            GridInterlock = myBV[0x0002];
            FilamentInterlock = myBV[0x0004];
            OLS10KInterlock = myBV[0x0008];

            BeamEnable = myBV[0x0010];
            BeamOn = myBV[0x0020];
            BeamFault = myBV[0x0040];

            // Grid flags use bits 8 to 10 and filament flags bits 12 to 14, leaving bits 7 and 11
            // unused.
            GridEnable = myBV[0x100];
            GridOn = myBV[0x0200];
            GridFault = myBV[0x0400];

            FilamentEnable = myBV[0x1000];
            FilamentOn = myBV[0x2000];
            FilamentFault = myBV[0x4000];

            // Fan faults sit in bits 16 to 19, above the four hex digits ToCsv pads to, so a word
            // with a fan fault prints with five digits.
            GridFanFault_1 = myBV[0x10000];
            GridFanFault_2 = myBV[0x20000];
            FilamentFanFault_1 = myBV[0x40000];
            FilamentFanFault_2 = myBV[0x80000];
        }

        public override string ToString()
        {
            // Each group always prints its enable and on state, followed by an inner comma even
            // when there is no fault, e.g. only BeamEnable and BeamOn set gives
            // "Beam{ENA,HVON,},Grid{dis,hvoff,},Fila{dis,FilOff,}". The four interlocks collapse
            // into one ILOCK tag and the four fan bits into one FAN_FAIL tag, and TrimEnd removes
            // only the final comma.
            return (("Beam{" + (BeamEnable ? "ENA" : "dis") + "," + (BeamOn ? "HVON" : "hvoff") + "," + ((BeamFault) ? "FAULT" : "") + "},") +
                     ("Grid{" + (GridEnable ? "ENA" : "dis") + "," + (GridOn ? "HVON" : "hvoff") + "," + ((GridFault) ? "FAULT" : "") + "},") +
                     ("Fila{" + (FilamentEnable ? "ENA" : "dis") + "," + (FilamentOn ? "FilON" : "FilOff") + "," + ((FilamentFault) ? "FAULT" : "") + "},") +
                     ((AnalogueInterfaceInterlock | GridInterlock | FilamentInterlock | OLS10KInterlock) ? "ILOCK," : "") +
                     ((GridFanFault_1 | GridFanFault_2 | FilamentFanFault_1 | FilamentFanFault_2) ? "FAN_FAULT," : "")).TrimEnd(',');
        }

        internal string ToCsvHeader()
        {
            // Ends with a comma, as ToCsv does, so the value is already separated from the next
            // column.
            return "SysStat,";
        }

        internal string ToCsv()
        {
            // X4 sets a minimum width, not a maximum: 0x21 prints as "0x0021," and 0x10021 as
            // "0x10021,".
            return String.Format("0x{0:X4},", myBV.Data);
        }
        public UInt32 Value()
        {
            // Returns the constructor's word unchanged, including bits no flag decodes.
            return (UInt32)myBV.Data;
        }
    }

    /// <summary>
    /// Per-output status word; Enable is bit 0, On is bit 1 and Ramp is bit 4, and the remaining
    /// bits are kept only in the raw value.
    /// </summary>
    public struct HPEBeam_OutputStatus
    {
        public readonly bool Enable;
        public readonly bool On;
        public readonly bool Ramp;

        BitVector32 myBV;
        internal HPEBeam_OutputStatus(UInt32 bits)
        {
            myBV = new BitVector32((int)bits);

            Enable = myBV[0x0001];
            On = myBV[0x0002];
            Ramp = myBV[0x0010];
        }

        public override string ToString()
        {
            // Always yields three comma-terminated slots without trimming, e.g. Enable alone gives
            // "ENA,off,," and a zero word gives "dis,off,,".
            return ((Enable) ? "ENA," : "dis,") + ((On) ? "ON," : "off,") + ((Ramp) ? "RAMP," : ",");
        }

        internal string ToCsvHeader(string pre)
        {
            // Unlike the system status, neither the header nor ToCsv adds a trailing comma, so the
            // caller has to put separators between columns.
            return pre + "_Stat";
        }
        internal string ToCsv()
        {
            // Two-digit minimum hex, so 0x13 prints "0x13" and wider words print more digits.
            return string.Format("0x{0:X2}", myBV.Data);
        }
    }

    /// <summary>
    /// Beam fault word with a bool backing field for each decoded bit; the raw BitVector32 is the
    /// value used by ToCsv, Equals and GetHashCode.
    /// </summary>
    public struct HPEBeam_BeamFault
    {
        bool interlockOpen;
        bool powerRailFail;
        bool overTemperature;
        bool gridOpFail;
        bool arc;
        bool overload_48V;
        bool oLS10K_Interlock;
        bool oLS10K_HvOnAtStartup;
        bool oLS10K_OverVoltage;
        bool oLS10K_PhaseFail;
        bool oLS10K_DcLink;
        bool oLS10K_IGBT_Temperature;
        bool oLS10K_TFX_Temperature;
        bool oLS10K_FanFail;
        bool oLS10K_LoopOutOfControl;
        bool oLS10K_I2C_CommsFail;
        bool interfaceWithHvOn;
        bool beamRangeChanged;
        bool uartLost;
        bool profibusLost;

        /// <summary>
        /// Source of truth for CSV output and equality; it also holds bits that no property decodes
        /// (the low byte, 0x800, 0x2000 and bits 30 and 31).
        /// </summary>
        BitVector32 myBV;

        /// <summary>
        /// Each setter writes both the bool and its bit, so after a change myBV still matches the
        /// properties and Equals and ToCsv see the new value; a field assigned without the property
        /// would break that link.
        /// </summary>
        public bool InterlockOpen { get { return interlockOpen; } set { interlockOpen = value; myBV[0x00100] = interlockOpen; } }
        public bool PowerRailFail { get { return powerRailFail; } set { powerRailFail = value; myBV[0x00200] = powerRailFail; } }
        public bool OverTemperature { get { return overTemperature; } set { overTemperature = value; myBV[0x00400] = overTemperature; } }
        public bool GridOpFail { get { return gridOpFail; } set { gridOpFail = value; myBV[0x01000] = gridOpFail; } }
        public bool Arc { get { return arc; } set { arc = value; myBV[0x04000] = arc; } }
        public bool Overload_48V { get { return overload_48V; } set { overload_48V = value; myBV[0x08000] = overload_48V; } }

        public bool OLS10K_Interlock { get { return oLS10K_Interlock; } set { oLS10K_Interlock = value; myBV[0x0010000] = oLS10K_Interlock; } }
        public bool OLS10K_HvOnAtStartup { get { return oLS10K_HvOnAtStartup; } set { oLS10K_HvOnAtStartup = value; myBV[0x0020000] = oLS10K_HvOnAtStartup; } }
        public bool OLS10K_OverVoltage { get { return oLS10K_OverVoltage; } set { oLS10K_OverVoltage = value; myBV[0x0040000] = oLS10K_OverVoltage; } }
        public bool OLS10K_PhaseFail { get { return oLS10K_PhaseFail; } set { oLS10K_PhaseFail = value; myBV[0x0080000] = oLS10K_PhaseFail; } }
        public bool OLS10K_DcLink { get { return oLS10K_DcLink; } set { oLS10K_DcLink = value; myBV[0x00100000] = oLS10K_DcLink; } }
        public bool OLS10K_IGBT_Temperature { get { return oLS10K_IGBT_Temperature; } set { oLS10K_IGBT_Temperature = value; myBV[0x00200000] = oLS10K_IGBT_Temperature; } }
        public bool OLS10K_TFX_Temperature { get { return oLS10K_TFX_Temperature; } set { oLS10K_TFX_Temperature = value; myBV[0x00400000] = oLS10K_TFX_Temperature; } }
        public bool OLS10K_FanFail { get { return oLS10K_FanFail; } set { oLS10K_FanFail = value; myBV[0x00800000] = oLS10K_FanFail; } }
        public bool OLS10K_LoopOutOfControl { get { return oLS10K_LoopOutOfControl; } set { oLS10K_LoopOutOfControl = value; myBV[0x001000000] = oLS10K_LoopOutOfControl; } }
        public bool OLS10K_I2C_CommsFail { get { return oLS10K_I2C_CommsFail; } set { oLS10K_I2C_CommsFail = value; myBV[0x02000000] = oLS10K_I2C_CommsFail; } }

        public bool InterfaceWithHvOn { get { return interfaceWithHvOn; } set { interfaceWithHvOn = value; myBV[0x04000000] = interfaceWithHvOn; } }
        public bool BeamRangeChanged { get { return beamRangeChanged; } set { beamRangeChanged = value; myBV[0x08000000] = beamRangeChanged; } }
        public bool UartLost { get { return uartLost; } set { uartLost = value; myBV[0x10000000] = uartLost; } }
        public bool ProfibusLost { get { return profibusLost; } set { profibusLost = value; myBV[0x20000000] = profibusLost; } }

        /// <summary>
        /// A zero word clears every flag, while bits outside the decoded masks stay in myBV and
        /// make two values with identical flags compare unequal.
        /// </summary>
        public HPEBeam_BeamFault(UInt32 bits)
        {
            myBV = new BitVector32((int)bits);

            interlockOpen = myBV[0x00100];
            powerRailFail = myBV[0x00200];
            overTemperature = myBV[0x00400];
            gridOpFail = myBV[0x01000];
            arc = myBV[0x04000];
            overload_48V = myBV[0x08000];

            oLS10K_Interlock = myBV[0x0010000];
            oLS10K_HvOnAtStartup = myBV[0x0020000];
            oLS10K_OverVoltage = myBV[0x0040000];
            oLS10K_PhaseFail = myBV[0x0080000];
            oLS10K_DcLink = myBV[0x00100000];
            oLS10K_IGBT_Temperature = myBV[0x00200000];
            oLS10K_TFX_Temperature = myBV[0x00400000];
            oLS10K_FanFail = myBV[0x00800000];
            oLS10K_LoopOutOfControl = myBV[0x001000000];
            oLS10K_I2C_CommsFail = myBV[0x02000000];

            interfaceWithHvOn = myBV[0x04000000];
            beamRangeChanged = myBV[0x08000000];
            uartLost = myBV[0x10000000];
            profibusLost = myBV[0x20000000];
        }

        public override string ToString()
        {
            // Six positional slots (arc, interlock, startup, temperature, fan, hardware), each
            // either a tag or a bare comma, so leading commas remain and only trailing ones are
            // trimmed: a lone fan fail gives ",,,,FAN_FAIL". Several bits share one slot, and
            // BeamRangeChanged, UartLost and ProfibusLost add no tag.
            return ((arc ? "ARC," : ",") + (((interlockOpen | oLS10K_Interlock) ? "ILOCK," : ",")) + (oLS10K_HvOnAtStartup ? "ON_AT_STARTUP_FAIL," : ",") + ((overTemperature | oLS10K_IGBT_Temperature | oLS10K_TFX_Temperature) ? "OVR_TEMP," : ",") + (oLS10K_FanFail ? "FAN_FAIL," : ",") + ((oLS10K_OverVoltage | oLS10K_DcLink | oLS10K_PhaseFail | overload_48V | powerRailFail | oLS10K_LoopOutOfControl | oLS10K_I2C_CommsFail | interfaceWithHvOn | gridOpFail) ? "HARWARE_FAIL," : ",")).TrimEnd(',');
        }

        /// <summary>
        /// Builds a readable list in bit order, appending "text; " for each set flag, so two faults
        /// give e.g. "Fault: Interlock; Arc; " with the trailing separator left in place.
        /// </summary>
        public string ToFaultStr() {

            string res = "";
            if (interlockOpen)
                res += "Interlock; ";
            if (powerRailFail)
                res += "Internal power rail; ";
            if (overTemperature)
                res += "Over temperature; ";
            if (gridOpFail)
                res += "Grid operation fail; ";
            if (arc)
                res += "Arc; ";
            if (overload_48V)
                res += "48V current overload; ";

            if (oLS10K_Interlock)
                res += "Ols10k interlock; ";
            if (oLS10K_HvOnAtStartup)
                res += "Ols10k hv on at startup; ";
            if (oLS10K_OverVoltage)
                res += "Ols10k over voltage; ";
            if (oLS10K_PhaseFail)
                res += "Ols10k phase fail; ";
            if (oLS10K_DcLink)
                res += "Ols10k dc link; ";
            if (oLS10K_IGBT_Temperature)
                res += "Ols10k IGBT temp; ";
            if (oLS10K_TFX_Temperature)
                res += "Ols10k TXF temp; ";
            if (oLS10K_FanFail)
                res += "Ols10k fan fail; ";
            if (oLS10K_LoopOutOfControl)
                res += "Ols10k both loop out of control; ";
            if (oLS10K_I2C_CommsFail)
                res += "Ols10k I2C communication fail; ";
            if (interfaceWithHvOn)
                res += "Interface switch with Enable on; ";
            if (beamRangeChanged)
                res += "Beam range changed; ";
            if (uartLost)
                res += "Serial comm lost; ";
            if (profibusLost)
                res += "Profibus comm lost; ";

            // The prefix is added only if at least one decoded flag was set; an all-clear word, or
            // one with only undecoded bits, returns an empty string.
            if (res != "")
                res = "Fault: " + res;
            
            return res;
            
        }

        internal string ToCsvHeader(string pre)
        {
            return pre + "_flt";
        }

        internal string ToCsv()
        {
            // Eight-digit hex of the whole word, so undecoded bits appear here too.
            return String.Format("0x{0:X8}", myBV.Data);
        }

        /// <summary>
        /// Equality compares the raw words only; a boxed value of another type, or null, is never
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (GetType() != obj.GetType())
                return false;

            HPEBeam_BeamFault other = (HPEBeam_BeamFault)obj;

            if (myBV.Data == other.myBV.Data)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Uses the raw word as the hash, matching Equals, so equal fault words always hash
            // alike.
            return myBV.Data;
        }
    }

    /// <summary>
    /// Grid fault word with the same layout for its shared bits as the beam fault (interlock 0x100
    /// through grid operation 0x1000, 48V 0x8000, comms bits 28 and 29) plus a fan fail bit at
    /// 0x800.
    /// </summary>
    public struct HPEBeam_GridFault
    {
        bool interlockOpen;
        bool powerRailFail;
        bool overTemperature;
        bool fanFail;
        bool gridOpFail;

        bool overload_48V;

        bool uartLost;
        bool profibusLost;

        BitVector32 myBV;

        /// <summary>
        /// Setters update the bool and the bit together, keeping myBV in step for Equals, hashing
        /// and ToCsv.
        /// </summary>
        public bool InterlockOpen { get { return interlockOpen; } set { interlockOpen = value; myBV[0x00100] = interlockOpen; } }
        public bool PowerRailFail { get { return powerRailFail; } set { powerRailFail = value; myBV[0x00200] = powerRailFail; } }
        public bool OverTemperature { get { return overTemperature; } set { overTemperature = value; myBV[0x00400] = overTemperature; } }
        public bool FanFail { get { return fanFail; } set { fanFail = value; myBV[0x00800] = fanFail; } }
        public bool GridOpFail { get { return gridOpFail; } set { gridOpFail = value; myBV[0x01000] = gridOpFail; } }

        public bool Overload_48V { get { return overload_48V; } set { overload_48V = value; myBV[0x08000] = overload_48V; } }

        public bool UartLost { get { return uartLost; } set { uartLost = value; myBV[0x10000000] = uartLost; } }
        public bool ProfibusLost { get { return profibusLost; } set { profibusLost = value; myBV[0x20000000] = profibusLost; } }

        /// <summary>
        /// Only the eight masks below are decoded; any other set bit still reaches ToCsv and Equals
        /// through myBV.
        /// </summary>
        public HPEBeam_GridFault(UInt32 bits)
        {
            myBV = new BitVector32((int)bits);

            interlockOpen = myBV[0x00100];
            powerRailFail = myBV[0x00200];
            overTemperature = myBV[0x00400];
            fanFail = myBV[0x00800];
            gridOpFail = myBV[0x01000];

            overload_48V = myBV[0x08000];

            uartLost = myBV[0x10000000];
            profibusLost = myBV[0x20000000];
        }

        public override string ToString()
        {
            // Four positional slots; power rail, 48V overload and grid operation faults share
            // HARWARE_FAIL, and the comms-lost bits add no tag, e.g. a lone fan fail gives
            // ",,FAN_FAIL".
            return (((interlockOpen) ? "ILOCK," : ",") + ((overTemperature) ? "OVR_TEMP," : ",") + ((fanFail) ? "FAN_FAIL," : ",") + ((overload_48V | powerRailFail | gridOpFail) ? "HARWARE_FAIL," : ",")).TrimEnd(',');
        }

        /// <summary>
        /// Same scheme as the beam fault list: one "text; " per set flag in bit order, prefixed
        /// with "Fault: ", or empty when nothing is decoded.
        /// </summary>
        public string ToFaultStr()
        {
            string res = "";
            if (interlockOpen)
                res += "Interlock; ";
            if (powerRailFail)
                res += "Internal power rail; ";
            if (overTemperature)
                res += "Over temperature; ";
            if (fanFail)
                res += "Fan fail; ";
            if (gridOpFail) 
                res += "Grid operation fail; ";
            if (overload_48V)
                res += "48V current overload; ";
            if (uartLost)
                res += "Serial comm lost; ";
            if (profibusLost)
                res += "Profibus comm lost; ";

            if (res != "")
                res = "Fault: " + res;

            return res;
        }

        internal string ToCsvHeader(string pre)
        {
            return pre + "_flt";
        }

        internal string ToCsv()
        {
            return String.Format("0x{0:X8}", myBV.Data);
        }

        /// <summary>
        /// Compares only the raw words, so an undecoded bit makes two values unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (GetType() != obj.GetType())
                return false;

            HPEBeam_GridFault other = (HPEBeam_GridFault)obj;

            if (myBV.Data == other.myBV.Data)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            return myBV.Data;
        }
    }

    /// <summary>
    /// Filament fault word; adds filament open circuit at 0x2000 and arc at 0x4000 to the
    /// grid-style bits, with the interface-with-HV bit at 0x4000000 as in the beam fault.
    /// </summary>
    public struct HPEBeam_FilamentFault
    {
        bool interlockOpen;
        bool powerRailFail;
        bool overTemperature;
        bool fanFail;
        bool filamentOpenCircuit;
        bool arc;
        bool overload_48V;

        bool interfaceWithHvOn;

        bool uartLost;
        bool profibusLost;

        BitVector32 myBV;

        /// <summary>
        /// Each setter mirrors its flag into myBV so the raw word used by ToCsv and Equals follows
        /// property changes.
        /// </summary>
        public bool InterlockOpen { get { return interlockOpen; } set { interlockOpen = value; myBV[0x00100] = interlockOpen; } }
        public bool PowerRailFail { get { return powerRailFail; } set { powerRailFail = value; myBV[0x00200] = powerRailFail; } }
        public bool OverTemperature { get { return overTemperature; } set { overTemperature = value; myBV[0x00400] = overTemperature; } }
        public bool FanFail { get { return fanFail; } set { fanFail = value; myBV[0x00800] = fanFail; } }
        public bool FilamentOpenCircuit { get { return filamentOpenCircuit; } set { filamentOpenCircuit = value; myBV[0x02000] = filamentOpenCircuit; } }
        public bool Arc { get { return arc; } set { arc = value; myBV[0x04000] = arc; } }
        public bool Overload_48V { get { return overload_48V; } set { overload_48V = value; myBV[0x08000] = overload_48V; } }

        public bool InterfaceWithHvOn { get { return interfaceWithHvOn; } set { interfaceWithHvOn = value; myBV[0x04000000] = interfaceWithHvOn; } }

        public bool UartLost { get { return uartLost; } set { uartLost = value; myBV[0x10000000] = uartLost; } }
        public bool ProfibusLost { get { return profibusLost; } set { profibusLost = value; myBV[0x20000000] = profibusLost; } }

        /// <summary>
        /// Ten masks are decoded; undecoded bits, such as 0x1000, remain only in myBV.
        /// </summary>
        public HPEBeam_FilamentFault(UInt32 bits)
        {
            myBV = new BitVector32((int)bits);

            interlockOpen = myBV[0x00100];
            powerRailFail = myBV[0x00200];
            overTemperature = myBV[0x00400];
            fanFail = myBV[0x00800];
            filamentOpenCircuit = myBV[0x02000];
            arc = myBV[0x04000];
            overload_48V = myBV[0x08000];

            interfaceWithHvOn = myBV[0x04000000];

            uartLost = myBV[0x10000000];
            profibusLost = myBV[0x20000000];
        }

        public override string ToString()
        {
            // interfaceWithHvOn and the comms-lost bits add no tag.
            return (((Arc) ? "ARC," : ",") + ((FilamentOpenCircuit) ? "FIL_OC," : ",") + ((InterlockOpen) ? "ILOCK," : ",") + ((OverTemperature) ? "OVR_TEMP," : ",") + ((FanFail) ? "FAN_FAIL," : ",") + ((Overload_48V || PowerRailFail) ? "HARWARE_FAIL," : ",")).TrimEnd(',');
        }

        /// <summary>
        /// Lists every decoded flag, including the interface and comms bits that ToString leaves
        /// out, so a comms loss is visible here but not in ToString.
        /// </summary>
        public string ToFaultStr()
        {
            string res = "";
            if (interlockOpen)
                res += "Interlock; ";
            if (powerRailFail)
                res += "Internal power rail; ";
            if (overTemperature)
                res += "Over temperature; ";
            if (fanFail)
                res += "Fan fail; ";
            if (filamentOpenCircuit)
                res += "Filament open circuit; ";
            if (arc)
                res += "Arc; ";
            if (overload_48V)
                res += "48V current overload; ";
            if (interfaceWithHvOn)
                res += "Interface switch with Enable on; ";
            if (uartLost)
                res += "Serial comm lost; ";
            if (profibusLost)
                res += "Profibus comm lost; ";

            if (res != "")
                res = "Fault: " + res;

            return res;
        }

        internal string ToCsvHeader(string pre)
        {
            return pre + "_flt";
        }

        internal string ToCsv()
        {
            // Whole word as eight-digit hex, matching the beam and grid fault columns.
            return String.Format("0x{0:X8}", myBV.Data);
        }

        /// <summary>
        /// Same raw-word comparison as the other fault structs.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (GetType() != obj.GetType())
                return false;

            HPEBeam_FilamentFault other = (HPEBeam_FilamentFault)obj;

            if (myBV.Data == other.myBV.Data)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            return myBV.Data;
        }
    }



    /// <summary>
    /// Power supply facade: the public interface fields are the caller's view of the pollable unit,
    /// and the polling engine moves data between that unit and the port.
    /// </summary>
    public class HPEBeam : PowerSupply
    {
        /// <summary>
        /// Assigned once in the constructor from the pollable unit, so reads through them see the
        /// state the polling engine updates.
        /// </summary>
        public ISystem_HPEBeam System;
        public IBeam_HPEBeam Beam;
        public IGrid_HPEBeam Grid;
        public IFilament_HPEBeam Filament;

        /// <summary>
        /// Owns the port and the polling cycle; Open, Close and ConnectionState forward to it.
        /// </summary>
        UnitUpdateTask pollingEngine;

        //PollablePSU innards
        HPEBeamUnit_WithPollableInterface pollablePSU;

        public HPEBeam()
        {
            // The unit is built first because the interface fields and the polling engine both
            // take it; it is given onMonitorChange and onDebugMessage to report through.
            pollablePSU = new HPEBeamUnit_WithPollableInterface(onMonitorChange, onDebugMessage);

            //User surface
            System = pollablePSU.System_internal;
            Beam = pollablePSU.Beam_internal;
            Grid = pollablePSU.Grid_internal;
            Filament = pollablePSU.Filament_internal;

            // Polling starts as soon as the object exists, before Open supplies a port.
            pollingEngine = new UnitUpdateTask(pollablePSU, onConnectionChange);
            pollingEngine.Start();
            pollingEngine.DebugMessage += onDebugMessage;
        }

        /// <summary>
        /// Only passes the port name to the already-running engine.
        /// </summary>
        public override void Open(string port)
        {
            pollingEngine.Open(port);
        }

        public override void Close()
        {
            pollingEngine.Close();
        }

        public override ConnectionStates ConnectionState { get { return pollingEngine.Connectionstate; } }

        /// <summary>
        /// Combines System's own text with the reported software version.
        /// </summary>
        public override string ToString()
        {
            return System + "," + pollablePSU.System_internal.SoftwareVersion;
        }

        public override string ToCsvHeader()
        {
            // Column order here has to match ToCsv exactly: base columns, system status, then
            // beam, grid and filament.
            StringBuilder res = new StringBuilder(200);
            res.Append(base.ToCsvHeader());
            res.Append(System.SystemStatus.ToCsvHeader());
            res.Append(Beam.ToCsvHeader());
            res.Append(Grid.ToCsvHeader());
            res.Append(Filament.ToCsvHeader());
            return res.ToString();
        }

        public override string ToCsv()
        {
            // Same section order as ToCsvHeader, so each value lines up under its header.
            StringBuilder res = new StringBuilder(200);
            res.Append(base.ToCsv());
            res.Append(System.SystemStatus.ToCsv());
            res.Append(Beam.ToCsv());
            res.Append(Grid.ToCsv());
            res.Append(Filament.ToCsv());
            return res.ToString();
        }
    }
}
