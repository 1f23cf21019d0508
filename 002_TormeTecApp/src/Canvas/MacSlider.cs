/*
 * Gives WPF sliders a custom look in place of the default template. Dress sets the template, a
 * fixed height, click-to-point behaviour and a hand cursor on one slider. Template builds the
 * ControlTemplate from XAML text the first time a theme is asked for and hands back that same
 * instance afterwards, so every slider in a theme shares one template.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace TormeTec.App.Canvas;

/// <summary>The sheets' and albums' sliders: a thin track in the accent, with a round knob the
/// person grabs. A click on the track moves the thumb to the point.</summary>
internal static class MacSlider
{
    /// <summary>
    /// Keyed by the dark flag, so it holds at most two templates; each is parsed once and then
    /// reused.
    /// </summary>
    static readonly Dictionary<bool, ControlTemplate> made = [];

    public static void Dress(Slider slider, bool dark)
    {
        slider.Template = Template(dark);
        // Matches the 22-unit height of the repeat buttons' hit areas in the template, so the
        // whole band stays clickable.
        slider.Height = 22;
        // With this on, a press on either half of the track jumps the thumb to that point instead
        // of paging by LargeChange through the DecreaseLarge and IncreaseLarge commands.
        slider.IsMoveToPointEnabled = true;
        slider.Cursor = System.Windows.Input.Cursors.Hand;
    }

    static ControlTemplate Template(bool dark)
    {
        if (made.TryGetValue(dark, out var t)) return t;
        // Only the unfilled part of the track and the knob's outline change between themes; the
        // filled part uses the same literal colour in both.
        string trackOff = dark ? "#FF48484C" : "#FFD9D9DE";  // what is left of the value
        string shadow = dark ? "#33000000" : "#26000000";
        // This is a raw interpolated string with a single $, so the two interpolations are the
        // only braces it may hold; adding a markup extension such as a binding would need $$ and
        // doubled braces around trackOff and shadow. The -8 margins let each half of the track run
        // under the knob, so the halves meet with no gap. While the thumb is dragged, its knob is
        // scaled up to 1.12.
        t = (ControlTemplate)XamlReader.Parse($"""
            <ControlTemplate TargetType="Slider" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                             xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
              <Grid Background="Transparent" SnapsToDevicePixels="True">
                <Track x:Name="PART_Track" VerticalAlignment="Center">
                  <Track.DecreaseRepeatButton>
                    <RepeatButton Command="Slider.DecreaseLarge" Focusable="False" IsTabStop="False">
                      <RepeatButton.Template>
                        <ControlTemplate TargetType="RepeatButton">
                          <Grid Background="Transparent" Height="22"><Border Height="4" CornerRadius="2" Background="#FF0A84FF" VerticalAlignment="Center" Margin="0,0,-8,0"/></Grid>
                        </ControlTemplate>
                      </RepeatButton.Template>
                    </RepeatButton>
                  </Track.DecreaseRepeatButton>
                  <Track.IncreaseRepeatButton>
                    <RepeatButton Command="Slider.IncreaseLarge" Focusable="False" IsTabStop="False">
                      <RepeatButton.Template>
                        <ControlTemplate TargetType="RepeatButton">
                          <Grid Background="Transparent" Height="22"><Border Height="4" CornerRadius="2" Background="{trackOff}" VerticalAlignment="Center" Margin="-8,0,0,0"/></Grid>
                        </ControlTemplate>
                      </RepeatButton.Template>
                    </RepeatButton>
                  </Track.IncreaseRepeatButton>
                  <Track.Thumb>
                    <Thumb Focusable="False" Width="18" Height="18">
                      <Thumb.Template>
                        <ControlTemplate TargetType="Thumb">
                          <Grid>
                            <Ellipse x:Name="Knob" Fill="White" Stroke="{shadow}" StrokeThickness="0.5" RenderTransformOrigin="0.5,0.5">
                              <Ellipse.Effect><DropShadowEffect BlurRadius="4" ShadowDepth="1" Direction="270" Opacity="0.28" Color="Black"/></Ellipse.Effect>
                              <Ellipse.RenderTransform><ScaleTransform x:Name="Grow" ScaleX="1" ScaleY="1"/></Ellipse.RenderTransform>
                            </Ellipse>
                          </Grid>
                          <ControlTemplate.Triggers>
                            <Trigger Property="IsDragging" Value="True">
                              <Setter TargetName="Knob" Property="RenderTransform"><Setter.Value><ScaleTransform ScaleX="1.12" ScaleY="1.12"/></Setter.Value></Setter>
                            </Trigger>
                          </ControlTemplate.Triggers>
                        </ControlTemplate>
                      </Thumb.Template>
                    </Thumb>
                  </Track.Thumb>
                </Track>
              </Grid>
            </ControlTemplate>
            """);
        made[dark] = t;
        return t;
    }
}
