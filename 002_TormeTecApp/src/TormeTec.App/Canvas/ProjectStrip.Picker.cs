using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TormeTec.App.Canvas;

/// <summary>The strip as a list to pick from (<see cref="MakePicker"/>): All shots and the projects
/// as open rows, one of them picked. A click picks a row at once; the arrows, Home and End move the
/// pick, Return takes it and Esc says none.</summary>
internal sealed partial class ProjectStrip
{
    /// <summary>The row the picker is on: a project's id, or <c>*all</c> for All shots.</summary>
    public string? PickedForTest => picked?.Tag as string;

    /// <summary>The project of the row picked: null for All shots, or with nothing picked.</summary>
    public string? PickedId => picked?.Tag is string key && key != AllKey ? key : null;

    /// <summary>Each row of a picker, top to bottom: its key, its name, the row itself, and what
    /// a screen reader says for it.</summary>
    public List<(string key, string name, FrameworkElement part, string spoken)> PickRowsForTest =>
        tiles.Select(t => ((string)t.Tag, parts.GetValueOrDefault((string)t.Tag)?.Name?.Text ?? "", t,
            AutomationProperties.GetName(t))).ToList();

    /// <summary>In a picker: answer with the row picked.</summary>
    public void PickPicked()
    {
        if (picking is not null && picked?.Tag is string key) picking(key == AllKey ? null! : key);
    }

    /// <summary>A key in a picker: Up and Down move the pick a row, Home and End to the first and
    /// the last, Return takes it and Esc cancels.</summary>
    public void PickKey(Key key)
    {
        if (picking is null || tiles.Count == 0) return;
        var at = picked is null ? -1 : tiles.IndexOf(picked);
        switch (key)
        {
            case Key.Up: MoveTo(Math.Max(0, at - 1)); break;
            case Key.Down: MoveTo(Math.Min(tiles.Count - 1, at + 1)); break;
            case Key.Home: MoveTo(0); break;
            case Key.End: MoveTo(tiles.Count - 1); break;
            case Key.Enter: PickPicked(); break;
            case Key.Escape: cancelling?.Invoke(); break;
        }

        void MoveTo(int to)
        {
            if (to < 0 || to >= tiles.Count || tiles[to] == picked) return;
            SetPicked(tiles[to]);
            tiles[to].BringIntoView();
            if (IsKeyboardFocusWithin) FocusPicked();
        }
    }

    /// <summary>Put the keyboard on the row picked.</summary>
    public void FocusPicked()
    {
        if (picked is { } row) Keyboard.Focus(row);
    }

    /// <summary>Light a picker's row as the one picked, and say so unless it is only drawn again.</summary>
    void SetPicked(FrameworkElement tile, bool tell = true)
    {
        if (picked is Border old && old != tile) old.Background = Brushes.Transparent;
        picked = tile;
        if (tile is Border b) b.Background = Theme.B(theme.RowHot);
        if (tell) PickMoved?.Invoke(PickedId!);
    }
}
