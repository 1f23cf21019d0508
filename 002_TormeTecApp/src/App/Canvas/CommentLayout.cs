using System.Globalization;
using System.Text;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using static TormeTec.Core.SharedWork;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace TormeTec.App.Canvas;

// Lays out a comment's text inside its box. Words wrap at spaces and at hard breaks; a word too
// long for a line on its own is cut per grapheme. Each line is shaped with HarfBuzz, piece by
// piece, so joined scripts draw joined and a glyph the typeface lacks falls back to another face.
// Right-to-left pieces are reordered per line. A tag's first character becomes a chip lead: a
// person's face for an '@' tag that names one, else a plain pad.
internal sealed class CommentLayout {
	public const double ChipPad = 6;
	public const double FaceShare = 0.7;

	public static IReadOnlyList<Person> People {
		get => people;
		set {
			// An unchanged list keeps the laid-out comments cached.
			if (value.SequenceEqual(people)) { return; }
			people = value.ToList();
			// laid-out comments hold the old people's chips
			CommentLayouts.Clear();
		}
	}

	private static IReadOnlyList<Person> people = [];

	/// <summary>
	/// One shaper per typeface, reused by every layout and never released.
	/// </summary>
	private static readonly Dictionary<SKTypeface, SKShaper> shapers = [];

	// the whole comment being laid out, as context for picking a fallback face
	[ThreadStatic] private static string? words;

	public IReadOnlyList<Line> Lines { get; }
	public double LineHeight { get; }
	public double Ascent { get; }
	public float FontSize { get; }
	public SKTypeface Typeface { get; }
	public Pt Origin { get; }
	public Rct Box { get; }
	public Rct Words { get; }

	public CommentLayout(Item item, double k) {
		Typeface = FontMap.Typeface(item.Font);
		FontSize = (float)(22 * k);
		using var faceBase = new SKFont(Typeface, FontSize, 1, 0);
		LineHeight = Math.Ceiling(faceBase.Spacing);
		Ascent = -faceBase.Metrics.Ascent;
		// Shape's fallback lookup reads this while wrapping. The finally clears it even on a
		// throw, so a later layout on this thread never sees stale text.
		words = item.String;
		try { Lines = Wrap(item.String, item.Width, faceBase); }
		finally { words = null; }
		double height = Math.Max(Lines.Count * LineHeight, LineHeight), gap = Style.TextGap(k), width = item.Width,
			left = item.Side switch {
				TextSide.Right => item.Anchor.X + gap,
				TextSide.Left => item.Anchor.X - gap - width,
				TextSide.Above or TextSide.Below => Math.Round(item.Anchor.X - Math.Min(Style.TailInset(k), width / 2)),
				_ => item.Anchor.X
			},
			top = item.Side switch {
				TextSide.Right or TextSide.Left => item.Anchor.Y - LineHeight / 2,
				TextSide.Above => item.Anchor.Y - gap - height,
				TextSide.Below => item.Anchor.Y + gap,
				_ => item.Anchor.Y - height
			};
		// a box left of its anchor, and every right-to-left line, ends at the box's right edge
		Lines = Lines.Select(l => item.Side == TextSide.Left || l.RightToLeft
			? l with { Runs = l.Runs.Select(r => r.Shifted((float)(width - l.Width))).ToList() }
			: l).ToList();
		// a box right of its anchor with right-to-left lines slides left by the leftmost line's
		// start (floored), so its text still begins next to the anchor
		if (item.Side == TextSide.Right && Lines.Any(l => l.RightToLeft && l.Width >= 0.5)) {
			// This is measured after the shift above. The floor at 0 keeps the box from sliding
			// right.
			double slide = Math.Floor(Math.Max(Lines.Where(l => l.Width >= 0.5).Min(l => l.Runs[0].X), 0));
			left -= slide;
		}
		Origin = new Pt(left, top);
		Box = new Rct(left, top, width, height);
		// an empty comment has no ink: its rect collapses to a caret-wide sliver
		if (Lines.All(l => l.Width < .5)) {
			Words = new Rct(left, top, Math.Min(width, 1), LineHeight);
		} else {
			// The start only counts lines with ink, so an empty line's zero start cannot pull it
			// left.
			float first = Lines.Where(l => l.Width >= .5).Min(l => l.Runs.Count > 0 ? l.Runs[0].X : 0),
				end = Lines.Max(l => (l.Runs.Count > 0 ? l.Runs[0].X : 0) + l.Width);
			Words = new Rct(left + first, top, end - first, Lines.Count * LineHeight);
		}
	}

