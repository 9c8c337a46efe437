/*
 * Turns EG603 status words into named flags and exposes the whole supply as one public object.
 * Each of the three status structs wraps a raw 32-bit word in a BitVector32, copies chosen bits
 * into properties, and renders them as comma text or as a hex CSV field. EG603 builds the pollable
 * unit, takes its system and five output objects, and hands the unit to a UnitUpdateTask that runs
 * the polling. Open, Close and ConnectionState go straight to that task. ToCsvHeader and ToCsv
 * must emit matching columns in the same order.
 */
using BriraDex.Power.Protocol.Core.V1;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

namespace BriraDex.Power.Protocol.EG603.V1
{
    // udt for storing the state of the system
    public struct EG603_SystemStatus
    {
        /// <summary>
        /// Bits 1 to 512 hold an enable flag and an on flag for each output, in the order
        /// accelerator, filament, extractor, suppressor, focus. Bits 2048 and 4096 are not read.
        /// </summary>
        readonly bool acceleratorEnable, acceleratorOn, filamentEnable, filamentOn, extractorEnable, extractorOn, suppressorEnable, suppressorOn, focusEnable, focusOn, interlockOpen, fault;
        BitVector32 myBV;
        public bool AcceleratorEnable { get { return acceleratorEnable; } }
        public bool AcceleratorOn { get { return acceleratorOn; } }
        public bool FilamentEnable { get { return filamentEnable; } }
        public bool FilamentOn { get { return filamentOn; } }
        public bool ExtractorEnable { get { return extractorEnable; } }
        public bool ExtractorOn { get { return extractorOn; } }
        public bool SuppressorEnable { get { return suppressorEnable; } }
        public bool SuppressorOn { get { return suppressorOn; } }
        public bool FocusEnable { get { return focusEnable; } }
        public bool FocusOn { get { return focusOn; } }
        public bool InterlockOpen { get { return interlockOpen; } }
        public bool Fault { get { return fault; } }
        internal EG603_SystemStatus(UInt32 bits)
        {
            // BitVector32 takes an int, so the word is cast. myBV[mask] is true when every bit of
            // the mask is set, so bits 0x0003 make AcceleratorEnable and AcceleratorOn true and
            // every other flag false.
            myBV = new BitVector32((int)bits);

            acceleratorEnable = myBV[1];  // Acc EN
            acceleratorOn = myBV[2];  // Acc On - not const

            filamentEnable = myBV[4]; // Fil EN
            filamentOn = myBV[8]; // Fil On - not const

            extractorEnable = myBV[16]; // Ext EN
            extractorOn = myBV[32]; // Ext On - not const

            suppressorEnable = myBV[64]; // Supp EN
            suppressorOn = myBV[128]; // Supp On - not const

            focusEnable = myBV[256]; // Foc EN
            focusOn = myBV[512]; // Foc On - not const

            interlockOpen = myBV[1024];  // far left is HI
            // 8192 is bit 13, the same fault position that EG603_OutputStatus uses.
            fault = myBV[8192];  // far left is HI
        }
        public override string ToString()
        {
            string str;
            str = "|Acc|," + ((AcceleratorEnable) ? "ENA," : "dis,") + ((AcceleratorOn) ? "HVON," : "hvoff,")
                + "|Fil|," + ((FilamentEnable) ? "ENA," : "dis,") + ((FilamentOn) ? "HVON," : "hvoff,")
                + "|Ext|," + ((ExtractorEnable) ? "ENA," : "dis,") + ((ExtractorOn) ? "HVON," : "hvoff,")
                + "|Sup|," + ((SuppressorEnable) ? "ENA," : "dis,") + ((SuppressorOn) ? "HVON," : "hvoff,")
                + "|Foc|," + ((FocusEnable) ? "ENA," : "dis,") + ((FocusOn) ? "HVON," : "hvoff,")
                + ((InterlockOpen) ? "ILOCK," : ",")
                + ((Fault) ? "FAULT," : ",");
            // Only trailing commas are removed. With interlock clear and fault set, the empty
            // interlock field stays and the string ends in ",,FAULT".
            str = str.TrimEnd(',');
            return str;
        }
        internal string ToCsvHeader() { return "SysStat"; }
        /// <summary>
        /// This field carries its own trailing comma, unlike the output structs. That is why
        /// EG603.ToCsv adds no comma after it while ToCsvHeader adds one after SysStat. For
        /// example, Data 0x0003 gives "0x0003,".
        /// </summary>
        internal string ToCsv() { return String.Format("0x{0:X4},", myBV.Data); }
    }

