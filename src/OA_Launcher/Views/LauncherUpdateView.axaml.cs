/*
 * Turns the update view model's two outcomes, continuing without an update or having installed
 * one, into a single UpdateCheckCompleted event whose UpdateInstalled flag tells listeners which
 * one happened. The constructor hooks both outcomes to the LauncherUpdateViewModel data context,
 * both when the context changes later and when one is already set.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using OA_Launcher.ViewModels;

namespace OA_Launcher.Views;

public partial class LauncherUpdateView : UserControl
{
    public event EventHandler<UpdateCheckCompletedEventArgs>? UpdateCheckCompleted;

    public LauncherUpdateView()
    {
        InitializeComponent();

        // Skips all wiring in the designer preview, so no view model hooks run there.
        if (Design.IsDesignMode)
            return;

        // Wire up when data context is set
        DataContextChanged += (sender, e) =>
        {
            if (DataContext is LauncherUpdateViewModel vm)
            {
                vm.ContinueWithoutUpdateCommand.Subscribe(_ =>
                {
                    OnContinueWithoutUpdate();
                });

                // Set up update installed handler
                vm.SetUpdateInstalledHandler(() =>
                {
                    OnUpdateInstalled();
                });
            }
        };

        // Initial setup if data context is already set
        if (DataContext is LauncherUpdateViewModel initialVm)
        {
            initialVm.ContinueWithoutUpdateCommand.Subscribe(_ =>
            {
                OnContinueWithoutUpdate();
            });

            initialVm.SetUpdateInstalledHandler(() =>
            {
                OnUpdateInstalled();
            });
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnContinueWithoutUpdate()
    {
        // If nobody has subscribed, the outcome is dropped without error.
        UpdateCheckCompleted?.Invoke(this, new UpdateCheckCompletedEventArgs
        {
            UpdateInstalled = false
        });
    }

    private void OnUpdateInstalled()
    {
        // Reports true so listeners can tell an installed update apart from continuing without
        // one.
        UpdateCheckCompleted?.Invoke(this, new UpdateCheckCompletedEventArgs
        {
            UpdateInstalled = true
        });
    }
}
