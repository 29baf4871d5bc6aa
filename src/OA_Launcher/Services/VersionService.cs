/*
 * Simulates installing and launching app versions, each wrapped in a traced span through
 * TracingUtility with an operation.type tag. Installation reports progress in fixed steps, emits a
 * span event for each step, then marks the version installed. Launch only waits and records start
 * and completion events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using OA_Launcher.Models;

namespace OA_Launcher.Services
{
    public class VersionService
    {
        private readonly CommandService _commandService;
        private readonly string _appDataPath;

        public VersionService(CommandService commandService)
        {
            _commandService = commandService;
            _appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PELDETEC-App"
            );

            // Create PELDETEC-App directory if it doesn't exist
            if (!Directory.Exists(_appDataPath))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(_appDataPath);
            }
        }

        /// <summary>
        /// Resolves to true when the steps complete. An exception thrown by the progress callback
        /// is recorded on the span and rethrown, because the traced wrapper rethrows failures.
        /// </summary>
        public async Task<bool> InstallVersionAsync(AppVersion version, IProgress<int> progress)
        {
            return await TracingUtility.TraceOperationAsync("VersionService.InstallVersion", async (activity) =>
            {
                activity?.SetTag("app.version", version.Version);
                activity?.SetTag("app.environment", version.Environment);
                activity?.SetTag("app.download_url", version.DownloadUrl);
                TracingUtility.AddEvent("app.installation.started", new Dictionary<string, object?> 
                { 
                    ["version"] = version.Version, 
                    ["environment"] = version.Environment 
                });

                // For demo purposes, we'll simulate download and installation
                const int steps = 10;
                // Reports 0, 10, … 100, eleven reports in all, so 100 is reached. With 500 ms per
                // report plus the final 1000 ms, an install takes about 6.5 seconds.
                for (int i = 0; i <= 100; i += steps)
                {
                    progress.Report(i);
                    TracingUtility.AddEvent("app.installation.progress", new Dictionary<string, object?> 
                    { 
                        ["progress_percent"] = i 
                    });
                    await Task.Delay(500); // Simulate installation time
                }

                // Simulate final installation step
                TracingUtility.AddEvent("app.installation.final_stage");
                await Task.Delay(1000);

                // The flag is set on the caller's AppVersion object itself, so the caller sees it
                // after the await.
                version.IsInstalled = true;
                TracingUtility.AddEvent("app.installation.completed", new Dictionary<string, object?> 
                { 
                    ["success"] = true, 
                    ["version"] = version.Version 
                });
                return true;
            }, new Dictionary<string, object?>
            {
                ["operation.type"] = "app_installation"
            });
        }

        public async Task<bool> LaunchAppAsync(string environment, string version)
        {
            // Tags and events go on the span that TraceOperationAsync opened; the method returns
            // true after about one second.
            return await TracingUtility.TraceOperationAsync("VersionService.LaunchApp", async (activity) =>
            {
                activity?.SetTag("app.environment", environment);
                activity?.SetTag("app.version", version);
                TracingUtility.AddEvent("app.launch.started", new Dictionary<string, object?> 
                { 
                    ["environment"] = environment, 
                    ["version"] = version 
                });

                // For demo purposes, we'll simulate app launch
                await Task.Delay(1000); // Simulate launch time
                TracingUtility.AddEvent("app.launch.completed");
                return true;
            }, new Dictionary<string, object?>
            {
                ["operation.type"] = "app_launch"
            });
        }
    }
} 
