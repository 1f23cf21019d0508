/*
 * Installs an implicit ToolTip style into a resource dictionary, with colours chosen by whether
 * the system theme is dark, and replaces it when that answer flips. The shared dark flag always
 * matches the style currently installed, because only the dispatcher-run handler changes it, and
 * only after it swaps the style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using TormeTec.App.Canvas;
using Style = System.Windows.Style;

namespace TormeTec.App;

internal static class MacToolTip
{
    public static void Install(ResourceDictionary resources)
    {
        // Captured and updated by the handler below, so each check compares against the theme last
        // installed.
        var dark = Theme.SystemIsDark();
        resources[typeof(ToolTip)] = Style(dark);
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, e) => {
            // Only General-category preference changes are checked for a theme switch.
            if (e.Category != Microsoft.Win32.UserPreferenceCategory.General) return;
            // Touches the resources on the application's dispatcher; with no current Application
            // the change is dropped.
            Application.Current?.Dispatcher.BeginInvoke(() => {
                var now = Theme.SystemIsDark();
                // Repeated notifications with an unchanged theme keep the existing style and skip
                // reparsing.
                if (now == dark) return;
                dark = now;
                resources[typeof(ToolTip)] = Style(dark);
            });
        };
    }

    /// <summary>
    /// Parses a fresh Style on each call; with $$ only the {{...}} parts are C# holes, so
    /// single-brace TemplateBinding stays XAML. Dark gives background #F22C2C2E, light #F7FFFFFF.
    /// </summary>
    static Style Style(bool dark)
        => (Style)XamlReader.Parse(
            $$"""
            <Style TargetType="ToolTip" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
              <Setter Property="OverridesDefaultStyle" Value="True"/>
              <Setter Property="HasDropShadow" Value="False"/>
              <Setter Property="Background" Value="{{(dark ? "#F22C2C2E" : "#F7FFFFFF")}}"/>
              <Setter Property="Foreground" Value="{{(dark ? "#FFF5F5F7" : "#FF1D1D1F")}}"/>
              <Setter Property="BorderBrush" Value="{{(dark ? "#33FFFFFF" : "#26000000")}}"/>
              <Setter Property="BorderThickness" Value="0.5"/>
              <Setter Property="Padding" Value="9,5,9,6"/>
              <Setter Property="FontSize" Value="12"/>
              <Setter Property="MaxWidth" Value="360"/>
              <Setter Property="Template">
                <Setter.Value>
                  <ControlTemplate TargetType="ToolTip">
                    <Border Margin="0,0,8,10" CornerRadius="7" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}"
                            BorderThickness="{TemplateBinding BorderThickness}" Padding="{TemplateBinding Padding}">
                      <Border.Effect><DropShadowEffect BlurRadius="10" ShadowDepth="2" Direction="270" Opacity="0.18"/></Border.Effect>
                      <ContentPresenter>
                        <ContentPresenter.Resources>
                          <Style TargetType="TextBlock"><Setter Property="TextWrapping" Value="Wrap"/></Style>
                        </ContentPresenter.Resources>
                      </ContentPresenter>
                    </Border>
                  </ControlTemplate>
                </Setter.Value>
              </Setter>
            </Style>
            """);
}
