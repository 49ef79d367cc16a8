using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace MqCenCore
{
    public static class LocalComputer
    {
        /// <summary>
        /// How busy the processors are, in percent, over half a second: from the time counters
        /// of /proc/stat.
        /// </summary>
        public static float GetCPUUsagePercentage()
        {
            long[] first = ReadCPUTimes();
            Thread.Sleep(500);
            long[] second = ReadCPUTimes();
            long total = second.Sum() - first.Sum();
            // The fourth and fifth counters are the idle and I/O wait times.
            long idle = second[3] + second[4] - first[3] - first[4];
            return total <= 0 ? 0f : 100f * (total - idle) / total;
        }

        private static long[] ReadCPUTimes()
        {
            return File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
        }
    }
}
