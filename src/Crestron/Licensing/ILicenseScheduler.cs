using System;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Named timers with a settable interval.
    /// </summary>
    public interface ILicenseScheduler : IDisposable
    {
        /// <summary>
        /// Timers are addressed by name, and the clock is read through UtcNow as well.
        /// </summary>
        void Start(string name, TimeSpan interval, bool repeat, Action callback);
        void Stop(string name);
        bool IsRunning(string name);
        DateTime UtcNow { get; }
    }
}
