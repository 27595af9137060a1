using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace FluxDM.App.Controls;

/// <summary>
/// Eases <see cref="ProgressBar.Value"/> toward each new value with a
/// handoff animation instead of jumping in one-second slabs. Large gaps
/// (resume, seek, repair) and hidden bars bypass the tween and land
/// directly, so no progress is ever fake or lost.
/// </summary>
public static class SmoothProgress
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.RegisterAttached("Value", typeof(double), typeof(SmoothProgress),
            new PropertyMetadata(0d, OnChanged));

    public static double GetValue(DependencyObject o) => (double)o.GetValue(ValueProperty);
    public static void SetValue(DependencyObject o, double v) => o.SetValue(ValueProperty, v);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Targets that are not a ProgressBar are ignored.
        if (d is not ProgressBar bar) return;
        var to = (double)e.NewValue;
        // Backward jumps (restart-in-place at 0, truncation) or large
        // forward gaps (resume, seek) read more honestly without motion.
        if (to < bar.Value
            || Math.Abs(to - bar.Value) > 50
            || !bar.IsVisible)
        {
            // Clearing the animation is required; otherwise its held value would keep overriding
            // the local Value set next.
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = to;
            return;
        }
        // Each update gets a 450ms ease-out from wherever the bar currently shows.
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(450))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        // Handoff replaces a running animation seamlessly instead of
        // leaving a stepped base-value snap.
        bar.BeginAnimation(RangeBase.ValueProperty, anim, HandoffBehavior.SnapshotAndReplace);
    }
}
