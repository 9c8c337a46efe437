using System;
using System.Collections.Specialized;

using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.EGT303.V1;
namespace BriraDex.Power.Protocol.EG303.V1
{
    /// <summary>
    /// Decodes the system status word. Bits 0/1 are beam, 2/3 filament, 4/5 HpExtractor, 6/7
    /// suppressor and 8/9 reference, each as an enable/on pair. Bit 10 is the chamber interlock and
    /// bit 13 is fault. Other bits are not decoded but stay in myBV for ToCsv.
    /// </summary>
    public struct EG303_SystemStatus
    {
        readonly bool beamEnable;
        readonly bool beamOn;
        readonly bool hpExtractorEnable;
        readonly bool hpExtractorOn;
        readonly bool referenceEnable;
        readonly bool referenceOn;
        readonly bool suppressorEnable;
        readonly bool suppressorOn;
        readonly bool filamentEnable;
        readonly bool filamentOn;
        readonly bool chamberInterlockOpen;
        readonly bool fault;
        BitVector32 myBV;

        /// <summary>
        /// Corresponds to BIT 0
        /// </summary>
        public bool BeamEnable { get { return beamEnable; } }
        public bool BeamOn { get { return beamOn; } }
        public bool HpExtractorEnable { get { return hpExtractorEnable; } }
        public bool HpExtractorOn { get { return hpExtractorOn; } }
        public bool ReferenceEnable { get { return referenceEnable; } }
        public bool ReferenceOn { get { return referenceOn; } }
        public bool SuppressorEnable { get { return suppressorEnable; } }
        public bool SuppressorOn { get { return suppressorOn; } }
        public bool FilamentEnable { get { return filamentEnable; } }
        public bool FilamentOn { get { return filamentOn; } }
        public bool ChamberInterlockOpen { get { return chamberInterlockOpen; } }
        public bool Fault { get { return fault; } }

        internal EG303_SystemStatus(uint bits)
        {
            // In an unchecked context, the uint-to-int cast keeps the bit pattern, so bit 31
            // survives as a negative int.
            myBV = new BitVector32((int)bits);
            // Each mask is a single bit, so the indexer tests exactly that bit: 1 is bit 0 and
            // 8192 is bit 13.
            beamEnable = myBV[1];
            beamOn = myBV[2];
            filamentEnable = myBV[4];
            filamentOn = myBV[8];
            hpExtractorEnable = myBV[16];
            hpExtractorOn = myBV[32];
            suppressorEnable = myBV[64];
            suppressorOn = myBV[128];
            referenceEnable = myBV[256];
            referenceOn = myBV[512];
            chamberInterlockOpen = myBV[1024];
            fault = myBV[8192];
        }

        /// <summary>
        /// This method creates a string that is for human comprehension, not data
        /// processing.  The exact format of this string should NOT be relied up upon
        /// by external software as it is subject to change without notice.
        /// </summary>
        /// <returns>String that is for human comprehension.</returns>
        public override String ToString()
        {
            String ret =
                "|Beam|," + ((BeamEnable == true) ? "ENA," : "dis,") +
                ((BeamOn == true) ? "HVON," : "hvoff,") +

                "|HpExt|" + ((HpExtractorEnable) ? "ENA," : "dis,") +
                ((HpExtractorOn) ? "HVON," : "hvoff,") +

                "|Ref|" + ((ReferenceEnable == true) ? "ENA," : "dis,") +
                ((ReferenceOn == true) ? "HVON," : "hvoff,") +

                "|Supp|" + ((SuppressorEnable == true) ? "ENA," : "dis,") +
                ((SuppressorOn == true) ? "HVON," : "hvoff,") +

                "|Fila|" + ((FilamentEnable == true) ? "ENA," : "dis,") +
                ((FilamentOn == true) ? "HVON," : "hvoff,") +

                ((ChamberInterlockOpen == true) ? "ILOCK," : ",") +
                ((Fault == true) ? "FAULT," : ",");
            // Only trailing commas are removed. Empty interlock and fault placeholders vanish, but
            // empty fields earlier in the string stay.
            ret = ret.TrimEnd(',');
            return ret;
        }


        /// <summary>
        /// Creates a .CSV compatible header string.
        /// </summary>
        internal String ToCsvHeader()
        { return "SysStat"; }

        /// <summary>
        /// Creates a .CSV compatible string.
        /// </summary>
        internal string ToCsv()
        {
            // The trailing comma is part of the value. EG303.ToCsv adds no separator after this
            // field. Beam enable + on + fault gives 1 + 2 + 8192 = 8195, which prints as
            // "0x2003,". X4 sets a minimum of four digits, not a maximum.
            return string.Format("0x{0:X4},", myBV.Data);
        }

    }

