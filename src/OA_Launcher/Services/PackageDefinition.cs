using System.Text.Json;

namespace OA_Launcher.Services;

/// <summary>
/// Represents a package that can be downloaded and installed
/// </summary>
public class PackageDefinition
{
    /// <summary>
    /// Display name of the package
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// Version of the package
    /// </summary>
    public string Version { get; set; }
    
    /// <summary>
    /// Kind of file: a binary, or a tar or zip archive
    /// </summary>
    public PackageType Type { get; set; }
    
    /// <summary>
    /// Filename of the package to download
    /// </summary>
    public string FileName { get; set; }
    
    /// <summary>
    /// Command to verify installation
    /// </summary>
    public string VerificationCommand { get; set; }
    
    /// <summary>
    /// Whether to make the file executable
    /// </summary>
    public bool RequiresChmod { get; set; } = true;
    
    /// <summary>
    /// Possible executable names to find in the package
    /// </summary>
    public string[] ExecutableNames { get; set; }
}
