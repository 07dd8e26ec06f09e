/*
 * Runs named callbacks on System.Threading.Timer, with at most one timer per name. Every change to
 * the name table is made under a lock on that table, so Start, Stop and IsRunning can be called
 * from any thread, including from inside a callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// The default scheduler: one System.Threading.Timer per name, and the system clock.
    /// </summary>
    internal sealed class TimerLicenseScheduler : ILicenseScheduler
    {
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();

        public DateTime UtcNow { get { return DateTime.UtcNow; } }

        /// <summary>Starting a name that runs replaces its timer.</summary>
        public void Start(string name, TimeSpan interval, bool repeat, Action callback)
        {
            lock (_timers)
            {
                Stop(name);
                // The first tick comes after one interval. A repeating timer then fires every
                // interval, and a one-shot timer never fires again.
                _timers[name] = new Timer(delegate
                {
                    // A one-shot timer drops its entry before its callback runs. IsRunning
                    // therefore reads false inside the callback, and a callback that starts the
                    // same name again keeps its new timer.
                    if (!repeat) Stop(name);
                    callback();
                }, null, interval, repeat ? interval : Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop(string name)
        {
            lock (_timers)
            {
                Timer timer;
                if (_timers.TryGetValue(name, out timer))
                {
                    timer.Dispose();
                    _timers.Remove(name);
                }
            }
        }

        public bool IsRunning(string name)
        {
            lock (_timers) return _timers.ContainsKey(name);
        }

        public void Dispose()
        {
            lock (_timers)
            {
                foreach (Timer timer in _timers.Values) timer.Dispose();
                _timers.Clear();
            }
        }
    }
}
