namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// Interface providing user message methods.
    /// </summary>
    public interface IUserMessage
    {
        /// <summary>
        /// Get string value associated with a UserProtocol.
        /// </summary>
        /// <param name="message">The command message.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        string UserProtocol_GetString(string message, int timeout);

        /// <summary>
        /// Set string value associated with a UserProtocol.
        /// </summary>
        /// <param name="message">The command message.</param>
        /// <param name="value">The value to set.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        void UserProtocol_SetString(string message, string value, int timeout);

        /// <summary>
        /// Sends a command associated with a UserProtocol command.
        /// </summary>
        /// <param name="command">The command to set.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        void UserProtocol_Command(string command, int timeout);

        /// <summary>
        /// Get float value associated with a UserProtocol.
        /// </summary>
        /// <param name="message">The command message.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        float UserProtocol_GetFloat(string message, int timeout);

        /// <summary>
        /// Send a float value associated with a UserProtocol.
        /// </summary>
        /// <param name="message">The command message.</param>
        /// <param name="value">The value to set.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        void UserProtocol_SetFloat(string message, float value, int timeout);
    }
}
