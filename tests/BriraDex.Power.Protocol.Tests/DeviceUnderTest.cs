using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using BriraDex.Power.Protocol.Core.V1;
using Xunit;

// The stand-in devices and the supplies' polling threads share two cores and one environment
// variable; the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriraDex.Power.Protocol.Tests
{
    /// <summary>
    /// One device stand-in (PsuDevice MODEL) on a socat pseudo-terminal, listed in FTD2XX_PORTS so
    /// that the library reaches it through the FTDI stand-in.
    /// </summary>
    internal sealed class DeviceUnderTest : IDisposable
    {
        private static readonly object env_lock = new object();
        private readonly Process socat;
        private readonly string dir;
        public readonly string Port;

        public DeviceUnderTest(string model)
        {
            dir = Path.Combine(Path.GetTempPath(), "psudevice-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Port = Path.Combine(dir, "tty" + model);
            var start = new ProcessStartInfo("socat") { UseShellExecute = false };
            start.ArgumentList.Add("PTY,link=" + Port + ",raw,echo=0");
            start.ArgumentList.Add("EXEC:dotnet " + Path.Combine(AppContext.BaseDirectory, "PsuDevice.dll") + " " + model);
            socat = Process.Start(start);
            WaitFor(() => File.Exists(Port), "socat made no pty");
            lock (env_lock)
            {
                string ports = Environment.GetEnvironmentVariable("FTD2XX_PORTS");
                Environment.SetEnvironmentVariable("FTD2XX_PORTS", string.IsNullOrEmpty(ports) ? Port : ports + ":" + Port);
            }
        }

        /// <summary>
        /// A new supply opened on this device, once its polling thread has connected.
        /// </summary>
        public T Connect<T>() where T : PowerSupply, new()
        {
            var psu = new T();
            psu.Open(Port);
            WaitFor(() => psu.ConnectionState == ConnectionStates.Connected, typeof(T).Name + " connected");
            return psu;
        }

        public static void WaitFor(Func<bool> condition, string what, int ms = 15000)
        {
            Assert.True(SpinWait.SpinUntil(condition, ms), "Timed out: " + what);
        }

        /// <summary>
        /// Reboots the supply and waits until its polling thread has reconnected and read it again.
        /// </summary>
        public static void RebootReconnects(PowerSupply psu, Action reboot)
        {
            bool reconnecting = false;
            psu.ConnectionStateChange += s => reconnecting |= s == ConnectionStates.Connecting;
            reboot();
            WaitFor(() => reconnecting, "reconnect after the reboot");
            WaitFor(() => psu.ConnectionState == ConnectionStates.Connected, "connected after the reboot");
        }

        /// <summary>
        /// A culture that writes decimals with a comma and groups thousands with a point.
        /// </summary>
        public static CultureInfo CommaDecimal()
        {
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = ",";
            culture.NumberFormat.NumberGroupSeparator = ".";
            return culture;
        }

        public void Dispose()
        {
            try { socat.Kill(true); socat.WaitForExit(5000); } catch (InvalidOperationException) { }
            try { Directory.Delete(dir, true); } catch (IOException) { }
            lock (env_lock)
            {
                string[] ports = Environment.GetEnvironmentVariable("FTD2XX_PORTS").Split(':');
                Environment.SetEnvironmentVariable("FTD2XX_PORTS", string.Join(":", Array.FindAll(ports, p => p != Port)));
            }
        }
    }
}
