using System.Diagnostics;
using System.Threading.Tasks;

namespace OA_Launcher.Services;

/// <summary>
/// Static utility class for easy access to telemetry from anywhere in the application
/// </summary>
public static class TracingUtility
{
    /// <summary>
    /// Stays null until Initialize is called. Until then every member is a no-op or runs the
    /// operation untraced.
    /// </summary>
    private static TelemetryService? _telemetryService;

    /// <summary>
    /// Initialize the static tracing utility with a telemetry service instance
    /// </summary>
    public static void Initialize(TelemetryService telemetryService)
    {
        // A second call replaces the service; the previous instance is not disposed here.
        _telemetryService = telemetryService;
    }

    /// <summary>
    /// Get the current telemetry configuration
    /// </summary>
    public static TelemetryConfig? GetConfig()
    {
        return _telemetryService?.GetConfig();
    }

    /// <summary>
    /// Start a new activity/span
    /// </summary>
    public static Activity? StartActivity(string activityName, ActivityKind kind = ActivityKind.Internal)
    {
        return _telemetryService?.StartActivity(activityName, kind);
    }

    /// <summary>
    /// Start a new activity/span with tags
    /// </summary>
    public static Activity? StartActivity(string activityName, Dictionary<string, object?> tags, ActivityKind kind = ActivityKind.Internal)
    {
        // Returns null before initialization, so callers must null-check the activity.
        if (_telemetryService == null) return null;
        
        var activity = _telemetryService.StartActivity(activityName, kind);
        if (activity != null)
        {
            foreach (var tag in tags)
            {
                activity.SetTag(tag.Key, tag.Value);
            }
        }
        return activity;
    }

    /// <summary>
    /// Trace a synchronous operation
    /// </summary>
    public static T TraceOperation<T>(string operationName, Func<Activity?, T> operation, Dictionary<string, object?>? tags = null)
    {
        // Without a service the operation still runs but receives a null activity, so operations
        // must tolerate null.
        if (_telemetryService == null) return operation(null);
        return _telemetryService.TraceOperation(operationName, operation, tags);
    }

    /// <summary>
    /// Trace an asynchronous operation
    /// </summary>
    public static async Task<T> TraceOperationAsync<T>(string operationName, Func<Activity?, Task<T>> operation, Dictionary<string, object?>? tags = null)
    {
        // Same fallback as the synchronous version: the work always runs, traced or not.
        if (_telemetryService == null) return await operation(null);
        return await _telemetryService.TraceOperationAsync(operationName, operation, tags);
    }

    /// <summary>
    /// Trace an asynchronous operation without return value
    /// </summary>
    public static async Task TraceOperationAsync(string operationName, Func<Activity?, Task> operation, Dictionary<string, object?>? tags = null)
    {
        // Untraced path: run the operation and skip span handling entirely.
        if (_telemetryService == null)
        {
            await operation(null);
            return;
        }
        await _telemetryService.TraceOperationAsync(operationName, operation, tags);
    }

    /// <summary>
    /// Add an event to the current activity
    /// </summary>
    public static void AddEvent(string eventName, Dictionary<string, object?>? tags = null)
    {
        _telemetryService?.AddEvent(eventName, tags);
    }

    /// <summary>
    /// Set a tag on the current activity
    /// </summary>
    public static void SetTag(string key, object? value)
    {
        _telemetryService?.SetTag(key, value);
    }

    /// <summary>
    /// Set multiple tags on the current activity
    /// </summary>
    public static void SetTags(Dictionary<string, object?> tags)
    {
        _telemetryService?.SetTags(tags);
    }

    /// <summary>
    /// Get the current trace ID
    /// </summary>
    public static string? GetCurrentTraceId()
    {
        return _telemetryService?.GetCurrentTraceId();
    }

    /// <summary>
    /// Get the current span ID
    /// </summary>
    public static string? GetCurrentSpanId()
    {
        return _telemetryService?.GetCurrentSpanId();
    }
} 
