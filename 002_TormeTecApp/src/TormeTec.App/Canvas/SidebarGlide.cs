using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TormeTec.App.Canvas
{
    /// <summary>
    /// The bottom sheet's own appearance — glide up from the bottom, glide back down.
    /// </summary>
    internal static class SidebarGlide
    {
        public static readonly Duration Time = new(TimeSpan.FromSeconds(0.2));
        // What each element was last asked to be, and the margin it rests at.
        private static readonly ConditionalWeakTable<FrameworkElement, Wanted> wanted = new();

        /// <summary>
        /// Show or clear an element. With <c>animate</c> it glides up, or back down and out,
        /// instead of appearing and vanishing. The state a change leaves is known
        /// immediately either way; only what you see takes a moment.
        /// </summary>
        public static void Show(FrameworkElement e, bool shown, bool animate)
        {
            // A layout transform shrinks the space the element takes, not just how it is drawn.
            var scale = e.LayoutTransform as ScaleTransform;
            if (scale == null) { scale = new ScaleTransform(1, 1); e.LayoutTransform = scale; }
            // An element seen for the first time starts from how it looks now.
            var w = wanted.GetValue(e, _ => new Wanted { Shown = e.Visibility == Visibility.Visible, Margin = e.Margin });
            bool prev = w.Shown;
            w.Shown = shown;

            // When Windows turns client-area animations off, the change applies at once, even if
            // `animate` is true.
            if (!animate || !SystemParameters.ClientAreaAnimation)
            { Settle(); e.Visibility = shown ? Visibility.Visible : Visibility.Collapsed; return; }
            // Return only when already settled in the asked state. A repeated hide during its own
            // glide-out does not return here and restarts the hide.
            if (shown == prev && (shown ? e.Visibility == Visibility.Visible : e.Visibility != Visibility.Visible)) return;

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The vertical margin folds away together with the height.
            var under = new Thickness(w.Margin.Left, 0, w.Margin.Right, 0);
            if (shown)
            {
                // A hide still in flight leaves the element visible, so the show picks up from the
                // current animated height, opacity and margin instead of snapping to zero.
                if (e.Visibility != Visibility.Visible)
                { scale.ScaleY = 0; e.Opacity = 0; e.Margin = under; e.Visibility = Visibility.Visible; }
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, Time) { EasingFunction = ease });
                e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, Time) { EasingFunction = ease });
                e.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(w.Margin, Time) { EasingFunction = ease });
            }
            else
            {
                var slide = new DoubleAnimation(0, Time) { EasingFunction = ease };
                slide.Completed += (_, _) =>
                {
                    // The Completed handler is delivered through the dispatcher and can land AFTER Show(true)
                    // has run again (open-close-open inside 200 ms). Only collapse if still asked to be hidden.
                    if (!w.Shown) { Settle(); e.Visibility = Visibility.Collapsed; }
                };
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, slide);
                e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, Time) { EasingFunction = ease });
                e.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(under, Time) { EasingFunction = ease });
            }

            void Settle()
            {
                // Clearing each animation is needed because a finished animation keeps holding its
                // end value over the local values set below.
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                e.BeginAnimation(UIElement.OpacityProperty, null);
                e.BeginAnimation(FrameworkElement.MarginProperty, null);
                scale.ScaleY = 1; e.Opacity = 1; e.Margin = w.Margin;
            }
        }

        /// <summary>
        /// Whether an element is <i>supposed</i> to be shown — gliding out or not.
        /// The two answers may differ while a hide is in flight.
        /// Elements this glide has never seen answer as they look.
        /// </summary>
        public static bool IsShown(FrameworkElement e)
            => wanted.TryGetValue(e, out var w) ? w.Shown : e.Visibility == Visibility.Visible;

        // What a glide remembers about an element independently of its visibility.
        private sealed class Wanted { public bool Shown; public Thickness Margin; }
    }
}
