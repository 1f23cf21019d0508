using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.App.Native;
namespace TormeTec.App
{
    // Capturing one of our own windows to a PNG without it showing on screen: move it off-screen, show it if it was
    // not, and draw its background and content at twice the resolution. Rendering the window itself comes out
    // blank, so what is drawn is the window's Background and its content tree.
    internal static class WindowShots
    {
        public static bool Save(Window w, string path)
        {
            try
            {
                var (left, top, active, inTaskbar) = (w.Left, w.Top, w.ShowActivated, w.ShowInTaskbar);
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.ShowActivated = false;
                w.ShowInTaskbar = false;
                // Moved off-screen before Show, so the window never appears where the user can see
                // it.
                w.Left = w.Top = -20000;
                if (!w.IsVisible) w.Show();
                // Forces measure and arrange so ActualWidth and ActualHeight hold real sizes.
                w.UpdateLayout();
                if (w.Content is not FrameworkElement root || root.ActualWidth <= 0) return false;
                var size = new Size(root.ActualWidth, root.ActualHeight);
                // 192 dpi is twice the default 96, so a 400×300 root gives an 800×600 bitmap; the
                // cast truncates before doubling.
                var bitmap = new RenderTargetBitmap((int)size.Width * 2, (int)size.Height * 2, 192, 192,
                    PixelFormats.Pbgra32);
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    // Painted first so the PNG has the window's background (white if none).
                    dc.DrawRectangle(w.Background ?? Brushes.White, null, new Rect(size));
                    // No stretch and top-left alignment keep the content at 1:1 scale.
                    dc.DrawRectangle(new VisualBrush(root) { Stretch = Stretch.None,
                        AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, new Rect(size));
                }
                bitmap.Render(visual);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var file = File.Create(path)) encoder.Save(file);
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
            {
                return false;
            }
        }
    }
}
