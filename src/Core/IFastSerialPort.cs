using System;
using System.Runtime.Remoting;

namespace BriraDex.Power.Protocol.Core
{
    /// <summary>
    /// Serial link that delivers whole message packets through MessageReceived rather than raw
    /// bytes. Disposable, so callers should dispose it once finished with the port.
    /// </summary>
    public interface IFastSerialPort : IDisposable
    {
        /// <summary>
        /// Происходит, когда прибывает пакет сообщения
        /// </summary>
        event Action<IFastSerialPort, byte[]> MessageReceived;


        /// <summary>
        /// For Debugging
        /// </summary>
        event Action<string> PortMessageDebug;


        /// <summary>
        /// Signed int here, unlike the uint BaudRate on IModemControls, so converting between them
        /// needs a cast.
        /// </summary>
        int BaudRate { get; set; }

        /// <summary>
        /// Получить состояние открыт порт или закрыт
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Получить имя открытого порта
        /// </summary>
        string PortName { get; }

        /// <summary>
        /// Закрывает порт
        /// </summary>
        void Close();

        /// <summary>
        /// Открыть соединение на указанном порте
        /// </summary>
        void Open(string port);

        /// <summary>
        /// Послать сообщение по последовательному порту
        /// </summary>
        void SendMessage(byte[] msgtx);

        /// <summary>
        /// Послать сообщение по последовательному порту
        /// </summary>
        void SendMessage(string msgtx);
    }
}
