/*
 * Describes one app release: its version, environment, download location, notes and release date,
 * plus flags for installed and latest. The install step sets IsInstalled once it finishes.
 */
using System;

namespace OA_Launcher.Models
{
    public class AppVersion
    {
        public string Version { get; set; } = string.Empty;
        public string Environment { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
        public DateTime ReleaseDate { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsLatest { get; set; }
    }
} 
