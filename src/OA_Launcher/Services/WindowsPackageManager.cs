using System;
using System.Threading;
using System.Threading.Tasks;

namespace OA_Launcher.Services;

public class RecoveryRequestEventArgs : EventArgs
{
    public string Message { get; set; } = "";
    public TaskCompletionSource<RecoveryAction> ResponseSource { get; set; } = new TaskCompletionSource<RecoveryAction>();
}

/// <summary>
/// Windows package manager — WSL2 provisioning instead of Docker Desktop.
/// </summary>
public class WindowsPackageManager
{
    private readonly Wsl2Service _wsl2Service;
    private readonly CommandService _commandService;

    public WindowsPackageManager(CommandService commandService)
    {
        _commandService = commandService;
        _wsl2Service = new Wsl2Service();
    }

    /// <summary>
    /// Whether a reboot is needed.
    /// </summary>
    public bool RebootRequired => _wsl2Service.RebootRequired;

    /// <summary>
    /// Last error message from Wsl2Service.
    /// </summary>
    public string? LastError => _wsl2Service.LastError;

    /// <summary>
    /// Checks if Docker is available in the WSL2 distro.
    /// </summary>
    public async Task<bool> IsDockerAvailableAsync()
    {
        return await _wsl2Service.IsDockerInstalledInWslAsync(null, default);
    }

    /// <summary>
    /// Ensures WSL2 and Docker are ready.
    /// </summary>
    public async Task<bool> EnsureDockerAsync(Action<string>? onProgress = null, CancellationToken ct = default)
    {
        // The progress callback is stored on the shared Wsl2Service, so it is attached only for
        // this call and cleared in finally, even on failure or cancellation, so later calls never
        // report to this caller's callback.
        _wsl2Service.OnProgress = onProgress;
        try
        {
            return await _wsl2Service.EnsureWsl2AndDockerAsync(ct);
        }
        finally
        {
            _wsl2Service.OnProgress = null;
        }
    }

    /// <summary>
    /// Runs a Docker command inside the WSL2 distro.
    /// </summary>
    public async Task<CommandResult> RunDockerAsync(string arguments)
    {
        // Goes through the traced variant, so each call opens an activity and records start and
        // result events.
        return await WindowsPlatformService.RunWslDockerAsync(arguments);
    }
}