    /// <summary>
    /// Output status bits: 0 enable, 1 on, 4 ramp, 5 wobble, 8 frequency lock, 13 fault. FreqLock
    /// is decoded but never printed by ToString.
    /// </summary>
    public struct EG303_OutputStatus
    {
        readonly bool enable;
        readonly bool on;
        readonly bool ramp;
        readonly bool wobble;
        readonly bool fault;
        readonly bool freqLock;
        BitVector32 myBV;

        /// <summary>
        /// Corresponds to BIT 0 of the field.
        /// </summary>
        public bool Enable { get { return enable; } }
        public bool On { get { return on; } }
        public bool Ramp { get { return ramp; } }
        public bool Wobble { get { return wobble; } }
        public bool Fault { get { return fault; } }
        internal bool FreqLock { get { return freqLock; } }

        internal EG303_OutputStatus(uint bits)
        {
            myBV = new BitVector32((int)bits);
            enable = myBV[1];
            on = myBV[2];
            ramp = myBV[16];
            wobble = myBV[32];
            freqLock = myBV[256];
            fault = myBV[8192];
        }

        /// <summary>
        /// This method creates a string that is for human comprehension, not data
        /// processing.  The exact format of this string should NOT be relied up upon
        /// by external software as it is subject to change without notice.
        /// </summary>
        /// <returns>String that is for human comprehension.</returns>
        public override String ToString()
        {
            String ret =
                ((Enable == true) ? "ENABLED," : "disabled,") +
                ((On == true) ? "HVON," : "hvoff,") +
                ((Ramp == true) ? "RAMP," : ",") +
                ((Wobble == true) ? "WOBBLE," : ",") +
                ((Fault == true) ? "FAULT," : ",");

            // Middle placeholders remain. Enabled, on and wobble with no ramp gives
            // "ENABLED,HVON,,WOBBLE".
            ret = ret.TrimEnd(',');
            return ret;
        }


        internal string ToCsvHeader(string pre)
        { return pre + "_Stat"; }

        internal string ToCsv()
        {
            // Unlike the system status, there is no trailing comma here. The caller adds the
            // separators.
            return string.Format("0x{0:X4}", myBV.Data);
        }
    }

    /// <summary>
    /// The setters change only the bool fields. The "none" test and ToCsv both read myBV, so they
    /// still show the word the struct was decoded from.
    /// </summary>
    public struct EG303_FaultFlags
    {
        bool interlock;
        bool supply24V;
        bool internalFault;
        bool temperature;
        bool overCurrentOverVoltage;

        BitVector32 myBV;

        public bool Interlock { get { return interlock; } set { interlock = value; } }
        public bool Supply24V { get { return supply24V; } set { supply24V = value; } }
        public bool Internal { get { return internalFault; } set { internalFault = value; } }
        public bool Temperature { get { return temperature; } set { temperature = value; } }
        public bool OverCurrent_OverVoltage { get { return overCurrentOverVoltage; } set { overCurrentOverVoltage = value; } }


        /// <summary>
        /// The this() call zero-initialises every field first. A struct constructor cannot call the
        /// property setters until all fields are assigned.
        /// </summary>
        internal EG303_FaultFlags(uint bits) : this()
        {
            myBV = new BitVector32((int)bits);
            Interlock = myBV[1];
            Supply24V = myBV[16];
            Internal = myBV[32];
            Temperature = myBV[256];
            // Bits 12 and 13 both report as a single OC_OV flag.
            OverCurrent_OverVoltage = (myBV[4096] || myBV[8192]);
        }

        /// <summary>
        /// This method creates a string that is for human comprehension, not data
        /// processing.  The exact format of this string should NOT be relied up upon
        /// by external software as it is subject to change without notice.
        /// </summary>
        /// <returns>String that is for human comprehension.</returns>
        public override String ToString()
        {
            String ret;
            // "none" depends on the whole word. A word with only undecoded bits set, such as
            // 0x0002, produces five empty fields that TrimEnd reduces to "".
            if (myBV.Data == 0) { ret = "none"; }
            else
            {
                ret = ((Interlock == true) ? "ILOCK," : ",") +
                ((Supply24V == true) ? "V24," : ",") +
                ((Internal == true) ? "INT," : ",") +
                ((Temperature == true) ? "TEMP," : ",") +
                ((OverCurrent_OverVoltage == true) ? "OC_OV," : ",");
                ret = ret.TrimEnd(',');
            }

            return ret;
        }
        internal string ToCsvHeader(string pre)
        { return pre + "_Fault"; }

        internal string ToCsv()
        {
            return string.Format("0x{0:X4}", myBV.Data);
        }
    }
}
