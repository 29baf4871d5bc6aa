/*
 * Severity levels Info, Warning and Error, with underlying values 0, 1 and 2.
 */
namespace OA_Launcher.Services;

public enum LogLevel
{
    Info,
    Warning,
    Error
}
