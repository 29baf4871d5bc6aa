using System;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace OA_Launcher.Models;

/// <summary>
/// One step of the launch sequence shown in the steps list; the view model sets Status in place,
/// so it raises change notifications.
/// </summary>
public partial class LaunchStep : ReactiveObject
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int OrderIndex { get; set; }

    [Reactive]
    public partial StepStatus Status { get; set; }

    [Reactive]
    public partial double Progress { get; set; }

    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}
