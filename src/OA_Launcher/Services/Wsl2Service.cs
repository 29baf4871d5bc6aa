using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using CliWrap.Buffered;
using OA_Launcher.Core;

namespace OA_Launcher.Services;

/// <summary>
/// Wraps WSL2 + Ubuntu setup and Docker CE lifecycle inside the launcher's WSL distro.
/// Every external call is bounded or cancellable and traced with structured events.
/// </summary>
public class Wsl2Service
{
    /// <summary>How long to wait on WSL control-plane probes before assuming vmwp is stuck.</summary>
    private static readonly TimeSpan TimeoutWslStatus = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TimeoutDistroList = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Boot probe bound: starting a stopped distro's VM takes longer than a listing.
    /// </summary>
    private static readonly TimeSpan TimeoutDistroBootProbe = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan TimeoutDockerInfo = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Per-poll `docker info` timeout, kept short so one hung call does not use up the daemon-ready
    /// loop.
    /// </summary>
    private static readonly TimeSpan TimeoutDockerInfoPoll = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Bound for `service docker start`, which can be slow on a distro's first boot.
    /// </summary>
    private static readonly TimeSpan TimeoutDockerStart = TimeSpan.FromMinutes(3);

    // Fresh-boot vmwp may refuse `wsl --status` for a while as Windows brings up the WSL
    // service; probing distro listing / booting a distro during that window false-negatives
    // a correct install. Poll `wsl --status` alone for this budget first.
    private static readonly TimeSpan WslServiceGateBudget = TimeSpan.FromSeconds(60);

    // ---------- Active distro ----------
    // The launcher pins a dedicated, launcher-owned distro so it can never
    // hijack an unrelated user distro or WSL1 data. `ActiveDistro` resolves
    // once per process (cached) to either the pinned distro or — when a WSL2
    // `Ubuntu` distro is already present — `Ubuntu`.
    private const string PinnedDistro = "Ubuntu-24.04";
    /// <summary>
    /// This is chosen only when an existing Ubuntu is registered as WSL2.
    /// </summary>
    private const string LegacyDistro = "Ubuntu";

    // `_activeDistro` is read/written by ActiveDistro from the caller thread and the
    // Task.Run warm-up thread; a double-checked lock serializes the resolution.
    private static string? _activeDistro;
    private static readonly object _activeDistroLock = new();

    /// <summary>
    /// The first read blocks the calling thread on `wsl -l -v` for up to about 5 s unless
    /// WarmActiveDistro already ran it.
    /// </summary>
    public static string ActiveDistro
    {
        get
        {
            // This is the lock-free fast path once a value is cached. The value is resolved once
            // per process and never refreshed, so a distro installed or removed later does not
            // change it until restart.
            if (_activeDistro != null) return _activeDistro;
            lock (_activeDistroLock)
            {
                // This second check inside the lock makes a concurrent caller reuse the first
                // thread's result instead of running `wsl -l -v` again.
                if (_activeDistro != null) return _activeDistro;
                _activeDistro = ResolveActiveDistroSync();
            }
            return _activeDistro;
        }
    }