	// Hard breaks split first; each hard line is then wrapped at spaces. A word that does not fit
	// starts a new line without its leading spaces, and a word too long for a line on its own is
	// cut per grapheme.
	private static List<Line> Wrap(string text, double width, SKFont font) {
		List<Line> all = [];
		int hard = 0; // the hard line's own offset into the item's string
		foreach (var hardLine in text.Replace("\r\n", "\n").Split('\n')) {
			StringBuilder line = new();
			int lineAt = hard;
			foreach (var (word, wordAt) in SplitWords(hardLine)) {
				string next = line + word;
				// Trailing spaces are trimmed before measuring, so they never push a word to the
				// next line.
				if (Measure(next.TrimEnd(), font) <= width) {
					line.Append(word);
					continue;
				}
				// A first word that is too long leaves no empty line before its pieces.
				if (line.Length > 0) { all.Add(Shape(line.ToString().TrimEnd(), font, lineAt)); }
				line.Clear();
				string rest = word.TrimStart();
				// Leading spaces of the word are dropped, and its offset moves past them, so run
				// starts still index the item's string.
				int restAt = hard + wordAt + (word.Length - rest.Length);
				// A single character wider than the box stays on the line rather than being cut
				// again, which would never end.
				while (Measure(rest.TrimEnd(), font) > width && rest.Length > 1) {
					int i = Fit(rest, width, font);
					all.Add(Shape(rest[..i], font, restAt));
					rest = rest[i..];
					restAt += i;
				}
				line.Append(rest);
				lineAt = restAt;
			}
			// Every hard line yields a line, even an empty one, so blank lines keep their height.
			all.Add(Shape(line.ToString().TrimEnd(), font, lineAt));
			// The split dropped the newline, and for a CRLF also the '\r' that Replace removed, so
			// the offset skips two characters after a CRLF and one otherwise. In "ab\r\ncd" the
			// second hard line starts at 4, not 3.
			hard += hardLine.Length + (hard + hardLine.Length < text.Length && text[hard + hardLine.Length] == '\r' ? 2 : 1);
		}
		return all;
	}

	// Every word with its trailing spaces, paired with its offset.
	private static IEnumerable<(string Word, int At)> SplitWords(string s) {
		int start = 0;
		for (int i = 0; i < s.Length; i++) {
			// A run of spaces stays attached to the word before it, and a word ends at its last
			// space. Leading spaces of a line form a word of their own.
			if (s[i] != ' ' || (i + 1 < s.Length && s[i + 1] == ' ')) { continue; }
			yield return (s[start..(i + 1)], start);
			start = i + 1;
		}
		if (start < s.Length) { yield return (s[start..], start); }
	}

	// How much of a too-long word fits one line: whole graphemes only, and never zero, so the cut
	// always advances.
	private static int Fit(string w, double width, SKFont font) {
		int fit = 0;
		var units = StringInfo.GetTextElementEnumerator(w);
		while (units.MoveNext()) {
			int end = units.ElementIndex + units.GetTextElement().Length;
			if (Measure(w[..end], font) > width) { break; }
			fit = end;
		}
		// A cut is never empty, so the loop that calls this always advances. A leading surrogate
		// pair is kept whole even when it alone overflows.
		return Math.Max(fit, char.IsSurrogate(w[0]) && w.Length > 1 ? 2 : 1);
	}

	// the width of the shaped line
	private static double Measure(string s, SKFont font) => Shape(s, font).Width;

	private enum Dir { L, R, N }

