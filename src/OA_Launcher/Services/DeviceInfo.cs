using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace OA_Launcher.Services
{
    /// <summary>
    /// Device identification and system spec collection for back-office tracking.
    /// </summary>
    public static class DeviceInfo
    {
        private static readonly object _lock = new object();
        private static string? _cachedDeviceId;

        /// <summary>
        /// Gets or creates a persistent device ID.
        /// Stored in PELDETEC/Launcher/device-id under the local application data folder.
        /// </summary>
        public static string GetOrCreateDeviceId()
        {
            // This is a double-checked cache. The unlocked read skips the lock once an ID exists,
            // and the second check inside the lock stops two threads from both creating one.
            if (_cachedDeviceId != null)
                return _cachedDeviceId;

            lock (_lock)
            {
                if (_cachedDeviceId != null)
                    return _cachedDeviceId;

                try
                {
                    var dataDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "PELDETEC", "Launcher");
                    Directory.CreateDirectory(dataDir);

                    var idPath = Path.Combine(dataDir, "device-id");

                    if (File.Exists(idPath))
                    {
                        var existing = File.ReadAllText(idPath).Trim();
                        // Content that is not a GUID, such as an empty or damaged file, is
                        // replaced by a new ID below.
                        if (Guid.TryParse(existing, out _))
                        {
                            _cachedDeviceId = existing;
                            return _cachedDeviceId;
                        }
                    }

                    var idStr = Guid.NewGuid().ToString();
                    // The ID is written in the hyphenated 36-character form that Guid.TryParse
                    // accepts on the next start.
                    File.WriteAllText(idPath, idStr);
                    _cachedDeviceId = idStr;
                    return _cachedDeviceId;
                }
                catch
                {
                    // Fallback: generate ephemeral ID
                    // The fallback is cached for the process but never written to disk, so a
                    // failed read or write gives a different ID on each launch.
                    _cachedDeviceId = Guid.NewGuid().ToString();
                    return _cachedDeviceId;
                }
            }
        }

        /// <summary>
        /// Collects system specification properties for back-office logging.
        /// </summary>
        public static Dictionary<string, object> GetSystemSpecs()
        {
            var specs = new Dictionary<string, object>
            {
                ["host.name"] = SafeMachineName(),
                ["host.arch"] = RuntimeInformation.OSArchitecture.ToString(),
                ["host.process.arch"] = RuntimeInformation.ProcessArchitecture.ToString(),
                ["host.cpu.count"] = Environment.ProcessorCount,
                ["os.type"] = GetOsType(),
                ["os.description"] = RuntimeInformation.OSDescription,
                ["os.version"] = Environment.OSVersion.Version.ToString(),
            };

            try
            {
                // Try to get memory info (may not be available on all kernels)
                var memInfo = GC.GetGCMemoryInfo();
                // TotalAvailableMemoryBytes is the memory the GC considers available, which can
                // reflect a container or job limit rather than installed RAM. Example: 17179869184
                // / 1048576 = 16384 MB, truncated.
                if (memInfo.TotalAvailableMemoryBytes > 0)
                    specs["host.memory.total_mb"] = memInfo.TotalAvailableMemoryBytes / 1048576L;
            }
            catch { /* non-critical */ }

            return specs;
        }

        private static string GetOsType()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return "windows";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return "macos";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return "linux";
            return "unknown";
        }

        private static string SafeMachineName()
        {
            try { return Environment.MachineName; }
            catch { return "unknown"; }
        }
    }
}
