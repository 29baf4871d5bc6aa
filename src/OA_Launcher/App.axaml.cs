using System;
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using System.Linq;
using System.Threading.Tasks;
using OA_Launcher.Services;

namespace OA_Launcher;

public partial class App : Application
{
    /// <summary>
    /// Kept so OnApplicationStartup and ShowMainWindow, which run later, can swap the main window
    /// and the shutdown mode.
    /// </summary>
    private IClassicDesktopStyleApplicationLifetime? _desktopLifetime;
    private WebSocketService? _webSocketService;
    private TelemetryService? _telemetryService;

    public override void Initialize()
    {
        Console.WriteLine("App: Initialize called");
        AvaloniaXamlLoader.Load(this);
        
        // Initialize OpenTelemetry service
        InitializeTelemetryService();
        
        // Explicitly set the process name on macOS to ensure proper display in the Dock
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            // This affects only the current process and its children. It is set during Initialize,
            // before OnFrameworkInitializationCompleted creates any window.
            Environment.SetEnvironmentVariable("AVALONIA_PROCESS_NAME", "PELDETEC-Launcher");
            Console.WriteLine("App: Set AVALONIA_PROCESS_NAME environment variable for macOS");
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Console.WriteLine("App: OnFrameworkInitializationCompleted called");
        // Set the main thread scheduler for ReactiveUI
        ReactiveUI.RxApp.MainThreadScheduler = Avalonia.ReactiveUI.AvaloniaScheduler.Instance;
        
        // This code runs when the application framework is fully initialized
        // and is logically the right place to do one-time startup tasks
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Console.WriteLine("App: Desktop lifetime detected");
            _desktopLifetime = desktop;
            
            // Initialize WebSocket service
            InitializeWebSocketService();
            
            // Disable all the validators to prevent double validation warning
            DisableAvaloniaDataAnnotationValidation();
            
            // Create a completely invisible window that will keep the application alive
            // but won't be visible to the user
            var placeholderWindow = new Window
            {
                Title = "Checking for Updates",
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
                CanResize = false,
                // Make it tiny so even if it flashes, the user won't see it
                Width = 1,
                Height = 1,
                // Transparent background
                Background = null,
                // No window decorations (title bar, borders, etc)
                SystemDecorations = SystemDecorations.None
            };
            
            // Make the window transparent
            placeholderWindow.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            
            // Additional measures to ensure the window is invisible
            placeholderWindow.ZIndex = -1;
            // Zero opacity plus a 1x1 size with no decorations keeps the window unseen even where
            // the transparency hint is not honoured.
            placeholderWindow.Opacity = 0;
            
            Console.WriteLine("App: Created invisible placeholder window");
            
            // Keep the application alive with our invisible window
            // until the update check completes.
            desktop.MainWindow = placeholderWindow;
            
            // IMPORTANT: Prevent the application from shutting down when the main window is closed
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Console.WriteLine("App: Set ShutdownMode to OnExplicitShutdown");
            
            Console.WriteLine("App: Subscribing to Startup event");
            // Startup runs after this method returns and the lifetime has begun, so the update
            // check happens with the dispatcher already running.
            desktop.Startup += OnApplicationStartup;
            
            // Subscribe to application exit to clean up resources including OpenTelemetry
            desktop.Exit += OnApplicationExit;
        }
        else
        {
            Console.WriteLine("App: Non-desktop lifetime detected, skipping update check");
        }

