using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using OA_Launcher.Models;

namespace OA_Launcher.Converters;

/// <summary>
/// Launch step status to the brush of its timeline dot; with the parameter "Badge", the darker
/// shade of its status badge.
/// </summary>
public class StepStatusToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var badge = parameter as string == "Badge";
        var color = value switch
        {
            StepStatus.InProgress => badge ? "#1D4ED8" : "#3B82F6",
            StepStatus.Completed => badge ? "#047857" : "#10B981",
            StepStatus.Failed => badge ? "#B91C1C" : "#EF4444",
            StepStatus.Terminating => badge ? "#B45309" : "#F59E0B",
            _ => badge ? "#334155" : "#475569"
        };
        return new SolidColorBrush(Color.Parse(color));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// True while the step runs; drives the "step-active" class.
/// </summary>
public class IsInProgressConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is StepStatus.InProgress;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// True once the step has left its initial Inactive state.
/// </summary>
public class NotIdleConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is StepStatus status && status != StepStatus.Inactive;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// True while the step is being terminated by a service shutdown.
/// </summary>
public class IsTerminatingConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is StepStatus.Terminating;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Step status as the badge text.
/// </summary>
public class StepStatusTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        StepStatus.InProgress => "In Progress",
        StepStatus.Completed => "Completed",
        StepStatus.Failed => "Failed",
        StepStatus.Terminating => "Terminating",
        _ => "Pending"
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// A progress of 0–100 as the sweep angle of a progress arc, 0–360 degrees.
/// </summary>
public class ProgressToAngleConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Math.Clamp(System.Convert.ToDouble(value ?? 0, culture), 0, 100) * 3.6;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
