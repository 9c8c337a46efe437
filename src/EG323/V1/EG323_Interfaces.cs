using System;
using System.Collections.Specialized;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Core.Helpers;

namespace BriraDex.Power.Protocol.EG323.V1
{
    /// <summary>
    /// Access to System at protocol level
    /// </summary>
    public struct EG323_SystemStatus
    {
        /// <summary>
        /// Beam all output enables  
        /// </summary>
        public bool BeamEnable;
        /// <summary>
        /// Pressed on button for beam
        /// </summary>
        public bool BeamOn;
        /// <summary>
        /// Anode all output enables   
        /// </summary>
        public bool AnodeEnable;
        /// <summary>
        /// Pressed on button for anode
        /// </summary>
        public bool AnodeOn;
        /// <summary>
        /// Extractor all output enables   
        /// </summary>
        public bool ExtractorEnable;
        /// <summary>
        /// Pressed on button for extractor
        /// </summary>
        public bool ExtractorOn;
        /// <summary>
        /// Suppressor all output enables   
        /// </summary>
        public bool SuppressorEnable;
        /// <summary>
        /// Pressed on button for suppressor
        /// </summary>
        public bool SuppressorOn;
        /// <summary>
        /// Filament all output enables   
        /// </summary>
        public bool FilamentEnable;
        /// <summary>
        /// Pressed on button for filament
        /// </summary>
        public bool FilamentOn;
        /// <summary>
        /// Chamber interlock open   
        /// </summary>
        public bool ChamberInterlockOpen;
        /// <summary>
        /// Any error (use fault FLAGS for interrogation) 
        /// </summary>
        public bool Fault;

        /// <summary>
        /// USed to deserialize the status dword
        /// </summary>
        BitVector32 myBV;

        /// <summary>
        /// Constructor
        /// </summary>
        internal EG323_SystemStatus(UInt32 bits)
        {
            myBV = new BitVector32((int)bits);

            // Bit values are masks, not indexes. The status bit order is Beam, Filament,
            // Extractor, Suppressor, Anode, which differs from the field order. For example 0x0401
            // means beam enabled and interlock open.
            BeamEnable = myBV[1];
            BeamOn = myBV[2];
            FilamentEnable = myBV[4];
            FilamentOn = myBV[8];
            ExtractorEnable = myBV[16];
            ExtractorOn = myBV[32];
            SuppressorEnable = myBV[64];
            SuppressorOn = myBV[128];
            AnodeEnable = myBV[256];
            AnodeOn = myBV[512];
            ChamberInterlockOpen = myBV[1024];
            Fault = myBV[8192];
        }

        /// <summary>
        /// Display all the output as a string
        /// </summary>
        public override string ToString()
        {
            // Interlock and Fault are printed only when set, and the trailing comma is then
            // trimmed.
            return
                ("Beam{" + (BeamEnable ? "ENA" : "dis") + "," + (BeamOn ? "HVON" : "hvoff") + "}," +
                "Anode{" + (AnodeEnable ? "ENA" : "dis") + "," + (AnodeOn ? "HVON" : "hvoff") + "}," +
                "Extr{" + (ExtractorEnable ? "ENA" : "dis") + "," + (ExtractorOn ? "HVON" : "hvoff") + "}," +
                "Supp{" + (SuppressorEnable ? "ENA" : "dis") + "," + (SuppressorOn ? "HVON" : "hvoff") + "}," +
                "Fila{" + (FilamentEnable ? "ENA" : "dis") + "," + (FilamentOn ? "HVON" : "hvoff") + "}," +
                (ChamberInterlockOpen ? "ILOCK," : "") +
                 (Fault ? "FAULT," : "")).TrimEnd(',');
        }

        /// <summary>
        /// Display all the CSV header
        /// </summary>
        internal String ToCsvHeader()
        {
            return "SysStat";
        }

        /// <summary>
        /// Display all the CSV
        /// </summary>
        internal String ToCsv()
        {
            // This column ends with its own comma, unlike the output columns, which the caller
            // separates.
            return String.Format("0x{0:X4},", myBV.Data);
        }
    }


