using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.App;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// The 🧈 card. The root is the art - the butter bar with its drips - drawn under everything
/// else; only the title, the line and the chips are real elements on top of it.
///
/// This element is transparent, so whatever is already there shows through outside the
/// artwork's own rounded corners.
/// </summary>
internal sealed class ButterCard : Grid
{
	public const string Title = "Buy us butter";
	public const string Line = "Keep TormeTec™ smooth.";

	// The artwork is 748 wide by 1054, and everything below is positioned relative to it.
	private const double ArtW = 748, ArtH = 1054;

	// The badge's edges inside the picture.
	private const double BodyLeft = 13, BodyRight = 690, BodyBottom = 1040;

	// How far the card spills past the right side of its row.
	public const double Overhang = 10;

	// Where the artwork's butter bar ends; everything below it is the dripping part, which is
	// squeezed by DripScale.
	public const double BandEnd = 240;
	public const double DripTip = 530; // deepest drip's tip - the title sits under it
	public const double DripScale = 0.38;
	/// <summary>
	/// Shown(545) = 240 + 305 × 0.38 ≈ 355.9.
	/// </summary>
	private const double DripsEnd = 545;   // last drip's lowest pixel
	private const double FootStart = 960;  // where the bottom of the artwork starts
	private const double BodyWidthFixed = 677; // the body's width in the artwork's own pixels

	private const double Inset = 12;
	private const double ChipHeight = 30, ChipGap = 6, ColumnGap = 8;

	/// <summary>Called with the amount of the chip that was pressed.</summary>
	public Action<int> Pick;

	/// <summary>Called when a triple tap on the card is recognised.</summary>
	public Action TripleTap;

	private readonly TextBlock title = new(), line = new();
	private readonly Grid chips = new();

	public IReadOnlyList<AmountChip> Chips { get; }

	/// <summary>The picture, read once from the assembly and frozen. Null when it is not there
	/// or cannot be read, and the card then draws no art.</summary>
	private static BitmapSource art;
	private static BitmapSource Art
	{
		get
		{
			if (art != null) return art;
			try
			{
				using var stream = typeof(ButterCard).Assembly.GetManifestResourceStream("card-melt.png");
				if (stream == null) return null;
				var image = new BitmapImage();
				image.BeginInit();
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.StreamSource = stream;
				image.EndInit();
				image.Freeze();
				return art = image;
			}
			catch (Exception ex) when (ex is NotSupportedException or IOException or FileFormatException)
			{
				return null;
			}
		}
	}

