using System.Windows;
using System.Windows.Media;

namespace FluxDM.App.Controls;

/// <summary>
/// The Session tab's one-hour trend: line plus a whisper-light area fill so
/// the stroke has body instead of floating on empty space, over ruler lines
/// and a titled range. Resolution adapts to the control width.
/// </summary>
public sealed class SessionChart : FrameworkElement
{
    private static FrameworkPropertyMetadata Render(object def)
        => new(def, FrameworkPropertyMetadataOptions.AffectsRender);

    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(nameof(Samples), typeof(IReadOnlyList<double>), typeof(SessionChart), Render(Array.Empty<double>()));
    public static readonly DependencyProperty DivisorProperty =
        DependencyProperty.Register(nameof(Divisor), typeof(double), typeof(SessionChart), Render(1024.0 * 1024));
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(SessionChart), Render(Brushes.RoyalBlue));
    public static readonly DependencyProperty GridBrushProperty =
        DependencyProperty.Register(nameof(GridBrush), typeof(Brush), typeof(SessionChart), Render(Brushes.LightGray));
    public static readonly DependencyProperty LabelBrushProperty =
        DependencyProperty.Register(nameof(LabelBrush), typeof(Brush), typeof(SessionChart), Render(Brushes.Gray));
    public static readonly DependencyProperty StartLabelProperty =
        DependencyProperty.Register(nameof(StartLabel), typeof(string), typeof(SessionChart), Render(""));
    public static readonly DependencyProperty MidLabelProperty =
        DependencyProperty.Register(nameof(MidLabel), typeof(string), typeof(SessionChart), Render(""));
    public static readonly DependencyProperty EndLabelProperty =
        DependencyProperty.Register(nameof(EndLabel), typeof(string), typeof(SessionChart), Render(""));

    private static readonly Typeface Face = new("Segoe UI Variable Text");

    public IReadOnlyList<double>? Samples { get => (IReadOnlyList<double>?)GetValue(SamplesProperty); set => SetValue(SamplesProperty, value); }
    public double Divisor { get => (double)GetValue(DivisorProperty); set => SetValue(DivisorProperty, value); }

    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    public Brush? GridBrush { get => (Brush?)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }

    public Brush? LabelBrush { get => (Brush?)GetValue(LabelBrushProperty); set => SetValue(LabelBrushProperty, value); }

    public string? StartLabel { get => (string?)GetValue(StartLabelProperty); set => SetValue(StartLabelProperty, value); }

    public string? MidLabel { get => (string?)GetValue(MidLabelProperty); set => SetValue(MidLabelProperty, value); }

    public string? EndLabel { get => (string?)GetValue(EndLabelProperty); set => SetValue(EndLabelProperty, value); }

    /// <summary>
    /// Returns the smallest of 1, 2, 2.5, 4, 5 or 10 times a power of ten that is at least v. For
    /// example, 3.7 gives 4, 0.37 gives 0.4 and 27 gives 40. Zero or less gives 1.
    /// </summary>
    private static double NiceStep(double v)
    {
        if (v <= 0) return 1;
        double pow = Math.Pow(10, Math.Floor(Math.Log10(v)));
        foreach (var m in new[] { 1.0, 2, 2.5, 4, 5, 10 })
            if (m * pow >= v) return m * pow;
        return 10 * pow;
    }

    /// <summary>
    /// Labels use invariant culture and this element's DPI so that text measures and renders at the
    /// correct pixel size.
    /// </summary>
    private FormattedText Text(string s, double size)
        => new(s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
               Face, size, LabelBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below this size the gutter and label band would leave no plot area.
        if (w < 60 || h < 50) return;
        var samples = Samples ?? Array.Empty<double>();
        // A zero or negative Divisor is treated as 1 rather than dividing by it.
        double div = Divisor > 0 ? Divisor : 1;

        // Ruler values and the scale's widest label set the gutter width,
        // so axis text can never collide with the plot at any window size.
        double peak = samples.Count == 0 ? 0 : samples.Max() / div;
        // Four equal steps cover the peak. A peak of 37 gives a step of 10 and a top of 40; an
        // empty or all-zero series gives a step of 1 and a top of 4. A step is never below the
        // labels' one decimal, 0.1.
        double step = Math.Max(0.1, NiceStep(peak / 4.0));
        double top = step * 4;
        var rulers = Enumerable.Range(0, 5)
            .Select(i => Text((step * i).ToString(step < 1 ? "0.#" : "0",
                System.Globalization.CultureInfo.InvariantCulture), 9.75))
            .ToList();
        // The gutter is the widest ruler label plus an 8px gap and a 2px margin.
        double left = rulers.Max(t => t.Width) + 8 + 2;
        double plotW = w - left - 2;
        // 22px at the bottom holds the range labels, and 6px at the top keeps the top ruler's
        // label from being cut.
        double plotH = h - 22 - 6;
        double y0 = 6;

        // Ruler line first, then labels, then the trend on top of both.
        var grid = new Pen(GridBrush, 1);
        grid.Freeze();
        for (int i = 0; i <= 4; i++)
        {
            // i=0 is the bottom ruler; each step up is a quarter of plotH.
            double y = Math.Round(y0 + plotH - plotH * i / 4) + 0.5;
            dc.DrawLine(grid, new Point(left, y), new Point(left + plotW, y));
            var t = rulers[i];
            // Labels are right-aligned 8px left of the plot and centred on their ruler.
            dc.DrawText(t, new Point(left - 8 - t.Width, y - t.Height / 2));
        }
        // Axis proper under the line.
        dc.DrawLine(grid, new Point(left + 0.5, y0), new Point(left + 0.5, y0 + plotH));

        // Range titled, not implied with arrows.
        var labels = new[] { StartLabel, MidLabel, EndLabel };
        for (int i = 0; i < 3; i++)
        {
            if (!string.IsNullOrEmpty(labels[i]))
            {
                var t = Text(labels[i]!, 8.25);
                // The start label is left-aligned, the mid label centred, and the end label
                // right-aligned to the plot edges.
                double lx = i == 0 ? left : i == 1 ? left + plotW / 2 - t.Width / 2 : left + plotW - t.Width;
                dc.DrawText(t, new Point(lx, y0 + plotH + 1));
            }
        }

        // First real reading starts the line; pre-data zeros are not history.
        int start = 0;
        while (start < samples.Count - 1 && samples[start] <= 0) start++;
        // At least two points from the first reading on are needed for a segment.
        if (samples.Count < 2 || samples.Count - start < 2) return;

        // Spacing uses the full sample count, so skipped leading zeros still take their slots and
        // the line begins partway across.
        double dx = plotW / (samples.Count - 1);
        Point P(int i) => new(left + i * dx, y0 + plotH - plotH * Math.Min(1, samples[i] / div / top));

        var line = new StreamGeometry();
        var fill = new StreamGeometry();
        using (var gl = line.Open())
        using (var gf = fill.Open())
        {
            var p0 = P(start);
            gl.BeginFigure(p0, isFilled: false, isClosed: false);
            gf.BeginFigure(new Point(p0.X, y0 + plotH), isFilled: true, isClosed: true);
            gf.LineTo(p0, isStroked: false, isSmoothJoin: false);
            for (int i = start + 1; i < samples.Count; i++)
            {
                var a = P(i - 1);
                var b = P(i);
                // Both control points sit at the horizontal midpoint at the two samples' heights.
                // The curve passes through every sample and never rises or dips beyond them.
                var cp1 = new Point(a.X + (b.X - a.X) / 2, a.Y);
                var cp2 = new Point(a.X + (b.X - a.X) / 2, b.Y);
                gl.BezierTo(cp1, cp2, b, true, true);
                gf.BezierTo(cp1, cp2, b, true, true);
            }
            // Close the fill back to the axis so the band reads as deliberate.
            gf.LineTo(new Point(P(samples.Count - 1).X, y0 + plotH), false, false);
        }
        line.Freeze();
        fill.Freeze();

        var c = (Stroke as SolidColorBrush)?.Color ?? Colors.RoyalBlue;
        // The area fades from alpha 110 at the top to 8 at the bottom, with the color taken only
        // from a solid stroke.
        var area = new LinearGradientBrush(Color.FromArgb(110, c.R, c.G, c.B), Color.FromArgb(8, c.R, c.G, c.B), 90);
        area.Freeze();
        var stroke = new Pen(Stroke, 2.5) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        stroke.Freeze();
        dc.DrawGeometry(area, null, fill);
        dc.DrawGeometry(null, stroke, line);
    }
}
