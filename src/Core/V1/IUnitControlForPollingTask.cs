/*
 * Declares the operations a polling task uses to open, connect to, poll and close a unit.
 */
namespace BriraDex.Power.Protocol.Core.V1
{
    internal interface IUnitControlForPollingTask
    {
        void Open(string port);

        void Close();

        bool CheckForUnitResponse();

        void Connect();

        ConnectionStates Poll();
    }
}
