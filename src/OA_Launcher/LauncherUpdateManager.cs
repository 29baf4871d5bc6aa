using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Diagnostics;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using OA_Launcher.ViewModels;
using OA_Launcher.Views;

namespace OA_Launcher
{
    /// <summary>
    /// Manages the process of checking for launcher updates without showing the main window
    /// </summary>
    public class LauncherUpdateManager
    {
        /// <summary>
        /// May be null. CheckForUpdatesAsync then shows the update window without an owner.
        /// </summary>
        private readonly Window? _owner;
        private Window? _updateWindow;
        private TaskCompletionSource<bool>? _updateCheckCompletionSource;
        private LauncherUpdateViewModel? _viewModel;

        /// <summary>
        /// Creates a new instance of the LauncherUpdateManager
        /// </summary>
        /// <param name="owner">The window that will own the update window</param>
        public LauncherUpdateManager(Window? owner)
        {
            _owner = owner;
            // There is one completion source per instance. After it completes, a later call that
            // finds updates returns the first result at once without waiting for the new window.
            _updateCheckCompletionSource = new TaskCompletionSource<bool>();
            Console.WriteLine("LauncherUpdateManager: Initialized");
        }

        /// <summary>
        /// Checks for updates and displays the update window if updates are available
        /// </summary>
        /// <returns>True if the app should continue launching, false otherwise</returns>
        public async Task<bool> CheckForUpdatesAsync()
        {
            try
            {
                Console.WriteLine("LauncherUpdateManager: Starting update check");
                
                // Create the view model first
                _viewModel = new LauncherUpdateViewModel();
                
                // Check for updates using the view model
                Console.WriteLine("LauncherUpdateManager: Checking for updates using ViewModel");
                bool updatesAvailable = await _viewModel.CheckForUpdatesAsync();
                Console.WriteLine($"LauncherUpdateManager: Update check completed. Update available: {updatesAvailable}");
                
                // If no updates available, no need to create a window
                if (!updatesAvailable)
                {
                    Console.WriteLine("LauncherUpdateManager: No updates available, skipping update window");
                    // False is returned here and on any exception below. True comes only from the
                    // view reporting UpdateInstalled.
                    return false;
                }
                
                // Updates are available, create the UI
                Console.WriteLine("LauncherUpdateManager: Update available, creating UI");
                var updateView = new LauncherUpdateView
                {
                    DataContext = _viewModel
                };
                Console.WriteLine("LauncherUpdateManager: Created updateView");
                // The view's completion event is the normal way the wait below ends.
                updateView.UpdateCheckCompleted += OnUpdateCheckCompleted;
                
                // Create a standard window for the update check
                Console.WriteLine("LauncherUpdateManager: Creating update window");
                _updateWindow = new Window
                {
                    Title = "PELDETEC-Launcher",
                    Content = updateView,
                    Width = 550,
                    Height = 500,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    CanResize = false,
                    ShowInTaskbar = true,
                    Opacity = 1,
                    IsVisible = true,
                    Background = new SolidColorBrush(Color.Parse("#0F172A")),
                    SystemDecorations = SystemDecorations.Full,
                    ExtendClientAreaToDecorationsHint = false,
                    ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.PreferSystemChrome,
                    ExtendClientAreaTitleBarHeightHint = 0,
                    MinWidth = 450,
                    MinHeight = 400
                };
                Console.WriteLine("LauncherUpdateManager: Update window created");
                
                // Subscribe to window events
                _updateWindow.Closed += (s, e) => 
                {
                    // Closing the window ends the wait with false. TrySetResult leaves any result
                    // that was already set in place.
                    Console.WriteLine("LauncherUpdateManager: Update window was closed");
                    // If the user closes the window manually, complete the check with false
                    _updateCheckCompletionSource.TrySetResult(false);
                };
                
                // Add additional event handlers for debugging
                _updateWindow.GotFocus += (s, e) => Console.WriteLine("LauncherUpdateManager: Update window got focus");
                _updateWindow.LostFocus += (s, e) => Console.WriteLine("LauncherUpdateManager: Update window lost focus");
                _updateWindow.PropertyChanged += (s, e) => 
                {
                    if (e.Property.Name == "IsVisible")
                    {
                        Console.WriteLine($"LauncherUpdateManager: Window IsVisible changed to {_updateWindow.IsVisible}");
                    }
                };
                
                // Show the window
                Console.WriteLine("LauncherUpdateManager: Attempting to show update window");
                try
                {
                    if (_owner is not null)
                    {
                        Console.WriteLine($"LauncherUpdateManager: Showing update window with owner (IsVisible={_owner.IsVisible})");
                        // With an owner, the update window is shown as a child of that window.
                        _updateWindow.Show(_owner);
                    }
                    else
                    {
                        Console.WriteLine("LauncherUpdateManager: Showing update window without owner");
                        _updateWindow.Show();
                    }
                    
                    Console.WriteLine($"LauncherUpdateManager: Window shown successfully. IsVisible={_updateWindow.IsVisible}");
                    
                    // Explicitly activate the window to make sure it gets focus
                    _updateWindow.Activate();
                    Console.WriteLine("LauncherUpdateManager: Window activated");
                    
                    // Add a small delay and activate again to ensure focus
                    await Task.Delay(500);
                    // A second Activate after 500 ms retries taking focus in case the first call
                    // came before the window was fully shown.
                    _updateWindow.Activate();
                    Console.WriteLine("LauncherUpdateManager: Window activated again after delay");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"LauncherUpdateManager: Error showing window: {ex.Message}");
                    Console.WriteLine($"LauncherUpdateManager: Error details: {ex}");
                }
                
                // Wait for the user to make a decision
                Console.WriteLine("LauncherUpdateManager: Waiting for user response");
                // Startup stays here until the view signals completion or the window is closed.
                bool shouldContinue = await _updateCheckCompletionSource.Task;
                Console.WriteLine($"LauncherUpdateManager: Check completed with result: {shouldContinue}");
                
                return shouldContinue;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateManager: Error in CheckForUpdatesAsync: {ex.Message}");
                Console.WriteLine($"LauncherUpdateManager: Stack trace: {ex.StackTrace}");
                
                // In the event of an unhandled exception, allow the app to continue launching
                return false;
            }
        }

        private void OnUpdateCheckCompleted(object? sender, UpdateCheckCompletedEventArgs e)
        {
            try
            {
                Console.WriteLine($"LauncherUpdateManager: Update check completed event received. UpdateInstalled={e.UpdateInstalled}");
                
                // Signal that the check is complete with the result from the event, before the
                // window's Closed handler can set false
                Console.WriteLine($"LauncherUpdateManager: Setting completion result to {e.UpdateInstalled}");
                // e.UpdateInstalled becomes the return value of CheckForUpdatesAsync.
                _updateCheckCompletionSource.TrySetResult(e.UpdateInstalled);
                
                // Then close and dispose the update window
                Console.WriteLine("LauncherUpdateManager: Closing update window");
                _updateWindow?.Close();
                _updateWindow = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LauncherUpdateManager: Error in OnUpdateCheckCompleted: {ex.Message}");
                Console.WriteLine($"LauncherUpdateManager: Stack trace: {ex.StackTrace}");
                
                // Even in case of error, make sure we signal completion
                _updateCheckCompletionSource.TrySetResult(false);
            }
        }
    }
}
