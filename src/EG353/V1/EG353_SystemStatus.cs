/*
 * Decodes 16-bit status and fault words read from the supply into read-only flag structs: one for
 * the system, one per output, and one for each output's faults. Each constructor wraps the raw
 * word in a BitVector32 and tests single-bit masks. It keeps the word so ToCsv can log it as hex,
 * while ToString turns the flags into short comma-separated tokens. The structs hold no shared
 * state.
 */
using System;
using System.Collections.Specialized;

namespace BriraDex.Power.Protocol.EG353.V1
{
    /// <summary>
    /// Masks 1 and 2 are beam enable and on, 4 and 8 are filament, 16 and 32 are extractor, 64 and
    /// 128 are suppressor, 1024 is the chamber interlock and 8192 is the fault bit. Other bits are
    /// ignored.
    /// </summary>
    public struct EG353_SystemStatus
    {
        public bool BeamEnable { get { return this.beamEnable; } }
        private readonly bool beamEnable;

        public bool BeamOn { get { return this.beamOn; } }
        private readonly bool beamOn;

        public bool ExtractorEnable { get { return this.extractorEnable; } }
        private readonly bool extractorEnable;

        public bool ExtractorOn { get { return this.extractorOn; } }
        private readonly bool extractorOn;

        public bool SuppressorEnable { get { return this.suppressorEnable; } }
        private readonly bool suppressorEnable;

        public bool SuppressorOn { get { return this.suppressorOn; } }
        private readonly bool suppressorOn;

        public bool FilamentEnable { get { return this.filamentEnable; } }
        private readonly bool filamentEnable;

        public bool FilamentOn { get { return this.filamentOn; } }
        private readonly bool filamentOn;

        public bool ChamberInterlockOpen { get { return this.chamberInterlockOpen; } }
        private readonly bool chamberInterlockOpen;

        public bool Fault { get { return this.fault; } }
        private readonly bool fault;
        /// <summary>
        /// Keeps the raw word so ToCsv logs exactly what was decoded, including bits that have no
        /// property.
        /// </summary>
        BitVector32 myBV;

        internal EG353_SystemStatus(uint bits)
        {
            myBV = new BitVector32((int)bits);

            // BitVector32's int indexer takes a mask, not a bit index, and is true only when every
            // bit of the mask is set. Each mask here has one bit, so a word of 0x0003 makes
            // BeamEnable and BeamOn true and everything else false.
            this.beamEnable = myBV[1];
            this.beamOn = myBV[2];
            this.filamentEnable = myBV[4];
            this.filamentOn = myBV[8];
            this.extractorEnable = myBV[1 * 16];
            this.extractorOn = myBV[2 * 16];
            this.suppressorEnable = myBV[4 * 16];
            this.suppressorOn = myBV[8 * 16];
            this.chamberInterlockOpen = myBV[1024];
            this.fault = myBV[8192];
        }

        public override string ToString()
        {
            // Every token ends in a comma, and a clear interlock or fault adds a bare comma. For
            // 0x0003 the string ends in "|Fila|dis,hvoff,,," before trimming.
            string ret = "|Beam|" +
                (BeamEnable ? "ENA," : "dis,") + (BeamOn ? "HVON," : "hvoff,") +
                "|Extr|" + (ExtractorEnable ? "ENA," : "dis,") + (ExtractorOn ? "HVON," : "hvoff,") +
                "|Supp|" + (SuppressorEnable ? "ENA," : "dis,") + (SuppressorOn ? "HVON," : "hvoff,") +
                "|Fila|" + (FilamentEnable ? "ENA," : "dis,") + (FilamentOn ? "HVON," : "hvoff,") +
                (ChamberInterlockOpen ? "ILOCK," : ",") + (Fault ? "FAULT," : ",");
            // TrimEnd removes only the trailing run of commas, so empty tokens in the middle
            // remain but the result never ends with a comma.
            ret = ret.TrimEnd(new char[] { ',' });
            return ret;
        }
        internal string ToCsvHeader()
        {
            return ("SysStat");
        }

