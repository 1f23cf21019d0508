/*
 * Runs the canvas window's side rail, project strip, canvas overlays, Trash emptying and Send
 * button. Rail width is computed from the asked width, the thumb size and the room the window
 * leaves. The rail title and empty-state text or card follow the current shelf and view. Tile
 * counts come from recent entries, with shots in shared projects counted under their team project.
 * Search hits and source-number badges are drawn onto the SkiaSharp canvas. Send picks its target
 * through Paste.Target using PreviousApp, which ShellOpened records. RefreshSendButton sets
 * HasSendTarget, and the button's click handler reads it; static caches keep app icons and colours
 * per executable.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Controller = TormeTec.App.Canvas.CanvasController;
using Key = System.Windows.Input.Key;
using Sharing = TormeTec.App.Projects.Shared.Sharing;
using Window = System.Windows.Window;

namespace TormeTec.App.Canvas;

sealed partial class CanvasWindow : Window, Talk.ITalkView
{
    /// <summary>
    /// Returns null when the shelf store makes no project. With ids, the picked files go into the
    /// new project. Without ids, the project becomes current and the view switches to Shots, so
    /// later shots land in it until another project is chosen.
    /// </summary>
    public Core.Shelves.Project? AddProject(string name, IReadOnlyList<string> ids)
    {
        if (History.ShelfStore.AddProject(name) is not Core.Shelves.Project project)
            return null;
        AppLog.Write("rail: a project was made");
        if (ids.Count > 0)
            rail.FilePicked(ids, project.Id);
        else
        {
            History.ShelfStore.Current = project.Id;
            History.ShelfStore.Showing = History.ShelfStore.View.Shots;
            Toast($"New shots go into {project.Name} while it is chosen");
        }
        Organised();
        OpenTopIfGone();
        return project;
    }

    void ApplyRail(bool glide = true)
    {
        // The rail may use the width left beside the project strip, but never less than Narrowest
        // + 520. Example: a 900-wide window with a 200-wide strip allows 700, unless Narrowest +
        // 520 is larger.
        double limit = Math.Max(ActualWidth - projectStrip.Width, Core.RailGrid.Narrowest + 520);
        // Before the first layout ActualWidth is 0, so no cap is passed instead of a zero-width
        // cap.
        var shape = Core.RailGrid.Of(railAsked, railThumb, ActualWidth > 0 ? limit : double.MaxValue);
        rail.Apply(shape, glide);
        // The parent is resized to the computed width so the layout around the rail follows it.
        if (rail.Parent is FrameworkElement frame) frame.Width = shape.Width;
    }

    /// <summary>
    /// Uses the given window width instead of ActualWidth. It saves the resulting shape width,
    /// which may differ from the asked width once the cap applies.
    /// </summary>
    public void SetRailForTest(double asked, double thumb, double windowWidth)
    {
        railAsked = asked;
        railThumb = Core.RailGrid.ClampThumb(thumb);
        rail.Apply(Core.RailGrid.Of(railAsked, railThumb, windowWidth), true);
        Prefs.SetNumber(RailWidthKey, rail.Shape.Width);
        Prefs.SetNumber(RailThumbKey, railThumb);
    }

    void UpdateRailTitle()
    {
        // The count of matching ids sets the title suffix and decides whether an empty message is
        // needed at all.
        int visible = rail.MatchingIds.Count;
        railTitle.Text = $"{Core.RailTitles.Title((Core.RailTitles.Showing)History.ShelfStore.Showing, History.ShelfStore.Current is { } c ? History.ShelfStore.Name(c) : null)} ({visible})";
        // Built only when nothing matches. The boolean marks the first-use state: no shots on the
        // canvas, no recent entries, and a current shelf that is not a feedback project.
        string? empty = visible > 0 ? null : Core.RailTitles.Empty(
            rail.Query,
            (Core.RailTitles.Showing)History.ShelfStore.Showing,
            History.ShelfStore.Current is { } cur ? History.ShelfStore.Name(cur) : null,
            Controller.Markup.Shots.Count == 0
                && History.Recents.Entries().Count == 0
                && !Core.SharedProjects.IsFeedback(History.ShelfStore.Current),
            Core.TrashList.Days,
            Capture.HotKeys.HintKeys,
            History.ShelfStore.Current is { } shelf ? Sharing.EmptyLine(shelf) : null);
        // The Empty Trash button shows only in the Trash view and only while it holds at least one
        // item.
        emptyTrashButton.Visibility = History.ShelfStore.Showing == History.ShelfStore.View.Trash
            && History.Recents.TrashItems().Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
        railEmptyWords = empty;
        railEmpty.Inlines.Clear();
        // When the empty text is exactly the hotkey hint line, it is split into leading text, key
        // names and trailing text so the keys can render inline. Otherwise the default tuple
        // leaves parts null and plain text is used.
        var (before, parts, after) = empty == Core.EmptyHint.Line(Capture.HotKeys.HintKeys)
            ? Core.EmptyHint.Parts(Capture.HotKeys.HintKeys) : default;
        if (parts is { Count: > 0 })
        {
            railEmpty.Inlines.Add(new Run(before));
            foreach (string keyName in parts)
                railEmpty.Inlines.Add(new InlineUIContainer(Sidebar.InlineKey(keyName, Theme.Current, railEmpty.FontSize))
                {
                    BaselineAlignment = BaselineAlignment.Center,
                });
            railEmpty.Inlines.Add(new Run(after));
        }
        else
            railEmpty.Text = empty ?? "";
        // The automation name gets the plain words, because the visible text may be split into
        // inline key elements.
        AutomationProperties.SetName(railEmpty, empty ?? "");
        // The card replaces the empty line only when there is an empty message, no search query
        // and feedback card words. When the card shows, railEmpty is hidden.
        Core.EmptyCardWords? card = empty != null && string.IsNullOrEmpty(rail.Query)
            && !OldEmptyLineForTest ? FeedbackEmptyWords() : null;
        if (card is not null) railCard.Show(card, theme);
        railCard.Visibility = card is null ? Visibility.Collapsed : Visibility.Visible;
        railEmpty.Visibility = empty is null || card is not null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Produces card words only for a feedback shelf shown in the Shots view. A null store counts
    /// as neither knowing the project nor being on the feedback team.
    /// </summary>
    static Core.EmptyCardWords? FeedbackEmptyWords()
    {
        string? shelf = History.ShelfStore.Current;
        if (shelf == null || !Core.SharedProjects.IsFeedback(shelf) || History.ShelfStore.Showing != History.ShelfStore.View.Shots) return null;
        var store = Sharing.Store;
        return Core.FeedbackWords.EmptyCard(Sharing.On,
            store?.ProjectById(shelf) != null,
            store?.IsFeedbackTeam == true,
            Capture.HotKeys.HintKeys);
    }

    public string RailTitleText => railTitle.Text;
    /// <summary>
    /// Null while the card is shown or while shots match, so it reports only the words on screen.
    /// </summary>
    public string? RailEmptyText => railEmpty.Visibility == Visibility.Visible ? railEmptyWords : null;
    internal RailEmptyCard? RailCardForTest => railCard.Visibility == Visibility.Visible ? railCard : null;

    /// <summary>
    /// First counts shots per shelf for shelves that do not belong to a shared project. The loop
    /// then adds every shot whose shelf maps to a shared project under that project's key, skipping
    /// unshelved and archived shelves. Example: three entries in shelves of project T raise
    /// counts[T] by 3.
    /// </summary>
    void RefreshTiles()
    {
        var all = History.Recents.Entries();
        var names = all.Select(e => History.Recents.ShelfName(e.Id))
            .Where(n => Sharing.ProjectOfShot(n) == null).ToList();
        var named = names.OfType<string>().ToHashSet();
        var counts = History.ShelfStore.Counts(names);
        var archived = History.ShelfStore.Archived;
        foreach (var entry in all)
        {
            string? shelf = History.Recents.ShelfName(entry.Id);
            if (shelf == null || archived.Contains(shelf) || Sharing.ProjectOfShot(shelf) is not { } team) continue;
            counts[team] = counts.GetValueOrDefault(team) + 1;
        }
        // The second argument counts only archived shelves that still hold recent entries, not
        // every archived shelf.
        projectStrip.Refresh(counts, archived.Count(named.Contains), History.Recents.TrashItems().Count);
        UpdateRailTitle();
    }

    public void ShowSources()
    {
        sourceStrip.Show(Controller.Markup.Shots, History.ShotSources.Source);
        sourceStrip.Sender = FeedbackSender();
        // Redrawing the view lets DrawFound update the numbered source badges.
        view.InvalidateVisual();
    }

    void IndexOpenShots()
    {
        string? entry = EntryId;
        // Without an open entry there is nothing to index under.
        if (entry is null) return;
        foreach (Core.Shot shot in Controller.Markup.Shots)
            if (History.ShotTexts.NeedsIndex(shot.Id)) History.ShotTexts.Index(entry, shot.Id, true);
    }

    static void ForgetGone()
    {
        // The dispatcher is read on the calling thread. The text index is pruned on the worker,
        // and the source list is pruned back on that dispatcher. Without an application, the
        // second step is skipped.
        var dispatcher = Application.Current?.Dispatcher;
        Task.Run(() =>
        {
            var kept = History.Recents.KeptShots();
            History.ShotTexts.Forget(kept);
            dispatcher?.BeginInvoke(() => History.ShotSources.Forget(kept));
        });
    }

    void DrawFound(SkiaSharp.SKCanvas c)
    {
        if (rail.Query.Length > 0)
        {
            using var fill = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(255, 214, 10, 90), IsAntialias = true };
            // A width of 2 / zoom keeps the ring about 2 screen pixels thick at any zoom; at zoom
            // 2 it is 1 canvas unit. Hits are inset by -2, so each box grows 2 units per side.
            using var ring = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(255, 176, 0, 230), IsStroke = true, StrokeWidth = (float)(2 / zoom), IsAntialias = true };
            foreach (Core.Rct h in Core.ShotSearch.Hits(Controller.Markup, rail.Query, History.ShotTexts.AllLines))
            {
                var box = Renderer.R(h.Inset(-2, -2));
                c.DrawRoundRect(box, 3, 3, fill);
                c.DrawRoundRect(box, 3, 3, ring);
            }
        }
        // Numbered badges appear only when the source strip shows more than one source.
        if (!sourceStrip.IsMulti) return;
        var pick = new Dictionary<Guid, int>();
        // Groups hold parallel lists, so a shot at index i gets the number at index i. A shot
        // listed in two groups keeps the later group's number.
        foreach (Core.SourcePlaces.Group group in sourceStrip.Groups)
            for (int i = 0; i < group.Shots.Count; i++) pick[group.Shots[i]] = group.Numbers[i];
        // The badge is 20 screen pixels across at any zoom; at zoom 0.5 that is 40 canvas units.
        // The halo adds 1.5 screen pixels around it.
        float d = (float)(20 / zoom);
        using var halo = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White, IsAntialias = true };
        using var disc = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(28, 28, 30, 217), IsAntialias = true };
        using var digit = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White, IsAntialias = true };
        using var font = new SkiaSharp.SKFont(
            SkiaSharp.SKTypeface.FromFamilyName("Segoe UI", SkiaSharp.SKFontStyle.Bold) ?? SkiaSharp.SKTypeface.Default,
            d * 0.62f, 1, 0);
        foreach (Core.Shot shot in Controller.Markup.Shots)
        {
            if (!pick.TryGetValue(shot.Id, out int n)) continue;
            // The badge centre sits 2 screen pixels inside the shot's top-left corner.
            float cx = (float)shot.Rect.MinX + 2 / (float)zoom, cy = (float)shot.Rect.MinY + 2 / (float)zoom;
            c.DrawCircle(cx, cy, d / 2 + 1.5f / (float)zoom, halo);
            c.DrawCircle(cx, cy, d / 2, disc);
            string digits = n.ToString();
            // The digits are centred horizontally by their measured width, and the baseline drops
            // 0.22 of the diameter to sit near the vertical centre.
            c.DrawText(digits, cx - font.MeasureText(digits) / 2, cy + d * 0.22f, font, digit);
        }
    }

    internal string? TrashHintForTest { get; set; }

    void TrashTileHint()
    {
        int picked = rail.Picked.Count;
        // Shown only when shots are picked or an entry is open, and at most twice overall, because
        // the Prefs counter persists the tally. The wording turns plural when more than one shot
        // is picked.
        if (picked == 0 && EntryId is null) return;
        if (Prefs.TrashHints >= 2) return;
        Prefs.TrashHints++;
        string text = picked > 1
            ? "To delete the picked shots, press Ctrl+Delete or drag them here. Delete alone archives them."
            : "To delete a shot, press Ctrl+Delete or drag it here. Delete alone archives it.";
        TrashHintForTest = text;
        AppLog.Write($"strip: Trash tile hint shown ({Prefs.TrashHints} of 2)");
        Toast(text, 4);
    }

    internal Button EmptyTrashButtonForTest => emptyTrashButton;
    internal int? TrashEmptiedForTest { get; private set; }

    /// <summary>
    /// An empty Trash beeps. The dialog defaults to Cancel, and any answer but OK aborts.
    /// AnswerEmptyTrashForTest skips the dialog and removes folders inline; otherwise removal runs
    /// on a worker while the UI stays responsive. The button is disabled meanwhile and re-enabled
    /// in finally. If removal throws, TrashEmptiedForTest and Organised are skipped.
    /// </summary>
    internal async void AskEmptyTrash()
    {
        int held = History.Recents.TrashItems().Count;
        if (held == 0) { System.Media.SystemSounds.Beep.Play(); return; }
        if (!AnswerEmptyTrashForTest && MessageBox.Show(this,
                $"Permanently delete {(held == 1 ? "1 screenshot" : $"{held} screenshots")}?\n\nThis can’t be undone.",
                "Empty Trash", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        AppLog.Write($"trash: emptying, {held} shot(s)");
        // Only counts above 20 get a progress toast.
        if (held > 20) Toast("Emptying the Trash…");
        emptyTrashButton.IsEnabled = false;
        try
        {
            string[] dirs = Directory.Exists(History.Recents.TrashFolder)
                ? Directory.GetDirectories(History.Recents.TrashFolder) : [];
            if (AnswerEmptyTrashForTest)
                foreach (string folder in dirs) History.Recents.RemoveFolder(folder);
            else
                await Task.Run(() =>
                {
                    foreach (string folder in dirs) History.Recents.RemoveFolder(folder);
                });
            History.Recents.EmptyTrash();
        }
        finally { emptyTrashButton.IsEnabled = true; }
        TrashEmptiedForTest = held;
        Organised();
    }

    public nint PreviousApp { get; set; }
    public bool IsWelcome { get; set; }

    void ShellOpened()
    {
        // The front app is taken from the capture session first, then from the current foreground
        // window. It must be set before RefreshSendButton, which resolves the target from
        // PreviousApp.
        PreviousApp = Capture.CaptureSession.TakeFront() ?? Paste.FrontAppWindow();
        WatchSendSites();
        RefreshSendButton();
        Loaded += (_, _) => FirstRun.CanvasLoaded(this);
    }

    /// <summary>
    /// A zero handle means no previous app, so there is no name.
    /// </summary>
    string? PreviousName => PreviousApp == IntPtr.Zero ? null : Paste.NameOfWindow(PreviousApp);

    bool SendKey(Key key, bool ctrl)
    {
        // Only Ctrl+Enter sends. Returning true tells the caller the key was handled.
        if (!ctrl || key != Key.Enter) return false;
        Send();
        return true;
    }

    public void Send()
    {
        // With several rows picked, pending text is finished and rows are sent instead of pasting.
        if (rail.Picked.Count > 1) { Controller.FinishText(); SendRows(rail.Picked); return; }
        (nint window, string? exe) = Paste.Target(Paste.Choice, PreviousApp);
        if (RouteFor(window, exe) == Core.SubmitAfterPaste.Route.PasteAndSubmit)
        {
            SendAndSubmit(TargetExe(window, exe)!);
            return;
        }
        // If copying fails, nothing is pasted or announced.
        if (!Copy()) return;
        AppLog.Write($"send: {Paste.Choice.How}{(window == 0 && exe is null ? ", copy only" : "")}");
        // With neither a window nor an exe, the content is only copied. Otherwise the window is
        // brought forward before pasting into it.
        if (window == 0 && exe is null)
            App.Toast(CopiedFresh);
        else
        {
            if (window != 0) Native.Win32.SetForegroundWindow(window);
            Paste.Into(window, exe, false);
        }
    }

    void SendButton(Panel bar)
    {
        var button = new CommandRow
        {
            Keys = ["Ctrl", "Enter"],
            HasChevron = true,
            Margin = new Thickness(0, 0, 0, CardInset),
        };
        SendPicker.TogglesFrom(button);
        // If the picker is open, a click closes it first and sends only when a target exists.
        // Without a target, the click opens the menu so one can be chosen.
        button.Click += (_, _) =>
        {
            if (SendPicker.IsOpen)
            {
                SendPicker.Close();
                if (!HasSendTarget) return;
            }
            if (HasSendTarget) Send();
            else OpenSendMenu(button);
        };
        button.Tag = new ContextMenu();
        button.PreviewMouseRightButtonUp += (_, e) => { OpenSendMenu(button); e.Handled = true; };
        button.ChevronClicked += () => SendPicker.Toggle(() => OpenSendMenu(button));
        bar.Children.Add(button);
        sendButton = button;
        RefreshSendButton();
    }

    internal void RefreshSendButton()
    {
        RefreshSubmitText();
        if (sendButton is not CommandRow row) return;
        (nint window, string? paste) = Paste.Target(Paste.Choice, PreviousApp);
        // The exe comes from the paste target, or else from the window. The name comes from the
        // exe, or else from the previous window's title. HasSendTarget is true whenever a name
        // resolves.
        string? exe = paste ?? (window == 0 ? null : Paste.ExeOf(window));
        string? name = exe is null ? (window == 0 ? null : PreviousName) : Paste.NameOfApp(exe);
        HasSendTarget = name is not null;
        row.Title = name is null ? "Paste into…" : $"Paste into {name}";
        object? icon = name is null ? null : AppIcon(exe);
        // Falls back to one of two glyphs, depending on whether a target exists.
        icon ??= name != null ? "\uE8C8" : "\uE77F";
        row.Icon = icon;
        // Cases are tried in order: the usual site for a browser exe, then the shown terminal tab,
        // then the generic verb.
        var site = SendSite = name is null ? null : Canvas.SiteHistory.Usual(exe!);
        if (site is not null && exe is not null)
        {
            SendPillTip = $"Ctrl+Enter: paste into {site.Name} in {Canvas.SiteHistory.BrowserName(exe)}. The ▾ beside it chooses where it goes";
            RefreshSendPill(site.Name, Canvas.SiteHistory.Icon(site, AppIcon(exe), 17) ?? icon, exe, site.Color);
            return;
        }
        if (exe != null && Paste.IsTerminal(exe) && TerminalWindows.Shown(exe) is { } tab)
        {
            row.Title = $"Paste into {tab.Name}";
            SendPillTip = $"Ctrl+Enter: paste into “{tab.Name}” in {name}. The ▾ beside it chooses where it goes";
            RefreshSendPill(tab.Name, icon, exe);
            return;
        }
        SendPillTip = $"Ctrl+Enter: {Paste.Choice.Verb(PreviousName, Paste.NameOfApp)}. The ▾ beside it chooses where it goes";
        RefreshSendPill(name, icon, name == null ? null : exe);
    }

    internal Core.SendSites.Site? SendSite { get; private set; }
    internal string? SendPillTip { get; private set; }

    void WatchSendSites()
    {
        Canvas.SiteHistory.Changed += SiteDetected;
        Canvas.Favicons.Arrived += SiteArrived;
        // Handlers are detached when the window closes.
        Closed += (_, _) => { Canvas.SiteHistory.Changed -= SiteDetected; Canvas.Favicons.Arrived -= SiteArrived; };
    }

    internal static uint SendColor(string? exe)
    {
        // Order: null exe, then the known colour table, then the cache, then sampling the app
        // icon. Any result, the fallback included, is cached, so a failed sample is not retried.
        const uint fallback = 0x3D3D42;
        if (exe == null) return fallback;
        if (Core.SendColors.Known(exe) is { } known) return known;
        if (iconColors.TryGetValue(exe, out uint cached)) return cached;
        uint color = fallback;
        try
        {
            var icon = SendPicker.LargeIcon(exe, 96) ?? AppIcon(exe);
            if (icon != null)
            {
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(32, 32, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                var drawing = new System.Windows.Media.DrawingVisual();
                using (var context = drawing.RenderOpen())
                    context.DrawImage(icon, new Rect(0, 0, Small, Small));
                bitmap.Render(drawing);
                var pixels = new byte[32 * 32 * 4];
                bitmap.CopyPixels(pixels, 32 * 4, 0);
                // Pbgra32 stores pixels as B,G,R,A, so swapping bytes 0 and 2 hands Dominant
                // R,G,B,A order.
                for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
                color = Core.SendColors.Dominant(pixels) ?? fallback;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or COMException) { }
        return iconColors[exe] = color;
    }

    bool HasSendTarget { get; set; }

    static System.Windows.Media.ImageSource? AppIcon(string? exe)
    {
        if (exe == null) return null;
        // Null results are cached too, so failed extractions are not repeated.
        if (appIcons.TryGetValue(exe, out var cached)) return cached;
        System.Windows.Media.ImageSource? image = null;
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
            if (icon != null)
            {
                image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle,
                    Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the image immutable, so it can be shared from the static cache.
                image.Freeze();
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
        appIcons[exe] = image;
        return image;
    }

    void OpenSendMenu(Button anchor)
    {
        Opened("send");
        var tiles = SendTiles();
        // TargetExe may be null. SubmitFor then returns null, and no submit option is offered.
        SendPicker.Open(anchor, Send, tiles, Theme.Current.Dark, SendNowColor(), SubmitFor(TargetExe()!));
    }

    internal string? TargetExe()
    {
        (nint window, string? paste) = Paste.Target(Paste.Choice, PreviousApp);
        return TargetExe(window, paste);
    }

    /// <summary>
    /// The paste choice's exe wins; otherwise the window's exe; null when neither exists.
    /// </summary>
    static string? TargetExe(nint window, string? exe) => exe ?? (window == 0 ? null : Paste.ExeOf(window));

    /// <summary>
    /// Null when there is no exe or the submit feature is off. Exes that ClaudeSend.IsClaude
    /// recognises are passed as an empty id; other exes are passed as themselves.
    /// </summary>
    internal static SendPicker.Submit? SubmitFor(string? exe) => exe is { } id && SubmitAfterPasteEnabled
        ? new SendPicker.Submit(Capture.ClaudeSend.DisplayName(Capture.ClaudeSend.IsClaude(id) ? "" : id),
            Capture.ClaudeSend.SubmitsAfterPaste(id), on => Capture.ClaudeSend.SetSubmitsAfterPaste(id, on))
        : null;

    internal static Core.SubmitAfterPaste.Route RouteFor(nint window, string? pasteExe)
    {
        string? exe = TargetExe(window, pasteExe);
        // The first flag says a target exists. The second says submit-after-paste is on globally
        // and enabled for this exe.
        return Core.SubmitAfterPaste.RouteFor(
            window != 0 || exe != null,
            SubmitAfterPasteEnabled && exe != null && Capture.ClaudeSend.SubmitsAfterPaste(exe));
    }

    internal static bool SubmitAfterPasteEnabled { get; set; }

    internal uint? SendNowColor()
    {
        (nint window, string? paste) = Paste.Target(Paste.Choice, PreviousApp);
        // Resolves the exe the same way RefreshSendButton does, so the colour matches the button.
        string? exe = paste ?? (window == 0 ? null : Paste.ExeOf(window));
        return exe == null ? null : SendColor(exe);
    }

    internal static bool GoesToClaude(nint window, string? pasteExe) => Capture.ClaudeSend.IsClaude(TargetExe(window, pasteExe));

    public void SendAndSubmit(string exe)
    {
        Controller.FinishText();
        // The clipboard is saved before Copy overwrites it and is handed to Send with the content.
        // A failed copy only beeps.
        var saved = Capture.ClaudeSend.SaveClipboard();
        if (!Copy()) { System.Media.SystemSounds.Beep.Play(); return; }
        AppLog.Write($"send: paste and submit into {Core.SendTo.NameOf(exe)} with Ctrl+Enter");
        Capture.ClaudeSend.Send(saved, Capture.ClaudeSend.IsClaude(exe) ? "" : exe);
    }
}
