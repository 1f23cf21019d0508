/*
 * Builds WPF context menus from Item records and styles them with XAML resource dictionaries, one
 * per colour scheme. Each dictionary is parsed lazily from a single template and then reused.
 * Install merges the dictionary matching the system scheme into a resource set, so implicit styles
 * apply to every menu there, and swaps it when the scheme flips. Make and Row create new menus and
 * rows, setting the named styles explicitly. Dress and DressItem apply the same named styles to
 * menus built elsewhere. The explicit styles come from Theme.Current.Dark at the moment they are
 * set and do not follow later scheme changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using TormeTec.Core;
using Microsoft.Win32;

namespace TormeTec.App.Canvas;

/// <summary>Light and dark styles for the strip's context menus, parsed once per scheme from XAML.</summary>
internal static class StripMenu
{
    /// <summary>
    /// Reads Theme.Current.Dark on each access. Install instead tracks Theme.SystemIsDark, so the
    /// explicit and the merged styles can come from different schemes if the two disagree.
    /// </summary>
    private static ResourceDictionary Styles => StylesFor(Theme.Current.Dark);

    /// <summary>
    /// Each field is built at most once. Reusing the same instance is what lets Install remove
    /// exactly the dictionary it added.
    /// </summary>
    private static ResourceDictionary light;
    private static ResourceDictionary dark;

    /// <summary>Merges the styles for the system's colour scheme and swaps them when that scheme changes.</summary>
    public static void Install(ResourceDictionary resources)
    {
        // Captured by both lambdas, it records which scheme's dictionary is currently merged.
        bool shown = Theme.SystemIsDark();
        resources.MergedDictionaries.Add(StylesFor(shown));
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Only General preference changes can flip the colour scheme here; other categories
            // are ignored.
            if (e.Category != UserPreferenceCategory.General) return;
            // The broadcast lands on a system thread.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                bool isDark = Theme.SystemIsDark();
                // Does nothing when the scheme has not changed, so repeated General broadcasts do
                // not churn the merged dictionaries.
                if (isDark == shown) return;
                // Remove matches by reference, which works because StylesFor returns the cached
                // instance that was added.
                resources.MergedDictionaries.Remove(StylesFor(shown));
                shown = isDark;
                resources.MergedDictionaries.Add(StylesFor(shown));
            });
        };
    }

    /// <summary>
    /// The ??= parses each scheme's XAML only on first use. For example, a light-only session never
    /// builds the dark dictionary.
    /// </summary>
    private static ResourceDictionary StylesFor(bool isDark) => isDark
        ? dark ??= Build(true)
        : light ??= Build(false);

    /// <summary>
    /// Each Replace swaps every occurrence of its placeholder, so both the menu card and the
    /// submenu popup get the same colours before XamlReader parses the text.
    /// </summary>
    private static ResourceDictionary Build(bool isDark)
        => (ResourceDictionary)XamlReader.Parse(Xaml
            .Replace("@BACK@", isDark ? "#FF2C2C2E" : "#FFF9F9FB")
            .Replace("@EDGE@", isDark ? "#33000000" : "#14000000")
            .Replace("@INK@", isDark ? "#FFF5F5F7" : "#FF1D1D1F")
            .Replace("@GLYPH@", isDark ? "#FFEBEBF5" : "#FF3C3C43")
            .Replace("@DIM@", isDark ? "#FF8E8E93" : "#FF8A8A8E")
            .Replace("@HOT@", isDark ? "#FF3D3D41" : "#FFEAEAEE")
            .Replace("@LINE@", isDark ? "#FF48484C" : "#FFE1E1E5")
            .Replace("@SHADOW@", isDark ? "0.42" : "0.16"));

    // The @NAME@ placeholders are replaced with the light or dark palette before parsing.
    private const string Xaml = """
        <ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Style x:Key="Menu" TargetType="ContextMenu">
            <Setter Property="OverridesDefaultStyle" Value="True"/>
            <Setter Property="HasDropShadow" Value="False"/>
            <Setter Property="Foreground" Value="@INK@"/>
            <Setter Property="FontSize" Value="13"/>
            <Setter Property="FontFamily" Value="Segoe UI Variable Text, Segoe UI"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="ContextMenu">
                  <Border Margin="0,0,12,14" Padding="4" CornerRadius="8" Background="@BACK@" BorderBrush="@EDGE@" BorderThickness="1"
                          Grid.IsSharedSizeScope="True" SnapsToDevicePixels="True">
                    <Border.Effect>
                      <DropShadowEffect BlurRadius="16" ShadowDepth="4" Opacity="@SHADOW@" Direction="270"/>
                    </Border.Effect>
                    <StackPanel IsItemsHost="True" KeyboardNavigation.DirectionalNavigation="Cycle"/>
                  </Border>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
          <Style x:Key="Full" TargetType="MenuItem">
            <Setter Property="OverridesDefaultStyle" Value="True"/>
            <Setter Property="Foreground" Value="@INK@"/>
            <Setter Property="FontSize" Value="13"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="MenuItem">
                  <Grid>
                    <Border x:Name="Plate" CornerRadius="4" Padding="10,6,12,7" Margin="0,1" Background="Transparent" SnapsToDevicePixels="True">
                      <Grid>
                        <Grid.ColumnDefinitions>
                          <ColumnDefinition Width="Auto" SharedSizeGroup="Tick"/>
                          <ColumnDefinition Width="Auto" SharedSizeGroup="Glyph"/>
                          <ColumnDefinition Width="*"/>
                          <ColumnDefinition Width="Auto" SharedSizeGroup="Keys"/>
                          <ColumnDefinition Width="Auto" SharedSizeGroup="Chevron"/>
                        </Grid.ColumnDefinitions>
                        <TextBlock x:Name="Tick" Grid.Column="0" Text="&#xE73E;" FontFamily="Segoe Fluent Icons, Segoe MDL2 Assets" FontSize="12" Width="16"
                                   Margin="0,0,8,0" Visibility="Collapsed" VerticalAlignment="Center" HorizontalAlignment="Left"/>
                        <ContentPresenter x:Name="Glyph" Grid.Column="1" ContentSource="Icon" Width="18" Margin="0,0,10,0" VerticalAlignment="Center"
                                          HorizontalAlignment="Center" TextElement.Foreground="@GLYPH@"/>
                        <ContentPresenter Grid.Column="2" ContentSource="Header" RecognizesAccessKey="False" VerticalAlignment="Center"/>
                        <TextBlock x:Name="Keys" Grid.Column="3" Text="{TemplateBinding InputGestureText}" Margin="28,0,0,0" Foreground="@DIM@" FontSize="12"
                                   VerticalAlignment="Center"/>
                        <TextBlock x:Name="Chevron" Grid.Column="4" Text="&#xE76C;" FontFamily="Segoe Fluent Icons, Segoe MDL2 Assets" FontSize="9"
                                   Visibility="Collapsed" Margin="16,0,0,0" VerticalAlignment="Center"/>
                      </Grid>
                    </Border>
                    <Popup x:Name="PART_Popup" Placement="Right" HorizontalOffset="0" VerticalOffset="-6" AllowsTransparency="True" Focusable="False" PopupAnimation="Fade"
                           IsOpen="{Binding IsSubmenuOpen, RelativeSource={RelativeSource TemplatedParent}}">
                      <Border Margin="0,0,12,14" Padding="4" CornerRadius="8" Background="@BACK@" BorderBrush="@EDGE@" BorderThickness="1"
                              Grid.IsSharedSizeScope="True" SnapsToDevicePixels="True">
                        <Border.Effect>
                          <DropShadowEffect BlurRadius="16" ShadowDepth="4" Opacity="@SHADOW@" Direction="270"/>
                        </Border.Effect>
                        <StackPanel IsItemsHost="True" KeyboardNavigation.DirectionalNavigation="Cycle"/>
                      </Border>
                    </Popup>
                  </Grid>
                  <ControlTemplate.Triggers>
                    <Trigger Property="Icon" Value="{x:Null}"><Setter TargetName="Glyph" Property="Visibility" Value="Collapsed"/></Trigger>
                    <Trigger Property="InputGestureText" Value=""><Setter TargetName="Keys" Property="Visibility" Value="Collapsed"/></Trigger>
                    <Trigger Property="Role" Value="SubmenuHeader"><Setter TargetName="Chevron" Property="Visibility" Value="Visible"/></Trigger>
                    <Trigger Property="IsChecked" Value="True"><Setter TargetName="Tick" Property="Visibility" Value="Visible"/></Trigger>
                    <Trigger Property="IsHighlighted" Value="True"><Setter TargetName="Plate" Property="Background" Value="@HOT@"/></Trigger>
                    <Trigger Property="IsEnabled" Value="False">
                      <Setter Property="Foreground" Value="@DIM@"/>
                      <Setter TargetName="Glyph" Property="Opacity" Value="0.45"/>
                    </Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
          <Style x:Key="Line" TargetType="Separator">
            <Setter Property="OverridesDefaultStyle" Value="True"/>
            <Setter Property="Template">
              <Setter.Value><ControlTemplate TargetType="Separator"><Border Height="1" Margin="-4,4,-4,4" Background="@LINE@"/></ControlTemplate></Setter.Value>
            </Setter>
          </Style>
          <Style TargetType="ContextMenu" BasedOn="{StaticResource Menu}"/>
          <Style TargetType="MenuItem" BasedOn="{StaticResource Full}"/>
          <Style x:Key="{x:Static MenuItem.SeparatorStyleKey}" TargetType="Separator" BasedOn="{StaticResource Line}"/>
        </ResourceDictionary>
        """;

    /// <summary>Applies the current scheme's styles to an existing menu and all of its rows.</summary>
    public static ContextMenu Dress(ContextMenu menu)
    {
        // Sets the same named style that Make uses. The nested rows then get the Full or Line
        // style through DressItems.
        menu.Style = (System.Windows.Style)Styles["Menu"];
        menu.FontFamily = Theme.Ui;
        DressItems(menu.Items);
        return menu;
    }

    /// <summary>
    /// MenuItems get the Full style and their children are walked. Separators get the Line style.
    /// Any other item object is left untouched.
    /// </summary>
    public static void DressItem(object o)
    {
        if (o is MenuItem item)
        {
            item.Style = (System.Windows.Style)Styles["Full"];
            DressItems(item.Items);
        }
        else if (o is Separator separator) separator.Style = (System.Windows.Style)Styles["Line"];
    }

    private static void DressItems(ItemCollection items)
    {
        // Recursion depth follows submenu nesting, one DressItem call per item at each level.
        foreach (object o in items) DressItem(o);
    }

    /// <summary>One menu row: its title, icon glyph and state, and either a submenu or the action it runs.</summary>
    public sealed record Item(
        string Title, string Glyph, bool Enabled, System.Action Chosen, bool Checked = false,
        IReadOnlyList<Item> Sub = null, string Tip = null);

    /// <summary>The border the menu's template draws around its rows, or null when the template has no child.</summary>
    public static Border Card(ContextMenu menu)
    {
        // Forces the template to build so the border exists before the menu is first opened.
        // Without it, a menu that has never been shown has no visual child.
        menu.ApplyTemplate();
        // The null result covers a template that produced no child.
        if (VisualTreeHelper.GetChildrenCount(menu) <= 0) return null;
        return VisualTreeHelper.GetChild(menu, 0) as Border;
    }

    /// <summary>Builds a styled menu from the given rows; opening it hides the strip's tooltips.</summary>
    public static ContextMenu Make(
        ProjectStrip strip, IReadOnlyList<Item> items)
    {
        // The named style is set directly instead of relying on the merged implicit style.
        ContextMenu menu = new();
        menu.Style = (System.Windows.Style)Styles["Menu"];
        menu.FontFamily = Theme.Ui;
        // Rows keep the order of the given list.
        foreach (Item i in items) menu.Items.Add(Row(i));
        // The strip may be null, in which case opening the menu hides nothing.
        menu.Opened += (_, _) => strip?.HideTipsNow();
        return menu;
    }

    private static MenuItem Row(Item i)
    {
        // Builds one row and, through recursion, its submenu.
        MenuItem item = new();
        item.Header = i.Title;
        item.IsEnabled = i.Enabled;
        item.IsChecked = i.Checked;
        item.Style = (System.Windows.Style)Styles["Full"];
        // Glyph must not be null. An empty glyph gives no icon, and the template trigger on a null
        // Icon then collapses the glyph column.
        if (i.Glyph.Length > 0)
        {
            TextBlock glyph = new();
            glyph.Text = i.Glyph;
            glyph.FontFamily = Theme.Icons;
            glyph.FontSize = 14;
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            item.Icon = glyph;
        }

        // The tooltip is set only when a tip is given, so a row without one shows no tooltip.
        if (i.Tip is not null) item.ToolTip = i.Tip;
        // Any non-null Sub, even an empty one, makes this a parent row, and Chosen is not wired. A
        // null Sub makes it a leaf that runs Chosen.
        if (i.Sub is { } sub)
        {
            // Children are built by the same method, so nesting can go to any depth.
            foreach (Item s in sub) item.Items.Add(Row(s));
        }
        else
        {
            // Only a click on this row itself runs the action.
            System.Action chosen = i.Chosen;
            // Click is a bubbling routed event, so without the OriginalSource check a click on a
            // nested row would also run this row's action. Chosen must be non-null, or the click
            // throws.
            item.Click += (_, e) => { if (e.OriginalSource == item) chosen(); };
        }

        return item;
    }
}
