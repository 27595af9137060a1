/*
 * Holds two render-only controls whose dependency properties all use AffectsRender, so any change
 * to them redraws the control through OnRender. SpeedGraph turns a sample list into a smoothed
 * line with a fading fill, placed against a fixed 60-slot time axis and scaled to the largest
 * sample, with optional quarter grid lines. SegmentBar paints a rounded track, then fills each
 * segment's downloaded span at its position relative to Total and marks where active segments
 * currently end. The two controls share no state.
 */
using System.Windows;
using System.Windows.Media;

namespace FluxDM.App.Controls;

/// <summary>
/// Read-only trend line for one measurement with a soft fill below it.
/// Points are right-aligned on a fixed 60-sample time axis.
/// </summary>
public sealed class SpeedGraph : FrameworkElement
{
    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(nameof(Samples), typeof(IReadOnlyList<double>), typeof(SpeedGraph),
            new FrameworkPropertyMetadata(Array.Empty<double>(), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(SpeedGraph),
            new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowGridProperty =
        DependencyProperty.Register(nameof(ShowGrid), typeof(bool), typeof(SpeedGraph),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GridBrushProperty =
        DependencyProperty.Register(nameof(GridBrush), typeof(Brush), typeof(SpeedGraph),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromArgb(28, 128, 128, 128)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<double>? Samples { get => (IReadOnlyList<double>?)GetValue(SamplesProperty); set => SetValue(SamplesProperty, value); }
    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    public bool ShowGrid { get => (bool)GetValue(ShowGridProperty); set => SetValue(ShowGridProperty, value); }

    public Brush? GridBrush { get => (Brush?)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 4 || h < 4) return;
        // Painting a transparent rectangle over the full bounds lets the whole area take hit
        // tests, not only the drawn stroke.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        if (ShowGrid)
        {
            // Three subtle reference lines at exact quarters; a 0.5px offset keeps them crisp.
            var pen = new Pen(GridBrush, 1);
            pen.Freeze();
            for (int i = 1; i < 4; i++)
            {
                // With h = 100 the lines land at 25.5, 50.5 and 75.5.
                double y = Math.Round(h * i / 4) + 0.5;
                dc.DrawLine(pen, new Point(0, y), new Point(w, y));
            }
        }

        var s = Samples ?? Array.Empty<double>();
        // With fewer than two samples only the grid, if any, is drawn.
        if (s.Count < 2) return;

        const int Hold = 60;
        // Adds 15% headroom above the peak, with a floor of 1024. A peak of 2000 gives a max of
        // 2300, and an all-zero series gives 1024, so its line lies flat along the bottom.
        double max = Math.Max(s.Max() * 1.15, 1024d);
        double step = w / (Hold - 1);
        // The last sample always sits at the right edge. With w = 590 the step is 10, so 30
        // samples give x0 = 300. More than 60 samples give a negative x0, which places the oldest
        // points left of the control.
        double x0 = w - (s.Count - 1) * step;
        // Maps 0 to h - 1.5 and max to 1.5, keeping a margin for the stroke. With h = 40, a zero
        // sample sits at 38.5.
        Point P(int i) => new(x0 + i * step, h - 1.5 - (h - 3) * (s[i] / max));

        var line = new StreamGeometry();
        var fill = new StreamGeometry();
        using (var gl = line.Open())
        using (var gf = fill.Open())
        {
            gl.BeginFigure(P(0), false, false);
            // The fill starts on the bottom edge under the first point, then rises to it.
            gf.BeginFigure(new Point(x0, h), true, true);
            gf.LineTo(P(0), false, false);
            for (int i = 1; i < s.Count; i++)
            {
                var a = P(i - 1);
                var b = P(i);
                // Each sample becomes the control point of a quadratic curve ending at the
                // midpoint to the next sample, which rounds the corners. Only the first and last
                // samples lie on the line itself.
                var m = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                gl.QuadraticBezierTo(a, m, true, true);
                gf.QuadraticBezierTo(a, m, false, true);
            }
            gl.LineTo(P(s.Count - 1), true, true);
            gf.LineTo(P(s.Count - 1), false, true);
            // The last point's x equals w, so this drops straight down, and the closed figure runs
            // back along the bottom.
            gf.LineTo(new Point(w, h), false, false);
        }
        line.Freeze();
        fill.Freeze();

        // A brush that is not a SolidColorBrush falls back to DodgerBlue for the fill, while the
        // stroke still uses Stroke.
        var c = (Stroke as SolidColorBrush)?.Color ?? Colors.DodgerBlue;
        var soft = new LinearGradientBrush(
            Color.FromArgb(90, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B), 90);
        soft.Freeze();
        var stroke = new Pen(Stroke, 1.6) { LineJoin = PenLineJoin.Round };
        stroke.Freeze();
        dc.DrawGeometry(soft, null, fill);
        dc.DrawGeometry(null, stroke, line);
    }
}

/// <summary>Segment progress plus active-connection markers on a one-pixel axis.</summary>
public sealed class SegmentBar : FrameworkElement
{
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.Register(nameof(Segments), typeof(IReadOnlyList<FluxDM.Core.Models.Segment>), typeof(SegmentBar),
            new FrameworkPropertyMetadata(Array.Empty<FluxDM.Core.Models.Segment>(), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TotalProperty =
        DependencyProperty.Register(nameof(Total), typeof(long), typeof(SegmentBar),
            new FrameworkPropertyMetadata(0L, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(SegmentBar),
            new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(SegmentBar),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<FluxDM.Core.Models.Segment>? Segments { get => (IReadOnlyList<FluxDM.Core.Models.Segment>?)GetValue(SegmentsProperty); set => SetValue(SegmentsProperty, value); }
    public long Total { get => (long)GetValue(TotalProperty); set => SetValue(TotalProperty, value); }
    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush? Track { get => (Brush?)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 2 || h < 2) return;
        // A corner radius of h / 2 gives pill-shaped ends. The clip has to be popped at the end of
        // OnRender.
        var clip = new RectangleGeometry(new Rect(0, 0, w, h), h / 2, h / 2);
        dc.PushClip(clip);
        dc.DrawRectangle(Track, null, new Rect(0, 0, w, h));
        var total = Total;
        // A Total of zero or less draws only the track, which also avoids dividing by zero.
        if (total > 0 && Segments != null)
        {
            var mark = new Pen(Brushes.White, 1.2);
            foreach (var sg in Segments)
            {
                // With w = 200 and Total = 1000, a segment starting at 250 with 100 downloaded
                // gives x = 50 and dw = 20.
                double x = w * sg.Start / total;
                double dw = w * sg.Downloaded / total;
                if (dw > 0)
                    dc.DrawRectangle(Fill, null, new Rect(x, 0, Math.Max(dw, 0.8), h));
                if (sg.Active && sg.End >= 0)
                {
                    // Snaps the marker to a pixel centre. An edge at 70.3 is drawn at 70.5.
                    double ex = Math.Round(x + dw) + 0.5;
                    dc.DrawLine(mark, new Point(ex, 0), new Point(ex, h));
                }
            }
        }
        dc.Pop();
    }
}