    // udt for storing the state of an output
    public struct EG603_OutputStatus
    {
        readonly bool enable, on, ramp, wobble, fault;
        BitVector32 myBV;
        public bool Enable { get { return enable; } }
        public bool On { get { return on; } }
        public bool Ramp { get { return ramp; } }
        public bool Wobble { get { return wobble; } }
        public bool Fault { get { return fault; } }
        internal EG603_OutputStatus(UInt32 bits)
        {
            myBV = new BitVector32((int)bits);

            enable = myBV[1];
            on = myBV[2];
            ramp = myBV[16];
            wobble = myBV[32];
            fault = myBV[8192];  // far left is HI
        }
        public override string ToString()
        {
            string str;
            str = ((Enable) ? "ENABLED," : "disabled,")
                + ((On) ? "HVON," : "hvoff,")
                + ((Ramp) ? "RAMP," : ",")
                + ((Wobble) ? "WOBBLE," : ",")
                + ((Fault) ? "FAULT," : ",")
                ;
            // Bits 0x0023 give "ENABLED,HVON,,WOBBLE". The empty ramp field in the middle stays,
            // and only the trailing fault field is trimmed.
            str = str.TrimEnd(',');
            return str;
        }
        internal string ToCsvHeader(string pre) { return pre + "_Stat"; }
        internal string ToCsv() { return String.Format("0x{0:X4}", myBV.Data); }
    }

    // udt for storing the fault and warning flags of an output
    public struct EG603_FaultWarningFlags
    {
        bool interlock, supply24V, internalFault, temperature, overCurrentOverVoltage;
        BitVector32 myBV;
        /// <summary>
        /// The setters change only the bool, not myBV. ToCsv and the "none" test in ToString
        /// therefore keep showing the word the struct was built from.
        /// </summary>
        public bool Interlock { get { return interlock; } set { interlock = value; } }
        public bool Supply24V { get { return supply24V; } set { supply24V = value; } }
        public bool Internal { get { return internalFault; } set { internalFault = value; } }
        public bool Temperature { get { return temperature; } set { temperature = value; } }
        public bool OverCurrent_OverVoltage { get { return overCurrentOverVoltage; } set { overCurrentOverVoltage = value; } }
        /// <summary>
        /// ": this()" zero-initialises every field first, which a struct constructor needs before
        /// it can assign through the property setters.
        /// </summary>
        internal EG603_FaultWarningFlags(UInt32 bits) : this()
        {
            myBV = new BitVector32((int)bits);
            Interlock = myBV[1];
            Supply24V = myBV[16];
            Internal = myBV[32];
            Temperature = myBV[256];
            OverCurrent_OverVoltage = myBV[0x1000];
        }
        public override string ToString()
        {
            string str;
            // A zero word prints "none". A nonzero word with none of the five mapped bits set,
            // such as 0x0002, trims down to an empty string.
            if (myBV.Data == 0)
                str = "none";
            else
            {
                str = ((Interlock) ? "ILOCK," : ",")
                    + ((Supply24V) ? "V24," : ",")
                    + ((Internal) ? "INT," : ",")
                    + ((Temperature) ? "TEMP," : ",")
                    + ((OverCurrent_OverVoltage) ? "OC_OV," : ",");
                str = str.TrimEnd(',');
            }
            return str;
        }
        internal string ToCsvHeader(string pre) { return pre + "_Fault"; }
        internal string ToCsv() { return String.Format("0x{0:X4}", myBV.Data); }
    }

    // Device is the top level class that someone would create and use in their own project
    // ( styled to look and feel like a .NET framework class ( System.IO.port.SerialPort )
    // wraps UnitUpdateTask to provide simple Open/Close/Connected/DebugMessage semantics.
    // Defers to UnitUpdateTask to manage thread polling and all other thread management, plc logic etc. 
    // Contains comms layer, protocol layer, and driver (settings & functions you can use)
    public class EG603 : PowerSupply
    {