	// Right-to-left script ranges are R, other letters and digits L, everything else neutral.
	private static Dir DirOf(int cp) => cp switch {
		>= 0x0590 and <= 0x05FF or >= 0x0600 and <= 0x08FF or >= 0xFB1D and <= 0xFDFF or
		>= 0xFE70 and <= 0xFEFF or >= 0x10800 and <= 0x10FFF => Dir.R,
		_ => char.IsLetterOrDigit(char.ConvertFromUtf32(cp), 0) ? Dir.L : Dir.N
	};

	private static SKShaper ShaperFor(SKTypeface face) {
		if (!shapers.TryGetValue(face, out var shaper)) { shapers[face] = shaper = new(face); }
		return shaper;
	}

	private static Line Shape(string s, SKFont font, int offset = 0) {
		var face = font.Typeface;
		// The pad scales with the font: 6 at 22 px, 12 at 44 px.
		float markW = (float)(ChipPad * font.Size / 22);
		var tags = CommentTags.Tags(s);
		List<(string Text, Dir Dir, SKTypeface Face, int Start, int Tag, bool Mark)> pending = [];
		var at = StringInfo.GetTextElementEnumerator(s);
		using (var fallbackBase = new SKFont(face, font.Size, 1, 0))
			while (at.MoveNext()) {
				string piece = at.GetTextElement();
				int start = at.ElementIndex, cp = char.ConvertToUtf32(piece, 0);
				// Even a glyph the face has goes to fallback for a picked script when the face
				// stands in for a mono family.
				var fb = fallbackBase.ContainsGlyph(cp) && (!ScriptFonts.IsPickedScript(cp) || !ScriptFonts.StandsInForMacMono(face.FamilyName))
					? face : FontMap.Fallback(face, cp, words ?? s);
				int tag = -1;
				for (int t = 0; t < tags.Count; t++) {
					if (start >= tags[t].Start && start < tags[t].End) { tag = t; break; }
				}
				pending.Add((piece, DirOf(cp), fb, start, tag, tag >= 0 && start == tags[tag].Start));
			}
		// A line with no strong piece counts as left-to-right.
		var lineDir = pending.Select(x => x.Dir).FirstOrDefault(d => d != Dir.N, Dir.L);
		// a neutral takes the direction of its strong neighbours when they agree, else the line's
		for (int i = 0; i < pending.Count; i++) {
			if (pending[i].Dir == Dir.N) {
				var prev = pending.Take(i).Select(x => x.Dir).LastOrDefault(d => d != Dir.N, lineDir);
				var next = pending.Skip(i + 1).Select(x => x.Dir).FirstOrDefault(d => d != Dir.N, lineDir);
				// In "abc 123 אב", the space after "abc" sits between two L pieces and stays L.
				// The space before "אב" has R after it and takes the line's direction, L.
				pending[i] = pending[i] with { Dir = prev == next ? prev : lineDir };
			}
		}
		// neighbouring pieces of one direction, face and tag shape together; a chip lead stays alone
		List<(string Text, Dir Dir, SKTypeface Face, int Start, int Tag, bool Mark)> merged = [];
		foreach (var piece in pending) {
			// A chip lead never merges, so it always becomes a run of its own with empty text.
			if (merged.Count > 0 && merged[^1].Dir == piece.Dir && merged[^1].Face == piece.Face
				&& merged[^1].Tag == piece.Tag && !merged[^1].Mark && !piece.Mark) {
				merged[^1] = merged[^1] with { Text = merged[^1].Text + piece.Text };
			} else {
				merged.Add(piece);
			}
		}
		// pieces of one direction group; a right-to-left group reads backwards, and so do the
		// groups of a right-to-left line
		List<List<(string Text, Dir Dir, SKTypeface Face, int Start, int Tag, bool Mark)>> groups = [];
		foreach (var piece in merged) {
			if (groups.Count > 0 && groups[^1][0].Dir == piece.Dir) {
				groups[^1].Add(piece);
			} else {
				groups.Add([piece]);
			}
		}
		foreach (var group in groups) {
			if (group[0].Dir == Dir.R) { group.Reverse(); }
		}
		if (lineDir == Dir.R) { groups.Reverse(); }
		List<Run> runs = [];
		float pos = 0;
		foreach (var p in groups.SelectMany(g => g)) {
			bool rtl = p.Dir == Dir.R;
			if (p.Mark) {
				var person = tags[p.Tag].Mark == '@' ? SharedWords.PersonNamed(tags[p.Tag].Text, people) : null;
				double k = font.Size / 22.0;
				// This leaves room for the lead pad, the face and a gap. At 22 px (k = 1) it is
				// 3.6 + 0.7 × the rounded line spacing + 4.
				float w = person is null ? markW : (float)(markW * 0.6 + Math.Ceiling(font.Spacing) * FaceShare + 4 * k);
				// Empty text makes Draw skip this run and CaretIndex treat it as a chip lead.
				runs.Add(new Run("", p.Face, pos, w, offset + p.Start, p.Text.Length, p.Tag, pos, 0, rtl, person));
				pos += w;
			} else {
				using var pieceFont = new SKFont(p.Face, font.Size, 1, 0);
				float textW = ShaperFor(p.Face).Shape(p.Text, pieceFont).Width;
				// the piece that closes a tag carries the chip's closing pad
				bool closes = p.Tag >= 0 && p.Start + p.Text.Length == tags[p.Tag].End;
				// In a right-to-left tag the closing pad lies on the left, so the text starts past
				// it.
				float textX = pos + (closes & rtl ? markW : 0);
				float w = textW + (closes ? markW : 0);
				runs.Add(new Run(p.Text, p.Face, pos, w, offset + p.Start, p.Text.Length, p.Tag, textX, textW, rtl, null));
				pos += w;
			}
		}
		return new Line(runs, pos, lineDir == Dir.R, offset, s.Length);
	}

