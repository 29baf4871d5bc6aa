using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using OA_Launcher.Models;

namespace OA_Launcher.Converters;

/// <summary>
/// Component status (StatusType) to the brush of its indicator.
/// </summary>
public class StatusToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        StatusType.Running => new SolidColorBrush(Color.Parse("#10B981")),
        StatusType.Error => new SolidColorBrush(Color.Parse("#EF4444")),
        _ => new SolidColorBrush(Color.Parse("#64748B"))
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// True while the component runs. Avalonia has no Visibility enum, so the *Visibility converters
/// return bool for IsVisible.
/// </summary>
public class StatusToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is StatusType.Running;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// A start button shows while the component is not running.
/// </summary>
public class StatusToStartButtonVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not StatusType.Running;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// A stop button shows while the component runs.
/// </summary>
public class StatusToStopButtonVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is StatusType.Running;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Component status as the text shown to the user.
/// </summary>
public class StatusConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value?.ToString() ?? StatusType.Stopped.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
