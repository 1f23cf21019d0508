/*
 * Converts the core document, sheet, slide and preview models into WPF content, with every model
 * size in points multiplied by Dip to get device-independent pixels. Flow, Rtf and Sheet each
 * return a FlowDocument, and Paginate splits a FlowDocument into fixed-size pages whose visuals
 * are created only when each page's delegate runs. Slide instead builds an absolutely positioned
 * Canvas and lays it out at once, so the returned visual already has its size. Hex and Picture are
 * shared helpers that turn unparsable colors or undecodable images into null, and every caller
 * then skips the formatting or the item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.Core;

namespace TormeTec.App.Pdf
{
    using Canvas = System.Windows.Controls.Canvas;

    /// <summary>Renders the shared document/sheet/slide models back into WPF
    /// documents. This is the only layout code: the PDF is a print of these.</summary>
    static class DocumentLayout
    {
        /// <summary>
        /// Points are 1/72 inch and WPF units are 1/96 inch, so 12pt becomes 12 * 96/72 = 16 dips.
        /// </summary>
        const double Dip = 96.0 / 72.0;
        /// <summary>
        /// A comma-separated family list: WPF tries each name in order. It is used where the model
        /// gives no font (rich text, sheets, slide text).
        /// </summary>
        static readonly FontFamily Fallback = new("Calibri, Segoe UI, Arial");

        // -------------------------------------------------------------- flow doc

        public static List<FlowPages.Page> Paginate(FlowDocument doc, CancellationToken cancel,
            double width = 612, double height = 792)
        {
            // width and height are points; the 612x792 default is an 8.5x11 inch page, giving
            // 816x1056 dips.
            doc.PageWidth = width * Dip;
            doc.PageHeight = height * Dip;
            // 96 dips is a one-inch margin on every side.
            doc.PagePadding = new Thickness(96);
            // An infinite column width keeps the text in one column instead of letting
            // FlowDocument split the page into several.
            doc.ColumnWidth = double.PositiveInfinity;
            doc.Background = Brushes.White;
            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            paginator.PageSize = new Size(doc.PageWidth, doc.PageHeight);
            // Forces full pagination so PageCount is final before it is read.
            paginator.ComputePageCount();
            // Output is capped at 300 pages; pages after that are dropped.
            int count = Math.Min(paginator.PageCount, 300);
            var pages = new List<FlowPages.Page>();
            // Cancellation is checked per page, so a cancelled call returns the pages added so
            // far.
            for (int i = 0; i < count && !cancel.IsCancellationRequested; i++)
            {
                // A for-loop variable is shared across iterations, so without this copy every
                // lambda would see the final value of i.
                int index = i;
                // The tuple holds the page size in points; GetPage runs only when the delegate is
                // invoked, so the paginator stays referenced until then.
                pages.Add(new FlowPages.Page((width, height),
                    () => paginator.GetPage(index).Visual));
            }
            return pages;
        }

        public static FlowDocument Flow(FlowDoc model)
        {
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily(model.BodyFont + ", Calibri, Segoe UI, Arial"),
                FontSize = model.BodySize * Dip,
                TextAlignment = TextAlignment.Left, // per-paragraph alignment is explicit
                Foreground = Brushes.Black,
            };
            // Page breaks produce no block; the flag sets BreakPageBefore on the next block that
            // is actually added, and a trailing break is dropped.
            bool pendingBreak = false;
            foreach (var block in model.Blocks)
            {
                if (block is DocPageBreak) { pendingBreak = true; continue; }
                var wpf = Block(block, model);
                if (wpf is null) continue;
                if (pendingBreak) { wpf.BreakPageBefore = true; pendingBreak = false; }
                doc.Blocks.Add(wpf);
            }
            // An empty model still yields a document with one blank paragraph.
            if (doc.Blocks.Count == 0) doc.Blocks.Add(new Paragraph());
            return doc;
        }

        /// <summary>
        /// Block types other than paragraphs and tables map to null, and callers skip them.
        /// </summary>
        static Block? Block(DocBlock b, FlowDoc model) => b switch
        {
            DocParagraph p => Para(p, model.BodySize),
            DocTable t => Table(t, model),
            _ => null,
        };

        static Paragraph Para(DocParagraph p, double bodySize)
        {
            // Sizes are points: -1 gives 26pt regular, 1 to 3 give fixed bold sizes, 4 and above
            // give bold body size, and 0 or other negatives give plain body size.
            var (size, bold) = p.Heading switch
            {
                -1 => (26.0, false),
                1 => (16.0, true),
                2 => (13.0, true),
                3 => (12.0, true),
                >= 4 => (bodySize, true),
                _ => (bodySize, false),
            };
            // Headings get 16 dips above; every paragraph gets 8pt (about 10.7 dips) below.
            var para = new Paragraph { Margin = new Thickness(0, p.Heading != 0 ? 16 : 0, 0, 8 * Dip) };
            // Non-heading paragraphs set no size and inherit the document's body size.
            if (p.Heading != 0) { para.FontSize = size * Dip; if (bold) para.FontWeight = FontWeights.Bold; }
            if (p.Rtl) para.FlowDirection = FlowDirection.RightToLeft;
            para.TextAlignment = Align(p.Align, p.Rtl);
            foreach (var inline in p.Inlines)
            {
                // Inline types other than runs, breaks and decodable pictures are ignored.
                if (inline is DocRun r) para.Inlines.Add(Run(r));
                else if (inline is DocLineBreak) para.Inlines.Add(new LineBreak());
                else if (inline is DocPicture pic && Picture(pic.Data) is { } image)
                {
                    // Inline pictures: scale to the writing area, keep aspect.
                    double w = pic.Width * Dip, h = pic.Height * Dip;
                    // 624 is the default page's 816-dip width minus two 96-dip paddings.
                    const double maxW = 624, maxH = 860; // dips
                    // The scale never exceeds 1, so small pictures keep their size, and Max(1, …)
                    // avoids dividing by zero. Example: 600x300pt becomes 800x400 dips; scale =
                    // min(1, 624/800 = 0.78, 860/400 = 2.15) = 0.78, giving 624x312.
                    double scale = Math.Min(1, Math.Min(maxW / Math.Max(1, w), maxH / Math.Max(1, h)));
                    para.Inlines.Add(new InlineUIContainer(new System.Windows.Controls.Image
                    {
                        Source = image,
                        Width = w * scale,
                        Height = h * scale,
                        Stretch = Stretch.Fill,
                    })
                    { BaselineAlignment = BaselineAlignment.Bottom });
                }
            }
            return para;
        }

        /// <summary>
        /// Under rtl, "right" and the default swap Left and Right; "center" and "justify" are
        /// unaffected, and unknown strings take the default.
        /// </summary>
        static TextAlignment Align(string align, bool rtl) => align switch
        {
            "center" => TextAlignment.Center,
            "right" => rtl ? TextAlignment.Left : TextAlignment.Right,
            "justify" => TextAlignment.Justify,
            _ => rtl ? TextAlignment.Right : TextAlignment.Left,
        };

        static Run Run(DocRun r)
        {
            var run = new Run(r.Text);
            if (r.Bold) run.FontWeight = FontWeights.Bold;
            if (r.Italic) run.FontStyle = FontStyles.Italic;
            if (r.Underline) run.TextDecorations = TextDecorations.Underline;
            // Run sizes are points; a null or non-positive size leaves the inherited size.
            if (r.Size is { } s && s > 0) run.FontSize = s * Dip;
            // Only six-character strings are tried here; "FF8000" gives red 255, green 128, blue
            // 0.
            if (r.Color is { Length: 6 } hex && Hex(hex) is { } c) run.Foreground = new SolidColorBrush(c);
            if (!string.IsNullOrWhiteSpace(r.Font)) run.FontFamily = new FontFamily(r.Font + ", Calibri, Segoe UI, Arial");
            return run;
        }

        static System.Windows.Media.Color? Hex(string hex)
        {
            // Non-hex text returns null. Slide callers pass strings of any length: up to eight
            // digits only the last six reach the color, and longer strings overflow int and return
            // null.
            if (!int.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int value)) return null;
            // Each shift moves one channel into the low byte and the byte cast drops the rest:
            // 0x1A2B3C gives 0x1A, 0x2B, 0x3C.
            return System.Windows.Media.Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }

        static Table Table(DocTable t, FlowDoc model)
        {
            var table = new Table { CellSpacing = 0, BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0.75), Margin = new Thickness(0, 4, 0, 10) };
            // The column count is the longest row; shorter rows simply get fewer cells.
            int cols = t.Rows.Max(r => r.Count);
            for (int i = 0; i < cols; i++) table.Columns.Add(new TableColumn());
            var group = new TableRowGroup();
            foreach (var rowModel in t.Rows)
            {
                var row = new TableRow();
                foreach (var cellModel in rowModel)
                {
                    var cell = new TableCell { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.75),
                        Padding = new Thickness(5, 3, 5, 3) };
                    // Each cell holds a list of blocks, so a table inside a cell is built by the
                    // same Block dispatch.
                    foreach (var child in cellModel)
                    {
                        var wpf = Block(child, model);
                        if (wpf is null) continue;
                        // Paragraph margins are zeroed inside cells so the cell padding alone sets
                        // the spacing; nested tables keep their margin.
                        if (wpf is Paragraph paragraph) paragraph.Margin = new Thickness(0);
                        cell.Blocks.Add(wpf);
                    }
                    // A cell with no blocks gets an empty paragraph so the cell is still present
                    // in the row.
                    if (cell.Blocks.Count == 0) cell.Blocks.Add(new Paragraph());
                    row.Cells.Add(cell);
                }
                group.Rows.Add(row);
            }
            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>
        /// OnLoad reads the whole stream during Create, and Freeze lets the bitmap be used from
        /// other threads. The listed decode failures return null; any other exception propagates.
        /// </summary>
        static BitmapSource? Picture(byte[] data)
        {
            try
            {
                var image = BitmapFrame.Create(new System.IO.MemoryStream(data),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                image.Freeze();
                return image;
            }
            catch (Exception e) when (e is NotSupportedException or System.IO.FileFormatException
                or ArgumentException or System.IO.IOException or InvalidOperationException) { return null; }
        }

        // ------------------------------------------------------- rich text doc

        public static FlowDocument Rtf(string path)
        {
            // The 16-dip (12pt) fallback font applies only where the loaded RTF sets no formatting
            // of its own. File errors propagate to the caller.
            var doc = new FlowDocument { FontFamily = Fallback, FontSize = 16, Foreground = Brushes.Black };
            using var stream = System.IO.File.OpenRead(path);
            // The range covers the whole document, so its content is replaced by the parsed RTF.
            new TextRange(doc.ContentStart, doc.ContentEnd).Load(stream, System.Windows.DataFormats.Rtf);
            return doc;
        }

        // ---------------------------------------------------------------- slide

        public static Visual Slide(TormeTec.Core.Slide s)
        {
            // ClipToBounds hides any part of an item placed beyond the slide's edges.
            var panel = new Canvas
            {
                Width = s.Width * Dip,
                Height = s.Height * Dip,
                ClipToBounds = true,
                Background = Background(s),
            };
            foreach (var item in s.Items)
            {
                FrameworkElement element;
                // Picture is checked before Table, so an item with both is drawn as a picture.
                if (item.Picture is { } picture)
                {
                    // An undecodable picture is dropped from the slide.
                    if (Picture(picture) is not { } image) continue;
                    element = new System.Windows.Controls.Image { Source = image, Stretch = Stretch.Fill };
                }
                else if (item.Table is { } table)
                {
                    // Native PowerPoint table: a grid of cells with per-side
                    // borders, banding fills and per-column widths.
                    element = SlideTable(table);
                    // Tables get a width but no height: their rows grow with content, so continue
                    // skips the height assignment below.
                    element.Width = item.Width * Dip;
                    Canvas.SetLeft(element, item.X * Dip);
                    Canvas.SetTop(element, item.Y * Dip);
                    panel.Children.Add(element);
                    continue;
                }
                else
                {
                    // A non-null Fill makes the text white even when the fill color fails to parse
                    // and no background is set.
                    var box = new Border
                    {
                        Child = Paragraphs(item.Text, item.Fill is not null, item.Anchor ?? "top"),
                        Padding = new Thickness(7.2 * Dip, 3.6 * Dip, 7.2 * Dip, 3.6 * Dip),
                    };
                    if (item.Fill is { } fill && Hex(fill) is { } color)
                        box.Background = new SolidColorBrush(color);
                    element = box;
                }
                element.Width = item.Width * Dip;
                element.Height = item.Height * Dip;
                Canvas.SetLeft(element, item.X * Dip);
                Canvas.SetTop(element, item.Y * Dip);
                panel.Children.Add(element);
            }
            // The canvas is never placed in a window, so layout runs here to give children real
            // sizes before the visual is rendered.
            panel.Measure(new Size(panel.Width, panel.Height));
            panel.Arrange(new Rect(0, 0, panel.Width, panel.Height));
            panel.UpdateLayout();
            return panel;
        }

        /// <summary>Slide background: picture, gradient fill or solid, missing = white.</summary>
        internal static System.Windows.Media.Brush Background(TormeTec.Core.Slide s)
        {
            // Precedence: decodable picture, then a gradient of at least two stops, then a
            // parsable solid color, then white.
            if (s.Fill?.Picture is { } picture && Picture(picture) is { } image)
                return new System.Windows.Media.ImageBrush(image) { Stretch = Stretch.Fill };
            if (s.Fill is { Stops.Count: > 1 } fill)
            {
                // Item1 is the stop offset and Item2 its hex color; a bad color becomes black.
                var stops = new GradientStopCollection(fill.Stops.Select(g =>
                    new GradientStop(Hex(g.Item2) ?? System.Windows.Media.Colors.Black, g.Item1)));
                if (fill.Radial)
                    return new RadialGradientBrush(stops)
                    { Center = new Point(0.5, 0.5), GradientOrigin = new Point(0.5, 0.5), RadiusX = 0.71, RadiusY = 0.71 };
                // The endpoints sit symmetric about the center in relative coordinates: 0° runs
                // (0, 0.5) to (1, 0.5), left to right; 90° runs (0.5, 0) to (0.5, 1), top to
                // bottom.
                double radians = fill.Angle * Math.PI / 180.0;
                double dx = Math.Cos(radians) / 2, dy = Math.Sin(radians) / 2;
                return new LinearGradientBrush(stops,
                    new Point(0.5 - dx, 0.5 - dy), new Point(0.5 + dx, 0.5 + dy));
            }
            return s.Background is { } hex && Hex(hex) is { } color
                ? new SolidColorBrush(color) : Brushes.White;
        }

        /// <summary>
        /// Each paragraph becomes one wrapped TextBlock; anchor sets where the stack sits
        /// vertically in its box, and unknown values mean top.
        /// </summary>
        static StackPanel Paragraphs(List<DocParagraph> paragraphs, bool onFill, string anchor = "top")
        {
            var stack = new StackPanel
            {
                VerticalAlignment = anchor switch
                {
                    "center" => VerticalAlignment.Center,
                    "bottom" => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Top,
                },
            };
            foreach (var p in paragraphs)
            {
                var block = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = Fallback,
                    FontSize = 24,
                    Foreground = onFill ? Brushes.White : Brushes.Black,
                    TextAlignment = Align(p.Align, p.Rtl),
                    FlowDirection = p.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                };
                foreach (var inline in p.Inlines)
                {
                    // Pictures inside slide text are ignored.
                    if (inline is DocRun r) block.Inlines.Add(Run(r));
                    else if (inline is DocLineBreak) block.Inlines.Add(new LineBreak());
                }
                // A paragraph with no runs or breaks gets a single space at 18pt so it still
                // occupies a line.
                if (block.Inlines.Count == 0)
                    block.Inlines.Add(new Run(" ")
                    { FontSize = (p.Inlines.OfType<DocRun>().FirstOrDefault()?.Size ?? 18) * Dip });
                stack.Children.Add(block);
            }
            return stack;
        }

        /// <summary>
        /// Column widths are fixed from the model (points to dips, at least 1); row heights are
        /// automatic, with the model height as a minimum.
        /// </summary>
        static Grid SlideTable(SlideTable t)
        {
            var grid = new Grid { SnapsToDevicePixels = true };
            foreach (var width in t.Columns)
                grid.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(Math.Max(1, width * Dip)) });
            for (int r = 0; r < t.Rows.Count; r++)
            {
                var row = t.Rows[r];
                grid.RowDefinitions.Add(new RowDefinition
                { Height = GridLength.Auto, MinHeight = row.Height * Dip });
                int col = 0;
                foreach (var cell in row.Cells)
                {
                    // A cell with Span 0 advances the column without drawing anything.
                    if (cell.Span == 0) { col++; continue; } // covered by a spanning cell
                    // Cells past the last defined column are dropped.
                    if (col >= t.Columns.Count) break;
                    // Lines holds up to four optional border colors. Thickness takes left, top,
                    // right, bottom, so index 0 is left, 2 top, 1 right and 3 bottom. The first
                    // non-null color colors every side, and each present side is 1pt wide.
                    var lines = cell.Lines ?? new string?[4];
                    var rule = lines.FirstOrDefault(l => l is not null);
                    double Side(int i) => lines.Length > i && lines[i] is not null
                        ? 1.0 * Dip : 0;
                    var box = new Border
                    {
                        Background = cell.Fill is { } f && Hex(f) is { } fc
                            ? new SolidColorBrush(fc) : null,
                        BorderBrush = rule is not null && Hex(rule) is { } bc
                            ? new SolidColorBrush(bc) : null,
                        BorderThickness = new Thickness(Side(0), Side(2), Side(1), Side(3)),
                        Padding = new Thickness(7.2 * Dip, 3.6 * Dip, 7.2 * Dip, 3.6 * Dip),
                        Child = Paragraphs(cell.Text, cell.Fill is not null),
                    };
                    Grid.SetRow(box, r);
                    Grid.SetColumn(box, col);
                    // The span is clamped to the columns left and to at least 1: with 5 columns,
                    // col 3 and span 4 gives 2.
                    int span = Math.Min(cell.Span, t.Columns.Count - col);
                    Grid.SetColumnSpan(box, Math.Max(1, span));
                    grid.Children.Add(box);
                    col += Math.Max(1, span);
                }
            }
            return grid;
        }

        // ---------------------------------------------------------------- sheet

        /// <summary>Landscape when the columns don't fit a portrait page; columns
        /// wider than the printable width are scaled down to fit it.</summary>
        public static (FlowDocument doc, bool scaled) Sheet(TormeTec.Core.Sheet sheet)
        {
            var doc = new FlowDocument { FontFamily = Fallback, FontSize = 12, Foreground = Brushes.Black };
            // The column count is the longest row.
            int cols = sheet.Rows.Count == 0 ? 0 : sheet.Rows.Max(r => r.Count);
            if (cols == 0)
            {
                // A sheet with no cells prints only its name in gray.
                doc.Blocks.Add(new Paragraph(new Run(sheet.Name)) { Foreground = Brushes.Gray });
                return (doc, false);
            }
            // Column widths approximate content: ~5.5pt per character, clamped.
            var widths = Enumerable.Range(0, cols).Select(c =>
                Math.Clamp(sheet.Rows.Max(r => c < r.Count ? r[c].Length : 0) * 5.5 + 12, 36, 220)).ToList();
            // Landscape is chosen when the total width exceeds 468pt.
            bool landscape = widths.Sum() > 468; // 6.5in*72 - margins
            // The page width minus two one-inch margins: 468pt in portrait, 648pt in landscape.
            double printable = (landscape ? 792 : 612) - 144;
            // All columns shrink by the same factor when they overflow: a 900pt total in landscape
            // gives 648/900 = 0.72.
            double fit = Math.Min(1, printable / widths.Sum());
            var table = new Table { CellSpacing = 0, BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(0.5) };
            foreach (var w in widths) table.Columns.Add(new TableColumn { Width = new GridLength(w * fit * Dip) });
            var group = new TableRowGroup();
            foreach (var row in sheet.Rows)
            {
                var wpfRow = new TableRow();
                for (int c = 0; c < cols; c++)
                {
                    // Short rows are padded with empty cells so every row has cols cells.
                    string text = c < row.Count ? row[c] : "";
                    // The invariant Float style has no thousands separator, so "1,000" counts as
                    // text and is left-aligned, while "-2.5e3" is right-aligned.
                    bool numeric = double.TryParse(text, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _);
                    wpfRow.Cells.Add(new TableCell(new Paragraph(new Run(text))
                    {
                        Margin = new Thickness(0),
                        TextAlignment = numeric ? TextAlignment.Right : TextAlignment.Left,
                    })
                    { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0.5), Padding = new Thickness(3, 1, 3, 1) });
                }
                group.Rows.Add(wpfRow);
            }
            table.RowGroups.Add(group);
            doc.Blocks.Add(table);
            // The second value is the landscape decision, not whether fit shrank the columns; the
            // document itself carries no page size.
            return (doc, landscape);
        }

        // -------------------------------------------------------------- preview

        public static FlowPages.Page? Preview(byte[] jpeg)
        {
            var src = Picture(jpeg);
            // An undecodable image or one with zero width yields no page.
            if (src is null || src.PixelWidth <= 0) return null;
            double w = 720; // dips
            // The height keeps the pixel aspect ratio: 1600x900 pixels gives 720x405.
            double h = Math.Round(w * src.PixelHeight / src.PixelWidth);
            return new FlowPages.Page((w, h), () =>
            {
                // A new Image is built on each call, sized as w and h times Dip (960 dips wide),
                // and laid out here because it has no parent window.
                var image = new System.Windows.Controls.Image { Source = src, Width = w * Dip, Height = h * Dip, Stretch = Stretch.Fill };
                image.Measure(new Size(image.Width, image.Height));
                image.Arrange(new Rect(0, 0, image.Width, image.Height));
                return image;
            });
        }
    }
}
