/*
 * Event data telling handlers whether the update check installed an update.
 */
using System;

namespace OA_Launcher.Views;

public class UpdateCheckCompletedEventArgs : EventArgs
{
    public bool UpdateInstalled { get; set; }
}
