/*
 * Sets up OpenTelemetry tracing from telemetry.json beside the executable and wraps spans around
 * units of work. The constructor loads the configuration first, because the ActivitySource name,
 * the provider's AddSource filter and the resource all use its ServiceName. It then adds whichever
 * of the console, OTLP and Jaeger exporters are enabled and builds the provider. The
 * TraceOperation methods start spans on the shared source, tag them, mark them Ok or Error and
 * rethrow failures. The event and tag helpers act on Activity.Current, whichever span is ambient
 * at that moment.
 */
using System.Diagnostics;
using System.Text.Json;
using OpenTelemetry;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using OpenTelemetry.Exporter;
using OpenTelemetry.Context.Propagation;
using System.Threading.Tasks;

namespace OA_Launcher.Services;

public sealed class TelemetryService : IDisposable
{
    private readonly TracerProvider _tracerProvider;
    private readonly ActivitySource _activitySource;
    private readonly TelemetryConfig _config;

    public TelemetryService()
    {
        _config = LoadConfiguration();
        // The source name must equal the one passed to AddSource below, or the provider ignores
        // these spans and StartActivity returns null.
        _activitySource = new ActivitySource(_config.ServiceName, _config.ServiceVersion);

        var tracerProviderBuilder = Sdk.CreateTracerProviderBuilder()
            .SetResourceBuilder(ResourceBuilder.CreateDefault()
                .AddService(
                    serviceName: _config.ServiceName,
                    serviceVersion: _config.ServiceVersion)
                .AddAttributes(new Dictionary<string, object>
                {
                    ["service.instance.id"] = _config.ServiceName,
                    ["deployment.environment"] = _config.Environment
                }))
            .AddSource(_config.ServiceName)
            .SetSampler(new TraceIdRatioBasedSampler(_config.SamplingRatio));

        if (_config.Exporters.Console.Enabled)
        {
            tracerProviderBuilder.AddConsoleExporter();
        }

        if (_config.Exporters.OTLP.Enabled)
        {
            tracerProviderBuilder.AddOtlpExporter(options =>
            {
                // If the configured value isn't an absolute URI, new Uri throws, and nothing in
                // this constructor catches it.
                options.Endpoint = new Uri(_config.Exporters.OTLP.Endpoint);
                options.Protocol = OtlpExportProtocol.Grpc;
                
                Console.WriteLine($"TelemetryService: OTLP configured - Endpoint: {options.Endpoint}, Protocol: {options.Protocol}");
                
                // Add headers directly as key-value pairs
                foreach (var header in _config.Exporters.OTLP.Headers)
                {
                    // Each header becomes key=value followed by a comma; e.g. headers a:1 and b:2
                    // build "a=1,b=2,", and the trim below drops the final comma.
                    options.Headers += $"{header.Key}={header.Value},";
                }

                if (!string.IsNullOrEmpty(options.Headers))
                {
                    options.Headers = options.Headers.TrimEnd(',');
                }
            });
        }

        if (_config.Exporters.Jaeger.Enabled)
        {
            tracerProviderBuilder.AddJaegerExporter(options =>
            {
                options.Endpoint = new Uri(_config.Exporters.Jaeger.Endpoint);
            });
        }

        // After Build the provider listens to the source. Spans the sampler drops may come back
        // from StartActivity as null, which every caller here allows for.
        _tracerProvider = tracerProviderBuilder.Build();
    }

    public TelemetryConfig GetConfig()
    {
        return _config;
    }

    /// <summary>
    /// Expects a JSON object whose TelemetryConfiguration property holds the settings. A missing
    /// file, a missing key, or a read or parse error each fall back to a default TelemetryConfig,
    /// so loading doesn't stop construction.
    /// </summary>
    private TelemetryConfig LoadConfiguration()
    {
        try
        {
            var appPath = AppDomain.CurrentDomain.BaseDirectory;
            var configPath = Path.Combine(appPath, "telemetry.json");
            Console.WriteLine($"TelemetryService: Looking for config at: {configPath}");

            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Case-insensitive matching applies to TelemetryConfig's properties; the outer key
                // is a dictionary key, so it must be spelled exactly TelemetryConfiguration.
                var config = JsonSerializer.Deserialize<Dictionary<string, TelemetryConfig>>(json, options);
                if (config?.TryGetValue("TelemetryConfiguration", out var telemetryConfig) == true)
                {
                    Console.WriteLine($"TelemetryService: Loaded config - OTLP Enabled: {telemetryConfig.Exporters.OTLP.Enabled}, Endpoint: {telemetryConfig.Exporters.OTLP.Endpoint}");
                    return telemetryConfig;
                }
            }
            else
            {
                Console.WriteLine($"TelemetryService: Config file not found at {configPath}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to load telemetry configuration: {ex.Message}");
        }

        Console.WriteLine("TelemetryService: Using default configuration");
        return new TelemetryConfig();
    }

