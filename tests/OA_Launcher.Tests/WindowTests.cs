using System.Reactive.Linq;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using OA_Launcher.Services;
using OA_Launcher.ViewModels;
using OA_Launcher.Views;
using static OA_Launcher.Tests.StandIns;

namespace OA_Launcher.Tests;

[Collection("stand-ins")]
public class MainWindowTests
{
    private static MainWindow Open(MainWindowViewModel viewModel)
    {
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        WaitOnUiThread(() => viewModel.IsLaunchButtonVisible);
        return window;
    }

    // The view model's monitors poll until disposed; a test ends them so later tests own the stand-ins.
    private static void Close(MainWindow window, MainWindowViewModel viewModel)
    {
        window.Close();
        viewModel.Dispose();
        var monitor = typeof(MainWindowViewModel).GetField("_componentMonitor", BindingFlags.NonPublic | BindingFlags.Instance)!;
        ((ComponentMonitor)monitor.GetValue(viewModel)!).Dispose();
    }

    private static IEnumerable<string?> Texts(Control control) =>
        control.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text);

    // J1 and J3: the main window opens over the view model with its steps, and the start-up
    // checks show the served and local versions with the update indicators.
    [AvaloniaFact]
    public void MainWindowShowsStepsAndServedVersions()
    {
        UseHome();
        var viewModel = new MainWindowViewModel();
        var window = Open(viewModel);
        WaitOnUiThread(() => viewModel.ServiceAppstoreLatestVersion == "v1.1.0" && viewModel.IsUpdateAvailable);

        Assert.Contains("Check Docker", Texts(window));
        Assert.Contains("Pending", Texts(window));
        Assert.Contains("Latest: v1.1.0", Texts(window));
        Assert.Equal("Unknown", viewModel.OAAppCurrentVersion);
        Assert.True(viewModel.IsDatabaseUpdateAvailable);
        Assert.Equal("Not Running - v1.0.0", viewModel.ServiceAppstoreCurrentVersion);
        Assert.Contains(window.GetVisualDescendants().OfType<Button>(), b => b.Content as string == "Update" && b.IsEffectivelyVisible);
        Close(window, viewModel);
    }

    // J7 and J8: the changelog and the logs are shown and hidden; Open logs opens the logs folder.
    [AvaloniaFact]
    public void ChangelogAndLogsAreShownAndHidden()
    {
        var home = UseHome();
        var viewModel = new MainWindowViewModel();
        var window = Open(viewModel);

        viewModel.ViewChangelogCommand.Execute().Subscribe();
        WaitOnUiThread(() => Texts(window).Any(t => t?.Contains("Release v1.1.0 of the app for QA") == true));
        viewModel.ToggleChangelogCommand.Execute().Subscribe();
        WaitOnUiThread(() => !viewModel.ShowChangelog);

        viewModel.ToggleLogsCommand.Execute().Subscribe();
        var logs = window.FindControl<ListBox>("LogListBox")!;
        WaitOnUiThread(() => viewModel.ShowLogs && logs.IsEffectivelyVisible && logs.ItemCount > 0);
        var scroll = logs.GetVisualDescendants().OfType<ScrollViewer>().First();
        for (int line = 0; line < 60; line++)
        {
            viewModel.LogMessages.Add($"line {line}");
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        WaitOnUiThread(() => scroll.Extent.Height > scroll.Viewport.Height && scroll.Offset.Y + scroll.Viewport.Height >= scroll.Extent.Height - 1, 10);
        viewModel.OpenLogsCommand.Execute().Subscribe();
        var opened = Path.Combine(Environment.GetEnvironmentVariable("OA_STUB_STATE")!, "opened.log");
        WaitOnUiThread(() => File.Exists(opened));
        Assert.Equal(Path.Combine(home, "appstore", "logs"), File.ReadAllText(opened).Trim());
        Close(window, viewModel);
    }

    // J10: ten clicks open the environments; the current one just closes them; another one is
    // confirmed and its launcher downloaded (installing is macOS-only, so closing the popup keeps
    // the environment).
    [AvaloniaFact]
    public void EnvironmentSwitchDownloadsThatEnvironmentsLauncher()
    {
        UseHome();
        var viewModel = new MainWindowViewModel();
        var window = Open(viewModel);
        for (int click = 0; click < 10; click++) viewModel.LauncherVersionClickCommand.Execute().Subscribe();
        WaitOnUiThread(() => viewModel.ShowEnvironmentsPopup);

        viewModel.SwitchEnvironmentCommand.Execute(viewModel.OAEnvironment).Subscribe();
        WaitOnUiThread(() => !viewModel.ShowEnvironmentsPopup);
        Assert.False(viewModel.ShowEnvironmentConfirmation);

        viewModel.SwitchEnvironmentCommand.Execute("UAT").Subscribe();
        WaitOnUiThread(() => viewModel.ShowEnvironmentConfirmation);
        viewModel.ConfirmEnvironmentSwitchCommand.Execute().Subscribe();
        WaitOnUiThread(() => viewModel.EnvironmentSwitchSizeInfo.StartsWith("Installation failed"));
        Assert.Equal("v1.1.0", viewModel.EnvironmentSwitchVersion);
        Assert.Equal(100, viewModel.EnvironmentSwitchProgress);
        viewModel.CancelEnvironmentSwitchDownloadCommand.Execute().Subscribe();
        WaitOnUiThread(() => !viewModel.ShowEnvironmentSwitchDownload);
        Assert.Equal("QA", viewModel.OAEnvironment);
        Assert.Equal("QA (Current)", viewModel.QAButtonText);
        Close(window, viewModel);
    }

    // J11's shutdown watch: it pauses while the app is not running and starts again when it runs.
    [AvaloniaFact]
    public void ShutdownCheckStartsAgainWhenTheAppRuns()
    {
        UseHome();
        Tool("colima", "start");
        var launch = new LaunchService(new CommandService());
        Assert.True(Task.Run(() => launch.DownloadOAAppAsync()).Result);
        var viewModel = new MainWindowViewModel();
        var window = Open(viewModel);
        int Starts() => viewModel.LogMessages.Count(line => line.Contains("Started service shutdown check timer"));
        WaitOnUiThread(() => Starts() == 1);
        var poll = DateTime.UtcNow.AddSeconds(11); // the app's next poll pauses the check
        WaitOnUiThread(() => DateTime.UtcNow > poll && viewModel.ServiceStatusMessage == "PELDETEC-App is not running");

        Assert.True(Task.Run(() => launch.LaunchAsync(AppContext.BaseDirectory)).Result);
        WaitOnUiThread(() => viewModel.IsOAAppRunning);
        WaitOnUiThread(() => Starts() == 2, 15);
        Close(window, viewModel);
    }

    // J5's check: an installed app that needs a newer launcher shows the popup and is not launched.
    [AvaloniaFact]
    public void IncompatibleAppShowsThePopupInsteadOfLaunching()
    {
        UseHome(edit: config => config["launcher_version"] = "v0.9.0");
        Assert.True(Task.Run(() => new LaunchService(new CommandService()).DownloadOAAppAsync()).Result);
        var viewModel = new MainWindowViewModel();
        var window = Open(viewModel);

        viewModel.LaunchCommand.Execute().Subscribe();
        WaitOnUiThread(() => viewModel.ShowIncompatibilityPopup);
        Assert.Contains(viewModel.IncompatibilityMessage, Texts(window));
        Assert.False(viewModel.IsLaunching);
        Close(window, viewModel);
    }
}

