/*
 * Runs the settings window's helper panels. The talk model picker uses one button to start, cancel
 * or delete the selected speech model, and refreshes on the dispatcher when models change. The
 * about panel builds centered, wrapped text lines and cycles an image through ten stages. The
 * shortcut list rebuilds one row per recordable hotkey plus a restore button. Each recorder pauses
 * the hotkeys while it captures a key press, then registers them all again when it finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.Native;
using TormeTec.App.Talk;
using TormeTec.Core;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace TormeTec.App;

internal sealed partial class SettingsWindow : Window
{
    // Talk model picker: one button that downloads, cancels or deletes the
    // chosen model depending on its state.
    private sealed partial class TalkModelPicker
    {
        internal void OnButtonClick(object a, RoutedEventArgs b)
        {
            // The model is read from Prefs on every click, and the checks run in order. An
            // in-progress download of this model is cancelled, a present file is deleted, and
            // anything else starts a download.
            var model = Prefs.TalkModel;
            if (SpeechModel.Downloading == model)
            {
                SpeechModel.Cancel();
            }
            else if (SpeechModel.IsPresent(model))
            {
                // Only IO and access errors are caught, and the return skips Refresh so the error
                // text stays shown. Any other exception propagates.
                try { File.Delete(SpeechModel.PathOf(model)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    state.Text = "Could not remove it: " + e.Message;
                    return;
                }
            }
            else
            {
                SpeechModel.Download(model);
            }
            Refresh();
        }

        internal void OnModelSelected(object a, SelectionChangedEventArgs b)
        {
            // Selections without a TalkModel tag are ignored and leave Prefs unchanged.
            if (models.SelectedItem is ComboBoxItem option
                && option.Tag is TalkModel picked)
            {
                Prefs.TalkModel = picked;
                Refresh();
            }
        }

        /// <summary>
        /// Refresh is queued on the dispatcher of get instead of being called directly, so the
        /// Changed handler returns at once.
        /// </summary>
        internal void OnModelsChanged() => get.Dispatcher.BeginInvoke(new Action(Refresh));

        /// <summary>
        /// Unsubscribing here stops a closed window's picker from still being refreshed by later
        /// model changes.
        /// </summary>
        internal void OnClosed(object a, RoutedEventArgs b) => SpeechModel.Changed -= OnModelsChanged;
    }

    private sealed class AboutPanel
    {
        public int stage;
        public Image butter;
        public SettingsWindow.Palette p;
        public StackPanel buttons;

        internal void OnButterClick(object a, MouseButtonEventArgs b)
        {
            // Cycles 0 through 9 and wraps: stage 9 plus one gives 10 % 10 = 0.
            stage = (stage + 1) % 10;
            butter.Source = ButterStage(stage);
        }

        internal TextBlock Line(string text, double size, Color color, FontWeight? weight = null, double top = 0)
        {
            // The drop shadow is kept on every line but has opacity 0 on a light palette, so it
            // only shows when p.Dark is set.
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = Theme.B(color),
                FontWeight = weight ?? FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, top, 0, 0),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, Opacity = p.Dark ? 0.55 : 0,
                    BlurRadius = 6, ShadowDepth = 1, Direction = 270,
                },
            };
        }

        internal WrapPanel ButtonRow()
        {
            var row = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, SidebarInset),
            };
            // The row is attached to buttons before it is returned, so callers fill it in place.
            // Its bottom margin of SidebarInset spaces successive rows.
            buttons.Children.Add(row);
            return row;
        }
    }

    private sealed class ShortcutList
    {
        public StackPanel holder;

        internal void Rebuild()
        {
            // The panel children and rows are both emptied first, so each rebuild starts from
            // nothing.
            holder.Children.Clear();
            rows.Clear();
            foreach (var action in HotKeys.Recordable)
                holder.Children.Add(ShortcutRow(action));
            var restore = new Button
            {
                Content = "Restore Defaults",
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 4, 0, 16),
            };
            restore.Click += (_, _) =>
            {
                // Without a HotKeyCenter the reset is skipped, but the list is still rebuilt.
                HotKeyCenter?.Reset();
                Rebuild();
            };
            holder.Children.Add(restore);
        }
    }

    // A shortcut row's recorder: shows the keys, records new ones and
    // reports whether the registration took.
    private sealed class ShortcutRecorder
    {
        public HotKeys.Action action;
        public Button recorder;
        public bool recording;
        public IReadOnlyList<string> held;
        public bool main;
        public TextBlock status;
        public TextBlock note;
        public string refusal;

        internal void Show()
        {
            // A null word means no shortcut is set. While recording, the well shows the held keys
            // instead of the stored caps.
            var word = HotKeys.Keys(action);
            HotKeys? c = HotKeyCenter;
            var working = c?.Registered.GetValueOrDefault(action);
            ShowWell(recorder,
                recording ? held : word?.Caps ?? Array.Empty<string>(),
                recording, main,
                recording ? "Type shortcut" : word?.Label ?? "Record shortcut");
            // Status is Ready only when Registered holds true. A missing entry or a null
            // HotKeyCenter also shows Not working, but only an explicit false adds the conflict
            // note.
            status.Text = word == null ? "Not set" : working == true ? "✓ Ready" : "⚠ Not working";
            status.Foreground = word == null ? Faint : working == true ? Green : Red;
            if (recording)
            {
                note.Text = refusal ?? "Press the keys. Esc cancels, Delete clears.";
                note.Foreground = refusal == null ? Dim : Red;
            }
            else if (refusal != null)
            {
                note.Text = refusal;
                note.Foreground = Red;
            }
            else if (word != null && working == false)
            {
                note.Text = "Another app uses this shortcut. Pick another, or quit that app.";
                note.Foreground = Red;
            }
            else
            {
                note.Text = "";
            }
            // An empty note is collapsed so it takes no space.
            note.Visibility = string.IsNullOrEmpty(note.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        internal void Finish()
        {
            // The guard makes Finish idempotent, so losing focus after Escape or a recorded key
            // does nothing more. RegisterAll undoes the Pause from OnClick.
            if (!recording) return;
            recording = false;
            HotKeyCenter?.RegisterAll();
            Show();
        }

        internal void OnClick(object a, RoutedEventArgs b)
        {
            if (recording)
            {
                Finish();
                return;
            }
            // Clicking while recording finishes instead, so the button toggles recording. Focus is
            // moved to the recorder so its PreviewKeyDown receives the keys.
            recording = true;
            refusal = null;
            held = Array.Empty<string>();
            HotKeyCenter?.Pause();
            Keyboard.Focus(recorder);
            Show();
        }

        internal void OnLostKeyboardFocus(object a, KeyboardFocusChangedEventArgs b) => Finish();

        internal void OnPreviewKeyDown(object a, KeyEventArgs e)
        {
            if (!recording) return;
            // Every key is marked handled while recording, so other controls in the window never
            // see it.
            e.Handled = true;
            // Alt combinations arrive as Key.System and IME input as Key.ImeProcessed, so the real
            // key is taken from SystemKey or ImeProcessedKey.
            var key = e.Key == Key.System ? e.SystemKey
                : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            // Builds the modifier mask with the RegisterHotKey bit values Alt 1, Ctrl 2, Shift 4
            // and Win 8. For example, Ctrl+Shift gives 6.
            int modifiers = (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 2 : 0)
                | (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? 1 : 0)
                | (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 4 : 0)
                | (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows) ? 8 : 0);
            // Modifier keys alone: show them, wait for the real key.
            if (key is Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift
                or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt)
            {
                // A Shortcut with key 0 is built only to name the held modifiers, and its empty
                // caps are dropped.
                held = modifiers == 0 ? new List<string>() : new Shortcut(modifiers, 0, "").Caps
                    .Where(c => c.Length > 0).ToList();
                ShowWell(recorder, held, true, main, "Type shortcut");
                return;
            }
            // Escape cancels.
            if (modifiers == 0 && key == Key.Escape)
            {
                refusal = null;
                Finish();
                return;
            }
            // Backspace and delete clear.
            if (modifiers == 0 && key is (Key.Back or Key.Delete))
            {
                // Setting null clears the shortcut, and any message Set returns becomes the
                // refusal shown next.
                refusal = HotKeyCenter?.Set(action, null);
                Finish();
                return;
            }
            var vk = KeyInterop.VirtualKeyFromKey(key);
            var chosen = new Shortcut(modifiers, vk, Shortcut.KeyName(vk, Win32.KeyNameText(vk)));
            // An unusable combination beeps and keeps recording, so the user can try again without
            // clicking.
            if (!chosen.IsUsable)
            {
                System.Media.SystemSounds.Beep.Play();
                refusal = "Add Ctrl, Alt or Win, or use a function key.";
                Show();
                return;
            }
            refusal = HotKeyCenter?.Set(action, chosen);
            Finish();
            // Redraws run only when Set accepted the shortcut, and they iterate a copy of rows.
            if (refusal == null) foreach (var redraw in rows.ToList()) redraw();
        }

        internal bool IsRecording() => recording;
    }
}