	// dark ink on a light chip, white on a dark one
	public static SKColor ChipInk(SKColor color) =>
		0.299 * color.Red / 255 + 0.587 * color.Green / 255 + 0.114 * color.Blue / 255 > 0.6
			? new SKColor(26, 26, 26)
			: SKColors.White;

	// one rect per tag on the line, spanning all of its runs
	public IEnumerable<Rct> Chips(int line) {
		double k = FontSize / 22.0;
		double top = Origin.Y + line * LineHeight;
		foreach (var chip in Lines[line].Runs.Where(r => r.Tag >= 0).GroupBy(r => r.Tag)) {
			float left = chip.Min(r => r.X), right = chip.Max(r => r.X + r.Width);
			yield return new Rct(Origin.X + left, top + k, right - left, LineHeight - 2 * k);
		}
	}

	// The text index nearest to a point: past either end of a line it is that end, on a chip
	// lead it is either side of it, and inside a run it is the nearest grapheme boundary.
	public int CaretIndex(Pt p) {
		if (Lines.Count == 0) { return 0; }
		// Points above or below the box land on the first or last line.
		var line = Lines[Math.Clamp((int)Math.Floor((p.Y - Origin.Y) / LineHeight), 0, Lines.Count - 1)];
		if (line.Runs.Count == 0) { return line.Start; }
		double x = p.X - Origin.X;
		var runs = line.Runs;
		var first = runs[0];
		var last = runs[runs.Count - 1];
		if (x < first.X) { return first.RightToLeft ? first.Start + first.Length : first.Start; }
		if (x >= last.X + last.Width) { return last.RightToLeft ? last.Start : last.Start + last.Length; }
		var run = runs.First(r => x < r.X + r.Width);
		if (run.Text.Length == 0) {
			// On a lead, the nearer half picks the side, mirrored for right-to-left.
			return (x < run.X + run.Width / 2) == run.RightToLeft ? run.Start + run.Length : run.Start;
		}
		// The distance is measured from where the run's text starts reading, which is its right
		// edge when it runs right-to-left.
		double into = run.RightToLeft ? run.TextX + run.TextWidth - x : x - run.TextX;
		using var font = new SKFont(run.Typeface, FontSize, 1, 0);
		int best = 0;
		double bestGap = Math.Abs(into);
		var units = StringInfo.GetTextElementEnumerator(run.Text);
		while (units.MoveNext()) {
			int end = units.ElementIndex + units.GetTextElement().Length;
			double gap = Math.Abs(into - ShaperFor(run.Typeface).Shape(run.Text[..end], font).Width);
			if (gap < bestGap) {
				best = end;
				bestGap = gap;
			}
		}
		return run.Start + best;
	}