[Collection("stand-ins")]
public class LauncherUpdateWindowTests
{
    // J2: a newer launcher release opens the update window with its version and notes; Update
    // downloads it and reports the install step unsupported here; Skip goes on.
    [AvaloniaFact]
    public void NewerReleaseOpensTheUpdateWindowAndSkipGoesOn()
    {
        UseHome();
        var manager = new LauncherUpdateManager(null!);
        var check = manager.CheckForUpdatesAsync();
        var field = typeof(LauncherUpdateManager).GetField("_updateWindow", BindingFlags.NonPublic | BindingFlags.Instance)!;
        WaitOnUiThread(() => field.GetValue(manager) is Window);
        var window = (Window)field.GetValue(manager)!;
        var viewModel = (LauncherUpdateViewModel)((Control)window.Content!).DataContext!;
        WaitOnUiThread(() => window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Version v1.1.0"));
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.Trim() == "PELDETEC-Launcher v1.1.0 for QA" && t.IsEffectivelyVisible);

        viewModel.UpdateCommand.Execute().Subscribe();
        WaitOnUiThread(() => viewModel.HasError);
        Assert.Equal("Unsupported platform", viewModel.ErrorMessage);
        Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "appstore", "AppStorage", "oa-launcher-v1.1.0.dmg")));

        var skip = window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Skip");
        Assert.True(skip.IsEffectivelyVisible);
        skip.Command!.Execute(null);
        WaitOnUiThread(() => check.IsCompleted);
        Assert.False(check.Result);
    }

    // J2: when the view model reports an installed update (macOS only), the check ends with true
    // although closing the window ends it with false.
    [AvaloniaFact]
    public void InstalledUpdateEndsTheCheckWithTrue()
    {
        UseHome();
        var manager = new LauncherUpdateManager(null!);
        var check = manager.CheckForUpdatesAsync();
        var field = typeof(LauncherUpdateManager).GetField("_updateWindow", BindingFlags.NonPublic | BindingFlags.Instance)!;
        WaitOnUiThread(() => field.GetValue(manager) is Window);
        var viewModel = (LauncherUpdateViewModel)((Control)((Window)field.GetValue(manager)!).Content!).DataContext!;
        var installed = typeof(LauncherUpdateViewModel).GetField("_onUpdateInstalled", BindingFlags.NonPublic | BindingFlags.Instance)!;

        ((Action)installed.GetValue(viewModel)!)();
        WaitOnUiThread(() => check.IsCompleted);
        Assert.True(check.Result);
        Assert.Null(field.GetValue(manager));
    }
}
