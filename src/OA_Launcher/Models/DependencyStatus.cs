/*
 * Records a named dependency's version and status, when it was last checked, and any error
 * message.
 */
using System;

namespace OA_Launcher.Models;

public class DependencyStatus
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public StatusType Status { get; set; }
    public DateTime LastChecked { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
} 
