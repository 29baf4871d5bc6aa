/*
 * Runs external programs through CliWrap and reduces each run to a CommandResult, where exit code
 * -1 stands for a run that threw instead of finishing. RunCommandAsync, RunDockerCommandAsync and
 * CommandExistsAsync wrap the run in a TracingUtility operation that records tags and events.
 * Arguments matched by the status-check filter go through RunCommandSilentAsync with no tracing at
 * all. RunDockerCommandAsync and CommandExistsAsync both delegate to RunCommandAsync, so one call
 * can produce nested trace operations. RunCommandWithStreamingAsync forwards each output line to a
 * callback as it arrives and also collects the full text. The class keeps no state between calls.
 */
using CliWrap;
using CliWrap.Buffered;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OA_Launcher.Services
{
    /// <summary>
    /// Service for executing command-line operations using CliWrap.
    /// </summary>
    public class CommandService
    {
        /// <summary>
        /// Runs a command and returns the result.
        /// </summary>
        public async Task<CommandResult> RunCommandAsync(string command, string arguments, CancellationToken cancellationToken = default)
        {
            // Skip tracing for status check commands to reduce noise
            if (IsStatusCheckCommand(arguments))
            {
                // The filter matches by substring. "ps" together with "--format" qualifies,
                // because "--format" itself contains "-f". Any argument string containing
                // "--version", "info", "status" or the literal "-f 'PELDETEC-App.app'" also
                // qualifies. For example, "ps -a --format {{.Names}}" runs here with no tracing
                // but returns the same result shape as the traced path.
                return await RunCommandSilentAsync(command, arguments, cancellationToken);
            }
            
            // The lambda's return value becomes this method's result. The tag calls use ?. because
            // the activity handed in may be null.
            return await TracingUtility.TraceOperationAsync("CommandService.RunCommand", async (activity) =>
            {
                activity?.SetTag("command.name", command);
                activity?.SetTag("command.arguments", arguments);
                activity?.SetTag("command.full", $"{command} {arguments}");
                
                TracingUtility.AddEvent("command.execution.started", new Dictionary<string, object>
                {
                    ["command"] = command,
                    ["arguments"] = arguments
                });
                
                try
                {
                    // CommandResultValidation.None stops CliWrap from throwing on a nonzero exit
                    // code, so a failed run comes back as a result with Success false. Buffered
                    // execution holds all of stdout and stderr in memory until the process exits.
                    var result = await Cli.Wrap(command)
                        .WithArguments(arguments)
                        .WithValidation(CommandResultValidation.None)
                        .ExecuteBufferedAsync(cancellationToken);

                    var cmdResult = new CommandResult
                    {
                        Success = result.ExitCode == 0,
                        Output = result.StandardOutput,
                        Error = result.StandardError,
                        ExitCode = result.ExitCode
                    };
                    
                    activity?.SetTag("command.exit_code", result.ExitCode);
                    activity?.SetTag("command.success", cmdResult.Success);
                    activity?.SetTag("command.output_length", result.StandardOutput.Length);
                    activity?.SetTag("command.error_length", result.StandardError.Length);
                    
                    if (cmdResult.Success)
                    {
                        // Outputs longer than 100 characters are cut to the first 100 plus "...".
                        // A 250-character output is logged as a 103-character preview, while
                        // output_length still reports 250.
                        TracingUtility.AddEvent("command.execution.completed", new Dictionary<string, object>
                        {
                            ["exit_code"] = result.ExitCode,
                            ["output_length"] = result.StandardOutput.Length,
                            ["output_preview"] = result.StandardOutput.Length > 100 
                                ? result.StandardOutput.Substring(0, 100) + "..." 
                                : result.StandardOutput
                        });
                    }
                    else
                    {
                        // On a nonzero exit, full stdout and stderr go into the event untruncated,
                        // unlike the success preview.
                        TracingUtility.AddEvent("command.execution.failed", new Dictionary<string, object>
                        {
                            ["exit_code"] = result.ExitCode,
                            ["error"] = result.StandardError,
                            ["output"] = result.StandardOutput
                        });
                        activity?.SetStatus(ActivityStatusCode.Error, $"Command failed with exit code {result.ExitCode}");
                    }
                    
                    return cmdResult;
                }
                catch (Exception ex)
                {
                    // Every exception is caught here, including cancellation through the token and
                    // a program that cannot be started, so none reaches the caller. The caller
                    // gets Success false, ExitCode -1, the exception message as Error, and an
                    // empty Output.
                    TracingUtility.AddEvent("command.execution.exception", new Dictionary<string, object>
                    {
                        ["exception.type"] = ex.GetType().Name,
                        ["exception.message"] = ex.Message
                    });
                    
                    var errorResult = new CommandResult
                    {
                        Success = false,
                        Error = ex.Message,
                        ExitCode = -1
                    };
                    
                    activity?.SetTag("command.exit_code", -1);
                    activity?.SetTag("command.success", false);
                    activity?.SetTag("exception.type", ex.GetType().Name);
                    
                    return errorResult;
                }
            }, new Dictionary<string, object>
            {
                ["command.type"] = "general"
            });
        }

        /// <summary>
        /// Checks if a command exists in the system PATH.
        /// </summary>
        public async Task<bool> CommandExistsAsync(string command)
        {
            return await TracingUtility.TraceOperationAsync("CommandService.CommandExists", async (activity) =>
            {
                activity?.SetTag("command.name", command);
                
                try
                {
                    // "where" on Windows and "which" elsewhere exit with 0 when the named program
                    // is found on PATH; a nonzero exit is read as not found.
                    var checkCommand = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "where" : "which";
                    // The program name is passed as the arguments here, so the status-check filter
                    // is applied to it. A name containing "info" or "status" is looked up without
                    // tracing; any other name opens a nested RunCommand operation inside this one.
                    var result = await RunCommandAsync(checkCommand, command);
                    
                    activity?.SetTag("command.exists", result.Success);
                    activity?.SetTag("command.check_type", checkCommand);
                    
                    TracingUtility.AddEvent("command.existence.checked", new Dictionary<string, object>
                    {
                        ["command"] = command,
                        ["exists"] = result.Success,
                        ["output"] = result.Output
                    });
                    
                    return result.Success;
                }
                catch (Exception ex)
                {
                    // RunCommandAsync already turns execution errors into a failed result, so a
                    // lookup that cannot run normally returns false through result.Success. This
                    // branch also answers false.
                    activity?.SetTag("command.exists", false);
                    TracingUtility.AddEvent("command.existence.check_failed", new Dictionary<string, object>
                    {
                        ["command"] = command,
                        ["error"] = ex.Message
                    });
                    return false;
                }
            }, new Dictionary<string, object>
            {
                ["command.type"] = "existence_check"
            });
        }

        /// <summary>
        /// Runs a Docker command.
        /// </summary>
        public async Task<CommandResult> RunDockerCommandAsync(string arguments, CancellationToken cancellationToken = default)
        {
            // Skip tracing for status check commands to reduce noise
            if (IsStatusCheckCommand(arguments))
            {
                // This is the same filter as in RunCommandAsync, so "info", "--version" and "ps …
                // --format …" docker calls skip tracing.
                return await RunCommandSilentAsync("docker", arguments, cancellationToken);
            }
            
            return await TracingUtility.TraceOperationAsync("CommandService.RunDockerCommand", async (activity) =>
            {
                activity?.SetTag("command.name", "docker");
                activity?.SetTag("docker.arguments", arguments);
                activity?.SetTag("command.type", "docker");
                
                TracingUtility.AddEvent("docker.command.started", new Dictionary<string, object>
                {
                    ["arguments"] = arguments
                });
                
                // These arguments have already failed the same filter, so RunCommandAsync takes
                // its traced path too. Each docker call therefore yields a RunDockerCommand
                // operation wrapping a RunCommand operation, each with its own started and
                // completed or failed events.
                var result = await RunCommandAsync("docker", arguments, cancellationToken);
                
                if (result.Success)
                {
                    TracingUtility.AddEvent("docker.command.completed", new Dictionary<string, object>
                    {
                        ["exit_code"] = result.ExitCode,
                        ["output_length"] = result.Output.Length
                    });
                }
                else
                {
                    TracingUtility.AddEvent("docker.command.failed", new Dictionary<string, object>
                    {
                        ["exit_code"] = result.ExitCode,
                        ["error"] = result.Error,
                        ["output"] = result.Output
                    });
                }
                
                return result;
            }, new Dictionary<string, object>
            {
                ["command.type"] = "docker"
            });
        }
        
        /// <summary>
        /// Runs a Docker command without tracing (for frequent status checks).
        /// </summary>
        public async Task<CommandResult> RunCommandSilentAsync(string command, string arguments, CancellationToken cancellationToken = default)
        {
            // Execution and result mapping match the traced path but record no tags or events.
            // Cancellation and other exceptions still become an ExitCode -1 result instead of
            // being thrown.
            try
            {
                var result = await Cli.Wrap(command)
                    .WithArguments(arguments)
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(cancellationToken);

                return new CommandResult
                {
                    Success = result.ExitCode == 0,
                    Output = result.StandardOutput,
                    Error = result.StandardError,
                    ExitCode = result.ExitCode
                };
            }
            catch (Exception ex)
            {
                return new CommandResult
                {
                    Success = false,
                    Error = ex.Message,
                    ExitCode = -1
                };
            }
        }

        /// <summary>
        /// Runs a command and streams output line by line (for progress tracking).
        /// Useful for commands like docker pull that output progress.
        /// </summary>
        public async Task<CommandResult> RunCommandWithStreamingAsync(
            string command, 
            string arguments, 
            Action<string>? onOutputLine,
            CancellationToken cancellationToken = default)
        {
            // The builders keep the two streams apart, while the callback sees lines from both.
            // They stay readable in the catch blocks, so stdout gathered before a failure is
            // returned.
            var stdoutBuilder = new StringBuilder();
            var stderrBuilder = new StringBuilder();
            
            try
            {
                // With unbuffered ExecuteAsync, output reaches the builders only through these
                // pipe delegates, which receive one line at a time. AppendLine puts one newline
                // back after each line.
                var result = await Cli.Wrap(command)
                    .WithArguments(arguments)
                    .WithStandardOutputPipe(PipeTarget.ToDelegate(line =>
                    {
                        stdoutBuilder.AppendLine(line);
                        onOutputLine?.Invoke(line);
                    }))
                    .WithStandardErrorPipe(PipeTarget.ToDelegate(line =>
                    {
                        stderrBuilder.AppendLine(line);
                        // Stderr lines go to the same callback, so the caller cannot tell which
                        // stream a line came from. The two pipes are read separately, so their
                        // lines may arrive interleaved.
                        onOutputLine?.Invoke(line);
                    }))
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteAsync(cancellationToken);

                return new CommandResult
                {
                    Success = result.ExitCode == 0,
                    Output = stdoutBuilder.ToString(),
                    Error = stderrBuilder.ToString(),
                    ExitCode = result.ExitCode
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught ahead of the general handler so that Error carries the
                // fixed text "Operation cancelled". Partial stdout is kept and stderr is dropped.
                return new CommandResult
                {
                    Success = false,
                    Error = "Operation cancelled",
                    Output = stdoutBuilder.ToString(),
                    ExitCode = -1
                };
            }
            catch (Exception ex)
            {
                // Other failures, such as a program that cannot be found, keep partial stdout and
                // use the exception message as Error.
                return new CommandResult
                {
                    Success = false,
                    Error = ex.Message,
                    Output = stdoutBuilder.ToString(),
                    ExitCode = -1
                };
            }
        }
        
        #region Trace Filtering
        
        /// <summary>
        /// Determines if a command is a status check command that should not be traced
        /// to avoid spamming Jaeger with frequent polling traces.
        /// </summary>
        private static bool IsStatusCheckCommand(string arguments)
        {
            // Filter out frequent status check commands
            return arguments.Contains("ps") && 
                   (arguments.Contains("--filter") || arguments.Contains("-f")) && 
                   arguments.Contains("--format") ||
                   arguments.Contains("-f 'PELDETEC-App.app'") ||
                   arguments.Contains("--version") ||
                   arguments.Contains("info") ||
                   arguments.Contains("status");
        }
        
        #endregion
    }

    /// <summary>
    /// Result of a command execution.
    /// </summary>
    public class CommandResult
    {
        /// <summary>
        /// Output and Error default to empty strings, so callers such as RunDockerCommandAsync can
        /// read Output.Length even on exception branches that never set Output.
        /// </summary>
        public string Output { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public bool Success { get; set; }
        /// <summary>
        /// Holds -1 when the run threw or was cancelled, and the process's own exit code otherwise;
        /// Success is true only for exit code 0.
        /// </summary>
        public int ExitCode { get; set; }
    }
}
