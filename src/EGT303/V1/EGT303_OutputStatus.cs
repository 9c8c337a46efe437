/*
 * Decodes 32-bit status words read from an EGT303 device into read-only flag structs: one for the
 * whole system and one for a single output. Each constructor wraps the word in a BitVector32,
 * copies single-bit masks into boolean fields once, and keeps the vector so the raw word can still
 * be logged. ToString turns the flags into a compact human-readable line. ToCsvHeader and ToCsv
 * give the column name and the raw word in hex, so the logged value includes bits that no property
 * decodes.
 */
using System;
using System.Collections.Specialized;

namespace BriraDex.Power.Protocol.EGT303.V1
{
    /// <summary>
    /// System-wide status flags, decoded once at construction and immutable afterwards; the default
    /// struct value reads as all flags false.
    /// </summary>
    public struct EGT303_SystemStatus
    {
        private readonly bool isBeamEnable;
        public bool BeamEnable { get { return isBeamEnable; } }

        private readonly bool isBeamOn;
        public bool BeamOn { get { return isBeamOn; } }

        private readonly bool isG1_Enable;
        public bool G1_Enable { get { return isG1_Enable; } }

        private readonly bool isG1_On;
        public bool G1_On { get { return isG1_On; } }

        private readonly bool isG2_Enable;
        public bool G2_Enable { get { return isG2_Enable; } }

        private readonly bool isG2_On;
        public bool G2_On { get { return isG2_On; } }

        private readonly bool isG3_Enable;
        public bool G3_Enable { get { return isG3_Enable; } }

        private readonly bool isG3_On;
        public bool G3_On { get { return isG3_On; } }

        private readonly bool isF1_Enable;
        public bool F1_Enable { get { return isF1_Enable; } }

        private readonly bool isF1_On;
        public bool F1_On { get { return isF1_On; } }

        private readonly bool isFilamentEnable;
        public bool FilamentEnable { get { return isFilamentEnable; } }

        private readonly bool isFilamentOn;
        public bool FilamentOn { get { return isFilamentOn; } }

        private readonly bool isChamberInterlockOpen;
        public bool ChamberInterlockOpen { get { return isChamberInterlockOpen; } }

        private readonly bool isFault;
        public bool Fault { get { return isFault; } }

        /// <summary>
        /// Kept after decoding so ToCsv can log the original word, including undecoded bits such as
        /// 0x2000 and 0x4000.
        /// </summary>
        private BitVector32 myBV;

        internal EGT303_SystemStatus(UInt32 bits)
        {
            // The cast to Int32 keeps the bit pattern, so bit 31 becomes the sign bit. The
            // BitVector32 mask indexer is true only when every bit in the mask is set, and each
            // mask here has one bit, so each flag maps to exactly one bit.
            myBV = new BitVector32((Int32)bits);

            // Example: bits = 0x8003 gives BeamEnable, BeamOn and Fault true and all other flags
            // false.
            isBeamEnable = myBV[0x00000001];
            isBeamOn = myBV[0x00000002];
            isFilamentEnable = myBV[0x00000004];
            isFilamentOn = myBV[0x00000008];
            isG1_Enable = myBV[0x00000010];
            isG1_On = myBV[0x00000020];
            isG2_Enable = myBV[0x00000040];
            isG2_On = myBV[0x00000080];
            isG3_Enable = myBV[0x00000100];
            isG3_On = myBV[0x00000200];
            isF1_Enable = myBV[0x00000400];
            isF1_On = myBV[0x00000800];
            isChamberInterlockOpen = myBV[0x00001000];
            isFault = myBV[0x00008000];
        }

        override public String ToString()
        {
            // A false interlock or fault flag still adds a comma so the fields stay in place.
            // TrimEnd then removes every trailing comma, so with neither flag set the string ends
            // at the filament field, e.g. "...|Fila|dis,hvoff".
            String s = "|Beam|," + (BeamEnable ? "ENA," : "dis,") + (BeamOn ? "HVON," : "hvoff,") +
                        "|G1|" + (G1_Enable ? "ENA," : "dis,") + (G1_On ? "HVON," : "hvoff,") +
                        "|G2|" + (G2_Enable ? "ENA," : "dis,") + (G2_On ? "HVON," : "hvoff,") +
                        "|G3|" + (G3_Enable ? "ENA," : "dis,") + (G3_On ? "HVON," : "hvoff,") +
                        "|F1|" + (F1_Enable ? "ENA," : "dis,") + (F1_On ? "HVON," : "hvoff,") +
                        "|Fila|" + (FilamentEnable ? "ENA," : "dis,") + (FilamentOn ? "HVON," : "hvoff,") +
                        (ChamberInterlockOpen ? "ILOCK," : ",") + (Fault ? "FAULT," : ",");
            s = s.TrimEnd(',');
            return s;
        }

        internal String ToCsvHeader()
        {
            return "SysStat";
        }

        internal String ToCsv()
        {
            // X4 pads to at least four hex digits, so 0x8003 becomes "0x8003,". This version adds
            // its own trailing comma, unlike EGT303_OutputStatus.ToCsv.
            return String.Format("0x{0:X4},",(UInt32) myBV.Data);
        }
    }

    /// <summary>
    /// Status flags for one output, decoded from its own 32-bit word with masks different from the
    /// system word.
    /// </summary>
    public struct EGT303_OutputStatus
    {
        private readonly bool isEnabled;
        public bool Enable { get { return isEnabled; } }

        private readonly bool isOn;
        public bool On { get { return isOn; } }

        private readonly bool isRamp;
        public bool Ramp { get { return isRamp; } }

        private readonly bool isWobble;
        public bool Wobble { get { return isWobble; } }

        private readonly bool isFault;
        public bool Fault { get { return isFault; } }

        private readonly bool isFreqLock;
        /// <summary>
        /// Internal, and not included in ToString, so the frequency-lock bit shows only in the raw
        /// hex of ToCsv.
        /// </summary>
        internal bool FreqLock { get { return isFreqLock; } }

        private BitVector32 myBV;

        internal EGT303_OutputStatus(UInt32 bits)
        {
            myBV = new BitVector32((Int32)bits);

            // Example: bits = 0x2003 gives Enable, On and Fault true, with Ramp, Wobble and
            // FreqLock false.
            isEnabled = myBV[0x00000001];
            isOn = myBV[0x00000002];
            isRamp = myBV[0x00000010];
            isWobble = myBV[0x00000020];
            isFreqLock = myBV[0x00000100];
            isFault = myBV[0x00002000];
        }

        override public String ToString()
        {
            // Example: enabled, on, no ramp, wobble or fault gives "ENABLED,HVON,,," and then
            // "ENABLED,HVON" after the trim.
            String s = (Enable ? "ENABLED," : "disabled,") + (On ? "HVON," : "hvoff,") +
                        (Ramp ? "RAMP," : ",") + (Wobble ? "WOBBLE," : ",") + (Fault ? "FAULT," : ",");
            s = s.TrimEnd(',');
            return s;
        }

        internal String ToCsvHeader(String pre)
        {
            return pre + "_Stat";
        }

        internal String ToCsv()
        {
            // No trailing comma here, so the caller supplies the separator after this field.
            return String.Format("0x{0:X4}", (UInt32)myBV.Data);
        }
    }

}
