/*
 * Shows a wizard view in a borderless, transparent window with a drop shadow, centred on its owner
 * and as tall as its content. Key presses without Ctrl, Alt or Windows go to the model, which
 * reports whether it used them. Press and Type let callers feed keys or text along the same path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TormeTec.App.Canvas;

internal sealed class ProjectWizardWindow : Window
{
  public ProjectWizardModel Model { get; }
  public ProjectWizardView View { get; }

  public ProjectWizardWindow(ProjectWizardModel model, bool dark)
  {
    Model = model;
    Title = "TormeTec™";
    Width = 528;
    SizeToContent = SizeToContent.Height;
    WindowStyle = WindowStyle.None;
    // WPF throws unless WindowStyle is None when transparency is on, so the previous line must
    // stay.
    AllowsTransparency = true;
    Background = Brushes.Transparent;
    ResizeMode = ResizeMode.NoResize;
    ShowInTaskbar = false;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    View = new(model, dark);
    Content = new Border
    {
      Margin = new(14),
      Child = View,
      Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = .3, Direction = 270 }
    };
    PreviewKeyDown += Window_KeyDown;
  }

  private void Window_KeyDown(object sender, KeyEventArgs e)
  {
    // Shortcuts using Ctrl, Alt or Windows are left for the rest of WPF.
    if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != ModifierKeys.None) return;
    if (Press(e.Key, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)))
      e.Handled = true;
  }

  internal bool Press(Key key, bool shift = false) => Model.Key(key == Key.Return ? Key.Enter : key, shift);

  internal bool Type(string text)
  {
    if (Model.Current is not { } focus || View.ElementFor(focus) is not TextBox box) return false;
    foreach (var ch in text)
    {
      box.Text += ch;
      box.CaretIndex = box.Text.Length;
    }
    return true;
  }
}
