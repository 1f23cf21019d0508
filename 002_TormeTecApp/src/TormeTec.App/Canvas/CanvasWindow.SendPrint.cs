using System.Globalization;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Talk;
using TormeTec.App.Native;
using TormeTec.App.Capture;
using TormeTec.Core;
using SkiaSharp;
using SWin = System.Windows;
using SWinControls = System.Windows.Controls;
using SWinMedia = System.Windows.Media;
using WinCursors = System.Windows.Input.Cursors;
using WinKey = System.Windows.Input.Key;
using WinMouse = System.Windows.Input.Mouse;
using WinState = System.Windows.WindowState;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow : SWin.Window, ITalkView
{
    void CarryMarks(IReadOnlyList<string> used, string made)
    {
        // A made shot takes the pin place of what went into it, and is locked if any of it was.
        var pins = MarkStore.Pinned;
        // Only pinned ids have a pin place; OfType drops the nulls of the others.
        var lifted = used
            .Select(id => MarkStore.PinPlace(id, pins))
            .OfType<int>().ToList();
        var locks = MarkStore.Locked;
        // The locked set is read once and used for every id.
        bool keep = used.Any(id => MarkStore.IsLocked(id, locks));
        string name = MarkStore.Name(made);
        if (lifted.Count > 0)
            MarkStore.Pinned = RailMarks.CarryPin(pins, lifted, name);
        if (keep)
        {
            // The set is assigned back through the property after adding, not only changed in
            // place.
            locks.Add(name);
            MarkStore.Locked = locks;
        }
    }

    /// <summary>The pictures of the given shots, in the rail's order. A shot that cannot be opened is left out rather than failing the whole send.</summary>
    List<(string Id, SKBitmap Image, double PerPoint)> Pictures(IReadOnlyList<string> ids)
    {
        // Pending text is finished and saved first, so the open shot is exported as it now stands.
        Controller.FinishText();
        SaveToHistory(true);
        var order = rail.Ids;
        // Duplicates are dropped. Ids not on the rail sort last, and because OrderBy is stable
        // they keep the order they were given in.
        var rows = ids.Distinct().OrderBy(id =>
        {
            int at = order.IndexOf(id);
            return at < 0 ? int.MaxValue : at;
        }).ToList();
        var made = new List<(string Id, SKBitmap Image, double PerPoint)>();
        foreach (var id in rows)
        {
            CanvasController source;
            // The open shot comes from the live controller and is not opened again from recents.
            if (id == EntryId) { source = Controller; }
            else
            {
                var loaded = Recents.Open(id);
                if (loaded == null) { continue; }
                source = new CanvasController(loaded.Value.Item1, loaded.Value.Item2);
            }
            // The finest pixel scale among the shot's images wins, so images at 1.0 and 2.0 give
            // 2.0. A shot with no images counts as 1.0.
            double perPoint = source.Images.Count == 0 ? 1.0 : source.Images.Values.Max(i => i.PixelScale);
            var image = source.Export();
            // An export that gives nothing adds no page, but the images opened for it are still
            // let go of below.
            if (image != null)
                made.Add((id, image, ExportSize.PixelsPerPoint(perPoint, Prefs.HalfSize)));
            // A shot the editor already holds is left open; one opened here is let go of, so sending thirty shots does not keep thirty copies going.
            if (source != Controller)
                foreach (ShotImage loaded in source.Images.Values)
                    loaded.Image.Dispose();
        }
        return made;
    }

    /// <summary>
    /// With none or one picked, the open shot is used, or nothing if no shot is open. The picked
    /// rows count only when two or more are picked.
    /// </summary>
    IReadOnlyList<string> PickedOrOpen() =>
        rail.Picked.Count <= 1 ? (IReadOnlyList<string>)(EntryId is { } open ? [open] : new List<string>()) : rail.Picked;

    /// <summary>Saves the shots, puts them on the clipboard and pastes them into the chosen app.</summary>
    public List<string> SendRows(IReadOnlyList<string> ids) => SendRows(ids, false);

    /// <summary>Saves the shots and puts them on the clipboard without pasting anywhere.</summary>
    public List<string> CopyRows(IReadOnlyList<string> ids) => SendRows(ids, true);

    /// <summary>The files last meant for the clipboard while a test holds it, so the test reads them without touching the real one.</summary>
    internal static SWin.DataObject? LastFilesForTest { get; private set; }

    /// <summary>The object a terminal or a plain paste takes, as paths or as the files themselves; set apart from the real copy because that is the part a test can look at.</summary>
    static SWin.DataObject FilesOnClipboard(IReadOnlyList<string> files, bool terminal)
    {
        var data = new SWin.DataObject();
        if (terminal)
        {
            data.SetText(TerminalTitle.TypedPaths(files));
            return data;
        }
        var paths = new System.Collections.Specialized.StringCollection();
        paths.AddRange(files.ToArray());
        data.SetFileDropList(paths);
        // Tells the program taking the paste that the files are copied, not moved.
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
        return data;
    }

    /// <param name="copyOnly">Put them on the clipboard without pasting anywhere; the window stays open and shows them as copied.</param>
    List<string> SendRows(IReadOnlyList<string> ids, bool copyOnly)
    {
        var made = Pictures(ids);
        var files = new List<string>();
        string folder = Path.Combine(Path.GetTempPath(), "TormeTec", "Sent");
        Directory.CreateDirectory(folder);
        // Files over an hour old are cleared before the new ones are saved. One still held open by
        // another program throws IOException and waits for a later send.
        foreach (string stale in Directory.GetFiles(folder).Where(f => File.GetCreationTimeUtc(f) < DateTime.UtcNow.AddHours(-1)))
            try { File.Delete(stale); } catch (IOException) { }
        foreach (var (id, image, perPoint) in made)
        {
            // A file that cannot be written is logged and skipped; the rest still go.
            try { files.Add(Packaged.Outward(Exporter.Save(image, folder, Taken(id)))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Write("send: a file not written (" + ex.Message + ")");
            }
        }
        // When nothing was written, the bitmaps are disposed here, because the disposal further
        // down is never reached.
        int sent = files.Count;
        if (sent == 0)
        {
            foreach (var (_, image, _) in made) image.Dispose();
            SystemSounds.Beep.Play();
            return files;
        }
        nint target;
        string? hintedExe;
        // When only copying, there is no target and no exe, so nothing is pasted.
        if (!copyOnly)
        {
            (target, hintedExe) = Paste.Target(Paste.Choice, PreviousApp);
        }
        else { target = 0; hintedExe = null; }
        bool tests = Exporter.ClipboardOverride != null;
        // A single shot goes on the clipboard as the picture itself, not as a file.
        if (sent == 1)
        {
            Exporter.Copy(made[0].Image);
        }
        else
        {
            // More than one: a terminal gets the paths as text, anywhere else the files themselves.
            bool terminal = Paste.IsTerminal(hintedExe ?? (target != 0 ? Paste.ExeOf(target) : null));
            var data = FilesOnClipboard(files, terminal);
            AppLog.Write($"export: clipboard {sent} shots as {(terminal ? "paths for a terminal" : "files")}");
            // Reset to null outside tests, so a test never reads files left from an earlier send.
            LastFilesForTest = tests ? data : null;
            if (!tests)
            {
                // copy: true leaves the data on the clipboard after this app exits.
                try { SWin.Clipboard.SetDataObject(data, copy: true); }
                // Another program holds the clipboard at this instant; the files are still saved.
                catch (ExternalException ex) { AppLog.Write("send: clipboard busy (" + ex.Message + ")"); }
            }
        }
        // The bitmaps are disposed only after Copy above has read the single picture.
        foreach (var (_, image, _) in made) image.Dispose();
        rail.MarkOut(ids);
        AppLog.Write(copyOnly ? $"rail: {sent} picked shot(s) copied" : $"rail: {sent} shot(s) sent from the rail's menu");
        if (copyOnly)
        {
            // Left open rather than closed, and marked as copied so it reads as done.
            copied = true;
            Refresh();
        }
        // There is no paste when only copying, under a test, or when there is neither a window nor
        // an exe to paste into. A toast says the shots were copied instead.
        if (copyOnly || tests || (target == 0 && hintedExe == null))
        {
            Toast(RailMarks.CopiedNote(sent));
            return files;
        }
        Paste.Into(target, hintedExe, sent > 1);
        return files;
    }

    /// <summary>
    /// The first 15 characters are parsed in the current culture. An id that is shorter or not in
    /// this form takes the current time.
    /// </summary>
    static DateTime Taken(string id) =>
        DateTime.TryParseExact(id[..Math.Min(15, id.Length)], "yyyyMMdd-HHmmss", null, DateTimeStyles.None, out var at) ? at : DateTime.Now;

    /// <summary>Prints the picked shots, or the open one.</summary>
    void PrintKey()
    {
        if (IsWelcome && EntryId == null) { SystemSounds.Beep.Play(); return; }
        PrintRows(PickedOrOpen());
    }

    /// <param name="ids">The rows the request was made from, taken as given.</param>
    /// <summary>The standard print dialog, so a chosen printer carries over; the pages start out portrait.</summary>
    public void PrintRows(IReadOnlyList<string> ids)
    {
        if (ids.Count == 0) { SystemSounds.Beep.Play(); return; }
        var dialog = new PrintDialog { UserPageRangeEnabled = false };
        // Setting the orientation can throw when no print queue is at hand. The dialog then keeps
        // its own default.
        try { dialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Portrait; }
        catch (Exception ex) when (ex is InvalidOperationException or System.Printing.PrintQueueException) { }
        // Pictures are made only after the dialog, so cancelling costs no exporting.
        if (dialog.ShowDialog() != true) return;
        var made = Pictures(ids);
        if (made.Count == 0) { SystemSounds.Beep.Play(); return; }
        // The printable area is taken as the paper, so the margin is measured inside what the
        // printer can reach.
        var document = PrintDocument(made.Select(p => (p.Image, p.PerPoint)).ToList(), new SWin.Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
        // Safe only because Source decoded each picture into its own frozen bitmap while the
        // document was built.
        foreach (var (_, image, _) in made) image.Dispose();
        AppLog.Write($"rail: printing {document.Pages.Count} shot(s)");
        try { dialog.PrintDocument(document.DocumentPaginator, RailMarks.PrintJob(document.Pages.Count)); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Printing.PrintSystemException)
        {
            // Cancelling goes through the dialog, not here - what reaches here is a printer that would not take the job.
            AppLog.Write("print: failed (" + ex.Message + ")");
            Toast("Could not print");
        }
    }

    /// <summary>One page a shot, placed on the paper inside the margin. Bitmaps rather than drawings, so a large shot prints quickly.</summary>
    internal static FixedDocument PrintDocument(IReadOnlyList<(SKBitmap Image, double PerPoint)> pictures, SWin.Size paper)
    {
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = paper;
        foreach (var (image, perPoint) in pictures)
        {
            var source = Source(image);
            // Pixels over PerPoint give points, and 96/72 turns points into WPF units of 1/96
            // inch. A 1440-pixel-wide shot at 2 per point is 720 points, so 960 units, ten inches,
            // before PrintBox fits it inside the paper and margin.
            var shown = RailMarks.PrintBox(new Sz(image.Width / perPoint * 96 / 72, image.Height / perPoint * 96 / 72), new Sz(paper.Width, paper.Height), PrintMargin);
            var page = new FixedPage { Width = paper.Width, Height = paper.Height };
            // Fill is used because the width and height already come from PrintBox.
            var picture = new Image { Source = source, Width = shown.Width, Height = shown.Height, Stretch = SWinMedia.Stretch.Fill };
            RenderOptionsHigh(picture);
            FixedPage.SetLeft(picture, shown.MinX);
            FixedPage.SetTop(picture, shown.MinY);
            page.Children.Add(picture);
            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(page);
            document.Pages.Add(content);
        }
        return document;
    }

    /// <summary>The shot is scaled smoothly to the size it takes on the page.</summary>
    static void RenderOptionsHigh(Image picture) =>
        SWinMedia.RenderOptions.SetBitmapScalingMode(picture, SWinMedia.BitmapScalingMode.HighQuality);

    /// <summary>The shot as a frozen WPF bitmap, read back from its PNG.</summary>
    static BitmapSource Source(SKBitmap image)
    {
        using var stream = new MemoryStream(Exporter.Png(image, false));
        // OnLoad reads every pixel before the stream is disposed. The frozen bitmap then no longer
        // depends on the SKBitmap, which the callers dispose right after.
        var frame = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }

    /// <param name="ids">The rows the request was made from, taken as given.</param>
    /// <summary>Save As rather than a set path, so a name and a folder other than the desktop can be given each time.</summary>
    public void SavePdf(IReadOnlyList<string> ids)
    {
        if (ids.Count == 0) { SystemSounds.Beep.Play(); return; }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save as PDF",
            Filter = "PDF document (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            InitialDirectory = Exporter.Desktop,
            FileName = ImagePdf.FileName(DateTime.Now),
        };
        if (dialog.ShowDialog(this) != true) return;
        SavePdfTo(ids, dialog.FileName);
    }

    public bool SavePdfTo(IReadOnlyList<string> ids, string path)
    {
        byte[]? bytes = PdfOf(ids);
        if (bytes == null)
        {
            SystemSounds.Beep.Play();
            return false;
        }
        try
        {
            File.WriteAllBytes(path, bytes);
            AppLog.Write($"rail: {ids.Count} shot(s) saved as PDF");
            Toast(RailMarks.PdfNote(ids.Count));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SystemSounds.Beep.Play();
            Toast("Could not save: " + ex.Message);
            return false;
        }
    }

    /// <summary>One page a shot, its pixels as they are, sized by the points the shot covered; in the rail's order.</summary>
    public byte[]? PdfOf(IReadOnlyList<string> ids)
    {
        var made = Pictures(ids);
        if (made.Count == 0) return null;
        // The page is sized in points. 2000 pixels at 2 per point make a 1000-point page.
        var pages = made.Select(p => new ImagePdf.Page(p.Image.Width, p.Image.Height, Rgb(p.Image),
            p.Image.Width / p.PerPoint, p.Image.Height / p.PerPoint)).ToList();
        // Rgb has already copied the pixels, so the bitmaps can go before the PDF is written.
        foreach (var (_, image, _) in made) image.Dispose();
        return ImagePdf.Write(pages);
    }

    /// <summary>Flattens onto white and takes the colour bytes, three for a pixel; what the PDF embeds.</summary>
    static byte[] Rgb(SKBitmap image)
    {
        // Unpremultiplied RGBA keeps the bytes in R, G, B, A order. The white underneath means
        // transparent parts come out white once alpha is dropped.
        using var flat = new SKBitmap(new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using (var surface = new SKCanvas(flat))
        {
            surface.Clear(SKColors.White);
            surface.DrawBitmap(image, 0, 0);
        }
        Span<byte> pixels = flat.GetPixelSpan();
        var rgb = new byte[image.Width * image.Height * 3];
        // i walks the four bytes of each RGBA pixel and j the three it keeps, so alpha is dropped.
        // A 2×1 shot gives 6 bytes out of 8.
        for (int i = 0, j = 0; j < rgb.Length; i += 4, j += 3)
        {
            rgb[j] = pixels[i];
            rgb[j + 1] = pixels[i + 1];
            rgb[j + 2] = pixels[i + 2];
        }
        return rgb;
    }
    void RefreshMentionPeople()
    {
        HookMentions();
        // Without sharing or an open shot there are no people and no own account.
        string? projectId = Sharing.On && OpenName is { } name ? Sharing.ProjectOfShot(name) : null;
        var people = projectId == null ? [] : Sharing.Store?.PeopleIn(projectId) ?? [];
        mentionsMe = projectId == null ? null : Sharing.Store?.ProjectById(projectId)?.You?.Acct;
        // Refreshed only when the people really changed.
        if (people.SequenceEqual(CommentLayout.People)) return;
        CommentLayout.People = people;
        Refresh();
    }

    void HookMentions()
    {
        // Hooked once per window. Without this, each call would add another copy of every handler.
        if (mentionsHooked) return;
        mentionsHooked = true;
        mentionPopup.PlacementTarget = view;
        editor.TextChanged += (_, _) => UpdateMentions();
        // A selection change matters only while the list shows.
        editor.SelectionChanged += (_, _) => { if (mentionShowing) UpdateMentions(); };
        editor.LostKeyboardFocus += (_, _) => HideMentions();
        Deactivated += (_, _) => HideMentions();
        void photo()
        {
            // A member's photo arrived: the comments are laid out again with it.
            CommentLayouts.Clear();
            Refresh();
        }
        MemberPhotos.Arrived += photo;
        // Unhooked on close so photos arriving later do not lay out a closed window. The flag also
        // stops the tells scheduled from it.
        Closed += (_, _) => { MemberPhotos.Arrived -= photo; closedForTells = true; };
    }

    /// <summary>Show, narrow or hide, on what stands left of the caret; hides again once the @ is left or a mention is chosen</summary>
    void UpdateMentions()
    {
        // A selection, no comment being edited, or nobody to mention hides the list.
        if (Controller.Editing == null || editor.SelectionLength > 0 || CommentLayout.People.Count == 0)
        {
            HideMentions();
            return;
        }
        string text = editor.Text;
        string before = text[..Math.Clamp(editor.CaretIndex, 0, text.Length)];
        if (SharedWork.TypingMention(before) == null)
        {
            HideMentions();
            // Leaving the @ clears the dismissal, so an @ typed later at the same place shows the
            // list again.
            mentionDismissedAt = null;
            return;
        }
        mentionAt = before.LastIndexOf('@');
        // Escape dismissed the list for the @ at this position; it stays hidden until that @ is
        // left.
        if (mentionDismissedAt == mentionAt)
        {
            HideMentions();
            return;
        }
        mentionDismissedAt = null;
        mentionMatches = SharedWords.CanvasMentions(before, CommentLayout.People, mentionsMe);
        if (mentionMatches.Count == 0)
        {
            HideMentions();
            return;
        }
        // When narrowing shortens the list, the chosen row is pulled back inside it.
        mentionChosen = Math.Min(mentionChosen, mentionMatches.Count - 1);
        ShowMentions();
    }

    /// <summary>Keys while the list shows: Tab or Return picks, the arrows move, Escape dismisses it for this @</summary>
    bool MentionKey(WinKey key)
    {
        if (!mentionShowing || mentionMatches.Count == 0) return false;
        switch (key)
        {
            case WinKey.Enter or WinKey.Tab:
                PickMention(mentionChosen);
                break;
            case WinKey.Down:
                mentionChosen = (mentionChosen + 1) % mentionMatches.Count;
                ShowMentions();
                break;
            case WinKey.Up:
                // Count is added before the remainder so Up never goes negative: from row 0 of 3
                // it lands on 2.
                mentionChosen = (mentionChosen + mentionMatches.Count - 1) % mentionMatches.Count;
                ShowMentions();
                break;
            case WinKey.Escape:
                // Gone for this @; the next one typed brings it back
                mentionDismissedAt = mentionAt;
                HideMentions();
                break;
            default:
                // Other keys go on to the editor.
                return false;
        }
        return true;
    }

    /// <summary>A full @handle and a space stand where the typed part was; the list closes</summary>
    void PickMention(int i)
    {
        if (i < 0 || i >= mentionMatches.Count) return;
        int caret = Math.Clamp(editor.CaretIndex, 0, editor.Text.Length);
        // The caret went back past the @: there is nothing to replace
        if (caret < mentionAt)
        {
            HideMentions();
            return;
        }
        string inserted = '@' + mentionMatches[i].Handle + ' ';
        // Everything from the @ to the caret is replaced; text after the caret stays.
        editor.Text = editor.Text[..mentionAt] + inserted + editor.Text[caret..];
        // The caret goes after the added space.
        editor.CaretIndex = mentionAt + inserted.Length;
        HideMentions();
    }

    void HideMentions()
    {
        mentionShowing = false;
        mentionPopup.IsOpen = false;
        mentionChosen = 0;
    }

    void ShowMentions()
    {
        var t = theme;
        var rows = new StackPanel();
        for (int i = 0; i < mentionMatches.Count; i++)
        {
            var person = mentionMatches[i];
            bool current = i == mentionChosen;
            var nameColor = current ? SWinMedia.Brushes.White : Theme.B(t.Label);
            var detailColor = current ? new SWinMedia.SolidColorBrush(SWinMedia.Color.FromArgb(217, 255, 255, 255)) : Theme.B(t.Secondary);
            var face = ProjectStrip.PersonFace(person.Acct, person.Name, person.Email, 24, 0, person.Picture);
            face.BorderThickness = new SWin.Thickness(0);
            face.Margin = new SWin.Thickness(0, 0, 8, 0);
            var typed = new StackPanel { VerticalAlignment = SWin.VerticalAlignment.Center };
            typed.Children.Add(new TextBlock
            {
                Text = person.Name.Length == 0 ? person.Email : person.Name,
                FontSize = 13,
                FontWeight = SWin.FontWeights.SemiBold,
                Foreground = nameColor,
            });
            if (person.Name.Length > 0)
                typed.Children.Add(new TextBlock { Text = person.Email, FontSize = 11.5, Foreground = detailColor });
            var typedHandle = new TextBlock
            {
                Text = "@" + person.Handle,
                FontSize = 11.5,
                FontWeight = SWin.FontWeights.Medium,
                Foreground = detailColor,
                VerticalAlignment = SWin.VerticalAlignment.Center,
                Margin = new SWin.Thickness(12, 0, 0, 0),
            };
            // Face on the left, the handle on the right, the name and e-mail between them
            var row = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(face, Dock.Left);
            DockPanel.SetDock(typedHandle, Dock.Right);
            row.Children.Add(face);
            row.Children.Add(typedHandle);
            row.Children.Add(typed);
            int choice = i; // each item keeps its own pick
            var item = new SWinControls.Border
            {
                Child = row,
                Padding = new SWin.Thickness(8, 6, 8, 6),
                CornerRadius = new SWin.CornerRadius(8),
                Cursor = WinCursors.Hand,
                Background = current ? Theme.B(t.Accent) : SWinMedia.Brushes.Transparent,
            };
            // The press is claimed too: the popup is a window of its own and a click that fell through would take the editor out.
            item.MouseLeftButtonDown += (_, e) => { PickMention(choice); Keyboard.Focus(editor); e.Handled = true; };
            rows.Children.Add(item);
        }
        rows.Children.Add(new TextBlock
        {
            Text = "Tab or Return picks. They are told when you finish the comment.",
            FontSize = 10.5,
            Foreground = Theme.B(t.Secondary),
            TextWrapping = SWin.TextWrapping.Wrap,
            Margin = new SWin.Thickness(8, 2, 8, 2),
            MaxWidth = 300,
        });
        mentionPopup.Child = new SWinControls.Border
        {
            Child = rows,
            Padding = new SWin.Thickness(6),
            MinWidth = 240,
            CornerRadius = new SWin.CornerRadius(12),
            Background = Theme.B(t.Panel),
            BorderBrush = new SWinMedia.SolidColorBrush(SWinMedia.Color.FromArgb(26, 0, 0, 0)),
            BorderThickness = new SWin.Thickness(1),
            Effect = new SWinMedia.Effects.DropShadowEffect
            {
                BlurRadius = 14, ShadowDepth = 3, Opacity = 0.22, Direction = 270,
            },
        };
        // The list opens just under the line the @ stands on.
        if (Controller.Editing is { } editingId && Controller.Find(editingId) is { } comment)
        {
            // The caret is measured at the @ and at scale 1.0, then mapped to the view, so the
            // list sits under that line.
            var caret = CommentCaret.Caret(new CommentLayout(comment with { String = Controller.EditText }, Controller.Scale(comment)),
                Math.Clamp(mentionAt, 0, Controller.EditText.Length), 1.0);
            var under = ToView(new Pt(caret.X, caret.Y + caret.Height));
            mentionPopup.HorizontalOffset = under.X - 6;
            mentionPopup.VerticalOffset = under.Y + 6;
        }
        mentionShowing = true;
        // Opened only while the window is visible; the state is still kept as showing.
        mentionPopup.IsOpen = IsVisible;
    }

    /// <summary>How long the tells to mentioned people wait before going out. Internal for the self test, so it can shorten the wait.</summary>
    internal static TimeSpan TellDelay { get => tells.Delay; set => tells.Delay = value; }
    internal static int TellsWaitingForTest => tells.Count;

    internal static void ForgetTellsForTest() => tells.CancelAll();

    /// <summary>Schedules telling the people mentioned in a comment on the open shared shot.</summary>
    void TellMentioned(Guid comment, string text)
    {
        // Nothing is scheduled unless sharing is on and the open shot belongs to a shared project
        // and entry.
        if (!Sharing.On || OpenName is not { } name
            || Sharing.Store is not { } find || find.ProjectOfShot(name) is not { } projectId
            || find.EntryOfShot(name) is not { } entryId) return;
        // The key joins the entry with the upper-case comment id.
        string key = entryId + "/" + comment.ToString().ToUpperInvariant();
        // The check holds only while the window is open, the same shot is open and this comment is
        // still being edited. The send goes out only if the store is still the one found here.
        tells.Schedule(key,
            () => !closedForTells && OpenName == name && Controller.Editing == comment,
            () => Sharing.Store == find ? Tell(find, projectId, entryId, key, text, 0) : Task.CompletedTask);
    }

}