    /// <summary>Cheap synchronous resolution: `wsl -l -v` on the calling thread.</summary>
    private static string ResolveActiveDistroSync()
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "wsl",
                Arguments = "-l -v",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                // WSL writes UTF-16 output unless asked for UTF-8, which breaks the
                // column-split parser — force UTF-8 the same way the CliWrap calls do.
                EnvironmentVariables = { ["WSL_UTF8"] = "1" }
            });
            // If no process could be started, the pinned distro is used.
            if (process == null) return PinnedDistro;
            // Read in the background, so the 5 s limit applies while the listing hangs.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(5_000))
            {
                try { process.Kill(); } catch { }
                return PinnedDistro;
            }
            var output = outputTask.Result;
            // NUL characters are stripped in case the output still arrives as UTF-16. Ubuntu is
            // chosen only when it is listed with VERSION 2; a WSL1 Ubuntu, a non-zero exit or any
            // failure leaves the pinned distro.
            if (process.ExitCode == 0 && IsDistroVersion2(output.Replace("\0", ""), LegacyDistro))
                return LegacyDistro;
        }
        catch
        {
            // Best effort — fall through to the pinned distro.
        }
        return PinnedDistro;
    }

    /// <summary>
    /// Fire-and-forget resolution of `ActiveDistro` on a background thread, so the
    /// `wsl -l -v` call never runs on the UI thread.
    /// </summary>
    public static void WarmActiveDistro()
    {
        // The discarded task cannot fault, because ResolveActiveDistroSync catches every
        // exception.
        _ = Task.Run(() =>
        {
            _ = ActiveDistro;
        });
    }

    /// <summary>True just after an install step that needs the user to reboot to finish.</summary>
    public bool RebootRequired { get; private set; }

    /// <summary>Current friendly error message from the last failed operation.</summary>
    public string LastError { get; private set; } = "";

    /// <summary>UI hook: receive short per-step status so the user sees progress.</summary>
    public Action<string>? OnProgress { get; set; }

    // Every CliWrap.ExecuteBufferedAsync is bounded by a linked CTS and tolerates non-zero exit
    // codes (commands return normally; the caller inspects ExitCode).
    private static CancellationTokenSource LinkTimeout(CancellationToken ct, TimeSpan duration)
    {
        // The returned source fires on caller cancellation or on timeout, whichever comes first.
        // Callers dispose it with `using` so the timer is released. They tell the two apart with
        // `when (!ct.IsCancellationRequested)`: a cancellation while ct is still live can only be
        // the timeout.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(duration);
        return cts;
    }

    /// <summary>
    /// True when WSL2 is installed, the launcher's Ubuntu distro exists, is a WSL2 distro and boots.
    /// <para>
    /// Sanity probe: `wsl --status` — a quick, bounded WSL health check run before
    /// listing distributions.
    /// </para>
    /// </summary>
    public async Task<bool> IsWsl2ReadyAsync(CancellationToken ct = default)
    {
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.IsWsl2Ready", async activity =>
        {
            activity?.SetTag("wsl.distro", ActiveDistro);
            Core.TracingUtility.AddEvent("wsl.ready_check.started");

            if (!await RunWslProbeAsync("status", ["--status"], TimeoutWslStatus, "WSL service did not respond.", activity, ct))
                return false;

            // WSL service is up — now confirm the launcher's distro
            // is installed and is a WSL2 version. Bounded.
            string distroList;
            try
            {
                using var listCts = LinkTimeout(ct, TimeoutDistroList);
                var listResult = await Cli.Wrap("wsl")
                    .WithArguments(["-l", "-v"])
                    .WithEnvironmentVariables(env => env.Set("WSL_UTF8", "1"))
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(listCts.Token);

                if (listResult.ExitCode != 0)
                {
                    LastError = string.IsNullOrWhiteSpace(listResult.StandardError)
                        ? "Could not list WSL distributions."
                        : listResult.StandardError.Trim();
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                    Core.TracingUtility.AddEvent("wsl.ready_check.failed", new Dictionary<string, object?>
                    {
                        ["probe"] = "distro_list",
                        ["error"] = LastError
                    });
                    return false;
                }
                // Both streams are parsed. Lines that do not start with the distro name are
                // ignored, so stray error text cannot produce a false match.
                distroList = listResult.StandardOutput + listResult.StandardError;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                LastError = $"Listing WSL distributions timed out after {(int)TimeoutDistroList.TotalSeconds} seconds.";
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("wsl.ready_check.failed", new Dictionary<string, object?>
                {
                    ["probe"] = "distro_list",
                    ["error"] = LastError
                });
                return false;
            }
            catch (OperationCanceledException) { LastError = "Operation cancelled."; return false; }
            catch (Exception ex)
            {
                LastError = ex.Message;
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("wsl.ready_check.failed", new Dictionary<string, object?>
                {
                    ["probe"] = "distro_list",
                    ["error"] = LastError,
                    ["exception.type"] = ex.GetType().Name
                });
                return false;
            }

            distroList = distroList.Replace("\0", "");

            if (!IsDistroVersion2(distroList, ActiveDistro))
            {
                LastError = $"{ActiveDistro} distribution is not installed as WSL2.";
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("wsl.ready_check.failed", new Dictionary<string, object?>
                {
                    ["probe"] = "distro_version",
                    ["error"] = LastError
                });
                return false;
            }

            // Catch a distro registered as v2 but whose WSL2 VM is broken.
            if (!await RunWslProbeAsync("boot", ["-d", ActiveDistro, "-u", "root", "--", "/bin/true"], TimeoutDistroBootProbe, $"{ActiveDistro} distribution did not start.", activity, ct))
                return false;

            // LastError is cleared so that a stale message from an earlier failed attempt does not
            // survive a success.
            LastError = "";
            Core.TracingUtility.AddEvent("wsl.ready_check.completed");
            return true;
        });
    }

    /// <summary>
    /// Runs one bounded WSL CLI health probe (`wsl --status` or `wsl -d ... /bin/true`).
    /// Returns true only on a zero exit code within the timeout.
    /// </summary>
    private async Task<bool> RunWslProbeAsync(
        string probeName,
        string[] args,
        TimeSpan timeoutSpan,
        string failureMessage,
        System.Diagnostics.Activity? activity,
        CancellationToken ct)
    {
        try
        {
            using var timeoutCts = LinkTimeout(ct, timeoutSpan);
            var result = await Cli.Wrap("wsl")
                .WithArguments(args)
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync(timeoutCts.Token);

            if (result.ExitCode != 0)
            {
                // Trimmed stderr is preferred, and failureMessage is used only when stderr is
                // blank.
                var probeError = string.IsNullOrWhiteSpace(result.StandardError)
                    ? ""
                    : result.StandardError.Trim();
                LastError = string.IsNullOrEmpty(probeError)
                    ? failureMessage
                    : probeError;
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("wsl.ready_check.failed", new Dictionary<string, object?>
                {
                    ["probe"] = probeName,
                    ["error"] = LastError,
                    ["exit_code"] = result.ExitCode
                });
                return false;
            }
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            LastError = $"{failureMessage} (timed out after {(int)timeoutSpan.TotalSeconds}s)";
            activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
            Core.TracingUtility.AddEvent("wsl.ready_check.failed", new Dictionary<string, object?>
            {
                ["probe"] = probeName,
                ["error"] = LastError
            });
            return false;
        }
        catch (OperationCanceledException) { LastError = "Operation cancelled."; return false; }
        catch (Exception ex)
        {
            LastError = ex.Message;
            activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
            Core.TracingUtility.AddEvent("wsl.ready_check.failed", new Dictionary<string, object?>
            {
                ["probe"] = probeName,
                ["error"] = LastError,
                ["exception.type"] = ex.GetType().Name
            });
            return false;
        }
    }

    /// <summary>Parses `wsl -l -v` output: true when <paramref name="distro"/>'s VERSION column is 2.</summary>
    private static bool IsDistroVersion2(string wslListOutput, string distro)
    {
        // Splitting on both CR and LF with RemoveEmptyEntries keeps CRLF line ends from producing
        // blank lines, and a blank or empty input yields no lines and so false.
        var lines = wslListOutput.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            // Columns: NAME  STATE  VERSION — strip the default marker '*' and whitespace.
            var parts = line.Split([' ', '\t', '*'], StringSplitOptions.RemoveEmptyEntries);
            // Matching is exact and case-insensitive on the first token, so "Ubuntu" never matches
            // an "Ubuntu-24.04" row. The header row has three tokens but its first is "NAME", so
            // it never matches. Example: "* Ubuntu-24.04  Running  2" splits into ["Ubuntu-24.04",
            // "Running", "2"] and returns true. The last token is read rather than index 2, so
            // extra tokens between name and version do not shift it.
            if (parts.Length >= 3 && parts[0].Equals(distro, StringComparison.OrdinalIgnoreCase))
                return parts[^1].Trim() == "2";
        }
        return false;
    }

    /// <summary>
    /// Polls until WSL2 declares itself ready or the total timeout elapses.
    /// Returns Ready, Timeout, Cancelled, or ServiceNotResponding.
    /// </summary>
    /// <remarks>
    /// A short leading gate waits for the management service to respond to
    /// `wsl --status`. Once the service is responsive the loop switches to
    /// <see cref="IsWsl2ReadyAsync"/> (distribution list, WSL2 version and distro boot)
    /// for the remainder of the budget.
    /// </remarks>
    public async Task<WslWaitResult> WaitForWsl2ReadyAsync(TimeSpan totalTimeout,
                                                           TimeSpan pollInterval,
                                                           CancellationToken ct = default)
    {
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.WaitForWsl2Ready", async activity =>
        {
            activity?.SetTag("wsl.distro", ActiveDistro);
            activity?.SetTag("wsl.wait.total_timeout_seconds", (int)totalTimeout.TotalSeconds);
            activity?.SetTag("wsl.wait.poll_interval_seconds", (int)pollInterval.TotalSeconds);
            activity?.SetTag("wsl.wait.service_gate_seconds", (int)WslServiceGateBudget.TotalSeconds);
            Core.TracingUtility.AddEvent("wsl.wait_ready.started");

            // Gate: poll `wsl --status` alone until the WSL management service
            // responds at all, before using distro listing / distro boot as health signals.
            var gateDeadline = DateTime.UtcNow + WslServiceGateBudget;
            // The gate only decides whether a probe starts, so a probe started just before the
            // deadline can still run its full 30 s. With the 60 s budget the gate can take up to
            // about 90 s.
            bool serviceUp = false;
            while (!ct.IsCancellationRequested && DateTime.UtcNow < gateDeadline)
            {
                if (await RunWslProbeAsync(
                        "status",
                        ["--status"],
                        TimeoutWslStatus,
                        "WSL service did not respond.",
                        activity,
                        ct))
                {
                    serviceUp = true;
                    break;
                }
                var gateRemaining = gateDeadline - DateTime.UtcNow;
                if (gateRemaining <= TimeSpan.Zero) break;
                OnProgress?.Invoke($"Waiting for WSL2 service ({(int)gateRemaining.TotalSeconds}s)");
                // The delay is clamped to the time left so the loop never sleeps past the
                // deadline. For example, with a 10 s interval and 4 s left it waits 4 s.
                var gateWait = pollInterval < gateRemaining ? pollInterval : gateRemaining;
                try { await Task.Delay(gateWait, ct); }
                catch (OperationCanceledException) { return WslWaitResult.Cancelled; }
            }

            // A cancelled probe returns false instead of throwing, so cancellation is detected
            // here and mapped to Cancelled rather than ServiceNotResponding.
            if (ct.IsCancellationRequested) return WslWaitResult.Cancelled;
            if (!serviceUp)
            {
                LastError = "WSL2 service is not responding. A restart is required to activate it.";
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("wsl.wait_ready.service_gate_failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError
                });
                return WslWaitResult.ServiceNotResponding;
            }

            // Service is responsive — switch to the full readiness probe
            // (IsWsl2ReadyAsync: distribution list + WSL2 version + distro boot) for the
            // remainder of the budget.
            var deadline = DateTime.UtcNow + totalTimeout;
            // The main budget starts only after the gate ends. The total wait can therefore reach
            // the gate time plus totalTimeout, for example about 90 s + 5 min.
            int attempt = 0;
            while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                attempt++;
                // Each attempt re-runs the full probe, including `wsl --status`, and overwrites
                // LastError on failure.
                if (await IsWsl2ReadyAsync(ct))
                {
                    activity?.SetTag("wsl.wait.attempts", attempt);
                    Core.TracingUtility.AddEvent("wsl.wait_ready.completed", new Dictionary<string, object?>
                    {
                        ["attempts"] = attempt
                    });
                    return WslWaitResult.Ready;
                }
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) break;
                OnProgress?.Invoke($"Finishing WSL2 setup ({(int)remaining.TotalSeconds}s remaining)");
                var wait = pollInterval < remaining ? pollInterval : remaining;
                try { await Task.Delay(wait, ct); }
                catch (OperationCanceledException) { return WslWaitResult.Cancelled; }
            }
            if (ct.IsCancellationRequested) return WslWaitResult.Cancelled;
            // The last probe's own error, such as a failed boot, is kept; the generic message is
            // used only when none was set. TotalMinutes is truncated, so a 90 s budget reads "1
            // minute(s)" and a 30 s budget reads "0 minute(s)".
            if (string.IsNullOrEmpty(LastError))
                LastError = $"WSL2 did not become ready within {(int)totalTimeout.TotalMinutes} minute(s).";
            activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
            Core.TracingUtility.AddEvent("wsl.wait_ready.failed", new Dictionary<string, object?>
            {
                ["error"] = LastError,
                ["attempts"] = attempt
            });
            return WslWaitResult.Timeout;
        });
    }

    /// <summary>
    /// The public check allows 60 s for `docker info`; polling uses the private overload with the
    /// 10 s per-poll timeout.
    /// </summary>
    public async Task<bool> IsDockerInstalledInWslAsync(string? distro = null, CancellationToken ct = default)
        => await IsDockerInstalledInWslAsync(distro ?? ActiveDistro, ct, TimeoutDockerInfo);

    private async Task<bool> IsDockerInstalledInWslAsync(string distro, CancellationToken ct, TimeSpan dockerInfoTimeout)
    {
        var opDistro = distro;
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.IsDockerInstalledInWsl", async activity =>
        {
            activity?.SetTag("wsl.distro", opDistro);
            activity?.SetTag("wsl.command", "wsl -- docker info");
            activity?.SetTag("docker.info_timeout_seconds", (int)dockerInfoTimeout.TotalSeconds);
            Core.TracingUtility.AddEvent("docker.info_check.started");

            try
            {
                using var timeoutCts = LinkTimeout(ct, dockerInfoTimeout);
                // No `-u` is passed, so `docker info` runs as the distro's default user. It
                // succeeds only if that user can reach the daemon socket, which the root default
                // user from EnsureRootDefaultUserAsync provides.
                var result = await Cli.Wrap("wsl")
                    .WithArguments(["-d", opDistro, "--", "docker", "info"])
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(timeoutCts.Token);

                activity?.SetTag("wsl.exit_code", result.ExitCode);
                if (result.ExitCode != 0)
                {
                    // Stderr is preferred, then stdout, then fixed text. The text is kept
                    // untrimmed.
                    LastError = string.IsNullOrWhiteSpace(result.StandardError)
                        ? result.StandardOutput
                        : result.StandardError;
                    if (string.IsNullOrWhiteSpace(LastError)) LastError = "Docker is not installed or not running in WSL.";
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                    Core.TracingUtility.AddEvent("docker.info_check.failed", new Dictionary<string, object?>
                    {
                        ["error"] = LastError
                    });
                    return false;
                }
                activity?.SetTag("docker.daemon_ready", true);
                Core.TracingUtility.AddEvent("docker.info_check.completed");
                return true;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                LastError = $"Docker info timed out after {(int)dockerInfoTimeout.TotalSeconds} seconds.";
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("docker.info_check.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError
                });
                return false;
            }
            catch (OperationCanceledException) { LastError = "Operation cancelled."; activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError); Core.TracingUtility.AddEvent("docker.info_check.failed", new Dictionary<string, object?> { ["error"] = LastError }); return false; }
            catch (Exception ex)
            {
                LastError = ex.Message;
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("docker.info_check.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError,
                    ["exception.type"] = ex.GetType().Name
                });
                return false;
            }
        });
    }

    /// <summary>
    /// Installs WSL2 + the launcher's Ubuntu distro via an elevated `wsl --install` (UAC prompt).
    /// Returns false with LastError populated on any failure.
    /// </summary>
    public async Task<bool> InstallWsl2Async(CancellationToken ct = default)
    {
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.InstallWsl2", async activity =>
        {
            // Reading ActiveDistro here may run `wsl -l -v` synchronously if it has not been
            // resolved yet.
            activity?.SetTag("wsl.command", $"wsl --install -d {ActiveDistro} --no-launch");
            Core.TracingUtility.AddEvent("wsl.install.started");

            System.Diagnostics.Process? process = null;
            try
            {
                // The explicit distro name pins the launcher to its dedicated distro.
                // UseShellExecute=true → Windows surfaces the UAC consent dialog.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "wsl",
                    Arguments = $"--install -d {ActiveDistro} --no-launch",
                    // System.ComponentModel.Win32Exception 1223 ("The operation was canceled by the user.") when UAC is declined.
                    UseShellExecute = true,
                    Verb = "runas"
                };

                // With UseShellExecute and runas, output cannot be redirected, so the exit code is
                // the only result available.
                process = System.Diagnostics.Process.Start(psi);
                if (process == null)
                {
                    LastError = "Failed to start WSL install process.";
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                    Core.TracingUtility.AddEvent("wsl.install.failed", new Dictionary<string, object?>
                    {
                        ["error"] = LastError
                    });
                    return false;
                }

                // Cancelling ct only stops the wait; the elevated installer keeps running. When
                // UAC is declined, Process.Start throws Win32Exception, which the general catch
                // turns into LastError.
                await process.WaitForExitAsync(ct);
                activity?.SetTag("wsl.exit_code", process.ExitCode);

                bool ok = process.ExitCode == 0;
                if (!ok)
                {
                    LastError = $"WSL install exited with code {process.ExitCode}.";
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                    Core.TracingUtility.AddEvent("wsl.install.failed", new Dictionary<string, object?>
                    {
                        ["exit_code"] = process.ExitCode
                    });
                }
                else
                {
                    Core.TracingUtility.AddEvent("wsl.install.completed");
                }
                return ok;
            }
            catch (OperationCanceledException)
            {
                LastError = "Operation cancelled.";
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("wsl.install.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError
                });
                return false;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("wsl.install.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError,
                    ["exception.type"] = ex.GetType().Name
                });
                return false;
            }
            finally
            {
                process?.Dispose();
            }
        });
    }

    /// <summary>
    /// Installs the given distro (defaults to the active one) without launching it.
    /// </summary>
    public async Task<bool> InstallDistroAsync(string? distro = null, CancellationToken ct = default)
    {
        distro ??= ActiveDistro;
        var opDistro = distro;
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.InstallDistro", async activity =>
        {
            activity?.SetTag("wsl.distro", opDistro);
            activity?.SetTag("wsl.command", $"wsl --install -d {opDistro} --no-launch");
            Core.TracingUtility.AddEvent("wsl.distro_install.started");

            try
            {
                // No timeout is linked here; only ct ends the install.
                var result = await Cli.Wrap("wsl")
                    .WithArguments(["--install", "-d", opDistro, "--no-launch"])
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(ct);
                activity?.SetTag("wsl.exit_code", result.ExitCode);

                if (result.ExitCode != 0)
                {
                    LastError = string.IsNullOrWhiteSpace(result.StandardError)
                        ? result.StandardOutput
                        : result.StandardError;
                    if (string.IsNullOrWhiteSpace(LastError)) LastError = $"Failed to install {opDistro} distribution.";
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                    Core.TracingUtility.AddEvent("wsl.distro_install.failed", new Dictionary<string, object?>
                    {
                        ["error"] = LastError
                    });
                    return false;
                }
                Core.TracingUtility.AddEvent("wsl.distro_install.completed");
                return true;
            }
            catch (OperationCanceledException) { LastError = "Operation cancelled."; activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError); Core.TracingUtility.AddEvent("wsl.distro_install.failed", new Dictionary<string, object?> { ["error"] = LastError }); return false; }
            catch (Exception ex)
            {
                LastError = ex.Message;
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("wsl.distro_install.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError,
                    ["exception.type"] = ex.GetType().Name
                });
                return false;
            }
        });
    }

    /// <summary>
    /// Installs Docker (docker.io) + sqlite3 inside the WSL distro and adds UID 1000 to the docker group.
    /// </summary>
    public async Task<bool> InstallDockerCeInWslAsync(string? distro = null, CancellationToken ct = default)
    {
        distro ??= ActiveDistro;
        var opDistro = distro;
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.InstallDockerInWsl", async activity =>
        {
            activity?.SetTag("wsl.distro", opDistro);
            activity?.SetTag("docker.install_method", "apt_docker.io");
            Core.TracingUtility.AddEvent("docker.apt_install.started");

            try
            {
                // The `&&` chain stops at the first failed apt step, so a failed update skips the
                // install. When no UID 1000 account exists, the `if` without an `else` exits 0, so
                // a missing user is not treated as an error; a usermod failure does make the exit
                // non-zero.
                const string installScript =
                    "DEBIAN_FRONTEND=noninteractive apt-get update && " +
                    "DEBIAN_FRONTEND=noninteractive apt-get install -y docker.io sqlite3 && " +
                    "if user1000=$(getent passwd 1000 | cut -d: -f1) && [ -n \"$user1000\" ]; then" +
                    "   usermod -aG docker \"$user1000\"; fi";

                // The script runs as root because apt-get and usermod need it. No timeout is
                // linked here; only ct stops it.
                var result = await Cli.Wrap("wsl")
                    .WithArguments(["-d", opDistro, "-u", "root", "--",
                        "bash", "-c", installScript])
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(ct);
                activity?.SetTag("wsl.exit_code", result.ExitCode);

                if (result.ExitCode != 0)
                {
                    LastError = string.IsNullOrWhiteSpace(result.StandardError)
                        ? result.StandardOutput
                        : result.StandardError;
                    if (string.IsNullOrWhiteSpace(LastError)) LastError = "Failed to install Docker in WSL.";
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                    Core.TracingUtility.AddEvent("docker.apt_install.failed", new Dictionary<string, object?>
                    {
                        ["error"] = LastError
                    });
                    return false;
                }

                // NOTE: docker group membership takes effect only on next shell login.
                Core.TracingUtility.AddEvent("docker.apt_install.completed");
                return true;
            }
            catch (OperationCanceledException) { LastError = "Operation cancelled."; activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError); Core.TracingUtility.AddEvent("docker.apt_install.failed", new Dictionary<string, object?> { ["error"] = LastError }); return false; }
            catch (Exception ex)
            {
                LastError = ex.Message;
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("docker.apt_install.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError,
                    ["exception.type"] = ex.GetType().Name
                });
                return false;
            }
        });
    }

    /// <summary>
    /// Starts the docker service as root. Bounded.
    /// Caller is expected to poll `IsDockerInstalledInWslAsync` afterwards (which runs `docker info`)
    /// to confirm the daemon is actually responding before reporting ready.
    /// </summary>
    public async Task<bool> StartDockerDaemonAsync(string? distro = null, CancellationToken ct = default)
    {
        distro ??= ActiveDistro;
        var opDistro = distro;
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.StartDockerDaemon", async activity =>
        {
            activity?.SetTag("wsl.distro", opDistro);
            activity?.SetTag("wsl.command", "wsl -u root -- service docker start");
            Core.TracingUtility.AddEvent("docker.daemon_start.started");

            try
            {
                using var timeoutCts = LinkTimeout(ct, TimeoutDockerStart);
                // Runs as root so `service docker start` can start the daemon.
                var result = await Cli.Wrap("wsl")
                    .WithArguments(["-d", opDistro, "-u", "root", "--",
                        "service", "docker", "start"])
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(timeoutCts.Token);
                activity?.SetTag("wsl.exit_code", result.ExitCode);

                if (result.ExitCode != 0)
                {
                    LastError = string.IsNullOrWhiteSpace(result.StandardError)
                        ? result.StandardOutput
                        : result.StandardError;
                    if (string.IsNullOrWhiteSpace(LastError)) LastError = "Failed to start Docker daemon in WSL.";
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                    Core.TracingUtility.AddEvent("docker.daemon_start.failed", new Dictionary<string, object?>
                    {
                        ["error"] = LastError
                    });
                    return false;
                }
                Core.TracingUtility.AddEvent("docker.daemon_start.completed");
                return true;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                LastError = $"Starting Docker daemon timed out after {(int)TimeoutDockerStart.TotalSeconds} seconds.";
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("docker.daemon_start.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError
                });
                return false;
            }
            catch (OperationCanceledException) { LastError = "Operation cancelled."; activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError); Core.TracingUtility.AddEvent("docker.daemon_start.failed", new Dictionary<string, object?> { ["error"] = LastError }); return false; }
            catch (Exception ex)
            {
                LastError = ex.Message;
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("docker.daemon_start.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError,
                    ["exception.type"] = ex.GetType().Name
                });
                return false;
            }
        });
    }

    /// <summary>
    /// Runs the given step `operation` until it succeeds, up to
    /// <paramref name="maxRetries"/> attempts. Uses exponential backoff: 2s, 4s, 8s.
    /// </summary>
    public async Task<bool> RetryWithBackoffAsync(
        Func<CancellationToken, Task<bool>> operation,
        int maxRetries = 3,
        CancellationToken ct = default)
    {
        // With maxRetries = 3 the waits are 2 s, then 4 s, and there is no wait after the last
        // attempt; an 8 s wait happens only when maxRetries is 4 or more. If maxRetries is 0 or
        // less, operation never runs and the method returns false.
        int attempt = 0;
        while (attempt < maxRetries)
        {
            // Cancellation is checked before each attempt and returns false instead of throwing.
            if (ct.IsCancellationRequested) return false;
            if (await operation(ct)) return true;

            if (attempt < maxRetries - 1)
            {
                var wait = TimeSpan.FromSeconds(Math.Pow(2, attempt + 1));
                // The attempt number shown is the one about to run, counted from 1. For example,
                // the first retry of 3 shows "2/3".
                OnProgress?.Invoke($"Retrying in {(int)wait.TotalSeconds}s (attempt {attempt + 2}/{maxRetries})");
                try { await Task.Delay(wait, ct); }
                catch (OperationCanceledException) { return false; }
            }
            attempt++;
        }
        return false;
    }

    /// <summary>
    /// Stops the WSL2 VM entirely, then restarts dockerd and waits for it to become responsive.
    /// Use when `docker info` is stuck.
    /// </summary>
    public async Task<bool> RecoverDockerDaemonAsync(string? distro = null, CancellationToken ct = default)
    {
        distro ??= ActiveDistro;
        var opDistro = distro;
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.RecoverDockerDaemon", async activity =>
        {
            activity?.SetTag("wsl.distro", opDistro);
            Core.TracingUtility.AddEvent("docker.recovery.started");
            OnProgress?.Invoke("Shutting down WSL for recovery");

            try
            {
                // `wsl --shutdown` stops every running distro and the WSL2 VM, not just opDistro.
                // Its exit code is ignored.
                await Cli.Wrap("wsl")
                    .WithArguments(["--shutdown"])
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(ct);
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception) { /* best effort — proceed to restart */ }

            OnProgress?.Invoke("Waiting for WSL to shut down");
            // This is a fixed 3 s pause before the distro is started again by the next wsl call.
            try { await Task.Delay(3000, ct); }
            catch (OperationCanceledException) { return false; }

            OnProgress?.Invoke("Restarting Docker daemon");
            if (!await StartDockerDaemonAsync(distro, ct))
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("docker.recovery.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError
                });
                return false;
            }
            var result = await WaitForDockerDaemonReadyAsync(ct, distro);
            if (result)
            {
                Core.TracingUtility.AddEvent("docker.recovery.completed");
            }
            else
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("docker.recovery.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError
                });
            }
            return result;
        });
    }

    /// <summary>
    /// Removes Docker packages and re-installs them, keeping the WSL distro intact.
    /// Repairs broken packages without losing WSL.
    /// </summary>
    public async Task<bool> ReinstallDockerAsync(string? distro = null, CancellationToken ct = default)
    {
        distro ??= ActiveDistro;
        var opDistro = distro;
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.ReinstallDocker", async activity =>
        {
            activity?.SetTag("wsl.distro", opDistro);
            Core.TracingUtility.AddEvent("docker.reinstall.started");
            OnProgress?.Invoke("Removing Docker");

            try
            {
                // Each package is removed on its own, so a name that the package sources do not
                // know fails alone. `;` makes autoremove run even when a remove fails. Stderr is
                // discarded and the exit code is not read.
                await Cli.Wrap("wsl")
                    .WithArguments(["-d", opDistro, "-u", "root", "--",
                        "bash", "-c", "export DEBIAN_FRONTEND=noninteractive; for p in docker.io docker-ce docker-ce-cli containerd.io; do apt-get remove -y $p 2>/dev/null; done; apt-get autoremove -y 2>/dev/null"])
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(ct);
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception) { /* proceed */ }

            // Unlike the other cancellation paths, this throws OperationCanceledException out of
            // the traced operation instead of returning false.
            ct.ThrowIfCancellationRequested();
            OnProgress?.Invoke("Installing Docker");

            if (!await InstallDockerCeInWslAsync(distro, ct))
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                return false;
            }
            OnProgress?.Invoke("Starting Docker daemon");
            if (!await StartDockerDaemonAsync(distro, ct))
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                return false;
            }
            var result = await WaitForDockerDaemonReadyAsync(ct, distro);
            if (result)
            {
                Core.TracingUtility.AddEvent("docker.reinstall.completed");
            }
            else
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
            }
            return result;
        });
    }

    /// <summary>
    /// Destructively removes the launcher's WSL distro, re-installs it, pins root as
    /// default user, and reinstalls Docker. Repairs corrupt WSL userspace / VHD.
    /// </summary>
    public async Task<bool> ResetDistroAsync(string? distro = null, CancellationToken ct = default)
    {
        distro ??= ActiveDistro;
        var opDistro = distro;
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.ResetDistro", async activity =>
        {
            activity?.SetTag("wsl.distro", opDistro);
            Core.TracingUtility.AddEvent("wsl.distro_reset.started");
            OnProgress?.Invoke($"Unregistering {opDistro}");
            try
            {
                // This deletes the distro and all its data. The exit code is ignored, so a distro
                // that is not registered still goes on to a fresh install.
                await Cli.Wrap("wsl")
                    .WithArguments(["--unregister", opDistro])
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(ct);
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception) { /* distro may not exist yet — proceed */ }

            // This throws on cancellation instead of returning false.
            ct.ThrowIfCancellationRequested();
            OnProgress?.Invoke($"Reinstalling {opDistro}");
            if (!await InstallDistroAsync(opDistro, ct))
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                return false;
            }

            // A changed wsl.conf terminates the distro, so this has to run before Docker is
            // started; otherwise the daemon started just after would be killed. Its result is
            // ignored: a failure here does not stop the reset.
            await EnsureRootDefaultUserAsync(opDistro, ct);

            OnProgress?.Invoke("Installing Docker");
            if (!await InstallDockerCeInWslAsync(opDistro, ct))
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                return false;
            }
            OnProgress?.Invoke("Starting Docker daemon");
            if (!await StartDockerDaemonAsync(opDistro, ct))
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                return false;
            }
            var result = await WaitForDockerDaemonReadyAsync(ct, opDistro);
            if (result)
            {
                Core.TracingUtility.AddEvent("wsl.distro_reset.completed");
            }
            else
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
            }
            return result;
        });
    }

    // ---------- Private helpers for daemon-ready polling ----------

    /// <summary>
    /// Polls the distro until Docker is actually responsive (`docker info`).
    /// `service docker start` can return before the daemon is accepting API calls.
    /// </summary>
    private async Task<bool> WaitForDockerDaemonReadyAsync(CancellationToken ct, string? distro = null)
    {
        distro ??= ActiveDistro;
        // Up to 10 attempts, each with a `docker info` bounded at 10 s and followed by a 2 s
        // pause. The worst case is 10 × (10 + 2) = 120 s.
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.WaitForDockerDaemonReady", async activity =>
        {
            // Uses the shorter per-poll info timeout while the daemon may still be booting.
            activity?.SetTag("wsl.distro", distro);
            Core.TracingUtility.AddEvent("docker.wait_ready.started");
            OnProgress?.Invoke("Waiting for Docker daemon");
            // Up to 10 attempts, 2s apart.
            for (int i = 0; i < 10 && !ct.IsCancellationRequested; i++)
            {
                activity?.SetTag("docker.wait_attempt", i + 1);
                // This probes the distro the caller works on (ActiveDistro when none is given).
                if (await IsDockerInstalledInWslAsync(distro, ct, TimeoutDockerInfoPoll))
                {
                    LastError = "";
                    activity?.SetTag("docker.daemon_ready", true);
                    Core.TracingUtility.AddEvent("docker.wait_ready.completed");
                    return true;
                }
                // The pause also follows the last failed attempt.
                try { await Task.Delay(2000, ct); }
                catch (OperationCanceledException)
                {
                    LastError = "Operation cancelled.";
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                    Core.TracingUtility.AddEvent("docker.wait_ready.failed", new Dictionary<string, object?> { ["error"] = LastError });
                    return false;
                }
            }
            LastError = "Docker daemon did not become responsive in time. Check WSL Docker logs.";
            activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
            activity?.SetTag("docker.daemon_ready", false);
            Core.TracingUtility.AddEvent("docker.wait_ready.failed", new Dictionary<string, object?>
            {
                ["error"] = LastError
            });
            return false;
        });
    }

    /// <summary>
    /// Pins the distro's default WSL user to root via /etc/wsl.conf. No-op once a
    /// `default=root` line exists; on change, terminates the distro so the setting applies
    /// to the next session. Best-effort: failure is only traced.
    /// </summary>
    public async Task<bool> EnsureRootDefaultUserAsync(string distro, CancellationToken ct)
    {
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.EnsureRootDefaultUser", async activity =>
        {
            activity?.SetTag("wsl.distro", distro);
            try
            {
                // The grep matches a `default = root` line anywhere in the file, with any spacing,
                // and a missing file counts as no match. The printf appends a new [user] section
                // at the end of the file.
                var result = await Cli.Wrap("wsl")
                    .WithArguments(["-d", distro, "-u", "root", "--", "bash", "-lc",
                    "if ! grep -qE '^\\s*default\\s*=\\s*root' /etc/wsl.conf 2>/dev/null; then" +
                    "   printf '[user]\\ndefault=root\\n' >> /etc/wsl.conf && echo CHANGED; fi"])
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(ct);
                // Exit codes are not read; only the CHANGED marker, printed after a successful
                // append, decides whether the distro is terminated.
                bool changed = result.StandardOutput?.Contains("CHANGED") == true;
                activity?.SetTag("wsl.conf.changed", changed);

                if (changed)
                {
                    Core.TracingUtility.AddEvent("wsl.conf.default_user_pinned");
                    // A changed wsl.conf only takes effect on the next session, so terminate the distro.
                    await Cli.Wrap("wsl")
                        .WithArguments(["--terminate", distro])
                        .WithValidation(CommandResultValidation.None)
                        .ExecuteBufferedAsync(ct);
                }
                // This returns true whenever both commands ran, whatever their exit codes.
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex)
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, ex.Message);
                Core.TracingUtility.AddEvent("wsl.conf.default_user_pin_failed", new Dictionary<string, object?>
                {
                    ["error"] = ex.Message,
                    ["exception.type"] = ex.GetType().Name
                });
                return false;
            }
        });
    }

    /// <summary>
    /// `sc query vmcompute` exits 0 when the Hyper-V host compute service is registered.
    /// It does not touch wsl.exe or boot a distro.
    /// </summary>
    private async Task<bool> ProbeVmpFeatureActiveAsync(CancellationToken ct)
    {
        try
        {
            // This reuses the `wsl --status` timeout.
            using var timeoutCts = LinkTimeout(ct, TimeoutWslStatus);
            var vmpResult = await Cli.Wrap("sc")
                .WithArguments(["query", "vmcompute"])
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync(timeoutCts.Token);
            // Any exception, including the 30 s timeout, counts as not active.
            return vmpResult.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    // ---------- Public orchestration ----------

    /// <summary>
    /// Ensures WSL2 and the launcher's Ubuntu distro are ready, then Docker inside that distro,
    /// then starts the daemon and returns true only once `docker info` responds.
    /// When WSL2 is not ready it runs the install and returns false, with RebootRequired set
    /// if the install succeeded and a restart is needed.
    /// </summary>
    public async Task<bool> EnsureWsl2AndDockerAsync(CancellationToken ct = default)
    {
        return await Core.TracingUtility.TraceOperationAsync("Wsl2Service.EnsureWsl2AndDocker", async activity =>
        {
            activity?.SetTag("wsl.distro", ActiveDistro);
            Core.TracingUtility.AddEvent("wsl.ensure.started");
            // These are reset on every call so that values from an earlier run are not reported
            // again.
            RebootRequired = false;
            LastError = "";

            OnProgress?.Invoke("Checking WSL2 status");
            // Any readiness failure, including a timeout or a distro that does not boot, leads to
            // the install path.
            if (!await IsWsl2ReadyAsync(ct))
            {
                // A check that was cancelled is no reason to install.
                if (ct.IsCancellationRequested)
                {
                    LastError = "Operation cancelled.";
                    return false;
                }
                // Whether the virtualization host service was already present decides
                // which restart message the user sees.
                bool vmpActiveBefore = await ProbeVmpFeatureActiveAsync(ct);
                activity?.SetTag("wsl.install.vmp_active_before", vmpActiveBefore);
                OnProgress?.Invoke("Installing WSL2 and Ubuntu");
                // A successful install still makes this method return false: the caller must
                // restart before anything else can proceed. If the install fails,
                // InstallWsl2Async's LastError is kept and RebootRequired stays false.
                if (await InstallWsl2Async(ct))
                {
                    RebootRequired = true;
                    LastError = vmpActiveBefore
                        ? "WSL2 and Ubuntu were installed. A restart is required to activate them. Click 'Restart now' to restart your computer."
                        : "Windows virtualization features were enabled. A restart is required before WSL2 can finish installing. Click 'Restart now' to restart your computer.";
                    Core.TracingUtility.AddEvent("wsl.install.phase", new Dictionary<string, object?>
                    {
                        ["phase"] = vmpActiveBefore
                            ? "needs_distro_activation"
                            : "needs_features_activation"
                    });
                }

                activity?.SetTag("reboot_required", RebootRequired);
                // The fallback text covers a readiness failure that left LastError empty.
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error,
                    string.IsNullOrEmpty(LastError) ? "WSL2 not available" : LastError);
                Core.TracingUtility.AddEvent("wsl.ensure.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError,
                    ["reboot_required"] = RebootRequired
                });
                return false;
            }

            // This runs before any Docker step for the same reason: a wsl.conf change terminates
            // the distro and would stop a daemon started earlier. It also makes root the default
            // user that the later `docker info` runs as.
            await EnsureRootDefaultUserAsync(ActiveDistro, ct);

            OnProgress?.Invoke("Checking Docker in WSL");
            // `docker info` also fails when the packages exist but the daemon is stopped, so this
            // branch can re-run the apt install on a system that already has Docker.
            if (!await IsDockerInstalledInWslAsync(ActiveDistro, ct))
            {
                OnProgress?.Invoke("Installing Docker in WSL");
                if (!await InstallDockerCeInWslAsync(ActiveDistro, ct))
                {
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                    Core.TracingUtility.AddEvent("wsl.ensure.failed", new Dictionary<string, object?>
                    {
                        ["error"] = LastError,
                        ["phase"] = "install_docker"
                    });
                    return false;
                }
                OnProgress?.Invoke("Starting Docker daemon");
                if (!await StartDockerDaemonAsync(ActiveDistro, ct))
                {
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                    Core.TracingUtility.AddEvent("wsl.ensure.failed", new Dictionary<string, object?>
                    {
                        ["error"] = LastError,
                        ["phase"] = "start_docker_after_install"
                    });
                    return false;
                }
                // `service docker start` can return before the API answers, so readiness is
                // confirmed by polling.
                bool installReady = await WaitForDockerDaemonReadyAsync(ct);
                if (!installReady)
                {
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                    Core.TracingUtility.AddEvent("wsl.ensure.failed", new Dictionary<string, object?>
                    {
                        ["error"] = LastError,
                        ["phase"] = "wait_docker_after_install"
                    });
                }
                else
                {
                    Core.TracingUtility.AddEvent("wsl.ensure.completed");
                }
                return installReady;
            }

            // This path is reached only after `docker info` already answered, yet the daemon start
            // and the ready poll still run.
            OnProgress?.Invoke("Starting Docker daemon");
            if (!await StartDockerDaemonAsync(ActiveDistro, ct))
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("wsl.ensure.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError,
                    ["phase"] = "start_docker"
                });
                return false;
            }
            bool dockerReady = await WaitForDockerDaemonReadyAsync(ct);
            if (!dockerReady)
            {
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, LastError);
                Core.TracingUtility.AddEvent("wsl.ensure.failed", new Dictionary<string, object?>
                {
                    ["error"] = LastError,
                    ["phase"] = "wait_docker"
                });
            }
            else
            {
                Core.TracingUtility.AddEvent("wsl.ensure.completed");
            }
            return dockerReady;
        });
    }
}
