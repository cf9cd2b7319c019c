/*
 * Reads CPU load, memory, disk and operating-system facts from the Linux proc filesystem and
 * /etc/os-release, and converts sizes to megabytes by integer division. The CPU reading blocks the
 * caller for half a second between its two samples.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace SC.Common
{
    public class MemoryInfo
    {
        public uint TotalPhysicalMemory { get; set; }

        public uint AvailablePhysicalMemory { get; set; }
    }

    /// <summary>
    /// Readings of this machine (Linux: /proc, /etc/os-release). Sizes are in MB.
    /// </summary>
    public static class SystemInfo
    {
        private const long MB = 1024 * 1024;

        public static int GetCPUUsage()
        {
            // Usage is the share of non-idle time between two /proc/stat samples taken 500 ms
            // apart. For example, if 400 ticks passed and 300 of them were idle or iowait, the
            // result is 25.
            long[] first = ReadCpuTimes();
            Thread.Sleep(500);
            long[] second = ReadCpuTimes();
            long total = second.Sum() - first.Sum();
            // Fields 3 and 4 are idle and iowait, and both count as idle time.
            long idle = (second[3] + second[4]) - (first[3] + first[4]);
            return total <= 0 ? 0 : (int)Math.Round(100.0 * (total - idle) / total);
        }

        private static long[] ReadCpuTimes()
        {
            string line = File.ReadLines("/proc/stat").First(l => l.StartsWith("cpu "));
            // Reads the aggregate "cpu " line; Skip(1) drops the label, and the first eight
            // counters (user through steal) are kept.
            return line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
        }

        public static MemoryInfo GetPhysicalMemory()
        {
            // Each line looks like "MemTotal: 16303912 kB"; the number before the unit is kept,
            // keyed by the name.
            var values = File.ReadLines("/proc/meminfo")
                .Select(l => l.Split(':'))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => long.Parse(p[1].Trim().Split(' ')[0]));
            return new MemoryInfo
            {
                TotalPhysicalMemory = (uint)(values["MemTotal"] / 1024),
                AvailablePhysicalMemory = (uint)(values["MemAvailable"] / 1024)
            };
        }

        public static long GetDiskSize(string drive)
        {
            return new DriveInfo(drive).TotalSize / MB;
        }

        public static long GetDiskFreeSpace(string drive)
        {
            return new DriveInfo(drive).AvailableFreeSpace / MB;
        }

        public static string GetOSName()
        {
            const string osRelease = "/etc/os-release";
            if (File.Exists(osRelease))
            {
                string pretty = File.ReadLines(osRelease).FirstOrDefault(l => l.StartsWith("PRETTY_NAME="));
                if (pretty != null)
                {
                    // Returns the PRETTY_NAME value without its quotes. If the file or that line
                    // is missing, the .NET OS version string is used instead.
                    return pretty.Substring("PRETTY_NAME=".Length).Trim('"');
                }
            }
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Linux has no service packs; the kernel release stands in for it.
        /// </summary>
        public static string GetOSServicePack()
        {
            return File.ReadAllText("/proc/sys/kernel/osrelease").Trim();
        }
    }
}