    /// <summary>
    /// Access to a single output at a protocol level
    /// </summary>
    public struct EG323_OutputStatus
    {
        /// <summary>
        /// Output enabled    
        /// </summary>
        public bool Enable;
        /// <summary>
        /// Output operating    
        /// </summary>
        public bool On;
        /// <summary>
        /// Output ramping    
        /// </summary>
        public bool Ramp;
        /// <summary>
        /// Wobble operation required (freq and spread)   
        /// </summary>
        public bool Wobble;
        /// <summary>
        /// Forward Power with correct filament current 
        /// </summary>
        internal bool FreqLock;
        /// <summary>
        /// Any error (use fault FLAGS for interrogation)
        /// </summary>
        public bool Fault;

        /// <summary>
        /// USed to deserialize the status dword
        /// </summary>
        BitVector32 myBV;

        /// <summary>
        /// Constructor
        /// </summary>
        internal EG323_OutputStatus(UInt32 bits)
        {
            myBV = new BitVector32((int)bits);

            Enable = myBV[1];
            On = myBV[2];
            // Bit masks 4, 8, 64 and 128 are not decoded. FreqLock is decoded but kept internal.
            Ramp = myBV[16];
            Wobble = myBV[32];
            FreqLock = myBV[256];
            Fault = myBV[8192];
        }

        /// <summary>
        /// Display all the output as a string
        /// </summary>
        public override string ToString()
        {
            // When a flag is clear, a bare comma keeps the field positions, but TrimEnd removes
            // trailing empty fields, so the length varies.
            return ((Enable ? "ENABLED" : "disabled") + "," +
                   (On ? "HVON" : "hvoff") + "," +
                   (Ramp ? "RAMP," : ",") + 
                   (Wobble ? "WOBBLE," : ",") + 
                   (Fault ? "FAULT," : ",")).TrimEnd(',');
        }

        /// <summary>
        /// Display all the CSV header
        /// </summary>
        /// <param name="pre">Prefix to be used</param>
        internal String ToCsvHeader(String pre)
        {
            return pre + "_Stat";
        }

        /// <summary>
        /// Display all the CSV
        /// </summary>
        internal String ToCsv()
        {
            return String.Format("0x{0:X4}", myBV.Data);
        }
    }


    /// <summary>
    /// Access to the fault flags
    /// </summary>
    public struct EG323_FaultFlags
    {
        /// <summary>
        /// Interlock fault
        /// </summary>
        public bool Interlock;
        /// <summary>
        /// 24v supply fault (cannot be cleared)
        /// </summary>
        public bool Supply24V;
        /// <summary>
        /// Internal error (cannot be cleared - device dependency)
        /// </summary>
        public bool Internal;
        /// <summary>
        /// Temperature over heat fault
        /// </summary>
        public bool Temperature;
        /// <summary>
        /// Over current fault
        /// </summary>
        public bool OverCurrent;
        /// <summary>
        /// Over voltage fault
        /// </summary>
        public bool OverVoltage;

        /// <summary>
        /// USed to deserialize the status dword
        /// </summary>
        BitVector32 myBV;

        /// <summary>
        /// Constructor
        /// </summary>
        internal EG323_FaultFlags(UInt32 bits)
        {
            myBV = new BitVector32((int)bits);

            Interlock = myBV[1];
            Supply24V = myBV[16];
            Internal = myBV[32];
            Temperature = myBV[256];
            OverCurrent = myBV[4096];
            OverVoltage = myBV[8192];
        }

        /// <summary>
        /// Display all the output as a string
        /// </summary>
        public override string ToString()
        {
            string s;
            // Zero prints "none". Any other value keeps empty positions; for example 0x0010 gives
            // ",V24".
            if (myBV.Data == 0)
            {
                s = "none";
            }
            else
            {
                s = (Interlock ? "ILOCK," : ",") +
                    (Supply24V ? "V24," : ",") +
                    (Internal ? "INT," : ",") +
                    (Temperature ? "TEMP," : ",") +
                    (OverCurrent ? "OC," : ",") +
                    (OverVoltage ? "OV," : ",");
            }
            s = s.TrimEnd(',');
            return s;
        }

        /// <summary>
        /// Display all the CSV header
        /// </summary>
        /// <param name="pre">Prefix to be used</param>
        internal String ToCsvHeader(String pre)
        {
            return pre + "_Fault";
        }

        /// <summary>
        /// Display all the CSV
        /// </summary>
        internal String ToCsv()
        {
            return String.Format("0x{0:X4}", myBV.Data);
        }
    }
}
