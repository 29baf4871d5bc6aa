/*
 * Turns a view model into a view by renaming its type and creating that type, while Match
 * restricts this to ViewModelBase instances.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using OA_Launcher.ViewModels;

namespace OA_Launcher
{
    public class ViewLocator : IDataTemplate
    {
        public Control Build(object? param)
        {
            if (param is null)
                return null!;
    
            // Replaces every occurrence, so "X.ViewModels.MainViewModel" becomes
            // "X.Views.MainView".
            var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
            var type = Type.GetType(name);
    
            if (type != null)
            {
                return (Control)Activator.CreateInstance(type)!;
            }
            // An unresolved name yields a placeholder TextBlock instead of throwing.
            return new TextBlock { Text = "Not Found: " + name };
        }
    
        public bool Match(object? data)
        {
            return data is ViewModelBase;
        }
    }
}