	public void Draw(SKCanvas c, SKColor color) {
		using var ink = new SKPaint { Color = color, IsAntialias = true };
		using var chipInk = new SKPaint { Color = ChipInk(color), IsAntialias = true };
		double k = FontSize / 22.0;
		for (int i = 0; i < Lines.Count; i++) {
			foreach (var chip in Chips(i)) {
				using var path = Shapes.Squircle(chip, Math.Min(ChipPad * k, chip.Height / 2));
				c.DrawPath(path, ink);
			}
			DrawFaces(c, i, k);
			// This centres the font's ascent-plus-descent band in the line. Skia's descent is
			// positive.
			float baseline = (float)(Origin.Y + i * LineHeight + Ascent + (LineHeight - (Ascent + DescentOf())) / 2);
			foreach (var run in Lines[i].Runs) {
				if (run.Text.Length == 0) { continue; }
				using var f = new SKFont(run.Typeface, FontSize, 1, 0) { Subpixel = true, Edging = SKFontEdging.SubpixelAntialias };
				c.DrawShapedText(ShaperFor(run.Typeface), run.Text, (float)Origin.X + run.TextX, baseline, f, run.Tag >= 0 ? chipInk : ink);
			}
		}
	}

	// a person's chip lead: a white ring around their photo, or their initials on their color
	private void DrawFaces(SKCanvas c, int line, double k) {
		double top = Origin.Y + line * LineHeight + k, height = LineHeight - 2 * k;
		foreach (var run in Lines[line].Runs.Where(r => r.Person is not null)) {
			var person = run.Person!;
			double size = height * FaceShare;
			// The face sits after the same 0.6 pad share that the lead width in Shape reserves.
			float cx = (float)(Origin.X + run.X + ChipPad * k * 0.6 + size / 2), cy = (float)(top + height / 2);
			using (var ring = new SKPaint { Color = SKColors.White, IsAntialias = true }) {
				// The ring shows at least one pixel beyond the face.
				c.DrawCircle(cx, cy, (float)(size / 2 + Math.Max(1, k)), ring);
			}
			using (var fill = new SKPaint { Color = Sharing.ColorOf(person.Acct), IsAntialias = true }) {
				c.DrawCircle(cx, cy, (float)(size / 2), fill);
			}
			// A drawn photo replaces the initials.
			if (MemberPhotos.Draw(c, person.Picture.Length > 0 ? person.Picture : Sharing.Store?.PictureOf(person.Acct), cx, cy, (float)(size / 2))) {
				continue;
			}
			string initials = SharedMerge.Initials(person.Name, person.Email);
			using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), (float)(size * (initials.Length > 1 ? 0.42 : 0.52)), 1, 0);
			using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
			float w = font.MeasureText(initials);
			var metrics = font.Metrics;
			// Skia's ascent is negative, so this centres the initials' ink band on the face.
			c.DrawText(initials, cx - w / 2, cy - (metrics.Ascent + metrics.Descent) / 2, font, paint);
		}
	}

	public IEnumerable<string> FacesOn(int line) =>
		Lines[line].Runs.Where(r => r.Person is not null).Select(r => r.Person!.Acct);

	private double DescentOf() {
		using var font = new SKFont(Typeface, FontSize, 1, 0);
		return font.Metrics.Descent;
	}

	public sealed record Run(string Text, SKTypeface Typeface, float X, float Width, int Start = 0, int Length = 0, int Tag = -1,
		float TextX = 0, float TextWidth = 0, bool RightToLeft = false, Person? Person = null) {
		public Run Shifted(float dx) => this with { X = X + dx, TextX = TextX + dx };
	}

	public sealed record Line(IReadOnlyList<Run> Runs, float Width, bool RightToLeft, int Start = 0, int Length = 0);
}
