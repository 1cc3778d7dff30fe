/*
 * Turns a bound percentage into a frozen ring geometry for the gauge. The value is read as a
 * double, float or int, with anything else counting as zero, and is clamped to 0..100. It then
 * becomes an empty geometry, a full circle, or an open clockwise arc starting at the top.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BioSortAI.Converters;

/// <summary>
/// Converts a 0..100 percentage into a WPF <see cref="Geometry"/> representing an annular
/// arc, used by the circular dashboard gauge. Bind directly to <c>Data</c> on a
/// <c>&lt;Path&gt;</c> that also has a <c>StrokeThickness</c> equal to the caller's
/// <see cref="Thickness"/> property.
/// </summary>
/// <remarks>
/// We draw a full-circle <see cref="EllipseGeometry"/> for 100 %, otherwise a
/// <see cref="PathGeometry"/> wrapped in a single <see cref="PathFigure"/> whose arc ends
/// at the percent angle.
/// </remarks>
public sealed class PercentToArcConverter : IValueConverter
{
    /// <summary>Gauge diameter in DIPs, constant across every binding instance.</summary>
    public double Size { get; set; } = 248;

    /// <summary>Stroke width in DIPs; must match the <c>StrokeThickness</c> on the Path.</summary>
    public double Thickness { get; set; } = 16;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Other boxed types, such as decimal, string or null, fall through to 0 and so render
        // nothing.
        double raw = value is double d ? d
            : value is float f ? f
            : value is int i ? i
            : 0;
        double percentage = System.Math.Clamp(raw, 0d, 100d);

        // The radius is inset by half the stroke so the stroke stays inside the Size square; with
        // the defaults, r = (248 - 16) / 2 = 116 and the centre is (124, 124).
        double r = (Size - Thickness) / 2d;
        double cx = Size / 2d;
        double cy = cx;
        // Values below ~0.05 collapse to Empty so the Path renders nothing.
        if (percentage <= 0.05)
        {
            return System.Windows.Media.Geometry.Empty;
        }

        // When the start and end points coincide an ArcSegment draws nothing, so values near 100
        // switch to a closed ellipse instead.
        if (percentage >= 99.9)
        {
            var ellipse = new EllipseGeometry(new Point(cx, cy), r, r);
            ellipse.Freeze();
            return ellipse;
        }

        // Sweep angle in degrees: -90 is the 12 o'clock position (top of gauge).
        double sweep = percentage / 100d * 359.999;
        // For example, 25 % gives a sweep of about 90, so with the defaults the arc ends at angle
        // 0, which is (240, 124).
        var start = PointOnCircle(cx, cy, r, -90d);
        var end = PointOnCircle(cx, cy, r, -90d + sweep);

        var figure = new PathFigure
        {
            StartPoint = start,
            IsClosed = false,
        };
        // Large arc flag is true iff the sweep exceeds 180 deg; SweepDirection.Clockwise keeps
        // the arc running clockwise on screen from the top.
        figure.Segments.Add(new ArcSegment(
            end,
            new System.Windows.Size(r, r),
            0,
            isLargeArc: sweep > 180,
            sweepDirection: SweepDirection.Clockwise,
            isStroked: true));

        var geometry = new PathGeometry(new[] { figure });
        // Freezing makes the geometry read-only, so WPF needs no change tracking on it.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// A two-way binding gets Binding.DoNothing back, so the source value is left unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>Project a point on a circle into screen coordinates (y down).</summary>
    private static Point PointOnCircle(double cx, double cy, double radius, double angleDegrees)
    {
        // Degrees are converted to radians; because screen y grows downward, increasing angles
        // move clockwise.
        double theta = angleDegrees * System.Math.PI / 180d;
        return new Point(
            cx + radius * System.Math.Cos(theta),
            cy + radius * System.Math.Sin(theta));
    }
}
