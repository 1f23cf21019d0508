/*
 * Shows an import's pages as pickable thumbnails on a rounded card over a painted lightbox, with a
 * floating bar for the count, the layout choice, the optional place and the import button. The
 * constructor builds the header, the corner buttons, the PdfPageGrid and the bar, then ties
 * Picks.Changed to Refresh so texts and enabled states follow every pick. For a video source a
 * time field feeds AddFrame, which may rebuild Picks and the grid through Regrid while keeping
 * picks by their times. The host sizes the card with Fit or FillWindow; FillWindow changes the top
 * and bottom radii that Rounded reads when it clips the inner grid.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Media;
using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Animation; using System.Windows.Media.Effects; using System.Windows.Shapes;
using TormeTec.Core;
using TormeTec.App.History;
using Point = System.Windows.Point; using Size = System.Windows.Size; using Rect = System.Windows.Rect;
using Button = System.Windows.Controls.Button; using Orientation = System.Windows.Controls.Orientation; using Panel = System.Windows.Controls.Panel; using Brushes = System.Windows.Media.Brushes; using Colors = System.Windows.Media.Colors; using TextBox = System.Windows.Controls.TextBox; using Cursors = System.Windows.Input.Cursors; using HorizontalAlignment = System.Windows.HorizontalAlignment; using VerticalAlignment = System.Windows.VerticalAlignment; using Brush = System.Windows.Media.Brush; using Grid = System.Windows.Controls.Grid; using Path = System.Windows.Shapes.Path; using PointCollection = System.Windows.Media.PointCollection; using TextBlock = System.Windows.Controls.TextBlock; using Point3DCollection = System.Windows.Media.Media3D.Point3DCollection; using Vector = System.Windows.Vector; using Effect = System.Windows.Media.Effects.Effect;
using Color = System.Windows.Media.Color; using ComboBox = System.Windows.Controls.ComboBox; using Control = System.Windows.Controls.Control;
namespace TormeTec.App.Pdf;

/// <summary>An imported document laid out as selectable page thumbnails, on a lightbox card
/// with a bar that counts the picks and imports them.</summary>
sealed class PdfImportView : Grid {
  /// <summary>The restrained corner of the plans surface.</summary>
  public const double Corner = 22;
  /// <summary>The widest the pages card runs across a wide window.</summary>
  public const double CardMaxWidth = 1480;
  /// <summary>The tallest the pages card runs, so it stays a card over the lightbox.</summary>
  public const double CardMaxHeight = 1100;
  /// <summary>How high the middle hill rises at the right edge, leaving room for the bar.</summary>
  public const double BarRoom = 140;

  /// <summary>
  /// Butter and Ink are the import pill's fill and text, and Butter also colours the add-frame
  /// problem line.
  /// </summary>
  public static readonly Color Butter = Color.FromRgb(246, 201, 62), Ink = Color.FromRgb(28, 20, 48);
  /// <summary>
  /// Deep is the card's own background, the top of the lightbox gradient and the colour of the
  /// nearest hill, so that hill blends into the card.
  /// </summary>
  internal static readonly Color Deep = Color.FromRgb(28, 14, 70), Mid = Color.FromRgb(52, 28, 134),
    Low = Color.FromRgb(42, 22, 106);

  public IImportPages Pages { get; }
  /// <summary>
  /// Picks and Grid are both replaced by Regrid after a frame is added, so hold neither across an
  /// AddFrame call; read them from the view each time.
  /// </summary>
  public PdfPicks Picks { get; private set; } = null!;
  public PdfPageGrid Grid { get; private set; } = null!;
  /// <summary>
  /// Ignores the mouse; DrawHills empties and refills it each time the inner grid changes size.
  /// </summary>
  readonly System.Windows.Controls.Canvas hills = new() { IsHitTestVisible = false };
  readonly DockPanel body;
  /// <summary>
  /// Guards the SelectionChanged handler so a change made through SetLayout neither sets Touched
  /// nor rewrites the remembered preference.
  /// </summary>
  bool settingLayout;                             // do not mark ourselves as asked
  public TextBlock Subtitle { get; }
  public TextBox AddAt { get; }
  public Button AddButton { get; }
  public TextBlock AddProblem { get; }             // says why a frame could not be added
  /// <summary>
  /// Corner radii read by Rounded; while both equal Corner the clip is a plain rounded rectangle,
  /// and FillWindow sets top to 0 for a square top edge.
  /// </summary>
  double top = Corner, bottom = Corner;

  /// <summary>Whether the layout was chosen by hand.</summary>
  public bool Touched { get; private set; }
  /// <summary>
  /// Reads the current Picks, so after a Regrid it counts the rebuilt set.
  /// </summary>
  public bool AsksLayout => ImportLayoutRules.Asks(Touched, Prefs.ImportLayoutRemembered, Picks.Picked.Count);
  /// <summary>
  /// The try/finally clears the guard even if a selection handler throws, so later hand choices
  /// still count as touched.
  /// </summary>
  public void SetLayout(bool oneCanvas) {
    settingLayout = true;
    try { LayoutBox.SelectedIndex = oneCanvas ? 1 : 0; }
    finally { settingLayout = false; }
  }
  public System.Windows.Controls.Border Card { get; }
  public Border Bar { get; }
  public TextBlock CountText { get; }
  /// <summary>
  /// Index 1 is the AllOne entry and 0 the EachOwn entry, following the ItemsSource order set in
  /// the constructor.
  /// </summary>
  public bool OneCanvas => LayoutBox.SelectedIndex == 1;
  /// <summary>The places the pages can go.</summary>
  public IReadOnlyList<PdfImport.Place> Places { get; }
  /// <summary>The place the document was dropped on, if any.</summary>
  public PdfImport.Place? Fixed { get; }
  /// <summary>Where the pages go: the dropped-on place, else the one picked, else null.</summary>
  public string Place => Fixed?.Id ?? (PlaceBox?.SelectedItem as PdfImport.Place)?.Id!;
  /// <summary>Whether the surface asks for a place.</summary>
  public bool Asks => PlaceBox != null;
  /// <summary>
  /// Built only when no dropped place matched and PdfImportRules.Asks is true; otherwise null,
  /// which is what Asks tests.
  /// </summary>
  public ComboBox? PlaceBox { get; }
  /// <summary>How the pages come in: each on its own, or all on one canvas.</summary>
  public ComboBox LayoutBox { get; }
  public Button ImportButton { get; }
  public Button SelectAllButton { get; }
  public Button NoneButton { get; }
  public Button CancelButton { get; }
  /// <summary>
  /// Set by the host; Imported fires only from the import pill with at least one pick, Cancelled
  /// only from the Cancel button.
  /// </summary>
  public Action? Imported { get; set; }
  public Action? Cancelled { get; set; }

  /// <summary>
  /// A dropped id is matched against places by Id; an id with no match leaves Fixed null, and
  /// whether a picker appears then rests on PdfImportRules.Asks(dropped, places.Count).
  /// </summary>
  public PdfImportView(IImportPages pages, IReadOnlyList<PdfImport.Place> places, string? dropped) {
    Pages = pages;
    Places = places;
    // Sized to the page count before the grid is built, since the grid is made from this same
    // Picks.
    Picks = new(pages.Count);
    Fixed = dropped == null ? null : places.FirstOrDefault(p => p.Id == dropped);

    var inside = new Grid { ClipToBounds = true };
    // The backdrop layers go in first so the body and the bar, added later to the same grid, draw
    // above them.
    Lightbox(inside, hills);

    var kind = pages.Kind;
    var title = new TextBlock { Text = ImportKinds.Title(kind), FontSize = 30, FontWeight = FontWeights.Bold,
      Foreground = Brushes.White, FontFamily = Canvas.Theme.Ui };
    AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);

    var header = new StackPanel { Margin = new(30, 24, 16, 6) };
    header.Children.Add(title);
    header.Children.Add(new TextBlock {
      Text = pages.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = White(0.88),
      FontFamily = Canvas.Theme.Ui, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(0, 4, 0, 0),
    });
    Subtitle = new() {
      Text = SubtitleText(), FontSize = 13, FontWeight = FontWeights.Medium, Foreground = White(0.66),
      FontFamily = Canvas.Theme.Ui, Margin = new(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap,
    };
    header.Children.Add(Subtitle);

    // A video can have frames added by time.
    if (pages is VideoFrames frames) {
      var marks = new WrapPanel { Margin = new(0, 8, 0, 0) };
      marks.Children.Add(new TextBlock {
        Text = "Add a frame at", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = White(0.80),
        FontFamily = Canvas.Theme.Ui, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0),
      });
      var look = SettingsWindow.Palette.DarkLook;
      // AddAt, AddButton and AddProblem are assigned only for a video source and stay null
      // otherwise, despite their types; AddFrame checks for that before using them.
      AddAt = new() { Width = 84, FontSize = 13, Padding = new(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center, Style = SettingsWindow.InputStyleFor(look, typeof(TextBox)) };
      AutomationProperties.SetName(AddAt, "Time of a frame to add, like 1:20");
      // Enter takes the time; the button, once there is a time to take, offers it.
      AddAt.KeyDown += (_, e) => { if (e.Key == Key.Return) { AddFrame(); e.Handled = true; } };
      marks.Children.Add(AddAt);
      AddButton = Glass("Add frame", AddFrame);
      AutomationProperties.SetHelpText(AddButton, "Adds the frame at that time, picked");
      AddButton.Margin = new(8, 0, 0, 0);
      AddButton.IsEnabled = false;
      // A blank or whitespace-only time leaves the button off; Enter still calls AddFrame, whose
      // check reports the problem.
      AddAt.TextChanged += (_, _) => AddButton.IsEnabled = AddAt.Text.Trim().Length > 0;
      marks.Children.Add(AddButton);
      AddProblem = new TextBlock {
        FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Butter),
        FontFamily = Canvas.Theme.Ui, VerticalAlignment = VerticalAlignment.Center,
        Margin = new(10, 0, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed,
      };
      // Assertive so a screen reader speaks the reason at once.
      AutomationProperties.SetLiveSetting(AddProblem, AutomationLiveSetting.Assertive);
      marks.Children.Add(AddProblem);
      header.Children.Add(marks);
      // Each progress report recomputes the subtitle, which for a video includes whether the
      // frames are ready.
      frames.Progress += (_, _) => Subtitle.Text = SubtitleText();
    }

    SelectAllButton = Glass("Select all", () => Picks.All());
    NoneButton = Glass("None", () => Picks.None());
    CancelButton = Glass("Cancel", () => Cancelled?.Invoke());
    AutomationProperties.SetHelpText(CancelButton, "Closes without importing");

    var corner = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    // The three buttons share the same left gap and sit in one right-aligned row.
    foreach (var b in (Button[])[SelectAllButton, NoneButton, CancelButton]) { b.Margin = new(8, 0, 0, 0); corner.Children.Add(b); }
    var actions = new StackPanel { Margin = new(16, 28, 30, 6), HorizontalAlignment = HorizontalAlignment.Right };
    actions.Children.Add(corner);
    actions.Children.Add(new TextBlock {
      Text = ImportKinds.Hint(kind), FontSize = 12, FontWeight = FontWeights.Medium,
      Foreground = White(0.68), FontFamily = Canvas.Theme.Ui,
      HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 12, 0, 0),
    });

    var page = new DockPanel();
    // The actions are docked right before the header is added, so the header takes the remaining
    // width and its name trims with an ellipsis.
    DockPanel.SetDock(actions, Dock.Right);
    page.Children.Add(actions);
    page.Children.Add(header);

    Grid = new(pages, Picks);
    body = new();
    // The header row is docked to the top; the grid, as the last child, fills what is left of the
    // body.
    DockPanel.SetDock(page, Dock.Top);
    body.Children.Add(page);
    body.Children.Add(Grid);
    inside.Children.Add(body);

    // The bar: the count, the layout choice, the place and the import button.
    CountText = new() { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
      FontFamily = Canvas.Theme.Ui, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };
    // Polite so each count change is spoken without cutting off other speech.
    AutomationProperties.SetLiveSetting(CountText, AutomationLiveSetting.Polite);
    var barRow = new StackPanel { Orientation = Orientation.Horizontal };
    barRow.Children.Add(CountText);
    barRow.Children.Add(new Border { Width = 1, Height = Corner, Background = White(0.22), Margin = new(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center });
    var field = SettingsWindow.Palette.DarkLook;
    {
      // The starting index comes from the remembered preference; it is set before the handler
      // below is attached, so it does not mark the layout as touched.
      LayoutBox = new() { ItemsSource = new[] { ImportKinds.EachOwn(kind), ImportKinds.AllOne(kind) }, MinWidth = 200, MaxWidth = 240, FontSize = 13,
        VerticalAlignment = VerticalAlignment.Center, Style = SettingsWindow.InputStyleFor(field, typeof(ComboBox)),
        ItemContainerStyle = SettingsWindow.InputStyleFor(field, typeof(ComboBoxItem)),
        SelectedIndex = ImportLayoutRules.Start(Prefs.ImportLayoutRemembered) ? 1 : 0 };
      LayoutBox.SelectionChanged += (_, _) => {
        if (settingLayout) return;                 // set in code, not chosen
        Touched = true;
        // A hand choice marks Touched and stores what AfterMenu derives from the old preference
        // and the new choice.
        Prefs.ImportLayoutRemembered = ImportLayoutRules.AfterMenu(Prefs.ImportLayoutRemembered, OneCanvas);
      };
      AutomationProperties.SetName(LayoutBox, "How the " + ImportKinds.Noun(kind) + "s come in");
      barRow.Children.Add(LayoutBox);

      // The place: named when dropped on, asked when there is a choice.
      if (Fixed != null || PdfImportRules.Asks(dropped, places.Count)) barRow.Children.Add(new Border { Width = 1, Height = Corner, Background = White(0.22), Margin = new(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center });
      // A matched dropped place wins: it is named as a label even when PdfImportRules.Asks would
      // also allow a picker.
      if (Fixed != null) barRow.Children.Add(new TextBlock { Text = "Into " + Fixed.Name, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = White(0.82), FontFamily = Canvas.Theme.Ui, VerticalAlignment = VerticalAlignment.Center });
      else if (PdfImportRules.Asks(dropped, places.Count)) {
        barRow.Children.Add(new TextBlock { Text = "Import into", FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = White(0.72), FontFamily = Canvas.Theme.Ui, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0) });
        var placeField = SettingsWindow.Palette.DarkLook;
        PlaceBox = new() { ItemsSource = places, MinWidth = 180, MaxWidth = 240, FontSize = 13,
          VerticalAlignment = VerticalAlignment.Center, Style = SettingsWindow.InputStyleFor(placeField, typeof(ComboBox)),
          ItemContainerStyle = SettingsWindow.InputStyleFor(placeField, typeof(ComboBoxItem)) };
        // Each place in the list and in the closed box is drawn by a PlaceLabel.
        PlaceBox.ItemTemplate = new() { VisualTree = new FrameworkElementFactory(typeof(PlaceLabel)) };
        AutomationProperties.SetName(PlaceBox, "Import into");
        // Start on the default place, or the first one when it is not listed.
        var wanted = PdfImportRules.DefaultPlace(null, ShelfStore.Current, ShelfStore.Showing == ShelfStore.View.Shots);
        // Starts on the place DefaultPlace names for the current shelf and view, else on the first
        // listed place, so this branch needs places to hold at least one entry.
        PlaceBox.SelectedItem = places.FirstOrDefault(p => p.Id == wanted) ?? places[0];
        barRow.Children.Add(PlaceBox);
      }
      // Starts with an empty label that Refresh fills through the button's Tag; the click checks
      // the count again besides relying on IsEnabled.
      ImportButton = Pill("", Butter, Ink, () => { if (Picks.Picked.Count > 0) Imported?.Invoke(); });
      ImportButton.Margin = new(14, 0, 0, 0);
      barRow.Children.Add(ImportButton);
      // Alpha 217 makes the bar about 85% opaque; its bottom margin comes from
      // PdfImportRules.BarFoot.
      Bar = new() { Child = barRow, CornerRadius = new(28), Padding = new(10, 7, 7, 7),
        Background = new SolidColorBrush(Color.FromArgb(217, 30, 16, 74)), BorderBrush = White(0.18), BorderThickness = new(1),
        Height = 52, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new(20, 0, 20, PdfImportRules.BarFoot),
        Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.4, Direction = 270 } };
      inside.Children.Add(Bar);

      Card = new() { CornerRadius = new(Corner), Child = inside, Background = new SolidColorBrush(Deep),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.35, Direction = 270 } };
      // A clip does not follow size, so it is remade on every resize, using whatever top and
      // bottom radii hold at that moment.
      inside.SizeChanged += (_, e) => inside.Clip = Rounded(new(e.NewSize));
      Children.Add(Card);
      AutomationProperties.SetName(this, ImportKinds.Title(kind));
    }
    // Subscribes, then refreshes once so the count, pill label and enabled states are right before
    // any pick is made.
    Picks.Changed += Refresh;
    Refresh();
  }

  /// <summary>The line under the name: the page count, or for a video its frames, how often
  /// they are taken and whether they are ready.</summary>
  string SubtitleText() => Pages is VideoFrames frames
    ? VideoRules.Subtitle(frames.Count, frames.Every, frames.Duration, frames.Ready)
    : ImportKinds.Count(Pages.Kind, Pages.Count);

  /// <summary>Adds a frame at the typed time and picks it; a frame already there is picked
  /// instead, and a time that cannot be used says why.</summary>
  public void AddFrame() {
    // Does nothing for a non-video source or when the time field was never built.
    if (Pages is not VideoFrames frames || AddAt == null || AddProblem == null) return;
    // AddProblem returns a reason or null; on a reason the text is kept so it can be corrected,
    // the reason shows and a beep plays.
    var text = AddAt.Text; string? problem = VideoRules.AddProblem(text, frames.Duration);
    if (problem != null) {
      AddProblem.Text = problem; AddProblem.Visibility = Visibility.Visible; SystemSounds.Beep.Play(); return;
    }
    var at = VideoRules.Parse(text)!.Value;
    var times = frames.Times;
    // Picks are remembered as times, not indices, because adding a frame can insert it before
    // picked ones and shift their positions.
    var pickedTimes = Picks.Picked.Select(i => times[i]).ToHashSet();
    AddProblem.Visibility = Visibility.Collapsed; AddAt.Text = "";
    // Add returns the new frame's index, or null when nothing was added; null is handled as a
    // frame already at the clamped time, which is picked alongside the current picks and focused
    // without rebuilding.
    var landed = frames.Add(at);
    if (landed == null) {
      var already = frames.IndexOf(VideoRules.Clamp(at, frames.Duration));
      if (already is { } old) { Picks.Set(Picks.Picked.Append(old)); Grid.FocusPage(old); }
      return;
    }
    var now = frames.Times;
    // Maps the remembered times to their new indices and adds the landed one; with times 0, 10,
    // 20, 10 picked, adding 5 lands at 1, 10 moves to 2, and the picks become 2 and 1.
    var chosen = now.Select((t, k) => (t, k)).Where(p => pickedTimes.Contains(p.t)).Select(p => p.k).Append(landed.Value).ToList();
    // Regrid runs first so focus goes to a thumbnail in the new grid.
    Regrid(chosen); Grid.FocusPage(landed.Value);
    Subtitle.Text = SubtitleText();
    AppLog.Write("video import: frame added at " + VideoRules.Label(VideoRules.Clamp(at, frames.Duration)));
  }

  /// <summary>The frames have moved, and the thumbnails are theirs to remake.</summary>
  void Regrid(IEnumerable<int> picked) {
    // Drops the handler from the old Picks, sizes the new one to the grown page count and fills it
    // before subscribing, so Refresh runs once, at the end.
    Picks.Changed -= Refresh;
    Picks = new(Pages.Count);
    Picks.Set(picked);
    Picks.Changed += Refresh;
    var old = Grid;
    Grid = new(Pages, Picks);
    // The new grid goes back at the old grid's position, keeping it last in the body so it still
    // fills the space below the header.
    var i = body.Children.IndexOf(old);
    body.Children.Remove(old);
    body.Children.Insert(i, Grid);
    Refresh();
  }

  /// <summary>
  /// Turns an opacity from 0 to 1 into an alpha byte: 0.88 gives 224.4, rounded to 224.
  /// </summary>
  internal static SolidColorBrush White(double a) => Canvas.Theme.B(Color.FromArgb((byte)Math.Round(a * 255), 255, 255, 255));

  void Refresh() {
    var n = Picks.Picked.Count;
    var kind = Pages.Kind;
    // The pill's Tag holds its label TextBlock, set by Pill, which is what the cast below relies
    // on.
    CountText.Text = ImportKinds.ToImport(kind, n, Pages.Count);
    ((TextBlock)ImportButton.Tag).Text = ImportKinds.ImportTitle(kind, n);
    AutomationProperties.SetName(ImportButton, ImportKinds.ImportTitle(kind, n));
    ImportButton.IsEnabled = n > 0;
    // Select all turns off once every page is picked; None turns off when nothing is.
    SelectAllButton.IsEnabled = n < Pages.Count;
    NoneButton.IsEnabled = n > 0;
    // Restyle lets the grid's thumbnails show the current pick state.
    Grid.Restyle();
  }

  // --- buttons ---
  // A translucent white pill with a faint white edge.
  internal static Button Glass(string text, Action click) {
    // Alpha 41 is about 16% white over the card; the edge is 24% white.
    var b = Pill(text, Color.FromArgb(41, 255, 255, 255), Colors.White, click);
    b.BorderBrush = White(0.24);
    return b;
  }

  internal static Button Pill(string text, Color fill, Color ink, Action click) {
    // Only an empty text gets 14 pt, which fits the import pill whose label Refresh fills in
    // later.
    var label = new TextBlock { Text = text, FontSize = text.Length == 0 ? 14 : 13, FontWeight = FontWeights.SemiBold,
      Foreground = new SolidColorBrush(ink), FontFamily = Canvas.Theme.Ui };
    var face = new FrameworkElementFactory(typeof(Border), "face");
    face.SetValue(Border.CornerRadiusProperty, new CornerRadius(18));
    face.SetValue(Border.BackgroundProperty, new SolidColorBrush(fill));
    // The face's edge is bound to the button's BorderBrush, so Glass can set a visible edge after
    // creation while Pill's default stays transparent.
    face.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
    face.SetValue(Border.BorderThicknessProperty, new Thickness(1));
    face.SetValue(Border.PaddingProperty, new Thickness(16, 7, 16, 7));
    face.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
    var template = new ControlTemplate(typeof(Button)) { VisualTree = face };
    // A disabled button fades to 45% and a hovered one to 88%, both applied to the whole button.
    var gone = new Trigger { Property = IsEnabledProperty, Value = false };
    gone.Setters.Add(new Setter(OpacityProperty, 0.45));
    template.Triggers.Add(gone);
    var over = new Trigger { Property = IsMouseOverProperty, Value = true };
    over.Setters.Add(new Setter(OpacityProperty, 0.88));
    template.Triggers.Add(over);
    var b = new Button { Content = label, Template = template, Cursor = Cursors.Hand, BorderBrush = Brushes.Transparent,
      Tag = label, FocusVisualStyle = KeyboardReach.Ring(18) };
    AutomationProperties.SetName(b, text);
    // The action runs from the Click event, so keyboard activation of the button runs it too.
    b.Click += (_, _) => click();
    return b;
  }

  // --- background ---
  // A vertical gradient, a soft glow near the top, and hills redrawn to the card's size.
  internal static void Lightbox(Grid inside, System.Windows.Controls.Canvas hills) {
    // A 90-degree gradient runs top to bottom: Deep at the top, Mid at 55% of the height, Low at
    // the bottom.
    inside.Children.Add(new Border { Background = new LinearGradientBrush(
      new GradientStopCollection { new GradientStop(Deep, 0), new GradientStop(Mid, 0.55), new GradientStop(Low, 1) }, 90) });
    // The glow's centre sits at 42% of the height, a little above the middle, and fades from about
    // 35% alpha to nothing.
    inside.Children.Add(new Border { Background = new RadialGradientBrush(Color.FromArgb(89, 110, 76, 224), Color.FromArgb(0, 110, 76, 224)) {
      Center = new(0.5, 0.42), GradientOrigin = new(0.5, 0.42), RadiusX = 0.7, RadiusY = 0.7 } });
    inside.Children.Add(hills);
    inside.SizeChanged += (_, e) => DrawHills(hills, e.NewSize);
  }

  static void DrawHills(System.Windows.Controls.Canvas hills, Size size) {
    hills.Children.Clear();
    var w = size.Width; var h = size.Height;
    // Each point is a fraction f of the width and a height a above the bottom; between points both
    // Bezier controls share the midpoint x, so each point is a flat crest, e.g. at width 1000 from
    // (0, 175) to (0.30, 215) the controls sit at x 150 and the curve ends at x 300.
    void ridge(Color c, params (double f, double a)[] pts) {
      var sg = new StreamGeometry();
      using (var g = sg.Open()) {
        g.BeginFigure(new(0, h), true, true);
        g.LineTo(new(0, h - pts[0].a), true, false);
        for (int i = 1; i < pts.Length; i++) {
          var p = pts[i - 1]; var q = pts[i]; var mid = (p.f + q.f) / 2.0 * w;
          g.BezierTo(new(mid, h - p.a), new(mid, h - q.a), new(q.f * w, h - q.a), true, false);
        }
        g.LineTo(new(w, h), true, false);
      }
      // Frozen since the geometry is never changed after it is built.
      sg.Freeze();
      hills.Children.Add(new Path { Data = sg, Fill = new SolidColorBrush(c) });
    }
    const double lower = 100;
    // Ridges are drawn back to front; the middle one ends at BarRoom on the right, and the front
    // one, nearly opaque Deep, lies about 100 high under the bar.
    ridge(Color.FromArgb(89, 106, 75, 214), (0, 175), (0.30, 215), (0.62, 160), (1, 205));
    ridge(Color.FromArgb(140, 74, 46, 176), (0, 128), (0.40, 152), (0.75, 118), (1, BarRoom));
    ridge(Color.FromArgb(235, Deep.R, Deep.G, Deep.B), (0, lower + 4), (0.35, lower + 9), (0.70, lower), (1, lower + 6));
  }

  /// <summary>Whether the card fills the window, square on top and rounded only at the
  /// bottom, without its shadow.</summary>
  public bool FillsWindow { get; private set; }
  /// <summary>
  /// Squares the top, rounds only the bottom and drops the shadow; if the inner grid has already
  /// been measured its clip is remade now, because its last SizeChanged clip used the old radii.
  /// </summary>
  public void FillWindow(double width, double height, double corner) {
    FillsWindow = true;
    top = 0; bottom = corner;
    Card.Width = Math.Max(0, width); Card.Height = Math.Max(0, height);
    Card.CornerRadius = new(0, 0, corner, corner);
    Card.Effect = null;
    if (Card.Child is FrameworkElement f && f.ActualWidth > 0)
      f.Clip = Rounded(new(0, 0, f.ActualWidth, f.ActualHeight));
  }
  Geometry Rounded(Rect r) {
    // Equal radii make a plain rounded rectangle; otherwise the path draws square top corners
    // whatever top holds, rounding only the bottom.
    if (top == bottom) return new RectangleGeometry(r, top, top);
    var g = new StreamGeometry();
    using (var c = g.Open()) {
      // The bottom radius is capped at half the shorter side so the two arcs cannot overlap: a
      // radius of 22 on a 30-high rectangle becomes 15.
      var b = Math.Min(bottom, Math.Min(r.Width, r.Height) / 2);
      c.BeginFigure(new(r.Left, r.Top), true, true);
      c.LineTo(new(r.Right, r.Top), true, false);
      c.LineTo(new(r.Right, r.Bottom - b), true, false);
      c.ArcTo(new(r.Right - b, r.Bottom), new(b, b), 0, false, System.Windows.Media.SweepDirection.Clockwise, true, false);
      c.LineTo(new(r.Left + b, r.Bottom), true, false);
      c.ArcTo(new(r.Left, r.Bottom - b), new(b, b), 0, false, System.Windows.Media.SweepDirection.Clockwise, true, false);
    }
    g.Freeze();
    return g;
  }

  // A card up to CardMaxWidth wide and CardMaxHeight tall, centred. width/height are the window's.
  public void Fit(double width, double height, double? margin = null) {
    // With no margin given it uses the plans surface's margin; for a 1200-wide window and a margin
    // of 40 the card is min(1120, 1480) = 1120 wide, and a tiny window clamps to 0.
    var m = margin ?? PlansOverlayRules.Margin(width, height);  // the plans surface's own margin
    Card.Width = Math.Max(0, Math.Min(width - 2 * m, CardMaxWidth));
    Card.Height = Math.Max(0, Math.Min(height - 2 * m, CardMaxHeight));
  }

  /// <summary>Slides the card up into place.</summary>
  public void Rise() {
    // Starts the card 14 px low and eases it up to rest over 0.24 s; each call sets a fresh
    // transform, so the slide restarts from below.
    var t = new TranslateTransform(0, 14);
    Card.RenderTransform = t;
    t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, 0, TimeSpan.FromSeconds(.24)) {
      EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
    });
  }
}
