using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Avalonia.Threading;

namespace OA_Launcher.Tests;

/// <summary>
/// Prepares the stand-ins of stubs/ once per run (stubs/prepare.sh) and gives each test a HOME
/// and stand-in state of its own, as the start script gives the program.
/// </summary>
public static class StandIns
{
    public static readonly string Repo = FindRepo();
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"oa-launcher-tests-{Environment.ProcessId}");
    public static readonly int Port = FreePort();
    private static int _homes;

    static StandIns()
    {
        Run("bash", Path.Combine(Repo, "stubs", "prepare.sh"), Root, Port.ToString());
        Environment.SetEnvironmentVariable("OA_PACKAGE_HOST_URL", $"http://127.0.0.1:{Port}");
    }

    /// <summary>Ends the containers, apps and the release server of this run.</summary>
    public static void StopAll()
    {
        StopContainersAndApps();
        Run("pkill", "-f", Root);
    }

    public static string ReleaseUrl(string repo) => $"http://127.0.0.1:{Port}/api/v1/repos/Apps/{repo}";

    /// <summary>
    /// A fresh HOME holding the prepared config (changed by <paramref name="edit"/>) and fresh
    /// stand-in state. With <paramref name="toolsInstalled"/>, docker, colima and limactl are on
    /// PATH; without, the launcher installs them from the package host.
    /// </summary>
    public static string UseHome(bool toolsInstalled = true, Action<JsonObject>? edit = null)
    {
        StopContainersAndApps();
        var home = Path.Combine(Root, "homes", Interlocked.Increment(ref _homes).ToString());
        var storage = Path.Combine(home, "appstore", "AppStorage");
        Directory.CreateDirectory(storage);
        var prepared = Path.Combine(Root, "home", "appstore", "AppStorage");
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(prepared, "config.json")))!.AsObject();
        edit?.Invoke(config);
        File.WriteAllText(Path.Combine(storage, "config.json"), config.ToJsonString());
        File.Copy(Path.Combine(prepared, "launcher_update_config.json"), Path.Combine(storage, "launcher_update_config.json"));

        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("OA_STUB_STATE", Directory.CreateDirectory(Path.Combine(home, ".stub-state")).FullName);
        var tools = toolsInstalled ? Path.Combine(Repo, "stubs", "bin") + ":" : "";
        Environment.SetEnvironmentVariable("PATH", $"{tools}{Root}/usr/local/bin:/usr/bin:/bin");
        return home;
    }

    /// <summary>Runs a stand-in tool (or any program) and returns its standard output.</summary>
    public static string Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    public static string Tool(string name, params string[] args) => Run(Path.Combine(Repo, "stubs", "bin", name), args);

    public static async Task WaitForAsync(Func<bool> condition, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in time");
            await Task.Delay(100);
        }
    }

    /// <summary>Waits on the UI thread of a headless test, running its queued work.</summary>
    public static void WaitOnUiThread(Func<bool> condition, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in time");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(50);
        }
    }

    private static void StopContainersAndApps()
    {
        if (Environment.GetEnvironmentVariable("OA_STUB_STATE") != null) Tool("colima", "stop", "--force");
        Run("pkill", "-f", Path.Combine(Root, "homes") + "/");
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandInsCleanup>
{
}

public sealed class StandInsCleanup : IDisposable
{
    public void Dispose() => StandIns.StopAll();
}
