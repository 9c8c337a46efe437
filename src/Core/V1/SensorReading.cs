using System.Globalization;

namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// One reading of a supply's internal sensor, e.g. a module temperature.
    /// </summary>
    public class SensorReading
    {
        private readonly string unit;

        public SensorReading(string name, float value, string unit)
        {
            Name = name;
            Value = value;
            this.unit = unit;
        }

        /// <summary>
        /// Gets the sensor name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the value read, in the sensor's unit.
        /// </summary>
        public float Value { get; }

        /// <summary>
        /// "Name=value unit", the value in the invariant culture.
        /// </summary>
        public override string ToString()
        {
            return Name + "=" + Value.ToString(CultureInfo.InvariantCulture) + unit;
        }
    }
}
