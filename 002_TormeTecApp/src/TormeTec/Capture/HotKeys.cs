using TormeTec.App.Native;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

using System.Windows.Interop;

namespace TormeTec.App.Capture;

/// <summary>The global shortcuts, recordable in settings.</summary>
internal sealed class HotKeys : IDisposable {
    public enum Action {
        AreaToCanvas = 1, AreaToClipboard, PrintScreen, RepeatLastArea, MarkUpClipboard, ReopenLast,
        AddToCanvas, FullScreenToCanvas, AreaToClaude
    }

    internal const int WM_HOTKEY = 0x0312;
    private const int MOD_NOREPEAT = 0x4000;
    private const int VK_SNAPSHOT = 0x2C;
    private const nint HWND_MESSAGE = -3;

    /// <summary>Every recordable shortcut, in the order it is offered.</summary>
    public static readonly Action[] Recordable = [Action.AreaToCanvas, Action.AddToCanvas, Action.FullScreenToCanvas,
        Action.AreaToClipboard, Action.RepeatLastArea, Action.ReopenLast, Action.MarkUpClipboard, Action.AreaToClaude];

    public static readonly Shortcut OldClipboardKeys = new(7, 0x32, "2");

    public const string PrintScreenLabel = "Print Screen";

    /// <summary>What an action ships as: only Mark up a screenshot has keys out of the box.</summary>
    public static Shortcut? Factory(Action a) =>
        a == Action.AreaToCanvas ? new Shortcut(6, 0x32, "2") : null;

    /// <summary>The shortcut worth pressing: Print Screen when picked, otherwise the keys of Mark up a screenshot,
    /// if it has any.</summary>
    public static string? HintKeys => Prefs.PrintScreen ? PrintScreenLabel : Keys(Action.AreaToCanvas)?.Label;

    /// <summary>The keys offered to Add to canvas: a companion of the Mark up a screenshot keys, given every other
    /// shortcut in use and Print Screen when picked. Null when Mark up a screenshot has no keys.</summary>
    public static Shortcut? Suggested()
    {
        if (Keys(Action.AreaToCanvas) is not { } main)
            return null;
        // Add to canvas is left out because its Keys fall back to this very method while it is
        // only offered, which would recurse.
        var used = Recordable.Where(a => a != Action.AddToCanvas).Select(Keys).OfType<Shortcut>().ToList();
        if (Prefs.PrintScreen)
            used.Add(new Shortcut(0, VK_SNAPSHOT, PrintScreenLabel));
        return main.Companion(used);
    }

    public static string Title(Action a) => a switch
    {
        Action.AreaToCanvas      => "Mark up a screenshot",
        Action.AddToCanvas       => "Add screenshot to canvas",
        Action.FullScreenToCanvas => "Capture full screen",
        Action.AreaToClipboard   => "Screenshot straight to the clipboard",
        Action.RepeatLastArea    => "Capture last area again",
        Action.MarkUpClipboard   => "Mark up clipboard image",
        Action.ReopenLast        => "Reopen last capture",
        Action.AreaToClaude      => "Send to Claude",
        _                        => PrintScreenLabel,
    };

    public static string Detail(Action a) => a switch
    {
        Action.AreaToCanvas       => "Select an area, then mark it up. With a canvas open, the shot joins it. The one to remember.",
        Action.AddToCanvas        => "Select an area; it joins the open canvas, beside what is there. Several screenshots become one.",
        Action.FullScreenToCanvas => "The display under the pointer, then mark it up.",
        Action.AreaToClipboard    => "Select an area; it goes to the clipboard, with no canvas.",
        Action.RepeatLastArea     => "The same area as last time, then mark it up.",
        Action.MarkUpClipboard    => "The image you copied, on a canvas of its own.",
        Action.ReopenLast         => "The last canvas, to change it and copy again.",
        Action.AreaToClaude       => "Select an area, then skip markup and send straight to Claude for processing.",
        _                         => "",
    };

    /// <summary>What an action triggers: the shortcut the person recorded, else what it ships as, or for Add to canvas
    /// what is suggested. A recorded nothing is nothing.</summary>
    public static Shortcut? Keys(Action a) => Prefs.RecordedShortcut(a) is (true, var r) ? r
        : a != Action.AddToCanvas ? Factory(a) : Suggested();

    /// <summary>Add to canvas while nothing is recorded for it: its keys are only the suggested ones.</summary>
    private static bool Offered(Action a) =>
        a == Action.AddToCanvas && Prefs.RecordedShortcut(a) is (false, _);

    /// <summary>
    /// False means the system refused the keys. An action with no keys has no entry.
    /// </summary>
    public Dictionary<Action, bool> Registered { get; } = [];
    public event System.Action? Changed;

    private readonly HwndSource window;
    private readonly Action<Action> handler;
    private bool printScreen;

    public HotKeys(Action<Action> handler, bool registerNow = true)
    {
        this.handler = handler;
        // A parent of HWND_MESSAGE makes a message-only window: never shown, it only receives the
        // WM_HOTKEY messages.
        window = new HwndSource(new HwndSourceParameters("TormeTecHotKeys")
        {
            ParentWindow = HWND_MESSAGE, Width = 0, Height = 0,
        });
        window.AddHook(Hook);
        if (registerNow)
            RegisterAll();
    }

