/*
 * Builds a popup panel beside a project tile for setting that project's square picture from typed
 * words, an emoji, icons from the project's shots, a file or the clipboard, or for removing it.
 * Most routes pass a bitmap to Use, which normalizes it and hands the bytes to Put. Put stores
 * them through ProjectImages.SetMade, updates the status line and calls Refresh, which recomputes
 * every button's state and redraws the preview. Show closes any flyout already open and wires up
 * the popup. Close, or the popup closing by itself, unsubscribes from ProjectImages.Changed and
 * clears Open. A busy flag held while MakeFromWords awaits makes every change method return early
 * until the result or failure arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TormeTec.Core;
using TormeTec.App.History;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using SKColor = SkiaSharp.SKColor;
using SKBitmap = SkiaSharp.SKBitmap;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace TormeTec.App.Canvas;

/// <summary>
/// The little panel that opens beside a project tile: its picture, what it is made of, and how to put a different one in.
/// It is a click-away flyout rather than a window, so it has its own keyboard story: Enter goes with whatever that field
/// will do, Esc closes, and Ctrl+V pastes a picture.
/// </summary>
internal sealed class ProjectImageFlyout
{
    /// <summary>
    /// Fixed panel width in device-independent pixels; the wrapping text and button rows lay out
    /// within it.
    /// </summary>
    const double Width = 300;
    public readonly string Project;
    public readonly Border Root;
    /// <summary>
    /// The trimmed words from the last successful Make; DoneTakesEnter compares the box against it,
    /// so Enter switches from Make to Done once the box still matches what was made.
    /// </summary>
    private string? madeFrom;
    private readonly TextBox wordsBox = new()
    {
        Padding = new Thickness(8, 5, 8, 5), VerticalContentAlignment = VerticalAlignment.Center,
        Style = Looks[typeof(TextBox)] as System.Windows.Style
    };
    /// <summary>
    /// Sits over the words box in the same Grid; it ignores hit testing so clicks reach the box,
    /// and it hides as soon as the box has text.
    /// </summary>
    private readonly TextBlock placeholder = new()
    {
        Text = "a rocket", Foreground = Brushes.Gray,
        Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false
    };
    private readonly Button make = Small("Make");
    /// <summary>
    /// Shown only while busy; Refresh toggles it.
    /// </summary>
    private readonly ProgressBar spinner = new()
    {
        IsIndeterminate = true, Width = 18, Height = 4, Margin = new Thickness(6, 0, 6, 0),
        Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center
    };
    private readonly Border preview = new() { Width = 52, Height = 52, CornerRadius = new CornerRadius(13.68421052631579), BorderThickness = new Thickness(0.5) };
    private readonly TextBlock status = new()
    {
        FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(0x6e, 0x6e, 0x73)), TextWrapping = TextWrapping.Wrap
    };
    private readonly Button remove = Small("Remove");
    private readonly Button paste = Small("Paste");
    private readonly Button undo = Small("Undo");
    private readonly Button choose = Small("Choose…");
    private readonly Button done = Small("Done");
    /// <summary>
    /// Up to six named icons from the project's shots, fetched once in the constructor;
    /// UseSuggestion indexes into this list, and an empty list means the row is never added.
    /// </summary>
    private readonly List<(string Name, SKBitmap Image)> suggestions;
    /// <summary>
    /// The tile's square picture when the flyout opened; null means it had none, so Undo returns it
    /// to its two letters.
    /// </summary>
    private readonly byte[]? original;
    /// <summary>
    /// changed is set by every Put except an undo, and it enables Undo and lets Done take Enter;
    /// busy is true only while MakeFromWords awaits.
    /// </summary>
    private bool changed, busy;
    /// <summary>
    /// Null until Show assigns it, so a flyout built directly has no popup and Close then only
    /// unsubscribes.
    /// </summary>
    private Popup? popup;
    private static ResourceDictionary? looks;

    /// <summary>The one that is open, if any. Opening another replaces it, so two never stack.</summary>
    public static ProjectImageFlyout? Open { get; private set; }

    /// <summary>
    /// Falls back to "this project" when no shelf project has this id.
    /// </summary>
    private string Name =>
        ShelfStore.Projects.FirstOrDefault(p => p.Id == Project)?.Name ?? "this project";

    public ProjectImageFlyout(string project)
    {
        Project = project;
        // Taken before anything can change the picture, so Undo has the starting state.
        original = ProjectImages.Square(project);
        var stack = new StackPanel();

        var heading = new TextBlock { Text = "Avatar for " + Name, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        var beside = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), Children = { heading, status } };
        status.Margin = new Thickness(0, 3, 0, 0);
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(preview, Dock.Left);
        top.Children.Add(preview);
        top.Children.Add(beside);
        stack.Children.Add(top);

        stack.Children.Add(Quiet("Describe it, or name an app, a site or an emoji"));
        var create = new DockPanel { Margin = new Thickness(0, 5, 0, 10) };
        DockPanel.SetDock(make, Dock.Right);
        DockPanel.SetDock(spinner, Dock.Right);
        create.Children.Add(make);
        create.Children.Add(spinner);
        create.Children.Add(new Grid { Children = { wordsBox, placeholder } });
        stack.Children.Add(create);
        make.Click += (_, _) => MakeFromWords();
        wordsBox.TextChanged += (_, _) => placeholder.Visibility = wordsBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        stack.Children.Add(Quiet("Emoji (Win + . for more)"));
        var emojis = new WrapPanel { Margin = new Thickness(-3, 3, 0, 8) };
        foreach (var emoji in ProjectImages.EmojiChoices)
        {
            using var bitmap = ProjectImages.DrawEmoji(emoji, 48, null);
            var button = IconButton(Pictures.ToSource(bitmap), emoji);
            var chosen = emoji;
            button.Click += (_, _) => UseEmoji(chosen);
            emojis.Children.Add(button);
        }
        stack.Children.Add(emojis);

        // Asks ProjectImages.Suggestions for at most six entries.
        suggestions = ProjectImages.Suggestions(project, 6);
        if (suggestions.Count > 0)
        {
            stack.Children.Add(Quiet("From this project’s shots"));
            var row = new WrapPanel { Margin = new Thickness(-3, 3, 0, 8) };
            // at copies i for each button, because a for loop's variable is shared across
            // iterations; without the copy, every click handler would see the final value of i.
            for (var i = 0; i < suggestions.Count; i++)
            {
                var button = IconButton(Pictures.ToSource(suggestions[i].Image), "Use the " + suggestions[i].Name + " icon", 30, suggestions[i].Name);
                var at = i;
                button.Click += (_, _) => UseSuggestion(at);
                row.Children.Add(button);
            }
            stack.Children.Add(row);
        }

        var lower = new WrapPanel { Margin = new Thickness(0, 2, 0, 10) };
        // Buttons are grouped in pairs so the WrapPanel breaks between the pairs, never inside
        // one.
        foreach (var wide in new[] { new[] { choose, paste }, new[] { remove, undo } })
        {
            var pair = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 6) };
            foreach (var button in wide)
            {
                button.Margin = new Thickness(0, 0, 6, 0);
                pair.Children.Add(button);
            }
            lower.Children.Add(pair);
        }
        stack.Children.Add(lower);
        choose.Click += (_, _) => ChooseFile();
        paste.Click += (_, _) => PasteNow();
        remove.Click += (_, _) => Remove();
        undo.Click += (_, _) => Undo();
        AutomationProperties.SetName(undo, "Undo: put back what the tile showed before");

        var close = new DockPanel { LastChildFill = true };
        done.MinWidth = 72;
        done.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(done, Dock.Right);
        close.Children.Add(done);             // docked before the hint, so they never share the row and clip
        var hint = Quiet("Or drop any image on the project’s tile.", 0x9a);
        hint.VerticalAlignment = VerticalAlignment.Center;
        close.Children.Add(hint);
        stack.Children.Add(close);
        done.Click += (_, _) => Finish();
        AutomationProperties.SetName(done, "Done: keep this picture and close");
        // A second TextChanged handler, so the Done/Make default swaps while the user types.
        wordsBox.TextChanged += (_, _) => Refresh();

        Root = new Border
        {
            Width = Width, Padding = new Thickness(16, 16, 16, 14), Margin = new Thickness(10),
            CornerRadius = new CornerRadius(10), Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x28, 0, 0, 0)), BorderThickness = new Thickness(0.5),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.22, Direction = 270 },
            Child = stack
        };
        TextElement.SetFontFamily(Root, new FontFamily("Segoe UI"));
        // PreviewKeyDown on Root sees keys before the focused child does. Ctrl+V is swallowed only
        // when PasteKey actually pasted, so plain text paste into the box still works. Enter is
        // left alone when a button has focus, so that button's own activation runs.
        Root.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && PasteKey()) { e.Handled = true; }
            else if (e.Key == Key.Enter && !KeyboardReach.ButtonFocused())
            {
                if (DoneTakesEnter) Finish(); else MakeFromWords();
                e.Handled = true;
            }
        };
        ProjectImages.Changed += OnChanged;
        // The opening status depends on whether the project has a picture yet.
        Status = ProjectImages.Image(project) is null ? "Its two letters show now." : "Its picture shows now.";
        Refresh();
    }

    /// <summary>
    /// Refreshes whenever ProjectImages reports a change for this project, whatever its source;
    /// changes for other ids are ignored.
    /// </summary>
    private void OnChanged(string id) { if (id == Project) Refresh(); }

    /// <summary>
    /// Built on first use and shared by every flyout, since field initializers and Small read it.
    /// </summary>
    private static ResourceDictionary Looks => looks ??= SettingsWindow.ControlLooksFor(SettingsWindow.Palette.LightLook);

    /// <summary>
    /// The blue channel sits five above red and green; the default 0x6e gives 6e,6e,73.
    /// </summary>
    private static TextBlock Quiet(string text, byte grey = 0x6e) => new()
    {
        Text = text, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(grey, grey, (byte)(grey + 5))), TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// The image is 4 px smaller than side and the button 4 px larger: the default 28 gives a 24 px
    /// icon in a 32 px button. label becomes the automation name, and tip only the tooltip.
    /// </summary>
    private static Button IconButton(ImageSource image, string label, double side = 28, string? tip = null)
    {
        var icon = new Image { Source = image, Width = side - 4, Height = side - 4 };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        var button = new Button
        {
            Content = icon, Width = side + 4, Height = side + 4, Padding = new Thickness(2),
            Margin = new Thickness(0, 0, 2, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, ToolTip = tip
        };
        AutomationProperties.SetName(button, label);
        return button;
    }

    private static Button Small(string text) => new()
    {
        Content = text, Padding = new Thickness(12, 4, 12, 4), FontSize = 12, MinWidth = 0,
        Style = Looks[typeof(Button)] as System.Windows.Style
    };

    public static ProjectImageFlyout Show(string project, FrameworkElement tile)
    {
        Open?.Close();
        // The initializer cannot refer to flyout.Root, so Child is left empty here and filled on
        // the next line.
        var flyout = new ProjectImageFlyout(project)
        {
            popup = new Popup
            {
                Child = null!, PlacementTarget = tile, Placement = PlacementMode.Right,
                HorizontalOffset = -4, VerticalOffset = -14, StaysOpen = false,
                AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade
            }
        };
        flyout.popup.Child = flyout.Root;
        // With StaysOpen false the popup also closes on click-away without calling Close, so the
        // unsubscribe happens here as well. Open is cleared only if no newer flyout has replaced
        // it.
        flyout.popup.Closed += (_, _) => { ProjectImages.Changed -= flyout.OnChanged; if (Open == flyout) Open = null; };
        // Focus goes to the words box once the popup is shown, so typing lands there straight
        // away.
        flyout.popup.Opened += (_, _) => { flyout.wordsBox.Focus(); Keyboard.Focus(flyout.wordsBox); };
        flyout.popup.IsOpen = true;
        Open = flyout;
        return flyout;
    }

    /// <summary>
    /// Calling this again changes nothing further: removing a handler that is no longer attached
    /// does nothing, and Open is cleared only while it still points here.
    /// </summary>
    public void Close()
    {
        if (popup is { } p) p.IsOpen = false;
        ProjectImages.Changed -= OnChanged;
        if (Open == this) Open = null;
    }

    /// <summary>What the flyout is saying right now.</summary>
    public string Status
    {
        get => status.Text;
        private set => status.Text = value;
    }

    /// <summary>
    /// Derives every enabled state from busy, changed, the clipboard and whether the project has a
    /// picture. Done and Make swap IsDefault, so exactly one of them is the default.
    /// </summary>
    private void Refresh()
    {
        var drawn = ProjectImages.Image(Project) is not null;
        remove.IsEnabled = drawn && !busy;
        paste.IsEnabled = !busy && Pictures.ClipboardHasImage();
        make.IsEnabled = !busy;
        wordsBox.IsEnabled = !busy;
        undo.IsEnabled = changed && !busy;
        done.IsEnabled = !busy;
        done.IsDefault = DoneTakesEnter;
        make.IsDefault = !done.IsDefault;
        spinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        DrawPreview();
    }

    /// <summary>True when the picture was changed and there is nothing new to make: the box is empty or holds what the picture was made of.</summary>
    private bool DoneTakesEnter => changed && (wordsBox.Text.Trim().Length == 0 || wordsBox.Text.Trim() == madeFrom);

    /// <summary>Keep the picture and go away, unless one is still being made.</summary>
    public void Finish()
    {
        if (busy) return;
        Close();
    }

    /// <summary>True when Enter would mean Done (checked without pumping WPF layout in tests).</summary>
    public bool DoneIsDefault => done.IsDefault;

    public void SetWordsForTest(string words)
    {
        // Setting the text already fires TextChanged; the explicit Refresh makes the state current
        // regardless of that.
        wordsBox.Text = words;
        Refresh();
    }

    private void DrawPreview() => ProjectStrip.Face(preview, Project, Name, ProjectImages.Image(Project), 19);

    /// <summary>
    /// Does nothing for a null image or while busy. If Normalize returns null, the tile is left as
    /// it was and only the status changes.
    /// </summary>
    private void Use(SKBitmap? image, string from, bool trim = true)
    {
        if (image is null || busy) return;
        var square = ProjectImages.Normalize(image, trim);
        if (square is null) { Status = "That picture couldn’t be used"; return; }
        Put(square, from + ". It’s on the tile now.");
    }

    /// <summary>
    /// A null square clears the picture. changed becomes !undoing, so Undo disables itself after
    /// use until another change is made.
    /// </summary>
    private void Put(byte[]? square, string line, bool undoing = false)
    {
        ProjectImages.SetMade(square, Project);
        changed = !undoing;
        Status = line;
        Refresh();
    }

    /// <summary>
    /// Restores the snapshot from opening, not the previous step, so several changes are undone
    /// together.
    /// </summary>
    public void Undo()
    {
        if (!changed || busy) return;
        Put(original, original is null ? "Back to its two letters." : "Back to its old picture.", undoing: true);
    }

    public void Remove()
    {
        if (busy) return;
        // Goes through Put as an ordinary change, so changed is set and Undo can bring back the
        // original.
        Put(null, "Back to its two letters. Undo puts the picture back.");
    }

    /// <summary>
    /// The text is read before the await, and Refresh locks the controls while busy. On success
    /// busy is cleared before Use, because Use refuses to run while busy. Only ProjectImageFailure
    /// is caught; its message becomes the status.
    /// </summary>
    public async Task MakeFromWords()
    {
        var words = wordsBox.Text;
        if (busy || words.Trim().Length == 0) return;
        busy = true;
        Status = "Making it…";
        Refresh();
        try
        {
            var made = await ProjectImages.Make(words, Project);
            // Recorded before Use so that Use's Refresh already makes Done the default.
            madeFrom = words.Trim();
            busy = false;
            Use(made.Image, made.From, made.Trim);
        }
        catch (ProjectImageFailure failed)
        {
            busy = false;
            Status = failed.Message;
        }
        Refresh();
    }

    /// <summary>
    /// Emoji pictures are normalized without trimming.
    /// </summary>
    public void UseEmoji(string e) => Use(ProjectImages.Emoji(e, Project), "Emoji", trim: false);

    public void UseSuggestion(int i)
    {
        // Out-of-range indexes are ignored.
        if (i < 0 || i >= suggestions.Count) return;
        var (name, image) = suggestions[i];
        Use(image, name);
    }

    private void ChooseFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose an image for " + Name,
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.ico;*.tif;*.tiff;*.heic;*.avif|All files|*.*"
        };
        if (popup is { } p) p.StaysOpen = true;      // the dialog is a window; the flyout mustn’t close under it
        // The dialog's owner is the tile's window, or Root's window when there is no popup.
        var chosen = dialog.ShowDialog(Window.GetWindow(popup?.PlacementTarget ?? Root)) == true;
        if (popup is not null) popup.StaysOpen = false;
        if (chosen) UseFile(dialog.FileName);
    }

    /// <summary>A picture off disk.</summary>
    public void UseFile(string path)
    {
        // If the file cannot be read as a picture, only the status changes.
        var picture = Pictures.FromFile(path);
        if (picture is not null) { Use(picture, Path.GetFileName(path)); return; }
        Status = "That picture couldn’t be used";
    }

    public bool PasteKey()                               // what the window does with Ctrl+V while the flyout is up
    {
        // Returning false leaves Ctrl+V to the default handling, such as text paste in the words
        // box.
        if (busy || !Pictures.ClipboardHasImage()) return false;
        PasteNow();
        return true;
    }

    public void PasteNow()
    {
        // If the clipboard holds no picture, nothing happens and the status is unchanged.
        var picture = Pictures.Clipboard();
        if (picture is not null) Use(picture, "Pasted");
    }

    public string Words
    {
        get => wordsBox.Text;
        set => wordsBox.Text = value;
    }
    /// <summary>
    /// These report the enabled states last computed by Refresh.
    /// </summary>
    public bool UndoEnabled => undo.IsEnabled;
    public bool MakeEnabled => make.IsEnabled;
    public int SuggestionCount => suggestions.Count;
}

/// <summary>A failure worth saying in the flyout.</summary>
internal sealed class ProjectImageFailure(string text) : Exception(text);
