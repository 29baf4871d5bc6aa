using System.Collections.Generic;

namespace OA_Launcher.Services
{
    /// <summary>
    /// Configuration for OpenTelemetry
    /// </summary>
    public class TelemetryConfig
    {
        /// <summary>
        /// Service name for telemetry
        /// </summary>
        public string ServiceName { get; set; } = "PELDETEC-Launcher";
        
        /// <summary>
        /// Service version
        /// </summary>
        public string ServiceVersion { get; set; } = "1.0.0";
        
        /// <summary>
        /// Environment (dev, staging, prod)
        /// </summary>
        public string Environment { get; set; } = "development";
        
        /// <summary>
        /// Sampling ratio (0.0 to 1.0)
        /// </summary>
        public double SamplingRatio { get; set; } = 1.0;
        
        /// <summary>
        /// Exporter configuration
        /// </summary>
        public ExporterConfig Exporters { get; set; } = new ExporterConfig();
        
        /// <summary>
        /// Instrumentation configuration
        /// </summary>
        public InstrumentationConfig Instrumentation { get; set; } = new InstrumentationConfig();
    }

    /// <summary>
    /// Configuration for telemetry exporters
    /// </summary>
    public class ExporterConfig
    {
        /// <summary>
        /// Console exporter configuration
        /// </summary>
        public ConsoleExporterConfig Console { get; set; } = new ConsoleExporterConfig();
        
        /// <summary>
        /// OTLP exporter configuration
        /// </summary>
        public OtlpExporterConfig OTLP { get; set; } = new OtlpExporterConfig();
        
        /// <summary>
        /// Jaeger exporter configuration
        /// </summary>
        public JaegerExporterConfig Jaeger { get; set; } = new JaegerExporterConfig();
    }

    /// <summary>
    /// Console exporter configuration
    /// </summary>
    public class ConsoleExporterConfig
    {
        /// <summary>
        /// Whether the console exporter is enabled
        /// </summary>
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// OTLP exporter configuration
    /// </summary>
    public class OtlpExporterConfig
    {
        /// <summary>
        /// Whether the OTLP exporter is enabled
        /// </summary>
        public bool Enabled { get; set; } = false;
        
        /// <summary>
        /// OTLP endpoint
        /// </summary>
        public string Endpoint { get; set; } = "http://localhost:4317";
        
        /// <summary>
        /// Headers to include in requests
        /// </summary>
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Jaeger exporter configuration
    /// </summary>
    public class JaegerExporterConfig
    {
        /// <summary>
        /// Whether the Jaeger exporter is enabled
        /// </summary>
        public bool Enabled { get; set; } = false;
        
        /// <summary>
        /// Jaeger endpoint
        /// </summary>
        public string Endpoint { get; set; } = "http://localhost:14268/api/traces";
    }

    /// <summary>
    /// Instrumentation configuration
    /// </summary>
    public class InstrumentationConfig
    {
        /// <summary>
        /// Whether HTTP instrumentation is enabled
        /// </summary>
        public bool Http { get; set; } = true;
        
        /// <summary>
        /// Whether process instrumentation is enabled
        /// </summary>
        public bool Process { get; set; } = true;
    }
}
