using System;
using System.Collections.Specialized;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using OA_Launcher.ViewModels;

namespace OA_Launcher.Views;

public partial class MainWindow : Window
{
    private ListBox? _logListBox;
    private ScrollViewer? _logScrollViewer;
    private ScrollViewer? _stepsScrollViewer;
    private bool _autoScroll = true;
    private bool _stepsUserScrolled = false;

    public MainWindow()
    {
        AddConverterResources();
        InitializeComponent();
        var steps = this.FindControl<ItemsControl>("StepsItemsControl")!;
        steps.ItemsPanel = CreateStepItemsPanel();
        steps.ItemTemplate = CreateStepTemplate();
        Loaded += (s, e) =>
        {
            _logListBox = this.FindControl<ListBox>("LogListBox");
            _stepsScrollViewer = this.FindControl<ScrollViewer>("StepsScrollViewer");
            SetupLogScrolling();
            SetupStepsScrolling();
        };
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void SetupStepsScrolling()
    {
        if (_stepsScrollViewer != null)
        {
            // Track when user manually scrolls
            _stepsScrollViewer.ScrollChanged += (_, e) =>
            {
                // Offset changes of one pixel or less are ignored so layout jitter is not taken as
                // a manual scroll.
                if (Math.Abs(e.OffsetDelta.Y) > 1)
                {
                    _stepsUserScrolled = true;
                }
                
                // Reset flag when user scrolls to top
                if (_stepsScrollViewer.Offset.Y < 1)
                {
                    _stepsUserScrolled = false;
                }
            };

            // Auto-scroll to top when steps change
            if (DataContext is MainWindowViewModel vm)
            {
                vm.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(MainWindowViewModel.LaunchSteps))
                    {
                        // New steps added - scroll to top if user hasn't manually scrolled
                        if (!_stepsUserScrolled)
                        {
                            Dispatcher.UIThread.Post(() =>
                            {
                                _stepsScrollViewer?.ScrollToHome();
                            });
                        }
                    }
                };
            }
        }
    }

    private void SetupLogScrolling()
    {
        if (_logListBox != null)
        {
            // Get the internal ScrollViewer from the ListBox
            var visualChildren = _logListBox.GetVisualDescendants();
            // The ListBox template must be applied before this runs, which is why setup waits for
            // Loaded.
            _logScrollViewer = visualChildren.OfType<ScrollViewer>().FirstOrDefault();
            
            if (_logScrollViewer != null)
            {
                // Track if user manually scrolled
                _logScrollViewer.ScrollChanged += (_, e) =>
                {
                    // Within one pixel of the end counts as the bottom, so fractional layout
                    // offsets don't turn auto-scroll off. Every scroll of the offset sets the flag
                    // again: scrolling up clears it, returning to the bottom restores it. A
                    // growing extent alone (a new line) leaves it as it is.
                    if (e.OffsetDelta.Y == 0) return;
                    var isAtBottom = Math.Abs(_logScrollViewer.Offset.Y + _logScrollViewer.Viewport.Height - _logScrollViewer.Extent.Height) < 1.0;
                    _autoScroll = isAtBottom;
                };
            }

            // Auto-scroll when new items are added
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.LogMessages.CollectionChanged += (sender, args) =>
                {
                    if (_autoScroll && (args.Action == NotifyCollectionChangedAction.Add || args.Action == NotifyCollectionChangedAction.Reset))
                    {
                        // Use a small delay to ensure the UI has updated
                        Dispatcher.UIThread.Post(() =>
                        {
                            // The hop to the UI thread, the 10 ms wait and the second post let the
                            // new item be laid out before scrolling, so the extent already
                            // includes it.
                            System.Threading.Tasks.Task.Delay(10).ContinueWith(_ =>
                            {
                                Dispatcher.UIThread.Post(ScrollToBottom);
                            });
                        });
                    }
                };
            }
        }
    }

    private void ScrollToBottom()
    {
        // _autoScroll is checked again because the user may have scrolled away during the delay.
        if (_logScrollViewer != null && _autoScroll)
        {
            try
            {
                _logScrollViewer.ScrollToEnd();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scrolling to bottom: {ex.Message}");
            }
        }
    }
}
