using System.Windows;
using TormeTec.App.Talk;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow : Window, ITalkView
{
}
