using System;
using System.Collections.Generic;

namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// A setting shared by the caller and the unit. SetValue only holds the caller's value; the
    /// polling thread sends it with SendIfChanged when it differs from the value last sent to or
    /// read from the unit.
    /// </summary>
    public class Param_ReadWrite<T>
    {
        private readonly string name;
        private T value;        // the interface value, as the caller sees it
        private T unit_value;   // the value last sent to or read from the unit
        private bool pending;   // the caller set a value that is not sent yet
        private readonly object value_lock = new object();

        public Param_ReadWrite(string name, T initial)
        {
            this.name = name;
            value = initial;
            unit_value = initial;
        }

        public T GetValue()
        {
            lock (value_lock)
            {
                return value;
            }
        }

        public void SetValue(T newValue)
        {
            lock (value_lock)
            {
                value = newValue;
                pending = true;
            }
        }

        /// <summary>
        /// Adopts the unit's value as the interface value, dropping any value not yet sent.
        /// </summary>
        public void RefreshWith(T newValue)
        {
            lock (value_lock)
            {
                value = newValue;
                unit_value = newValue;
                pending = false;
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

        /// <summary>
        /// Takes the unit's value without queuing a send. A value the caller has set but not yet
        /// sent is kept, and is sent if it differs from the unit's.
        /// </summary>
        public void Silent_update_of_interface_param(T newValue)
        {
            lock (value_lock)
            {
                unit_value = newValue;
                if (!pending)
                    value = newValue;
            }
        }

        /// <summary>
        /// Sends the caller's value when it differs from the unit's. A failed send keeps it
        /// pending for the next poll, and the exception goes on to the caller.
        /// </summary>
        public void SendIfChanged(Action<string, T, int, int> setter, string command)
        {
            T toSend;
            lock (value_lock)
            {
                if (!pending)
                    return;
                toSend = value;
                if (EqualityComparer<T>.Default.Equals(toSend, unit_value))
                {
                    pending = false;
                    return;
                }
            }
            setter(command, toSend, -1, -1);
            lock (value_lock)
            {
                unit_value = toSend;
                // A value set while the send ran stays pending.
                if (EqualityComparer<T>.Default.Equals(value, toSend))
                    pending = false;
            }
        }
    }
}
