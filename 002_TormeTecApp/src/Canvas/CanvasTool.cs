/*
 * Nine canvas tools, each given an explicit number from 0 to 8.
 */
namespace TormeTec.App.Canvas;

internal enum CanvasTool
{
    Select = 0,
    Arrow = 1,
    Text = 2,
    Box = 3,
    Redaction = 4,
    Spotlight = 5,
    Magnifier = 6,
    Highlighter = 7,
    Pencil = 8,
}
