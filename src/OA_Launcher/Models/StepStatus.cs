/*
 * Launch step states; Inactive is first, so new steps start there.
 */
namespace OA_Launcher.Models;

public enum StepStatus
{
    Inactive,
    InProgress,
    Completed,
    Failed,
    Terminating
}
