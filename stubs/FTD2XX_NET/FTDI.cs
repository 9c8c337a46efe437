// Stand-in for FTDI's D2XX managed wrapper (FTD2XX_NET), which no package registry serves.
// It lists as its devices the paths in the environment variable FTD2XX_PORTS (separated by ':'),
// for example pseudo-terminals made by socat, and does real I/O on them: each device's COM-port
// name and serial number are its path. Only the members that SerialPortFTDI calls are provided.

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace FTD2XX_NET
{
    /// <summary>
    /// One FTDI device handle: lists the devices named in FTD2XX_PORTS, opens one of them and
    /// reads and writes it, buffering received bytes on a background thread.
    /// </summary>
    public class FTDI
    {
        /// <summary>
        /// Result of every call; FT_OK is zero so results can be OR-ed together.
        /// </summary>
        public enum FT_STATUS
        {
            /// <summary>The call succeeded.</summary>
            FT_OK = 0,
            /// <summary>No device with that index or serial number, or its path does not exist.</summary>
            FT_DEVICE_NOT_FOUND = 2,
            /// <summary>The device is not open, or could not be opened.</summary>
            FT_DEVICE_NOT_OPENED = 3,
            /// <summary>Reading or writing the device failed, or it reached end of file.</summary>
            FT_IO_ERROR = 4,
            /// <summary>An argument was null or out of range.</summary>
            FT_INVALID_PARAMETER = 6,
            /// <summary>Any other failure, such as opening a handle that is already open.</summary>
            FT_OTHER_ERROR = 18
        }

        /// <summary>
        /// Event bits for SetEventNotification and GetEventType.
        /// </summary>
        public static class FT_EVENTS
        {
            /// <summary>Signalled when received bytes arrive.</summary>
            public const uint FT_EVENT_RXCHAR = 0x01;
        }

        /// <summary>
        /// Kind of device; a path gives no way to tell, so every device is FT_DEVICE_UNKNOWN.
        /// </summary>
        public enum FT_DEVICE
        {
            /// <summary>Device kind not known.</summary>
            FT_DEVICE_UNKNOWN = 0
        }

        /// <summary>
        /// One entry of the device list.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            /// <summary>Bit 0 set means opened elsewhere; always 0 here, as that cannot be known.</summary>
            public uint Flags;
            /// <summary>Kind of device.</summary>
            public FT_DEVICE Type;
            /// <summary>Serial number: the device's path.</summary>
            public string SerialNumber;
        }

        /// <summary>
        /// The files of one open device and its reader thread.
        /// </summary>
        private sealed class Session
        {
            public string Path;
            public FileStream In, Out;
            public Thread Reader;
            public volatile bool Stop;
        }

        private readonly object sync = new object();
        private readonly Queue<byte> rxBuffer = new Queue<byte>();
        private volatile Session session;
        private bool ioError;
        private uint pendingEvents, eventMask;
        private EventWaitHandle eventHandle;

        /// <summary>
        /// Raised with a text describing opens, closes and I/O errors.
        /// </summary>
        public event Action<string> FtdiDebugMessage;

        /// <summary>
        /// True while a device is open on this handle.
        /// </summary>
        public bool IsOpen { get { return session != null; } }

        /// <summary>
        /// The device paths, read from FTD2XX_PORTS at each call.
        /// </summary>
        private static string[] DevicePaths()
        {
            string list = Environment.GetEnvironmentVariable("FTD2XX_PORTS");
            if (string.IsNullOrEmpty(list))
                return new string[0];
            return list.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Counts the devices listed in FTD2XX_PORTS.
        /// </summary>
        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)DevicePaths().Length;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Fills the list with one node per device; the list must hold them all.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            string[] paths = DevicePaths();
            if (devicelist == null || devicelist.Length < paths.Length)
                return FT_STATUS.FT_INVALID_PARAMETER;
            for (int i = 0; i < paths.Length; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { Flags = 0, Type = FT_DEVICE.FT_DEVICE_UNKNOWN, SerialNumber = paths[i] };
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Opens the device at this position in the list.
        /// </summary>
        public FT_STATUS OpenByIndex(uint index)
        {
            string[] paths = DevicePaths();
            return index < paths.Length ? OpenPath(paths[index]) : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        /// <summary>
        /// Opens the device whose serial number (its path) is given.
        /// </summary>
        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return Array.IndexOf(DevicePaths(), serialnumber) >= 0 ? OpenPath(serialnumber) : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        /// <summary>
        /// Opens the path with separate read and write streams. The reader thread starts with the
        /// first call that needs received data, so an open that only asks for the COM port name
        /// takes no bytes away from another handle on the same path.
        /// </summary>
        private FT_STATUS OpenPath(string path)
        {
            if (session != null)
                return FT_STATUS.FT_OTHER_ERROR;
            var s = new Session { Path = path };
            try
            {
                s.In = OpenFile(path, FileAccess.Read);
                s.Out = OpenFile(path, FileAccess.Write);
            }
            catch (Exception e)
            {
                s.In?.Dispose();
                Debug("open " + path + " failed: " + e.Message);
                return e is FileNotFoundException || e is DirectoryNotFoundException
                    ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            lock (sync)
            {
                rxBuffer.Clear();
                ioError = false;
                pendingEvents = eventMask = 0;
                eventHandle = null;
                session = s;
            }
            Debug("opened " + path);
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Opens the path unbuffered. On Linux it is opened with O_NOCTTY: otherwise a process
        /// that leads its session (a service, or one started by setsid) would take the pty as
        /// its controlling terminal and be killed by SIGHUP when the other end goes away.
        /// </summary>
        private static FileStream OpenFile(string path, FileAccess access)
        {
            if (!OperatingSystem.IsLinux())
                return new FileStream(path, FileMode.Open, access, FileShare.ReadWrite, 1, FileOptions.None);
            const int O_WRONLY = 0x1, O_NOCTTY = 0x100, O_CLOEXEC = 0x80000;
            int fd = open(path, (access == FileAccess.Write ? O_WRONLY : 0) | O_NOCTTY | O_CLOEXEC);
            if (fd < 0)
            {
                int errno = Marshal.GetLastPInvokeError();
                string text = "open failed, errno " + errno;
                if (errno == 2 /* ENOENT */)
                    throw new FileNotFoundException(text, path);
                throw new IOException(text);
            }
            return new FileStream(new SafeFileHandle((IntPtr)fd, true), access, 1);
        }

        /// <summary>
        /// Gives the COM-port name of the open device: its path.
        /// </summary>
        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            Session s = session;
            ComPortName = s != null ? s.Path : "";
            return s != null ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// Stops the reader thread, closes the files and discards buffered bytes.
        /// </summary>
        public FT_STATUS Close()
        {
            Session s;
            lock (sync)
            {
                s = session;
                if (s == null)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                s.Stop = true;
                session = null;
                rxBuffer.Clear();
                eventHandle = null;
            }
            // The reader polls with a short timeout, so it sees Stop promptly; it is joined before
            // the files are disposed because a pty read blocked in the kernel is not ended by
            // disposing the stream.
            if (s.Reader != null && s.Reader != Thread.CurrentThread)
                s.Reader.Join(2000);
            s.In.Dispose();
            s.Out.Dispose();
            Debug("closed " + s.Path);
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Releases the device if it is open.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>A pty has no line settings: this only checks that the device is open.</summary>
        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            return Opened();
        }

        /// <summary>Only checks that the device is open.</summary>
        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            return Opened();
        }

        /// <summary>Only checks that the device is open.</summary>
        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff)
        {
            return Opened();
        }

        /// <summary>Only checks that the device is open: Read never waits.</summary>
        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            return Opened();
        }

        /// <summary>Only checks that the device is open.</summary>
        public FT_STATUS SetLatency(byte Latency)
        {
            return Opened();
        }

        /// <summary>Only checks that the device is open.</summary>
        public FT_STATUS SetCharacters(byte EventChar, bool EventCharEnable, byte ErrorChar, bool ErrorCharEnable)
        {
            return Opened();
        }

        private FT_STATUS Opened()
        {
            return session != null ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// Signals the handle whenever an event in the mask happens (FT_EVENT_RXCHAR: bytes
        /// received); signals it at once if bytes are already buffered.
        /// </summary>
        public FT_STATUS SetEventNotification(uint eventmask, EventWaitHandle eventhandle)
        {
            if (!EnsureReader())
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (sync)
            {
                eventMask = eventmask;
                eventHandle = eventhandle;
                if ((eventMask & FT_EVENTS.FT_EVENT_RXCHAR) != 0 && rxBuffer.Count > 0)
                    eventhandle?.Set();
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Gives the number of received bytes waiting in the buffer.
        /// </summary>
        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            lock (sync)
            {
                FT_STATUS st = State();
                if (st == FT_STATUS.FT_OK)
                    RxQueue = (uint)rxBuffer.Count;
                return st;
            }
        }

        /// <summary>
        /// Gives the events (FT_EVENTS bits) seen since the last call and clears them.
        /// </summary>
        public FT_STATUS GetEventType(ref uint EventType)
        {
            lock (sync)
            {
                FT_STATUS st = State();
                if (st == FT_STATUS.FT_OK)
                {
                    EventType = pendingEvents;
                    pendingEvents = 0;
                }
                return st;
            }
        }

        /// <summary>
        /// Takes up to numBytesToRead buffered bytes into dataBuffer from index 0, without waiting.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            if (dataBuffer == null || numBytesToRead > dataBuffer.Length)
                return FT_STATUS.FT_INVALID_PARAMETER;
            numBytesRead = 0;
            lock (sync)
            {
                FT_STATUS st = State();
                if (st != FT_STATUS.FT_OK)
                    return st;
                while (numBytesRead < numBytesToRead && rxBuffer.Count > 0)
                    dataBuffer[numBytesRead++] = rxBuffer.Dequeue();
                return FT_STATUS.FT_OK;
            }
        }

        /// <summary>
        /// Writes the first numBytesToWrite bytes of dataBuffer and flushes them.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (dataBuffer == null || numBytesToWrite < 0 || numBytesToWrite > dataBuffer.Length)
                return FT_STATUS.FT_INVALID_PARAMETER;
            Session s;
            lock (sync)
            {
                FT_STATUS st = State();
                if (st != FT_STATUS.FT_OK)
                    return st;
                s = session;
            }
            // Not written under the buffer lock: a write blocked on a full pty must not stop the
            // reader from draining the other direction.
            try
            {
                lock (s.Out)
                {
                    s.Out.Write(dataBuffer, 0, numBytesToWrite);
                    s.Out.Flush();
                }
                numBytesWritten = (uint)numBytesToWrite;
                return FT_STATUS.FT_OK;
            }
            catch (ObjectDisposedException)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            catch (Exception e)
            {
                Fail(s, "write: " + e.Message);
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        /// <summary>
        /// Writes the first numBytesToWrite characters of dataBuffer, one byte each (Latin-1).
        /// </summary>
        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (dataBuffer == null || numBytesToWrite < 0 || numBytesToWrite > dataBuffer.Length)
                return FT_STATUS.FT_INVALID_PARAMETER;
            return Write(Encoding.Latin1.GetBytes(dataBuffer, 0, numBytesToWrite), numBytesToWrite, ref numBytesWritten);
        }

        /// <summary>
        /// Status of the open device; call with the lock held.
        /// </summary>
        private FT_STATUS State()
        {
            if (session == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            EnsureReader();
            return ioError ? FT_STATUS.FT_IO_ERROR : FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Starts the reader thread of the open device if it is not running; false when closed.
        /// </summary>
        private bool EnsureReader()
        {
            lock (sync)
            {
                Session s = session;
                if (s == null)
                    return false;
                if (s.Reader == null)
                {
                    s.Reader = new Thread(() => ReadLoop(s)) { IsBackground = true, Name = "FTDI reader " + s.Path };
                    s.Reader.Start();
                }
                return true;
            }
        }

        /// <summary>
        /// Moves bytes from the file into the buffer and signals the event handle, until the
        /// device is closed or a read fails or reaches end of file.
        /// </summary>
        private void ReadLoop(Session s)
        {
            byte[] chunk = new byte[4096];
            while (!s.Stop)
            {
                int n;
                try
                {
                    if (!WaitReadable(s.In, 50))
                        continue;
                    n = s.In.Read(chunk, 0, chunk.Length);
                }
                catch (Exception e)
                {
                    Fail(s, "read: " + e.Message);
                    return;
                }
                if (n <= 0)
                {
                    Fail(s, "read: end of file");
                    return;
                }
                EventWaitHandle signal = null;
                lock (sync)
                {
                    if (s.Stop)
                        return;
                    for (int i = 0; i < n; i++)
                        rxBuffer.Enqueue(chunk[i]);
                    pendingEvents |= FT_EVENTS.FT_EVENT_RXCHAR;
                    if ((eventMask & FT_EVENTS.FT_EVENT_RXCHAR) != 0)
                        signal = eventHandle;
                }
                signal?.Set();
            }
        }

        /// <summary>
        /// Marks an I/O error on the session if it is still the open one.
        /// </summary>
        private void Fail(Session s, string message)
        {
            lock (sync)
            {
                if (s.Stop || session != s)
                    return;
                ioError = true;
            }
            Debug("I/O error on " + s.Path + ": " + message);
        }

        private void Debug(string message)
        {
            FtdiDebugMessage?.Invoke(message);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string pathname, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll([In, Out] PollFd[] fds, UIntPtr nfds, int timeout);

        /// <summary>
        /// Waits up to timeoutMs for the file to be readable (or hung up), so the reader can
        /// notice Close; off Unix it returns true and the read blocks.
        /// </summary>
        private static bool WaitReadable(FileStream file, int timeoutMs)
        {
            if (OperatingSystem.IsWindows())
                return true;
            var fds = new[] { new PollFd { Fd = (int)file.SafeFileHandle.DangerousGetHandle(), Events = 1 /* POLLIN */ } };
            int r = poll(fds, (UIntPtr)1, timeoutMs);
            if (r < 0 && Marshal.GetLastPInvokeError() == 4 /* EINTR */)
                return false;
            return r != 0; // ready, hung up, or poll failed: the read reports which
        }
    }
}
