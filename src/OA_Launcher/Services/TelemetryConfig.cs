/*
 * Plain settings objects for telemetry, each property starting with a default so a new
 * TelemetryConfig is usable without further setup. The root holds the service name, version,
 * environment and sampling ratio and owns one exporter group and one instrumentation group. The
 * exporter group holds three separate exporter settings, each with its own Enabled flag, and only
 * the console one is on by default.
 */
using System.Collections.Generic;

namespace OA_Launcher.Services
{
    /// <summary>
    /// Configuration settings for OpenTelemetry instrumentation
    /// </summary>
    public class TelemetryConfig
    {
        public string ServiceName { get; set; } = "OA-Launcher";
        public string ServiceVersion { get; set; } = "1.0.0";
        public string Environment { get; set; } = "development";
        public double SamplingRatio { get; set; } = 1.0; // 100% sampling
        public ExporterConfig Exporters { get; set; } = new ExporterConfig();
        public InstrumentationConfig Instrumentation { get; set; } = new InstrumentationConfig();
    }

    /// <summary>
    /// Configuration for telemetry exporters
    /// </summary>
    public class ExporterConfig
    {
        public ConsoleExporterConfig Console { get; set; } = new ConsoleExporterConfig();
        public OtlpExporterConfig OTLP { get; set; } = new OtlpExporterConfig();
        public JaegerExporterConfig Jaeger { get; set; } = new JaegerExporterConfig();
    }

    public class ConsoleExporterConfig
    {
        public bool Enabled { get; set; } = true;
    }

    public class OtlpExporterConfig
    {
        public bool Enabled { get; set; } = false;
        public string Endpoint { get; set; } = "http://localhost:4317";
        /// <summary>
        /// Starts empty rather than null, so callers can add headers without creating the
        /// dictionary first.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }

    public class JaegerExporterConfig
    {
        public bool Enabled { get; set; } = false;
        public string Endpoint { get; set; } = "http://localhost:14268/api/traces";
    }

    /// <summary>
    /// Configuration for automatic instrumentation
    /// </summary>
    public class InstrumentationConfig
    {
        public bool Http { get; set; } = true;
        public bool Process { get; set; } = true;
    }
}
