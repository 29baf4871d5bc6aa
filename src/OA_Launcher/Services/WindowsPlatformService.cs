/*
 * Runs Windows-side launcher tasks: it builds per-user folder paths under LocalApplicationData,
 * checks for commands with `where`, runs elevated scripts, and sends Docker calls through `wsl -d
 * <distro> -- docker`. The distro name is read from Wsl2Service.ActiveDistro each time a command
 * is built. Three static runners share one command shape and turn the CliWrap result into a
 * CommandResult. When they catch an exception they return ExitCode -1 instead of rethrowing. The
 * traced runner records an activity with tags, the silent one adds events only on failure, and the
 * streaming one passes each line to a callback and can be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using CliWrap.Buffered;

namespace OA_Launcher.Services;

/// <summary>
/// Windows platform implementation — uses WSL2 + Docker instead of Docker Desktop.
/// </summary>
public class WindowsPlatformService : IPlatformService
{
    /// <summary>
    /// The WSL2 distro we manage. Resolved from Wsl2Service.ActiveDistro
    /// so it always matches whatever distro is actually present on this machine.
    /// </summary>
    private static string TargetDistro => Wsl2Service.ActiveDistro;

    /// <summary>
    /// The install folder sits under the "Programs" subfolder of LocalApplicationData. Data and
    /// binaries are kept apart from it, under a separate "PELDETEC" root.
    /// </summary>
    public string GetAppInstallPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "PELDETEC-Launcher"
        );
    }

    /// <summary>
    /// The app storage path is nested three levels under the PELDETEC root: PELDETEC, appstore,
    /// AppStorage.
    /// </summary>
    public string GetAppDataPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PELDETEC",
            "appstore",
            "AppStorage"
        );
    }

    public string GetBinPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PELDETEC",
            "bin"
        );
    }

    public async Task<bool> CommandExistsAsync(string cmd)
    {
        try
        {
            // `where` exits with 0 only when it finds the name. Validation is disabled so that a
            // non-zero exit returns a result instead of throwing.
            var result = await Cli.Wrap("where")
                .WithArguments(cmd)
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync();

            return result.ExitCode == 0;
        }
        catch
        {
            // If `where` itself cannot be started, the command is reported as missing rather than
            // raising an error.
            return false;
        }
    }

    public async Task ElevateAndRunAsync(string script)
    {
        // UseShellExecute must be true for the "runas" verb to show the elevation prompt. The
        // script is appended to "cmd.exe /c" unquoted, so the whole string becomes cmd's command
        // line. No output is captured.
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c " + script,
            UseShellExecute = true,
            Verb = "runas"
        };

        using var process = Process.Start(psi);
        // Process.Start can return null, and then the method returns without waiting. Exceptions
        // from Process.Start, such as the user declining elevation, are not caught and reach the
        // caller.
        if (process != null)
        {
            await process.WaitForExitAsync();
        }
    }

    public Task SetExecutablePermissionsAsync(string path)
    {
        // No-op on Windows
        return Task.CompletedTask;
    }

    public string GetDockerCommand()
    {
        // Returns only a command prefix; callers append the Docker arguments themselves. The
        // distro name is resolved at the moment of the call.
        return $"wsl -d {TargetDistro} -- docker";
    }

    /// <summary>
    /// Blocks the calling thread until `docker info` finishes. Here the arguments are passed as an
    /// array, so CliWrap quotes each one separately.
    /// </summary>
    public bool IsDockerRuntimeAvailable()
    {
        try
        {
            // Run `docker info` — a zero exit code means Docker in WSL2 is healthy.
            var exeResult = Cli.Wrap("wsl")
                .WithArguments(new[] { "-d", TargetDistro, "--", "docker", "info" })
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync();

            // Success depends only on the exit code. A start failure or any other exception falls
            // through to false.
            return exeResult.GetAwaiter().GetResult().ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A fresh Wsl2Service is created on each call. Its progress callback, RebootRequired and
    /// LastError are therefore not visible to callers of this method, and the work cannot be
    /// cancelled.
    /// </summary>
    public async Task<bool> EnsureRuntimeAsync()
    {
        // Windows container runtime is provisioned by Wsl2Service
        var wsl2Service = new Wsl2Service();
        return await wsl2Service.EnsureWsl2AndDockerAsync(CancellationToken.None);
    }

    /// <summary>
    /// Runs a Docker command inside the WSL2 distro from the Windows host.
    /// </summary>
    public static async Task<CommandResult> RunWslDockerAsync(string arguments)
    {
        // The activity may be null, so every tag call uses `?.`. Tags are skipped whenever no
        // activity is present.
        return await TracingUtility.TraceOperationAsync("WindowsPlatformService.RunWslDocker", async activity =>
        {
            activity?.SetTag("wsl.docker.arguments", arguments);
            activity?.SetTag("wsl.docker.command", $"wsl -d {TargetDistro} -- docker {arguments}");

            TracingUtility.AddEvent("wsl.docker.command.started", new Dictionary<string, object?>
            {
                ["arguments"] = arguments
            });

            try
            {
                // The arguments string is inserted verbatim after "docker". Callers must quote any
                // argument that contains spaces themselves.
                var result = await Cli.Wrap("wsl")
                    .WithArguments($"-d {TargetDistro} -- docker {arguments}")
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync();

                // Success means exit code 0. Output and Error hold the full buffered stdout and
                // stderr text.
                var commandResult = new CommandResult
                {
                    Success = result.ExitCode == 0,
                    Output = result.StandardOutput,
                    Error = result.StandardError,
                    ExitCode = result.ExitCode
                };

                activity?.SetTag("wsl.docker.exit_code", result.ExitCode);
                activity?.SetTag("wsl.docker.success", commandResult.Success);
                activity?.SetTag("wsl.docker.output_length", result.StandardOutput.Length);
                activity?.SetTag("wsl.docker.error_length", result.StandardError.Length);

                // A successful run logs only the output length. A failed run records both streams
                // in full.
                if (commandResult.Success)
                {
                    TracingUtility.AddEvent("wsl.docker.command.completed", new Dictionary<string, object?>
                    {
                        ["exit_code"] = result.ExitCode,
                        ["output_length"] = commandResult.Output.Length
                    });
                }
                else
                {
                    TracingUtility.AddEvent("wsl.docker.command.failed", new Dictionary<string, object?>
                    {
                        ["exit_code"] = result.ExitCode,
                        ["error"] = commandResult.Error,
                        ["output"] = commandResult.Output
                    });
                    // If stderr is blank the status falls back to the exit code. For example, exit
                    // 125 with empty stderr gives the status "exit 125".
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error,
                        string.IsNullOrWhiteSpace(commandResult.Error)
                            ? $"exit {result.ExitCode}"
                            : commandResult.Error);
                }

                return commandResult;
            }
            catch (Exception ex)
            {
                TracingUtility.AddEvent("wsl.docker.command.exception", new Dictionary<string, object?>
                {
                    ["exception.type"] = ex.GetType().Name,
                    ["exception.message"] = ex.Message
                });
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, ex.Message);

                // An exception means the process did not produce a usable result. ExitCode -1 and
                // the exception message stand in for process output.
                return new CommandResult
                {
                    Success = false,
                    Error = ex.Message,
                    ExitCode = -1
                };
            }
        });
    }

    /// <summary>
    /// Runs a Docker command inside the WSL2 distro without tracing — for internal/help queries
    /// that should not pollute the OTel export pipe.
    /// </summary>
    public static async Task<CommandResult> RunWslDockerSilentAsync(string arguments)
    {
        // No activity is opened here. Failures are still recorded as events, and each one carries
        // the arguments because no tag holds them.
        try
        {
            var result = await Cli.Wrap("wsl")
                .WithArguments($"-d {TargetDistro} -- docker {arguments}")
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync();

            // The result is built the same way as in RunWslDockerAsync, so callers can use the two
            // runners interchangeably.
            var commandResult = new CommandResult
            {
                Success = result.ExitCode == 0,
                Output = result.StandardOutput,
                Error = result.StandardError,
                ExitCode = result.ExitCode
            };

            if (!commandResult.Success)
            {
                TracingUtility.AddEvent("wsl.docker.silent.failed", new Dictionary<string, object?>
                {
                    ["arguments"] = arguments,
                    ["exit_code"] = result.ExitCode,
                    ["error"] = result.StandardError
                });
            }

            return commandResult;
        }
        catch (Exception ex)
        {
            TracingUtility.AddEvent("wsl.docker.silent.exception", new Dictionary<string, object?>
            {
                ["arguments"] = arguments,
                ["exception.type"] = ex.GetType().Name,
                ["exception.message"] = ex.Message
            });
            return new CommandResult
            {
                Success = false,
                Error = ex.Message,
                ExitCode = -1
            };
        }
    }

    /// <summary>
    /// Runs a Docker command inside the WSL2 distro, streaming output lines via callback.
    /// The callback receives lines as they arrive — suitable for real-time UI progress updates.
    /// </summary>
    public static async Task<CommandResult> RunWslDockerWithStreamingAsync(
        string arguments,
        Action<string>? onOutputLine,
        CancellationToken cancellationToken = default)
    {
        return await TracingUtility.TraceOperationAsync("WindowsPlatformService.RunWslDockerStreaming", async activity =>
        {
            activity?.SetTag("wsl.docker.arguments", arguments);
            activity?.SetTag("wsl.docker.command", $"wsl -d {TargetDistro} -- docker {arguments}");

            TracingUtility.AddEvent("wsl.docker.streaming.started", new Dictionary<string, object?>
            {
                ["arguments"] = arguments
            });

            // The builders collect lines for the final result. They exist before the try block so
            // the catch blocks can return whatever output arrived before a failure.
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();

            try
            {
                // ExecuteAsync is not buffered, so output is available only through the two pipe
                // delegates. Cancelling the token stops the command and surfaces as
                // OperationCanceledException.
                var result = await Cli.Wrap("wsl")
                    .WithArguments($"-d {TargetDistro} -- docker {arguments}")
                    .WithStandardOutputPipe(PipeTarget.ToDelegate(line =>
                    {
                        // The pipe delegate receives lines without terminators. AppendLine puts
                        // the newlines back in the collected text.
                        stdout.AppendLine(line);
                        onOutputLine?.Invoke(line);
                    }))
                    .WithStandardErrorPipe(PipeTarget.ToDelegate(line =>
                    {
                        stderr.AppendLine(line);
                        // Stderr lines go to the same callback as stdout, so the caller cannot
                        // tell the streams apart. Each stream is still kept separately in the
                        // result.
                        onOutputLine?.Invoke(line);
                    }))
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteAsync(cancellationToken);

                var commandResult = new CommandResult
                {
                    Success = result.ExitCode == 0,
                    Output = stdout.ToString(),
                    Error = stderr.ToString(),
                    ExitCode = result.ExitCode
                };

                activity?.SetTag("wsl.docker.exit_code", result.ExitCode);
                activity?.SetTag("wsl.docker.success", commandResult.Success);

                if (commandResult.Success)
                {
                    TracingUtility.AddEvent("wsl.docker.streaming.completed", new Dictionary<string, object?>
                    {
                        ["exit_code"] = result.ExitCode,
                        ["output_length"] = commandResult.Output.Length
                    });
                }
                else
                {
                    // Unlike the non-streaming failure event, this one carries only stderr and not
                    // the collected stdout.
                    TracingUtility.AddEvent("wsl.docker.streaming.failed", new Dictionary<string, object?>
                    {
                        ["exit_code"] = result.ExitCode,
                        ["error"] = commandResult.Error
                    });
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error,
                        string.IsNullOrWhiteSpace(commandResult.Error)
                            ? $"exit {result.ExitCode}"
                            : commandResult.Error);
                }

                return commandResult;
            }
            catch (OperationCanceledException)
            {
                TracingUtility.AddEvent("wsl.docker.streaming.cancelled", new Dictionary<string, object?>());
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, "Operation cancelled");

                // The Error is the fixed text "Operation cancelled"; any stderr collected so far
                // is dropped. The stdout received before cancellation is kept.
                return new CommandResult
                {
                    Success = false,
                    Error = "Operation cancelled",
                    Output = stdout.ToString(),
                    ExitCode = -1
                };
            }
            catch (Exception ex)
            {
                TracingUtility.AddEvent("wsl.docker.streaming.exception", new Dictionary<string, object?>
                {
                    ["exception.type"] = ex.GetType().Name,
                    ["exception.message"] = ex.Message
                });
                activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, ex.Message);

                // Partial stdout is returned alongside the exception message, so the caller can
                // see how far the command got.
                return new CommandResult
                {
                    Success = false,
                    Error = ex.Message,
                    Output = stdout.ToString(),
                    ExitCode = -1
                };
            }
        });
    }
}
