using System;

namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// The top level Power Supply interface, this is the container for all other modules.  ouput sub modules, or the system sub modules.
    /// </summary>
    public interface IPowerSupply
    {
        /// <summary>
        /// Shows the current version of the connection specific DLL, each SuperSource DLL implementation will be numbered to it's specific requirement
        /// </summary>
        string DllVersion { get; }

        /// <summary>
        /// Shows the current state of the power supplies conntection
        /// </summary>
        ConnectionStates ConnectionState { get; }

        /// <summary>
        /// Event to announce changes in the ConnectionState
        /// handler(ConnectionStates state)
        /// </summary>
        event Action<ConnectionStates> ConnectionStateChange;

        /// <summary>
        /// Event to announce a debug message to be handle by client
        /// handler(string message)
        /// </summary>
        event Action<string> DebugMessage;

        /// <summary>
        /// Event notification that the MonitorReadback thread has completed.  This will let the other modules know monitor data will have been updated.
        /// Systems most likely will check a timer and then update / display accordingly
        /// handler(PowerSupply parent)
        /// </summary>
        event Action<PowerSupply> MonitorReadbackComplete;

        /// <summary>
        /// Closing the power supply
        /// </summary>
        void Close();

        /// <summary>
        /// Opening connection to a specified port
        /// </summary>
        /// <param name="port">192.168.1.2:502, or FAKE will connect to a simulated power supply</param>
        void Open(string port);

        /// <summary>
        /// MachineOutput of CSV components from all submodules, and submodules to the next level below.
        /// </summary>
        string ToCsv();

        /// <summary>
        /// MachineOutput CSV Header for the ToCsv formatted information from all modules and submodules.
        /// </summary>
        string ToCsvHeader();
    }
}