        base.OnFrameworkInitializationCompleted();
    }
    
    private void InitializeWebSocketService()
    {
        try
        {
            Console.WriteLine("App: Initializing WebSocket service");
            // The port is fixed at 4007.
            _webSocketService = new WebSocketService(4007);
            
            // Start the WebSocket service
            Task.Run(async () => await _webSocketService.StartAsync());
            
            // Task.Run returns at once, so failures inside StartAsync are not caught here and this
            // message only means the start was queued.
            Console.WriteLine("App: WebSocket service started successfully");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"App: Error initializing WebSocket service: {ex.Message}");
        }
    }
    
    private void InitializeTelemetryService()
    {
        try
        {
            Console.WriteLine("App: Initializing Telemetry service");
            _telemetryService = new TelemetryService();
            // If the constructor throws, _telemetryService stays null, TracingUtility is never
            // initialized, and startup carries on.
            TracingUtility.Initialize(_telemetryService);
            Console.WriteLine("App: Telemetry service initialized successfully");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"App: Error initializing Telemetry service: {ex.Message}");
        }
    }
    
    private void OnApplicationExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        // Stop WebSocket service when application exits
        if (_webSocketService != null)
        {
            Console.WriteLine("App: Stopping WebSocket service");
            // The server is stopped before Dispose is called.
            _webSocketService.StopServer();
            _webSocketService.Dispose();
        }
        
        // Dispose Telemetry service
        if (_telemetryService != null)
        {
            Console.WriteLine("App: Disposing Telemetry service");
            _telemetryService.Dispose();
        }
    }
    
    /// <summary>
    /// This is an async void event handler, so any exception escaping it would reach the
    /// dispatcher; the whole body is wrapped in try/catch for that reason.
    /// </summary>
    private async void OnApplicationStartup(object? sender, ControlledApplicationLifetimeStartupEventArgs e)
    {
        Console.WriteLine("App: OnApplicationStartup called");
        if (_desktopLifetime is null)
        {
            Console.WriteLine("App: Desktop lifetime is null, cannot proceed with startup");
            return;
        }

        try
        {
            Console.WriteLine("App: Creating LauncherUpdateManager for update check");
            // Check for updates first, before showing the main window
            var updateManager = new LauncherUpdateManager(null); // No owner window
            
            Console.WriteLine("App: Starting update check");
            // The owner is null, so any update window is shown as a top-level window. When that
            // window appears, this await lasts until the user finishes with it.
            var shouldContinue = await updateManager.CheckForUpdatesAsync();
            Console.WriteLine($"App: Update check completed with result: {shouldContinue}");
            
            // Now show the main window after update check completes
            Console.WriteLine("App: Showing main window");
            // The main window opens whatever shouldContinue is; the value is only logged.
            ShowMainWindow();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"App: Error during startup: {ex.Message}");
            Console.WriteLine($"App: Stack trace: {ex.StackTrace}");
            
            // On error, make sure the main window is shown anyway
            ShowMainWindow();
        }
    }
    
    private void ShowMainWindow()
    {
        if (_desktopLifetime is null)
        {
            Console.WriteLine("App: Desktop lifetime is null, cannot show main window");
            return;
        }
        
        Console.WriteLine("App: Creating main window");
        // Create the main window
        var mainWindow = new Views.MainWindow
        {
            CanResize = false,
            DataContext = new ViewModels.MainWindowViewModel()
        };
        
        // Set application title explicitly for MacOS
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            mainWindow.Title = "PELDETEC-Launcher";
            Console.WriteLine("App: Set window title for macOS");
        }
        
        Console.WriteLine("App: Setting main window");
        // Replacing MainWindow before switching to OnMainWindowClose means that closing this
        // window, not the placeholder, is what ends the app.
        _desktopLifetime.MainWindow = mainWindow;
        
        // Now switch to normal shutdown behavior - when main window closes, app should close
        _desktopLifetime.ShutdownMode = ShutdownMode.OnMainWindowClose;
        Console.WriteLine("App: Changed ShutdownMode to OnMainWindowClose");
        
        Console.WriteLine("App: Showing main window");
        mainWindow.Show();
    }

    private static void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            // The plugins are first copied with ToArray, because removing from DataValidators
            // while enumerating it would throw.
            BindingPlugins.DataValidators.Remove(plugin);
        }
        
        Console.WriteLine("App: Disabled Avalonia data annotation validation");
    }
}
