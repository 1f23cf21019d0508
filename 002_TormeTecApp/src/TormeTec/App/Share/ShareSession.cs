using TormeTec.App.Canvas;
using TormeTec.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TormeTec.App.Share;

/// <summary>
/// One card's link: switched on or off, kept up to date, copied, opened. The card follows whatever the canvas currently shows.
/// </summary>
internal sealed class ShareSession
{
    public ShareSession(Func<CanvasController> controller, Func<bool> isWelcome, ShareCard card)
    {
        _controller = controller;
        _isWelcome = isWelcome;
        _card = card;
    }

    public ShareCard Card => _card;

    /// Raised when the card is to be shown, told whether there is anything shareable. Without a handler the card's visibility is set directly.
    public event Action<bool>? ShotShown;

    private static ShareUploader Up => Shares.Uploader;

    private readonly Func<CanvasController> _controller;
    private readonly Func<bool> _isWelcome;
    private readonly ShareCard _card;
    /// What each shared link's picture was rendered from, so an unchanged canvas is not uploaded again.
    private readonly Dictionary<string, Markup> sharedAs = new();

    /// The preference key of the links that were on when their shots went to the Trash, turned back on when they return.
    public const string OffWithTrashKey = "share.offWithTrash";

    /// Which card this is, by the shot it shares, or `null` when it has none: the welcome screen, or nothing in the window at all.
    public string? Key => _isWelcome() || _controller().Markup.Shots.Count == 0 ? null
        : Markup.Uuid(_controller().Markup.Shots[0].Id);

    /// Points the card at the canvas and, when the link is on and the canvas has changed since the last upload, schedules a new picture.
    public void Follows(double delay = 1.2)
    {
        if (ShotShown is { } shown) shown(Key is not null); else _card.Visibility = Key is null ? Visibility.Collapsed : Visibility.Visible;
        if (Key is not { } key) return;
        var link = ShareStore.LinkFor(key);
        _card.Link = link;
        var c = _controller();
        // Nothing is scheduled when the link is off, or when the markup last packed for this key
        // equals the canvas's current markup.
        if (!link.On || (sharedAs.TryGetValue(key, out var s) && s == c.Markup)) return;
        // A link that has not been uploaded yet goes out sooner.
        var wait = sharedAs.ContainsKey(key) ? delay : Math.Min(delay, 0.3);
        Up.Schedule(link, TimeSpan.FromSeconds(wait), () => Picture(key));
    }

    /// What a link's picture is, by the session's canvas at the time. `null` when the canvas is not the link's.
    private Func<SharePicture?>? Picture(string key)
    {
        // By the time the schedule fires, the window may show another shot; a stale schedule then
        // yields no picture.
        if (Key != key) return null;
        var c = _controller();
        // Recorded when packing, not when scheduling, so later edits before the upload still count
        // as changes.
        sharedAs[key] = c.Markup;
        return Pack(c);
    }

    /// Flatten one canvas into a picture, `null` when there is something it cannot be flattened from. The render covers the annotation bounds
    /// with a margin, without the backdrop or ink.
    private static Func<SharePicture?>? Pack(CanvasController c)
    {
        if (c.Images.Values.Any(i => !i.Alive)) return null;
        var image = Exporter.Render(c.Scene(), c.AnnotationBounds(), 16, half: false);
        if (image is null) return null;
        // The picture is encoded at the highest pixel scale of its shots.
        var scale = c.Markup.Shots.Select(s => c.Images.TryGetValue(s.Id, out var i) ? i.PixelScale : 1.0).DefaultIfEmpty(1).Max();
        // The render is done now and only the encoding is deferred; the image is disposed once
        // encoded.
        return () => { using (image) return Shares.Encode(image, scale); };
    }

    /// The canvas is leaving the link's shot: a pending upload is finished now or packed from the current canvas.
    public void Leaving()
    {
        if (Key is not { } key) return;
        var link = ShareStore.LinkFor(key);
        // Only a link with an upload pending needs anything.
        if (!Up.IsDue(link.Id)) return;
        // When the uploader packs inline, the pending upload is finished immediately instead.
        if (Up.PacksInline) { Up.Flush(link.Id); return; }
        var c = _controller();
        // The canvas is captured now, before the window moves on to another shot.
        sharedAs[key] = c.Markup;
        Up.Schedule(link, TimeSpan.FromSeconds(0.25), () => Pack(c));
    }

