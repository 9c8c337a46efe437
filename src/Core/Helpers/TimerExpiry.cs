using System.Diagnostics;

namespace BriraDex.Power.Protocol.Core.Helpers
{
    /// <summary>
    /// A period timer on a monotonic clock: Expired turns true once the period has passed since
    /// construction or the last Reset.
    /// </summary>
    internal class TimerExpiry
    {
        private readonly long period_ms;
        private readonly Stopwatch watch = Stopwatch.StartNew();

        public TimerExpiry(int period_ms)
        {
            this.period_ms = period_ms;
        }

        public bool Expired
        {
            get { return watch.ElapsedMilliseconds >= period_ms; }
        }

        public void Reset()
        {
            watch.Restart();
        }
    }
}
