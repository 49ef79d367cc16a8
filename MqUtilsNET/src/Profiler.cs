using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MqUtilsNET
{
    /// <summary>
    /// Adds up the time spent in named steps and logs the totals at Finish. A Stop without a
    /// running step is ignored.
    /// </summary>
    public class Profiler
    {
        private readonly Dictionary<string, Stopwatch> _steps = new Dictionary<string, Stopwatch>();
        private Stopwatch _running;

        public void Start(string name)
        {
            Stop();
            if (!_steps.TryGetValue(name, out _running))
            {
                _running = new Stopwatch();
                _steps[name] = _running;
            }
            _running.Start();
        }

        public void Stop()
        {
            _running?.Stop();
            _running = null;
        }

        public void Finish()
        {
            Stop();
            foreach (var step in _steps.OrderByDescending(s => s.Value.Elapsed))
            {
                MqEventLog.LogInformation("Profiler: " + step.Key + " " + step.Value.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Debug);
            }
            _steps.Clear();
        }
    }
}
