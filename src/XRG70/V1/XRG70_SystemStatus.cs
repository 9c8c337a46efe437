/*
 * Decodes the XRG70 status word into read-only flags and carries a smaller output status for the
 * beam and the filament. XRG70_SystemStatus is built from register Q on each poll, and the
 * composite then copies its beam and filament flags into XRG70_OutputStatus values. Both types
 * give a display string and a compact CSV form.
 */
using System;
using System.Collections.Specialized;
namespace BriraDex.Power.Protocol.XRG70.V1
{
    #region Helper Classes
    public struct XRG70_SystemStatus
    {
        readonly bool hvEnable, hvOn, hvOvP, hvArc, hvShort, filEnable, filOn, filOC, interlockOpen, temperatureFault, temperatureWarning, commsTimeoutEnable, commsTimeout, inputSupplyFault;
        /// <summary>
        /// Kept so that ToCsv can print the raw word.
        /// </summary>
        private BitVector32 myBV;

        public bool HvEnable { get { return hvEnable; } }
        public bool HvOn { get { return hvOn; } }
        public bool HvOvP { get { return hvOvP; } }    // "OVP_OC" in FW, but measures open circuit (i.e. load measures infinitly high)
        public bool HvArc { get { return hvArc; } }
        public bool HvShort { get { return hvShort; } }

        public bool FilEnable { get { return filEnable; } }
        public bool FilOn { get { return filOn; } }
        public bool FilOC { get { return filOC; } }

        public bool InterlockOpen { get { return interlockOpen; } }

        public bool TemperatureFault { get { return temperatureFault; } }
        public bool TemperatureWarning { get { return temperatureWarning; } }

        public bool CommsTimeoutEnable { get { return commsTimeoutEnable; } }
        public bool CommsTimeout { get { return commsTimeout; } }

        public bool InputSupplyFault { get { return inputSupplyFault; } }

        internal XRG70_SystemStatus(uint bits)
        {
            // Each BitVector32 index here is a bit mask, not a bit number. Most bits are
            // active-low and are inverted; interlock open, filament on and beam on are
            // active-high. For example, word 0xFFFF gives interlockOpen, filOn and hvOn true and
            // every inverted flag false. Masks 4096 and 16384 are not read.
            myBV = new BitVector32((Int32)bits);
            commsTimeout = !myBV[1]; //commsTimeout
            inputSupplyFault = !myBV[2]; //24v
            filEnable = !myBV[4]; // fil enable
            hvEnable = !myBV[8]; // psu enable

            interlockOpen = myBV[16]; // Interlock Open
            temperatureFault = !myBV[32]; // Temp Flt
            temperatureWarning = !myBV[64]; // Temp Wrn
            commsTimeoutEnable = !myBV[128]; // commsTimeout enable
            filOC = !myBV[256]; // beam OC
            hvShort = !myBV[512]; // beam short
            filOn = myBV[1024]; // fil on
            hvOn = myBV[2048]; // psu on
            hvArc = !myBV[8192]; // beam arc
            hvOvP = !myBV[32768]; // beam ovp_oc
        }
        #region ToString and CSV
        public override string ToString()
        {
            return "Beam{" + (HvEnable ? "ENA" : "dis") + "," + (HvOn ? "ON" : "off") + "," + (HvArc ? "ARC," : "") + (HvOvP ? "OVP," : "") + (HvShort ? "SHORT," : "") + "}" +
               ",Fil{" + (FilEnable ? "ENA" : "dis") + "," + (FilOn ? "ON" : "off") + "," + (FilOC ? "OC," : "") + "}" +
               "," + (InterlockOpen ? "ILOCK_OPEN," : "") +
               (TemperatureFault ? "TEMP_FLT," : "") + (TemperatureWarning ? "TEMP_WRN," : "") +
               (CommsTimeoutEnable ? "COMS_TIMEOUT_EN," : "") + (CommsTimeout ? "COMS_TIMEOUT," : "") +
               (InputSupplyFault ? "24V," : "");
        }
        internal string ToCsvHeader()
        {
            return "SysStat";
        }
        internal string ToCsv()
        {
            // Prints the raw word as 0x plus four hex digits, followed by its own trailing comma.
            return string.Format("0x{0:X4}", myBV.Data) + ",";
        }
        #endregion
    }
    public struct XRG70_OutputStatus // This covers both Beam and Filament. Parent System contains subset - i.e. HvEnable, HvOn, Fil Enable and Fil On
    {        
        public bool Enable { get; }
        public bool On { get; }
        public bool OverVoltage_OpenCircuit { get; }
        public bool HvShort { get; }
        public bool HvArc { get; }

        internal XRG70_OutputStatus(Boolean enable, Boolean on, Boolean overVoltage_OpenCircuit, Boolean hvArc, Boolean hvShort)
        {
            Enable = enable;
            On = on;
            OverVoltage_OpenCircuit = overVoltage_OpenCircuit;
            HvArc = hvArc;
            HvShort = hvShort;
        }
        #region ToString and CSV
        public override string ToString()
        {
            // Trailing commas are trimmed, so an output that is enabled and on with no OVP gives
            // ENABLED,HVON.
            return ((Enable ? "ENABLED," : "disabled,") + (On ? "HVON," : "hvoff,") + (OverVoltage_OpenCircuit ? "OVP_OC," : ",")).TrimEnd(',');
        }

        internal string ToCsvHeader(string pre)
        {
            return pre + "_OpStat";
        }
        internal string ToCsv()
        {
            // Packs the flags into bits: enable 1, on 2, OVP/open circuit 4, arc 8, short 16.
            // Enable and on together give 03.
            uint i = 0;
            if (Enable)
                i += 1;
            if (On)
                i += 2;
            if (OverVoltage_OpenCircuit)
                i += 4;
            if (HvArc)
                i += 8;
            if (HvShort)
                i += 16;

            return string.Format("{0:X2}", i);
        }
        #endregion
    }
    #endregion
}
