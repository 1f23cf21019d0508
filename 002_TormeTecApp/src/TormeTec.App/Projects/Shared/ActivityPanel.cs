/*
 * Shows one project's shared activity feed in a popup placed below a target element. The
 * constructor builds a header with a mark-all-read button above a scrollable list, renders
 * whatever the store already holds, optionally opens the popup, then starts an asynchronous load
 * that renders the list again when it finishes. Rebuild turns each feed item into a clickable row
 * with a face, a sentence, a relative time and, when an image file is found, a thumbnail. When
 * Sharing.Store is null, nothing loads and the list stays empty.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.Core;
using static TormeTec.Core.SharedProjects;
using static TormeTec.Core.SharedWords;
using static TormeTec.App.Projects.Shared.RailPeople;

namespace TormeTec.App.Projects.Shared;

/// The team's activity feed as a floating popup over the workspace
sealed class ActivityPanel {
  readonly Popup popup;
  readonly StackPanel list = new();
  readonly string project;
  /// <summary>
  /// Called with an activity item's entry when its row is clicked.
  /// </summary>
  readonly Action<string> open;
  /// <summary>
  /// Called after every MarkAllRead, even when there is no store.
  /// </summary>
  readonly Action marked;

  public ActivityPanel(string project, UIElement target, Action<string> open, Action marked, bool show = true) {
    this.project = project; this.open = open; this.marked = marked;
    var head = new DockPanel { Margin = new Thickness(14, 10, 14, 8) };
    var mark = new Button { Content = new TextBlock { Text = "Mark all read", FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(10, 132, 255)) }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), FocusVisualStyle = KeyboardReach.Ring(), Padding = new Thickness(6, 2, 6, 2), Template = Sidebar.HoverTemplate(), Cursor = Cursors.Hand };
    // Marking everything read also dismisses the popup.
    mark.Click += (_, _) => { MarkAllRead(); Close(); };
    DockPanel.SetDock(mark, Dock.Right); head.Children.Add(mark);
    head.Children.Add(new TextBlock { Text = "Activity", FontSize = 13, FontWeight = FontWeights.Bold });
    var scroll = new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    popup = new Popup { AllowsTransparency = true, StaysOpen = false, PlacementTarget = target, Placement = PlacementMode.Bottom, PopupAnimation = PopupAnimation.Fade,
      Child = new Border { Width = 320, Background = Brushes.White, CornerRadius = new CornerRadius(10), BorderBrush = new SolidColorBrush(Color.FromArgb(38, 0, 0, 0)), BorderThickness = new Thickness(0.5), Margin = new Thickness(8),
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.22, Direction = 270 },
        Child = new DockPanel { Children = { head, scroll } } } };
    // Head docks to the top, so the scroll viewer fills the rest of the border.
    DockPanel.SetDock(head, Dock.Top);
    // Fires on any close, including a click outside, since StaysOpen is false. Closed is never
    // reset to false here.
    popup.Closed += (_, _) => Closed = true;
    // Renders cached activity at once so the popup is not blank while loading.
    Rebuild();
    if(show) popup.IsOpen = true;
    // Not awaited; the constructor returns before the load finishes.
    _ = Load();
  }

  async Task Load() {
    var store = Sharing.Store;
    if(store is null) return;
    await store.LoadActivity(project);
    Rebuild();
  }

  public bool IsOpen => popup.IsOpen;
  public bool Closed { get; private set; }
  public void Close() { popup.IsOpen = false; Closed = true; }

  public void MarkAllRead() { Sharing.Store?.MarkAllRead(project); marked(); }

  /// Rebuilt wholesale on every refresh
  public void Rebuild() {
    // Clearing first lets Rebuild run repeatedly without duplicating rows. With no store it
    // returns after clearing, so not even the "Nothing yet." text is shown.
    list.Children.Clear();
    var store = Sharing.Store;
    if(store is null) return;
    var p = store.ProjectById(project);
    var feed = store.ActivityOf(project);
    if(feed.Count == 0) list.Children.Add(new TextBlock { Text = "Nothing yet.", FontSize = 12.5, Foreground = Brushes.Gray, Margin = new Thickness(14) });
    // Caps the list at 60 rows: a feed of 100 items shows only its first 60, in feed order.
    foreach(var a in feed.Take(60)) {
      var who = store.Person(a.By, project);
      var row = new DockPanel { Margin = new Thickness(14, 6, 14, 6) };
      // An unknown author still gets a face, with "?" as the name and an empty email.
      var face = Face(a.By, who?.Name ?? "?", who?.Email ?? "", 22); face.Margin = new Thickness(0, 0, 9, 0); DockPanel.SetDock(face, Dock.Left);
      row.Children.Add(face);
      if(a.Entry is { } entry && Thumbnail(entry) is { } image) {
        var thumb = new Border { Width = 40, Height = 28, CornerRadius = new CornerRadius(5), Margin = new Thickness(8, 0, 0, 0), Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill } };
        DockPanel.SetDock(thumb, Dock.Right); row.Children.Add(thumb); }
      row.Children.Add(new StackPanel { Children = {
        new TextBlock { Text = ActivityLine(a.Kind, a.By, who?.FirstName, p?.You?.Acct, a.N, a.Text, a.To, a.Mentions), FontSize = 12.5, TextWrapping = TextWrapping.Wrap },
        new TextBlock { Text = Ago(a.At, DateTime.UtcNow), FontSize = 11, Foreground = Brushes.Gray } } });
      var open = new Button { Content = row, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Template = Sidebar.HoverTemplate(), Padding = new Thickness(0),
        HorizontalContentAlignment = HorizontalAlignment.Stretch, FocusVisualStyle = KeyboardReach.Ring() };
      // Rows without an entry are still buttons, but clicking them does nothing.
      if(a.Entry is { } e) open.Click += (_, _) => this.open(e);
      list.Children.Add(open); }
  }

  static BitmapSource? Thumbnail(string entry) {
    // Looks in the entry's folder under Recents.Folder and prefers rail.png, then thumb.png,
    // returning null when neither exists.
    var path = new[] { "rail.png", "thumb.png" }.Select(n => Path.Combine(Recents.Folder, entry, n)).FirstOrDefault(File.Exists);
    if(path is null) return null;
    // OnLoad reads the whole file during EndInit, and Freeze lets the bitmap be shared. Decoding
    // at 80 pixels wide is twice the 40-wide thumbnail border.
    try { var img = new BitmapImage(); img.BeginInit(); img.CacheOption = BitmapCacheOption.OnLoad; img.DecodePixelWidth = 80; img.UriSource = new Uri(path); img.EndInit(); img.Freeze(); return img; }
    catch(Exception e) when(e is IOException or NotSupportedException or System.Runtime.InteropServices.COMException) { return null; }
  }
  public List<string> Lines() => LogicalWords(list); }
