/*
 * Builds the settings window's visual parts in code: control styles and the choice-control looks
 * are parsed at run time from XAML text, with palette colours substituted first. It also makes the
 * melting butter images, keycap chips and the shortcut recorder's "well". Several results are
 * cached in static fields (choice looks per palette, butter stages, the well template), so
 * repeated calls return the same shared objects. Settings pages are filled by adding controls
 * whose change callbacks write straight to Prefs, and some pages or tabs appear only when their
 * feature reports itself available.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// The settings window.
/// </summary>
sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// The choice controls' looks for a palette, built once per palette and kept.
    /// </summary>
    internal static ResourceDictionary ChoiceLooksFor(Palette p)
    {
        // The cache is keyed by the palette itself, so any later call with an equal palette
        // returns the very same dictionary instance, not a copy.
        if (choiceLooks.TryGetValue(p, out var looks)) return looks;
        // Three tokens are replaced here before Fill runs: the thumb colour depends only on Dark,
        // and the two accent tokens keep the accent's R, G and B but swap in fixed alphas, 0x26
        // for the soft fill and the higher 0x59 for the edge. For example, an accent with R=10,
        // G=132, B=255 yields both colours with those channels and only the alpha differing.
        var xaml = "<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
            ChoicesXaml
                .Replace("@THUMB@", p.Dark ? "#FF636366" : "#FFFFFFFF")
                .Replace("@ACCENTSOFT@", Hex(System.Windows.Media.Color.FromArgb(0x26, p.Accent.R, p.Accent.G, p.Accent.B)))
                .Replace("@ACCENTEDGE@", Hex(System.Windows.Media.Color.FromArgb(0x59, p.Accent.R, p.Accent.G, p.Accent.B))) +
            "</ResourceDictionary>";
        // The assignment stores the parsed dictionary and also yields it, so the first call for a
        // palette both caches and returns the result.
        return choiceLooks[p] = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(Fill(xaml, p));
    }

    /// <summary>
    /// Unlike ChoiceLooksFor, nothing is cached here, so each call parses the text again and
    /// returns a new dictionary. Every style is keyed only by TargetType, so it applies to every
    /// control of that type under the element whose resources it is merged into.
    /// </summary>
    private static ResourceDictionary ControlLooks(Palette p)
    {
        // Tokens such as @INK@, @ACCENT@, @CARD@ and @HAIR@ are left in the text for Fill to
        // resolve from the palette. In the combo box, the toggle's IsChecked is bound two-way to
        // IsDropDownOpen so a click opens the list, and the popup must keep the name PART_Popup
        // because ComboBox looks up that part. Likewise the text box's scroll viewer must be named
        // PART_ContentHost or typing has nowhere to show.
        var xaml = "<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
        // The Mac's controls, not WPF's 2006 ones (Nov 27: "win ... feels a bit more sloppy"): a rounded check box with
        // the accent fill and a white tick, a round radio with the accent ring and a white dot, and a pop-up button
        // (rounded, a hairline, the chevron at the right) whose menu is a rounded card with a shadow.
        "<Style TargetType=\"CheckBox\">" +
        "<Setter Property=\"Foreground\" Value=\"@INK@\"/>" +
        "<Setter Property=\"FocusVisualStyle\"><Setter.Value><Style><Setter Property=\"Control.Template\"><Setter.Value><ControlTemplate><Border Margin=\"-4\" CornerRadius=\"7\" BorderBrush=\"@ACCENT@\" BorderThickness=\"2\" Opacity=\"0.7\" SnapsToDevicePixels=\"True\"/></ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter>" +
        "<Setter Property=\"FontSize\" Value=\"13.5\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>" +
        "<Setter Property=\"Template\"><Setter.Value>" +
        "<ControlTemplate TargetType=\"CheckBox\"><StackPanel Orientation=\"Horizontal\" Background=\"Transparent\">" +
        "<Border x:Name=\"Box\" Width=\"16\" Height=\"16\" CornerRadius=\"4\" Background=\"@CARD@\" BorderBrush=\"@CHEVRON@\" BorderThickness=\"1\" VerticalAlignment=\"Top\" Margin=\"0,2,8,0\">" +
        "<TextBlock x:Name=\"Tick\" Text=\"&#xE73E;\" FontFamily=\"Segoe Fluent Icons, Segoe MDL2 Assets\" FontSize=\"10\" Foreground=\"#FFFFFFFF\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" Visibility=\"Collapsed\"/></Border>" +
        "<ContentPresenter VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/></StackPanel>" +
        "<ControlTemplate.Triggers>" +
        "<Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"Box\" Property=\"Background\" Value=\"@ACCENT@\"/><Setter TargetName=\"Box\" Property=\"BorderBrush\" Value=\"@ACCENT@\"/><Setter TargetName=\"Tick\" Property=\"Visibility\" Value=\"Visible\"/></Trigger>" +
        "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Box\" Property=\"BorderBrush\" Value=\"@ACCENT@\"/></Trigger>" +
        "<Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger>" +
        "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>" +
        "<Style TargetType=\"RadioButton\">" +
        "<Setter Property=\"Foreground\" Value=\"@INK@\"/>" +
        "<Setter Property=\"FocusVisualStyle\"><Setter.Value><Style><Setter Property=\"Control.Template\"><Setter.Value><ControlTemplate><Border Margin=\"-4\" CornerRadius=\"11\" BorderBrush=\"@ACCENT@\" BorderThickness=\"2\" Opacity=\"0.7\" SnapsToDevicePixels=\"True\"/></ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter>" +
        "<Setter Property=\"FontSize\" Value=\"13.5\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>" +
        "<Setter Property=\"Template\"><Setter.Value>" +
        "<ControlTemplate TargetType=\"RadioButton\"><StackPanel Orientation=\"Horizontal\" Background=\"Transparent\">" +
        "<Grid Width=\"16\" Height=\"16\" VerticalAlignment=\"Center\" Margin=\"0,0,8,0\">" +
        "<Ellipse x:Name=\"Ring\" Fill=\"@CARD@\" Stroke=\"@CHEVRON@\" StrokeThickness=\"1\"/>" +
        "<Ellipse x:Name=\"Dot\" Width=\"6\" Height=\"6\" Fill=\"#FFFFFFFF\" Visibility=\"Collapsed\"/></Grid>" +
        "<ContentPresenter VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/></StackPanel>" +
        "<ControlTemplate.Triggers>" +
        "<Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"Ring\" Property=\"Fill\" Value=\"@ACCENT@\"/><Setter TargetName=\"Ring\" Property=\"Stroke\" Value=\"@ACCENT@\"/><Setter TargetName=\"Dot\" Property=\"Visibility\" Value=\"Visible\"/></Trigger>" +
        "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Ring\" Property=\"Stroke\" Value=\"@ACCENT@\"/></Trigger>" +
        "<Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger>" +
        "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>" +
        "<Style TargetType=\"ComboBoxItem\"><Setter Property=\"Foreground\" Value=\"@INK@\"/><Setter Property=\"Padding\" Value=\"10,6\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>" +
        "<Setter Property=\"Template\"><Setter.Value>" +
        "<ControlTemplate TargetType=\"ComboBoxItem\"><Border x:Name=\"Bd\" CornerRadius=\"6\" Padding=\"{TemplateBinding Padding}\" Background=\"Transparent\" Margin=\"4,1\"><ContentPresenter/></Border>" +
        "<ControlTemplate.Triggers><Trigger Property=\"IsHighlighted\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@ACCENT@\"/><Setter Property=\"Foreground\" Value=\"#FFFFFFFF\"/></Trigger></ControlTemplate.Triggers>" +
        "</ControlTemplate></Setter.Value></Setter></Style>" +
        "<Style TargetType=\"ComboBox\">" +
        "<Setter Property=\"Foreground\" Value=\"@INK@\"/>" +
        "<Setter Property=\"FocusVisualStyle\"><Setter.Value><Style><Setter Property=\"Control.Template\"><Setter.Value><ControlTemplate><Border Margin=\"-4\" CornerRadius=\"10\" BorderBrush=\"@ACCENT@\" BorderThickness=\"2\" Opacity=\"0.7\" SnapsToDevicePixels=\"True\"/></ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter>" +
        "<Setter Property=\"FontSize\" Value=\"13\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>" +
        "<Setter Property=\"Template\"><Setter.Value>" +
        "<ControlTemplate TargetType=\"ComboBox\"><Grid>" +
        "<ToggleButton x:Name=\"Toggle\" Focusable=\"False\" ClickMode=\"Press\" IsChecked=\"{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}\">" +
        "<ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\">" +
        "<Border x:Name=\"Bd\" CornerRadius=\"7\" Background=\"@CARD@\" BorderBrush=\"@HAIR@\" BorderThickness=\"1\" Padding=\"10,0,8,0\" MinHeight=\"30\">" +
        "<TextBlock Text=\"&#xE70D;\" FontFamily=\"Segoe Fluent Icons, Segoe MDL2 Assets\" FontSize=\"10\" Foreground=\"@CHEVRON@\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\"/></Border>" +
        "<ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"BorderBrush\" Value=\"@CHEVRON@\"/></Trigger></ControlTemplate.Triggers>" +
        "</ControlTemplate></ToggleButton.Template></ToggleButton>" +
        "<ContentPresenter IsHitTestVisible=\"False\" Margin=\"11,6,28,6\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Left\" Content=\"{TemplateBinding SelectionBoxItem}\" ContentTemplate=\"{TemplateBinding SelectionBoxItemTemplate}\"/>" +
        "<Popup x:Name=\"PART_Popup\" Placement=\"Bottom\" VerticalOffset=\"4\" AllowsTransparency=\"True\" Focusable=\"False\" PopupAnimation=\"Fade\" IsOpen=\"{TemplateBinding IsDropDownOpen}\">" +
        "<Border CornerRadius=\"10\" Background=\"@CARD@\" BorderBrush=\"@HAIR@\" BorderThickness=\"1\" Padding=\"0,4\" Margin=\"6,0,6,10\" MinWidth=\"{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}\" MaxHeight=\"{TemplateBinding MaxDropDownHeight}\">" +
        "<Border.Effect><DropShadowEffect BlurRadius=\"14\" ShadowDepth=\"3\" Direction=\"270\" Opacity=\"0.18\"/></Border.Effect>" +
        "<ScrollViewer VerticalScrollBarVisibility=\"Auto\"><ItemsPresenter KeyboardNavigation.DirectionalNavigation=\"Contained\"/></ScrollViewer></Border></Popup>" +
        "</Grid><ControlTemplate.Triggers><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger></ControlTemplate.Triggers>" +
        "</ControlTemplate></Setter.Value></Setter></Style>" +
        "<Style TargetType=\"TextBox\"><Setter Property=\"Background\" Value=\"@CARD@\"/><Setter Property=\"Foreground\" Value=\"@INK@\"/>" +
        "<Setter Property=\"BorderBrush\" Value=\"@HAIR@\"/><Setter Property=\"CaretBrush\" Value=\"@INK@\"/>" +
        "<Setter Property=\"Template\"><Setter.Value>" +
        "<ControlTemplate TargetType=\"TextBox\"><Border x:Name=\"Bd\" CornerRadius=\"8\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\" Padding=\"{TemplateBinding Padding}\">" +
        "<ScrollViewer x:Name=\"PART_ContentHost\" Focusable=\"False\" HorizontalScrollBarVisibility=\"Hidden\" VerticalScrollBarVisibility=\"Hidden\"/></Border>" +
        "<ControlTemplate.Triggers><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"BorderBrush\" Value=\"@ACCENT@\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.5\"/></Trigger></ControlTemplate.Triggers>" +
        "</ControlTemplate></Setter.Value></Setter></Style>" +
        "<Style TargetType=\"Hyperlink\"><Setter Property=\"Foreground\" Value=\"@ACCENT@\"/><Setter Property=\"TextDecorations\" Value=\"{x:Null}\"/></Style>" +
        "<Style TargetType=\"Button\"><Setter Property=\"Foreground\" Value=\"@INK@\"/><Setter Property=\"FontSize\" Value=\"13\"/><Setter Property=\"FontWeight\" Value=\"SemiBold\"/>" +
        "<Setter Property=\"Padding\" Value=\"14,5\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>" +
        "<Setter Property=\"FocusVisualStyle\"><Setter.Value><Style><Setter Property=\"Control.Template\"><Setter.Value><ControlTemplate><Border Margin=\"-4\" CornerRadius=\"18\" BorderBrush=\"@ACCENT@\" BorderThickness=\"2\" Opacity=\"0.7\" SnapsToDevicePixels=\"True\"/></ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter>" +
        "<Setter Property=\"Template\"><Setter.Value>" +
        "<ControlTemplate TargetType=\"Button\"><Border x:Name=\"Bd\" CornerRadius=\"14\" Background=\"@BUTTON@\" BorderBrush=\"@HAIR@\" BorderThickness=\"0.5\" Padding=\"{TemplateBinding Padding}\">" +
        "<ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border>" +
        "<ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@BUTTONHOT@\"/></Trigger><Trigger Property=\"IsDefault\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@ACCENT@\"/><Setter Property=\"Foreground\" Value=\"#FFFFFFFF\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger></ControlTemplate.Triggers>" +
        "</ControlTemplate></Setter.Value></Setter></Style></ResourceDictionary>";
        // Fill runs over the whole text before parsing, so every remaining token must be known to
        // it or the parse sees a raw token where a brush is expected.
        return (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(Fill(xaml, p));
    }

    /// <summary>
    /// One stage of the melting butter artwork, read from the embedded
    /// resources the first time and kept.
    /// </summary>
    internal static BitmapSource ButterStage(int stage)
    {
        // Eleven slots hold stages 0 to 10, allocated on first use and shared by all callers.
        butterStages ??= new BitmapSource[11];
        // Out-of-range stages are pinned rather than rejected: 12 becomes 10 and -1 becomes 0.
        stage = Math.Clamp(stage, 0, 10);
        if (butterStages[stage] is { } cached) return cached;
        // Disposing the stream at the end is fine because BitmapCacheOption.OnLoad makes EndInit
        // read the whole image into memory.
        using var stream = typeof(SettingsWindow).Assembly.GetManifestResourceStream($"WelcomeButter/melt-{stage}.png");
        // A missing resource yields null despite the non-null return type, and nothing is cached,
        // so every later call for that stage tries the lookup again.
        if (stream is null) return null!;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Only the width is set, so WPF scales the decoded height to keep the picture's aspect
        // ratio.
        image.DecodePixelWidth = 520;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only, so one cached instance can be shared by every Image
        // and across threads.
        image.Freeze();
        return butterStages[stage] = image;
    }

    /// <summary>Shows the sidebar's butter; each click moves it on one stage,
    /// round the first seven.</summary>
    private static void SidebarButter(System.Windows.Controls.Image butter)
    {
        // The stage lives in this closure, so each butter image keeps its own count, starting at
        // 3.
        var stage = 3;
        butter.Source = ButterStage(stage);
        butter.MouseLeftButtonUp += (_, _) =>
        {
            // Stages wrap modulo 7: from 3, clicks give 4, 5, 6, 0, 1 and so on, so stages 7 to 10
            // are never shown here.
            stage = (stage + 1) % 7;
            butter.Source = ButterStage(stage);
        };
    }

    /// <summary>One keycap: a rounded chip in the key colour with a hairline and the cap centred. <c>big</c> makes
    /// larger caps. <c>waiting</c> gives an empty cap with a dashed ring instead.</summary>
    internal static FrameworkElement Keycap(string cap, bool big, bool waiting = false)
    {
        // The look is read once, so every brush in this cap comes from the same look even if it
        // changes mid-call.
        var look = Look;
        // The side is a minimum width, not a fixed one, so a long cap widens the chip while the
        // height stays 46 or 28.
        var side = big ? 46.0 : 28.0;
        var face = new TextBlock
        {
            Text = cap, FontSize = big ? 21 : 13.5, FontWeight = FontWeights.Medium,
            Foreground = Canvas.Theme.B(look.Ink), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(big ? 12 : 7, 0, big ? 12 : 7, 0),
        };
        // A waiting cap has no fill; its dashed rectangle stretches over the grid behind the face
        // text, which is normally empty.
        if (waiting)
        {
            var box = new Grid { MinWidth = side, Height = side };
            box.Children.Add(new Rectangle
            {
                RadiusX = big ? 11 : 7, RadiusY = big ? 11 : 7,
                Stroke = Canvas.Theme.B(look.Chevron), StrokeThickness = 1.5, StrokeDashArray = [3, 2.5],
            });
            box.Children.Add(face);
            return box;
        }
        // The hairline is halved on dark looks: 0.5 when Dark, otherwise 1.
        return new Border
        {
            MinWidth = side, Height = side, CornerRadius = new CornerRadius(big ? 11 : 7),
            Child = face, Background = Canvas.Theme.B(look.Key), BorderBrush = Canvas.Theme.B(look.KeyStroke),
            BorderThickness = new Thickness(look.Dark ? 0.5 : 1),
        };
    }

    /// <summary>The caps as keycaps in a row.</summary>
    internal static StackPanel Keycaps(System.Collections.Generic.IEnumerable<string> caps, bool big)
    {
        // Each cap gets a right margin, including the last one, so the row ends with 8 or 5 of
        // trailing space.
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var cap in caps)
        {
            var key = Keycap(cap, big);
            key.Margin = new Thickness(0, 0, big ? 8 : 5, 0);
            row.Children.Add(key);
        }
        return row;
    }

    /// <summary>Fills a shortcut recorder's well: the caps as keycaps, an empty ringed keycap while recording or
    /// when there are no caps, and a prompt when there are no caps.</summary>
    internal static void ShowWell(Button recorder, IReadOnlyList<string> caps, bool recording, bool big, string words)
    {
        var look = Look;
        // The content is keycaps, not the words, so screen readers get the words as the name.
        AutomationProperties.SetName(recorder, words);
        var chips = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var keys = caps;
        // This builds the same keycaps as Keycaps, but into a row that may also get a waiting cap
        // and a prompt.
        foreach (var cap in keys)
        {
            var key = Keycap(cap, big);
            key.Margin = new Thickness(0, 0, big ? 8 : 5, 0);
            chips.Children.Add(key);
        }
        // The ringed empty cap goes after any real caps, so while recording it sits where the next
        // key would appear.
        if (recording || keys.Count == 0) chips.Children.Add(Keycap("", big, waiting: true));
        // The prompt depends on both flags: recording with no caps asks for keys, idle with no
        // caps says there is none, and any caps at all mean no text.
        var suffix = recording
            ? keys.Count == 0 ? "Press the keys you want" : ""
            : keys.Count == 0 ? "No shortcut yet" : "";
        // The prompt uses the main ink while recording and the secondary ink when idle.
        if (suffix.Length > 0) chips.Children.Add(new TextBlock
        {
            Text = suffix, FontSize = big ? 15 : 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Canvas.Theme.B(recording ? look.Ink : look.Ink2), Margin = new Thickness(8, 0, 0, 0),
        });
        recorder.Content = chips;
        // The Tag marks a recorder already given the well template, so it is styled only once; a
        // recorder whose Tag holds something else gets restyled and loses that Tag.
        if (recorder.Template is null || recorder.Tag as string != "well")
        {
            recorder.Tag = "well"; // styled once per recorder, then only tinted
            recorder.Template = WellTemplate();
            // Padding is set only on that first styling, so a later call with a different big
            // value keeps the first padding.
            recorder.Padding = new Thickness(big ? 14 : 10, big ? 12 : 7, big ? 14 : 10, big ? 12 : 7);
            recorder.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            recorder.Cursor = System.Windows.Input.Cursors.Hand;
        }
        // Border colour and thickness change on every call: an accent border 2 thick while
        // recording, a hairline 0.5 thick otherwise.
        recorder.BorderBrush = Canvas.Theme.B(recording ? look.Accent : look.Hair);
        recorder.BorderThickness = new Thickness(recording ? 2 : 0.5);
        recorder.Background = Canvas.Theme.B(look.Well);
    }

    /// <summary>
    /// The well's template: a rounded border around the content, built once and shared.
    /// </summary>
    private static ControlTemplate WellTemplate() => wellTemplate ??= (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">" +
        "<Border CornerRadius=\"14\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\"" +
        " BorderThickness=\"{TemplateBinding BorderThickness}\" Padding=\"{TemplateBinding Padding}\">" +
        "<ContentPresenter HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\" VerticalAlignment=\"Center\"/></Border>" +
        "</ControlTemplate>");

    // Whether a section is shown: the account and plan pages only when they are available.
    internal static bool HasSection(string title) => title switch
    {
        "Account" => Sync.Accounts.Available,
        PlanTitle => Plans.Planning.Visible,
        _ => true,
    };

    /// <summary>
    /// Each switch is shown with the current preference and writes the new value back as soon as it
    /// is toggled.
    /// </summary>
    private static void GeneralShell(StackPanel page)
    {
        // The switch shows keeping captures, so its value is the inverse of HistoryPaused in both
        // directions: on means not paused.
        page.Children.Add(Switch("Keep every capture", !Prefs.HistoryPaused, v => Prefs.HistoryPaused = !v));
        page.Children.Add(Note("Reopen and change them from the tray's Recent menu and the canvas's rail."));
        page.Children.Add(Switch("Export at half size", Prefs.HalfSize, v => Prefs.HalfSize = v));
        page.Children.Add(Note("Smaller pictures, for chat tools."));
        // The buy link and its note appear only when Butter.Enabled is true, so the page stays
        // short when it is not.
        if (Butter.Enabled)
        {
            page.Children.Add(Link("Buy Us Butter…", Butter.Page));
            page.Children.Add(Note("TormeTec™ is free. If you like it, you can pay a little toward it: $3, $5, $10 or $100."));
        }
    }

    private static void PrivacyShell(StackPanel page)
    {
        // Padding and margin are set on the button itself, so they replace the style's Padding
        // setter for this button only.
        var report = new Button { Content = "Report a Problem…", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 4, 0, 0) };
        // Each click calls ReportWindow.ShowFeedback; the button holds no state of its own.
        report.Click += (_, _) => ReportWindow.ShowFeedback();
        page.Children.Add(report);
        page.Children.Add(Note("A report says what TormeTec™ was doing, never what was on your screen or what you typed."));
    }

    // The Updates page for Store installs, where the Store does the updating.
    private static UIElement StoreUpdates()
    {
        // This page stands in for the usual Updates page, offering only a store link and release
        // notes.
        var page = Page();
        page.Children.Add(Note("The Microsoft Store keeps TormeTec™ up to date. Updates come from there, in the background."));
        var check = new Button { Content = "Check for Updates in the Microsoft Store", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0) };
        // The button passes a store protocol address to App.OpenLink, which leaves the update
        // check to the store.
        check.Click += (_, _) => App.OpenLink("ms-windows-store://downloadsandupdates");
        page.Children.Add(check);
        page.Children.Add(Link("What's New", "https://tormetec.example/releases/"));
        return page;
    }

    // The Updates page on its own, for checks.
    internal static UIElement UpdatesPageForCheck() => Updates();

    /// <summary>The Account tab, added only when there is an account to connect here.</summary>
    private static void AccountTab(TabControl tabs)
    {
        // Without an available account nothing is added, which matches HasSection hiding the
        // Account section.
        if (!Sync.Accounts.Available) return;
        var page = Page();
        tabs.Items.Add(Tab("Account", page));
        // The page is already in the tab control when WireAccountPage fills it, so the tab shows
        // even while its contents are being added.
        WireAccountPage(page);
    }

}
