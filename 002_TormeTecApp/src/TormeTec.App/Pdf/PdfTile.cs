using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using PdfImportRules = TormeTec.Core.PdfImportRules;
using Theme = TormeTec.App.Canvas.Theme;

namespace TormeTec.App.Pdf;

// One page in <see cref="PdfPageGrid"/>.  The paper, then a dim that
// shows while something else is picked, then a butter ring that
// shows while this one is, then a check badge in the corner and the
// page's label on a pill under the paper.
internal sealed class PdfTile : Grid {
    private readonly Border paper;
    private readonly Border dim;
    private readonly Border outline;
    private readonly Border pill;
    private readonly Grid badge;
    private readonly TextBlock number;
    private bool sharpShown;
    private bool sharpAsked;
    private readonly Image picture = new() { Stretch = Stretch.Uniform };
    private readonly DropShadowEffect shadow = new() {
        BlurRadius = 12, ShadowDepth = 4, Direction = 270, Opacity = 0.45, Color = Colors.Black,
    };
    private readonly ScaleTransform scale = new(1, 1);

    internal PdfPageGrid Grid { get; }
    internal int Count { get; }
    public int Index { get; }
    public Task? Pending { get; private set; }
    public bool HasPicture => picture.Source is not null;
    public double TargetScale { get; private set; } = 1;
    public int Pops { get; private set; }
    /// <summary>
    /// True when Windows client-area animations are turned off.
    /// </summary>
    private static bool Still => !SystemParameters.ClientAreaAnimation;

    public PdfTile(PdfPageGrid grid, int index, int count, string label) {
        Grid = grid;
        Index = index;
        Count = count;
        Cursor = Cursors.Hand;
        paper = new Border {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(4),
            Child = picture,
            Effect = shadow,
            VerticalAlignment = VerticalAlignment.Top,
        };
        dim = new Border {
            Background = new SolidColorBrush(Color.FromArgb(0x38, 0x1C, 0x0E, 0x46)),
            CornerRadius = new CornerRadius(4),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Top,
        };
        outline = new Border {
            BorderBrush = new SolidColorBrush(PdfImportView.Butter),
            BorderThickness = new Thickness(4),
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(-5),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Top,
        };
        badge = new Grid {
            Width = 24,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -7, -7, 0),
            IsHitTestVisible = false,
        };
        badge.Children.Add(new Ellipse {
            Fill = new SolidColorBrush(PdfImportView.Butter),
            Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 1, Opacity = 0.3, Direction = 270 },
        });
        badge.Children.Add(new System.Windows.Shapes.Path {
            Data = Geometry.Parse("M 7,12.5 L 10.5,16 L 17.5,8.5"),
            Stroke = new SolidColorBrush(PdfImportView.Ink),
            StrokeThickness = 2.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        });
        number = new TextBlock {
            Text = label,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            FontFamily = Theme.Ui,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        pill = new Border {
            Child = number,
            CornerRadius = new CornerRadius(11),
            Height = 22,
            MinWidth = 26,
            Padding = new Thickness(8, 0, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
        };
        Children.Add(paper);
        Children.Add(dim);
        Children.Add(outline);
        Children.Add(badge);
        Children.Add(pill);
        MouseLeftButtonDown += (_, e) => {
            grid.Pick(Index);
            // Marked handled so the press stops here and does not bubble on to the tile's parents.
            e.Handled = true;
        };
        MouseEnter += (_, _) => grid.Hover(Index);
        MouseLeave += (_, _) => {
            // The hover is cleared only if it still points at this tile, so a newer hover on a
            // neighbour is not undone.
            if (grid.Hovered == Index) {
                grid.Hover(null);
            }
        };
        // The origin is the centre, so the tile grows and shrinks about its middle rather than its
        // corner.
        RenderTransform = scale;
        RenderTransformOrigin = new Point(0.5, 0.5);
    }

    public void Hover(bool on) {
        TargetScale = on ? PdfImportRules.HoverScale(Width) : 1;
        // A hovered tile sits above its neighbours, so its enlarged edges are drawn over theirs,
        // not under them.
        SetZIndex(this, on ? 1 : 0);
        Animate(new DoubleAnimation(TargetScale, TimeSpan.FromSeconds(0.20)) {
            EasingFunction = new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut },
        });
    }

    // A pick: down to 95% in 60 ms and back with an elastic settle,
    // starting from wherever the hover left the scale.  With Windows
    // animations off nothing moves, but the count still ticks.
    public void Pop() {
        Pops++;
        if (Still) {
            return;
        }
        // The pop scales from the hover scale. With a hover scale of 1.05, the press bottoms out
        // at about 0.9975.
        var from = TargetScale;
        var press = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(0.34) };
        press.KeyFrames.Add(new EasingDoubleKeyFrame(from * 0.95,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.06)), new QuadraticEase {
                EasingMode = EasingMode.EaseOut,
            }));
        press.KeyFrames.Add(new EasingDoubleKeyFrame(from,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.34)), new ElasticEase {
                Oscillations = 1, Springiness = 5, EasingMode = EasingMode.EaseOut,
            }));
        Animate(press);
    }

    // With Windows animations off the scale jumps straight to its target.
    private void Animate(AnimationTimeline animation) {
        if (Still) {
            // A running animation overrides a local value, so it is removed before the scale is
            // set directly.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scale.ScaleX = scale.ScaleY = TargetScale;
            return;
        }
        // The one timeline drives both axes, so the page never stretches out of shape.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
    }

    public void Place(Rect f) {
        Width = f.Width;
        // The extra 8 is the gap above the pill, and 22 is the pill's own height.
        Height = f.Height + 8 + 22;
        paper.Height = dim.Height = f.Height;
        // The ring reaches 5 past the paper on both ends.
        outline.Height = f.Height + 10;
        System.Windows.Controls.Canvas.SetLeft(this, f.X);
        System.Windows.Controls.Canvas.SetTop(this, f.Y);
    }

    // A picked page wears the ring, the check and a butter pill; the
    // others dim while any page is picked.
    public void Look(bool picked, bool anyPicked) {
        outline.Visibility = badge.Visibility = picked ? Visibility.Visible : Visibility.Hidden;
        dim.Visibility = !picked && anyPicked ? Visibility.Visible : Visibility.Hidden;
        pill.Background = picked ? new SolidColorBrush(PdfImportView.Butter) : Brushes.Transparent;
        number.Foreground = picked ? new SolidColorBrush(PdfImportView.Ink)
            : new SolidColorBrush(Color.FromArgb(0xC7, 0xFF, 0xFF, 0xFF));
        // A picked page glows butter instead of casting a shadow.
        shadow.Color = picked ? PdfImportView.Butter : Colors.Black;
        shadow.Opacity = picked ? 0.8 : 0.45;
        shadow.BlurRadius = picked ? 18 : 12;
        shadow.ShadowDepth = picked ? 0 : 4;
        (UIElementAutomationPeer.FromElement(this) as PdfTilePeer)?.Changed(picked);
    }

    // The sharp render is asked for once; a soft one only while nothing
    // is showing and nothing is on its way.
    public void Want(IImportPages pages, bool sharp) {
        if (sharp && !sharpAsked) {
            sharpAsked = true;
            // Pending now tracks the sharp render, so the soft request below is skipped once a
            // sharp one is on its way.
            Pending = Show(pages.Thumbnail(Index, true), sharp: true);
        }
        // A soft render is requested only for a blank tile with nothing in flight.
        if (picture.Source is null && Pending is null) {
            Pending = Show(pages.Thumbnail(Index, false));
        }
    }

    // A soft render that lands after the sharp one is dropped.
    private async Task Show(Task<System.Windows.Media.Imaging.BitmapSource?> made,
        bool sharp = false) {
        // A failed render leaves whatever picture is already showing.
        var image = await made;
        if (image is null) {
            return;
        }
        // The picture is only touched on the tile's dispatcher thread.
        await Dispatcher.InvokeAsync(() => {
            // A soft image never replaces a sharp one, whichever finishes first.
            if (!sharp && sharpShown) {
                return;
            }
            if (sharp) {
                sharpShown = true;
            }
            picture.Source = image;
        });
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new PdfTilePeer(this);
}

