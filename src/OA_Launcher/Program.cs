using Avalonia;
using Avalonia.ReactiveUI;
using System;
using System.IO;
using System.Linq;
using OA_Launcher.Services;

namespace OA_Launcher;

sealed class Program
{
    private static TelemetryService? _telemetryService;
    
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Initialize OpenTelemetry before building the app
        _telemetryService = new TelemetryService();
        
        // This must run before the app starts so that processes launched later inherit the
        // extended PATH.
        SetupEnvironment(); // Ensure essential paths and variables
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
            
        // Dispose telemetry service on application exit
        _telemetryService?.Dispose();
    }

    // Set up essential environment configurations
    public static void SetupEnvironment()
    {
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] exportPaths = new[]
        {
            "/usr/local/bin",
            "/opt/homebrew/bin",
            Path.Combine(userProfile, "Library", "PELDETEC")
        };

        // Only existing directories are added, each one prepended. With all three present, the
        // final order is the PELDETEC folder, /opt/homebrew/bin, /usr/local/bin, then the prior
        // PATH.
        foreach (var path in exportPaths.Where(Directory.Exists))
        {
            var currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // This is a substring test, so a path contained in a longer existing entry counts as
            // present and is skipped.
            if (!currentPath.Contains(path))
            {
                Console.WriteLine($"Adding {path} to PATH");
                // ':' is the Unix separator, and the change affects only this process and its
                // children.
                Environment.SetEnvironmentVariable("PATH", $"{path}:{currentPath}", EnvironmentVariableTarget.Process);
            }
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
