using System;

namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// A value read from the unit. The polling thread refreshes it while callers read it.
    /// </summary>
    public class Param_Readonly<T>
    {
        private readonly string name;
        private T value;
        private readonly object value_lock = new object();

        public Param_Readonly(string name, T initial)
        {
            this.name = name;
            value = initial;
        }

        public T GetValue()
        {
            lock (value_lock)
            {
                return value;
            }
        }

        public void RefreshWith(T newValue)
        {
            lock (value_lock)
            {
                value = newValue;
            }
        }

        /// <summary>
        /// Reads the unit's value with the getter. On a throw the value is unchanged and the
        /// exception goes on to the caller.
        /// </summary>
        public void RefreshWith(Func<string, int, int, T> getter, string command)
        {
            RefreshWith(getter(command, -1, -1));
        }
    }
}