        private readonly UnitUpdateTask pollingEngine;

        private readonly EG603Unit_WithPollableInterface pollablePSU;

        // look and feel, alternatives which might be clearer in higher level code
        // than power_Supply1.Outputs.Accelerator.GetMonitoredPower();
        public ISystem_EG603 System { get; }
        /// <summary>
        /// Backing list for Outputs, in the order accelerator, filament, extractor, suppressor,
        /// focus. This differs from the CSV column order, where filament comes last.
        /// </summary>
        private readonly List<IOutput_EG603> local;
        public IReadOnlyList<IOutput_EG603> Outputs { get; }

        public IOutput_EG603 Accelerator { get; }
        public IOutput_EG603 Extractor { get; }
        public IOutput_EG603 Suppressor { get; }
        public IOutput_EG603 Focus { get; }
        public IOutput_EG603 Filament { get; }

        /// <summary>
        /// ctor
        /// </summary>
        public EG603()
        {
            pollablePSU = new EG603Unit_WithPollableInterface(() => onMonitorChange(), (s) => onDebugMessage(s));
            // These properties alias the unit's own objects, so values that the polling thread
            // reads or writes show through them directly.
            System = pollablePSU.System_internal;
            Accelerator = pollablePSU.Accelerator_internal;
            Extractor = pollablePSU.Extractor_internal;
            Suppressor = pollablePSU.Suppressor_internal;
            Focus = pollablePSU.Focus_internal;
            Filament = pollablePSU.Filament_internal;  // there is no voltage/current option to indicate source of limit - Filament has no Max Ouput spec 
            local = new List<IOutput_EG603>();
            local.Add(Accelerator);
            local.Add(Filament);
            local.Add(Extractor);
            local.Add(Suppressor);
            local.Add(Focus);
            Outputs = local.AsReadOnly();

            // Bottom level lives in UnitUpdateTask - polling thread which lazyly begins driving pollablePSU, running connecting and polling.
            pollingEngine = new UnitUpdateTask(pollablePSU, (cs) => onConnectionChange(cs));
            pollingEngine.Start();
            pollingEngine.DebugMessage += (s) => onDebugMessage(s);
        }

        public override void Open(string port) { pollingEngine.Open(port); }
        public override void Close() { pollingEngine.Close(); }
        public override ConnectionStates ConnectionState { get { return pollingEngine.Connectionstate; } }

        public override string ToString() { return "NotSet"; }

        public override string ToCsvHeader()
        {
            StringBuilder sb = new StringBuilder(200);
            sb.Append(base.ToCsvHeader());
            // Each internal sensor gets one header column followed by a comma, matching the value
            // loop in ToCsv.
            foreach (SensorReading sensor in this.System.InternalSensors)
                sb.Append(sensor.Name + ",");
            sb.Append(this.System.SystemStatus.ToCsvHeader() + ",");
            sb.Append(Accelerator.ToCsvHeader() + ",");
            sb.Append(Extractor.ToCsvHeader() + ",");
            sb.Append(Suppressor.ToCsvHeader() + ",");
            sb.Append(Focus.ToCsvHeader() + ",");
            // Filament is the last column and gets no trailing comma, the same as in ToCsv.
            sb.Append(Filament.ToCsvHeader());
            return sb.ToString();
        }
        public override string ToCsv()
        {
            StringBuilder sb = new StringBuilder(200);
            sb.Append(base.ToCsv());
            foreach (SensorReading sensor in this.System.InternalSensors)
                sb.Append(String.Format("{0:00.00},", sensor.Value));
            // No comma is appended here because SystemStatus.ToCsv already ends in one.
            sb.Append(this.System.SystemStatus.ToCsv());
            sb.Append(Accelerator.ToCsv() + ",");
            sb.Append(Extractor.ToCsv() + ",");
            sb.Append(Suppressor.ToCsv() + ",");
            sb.Append(Focus.ToCsv() + ",");
            sb.Append(Filament.ToCsv());
            return sb.ToString();
        }
    }
}
