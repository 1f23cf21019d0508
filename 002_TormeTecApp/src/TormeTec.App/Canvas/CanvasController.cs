using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasController
{
	public void Backspace()
	{
		if (!this.Editing.HasValue || this.EditText.Length == 0)
				return;
		// Starts of whole text elements, so one press removes a full grapheme (a surrogate pair,
		// or a letter with its combining marks) rather than one char. The empty check above is
		// needed: an empty string gives no starts, and indexing the last one would throw.
		int[] starts = StringInfo.ParseCombiningCharacters(this.EditText);
		this.EditText = this.EditText.Substring(0, starts[starts.Length - 1]);
		this.Changed?.Invoke();
	}

	public void FinishText()
	{
		if (this.Editing is not Guid guid)
				return;
		// Cleared before Remove and Replace run, so a nested call to FinishText returns early
		// instead of finishing twice.
		this.Editing = null;
		Item item = this.Find(guid);
		if (item is not null)
		{
			// A comment left blank or only whitespace is deleted rather than kept empty.
			if (string.IsNullOrWhiteSpace(this.EditText))
					this.Remove(new HashSet<Guid> { guid });
			else
			{
					this.Replace(item with { String = this.EditText.TrimEnd() });
					Telemetry.Record("comment");
					this.TextFinished?.Invoke(guid, this.EditText.TrimEnd());
			}
		}
		this.EditText = "";
		this.JustDrawn = null;
		// this.before is the markup saved when editing began, so all typing in one comment is a
		// single undo step.
		this.Commit(this.before);
		this.Changed?.Invoke();
	}

	public void DeleteSelection()
	{
		// A picked shot's deletion, if DeletePicked handled it, takes precedence over selected
		// items.
		if (this.DeletePicked())
				return;
		if (this.Selected.Count == 0)
		{
			this.DeleteSelectedShot();
		}
		else
		{
			Markup before = this.Markup;
			// Partners go along, so nothing is left attached to a deleted item.
			this.Remove(this.Markup.WithPartners(this.Selected));
			this.Selected.Clear();
			this.Commit(before);
		}
	}

	public void SetColor(int index)
	{
		if (this.Highlighting)
		{
			// Highlights have only three colours, 0 to 2. A higher index changes nothing but still
			// redraws.
			if (index >= 3)
			{
					this.Changed?.Invoke();
			}
			else
			{
					this.HighlightColor = Math.Clamp(index, 0, 2);
					// Highlight colour is always saved; the stroke colour is saved only when
					// RememberStyle is on.
					Prefs.HighlightColor = this.HighlightColor;
					this.Restyle(i => i.Kind == TormeTec.Core.ItemKind.Highlight ? (i with{Color=this.HighlightColor}) : i);
			}
		}
		else
		{
			this.Color = Math.Clamp(index, 0, Style.Palette.Length - 1);
			if (Prefs.RememberStyle)
					Prefs.Color = this.Color;
			this.Restyle(i => i.Kind != TormeTec.Core.ItemKind.Highlight ? (i with{Color=this.Color}) : i);
		}
	}

	/// <summary>Whether the selection is only highlights, or, with nothing picked, the highlighter is the tool.</summary>
	public bool Highlighting
	{
		get
		{
			if (this.Editing.HasValue)
					return false;
			List<Item> list = this.Markup.Items.Where(i => this.Selected.Contains(i.Id)).ToList();
			// With nothing selected, a null tool counts as the box, so it is not highlighting.
			return list.Count > 0 ? list.All(i => i.Kind == TormeTec.Core.ItemKind.Highlight) : (this.Tool ?? TormeTec.Core.ItemKind.Box) == TormeTec.Core.ItemKind.Highlight;
		}
	}

	/// <summary>
	/// Whether the boxes the strip makes are filled with their own colour.
	/// Nothing to fill is nothing to show — null. A mixed pick counts for
	/// none until every box wants it.
	/// </summary>
	public bool? BoxFillShown
	{
		get
		{
			if (this.Editing.HasValue)
				return null;
			List<Item> boxes = (from i in this.Markup.Items
								 where this.Selected.Contains(i.Id) && i.Kind == TormeTec.Core.ItemKind.Box
								 select i).ToList();
			// Null also when the pick holds no boxes, or the tool is not the box.
			return boxes.Count > 0 ? boxes.All(i => i.IsFilled) : this.Selected.Count == 0 && this.Tool == TormeTec.Core.ItemKind.Box ? Prefs.BoxFill && !this.OutlineBoxes : null;
		}
	}

	/// <summary>Fill every box in the pick, or the pending one.</summary>
	public void SetBoxFill(bool on)
	{
		Prefs.BoxFill = on;
		this.Restyle(i => i.Kind == TormeTec.Core.ItemKind.Box ? (i with{Filled=on}) : i);
	}

	/// <summary>
	/// One notch of stroke: a picked comment's letters, or a picked mark's
	/// line.
	/// </summary>
	public void StepSize(int delta)
	{
		this.Size = Math.Clamp(this.Size + delta, 0, TormeTec.Core.Markup.SizeFactors.Length - 1);
		if (Prefs.RememberStyle)
				Prefs.Size = this.Size;
		this.Restyle(i => i with{Size=this.Size});
	}

	private void Restyle(Func<Item, Item> change)
	{
		// With nothing picked and no comment open, only the preference changes, and the view
		// redraws.
		if (this.Selected.Count == 0)
		{
			Guid? editing = this.Editing;
			if (!editing.HasValue)
			{
					this.Changed?.Invoke();
					return;
			}
		}
		Markup before = this.Markup;
		HashSet<Guid> ids = this.Markup.WithPartners(this.Selected);
		Guid? editing1 = this.Editing;
		if (editing1.HasValue)
		{
			Guid g = editing1.GetValueOrDefault();
			// The open comment is restyled too, so the change shows while typing.
			ids.Add(g);
		}
		this.Markup = this.Markup with{Items=this.Markup.Items.Select(i => ids.Contains(i.Id) ? change(i) : i).ToList()};
		this.Commit(before);
	}

	public void Flip()
	{
		// A picked arrow first, otherwise the arrow added last.
		Item arrow = this.Selected.Select(Find).FirstOrDefault(i => i?.Kind == TormeTec.Core.ItemKind.Arrow) ?? this.Markup.Items.LastOrDefault(i => i.Kind == TormeTec.Core.ItemKind.Arrow);
		if (arrow is not null)
				this.FlipArrow(arrow);
	}

	private void FlipArrow(Item arrow)
	{
	    Markup before = Markup;
	    Item replace = arrow with {
			Tail = arrow.Head, 
			Head = arrow.Tail,
			Flipped = !arrow.Flipped,
			Bend = arrow.Bend is Pt point ? point with {Y = -point.Y} : null,
		};
	   Replace(replace);
	   // The tail moved, so a comment attached there follows it.
	   MoveCommentWithTail(arrow.Id);
	    Commit(before);
	}

	public void Nudge(double dx, double dy)
	{
		if (this.Selected.Count != 0 || this.PickedShots.Count != 0)
		{
			this.pickedMarks = null;
			Markup markup = this.Markup;
			this.MoveSelection(new Pt(dx, dy));
			this.Commit(markup);
		}
	}

	public void SelectAll()
	{
		this.Selected.Clear();
		foreach (Item item in this.Markup.Items)
				this.Selected.Add(item.Id);
		this.Changed?.Invoke();
	}

	public void ClearSelection()
	{
		this.Selected.Clear();
		this.ForgetShot();
		this.Changed?.Invoke();
	}

	public SKBitmap Export()
	{
		// An open comment is finished first so its text is in the export.
		this.FinishText();
		return Exporter.Render(this.Scene(), this.AnnotationBounds(), 16.0);
	}

	/// <summary>
	/// Copies each picked shot, with its marks and comments, to a free place
	/// beside what is already on the board — <c>Markup.PlaceBeside</c>, with
	/// <c>JoinGap</c> of air. The copies end up picked. Returns how many
	/// shots were duplicated.
	/// </summary>
	public int DuplicatePickedShots(Sz area)
	{
		if (this.Editing.HasValue || this.PickedShots.Count == 0)
				return 0;
		Markup before = this.Markup;
		double gap = Math.Round(JoinGap * this.Markup.Unit);
		var layouts = this.Layouts();
		List<Guid> copies = new List<Guid>();
		Dictionary<Guid, Guid> map = null;
		foreach (Guid id in this.PickedShots)
		{
			Shot shot = this.Markup.FindShot(id);
			if (shot is null)
					continue;
			var marks = this.Markup.Marks(id);
			Markup part = new Markup([shot], this.Markup.Unit, this.Markup.Items.Where(i => marks.Contains(i.Id)).ToList());
			Rct extent = part.Items.Select(i => this.Bounds(i, layouts)).Where(r => !r.IsNull).Aggregate(shot.Rect, (a, b) => a.Union(b)).Integral();
			List<Rct> taken = this.Markup.Items.Select(i => this.Bounds(i, layouts)).Where(r => !r.IsNull).ToList();
			Pt at = Markup.PlaceBeside(extent.Size, gap, area, taken);
			// Rounded so copies land on whole units, matching the integral extent.
			Pt offset = new Pt(Math.Round(at.X - extent.MinX), Math.Round(at.Y - extent.MinY));
			// this.Markup changes on each pass, and taken is rebuilt from it, so a second copy is
			// placed clear of the first.
			this.Markup = Markup.Absorb(part, offset, out map);
			foreach (KeyValuePair<Guid, Guid> pair in map)
			{
				Guid original = pair.Key;
				Guid copy = pair.Value;
				// The map also holds copied marks, which have no image. Only shot copies are
				// counted and picked, and the copy shares the original's image while getting its
				// own sampler.
				if (this.Images.TryGetValue(original, out ShotImage image))
				{
					this.Images[copy] = image;
					this.samplers[copy] = SamplerFor(image.Image);
					ShotSource source = ShotSources.Source(original);
					if (source is not null)
							ShotSources.Set(copy, source);
					copies.Add(copy);
				}
			}
		}
		// Nothing was copied, so any absorbed parts are thrown away along with the state.
		if (copies.Count == 0)
		{
			this.Markup = before;
			return 0;
		}
		this.Selected.Clear();
		this.JustDrawn = null;
		this.PickShots(copies);
		this.Commit(before);
		AppLog.Write($"canvas: {copies.Count} shot(s) duplicated, {this.Markup.Shots.Count} on this canvas");
		return copies.Count;
	}

	public static string ShotsDuplicated(int n) => n != 1 ? $"{n} shots duplicated" : "Shot duplicated";

	/// <summary>
	/// Pasted text becomes a finished comment about the given middle, picked.
	/// Returns its id, or null when there was nothing to paste.
	/// </summary>
	public Guid? PasteText(string text, Pt middle)
	{
		this.FinishText();
		string clean = text.Replace("\r\n", "\n").Trim();
		if (clean.Length == 0)
				return null;
		// The comment opens to the right of its anchor, so the anchor starts 160 scaled units left
		// of the middle.
		this.BeginText(new Pt(middle.X - 160.0 * this.NewScale, middle.Y), TextSide.Right, null, clean);
		// Read before FinishText, which clears Editing. Find returns null if finishing removed the
		// comment.
		Guid? editing = this.Editing;
		this.FinishText();
		if (editing is not Guid id || this.Find(id) is null)
				return null;
		this.Selected.Add(id);
		this.Changed?.Invoke();
		AppLog.Write($"canvas: pasted {clean.Length} character(s) as a comment");
		return id;
	}

	/// <summary>Where the caret stands in the comment being edited.</summary>
	public int EditCaret { get; private set; }

	/// <summary>The part of the board the view shows, in the board's own units.</summary>
	public Rct ViewArea { get; set; }

	/// <summary>
	/// Opens a comment for editing, double-clicked on itself or on the arrow
	/// it belongs to. The click point places the caret only when the comment
	/// itself was clicked.
	/// </summary>
	private bool OpenOnDoubleClick(Item item, Pt p)
	{
		Guid? commentId;
		if (item.Kind == TormeTec.Core.ItemKind.Text)
				commentId = item.Id;
		else if (item.Kind == TormeTec.Core.ItemKind.Arrow)
		{
			Item comment = this.CommentOf(item.Id);
			commentId = comment is null ? null : comment.Id;
		}
		else
				commentId = null;
		if (commentId is not Guid guid)
				return false;
		// Stops the press that opened the comment from going on as a drag.
		this.drag = CanvasController.DragKind.None;
		this.Selected.Clear();
		// The click point places the caret only on the comment itself. From an arrow, the caret
		// goes to the end.
		this.EditComment(guid, item.Kind == TormeTec.Core.ItemKind.Text ? new Pt?(p) : null);
		return true;
	}

	/// <summary>
	/// Opens a comment for editing again, with the caret where the click
	/// landed, or at the end when no place was given.
	/// </summary>
	public void EditComment(Guid id, Pt? at = null)
	{
		// Closes any other open comment first, which commits it.
		this.FinishText();
		Item comment = this.Find(id);
		if (comment is null || comment.Kind != TormeTec.Core.ItemKind.Text)
				return;
		this.before = this.Markup;
		this.Editing = id;
		this.EditText = comment.String.Replace("\r\n", "\n");
		// Clamped so a hit beyond the text can't put the caret out of range.
		this.EditCaret = at is Pt point ? Math.Clamp(new CommentLayout(comment with{String=this.EditText}, this.Scale(comment)).CaretIndex(point), 0, this.EditText.Length) : this.EditText.Length;
		this.JustDrawn = null;
		this.Selected.Clear();
		AppLog.Write($"canvas: comment opened again, caret {this.EditCaret} of {this.EditText.Length}");
		this.Changed?.Invoke();
	}

	private void MoveDrag(Pt p, Pt d)
	{
			if (this.moved)
			{
				this.MoveSelection(d);
			}
			else
			{
				// Until the pointer leaves ClickSlop of the press it is still a click. The first
				// real move catches up the whole distance from the press point.
				if (this.pressAt.Distance(p) <= ClickSlop)
						return;
				this.moved = true;
				if ((this.pressMods & CanvasController.Mods.Alt) != 0)
						this.CopySelection(Pt.Zero);
				this.MoveSelection(p - this.pressAt);
			}
		}

	/// <summary>A duplicate of everything selected, marks and comments together, lying
	/// beside it — what a drag with the Alt held down begins with:
	/// one gesture steps a copy out of the way and takes it along.</summary>
	private void CopySelection(Pt d)
	{
		HashSet<Guid> ids;
		Markup = Markup.Duplicate(
			this.Markup.WithPartners(this.Selected),
			d,
			out ids);
		this.Selected.Clear();
		foreach (Guid id in ids)
			this.Selected.Add(id);
	}

	/// <summary>
	/// A duplicate of the selection, a little down and to the right — with a
	/// comment open, of that comment.
	/// </summary>
	public bool DuplicateSelection()
	{
		if (this.Editing is Guid guid)
		{
			this.FinishText();
			// A blank open comment is removed by FinishText. Then the selection stays as it was.
			if (this.Find(guid) is not null)
			{
				this.Selected.Clear();
				this.Selected.Add(guid);
			}
		}
		if (this.Selected.Count == 0)
				return false;
		Markup before = this.Markup;
		double offset = 16.0 * this.Markup.Unit;
		this.CopySelection(new Pt(offset, offset));
		this.Commit(before);
		return true;
	}

	/// <summary>
	/// The middle of an arrow: on the curve when there is one, the line's
	/// midpoint when it is straight.
	/// </summary>
	public static Pt CurveMiddle(Item a) => ArrowCurve.Middle(a.Tail, a.Head, ArrowCurve.IsStraight(a.Bend) ? null : a.Bend);

	/// <summary>
	/// Bends an arrow towards the pointer; dragged back near the straight
	/// line's middle, it goes straight again. Either way the bend is now set
	/// by hand.
	/// </summary>
	private void BendDrag(Item a, Pt p)
	{
		// 8 screen points, turned into board units by dividing by the zoom.
		bool seat = p.Distance((a.Tail + a.Head) * 0.5) < 8.0 / this.ViewZoom;
		this.Replace(a with
		{
			Bend = seat ? null : ArrowCurve.Bend(a.Tail, a.Head, p),
			BendByHand = true
		});
	}

	/// <summary>
	/// Gives an arrow its automatic bend, unless its bend was set by hand.
	/// </summary>
	private void AutoCurve(Guid id)
	{
		Item item = this.Find(id);
		if (item is null || item.Kind != TormeTec.Core.ItemKind.Arrow || item.BendByHand.GetValueOrDefault())
				return;
		// The side follows the current bend's Y, so an automatic bend keeps the side it already
		// has.
		double factor = this.Scale(item);
		double side = ArrowCurve.Side(item.Tail, item.Head, item.Bend?.Y, 40.0);
		this.Replace(item with
		{
			Bend = this.Geometry().AutoBend(item.Tail, item.Head, Style.Arrow(factor).Shaft * 2.0, 60.0 * factor, side)
		});
		this.MoveCommentWithTail(id);
	}

	/// <summary>The shape a dragged tool makes, with whatever that tool always
	/// sets — a light's own numbers from the slider's last home, and a box's
	/// fill.</summary>
	private Item NewShape(TormeTec.Core.ItemKind kind, Rct rect, int size)
	{
		Item item = new Item
		{
			Id = Guid.NewGuid(),
			Kind = kind,
			Color = this.Color,
			Size = size,
			Rect = rect
		};
		if (kind == TormeTec.Core.ItemKind.Spotlight)
		{
			(double, double) spotlight = Lights.Settings(this.Markup);
			item = item with
			{
				Dim = spotlight.Item1,
				Blur = spotlight.Item2
			};
		}
		if (kind == TormeTec.Core.ItemKind.Magnifier)
				item = item with{Zoom=Lights.Zoom(this.Markup)};
		if (kind == TormeTec.Core.ItemKind.Box && Prefs.BoxFill && !this.OutlineBoxes)
				item = item with{Filled=true};
		// Recomputed from the press and last pointer points so the magnifier is forced square.
		if (kind is TormeTec.Core.ItemKind.Spotlight or TormeTec.Core.ItemKind.Magnifier)
				item = item with{Rect=CanvasController.ShapeRect(kind, this.pressAt, this.lastAt, false)};
		return item;
	}

	private static Rct ShapeRect(TormeTec.Core.ItemKind kind, Pt start, Pt p, bool square)
	{
			if (kind == TormeTec.Core.ItemKind.Magnifier)
					return Selection.Rect(start, p, true, true);
			return Selection.Rect(start, p, square, false);
		}

	/// <summary>A shape's rectangle, widened to a square about its middle when the
	/// shape is the magnifier — its rim is a circle, and one a drag squashed
	/// flat would be an oval.</summary>
	private static Rct Resized(Item item, Rct r)
	{
			if (item.Kind != TormeTec.Core.ItemKind.Magnifier)
					return r;
				// A 100 by 40 rect at (0, 0) becomes 100 by 100 about (50, 20), that is, from (0,
				// -30).
				double d = Math.Max(r.Width, r.Height);
				return new Rct(r.MidX - d / 2.0, r.MidY - d / 2.0, d, d);
			}

	private bool HitsLight(Item item, Pt p, double slack)
	{
		Rct r = item.Rect.Standardized;
		if (item.Kind == TormeTec.Core.ItemKind.Magnifier)
		{
			double radiusX = r.Width / 2.0 + slack;
			double radiusY = r.Height / 2.0 + slack;
			// A zero-size rim with no slack would divide by zero; it never hits.
			if (radiusX <= 0.0 || radiusY <= 0.0)
				return false;
			double nx = (p.X - r.MidX) / radiusX;
			double ny = (p.Y - r.MidY) / radiusY;
			return nx * nx + ny * ny <= 1.0;
		}
		// Hits only a band around the outline, at least 10 scaled units wide. A point well inside
		// the light is not a hit.
		double halfBand = Math.Max(Style.BoxWidth(this.Scale(item)), 10.0 * this.Scale(item)) / 2.0 + slack;
		return r.Inset(-halfBand, -halfBand).Contains(p) && !r.Inset(halfBand, halfBand).Contains(p);
	}

	public bool HasSpotlight => this.Markup.Items.Any(i => i.Kind == TormeTec.Core.ItemKind.Spotlight);

	public bool HasMagnifier => this.Markup.Items.Any(i => i.Kind == TormeTec.Core.ItemKind.Magnifier);

	/// <summary>
	/// Sets the spotlights' dim and blur from the slider; a slide is one undo
	/// step, committed when it ends.
	/// </summary>
	public void SetSpotlight(double dim, double blur, bool ended)
	{
		// The markup from before the first step of a slide is kept until the slide ends. Both
		// sliders share this field.
		if (this.sliderBefore is null)
				this.sliderBefore = this.Markup;
		this.Markup = Lights.WithSpotlight(this.Markup, dim, blur);
		if (ended)
		{
			Markup markup = this.sliderBefore;
			this.sliderBefore = null;
			this.Commit(markup);
		}
		this.Changed?.Invoke();
	}

	/// <summary>
	/// Sets the magnifiers' zoom from the slider; a slide is one undo step,
	/// committed when it ends.
	/// </summary>
	public void SetLensZoom(double zoom, bool ended)
	{
		if (this.sliderBefore is null)
				this.sliderBefore = this.Markup;
		this.Markup = Lights.WithZoom(this.Markup, zoom);
		if (ended)
		{
			Markup markup = this.sliderBefore;
			this.sliderBefore = null;
			this.Commit(markup);
		}
		this.Changed?.Invoke();
	}

	/// <summary>The shot last cropped and the edges its crop moved, kept so the
	/// arrow keys can go on from there.</summary>
	public (Guid Shot, int Edges)? LastCrop { get; private set; }

	/// <summary>An edge held against a stop, said once — the client plays the
	/// haptic.</summary>
	public event System.Action<TormeTec.Core.Pt> Jolted;

	/// <summary>How many times a crop drag has jolted against a stop.</summary>
	public int Jolts { get; private set; }

	/// <summary>A crop drag takes hold: remembered for the arrow keys, and the
	/// stops armed afresh.</summary>
	private void CropBegan(Guid shot, int edges)
	{
		this.LastCrop = (shot, edges);
		this.cropStop = null;
		this.joltArmed = new CropStop.Armed();
	}

	private void CropHeld(Pt pointer, Rct got)
	{
		Pt View(Pt q) => (q - this.ViewArea.Origin) * this.ViewZoom;
		// Edge bits: 1 is the min X edge, 2 min Y, 4 max X, 8 max Y. The dragged corner comes from
		// the rect the crop produced, and the held point follows the pointer only on the axes that
		// move.
		bool minX = (this.cropEdges & 1) != 0;
		bool minY = (this.cropEdges & 2) != 0;
		bool movesX = minX | (this.cropEdges & 4) != 0;
		bool movesY = minY | (this.cropEdges & 8) != 0;
		Pt corner = new Pt(minX ? got.MinX : got.MaxX, minY ? got.MinY : got.MaxY);
		Pt held = new Pt(movesX ? pointer.X : corner.X, movesY ? pointer.Y : corner.Y);
		CropStop stop = new CropStop(View(held), View(corner), movesX, movesY);
		this.cropStop = stop;
		Rct viewBounds = new Rct(0.0, 0.0, this.ViewArea.Width * this.ViewZoom, this.ViewArea.Height * this.ViewZoom);
		Pt jolt = stop.Jolt(viewBounds, ref this.joltArmed, false);
		if (jolt == Pt.Zero)
			return;
		this.Jolts++;
		// Reports only the direction per axis, -1 or 1, toward where the pointer is pulling past
		// the stop, or 0 on an axis that did not jolt.
		this.Jolted?.Invoke(new Pt(jolt.X == 0.0 ? 0.0 : (held.X < corner.X ? -1 : 1), jolt.Y == 0.0 ? 0 : (held.Y < corner.Y ? -1 : 1)));
	}

	/// <summary>Smallest any crop can be — 24 screen points, in the picture's own
	/// measure, and never more than the shot itself.</summary>
	private (double W, double H) LeastCrop(Rct r)
	{
		// 24 screen points in board units: at zoom 2 that is 12. Zoom is floored at 0.01 so it
		// can't divide by zero, and the result is never under 1.
		double least = Math.Max(24.0 / Math.Max(this.ViewZoom, 0.01), 1.0);
		return (Math.Min(least, r.Width), Math.Min(least, r.Height));
	}

	private Pt SnapToPixel(Pt p, Shot shot)
	{
		double sc = this.Images.TryGetValue(shot.Id, out ShotImage img) ? img.PixelScale : 1.0;
		Pt pt = p - shot.Origin;
		// Rounds in image pixels measured from the shot's origin. With PixelScale 2, x = 10.3 past
		// the origin becomes round(20.6) / 2 = 10.5.
		return new Pt(Math.Round(pt.X * sc) / sc, Math.Round(pt.Y * sc) / sc) + shot.Origin;
	}

	/// <summary>
	/// Pulls the last-cropped shot's own edges a notch in or out with the
	/// arrow keys, one image pixel per tap (ten with a modifier), snapped the
	/// same way a pointer-driven crop is, and never past the picture or below
	/// the least crop size.
	/// </summary>
	public bool NudgeCrop(int dx, int dy, bool large)
	{
		if (this.LastCrop is not { } crop)
				return false;
		List<Shot> shots = this.Markup.Shots.ToList<Shot>();
		int index = shots.FindIndex(s => s.Id == crop.Shot);
		if (index < 0)
		{
			// The shot is gone, so the arrow keys stop acting on it.
			this.LastCrop = null;
			return false;
		}
		Shot shot = shots[index];
		double step = large ? 10 : 1;
		double sc = this.Images.TryGetValue(shot.Id, out ShotImage img) ? img.PixelScale : 1.0;
		double stepInPicture = step / sc;
		Rct rect = shot.Rect;
		Rct limits = new Rct(shot.Origin, shot.ImageSize);
		ValueTuple<double, double> least = this.LeastCrop(rect);
		double leastWidth = least.Item1;
		double leastHeight = least.Item2;
		double left = rect.MinX;
		double top = rect.MinY;
		double right = rect.MaxX;
		double bottom = rect.MaxY;
		if ((crop.Edges & 1) != 0)
				left = Math.Clamp(left + (dx * stepInPicture), limits.MinX, Math.Max(limits.MinX, right - leastWidth));
		if ((crop.Edges & 4) != 0)
				right = Math.Clamp(right + (dx * stepInPicture), Math.Min(limits.MaxX, left + leastWidth), limits.MaxX);
		if ((crop.Edges & 2) != 0)
				top = Math.Clamp(top + (dy * stepInPicture), limits.MinY, Math.Max(limits.MinY, bottom - leastHeight));
		if ((crop.Edges & 8) != 0)
				bottom = Math.Clamp(bottom + (dy * stepInPicture), Math.Min(limits.MaxY, top + leastHeight), limits.MaxY);
		Markup before = this.Markup;
		// Both corners snap to the image's pixel grid, the same as a pointer crop, so a nudge
		// never leaves a fractional-pixel edge.
		shots[index] = shot with{Rect=Rct.FromCorners(this.SnapToPixel(new Pt(left, top), shot), this.SnapToPixel(new Pt(right, bottom), shot))};
		this.Markup = this.Markup with{Shots=shots};
		this.Commit(before);
		this.Changed?.Invoke();
		return true;
	}
}