    public Activity? StartActivity(string activityName, ActivityKind kind = ActivityKind.Internal)
    {
        return _activitySource.StartActivity(activityName, kind);
    }

    /// <summary>
    /// Tags are applied only when a span was actually created; tags must not be null when one was.
    /// </summary>
    public Activity? StartActivity(string activityName, IEnumerable<KeyValuePair<string, object?>> tags, ActivityKind kind = ActivityKind.Internal)
    {
        var activity = _activitySource.StartActivity(activityName, kind);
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
    /// The span lives for the using scope, so its duration covers the operation. On success it is
    /// marked Ok; on failure it is marked Error with the exception's type, message and stack trace,
    /// and the exception is rethrown unchanged.
    /// </summary>
    public T TraceOperation<T>(string operationName, Func<Activity?, T> operation, Dictionary<string, object?>? tags = null)
    {
        // The new span becomes Activity.Current for this scope, so AddEvent and SetTag calls made
        // inside the operation land on it.
        using var activity = StartActivity(operationName);
        
        if (activity != null && tags != null)
        {
            foreach (var tag in tags)
            {
                activity.SetTag(tag.Key, tag.Value);
            }
        }
        
        try
        {
            var result = operation(activity);
            activity?.SetStatus(ActivityStatusCode.Ok);
            return result;
        }
        catch (Exception ex)
        {
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            activity?.SetTag("error.type", ex.GetType().Name);
            activity?.SetTag("error.message", ex.Message);
            activity?.SetTag("error.stack_trace", ex.StackTrace);
            throw;
        }
    }

    /// <summary>
    /// Awaiting inside the using scope keeps the span open until the task completes, not merely
    /// until it is returned.
    /// </summary>
    public async Task<T> TraceOperationAsync<T>(string operationName, Func<Activity?, Task<T>> operation, Dictionary<string, object?>? tags = null)
    {
        using var activity = StartActivity(operationName);
        
        if (activity != null && tags != null)
        {
            foreach (var tag in tags)
            {
                activity.SetTag(tag.Key, tag.Value);
            }
        }
        
        try
        {
            var result = await operation(activity);
            activity?.SetStatus(ActivityStatusCode.Ok);
            return result;
        }
        catch (Exception ex)
        {
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            activity?.SetTag("error.type", ex.GetType().Name);
            activity?.SetTag("error.message", ex.Message);
            activity?.SetTag("error.stack_trace", ex.StackTrace);
            throw;
        }
    }

    /// <summary>
    /// Same flow as the generic overload, for operations that return no value.
    /// </summary>
    public async Task TraceOperationAsync(string operationName, Func<Activity?, Task> operation, Dictionary<string, object?>? tags = null)
    {
        using var activity = StartActivity(operationName);
        
        if (activity != null && tags != null)
        {
            foreach (var tag in tags)
            {
                activity.SetTag(tag.Key, tag.Value);
            }
        }
        
        try
        {
            await operation(activity);
            activity?.SetStatus(ActivityStatusCode.Ok);
        }
        catch (Exception ex)
        {
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            activity?.SetTag("error.type", ex.GetType().Name);
            activity?.SetTag("error.message", ex.Message);
            activity?.SetTag("error.stack_trace", ex.StackTrace);
            throw;
        }
    }

    /// <summary>
    /// Works on Activity.Current, not on a span owned by this service, and does nothing when no
    /// span is current. Events with tags get a UtcNow timestamp.
    /// </summary>
    public void AddEvent(string eventName, Dictionary<string, object?>? tags = null)
    {
        var currentActivity = Activity.Current;
        if (currentActivity != null)
        {
            if (tags != null)
            {
                var tagsCollection = new ActivityTagsCollection();
                foreach (var tag in tags)
                {
                    tagsCollection.Add(tag.Key, tag.Value);
                }
                currentActivity.AddEvent(new ActivityEvent(eventName, DateTimeOffset.UtcNow, tagsCollection));
            }
            else
            {
                currentActivity.AddEvent(new ActivityEvent(eventName));
            }
        }
    }

    public void SetTag(string key, object? value)
    {
        Activity.Current?.SetTag(key, value);
    }

    public void SetTags(Dictionary<string, object?> tags)
    {
        var currentActivity = Activity.Current;
        if (currentActivity != null)
        {
            foreach (var tag in tags)
            {
                currentActivity.SetTag(tag.Key, tag.Value);
            }
        }
    }

    /// <summary>
    /// Null outside any span; otherwise the trace ID as 32 lowercase hex characters.
    /// </summary>
    public string? GetCurrentTraceId()
    {
        return Activity.Current?.TraceId.ToString();
    }

    public string? GetCurrentSpanId()
    {
        return Activity.Current?.SpanId.ToString();
    }

    /// <summary>
    /// The provider is shut down before the source, giving it the chance to export pending spans.
    /// </summary>
    public void Dispose()
    {
        _tracerProvider?.Dispose();
        _activitySource?.Dispose();
    }
} 
