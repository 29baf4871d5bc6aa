/*
 * Builds, in code, the visual for one item of a step list: a left timeline column with a connector
 * line and a status-colored dot, and a right card with the step's name, a status badge and a
 * wrapped description. AddConverterResources registers converters in the window's Resources under
 * string keys, and GetConverter later looks them up by those keys, so registration must happen
 * before any step view is built. CreateStepTemplate hands out BuildStepView so each item gets its
 * own control tree, and CreateStepItemsPanel supplies a virtualizing panel for the items. Bindings
 * resolve against each item's DataContext by the paths Status, Name and Description.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using OA_Launcher.Converters;

namespace OA_Launcher.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the XAML paired with this window class into the given instance.
    /// </summary>
    private static void InitializeComponent(MainWindow window)
    {
        AvaloniaXamlLoader.Load(window);
    }

    /// <summary>
    /// The keys here are the same strings that BuildStepView passes to GetConverter, so renaming
    /// one side alone breaks the lookup.
    /// </summary>
    private void AddConverterResources()
    {
        Resources["StatusToColorConverter"] = new StatusToColorConverter();
        Resources["NotIdleConverter"] = new NotIdleConverter();
        Resources["StepStatusToColorConverter"] = new StepStatusToColorConverter();
        Resources["IsInProgressConverter"] = new IsInProgressConverter();
        Resources["ProgressToAngleConverter"] = new ProgressToAngleConverter();
        Resources["BoolToStringConverter"] = new BoolToStringConverter();
        Resources["BoolToColorConverter"] = new BoolToColorConverter();
        Resources["OrConverter"] = new OrConverter();
        Resources["InvertBooleanConverter"] = new InvertBooleanConverter();
        Resources["AndConverter"] = new AndConverter();
        Resources["IsTerminatingConverter"] = new IsTerminatingConverter();
        Resources["StepStatusTextConverter"] = new StepStatusTextConverter();
    }

    private static ITemplate<Panel> CreateStepItemsPanel()
    {
        // A VirtualizingStackPanel realizes containers only for items in view, so BuildStepView
        // runs for realized items rather than for every step up front.
        return new FuncTemplate<Panel>(() => new VirtualizingStackPanel());
    }

    private IDataTemplate CreateStepTemplate()
    {
        // Both arguments, the item and the name scope, are ignored; the built tree gets its data
        // through the DataContext it inherits from the item container.
        return new FuncDataTemplate<object>((_, _) => BuildStepView());
    }

    private IValueConverter GetConverter(string key)
    {
        // The ! only silences the nullable warning; it does not check that the key was found.
        return (IValueConverter)this.FindResource(key)!;
    }

    private Control BuildStepView()
    {
        var root = new Grid
        {
            Margin = new Thickness(0, 0, 0, 0)
        };
        // The Auto column fits the timeline's 40 width plus its 10 right margin, and the star
        // column gives the card all remaining width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var timeline = new Grid
        {
            Width = 40,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(timeline, 0);

        // The dot spans 5 to 29 from the top, so a line starting at 20 begins under the dot and
        // runs 65 down toward the next item.
        var line = new Border
        {
            Margin = new Thickness(0, 20, 0, 0),
            Height = 65
        };
        line.Classes.Add("line");
        timeline.Children.Add(line);

        var dot = new Ellipse
        {
            Width = 24,
            Height = 24,
            Margin = new Thickness(0, 5, 0, 0),
            Stroke = new SolidColorBrush(Color.Parse("#1E293B")),
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center,
            Effect = new DropShadowEffect
            {
                BlurRadius = 4,
                Opacity = 0.3,
                OffsetX = 0,
                OffsetY = 2
            }
        };
        // This binding passes no converter parameter, while the badge passes "Badge", so the same
        // converter can return a different brush for each.
        dot.Bind(Shape.FillProperty, new Binding("Status")
        {
            Converter = GetConverter("StepStatusToColorConverter")
        });
        // Added after the line, so it is drawn on top of it in the shared cell.
        timeline.Children.Add(dot);

        root.Children.Add(timeline);

        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 20)
        };
        Grid.SetColumn(card, 1);
        card.Classes.Add("step");
        // The card gets the "step-active" class while the converter returns true for the current
        // Status.
        card.BindClass("step-active", new Binding("Status")
        {
            Converter = GetConverter("IsInProgressConverter")
        }, null);

        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };

        // The star column lets the title take leftover width while the badge keeps its natural
        // size at the right.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.Parse("#F8FAFC"))
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(title);

        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(badge, 1);
        badge.Classes.Add("status-badge");
        badge.Bind(Border.BackgroundProperty, new Binding("Status")
        {
            Converter = GetConverter("StepStatusToColorConverter"),
            ConverterParameter = "Badge"
        });

        var badgeText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Foreground = Brushes.White
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Status")
        {
            Converter = GetConverter("StepStatusTextConverter")
        });
        badge.Child = badgeText;
        header.Children.Add(badge);

        content.Children.Add(header);

        var description = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = new SolidColorBrush(Color.Parse("#94A3B8")),
            TextWrapping = TextWrapping.Wrap
        };
        // Placed in row 1, below the header, which sits in the default row 0.
        Grid.SetRow(description, 1);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        content.Children.Add(description);

        card.Child = content;
        root.Children.Add(card);

        return root;
    }
}