// A page as a screen reader finds it: a check box named after the page,
// toggled to pick it.
internal sealed class PdfTilePeer(PdfTile tile) : FrameworkElementAutomationPeer(tile), IToggleProvider {
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.CheckBox;
    protected override string GetNameCore() => tile.Grid.Pages.Spoken(tile.Index);
    protected override string GetClassNameCore() => "PdfPage";
    protected override bool IsControlElementCore() => true;
    protected override bool IsContentElementCore() => true;
    // The paper and its marks are the page itself, not children to read out.
    protected override List<AutomationPeer>? GetChildrenCore() => null;

    public override object? GetPattern(PatternInterface p) {
        // Only the toggle pattern is answered here. Every other pattern is left to the base peer.
        return p == PatternInterface.Toggle ? this : base.GetPattern(p);
    }

    public ToggleState ToggleState => tile.Grid.IsPicked(tile.Index) ? ToggleState.On : ToggleState.Off;

    public void Toggle() {
        // Focus moves to the page before the pick, so the reader stays on the page it toggled.
        tile.Grid.FocusPage(tile.Index);
        tile.Grid.Click(tile.Index, false, true);
    }

    protected override void SetFocusCore() {
        tile.Grid.FocusPage(tile.Index);
    }

    /// <summary>
    /// Only two states exist, so the old value is always the opposite of the new one.
    /// </summary>
    internal void Changed(bool picked) => RaisePropertyChangedEvent(
        TogglePatternIdentifiers.ToggleStateProperty,
        picked ? ToggleState.Off : ToggleState.On, picked ? ToggleState.On : ToggleState.Off);
}