        internal string ToCsv()
        {
            // X4 pads to at least four hex digits, so 5 logs as 0x0005. This value carries its own
            // trailing comma, and EG353.ToCsv adds none after it.
            return string.Format("0x{0:X4},", this.myBV.Data);
        }
    }
    /// <summary>
    /// Masks 1 enable, 2 on, 16 ramp, 32 wobble, 256 frequency lock, 8192 fault.
    /// </summary>
    public struct EG353_OutputStatus
    {
        public bool Enable { get { return this.enable; } }
        private readonly bool enable;

        public bool On { get { return this.on; } }
        private readonly bool on;

        public bool Ramp { get { return this.ramp; } }
        private readonly bool ramp;

        public bool Wobble { get { return this.wobble; } }
        private readonly bool wobble;

        public bool Fault { get { return this.fault; } }
        private readonly bool fault;

        /// <summary>
        /// Decoded but only visible inside the assembly, and left out of ToString.
        /// </summary>
        internal bool FreqLock { get { return this.freqLock; } }
        private readonly bool freqLock;

        BitVector32 myBV;

        internal EG353_OutputStatus(uint bits)
        {
            myBV = new BitVector32((int)bits);

            this.enable = myBV[1];
            this.on = myBV[2];
            this.ramp = myBV[16];
            this.wobble = myBV[32];
            this.freqLock = myBV[256];
            this.fault = myBV[8192];
        }

        public override string ToString()
        {
            // A word of 1 gives "ENABLED,hvoff,,,," which trims to "ENABLED,hvoff".
            string ret = (Enable ? "ENABLED," : "disabled,") + (On ? "HVON," : "hvoff,") +
                (Ramp ? "RAMP," : ",") +
                (Wobble ? "WOBBLE," : ",") +
                (Fault ? "FAULT," : ",");
            ret = ret.TrimEnd(new char[] { ',' });
            return ret;
        }

        internal string ToCsvHeader(string pre)
        {
            // The prefix keeps each output's column distinct, e.g. "BEAM" gives "BEAM_Stat".
            return (pre + "_Stat");
        }

        internal string ToCsv()
        {
            // No trailing comma; the caller adds the separator.
            return string.Format("0x{0:X4}", this.myBV.Data);
        }
    }

    /// <summary>
    /// Mask 1 is Interlock, 16 Supply24V, 32 Internal, 256 Temperature, and 4096 or 8192 each set
    /// OverCurrent_OverVoltage.
    /// </summary>
    public struct EG353_FaultFlags
    {
        /// <summary>
        /// The setters change only the properties; the none check in ToString and the value from
        /// ToCsv still use the word stored by the constructor.
        /// </summary>
        public bool Interlock { set; get; }
        public bool Supply24V { set; get; }
        public bool Internal { set; get; }
        public bool Temperature { set; get; }
        public bool OverCurrent_OverVoltage { set; get; }
        BitVector32 myBV;

        internal EG353_FaultFlags(uint bits)
        {
            myBV = new BitVector32((int)bits);
            Interlock = myBV[1];
            Supply24V = myBV[1* 16];
            Internal = myBV[2 * 16];
            Temperature = myBV[16 * 16];
            // Bool OR: true if either mask is set, e.g. for 0x1000 or 0x2000.
            OverCurrent_OverVoltage = (myBV[256 * 16] | myBV[512 * 16]);
        }

        public override string ToString()
        {
            string ret;
            // A zero word prints none. A nonzero word with only unmapped bits, such as 0x0002,
            // takes the else branch and trims to an empty string.
            if (myBV.Data == 0)
            {
                ret = "none";
            }
            else
            {
                ret = (Interlock ? "ILOCK," : ",") +
                    (Supply24V ? "V24," : ",") +
                    (Internal ? "INT," : ",") +
                    (Temperature ? "TEMP," : ",") +
                    (OverCurrent_OverVoltage ? "OC_OV," : ",");
            }
            ret = ret.TrimEnd(new char[] { ',' });
            return ret;
        }


        internal string ToCsvHeader(string pre)
        {
            return (pre + "_Fault");
        }

        internal string ToCsv()
        {
            return string.Format("0x{0:X4}", this.myBV.Data);
        }
    }

}
