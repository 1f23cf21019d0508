using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TormeTec.Core;

namespace TormeTec.App.Plans;

/// <summary>
/// One calm suggestion stacked above the capture bar: gold, with a
/// title, one useful line, the purple Get Pro pill and a second door.
/// Nothing here is a card of its own; it is the one controller drawing
/// the note.
/// </summary>
sealed class PlanNoteCard : Border
{
  public PlanNoteCard()
  {
    Visibility = Visibility.Collapsed;
    Margin = new(0, 0, 0, 10);
    CornerRadius = new(14);
    Padding = new(12);
    BorderBrush = PlanLook.B(Color.FromArgb(18, 0, 0, 0));
    BorderThickness = new(1);
    // Gold.
    Background = PlanLook.B(Color.FromRgb(0xFF, 0xDE, 0x78));
    // Subscribing on Loaded and dropping it on Unloaded keeps the static Planning.Changed event
    // from holding a card that has left the tree. Each load refreshes at once, because changes
    // made while the card was away were never heard.
    Loaded += (_, _) => { Planning.Changed += Changed; Refresh(); };
    Unloaded += (_, _) => Planning.Changed -= Changed;
  }

  public PlanNote? Note { get; private set; }

  /// Fires after every refresh: the center sizes itself against whatever
  /// this card turns out to be.
  public Action? Refreshed { get; set; }

  /// The center's self-test reads the controls themselves: the note in
  /// words, and the two doors it would press.
  public List<string> Lines() => Note is null
    ? new()
    : [Note.Title, Note.Body, "[" + (shownPrimary ?? Note.Primary.Item1) + "]", "[" + Note.Secondary.Item1 + "]"];

  /// How many lines the note's title takes on screen. A card not shown
  /// says zero.
  public int TitleLines => titleBlock?.ActualHeight > 0
    ? (int)Math.Round(titleBlock.ActualHeight / (titleBlock.FontSize * titleBlock.FontFamily.LineSpacing)) : 0;
  /// <summary>
  /// Set by Build. TitleLines and PillFace find their way into the note's tree from it.
  /// </summary>
  TextBlock? titleBlock;
  string? shownPrimary;

  /// The pill face's height.
  public const double PillHeight = 26;

  /// The card's Get Pro pill face.
  public Border? PillFace => (titleBlock?.Parent as StackPanel)?.Children.OfType<WrapPanel>().FirstOrDefault()
    ?.Children.OfType<Button>().FirstOrDefault()?.Content as Border;

  /// The note carries no close pill of its own.
  public bool HasClose => false;

  void Changed()
  {
    // A lookup or a save can land off the window thread; WPF elements
    // answer only on theirs.
    if (!Dispatcher.CheckAccess())
    {
      // Queued without waiting: this returns at once and the refresh runs later on the window
      // thread.
      _ = Dispatcher.BeginInvoke(Refresh);
      return;
    }
    Refresh();
  }

  public void Refresh()
  {
    var note = Planning.Notes.Current(Planning.Info, Planning.Visible, DateTimeOffset.Now);
    // Rebuilds only when the note changes or the shown state disagrees with it, so an unchanged
    // note keeps its built row. Refreshed fires below either way.
    if (note != Note || (Visibility == Visibility.Visible) != (note is not null))
    {
      Note = note;
      Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
      Child = note is null ? null : Build(note);
    }
    Refreshed?.Invoke();
  }

  UIElement Build(PlanNote note)
  {
    var stack = new StackPanel();
    var title = PlanLook.Text(note.Title, 13, PlanLook.Ink, FontWeights.Bold);
    title.Margin = new(0, 1, 0, 0);
    titleBlock = title;
    stack.Children.Add(title);
    var body = PlanLook.Text(note.Body, 11.5, PlanLook.Ink);
    body.Opacity = 0.85;
    body.Margin = new(0, 5, 0, 0);
    stack.Children.Add(body);
    // The row rebuilds only when the wording it shows changes: the short
    // wording once the full one outgrows the card, the full one again
    // once the card grows past where it fits.
    var row = Row(note.Primary.Item1);
    // The -6 bottom margin lets the row reach into the card's 12px bottom padding, leaving 6.
    row.Margin = new(0, 8, 0, -6);
    stack.Children.Add(row);
    // Lines() and the resize handler compare against this wording, the one actually on screen.
    shownPrimary = note.Primary.Item1;
    stack.SizeChanged += (_, e) =>
    {
      var width = e.NewSize.Width;
      if (width <= 0) { return; }
      // Two steps: 13px where the bold title fits the card, else 12px.
      title.FontSize = Wide(note.Title, 13) <= width ? 13 : 12;
      // The full row is measured at its natural width. The short wording is used only when the
      // note has one and that row is wider than the stack.
      var words = note.PrimaryShort is { } cut && Measure(Row(note.Primary.Item1)) > width ? cut : note.Primary.Item1;
      // When the wording on screen would not change there is no rebuild, so resizes that keep the
      // same wording leave the row alone.
      if (words == shownPrimary) { return; }
      // A row no longer in this stack gives -1, and nothing is replaced.
      var index = stack.Children.IndexOf(row);
      if (index < 0) { return; }
      shownPrimary = words;
      var next = Row(words);
      next.Margin = row.Margin;
      stack.Children.RemoveAt(index);
      stack.Children.Insert(index, next);
      // The handler keeps the live row, so the next resize finds it by index.
      row = next;
    };
    return stack;

    // The wrap row: the pill and the note's second door side by side.
    WrapPanel Row(string label) => PlanLook.Row(10, NotePill(label, () => Perform(note.Primary.Item2, note)),
      PlanLook.Link(note.Secondary.Item1, () => Perform(note.Secondary.Item2, note), PlanLook.PurpleDeep, 12));

    // The title's width in bold at a given size.
    double Wide(string text, double size) => new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
      new Typeface(title.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), size, Brushes.Black, 1)
      .WidthIncludingTrailingWhitespace + 1;
  }

  /// The note's pill: a violet face of fixed height with its label
  /// centred, and the same focus ring as the other pills.
  internal static Button NotePill(string label, Action click)
  {
    var pill = PlanLook.Pill(label, PlanLook.Kind.Violet, click, 12d, false, false, true, null);
    if (pill.Content is Border face)
    {
      face.Padding = new(14, 0, 14, 0);
      face.Height = PillHeight;
      face.CornerRadius = new(13);
      if (face.Child is FrameworkElement text)
      {
        text.VerticalAlignment = VerticalAlignment.Center;
      }
    }
    pill.FocusVisualStyle = KeyboardReach.Ring(13);
    return pill;
  }

  /// An element's natural width, unconstrained.
  static double Measure(FrameworkElement e) { e.Measure(new(double.PositiveInfinity, double.PositiveInfinity)); return e.DesiredSize.Width; }

  static void Close(PlanNote note)
  {
    Planning.Notes.Close(note, Planning.Info, DateTimeOffset.Now);
    // The note's own change is not on the plan-change list, so say it.
    Planning.Poke();
  }

  public static void Perform(PlanNote.Act action, PlanNote note)
  {
    switch (action)
    {
      case PlanNote.Act.GetPro:
        // Some notes close as their Get Pro opens the plans.
        if (PlanNoteRules.ClosesOnGetPro(note))
        {
          Close(note);
        }
        Planning.OpenPage();
        break;
      case PlanNote.Act.Dismiss:
        Close(note);
        break;
      // Any other action opens the plans page and closes nothing.
      default:
        Planning.OpenPage();
        break;
    }
  }
}
