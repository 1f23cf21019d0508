/*
 * Tests talk-to-annotate with no microphone and no speech model, each result going to the caller's
 * check as a name and a predicate. Hold drives TalkHold with times in seconds and compares the
 * actions it returns. Sound feeds TalkAudio made-up bytes, seeded noise and a sine tone. Engine
 * reads this process's own executable and a fake DLL it writes into the folder, then runs a
 * WhisperListener whose model file does not exist. Session replaces TalkSession.MakeListener and
 * Prefs.TalkEnabled with its own values, and its finally block puts both back.
 */
using SkiaSharp;
using TormeTec.App.Canvas;
using TormeTec.Core;

namespace TormeTec.App.Talk;

/// <summary>
/// Checks of talk to annotate without a microphone or a model: when a hold of the key is talking,
/// what the sound looks like to Whisper, and a talk that writes its words into a comment.
/// </summary>
internal static class TalkChecks
{
    /// <summary>Runs every check in this file.</summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        Hold(check);
        Sound(check);
        // Engine writes talk-not-a-dll.dll into the folder, so the folder must be writable.
        Engine(check, folder);
        Session(check);
    }

    /// <summary>The talk key's hold: a press, a tap, a shortcut.</summary>
    private static void Hold(Action<string, Func<bool>> check)
    {
        const TalkKey key = TalkKey.RightCtrl;
        int vk = TalkKeys.Code(key);

        var held = new TalkHold(key);
        // Times are seconds; the release at 11.5 comes 1.5 s after the press, past TapSeconds
        // (0.3), so it ends as End even though no words were heard.
        var begin = held.Modifier(vk, true, true, 10);
        var end = held.Modifier(vk, false, true, 11.5);
        check("talk: holding the key alone begins talking, letting go a second later ends it",
            () => begin == TalkHold.Action.Begin && end == TalkHold.Action.End && !held.IsHolding);

        var tap = new TalkHold(key);
        tap.Modifier(vk, true, true, 20);
        // Released 0.1 s after the press with nothing heard, under TapSeconds, so Modifier answers
        // Cancel.
        var tapped = tap.Modifier(vk, false, true, 20.1);
        check("talk: a tap of the key is not talking", () => tapped == TalkHold.Action.Cancel);

        var shortcut = new TalkHold(key);
        shortcut.Modifier(vk, true, true, 30);
        // KeyPressed while holding calls Stop, which gives Cancel because nothing was heard and
        // clears IsHolding; the release at 30.6 then finds no hold and returns null.
        var pressed = shortcut.KeyPressed(30.2);
        var after = shortcut.Modifier(vk, false, true, 30.6);
        check("talk: the key with another key is a shortcut, and its release does nothing more",
            () => pressed == TalkHold.Action.Cancel && after == null && !shortcut.IsHolding);

        var withShift = new TalkHold(key);
        check("talk: the key pressed while Shift is down does not begin",
            () => withShift.Modifier(vk, true, false, 40) == null && !withShift.IsHolding);

        var other = new TalkHold(key);
        check("talk: another key's modifier does not begin",
            () => other.Modifier(TalkKeys.Code(TalkKey.RightShift), true, true, 50) == null);

        var spoken = new TalkHold(key);
        spoken.Modifier(vk, true, true, 60);
        // HeardWords marks the hold as heard only because the hold is on, so the Stop in
        // KeyPressed returns End instead of Cancel.
        spoken.HeardWords();
        var kept = spoken.KeyPressed(60.1);
        check("talk: words already heard are kept when a key interrupts", () => kept == TalkHold.Action.End);

        var lost = new TalkHold(key);
        lost.Modifier(vk, true, true, 70);
        // The && runs the first Interrupted before the second: the first ends the hold with
        // Cancel, the second finds nothing held and returns null.
        check("talk: an interruption with nothing heard takes the talk back",
            () => lost.Interrupted(70.5) == TalkHold.Action.Cancel && lost.Interrupted(71) == null);
    }

    /// <summary>The microphone's bytes, a voice in them, and the padding Whisper reads.</summary>
    private static void Sound(Action<string, Func<bool>> check)
    {
        // Little-endian pairs: 0x8000 is -32768, giving -1; 0x7FFF is 32767/32768, just under 1;
        // 0x4000 is 16384, giving 0.5.
        var samples = TalkAudio.FromPcm16(new byte[] { 0x00, 0x80, 0xFF, 0x7F, 0x00, 0x00, 0x00, 0x40 });
        check($"talk: 16-bit PCM becomes samples ({string.Join(", ", samples)})",
            () => samples.Length == 4 && samples[0] == -1f && samples[1] > 0.999f && samples[2] == 0 && samples[3] == 0.5f);

        // A fixed seed makes the hum the same on every run. Its samples lie within ±0.002, an RMS
        // near 0.0012, far under the 0.012 floor HasVoice keeps, so no frame counts as voiced.
        var random = new Random(12);
        var hum = new float[TalkAudio.Rate * 2];
        for (int i = 0; i < hum.Length; i++) hum[i] = (float)(random.NextDouble() - 0.5) * 0.004f;
        var voice = (float[])hum.Clone();
        // Adds a 180 Hz tone of amplitude 0.25 from 0.5 s to 1.5 s, an RMS near 0.18. That makes
        // 50 voiced 20 ms frames out of 100, and the tenth-lowest frame is still hum, so the
        // threshold stays at 0.012.
        for (int i = TalkAudio.Rate / 2; i < TalkAudio.Rate * 3 / 2; i++) voice[i] += 0.25f * (float)Math.Sin(i * 2 * Math.PI * 180 / TalkAudio.Rate);
        check("talk: two seconds of a room's hum hold no voice, so nothing is read into it",
            () => !TalkAudio.HasVoice(hum));
        check("talk: a second of a voice in it is heard", () => TalkAudio.HasVoice(voice));
        // 800 samples is 50 ms of the tone: about -15 dB, which maps to (−15+50)/40 ≈ 0.87. The
        // hum is near -59 dB, which clamps to 0.
        float quiet = TalkAudio.Loudness(hum), loud = TalkAudio.Loudness(voice.AsSpan(TalkAudio.Rate / 2, 800));
        check($"talk: the badge's bars stay down for the hum ({quiet:0.00}) and rise for the voice ({loud:0.00})",
            () => quiet < 0.1f && loud > 0.5f && loud <= 1f);

        var shortPiece = new float[] { 0.5f, -0.5f };
        // Two samples pad to max(2+4000, 17600) = 17600; the two-second voice pads by a quarter
        // second to 36000.
        var padded = TalkAudio.Padded(shortPiece);
        var longPadded = TalkAudio.Padded(voice);
        check($"talk: a short piece is padded with silence to over a second ({padded.Length} samples)",
            () => padded.Length > TalkAudio.Rate && padded[0] == 0.5f && padded[1] == -0.5f && padded[2..].All(s => s == 0)
                  && longPadded.Length > voice.Length && longPadded[..voice.Length].SequenceEqual(voice));

        // The check expects Clean to drop the bracketed and parenthesised sound marks, the ">>"
        // and the lone "...", and to join the rest with single spaces.
        var text = WhisperText.Clean([" Put the button", " [BLANK_AUDIO]", " on the left. (keyboard clicking)", " >> ", "..."]);
        check($"talk: what Whisper marks as sound is not written: \"{text}\"",
            () => text == "Put the button on the left.");
    }

    /// <summary>The engine's files, read without loading them, and a listener with no model.</summary>
    private static void Engine(Action<string, Func<bool>> check, string folder)
    {
        // The running executable serves as a real PE file: its machine must match
        // WhisperNative.Arch and its imports must include kernel32.dll.
        string? app = Environment.ProcessPath;
        var machine = app is null ? null : PeImports.Machine(app);
        var imports = app is null ? [] : PeImports.Imports(app);
        check($"talk: a DLL's header is read: this app is for {machine ?? "?"} and imports {string.Join(", ", imports.Take(4))}",
            () => machine == WhisperNative.Arch && imports.Any(i => i.Equals("kernel32.dll", StringComparison.OrdinalIgnoreCase)));
        string notDll = Path.Combine(folder, "talk-not-a-dll.dll");
        // A file that starts with the PE magic but has no header after it, next to a path that
        // does not exist; both must give no machine and no imports.
        File.WriteAllText(notDll, "MZ but nothing after it");
        check("talk: a file that is no DLL, or no file, has no processor and no imports",
            () => PeImports.Machine(notDll) == null && PeImports.Imports(notDll).Count == 0
                  && PeImports.Machine(Path.Combine(folder, "nothing-here.dll")) == null);

        var missing = new TalkModel("check", "Check", "no-such-model.bin", 1, "");
        TalkProblem? met = null;
        // One second of silence is recorded, but the model file is missing, so Start cannot make
        // the listener Ready. Finish must then report NeedsModel, never call back with words, and
        // name the size of the chosen model from Prefs, not of this one.
        var listener = new WhisperListener { Model = missing, Recording = new float[TalkAudio.Rate], OnProblem = p => met = p };
        listener.Start();
        bool waiting = !listener.Ready;
        string? words = null;
        listener.Finish(w => words = w);
        check("talk: with no model, the listener is not ready and says it needs the model when the talk ends",
            () => waiting && met?.Kind == TalkProblem.Kinds.NeedsModel && words == null
                  && met.Message(Prefs.TalkKey).Contains(Prefs.TalkModel.SizeText));
    }

    /// <summary>A talk from start to end, into a comment beside the shot.</summary>
    private static void Session(Action<string, Func<bool>> check)
    {
        // Saved here so the finally block can restore them, even when a check throws.
        var makeListener = TalkSession.MakeListener;
        bool enabled = Prefs.TalkEnabled;
        var bitmap = new SKBitmap(800, 500);
        bitmap.Erase(SKColors.White);
        try
        {
            Prefs.TalkEnabled = true;
            var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(400, 250), new Rct(0, 0, 400, 250));
            var controller = new CanvasController(new Markup([shot], 1, Array.Empty<Item>()),
                new Dictionary<Guid, ShotImage> { [shot.Id] = new(bitmap, 2) })
            { Visible = new Rct(0, 0, 1400, 900) };

            Scripted? last = null;
            // Each talk asks for a new listener, and last keeps the newest one, so each check
            // reads the listener of its own talk.
            TalkSession.MakeListener = () => last = new Scripted("move this to the top");
            var session = new TalkSession(() => controller, null);

            // The first Toggle latches and starts the Scripted listener, which reports its words
            // at once; the second finishes it, so the words should already be in a text item when
            // Markup is read.
            session.Toggle();
            bool listening = session.IsLatched && session.IsListening && last is { Started: true };
            session.Toggle();
            var comments = controller.Markup.Items.Where(i => i.Kind == ItemKind.Text).Select(i => i.String).ToList();
            check($"talk: a click of the mic and another writes the words into a comment: \"{string.Join(" / ", comments)}\"",
                () => listening && !session.IsListening && !session.IsLatched
                      && comments.Any(c => c?.Contains("move this to the top", StringComparison.OrdinalIgnoreCase) == true));

            // The item count and the talk key are taken first, to show that the taken-back hold
            // adds nothing and leaves the key alone.
            int before = controller.Markup.Items.Count;
            var key = Prefs.TalkKey;
            session.KeyForTest(true, 100);
            bool holding = session.IsHolding && session.IsListening;
            session.OtherKeyForTest(100.2);
            // Captured before the release, so the check looks at the listener this hold used.
            var taken = last;
            session.KeyForTest(false, 100.4);
            check("talk: holding the key listens, and a shortcut pressed with it takes the talk back",
                () => holding && !session.IsHolding && !session.IsListening && taken is { Cancelled: true }
                      && controller.Markup.Items.Count == before && controller.TalkHeld == null && key == Prefs.TalkKey);

            Prefs.TalkEnabled = false;
            session.Toggle();
            check("talk: with talk off in Settings, the mic does nothing",
                () => !session.IsLatched && !session.IsListening);
        }
        finally
        {
            TalkSession.MakeListener = makeListener;
            Prefs.TalkEnabled = enabled;
            bitmap.Dispose();
        }
    }

    /// <summary>A listener that hears the same words every time, in place of the microphone.</summary>
    private sealed class Scripted(string words) : ISpeechListening
    {
        /// <summary>
        /// The callbacks start as no-ops, so Start is safe even if the session has not set one of
        /// them.
        /// </summary>
        public Action<string> OnHeard { get; set; } = _ => { };
        public Action<float> OnLevel { get; set; } = _ => { };
        public Action<TalkProblem> OnProblem { get; set; } = _ => { };
        public Action<string> OnLanguage { get; set; } = _ => { };
        public bool Started { get; private set; }
        public bool Cancelled { get; private set; }
        public bool Ready => true;

        public void Start()
        {
            Started = true;
            OnLevel(0.6f);
            OnLanguage("English");
            OnHeard(words);
        }

        /// <summary>
        /// Finish answers at once with the same words, with no wait for any work.
        /// </summary>
        public void Finish(Action<string> done) => done(words);

        public void Cancel() => Cancelled = true;
    }
}
