using CliWrap;
using CliWrap.Buffered;

namespace OA_Launcher.Services;

/// <summary>
/// Result of a command execution
/// </summary>
public class CommandResult
{
    /// <summary>
    /// Whether the command was successful
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Standard output from the command
    /// </summary>
    public string Output { get; set; } = string.Empty;
    
    /// <summary>
    /// Error output from the command
    /// </summary>
    public string Error { get; set; } = string.Empty;
    
    /// <summary>
    /// Exit code from the command
    /// </summary>
    public int ExitCode { get; set; }
}

/// <summary>
/// Service for executing system commands and processing their output
/// </summary>
public class CommandService
{
    /// <summary>
    /// Executes a command and returns the result
    /// </summary>
    /// <param name="command">Command to execute</param>
    /// <param name="arguments">Arguments to pass to the command</param>
    /// <param name="cancellationToken">Cancellation token to abort execution</param>
    /// <returns>Result of the command execution</returns>
    public async Task<CommandResult> RunCommandAsync(string command, string arguments, CancellationToken cancellationToken = default)
    {
        // Check if this is a status check command
        if (IsStatusCheckCommand(arguments))
        {
            // Arguments that look like routine status checks skip tracing entirely, so the
            // frequent timer-driven polls leave no spans or events. The match is by substring
            // only, so any argument string that merely contains one of the keywords is also run
            // untraced.
            return await RunCommandSilentAsync(command, arguments, cancellationToken);
        }

        // Every other command runs inside a traced operation. Non-zero exit codes and thrown
        // exceptions are both folded into a CommandResult, so callers always get a result and
        // never an exception from the process run.
        return await TracingUtility.TraceOperationAsync("CommandService.RunCommand", async (activity) =>
        {
            activity?.SetTag("command.name", command);
            activity?.SetTag("command.arguments", arguments);
            activity?.SetTag("command.full", $"{command} {arguments}");
        
            TracingUtility.AddEvent("command.execution.started", new Dictionary<string, object?>
            {
                ["command"] = command,
                ["arguments"] = arguments
            });

            try
            {
                // Validation is turned off so that a non-zero exit code comes back as data instead
                // of being thrown by CliWrap. Callers such as the existence check rely on a failed
                // exit to mean "false".
                var result = await Cli.Wrap(command)
                    .WithArguments(arguments)
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(cancellationToken);
                
                var commandResult = new CommandResult
                {
                    Success = result.ExitCode == 0,
                    Output = result.StandardOutput,
                    Error = result.StandardError,
                    ExitCode = result.ExitCode
                };

                activity?.SetTag("command.exit_code", result.ExitCode);
                activity?.SetTag("command.success", commandResult.Success);
                activity?.SetTag("command.output_length", result.StandardOutput.Length);
                activity?.SetTag("command.error_length", result.StandardError.Length);

                if (commandResult.Success)
                {
                    TracingUtility.AddEvent("command.execution.completed", new Dictionary<string, object?>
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
                    TracingUtility.AddEvent("command.execution.failed", new Dictionary<string, object?>
                    {
                        ["exit_code"] = result.ExitCode,
                        ["error"] = result.StandardError,
                        ["output"] = result.StandardOutput
                    });
                    
                    // Only a non-zero exit marks the span as an error. An exception that escapes
                    // the child process instead returns ExitCode -1 and sets tags, without setting
                    // the status.
                    activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error, $"Command failed with exit code {result.ExitCode}");
                }

                return commandResult;
            }
            catch (Exception ex)
            {
                TracingUtility.AddEvent("command.execution.exception", new Dictionary<string, object?>
                {
                    ["exception.type"] = ex.GetType().Name,
                    ["exception.message"] = ex.Message
                });

                // ExitCode -1 marks a run where the process could not be started or was cancelled,
                // as opposed to a real exit code reported by the program. Output stays empty in
                // this case.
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
        }, new Dictionary<string, object?>
        {
            ["command.type"] = "general"
        });
    }
    
    /// <summary>
    /// Executes a command to check if it exists on the system
    /// </summary>
    /// <param name="command">Command to check (e.g., "docker")</param>
    /// <returns>True if the command exists, false otherwise</returns>
    public async Task<bool> CommandExistsAsync(string command)
    {
        return await TracingUtility.TraceOperationAsync("CommandService.CommandExists", async (activity) =>
        {
            activity?.SetTag("command.name", command);
            activity?.SetTag("command.check_type", "which");

            try
            {
                // The check relies on "which" exiting with zero only when the command is found on
                // the PATH. Because RunCommandAsync catches its own exceptions, the catch below
                // handles only failures in the tracing code.
                var result = await RunCommandAsync("which", command);
                
                activity?.SetTag("command.exists", result.Success);
                
                TracingUtility.AddEvent("command.existence.checked", new Dictionary<string, object?>
                {
                    ["command"] = command,
                    ["exists"] = result.Success,
                    ["which_output"] = result.Output
                });

                return result.Success;
            }
            catch (Exception ex)
            {
                activity?.SetTag("command.exists", false);
                
                TracingUtility.AddEvent("command.existence.check_failed", new Dictionary<string, object?>
                {
                    ["command"] = command,
                    ["error"] = ex.Message
                });

                return false;
            }
        }, new Dictionary<string, object?>
        {
            ["command.type"] = "existence_check"
        });
    }

    /// <summary>
    /// This adds a docker-specific span around the general one, so a non-silent docker call
    /// produces two nested traced operations.
    /// </summary>
    public async Task<CommandResult> RunDockerCommandAsync(string arguments, CancellationToken cancellationToken = default)
    {
        // Check if this is a status check command
        if (IsStatusCheckCommand(arguments))
        {
            return await RunCommandSilentAsync("docker", arguments, cancellationToken);
        }

        return await TracingUtility.TraceOperationAsync("CommandService.RunDockerCommand", async (activity) =>
        {
            activity?.SetTag("command.name", "docker");
            activity?.SetTag("docker.arguments", arguments);
            activity?.SetTag("command.type", "docker");
            
            TracingUtility.AddEvent("docker.command.started", new Dictionary<string, object?>
            {
                ["arguments"] = arguments
            });

            // This passes through RunCommandAsync, which checks for status commands again. That
            // second check never matches here, because the first check already returned.
            var result = await RunCommandAsync("docker", arguments, cancellationToken);
            
            if (result.Success)
            {
                TracingUtility.AddEvent("docker.command.completed", new Dictionary<string, object?>
                {
                    ["exit_code"] = result.ExitCode,
                    ["output_length"] = result.Output.Length
                });
            }
            else
            {
                // Docker commands may legitimately fail (e.g., checking if args exist), 
                // so we track this as an event rather than a hard error
                TracingUtility.AddEvent("docker.command.failed", new Dictionary<string, object?>
                {
                    ["exit_code"] = result.ExitCode,
                    ["error"] = result.Error,
                    ["output"] = result.Output
                });
            }

            return result;
        }, new Dictionary<string, object?>
        {
            ["command.type"] = "docker"
        });
    }

    /// <summary>
    /// Executes a command without logging (for status checks to reduce log noise)
    /// </summary>
    /// <param name="command">Command to execute</param>
    /// <param name="arguments">Arguments to pass to the command</param>
    /// <param name="cancellationToken">Cancellation token to abort execution</param>
    /// <returns>Result of the command execution</returns>
    public async Task<CommandResult> RunCommandSilentAsync(string command, string arguments, CancellationToken cancellationToken = default)
    {
        // This runs the same process without tracing and mirrors RunCommandAsync's result mapping:
        // exit code zero means Success, and an exception gives ExitCode -1 with the message in
        // Error.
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
    /// Determines if a command is a routine status check that should not be logged
    /// </summary>
    /// <param name="arguments">Command arguments</param>
    /// <returns>True if this is a status check command</returns>
    private static bool IsStatusCheckCommand(string arguments)
    {
        // The "ps" form needs a filter flag and "--format" together. Bare "-f" also matches
        // "--filter", and every other keyword is a plain substring anywhere in the arguments, so
        // "info" or "status" inside a container name would also match.
        return (arguments.Contains("ps") && (arguments.Contains("--filter") || arguments.Contains("-f")) && arguments.Contains("--format")) ||
               arguments.Contains("-f PELDETEC-App.app") ||
               arguments.Contains("--version") ||
               arguments.Contains("info") ||
               arguments.Contains("status");
    }
}
