/*
 * WPF binding converters that turn model values into display values: a list of samples into
 * sparkline points, health and pod states into coloured brushes, and a bool into its inverse.
 * Every converter except InverseBoolConverter is one-way and throws on ConvertBack.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using Obbenex.Models;

namespace Obbenex;

/// <summary>
/// Fits samples into a 46×14 box. With 3 samples, index 1 gets x = 1/2 × 46 = 23. A value of 50
/// gives y = 14 − 7 = 7. A value of 150 is clamped to 100 and gives y = 0, the top edge, because
/// WPF y grows downward.
/// </summary>
public sealed class SparklineConverter : IValueConverter
{
    private const double W = 46, H = 14;
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var pts = new System.Windows.Media.PointCollection();
        // Fewer than two samples, or a value of another type, yields an empty collection; a single
        // sample would otherwise divide by zero in the x step.
        if (value is MetricSample[] series && series.Length >= 2)
        {
            for (int i = 0; i < series.Length; i++)
            {
                double x = (double)i / (series.Length - 1) * W;
                double v = Math.Max(0, Math.Min(100, series[i].Value));
                double y = H - (v / 100.0) * H;
                pts.Add(new System.Windows.Point(x, y));
            }
        }
        return pts;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class HealthColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is not ClusterHealth, or an unlisted member, falls back to gray. A new
        // brush is created on each call.
        Color c = value is ClusterHealth h ? h switch
        {
            ClusterHealth.Healthy => Colors.SeaGreen,
            ClusterHealth.Warning => Colors.Goldenrod,
            ClusterHealth.Critical => Colors.IndianRed,
            _ => Colors.Gray
        } : Colors.Gray;
        return new SolidColorBrush(c);
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class PodColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Failed and CrashLoopBackOff share the red used for errors; unmatched phases are gray.
        Color c = value is PodPhase ph ? ph switch
        {
            PodPhase.Running => Colors.SeaGreen,
            PodPhase.Pending => Colors.Goldenrod,
            PodPhase.Succeeded => Colors.SteelBlue,
            PodPhase.Failed or PodPhase.CrashLoopBackOff => Colors.IndianRed,
            _ => Colors.Gray
        } : Colors.Gray;
        return new SolidColorBrush(c);
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// A non-bool input, including null, gives true in both directions.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : true;
}
