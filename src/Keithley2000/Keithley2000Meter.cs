/*
 * Holds the meter's reading and measurement settings as cached parameters and maps each setting to
 * an instrument command. GetAllParams pulls every setting from the instrument, and
 * CheckForAndSetReadWriteParams pushes the ones changed through the properties. GetMeasurment
 * takes a reading together with its time. The meter works through a Device shared with the system
 * object, so it never opens or closes the port itself.
 */
using BriraDex.Power.Protocol.Core.V1;
using System;
using System.Linq;
using System.Text;

namespace BriraDex.Power.Protocol.Keithley2000 {
    internal class Keithley2000Meter : SimpleKeithley, IInput_Keithley2000 {
        protected internal Param_Readonly<double> measurement = new Param_Readonly<double>("measurment", 0);
        /// <summary>
        /// This is the zero point of the timestamp clock, so timestamps are seconds since this
        /// object was created, not wall-clock time.
        /// </summary>
        private DateTime PsuStartTime = DateTime.Now;

        protected internal Param_ReadWrite<MeterMode> metermode = new Param_ReadWrite<MeterMode>("metermode", MeterMode.Unset);
        protected internal Param_ReadWrite<double> rangevolts = new Param_ReadWrite<double>("rangevolts", 0d);
        protected internal Param_ReadWrite<double> rangeamps = new Param_ReadWrite<double>("rangeamps", 0);
        protected internal Param_ReadWrite<double> rangenoise_db = new Param_ReadWrite<double>("rangenoise_db", 0d);
        protected internal Param_ReadWrite<double> timestamp = new Param_ReadWrite<double>("timestamp", 0);

        public Keithley2000Meter( Device d) : base(d) {
        }

        public double Measurment { get { return measurement.GetValue(); } }
        public void GetMeasurment() {
            measurement.RefreshWith(GetResult());
            // The timestamp is taken after the reading returns, so it includes the time spent on
            // the :READ exchange.
            timestamp.RefreshWith(GetTimestamp());
        }


        private double GetTimestamp() {
            return (DateTime.Now - PsuStartTime).TotalSeconds;
        }
        public MeterMode Mode {
            get { return metermode.GetValue(); }
            set { metermode.SetValue(value); }
        }

        public double RangeVolts {
            get { return rangevolts.GetValue(); }
            set { rangevolts.SetValue(value); }
        }

        public double RangeAmps {
            get { return rangeamps.GetValue(); }
            set { rangeamps.SetValue(value); }
        }

        public double RangeNoise_dB {
            get { return rangenoise_db.GetValue(); }
            set { rangenoise_db.SetValue(value); }
        }

        public double Timestamp {
            get { return timestamp.GetValue(); }
        }

        public void CheckForAndSetReadWriteParams() {
            // The mode has no single command string. SetMode ignores the "unused" argument and
            // sends a sequence of commands chosen by the value.
            metermode.SendIfChanged(SetMode, "unused");
            rangevolts.SendIfChanged(SetNumber, ":SENS:VOLT:DC:RANG");
            rangeamps.SendIfChanged(SetNumber,  ":SENS:CURR:DC:RANG");
            rangenoise_db.SendIfChanged(SetNumber, ":UNIT:VOLT:DC:DB:REF");
        }

        public void GetAllParams() {
            // This reads in the same order as CheckForAndSetReadWriteParams writes, with each
            // getter taking the same command string as its setter.
            metermode.RefreshWith(GetMode, "unused");
            rangevolts.RefreshWith(GetNumber, ":SENS:VOLT:DC:RANG");
            rangeamps.RefreshWith(GetNumber, ":SENS:CURR:DC:RANG");
            rangenoise_db.RefreshWith(GetNumber, ":UNIT:VOLT:DC:DB:REF");
        }

        public override string ToString() {
            StringBuilder stringBuilder = new StringBuilder(200);

            // Example: in Volts mode with a reading of 1.5 and RangeVolts 10, this gives "1.5,"
            // then the SI-formatted reading, then "V,10". An Unset mode ends with "?" instead of a
            // unit and range.
            stringBuilder.Append(string.Format("{0:G7}", Measurment) + ",");
            stringBuilder.Append(Core.Helpers.Formatter.ToString_SI(Convert.ToSingle(Measurment), 7));

            switch (Mode) {
                case MeterMode.Volts:
                    stringBuilder.Append("V," + RangeVolts.ToString());
                    break;
                case MeterMode.Amps:
                    stringBuilder.Append("A," + RangeAmps.ToString());
                    break;
                case MeterMode.Noise_dB:
                    stringBuilder.Append("dB," + RangeNoise_dB.ToString());
                    break;
                default:
                    stringBuilder.Append("?");
                    break;
            }

            return stringBuilder.ToString();
        }
    }
}