    internal nint HandleForTest => window.Handle;

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Each Action's number is also its hot key id with the system, so renumbering the enum
        // changes the ids. Ids that are not an Action are left unhandled.
        if (msg == WM_HOTKEY && Enum.IsDefined(typeof(Action), (int)wParam))
        {
            handled = true;
            handler((Action)(int)wParam);
        }
        return 0;
    }

    private bool Register(Action a, Shortcut s) =>
        Win32.RegisterHotKey(window.Handle, (int)a, (uint)(s.Modifiers | MOD_NOREPEAT), (uint)s.VirtualKey);

    private void Unregister(Action a)
    {
        Win32.UnregisterHotKey(window.Handle, (int)a);
        Registered.Remove(a);
    }

    /// <summary>(Re)register everything. Safe to call again.</summary>
    public void RegisterAll()
    {
        // Old ids are released first, so a shortcut whose keys changed or were cleared stops
        // firing on its old keys.
        foreach (var a in Recordable)
            Unregister(a);
        foreach (var a in Recordable)
            if (Keys(a) is { } s)
            {
                Registered[a] = Register(a, s);
                AppLog.Write($"shortcut {s.Label} ({a}): {(Registered[a] ? "registered" : "TAKEN by another app")}");
            }
        // Print Screen is outside Recordable, so the loops above never touch it. It is claimed
        // again from the remembered flag.
        if (printScreen)
            SetPrintScreen(true);
        Changed?.Invoke();
    }

    /// <summary>
    /// Print Screen stays claimed, since it is not among the Recordable shortcuts.
    /// </summary>
    public void Pause()
    {
        foreach (var a in Recordable)
            Unregister(a);
    }

    /// <summary>Put one shortcut on a key combination, or off. Any other shortcut that stood on the same keys loses
    /// them, unless it is Add to canvas only being offered them.
    /// Returns null when it worked, else the reason.</summary>
    public string? Set(Action a, Shortcut? keys)
    {
        if (keys is { } k)
        {
            if (!k.IsUsable)
                return "Add Ctrl, Alt or Win, or use a function key.";

            // Worked out before anything is unregistered, from the keys in force now, including
            // the keys merely offered to Add to canvas.
            var taken = Recordable.Where(o
                => o != a && Keys(o) is { } m && m.SameKeys(k)).ToList();
            foreach (var o in taken)
                Unregister(o);
            Unregister(a);
            // Prefs are not touched until registration succeeds, so on refusal RegisterAll puts
            // the taken shortcuts and the old keys of this one back.
            if (!Register(a, k))
            {
                AppLog.Write("shortcut " + k.Label + " refused: taken by another app");
                RegisterAll();
                return "Another app uses this shortcut. Pick another, or quit that app.";
            }
            // An Add to canvas that was only offered keeps nothing recorded, so it goes on getting
            // a fresh suggestion instead of being pinned to none.
            foreach (var o in taken.Where(o => !Offered(o)))
                Prefs.RecordShortcut(o, null);
            Registered[a] = true;
        }
        else Unregister(a);
        Prefs.RecordShortcut(a, keys);
        AppLog.Write($"shortcut {a}: {keys?.Label ?? "none"}");
        if (a != Action.AddToCanvas && Offered(Action.AddToCanvas))
            RegisterOffer(); // its suggestion may just have changed
        Changed?.Invoke();
        return null;
    }

    /// <summary>Register Add to canvas again on the keys it is offered now.</summary>
    private void RegisterOffer()
    {
        Unregister(Action.AddToCanvas);
        if (Keys(Action.AddToCanvas) is not { } s)
            return;
        Registered[Action.AddToCanvas] = Register(Action.AddToCanvas, s);
        AppLog.Write("shortcut " + s.Label + " (AddToCanvas, offered): "
            + (Registered[Action.AddToCanvas] ? "registered" : "TAKEN by another app"));
    }

    /// <summary>Every shortcut goes back to what it ships as.</summary>
    public void Reset()
    {
        Prefs.ForgetShortcuts();
        RegisterAll();
    }

    /// <summary>Claim (or release) Print Screen. Returns whether it took.</summary>
    public bool SetPrintScreen(bool on)
    {
        // The flag is kept even if the claim fails, so the next RegisterAll tries again.
        printScreen = on;
        Unregister(Action.PrintScreen);
        if (!on)
            return true;
        var ok = Win32.RegisterHotKey(window.Handle, (int)Action.PrintScreen, MOD_NOREPEAT, VK_SNAPSHOT);
        Registered[Action.PrintScreen] = ok;
        AppLog.Write("shortcut Print Screen: " + (ok ? "registered" : "TAKEN"));
        return ok;
    }

    public void Dispose()
    {
        // Registered holds every id tried, Print Screen included, so one pass releases them all.
        foreach (var a in Registered.Keys.ToList())
            Win32.UnregisterHotKey(window.Handle, (int)a);
        window.Dispose();
    }
}