    /// The card's switch: stores the new state and either uploads the picture or turns the link off.
    public void SetOn(bool on)
    {
        if (Key is not { } key) return;
        var link = ShareStore.LinkFor(key);
        // An unchanged switch does nothing: no store write, no upload and no log line.
        if (link.On == on) return;
        link = link with { On = on };
        ShareStore.Set(link, key);
        // Forgetting the last packed markup makes turning on upload even when the canvas is
        // unchanged.
        sharedAs.Remove(key);
        _card.Link = link;
        if (on) Follows(delay: 0);
        else Up.TurnOff(link);
        AppLog.Write("share: link turned " + (on ? "on" : "off"));
    }

    /// The card's button: puts the link onto the clipboard when it is on, and tells so.
    public bool Copy()
    {
        // Returns false when there is no card or the link is off, so the caller knows nothing was
        // copied.
        if (Key is not { } key || ShareStore.LinkFor(key) is not { On: true } link) return false;
        Shares.CopyText(link.Url);
        _card.FlashCopied();
        return true;
    }

    public void Open()
    {
        if (Key is { } key && ShareStore.LinkFor(key) is { On: true } link) Shares.Open(link.Url);
    }

    /// The link key of a history entry, by its first shot, or `null` when it has none.
    public static string? KeyOf(string entryId)
    {
        var file = History.Recents.Load(entryId);
        if (file?.Markup?.Shots is not { Count: > 0 }) return null;
        return Markup.Uuid(file.Markup.Shots[0].Id);
    }

    /// Turns an entry's link back on when it was on before its shot went to the Trash.
    public bool RestoreIfTrashed(string entryId)
    {
        if (KeyOf(entryId) is not { } key) return false;
        // Only keys remembered at deletion come back on; links that were off stay off.
        if (!Prefs.Strings(OffWithTrashKey).Contains(key)) return false;
        Restoring([key], entryId);
        AppLog.Write("share: a link on again with its shot");
        return true;
    }

    /// These entries' shots are going to the Trash. Their links are turned off and their pictures deleted; the keys of those that were on are
    /// remembered so they come back on with their shots, and returned.
    public List<string> Deleting(IEnumerable<string> entryIds)
    {
        var again = new List<string>();
        var deleted = 0;
        // Entries without shots drop out, and a key shared by several entries is handled once.
        foreach (var id in entryIds.Select(KeyOf).OfType<string>().Distinct())
        {
            var link = ShareStore.Existing(id);
            if (link is null) continue;
            if (link.On) again.Add(id);
            link = link with { On = false };
            ShareStore.Set(link, id);
            sharedAs.Remove(id);
            Up.Delete(link);
            deleted++;
        }
        if (deleted > 0) AppLog.Write($"share: {deleted} link(s) deleted with their shots ({again.Count} were on)");
        // Union keeps keys remembered earlier and adds no duplicates.
        if (again.Count > 0) Prefs.SetStrings(OffWithTrashKey, Prefs.Strings(OffWithTrashKey).Union(again));
        return again;
    }

    /// The shots coming back from the Trash: their existing links are turned back on. `entryId` is the entry the pictures are packed from when
    /// it is not the one on the canvas.
    public void Restoring(IEnumerable<string> keys, string? entryId)
    {
        // Enumerated once here, because the keys are read by Intersect, Except and the loop.
        keys = keys.ToList();
        var off = Prefs.Strings(OffWithTrashKey);
        if (off.Intersect(keys).Any()) Prefs.SetStrings(OffWithTrashKey, off.Except(keys));
        foreach (var key in keys)
        {
            var link = ShareStore.Existing(key);
            if (link is null) continue;
            link = link with { On = true };
            ShareStore.Set(link, key);
            sharedAs.Remove(key);
            // The shown shot follows the canvas; any other is packed from its history entry, which
            // yields nothing if it cannot be opened.
            if (Key == key) Follows(0.3);
            else if (entryId is not null) Up.Schedule(link, TimeSpan.FromSeconds(1), () =>
            {
                var state = History.Recents.Open(entryId);
                return state is null ? null : Pack(new CanvasController(state.Value.Item1, state.Value.Item2));
            });
        }
    }
}
