/*
 * Runs the launch sequence and LaunchService against the stub tools and a local release server,
 * each test on a fresh HOME from StandIns.UseHome. LaunchSequenceTests wire CommandService,
 * LaunchService, ComponentMonitor, the package installation service and LaunchStepMonitor
 * together. They keep the last status each named step reports through StepUpdates, and assert
 * after StartLaunchSequence returns and the monitors are disposed. LaunchServiceTests call update
 * checks, downloads and the Colima repair directly, then read config.json back to see what was
 * stored.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using OA_Launcher.Models;
using OA_Launcher.Services;

namespace OA_Launcher.Tests;

[Collection("stand-ins")]
public class LaunchSequenceTests
{
    // The services as MainWindowViewModel joins them.
    private static (LaunchStepMonitor, ComponentMonitor, Dictionary<string, StepStatus>) JoinServices()
    {
        var commands = new CommandService();
        var launch = new LaunchService(commands);
        var components = new ComponentMonitor(commands, launch);
        // Every service receives the same CommandService instance, as do the package manager and
        // installer.
        var packages = new PackageInstallationService(commands, new ForgejoPackageManager(commands));
        var monitor = new LaunchStepMonitor(commands, components, launch, packages);
        var steps = new Dictionary<string, StepStatus>();
        // Only the latest status per step name is kept; the lock guards the dictionary against
        // updates arriving on other threads.
        monitor.StepUpdates.Subscribe(update => { lock (steps) steps[update.StepName] = update.Status; });
        return (monitor, components, steps);
    }

    // J5: on a machine without the tools, the launch installs them, starts Colima, downloads the
    // database, runs service-appstore and starts the app.
    [Fact]
    public async Task LaunchRunsEveryStepAndStartsServiceAndApp()
    {
        // Without tools, stubs/bin is left off PATH, so docker, colima and limactl must come from
        // the package host.
        var home = StandIns.UseHome(toolsInstalled: false);
        var (monitor, components, steps) = JoinServices();
        using (monitor)
        using (components)
        {
            await monitor.StartLaunchSequence(AppContext.BaseDirectory, "QA");
        }

        Assert.All(steps.Values, status => Assert.Equal(StepStatus.Completed, status));
        // Assert.All passes on an empty dictionary, so the count is what proves that all eleven
        // steps reported.
        Assert.Equal(11, steps.Count);
        Assert.True(File.Exists(Path.Combine(home, "Library", "PELDETEC", "docker")));
        // More than 10 KiB shows that real content was downloaded, not an empty file.
        Assert.True(new FileInfo(Path.Combine(home, "appstore", "QA", "appstore.db")).Length > 10 * 1024);
        Assert.StartsWith("Up", StandIns.Tool("docker", "ps", "--filter", "name=service-appstore", "--format", "{{.Status}}"));
        // pgrep prints a process id only if the app bundle under this HOME is running.
        Assert.NotEmpty(StandIns.Run("pgrep", "-f", Path.Combine(home, "appstore", "QA", "PELDETEC-App.app")));
    }

    // J5's tools: with lima already on the machine, the others are installed and all verified.
    [Fact]
    public async Task InstallingAllPackagesKeepsOneAlreadyInstalled()
    {
        var home = StandIns.UseHome(toolsInstalled: false);
        // A limactl link in its own directory, placed on PATH after the install directory, makes
        // lima count as already installed.
        var lima = Directory.CreateDirectory(Path.Combine(home, "lima-bin")).FullName;
        File.CreateSymbolicLink(Path.Combine(lima, "limactl"), Path.Combine(StandIns.Repo, "stubs", "bin", "limactl"));
        var setup = Path.Combine(home, "Library", "PELDETEC");
        Environment.SetEnvironmentVariable("PATH", $"{setup}:{lima}:{Environment.GetEnvironmentVariable("PATH")}");

        Assert.True(await new ForgejoPackageManager(new CommandService()).InstallAllPackagesAsync());
        Assert.True(File.Exists(Path.Combine(setup, "colima")));
        // colima is installed into the install directory, while limactl is not, because the one on
        // PATH was kept.
        Assert.False(File.Exists(Path.Combine(setup, "limactl")));
    }

    [Fact]
    public async Task UnreachableDatabaseReleaseFailsItsStep()
    {
        // The port was just freed by FreePort, so nothing should answer; {{env}} in the
        // interpolated string yields a literal {env} in the URL.
        var closed = $"http://127.0.0.1:{StandIns.FreePort()}/api/v1/repos/Apps/Database-{{env}}/releases/latest";
        StandIns.UseHome(edit: config => config["database_release_url"] = closed);
        var (monitor, components, steps) = JoinServices();
        using (monitor)
        using (components)
        {
            await monitor.StartLaunchSequence(AppContext.BaseDirectory, "QA");
        }

        Assert.Equal(StepStatus.Failed, steps["Download Database"]);
        // The steps after the failed download stay Inactive, showing that the sequence stops at
        // that failure.
        Assert.Equal(StepStatus.Inactive, steps["Prepare Container"]);
        Assert.Equal(StepStatus.Inactive, steps["Launch PELDETEC-App"]);
    }
}

[Collection("stand-ins")]
public class LaunchServiceTests
{
    private static string ConfigPath(string home) => Path.Combine(home, "appstore", "AppStorage", "config.json");

    /// <summary>
    /// Parses, edits and rewrites config.json in place, like UseHome's edit but on a home already
    /// in use.
    /// </summary>
    private static void EditConfig(string home, Action<JsonObject> edit)
    {
        var config = JsonNode.Parse(File.ReadAllText(ConfigPath(home)))!.AsObject();
        edit(config);
        File.WriteAllText(ConfigPath(home), config.ToJsonString());
    }

    [Fact]
    public async Task FreshMachineHasNoAppAndNoRunningService()
    {
        StandIns.UseHome();
        var launch = new LaunchService(new CommandService());

        var (appUpdate, appLatest, appCurrent, changelog) = await launch.CheckOAAppUpdatesAsync();
        var (serviceUpdate, serviceLatest, serviceCurrent) = await launch.CheckAppstoreServiceUpdatesAsync();

        Assert.True(appUpdate);
        // No app is installed yet, so its current version is null and an update is reported.
        Assert.Null(appCurrent);
        Assert.Equal("v1.1.0", appLatest);
        Assert.Contains("PELDETEC-App v1.1.0 (QA)", changelog);
        Assert.True(serviceUpdate);
        Assert.Equal("v1.1.0", serviceLatest);
        // The service is not running, so its current value is "Not Running - " followed by the
        // config's version.
        Assert.Equal("Not Running - v1.0.0", serviceCurrent);
    }

    // J6: the update brings database, service-appstore and app to the served versions.
    [Fact]
    public async Task UpdateBringsEveryComponentToTheServedVersion()
    {
        // QA's app version starts at v1.0.0, so the first download installs that one; raising it
        // to v1.1.0 and reloading makes an update available.
        var home = StandIns.UseHome(edit: config => config["app_versions"]!["QA"] = "v1.0.0");
        StandIns.Tool("colima", "start");
        var launch = new LaunchService(new CommandService());
        Assert.True(await launch.DownloadOAAppAsync());
        Assert.True(await launch.StartAppstoreServiceAsync());
        EditConfig(home, config => config["app_versions"]!["QA"] = "v1.1.0");
        await launch.LoadConfigAsync();
        Assert.True((await launch.CheckOAAppUpdatesAsync()).updateAvailable);
        var sizes = new List<(long downloaded, long total)>();
        // Subscribed after the setup downloads, so only the three update downloads below are
        // recorded.
        launch.DownloadSizeChanged += (_, size) => sizes.Add(size);

        Assert.True(await launch.DownloadDatabaseUpdateAsync());
        Assert.True(await launch.DownloadAppstoreServiceUpdateAsync());
        Assert.True(await launch.DownloadOAAppAsync());

        // At least one report must have a nonzero total that was reached in full.
        Assert.Contains(sizes, size => size.total > 0 && size.downloaded == size.total);
        Assert.Equal((false, "v1.1.0", "v1.1.0"), await launch.CheckDatabaseUpdatesAsync());
        Assert.Equal((false, "v1.1.0", "v1.1.0"), await launch.CheckAppstoreServiceUpdatesAsync());
        var (appUpdate, _, appCurrent, _) = await launch.CheckOAAppUpdatesAsync();
        Assert.False(appUpdate);
        // The current app version comes back without the leading "v", unlike the latest version.
        Assert.Equal("1.1.0", appCurrent);
        Assert.Equal("v1.1.0", (string?)JsonNode.Parse(File.ReadAllText(ConfigPath(home)))!["appstore_version"]);
    }

    // J9: Fix Colima reaches the repair by reflection, as the view model does.
    [Fact]
    public async Task RepairRestartsABrokenColima()
    {
        StandIns.UseHome();
        // Setting the stub colima's state file to broken makes the plain start fail, as the next
        // assertion checks.
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("OA_STUB_STATE")!, "colima.json"), "{\"state\": \"broken\"}");
        var launch = new LaunchService(new CommandService());
        Assert.False(await launch.StartColimaAsync());

        // RepairColimaAsync is non-public, so it is found by reflection, and the object returned
        // by Invoke is cast to Task<bool>.
        var repair = typeof(LaunchService).GetMethod("RepairColimaAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.True(await (Task<bool>)repair.Invoke(launch, null)!);
        Assert.Contains("Running", StandIns.Tool("colima", "status"));
    }
}
