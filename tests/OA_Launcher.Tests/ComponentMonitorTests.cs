/*
 * Runs ComponentMonitor against the stub docker and colima tools, on a fresh HOME for each test.
 * The tests cover the statuses it publishes, the running service-appstore version it writes back
 * into config.json, and what it does when the app closes. Each test starts Colima through the
 * stub, then builds CommandService, LaunchService and ComponentMonitor in that order. It
 * subscribes to a component's observable before starting that component's one-second monitoring.
 * Because monitoring is periodic, each result is polled with StandIns.WaitForAsync. The collection
 * attribute ties the tests to the shared fixture whose Dispose stops this run's containers and
 * apps.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using OA_Launcher.Models;
using OA_Launcher.Services;

namespace OA_Launcher.Tests;

[Collection("stand-ins")]
public class ComponentMonitorTests
{
    private static string ConfigPath(string home) => Path.Combine(home, "appstore", "AppStorage", "config.json");

    /// <summary>
    /// Reads config.json from disk on every call, so the polled conditions below see what the
    /// monitor writes.
    /// </summary>
    private static JsonNode Config(string home) => JsonNode.Parse(File.ReadAllText(ConfigPath(home)))!;

    /// <summary>
    /// Asks the stub docker for the service-appstore container's status line; the tests read a
    /// value starting with "Up" as running.
    /// </summary>
    private static string ContainerStatus() =>
        StandIns.Tool("docker", "ps", "--filter", "name=service-appstore", "--format", "{{.Status}}");

    // J4: statuses follow the stand-ins, and a running service-appstore whose version differs
    // from the config is written back, keeping the keys the launcher does not know.
    [Fact]
    public async Task StatusesFollowTheStandInsAndRunningVersionIsStored()
    {
        // The service is later started while the config says v1.1.0; updater_channel is the extra
        // key whose survival is checked after the write-back.
        var home = StandIns.UseHome(edit: config =>
        {
            config["appstore_version"] = "v1.1.0";
            config["updater_channel"] = "beta";
        });
        StandIns.Tool("colima", "start");
        var commands = new CommandService();
        var launch = new LaunchService(commands);
        // The service must be running before the config is changed, so that what runs and what is
        // stored can differ.
        Assert.True(await launch.StartAppstoreServiceAsync());
        var config = Config(home);
        // Rolling the stored version back to v1.0.0 and reloading creates the mismatch; the
        // monitor must then write v1.1.0 back.
        config["appstore_version"] = "v1.0.0";
        File.WriteAllText(ConfigPath(home), config.ToJsonString());
        await launch.LoadConfigAsync();

        // Concurrent, since status callbacks for the three components may arrive from different
        // threads.
        var statuses = new ConcurrentDictionary<string, StatusType>();
        using var monitor = new ComponentMonitor(commands, launch);
        foreach (var component in new[] { "Docker", "Colima", "service-appstore" })
        {
            monitor.GetStatusObservable(component).Subscribe(status => statuses[component] = status);
            monitor.StartMonitoring(component, TimeSpan.FromSeconds(1));
        }

        await StandIns.WaitForAsync(() => (string?)Config(home)["appstore_version"] == "v1.1.0");
        Assert.Equal("beta", (string?)Config(home)["updater_channel"]);
        Assert.Equal("v1.1.0", await monitor.GetComponentVersionAsync("service-appstore"));
        // Runs only after the write-back, so every status received by then must be Running.
        Assert.All(statuses.Values, status => Assert.Equal(StatusType.Running, status));

        // With Colima stopped, all three components are expected to report Stopped; Count == 3
        // also fails the wait if one never reported at all.
        StandIns.Tool("colima", "stop");
        await StandIns.WaitForAsync(() => statuses.Count == 3 && statuses.Values.All(status => status == StatusType.Stopped));
    }

    // J11: when the app closes, service-appstore is stopped unless it reports shutting_down, and
    // the config with its environment is read again.
    [Fact]
    public async Task ClosedAppStopsTheServiceUnlessItIsShuttingDown()
    {
        var home = StandIns.UseHome();
        StandIns.Tool("colima", "start");
        var commands = new CommandService();
        var launch = new LaunchService(commands);
        var logs = new ConcurrentQueue<string>();
        launch.LogMessage += (_, message) => logs.Enqueue(message);
        string? environment = null;
        // Records the environment name raised after the config is read again, so the second half
        // can see the reread.
        launch.EnvironmentChanged += (_, changed) => environment = changed;
        using var monitor = new ComponentMonitor(commands, launch);
        StatusType? app = null;
        monitor.GetStatusObservable("PELDETEC-App").Subscribe(status => app = status);
        monitor.StartMonitoring("PELDETEC-App", TimeSpan.FromSeconds(1));
        // The app bundle's path under this test's HOME; pkill -f matches it against command lines,
        // so only this test's app is signalled.
        var appProcess = Path.Combine(home, "appstore", "QA", "PELDETEC-App.app");

        // Quit normally: the app asks the service to shut down, so it is left to stop by itself.
        Assert.True(await launch.StartAppstoreServiceAsync());
        Assert.True(await launch.LaunchAsync(AppContext.BaseDirectory));
        await StandIns.WaitForAsync(() => app == StatusType.Running);
        // SIGTERM lets the app quit normally; the wait then needs the launcher's log line saying
        // it left the service alone.
        StandIns.Run("pkill", "-TERM", "-f", appProcess);
        await StandIns.WaitForAsync(() => logs.Contains("Service-appstore is already shutting down."));

        // Killed: the service is not told and keeps running, so the launcher stops it.
        await StandIns.WaitForAsync(() => !ContainerStatus().StartsWith("Up"));
        // The service is started again only once the container no longer shows Up after the first
        // shutdown.
        Assert.True(await launch.StartAppstoreServiceAsync());
        Assert.True(await launch.LaunchAsync(AppContext.BaseDirectory));
        await StandIns.WaitForAsync(() => app == StatusType.Running);
        // The environment is changed on disk before the kill, so after the app closes the reread
        // config reports UAT through EnvironmentChanged.
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(home, "appstore", "AppStorage", "config.json")))!;
        config["environment"] = "UAT";
        File.WriteAllText(Path.Combine(home, "appstore", "AppStorage", "config.json"), config.ToJsonString());
        StandIns.Run("pkill", "-KILL", "-f", appProcess);

        // One wait covers both effects: the launcher stopped the container, and it reread the
        // config.
        await StandIns.WaitForAsync(() => !ContainerStatus().StartsWith("Up") && environment == "UAT");
        Assert.Contains("PELDETEC-App was closed but service-appstore is still running and not in shutdown state. Stopping service", logs);
    }
}