	public ButterCard()
	{
		// The negative right margin lets the card extend Overhang past its row.
		Margin = new Thickness(0, 4, -Overhang, 0);
		Background = Brushes.Transparent; // the artwork is the card everywhere it is shown
		HorizontalAlignment = HorizontalAlignment.Stretch;
		AutomationProperties.SetName(this, "Buy us butter. Keep TormeTec smooth.");

		// Each tuple sets font size, weight and opacity. Words must measure with the same size and
		// weight, or the layout will not match the text.
		foreach (var (block, size, bold, ink) in new[]
		{
			(title, 17.0, true, 1.0), (line, Inset, false, 0.78)
		})
		{
			block.FontSize = size;
			block.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
			block.Foreground = new SolidColorBrush(Color.FromArgb((byte)(255 * ink), Ink.R, Ink.G, Ink.B));
			block.TextAlignment = TextAlignment.Center;
			block.TextWrapping = TextWrapping.Wrap;
			block.VerticalAlignment = VerticalAlignment.Top;
			block.IsHitTestVisible = false;
			Children.Add(block);
		}
		title.Text = Title;
		line.Text = Line;

		chips.VerticalAlignment = VerticalAlignment.Top;
		chips.ColumnDefinitions.Add(new ColumnDefinition());
		chips.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ColumnGap) });
		chips.ColumnDefinitions.Add(new ColumnDefinition());
		chips.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ChipHeight) });
		chips.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ChipGap) });
		chips.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ChipHeight) });
		var made = new List<AmountChip>();
		for (var i = 0; i < ButterOffer.Amounts.Count; i++)
		{
			var amount = ButterOffer.Amounts[i];
			var chip = new AmountChip(amount);
			// amount is declared inside the loop, so each handler keeps its own value.
			chip.Click += () => Pick?.Invoke(amount);
			// Column (i % 2) × 2 and row (i / 2) × 2 skip the gap column and row. Index 3 lands in
			// column 2, row 2.
			Grid.SetColumn(chip, (i % 2) * 2);
			Grid.SetRow(chip, (i / 2) * 2);
			chips.Children.Add(chip);
			made.Add(chip);
		}
		Chips = made;
		Children.Add(chips);

		MouseLeftButtonUp += (_, e) =>
		{
			// A tap that lands on a chip is that chip's to handle, and must not also count
			// towards the triple tap.
			if (e.OriginalSource is DependencyObject source &&
				chips.Children.OfType<AmountChip>().Any(c => c.IsAncestorOf(source) || c == source))
				return;
			// TickCount64 is in milliseconds; Tap works in seconds.
			Tapped(Environment.TickCount64 / 1000.0);
		};
	}

	/// <summary>Counts a tap on the card. The rule itself is [ButterOffer.Tap] and lives in the
	/// core; this only keeps the taps it hands back.</summary>
	public void Tapped(double seconds)
	{
		// Tap hands back the taps still in play, and only that list is kept.
		var (lives, revealed) = ButterOffer.Tap(seconds, taps);
		taps = lives;
		if (revealed) TripleTap?.Invoke();
	}
	private List<double> taps = [];

	/// <summary>Maps a row of the artwork to where it is drawn: rows down to [BandEnd] keep
	/// their place, and the drips past it are squeezed by [DripScale].</summary>
	public static double Shown(double row) =>
		row <= BandEnd ? row : BandEnd + (row - BandEnd) * DripScale;

	/// <summary>
	/// At the fallback width of 222, the body is 206 wide, so Scale = 206 / 677 ≈ 0.304.
	/// </summary>
	private static double BodyWidth(double width) => width - Overhang - 6;
	private static double Scale(double width) => BodyWidth(width) / BodyWidthFixed;
	/// <summary>
	/// At width 222, Shown(530) = 350.2, so the title starts at 350.2 × 0.304 + 6 ≈ 112.5.
	/// </summary>
	private static double TitleY(double width) => Shown(DripTip) * Scale(width) + 6; // a clear gap under the deepest drip

	// Two chip rows and the gap between them.
	private static double GridHeight => 66;

	/// <summary>
	/// Given in the artwork's own rows, not in card pixels.
	/// </summary>
	public double TitleTop => TitleY(ActualWidth) / Scale(ActualWidth);

	/// <summary>The card's height at a width: everything Lay places, plus the artwork's
	/// bottom edge below it.</summary>
	public static double HeightFor(double width) =>
		Math.Ceiling(CardBottom(width) + 14 * Scale(width));

	private static (double title, double line) Words(double width)
	{
		// Must match the width Lay gives the text. The floor of 10 keeps the measuring width
		// positive on a very narrow card.
		var w = Math.Max(BodyWidth(width) - 24, Overhang);
		double H(string s, double size, bool bold)
		{
			var t = new TextBlock { Text = s, FontSize = size };
			t.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
			t.TextWrapping = TextWrapping.Wrap;
			t.Measure(new Size(w, double.PositiveInfinity));
			return Math.Ceiling(t.DesiredSize.Height);
		}
		return (H(Title, 17, true), H(Line, Inset, false));
	}

	private static double CardBottom(double width)
	{
		var scale = Scale(width);
		var words = Words(width);
		// The text stack repeats Lay's offsets exactly. The card is the taller of that stack and
		// the squeezed drips plus the body down to its bottom.
		return Math.Max(
			TitleY(width) + words.title + 1 + words.line + Overhang + GridHeight + 14,
			(Shown(DripsEnd) + BodyBottom - FootStart) * scale);
	}

	protected override Size MeasureOverride(Size constraint)
	{
		// When the width is unbounded, 222 is assumed.
		var w = double.IsInfinity(constraint.Width) ? 222 : constraint.Width;
		Lay(w);
		base.MeasureOverride(new Size(w, double.PositiveInfinity));
		return new Size(w, HeightFor(w));
	}

	protected override Size ArrangeOverride(Size arrangeSize)
	{
		Lay(arrangeSize.Width);
		base.ArrangeOverride(arrangeSize);
		// The card reports its own height whatever height it was offered.
		return new Size(arrangeSize.Width, HeightFor(arrangeSize.Width));
	}

	private void Lay(double width)
	{
		var w = Math.Max(BodyWidth(width) - 24, Overhang);
		var ws = Words(width);
		var top = TitleY(width);       // first line under the deepest drip
		foreach (var e in new FrameworkElement[] { title, line, chips })
		{
			e.HorizontalAlignment = HorizontalAlignment.Left;
			e.Width = w;
		}
		title.Margin = new Thickness(Inset, top, 0, 0);
		line.Margin = new Thickness(Inset, top + ws.title + 1, 0, 0);
		// Overhang also serves as the gap between the line and the chips.
		chips.Margin = new Thickness(Inset, top + ws.title + 1 + ws.line + Overhang, 0, 0);
		chips.Height = GridHeight;
	}

	// Dark brown: black read heavier than intended on the cream once the type is this small.
	private static readonly Color Ink = Color.FromRgb(0x33, 0x24, 0x05);

	/// <summary>Draws the artwork as the lowest thing in the card, in four bands cut from the
	/// picture: the top band at full scale, the drips squeezed by [Shown], the middle stretched
	/// to the card's height, and the foot at the bottom. Smooth scaling, because the art is
	/// gradients.</summary>
	protected override void OnRender(DrawingContext dc)
	{
		base.OnRender(dc);
		var image = Art;
		if (image == null) return;

		var width = ActualWidth;
		var scale = Scale(width);
		// Shifts the art left, so the body's left edge meets the card's left edge.
		var d = -BodyLeft * scale;
		var ArtWScaled = ArtW * scale;
		var col = CardBottom(width);
		var PaintBottom = 80.0;
		var bandH = BandEnd * scale;                 // the top band
		var dripH = Shown(DripsEnd) * scale;    // through the last drip's end
		// Converts artwork rows to bitmap rows in case the picture is not 1054 pixels high.
		var px = image.PixelHeight / ArtH;

		var bands = new[]
		{
			(top: 0.0, bottom: BandEnd, drawAt: 0.0, height: bandH),
			(top: BandEnd, bottom: DripsEnd, drawAt: bandH, height: dripH - bandH),
			(top: DripsEnd, bottom: FootStart, drawAt: dripH, height: col - PaintBottom * scale - dripH),
			(top: FootStart, bottom: ArtH, drawAt: col - PaintBottom * scale, height: 94 * scale),
		};
		// The middle band first, widened by a pixel each way so its neighbours overlap it.
		foreach (var (band, i) in new[] { bands[2], bands[1], bands[0], bands[3] }.Select((b, n) => (b, n)))
		{
			if (band.height <= 0) continue; // a band with no rows left after its own scaling
			var shift = i == 0 ? 1 : 0;
			// The crop is at least one bitmap row high.
			var cib = new CroppedBitmap(image, new Int32Rect(0, (int)(band.top * px), image.PixelWidth, (int)Math.Max(1, (band.bottom - band.top) * px)));
			RenderOptions.SetBitmapScalingMode(cib, BitmapScalingMode.HighQuality);
			dc.DrawImage(cib, new Rect(d, band.drawAt - shift, ArtWScaled, band.height + 2 * shift));
		}
	}
}
