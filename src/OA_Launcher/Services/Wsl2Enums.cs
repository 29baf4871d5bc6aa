/*
 * Declares two plain enums: recovery choices, and the possible results of a wait.
 */
using System.Threading;

namespace OA_Launcher.Services;

public enum RecoveryAction
{
    ReinstallDocker,
    ResetWslEnvironment,
    Cancel
}

public enum WslWaitResult
{
    Ready,
    ServiceNotResponding,
    Timeout,
    Cancelled
}
