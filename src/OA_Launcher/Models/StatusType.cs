/*
 * Component run states; Stopped comes first, so it is the default.
 */
namespace OA_Launcher.Models;

public enum StatusType
{
    Stopped,
    Running,
    Error
}
