using System;

namespace OA_Launcher.Models;

/// <summary>
/// A release read from the release server's API: its version (tag), notes and first asset.
/// </summary>
public class Release
{
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string ReleaseNotes { get; set; } = string.Empty;
    public string AssetName { get; set; } = string.Empty;
    public DateTime ReleaseDate { get; set; }
    public long AssetSize { get; set; }
}
