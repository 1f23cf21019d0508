/*
 * Builds the settings window's look and some of its pages. Several string constants hold XAML for
 * the sidebar tab chrome, the sidebar rows and the styles for choices and inputs. The plan tab
 * ties itself to the static Planning state: it is added to or removed from the tab control
 * whenever Planning.Changed fires, and it is selected whenever the window loads or is activated.
 * The General page's capture rows write each choice straight to Prefs, and they add the File
 * Explorer switch only when the package allows it. Static fields hold the single open window and
 * the melt frames and the well template that are built once.
 */
using System.IO;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace TormeTec.App;

/// The settings window: a sidebar of tabs beside the page of the one shown. Every preference control writes
/// through to Prefs on change.
internal sealed partial class SettingsWindow : Window
{
    /// The plan tab's title.
    public const string PlanTitle = "Plan";

    /// The one open settings window.
    static SettingsWindow? open;

    /// The brand's one-liner.
    public const string Tagline = "Ship 10× faster with your AI.";

    /// The mail address on the About tab, and the lines it goes under.
    public const string Address = "hello@mail.example";
    public const string OwnerLine = "© 2026 GalvaNo Inc. All rights reserved.";
    public const string TrademarkLine = "TormeTec™ and the TormeTec logo are trademarks of GalvaNo Inc.";

    /// The Help tab's contact block.
    public const string ContactLead = "A question, an idea, something broken? Write to us.";
    /// <summary>
    /// Paired with ContactLead as the Help tab's contact copy.
    /// </summary>
    public const string ContactThanks = "Thanks. We read every message.";

    // The window size: wide enough for the sidebar and the page.
    public const double WindowWidth = 840, WindowHeight = 640;

    /// The sidebar's width and the inset of its card from the window's edge.
    public const double SidebarWidth = 216, SidebarInset = 10;

    // ---------- the tabs: the tab control's own sidebar with the mark, the name and the tagline, and rows without
    // the boxed look of WPF's default tab items ----------

    /// The settings window's tab chrome: a rounded sidebar inset from the window's edge, the mark topped with the
    /// name and "Settings", the tagline at the bottom and the rows between them.
    const string Ns = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";
    /// <summary>
    /// The template has two columns: the sidebar card in the first, sized by SidebarWidth, and the
    /// selected tab's page in the second through the ContentPresenter bound to SelectedContent.
    /// Inside the card, the DockPanel docks the logo block at the top and the tagline at the
    /// bottom. The ScrollViewer must stay the last child, because LastChildFill gives it the space
    /// between them. Its StackPanel with IsItemsHost holds the TabItems. The tagline text comes
    /// from the TabControl's own Tag. The image is named PART_Butter so code can find it in the
    /// applied template.
    /// </summary>
    const string TabsXaml =
        "<ControlTemplate " + Ns + " TargetType=\"TabControl\">" +
        "  <Grid>\n" +
        "    <Grid.ColumnDefinitions><ColumnDefinition Width=\"@SW@\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions>\n" +
        "    <Border Grid.Column=\"0\" Margin=\"@IN@\" CornerRadius=\"18\" Background=\"@SIDEBAR@\" BorderBrush=\"@HAIR@\" BorderThickness=\"0.5\">\n" +
        "      <DockPanel Margin=\"5,0,5,12\" LastChildFill=\"True\">\n" +
        "        <StackPanel DockPanel.Dock=\"Top\" Margin=\"0,10,0,12\">\n" +
        "          <Image x:Name=\"PART_Butter\" Height=\"112\" Stretch=\"Uniform\" HorizontalAlignment=\"Center\" Cursor=\"Hand\" ToolTip=\"Click to melt\"/>\n" +
        "          <TextBlock Text=\"@NAME@\" FontSize=\"16\" FontWeight=\"Bold\" Foreground=\"@INK@\" HorizontalAlignment=\"Center\"/>\n" +
        "          <TextBlock Text=\"Settings\" FontSize=\"12\" Foreground=\"@INK2@\" HorizontalAlignment=\"Center\" Margin=\"0,1,0,0\"/>\n" +
        "        </StackPanel>\n" +
        "        <TextBlock DockPanel.Dock=\"Bottom\" Text=\"{Binding Tag, RelativeSource={RelativeSource TemplatedParent}}\" FontSize=\"11.5\"\n" +
        "                   Foreground=\"@CHEVRON@\" TextWrapping=\"Wrap\" Margin=\"8,8,8,0\"/>\n" +
        "        <ScrollViewer VerticalScrollBarVisibility=\"Auto\" HorizontalScrollBarVisibility=\"Disabled\">\n" +
        "          <!-- Room inside the list for a row's whole focus ring, 2 clear of its plate (Robin, 2026-11-30: cut off left and right). -->\n" +
        "          <StackPanel IsItemsHost=\"True\" Margin=\"5,4,5,4\"/>\n" +
        "        </ScrollViewer>\n" +
        "      </DockPanel>\n" +
        "    </Border>\n" +
        "    <ContentPresenter Grid.Column=\"1\" ContentSource=\"SelectedContent\"/>\n" +
        "  </Grid>\n" +
        "</ControlTemplate>";

    /// One row of that sidebar: a glyph at the left, a medium title, a rounded plate when hovered or selected.
    const string RowXaml =
        "<Style " + Ns + " TargetType=\"TabItem\">" +
        "  <Setter Property=\"FocusVisualStyle\"><Setter.Value><Style>" +
        "<Setter Property=\"Control.Template\"><Setter.Value><ControlTemplate>" +
        "<Border Margin=\"-4,-3\" CornerRadius=\"13\" BorderBrush=\"@ACCENT@\" BorderThickness=\"2\" Opacity=\"0.7\" SnapsToDevicePixels=\"True\"/>" +
        "</ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter>\n" +
        "  <Setter Property=\"Template\">\n" +
        "    <Setter.Value>\n" +
        "      <ControlTemplate TargetType=\"TabItem\">\n" +
        "        <Border x:Name=\"Bd\" Height=\"34\" CornerRadius=\"10\" Padding=\"8,0\" Margin=\"0,1\" Background=\"Transparent\" BorderBrush=\"Transparent\" BorderThickness=\"0.5\">\n" +
        "          <StackPanel Orientation=\"Horizontal\" VerticalAlignment=\"Center\">\n" +
        "            <TextBlock x:Name=\"Glyph\" Text=\"{Binding Tag, RelativeSource={RelativeSource TemplatedParent}}\" Width=\"22\" FontSize=\"14\"\n" +
        "                       FontFamily=\"Segoe Fluent Icons, Segoe MDL2 Assets\" Foreground=\"@ROWINK@\" VerticalAlignment=\"Center\" TextAlignment=\"Center\"/>\n" +
        "            <TextBlock x:Name=\"Title\" Text=\"{Binding Header, RelativeSource={RelativeSource TemplatedParent}}\" FontSize=\"13.5\" FontWeight=\"Medium\"\n" +
        "                       Foreground=\"@ROWINK@\" Margin=\"9,0,0,0\" VerticalAlignment=\"Center\"/>\n" +
        "          </StackPanel>\n" +
        "        </Border>\n" +
        "        <ControlTemplate.Triggers>\n" +
        "          <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@HOVER@\"/></Trigger>\n" +
        "          <Trigger Property=\"IsSelected\" Value=\"True\">\n" +
        "            <Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@PICKED@\"/>\n" +
        "            <Setter TargetName=\"Bd\" Property=\"BorderBrush\" Value=\"@PICKEDSTROKE@\"/>\n" +
        "            <Setter TargetName=\"Glyph\" Property=\"Foreground\" Value=\"@INK@\"/>\n" +
        "            <Setter TargetName=\"Title\" Property=\"Foreground\" Value=\"@INK@\"/>\n" +
        "          </Trigger>\n" +
        "        </ControlTemplate.Triggers>\n" +
        "      </ControlTemplate>\n    </Setter.Value>\n  </Setter>\n</Style>";

    // The Choices group: the segmented style for the two- and three-way groups, the two halves of a stepper, and a toggle.
    const string ChoicesXaml =
        "          <Style x:Key=\"Segment\" TargetType=\"RadioButton\">\n" +
        "            <Setter Property=\"Foreground\" Value=\"@INK@\"/><Setter Property=\"FontSize\" Value=\"13\"/><Setter Property=\"FontWeight\" Value=\"Medium\"/>\n" +
        "            <Setter Property=\"Padding\" Value=\"14,4\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>\n" +
        "            <Setter Property=\"FocusVisualStyle\"><Setter.Value><Style><Setter Property=\"Control.Template\"><Setter.Value><ControlTemplate><Border Margin=\"-4\" CornerRadius=\"10\" BorderBrush=\"@ACCENT@\" BorderThickness=\"2\" Opacity=\"0.7\" SnapsToDevicePixels=\"True\"/></ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter>\n" +
        "            <Setter Property=\"Template\">\n" +
        "              <Setter.Value>\n" +
        "                <ControlTemplate TargetType=\"RadioButton\">\n" +
        "                  <Border x:Name=\"Bd\" CornerRadius=\"6\" Background=\"Transparent\" BorderBrush=\"Transparent\" BorderThickness=\"0.5\" Padding=\"{TemplateBinding Padding}\" SnapsToDevicePixels=\"True\">\n" +
        "                    <ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/>\n" +
        "                  </Border>\n" +
        "                  <ControlTemplate.Triggers>\n" +
        "                    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@HOVER@\"/></Trigger>\n" +
        "                    <Trigger Property=\"IsChecked\" Value=\"True\">\n" +
        "                      <Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@THUMB@\"/><Setter TargetName=\"Bd\" Property=\"BorderBrush\" Value=\"@HAIR@\"/>\n" +
        "                      <Setter TargetName=\"Bd\" Property=\"Effect\"><Setter.Value><DropShadowEffect BlurRadius=\"3\" ShadowDepth=\"1\" Direction=\"270\" Opacity=\"0.18\"/></Setter.Value></Setter>\n" +
        "                    </Trigger>\n" +
        "                    <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger>\n" +
        "                  </ControlTemplate.Triggers>\n" +
        "                </ControlTemplate>\n" +
        "              </Setter.Value>\n" +
        "            </Setter>\n" +
        "          </Style>\n" +
        "          <Style x:Key=\"StepperHalf\" TargetType=\"RepeatButton\">\n" +
        "            <Setter Property=\"Foreground\" Value=\"@INK@\"/><Setter Property=\"Cursor\" Value=\"Hand\"/><Setter Property=\"Focusable\" Value=\"False\"/>\n" +
        "            <Setter Property=\"Delay\" Value=\"400\"/><Setter Property=\"Interval\" Value=\"70\"/>\n" +
        "            <Setter Property=\"Template\">\n" +
        "              <Setter.Value>\n" +
        "                <ControlTemplate TargetType=\"RepeatButton\">\n" +
        "                  <Border x:Name=\"Bd\" Background=\"Transparent\" Width=\"20\" Height=\"13\">\n" +
        "                    <ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/>\n" +
        "                  </Border>\n" +
        "                  <ControlTemplate.Triggers>\n" +
        "                    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@HOVER@\"/></Trigger>\n" +
        "                    <Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@BUTTONHOT@\"/></Trigger>\n" +
        "                    <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.3\"/></Trigger>\n" +
        "                  </ControlTemplate.Triggers>\n" +
        "                </ControlTemplate>\n" +
        "              </Setter.Value>\n" +
        "            </Setter>\n" +
        "          </Style>\n" +
        "          <Style x:Key=\"Toggle\" TargetType=\"ToggleButton\">\n" +
        "            <Setter Property=\"Foreground\" Value=\"@INK2@\"/><Setter Property=\"FontSize\" Value=\"11\"/><Setter Property=\"FontWeight\" Value=\"Medium\"/>\n" +
        "            <Setter Property=\"Padding\" Value=\"8,3\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>\n" +
        "            <Setter Property=\"FocusVisualStyle\"><Setter.Value><Style><Setter Property=\"Control.Template\"><Setter.Value><ControlTemplate><Border Margin=\"-4\" CornerRadius=\"13\" BorderBrush=\"@ACCENT@\" BorderThickness=\"2\" Opacity=\"0.7\" SnapsToDevicePixels=\"True\"/></ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter>\n" +
        "            <Setter Property=\"Template\">\n" +
        "              <Setter.Value>\n" +
        "                <ControlTemplate TargetType=\"ToggleButton\">\n" +
        "                  <Border x:Name=\"Bd\" CornerRadius=\"10\" Background=\"@BUTTON@\" BorderBrush=\"@HAIR@\" BorderThickness=\"0.5\" Padding=\"{TemplateBinding Padding}\" SnapsToDevicePixels=\"True\">\n" +
        "                    <ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/>\n" +
        "                  </Border>\n" +
        "                  <ControlTemplate.Triggers>\n" +
        "                    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@BUTTONHOT@\"/></Trigger>\n" +
        "                    <Trigger Property=\"IsChecked\" Value=\"True\">\n" +
        "                      <Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@ACCENTSOFT@\"/><Setter TargetName=\"Bd\" Property=\"BorderBrush\" Value=\"@ACCENTEDGE@\"/>\n" +
        "                      <Setter Property=\"Foreground\" Value=\"@ACCENT@\"/>\n" +
        "                    </Trigger>\n" +
        "                    <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger>\n" +
        "                  </ControlTemplate.Triggers>\n" +
        "                </ControlTemplate>\n" +
        "              </Setter.Value>\n" +
        "            </Setter>\n" +
        "          </Style>";

    // The Inputs group: the check box, radio button, pop-up button and text box styles.
    const string InputsXaml =
        "          <!-- The Mac's controls, not WPF's 2006 ones (Nov 27: \"win ... feels a bit more sloppy\"): a rounded check box with\n" +
        "               the accent fill and a white tick, a round radio with the accent ring and a white dot, and a pop-up button\n" +
        "               (rounded, a hairline, the chevron at the right) whose menu is a rounded card with a shadow. -->\n" +
        "          <Style TargetType=\"CheckBox\">\n" +
        "            <Setter Property=\"Foreground\" Value=\"@INK@\"/>\n" +
        "            <Setter Property=\"FocusVisualStyle\"><Setter.Value><Style><Setter Property=\"Control.Template\"><Setter.Value><ControlTemplate><Border Margin=\"-4\" CornerRadius=\"7\" BorderBrush=\"@ACCENT@\" BorderThickness=\"2\" Opacity=\"0.7\" SnapsToDevicePixels=\"True\"/></ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter><Setter Property=\"FontSize\" Value=\"13.5\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>\n" +
        "            <Setter Property=\"Template\">\n" +
        "              <Setter.Value>\n" +
        "                <ControlTemplate TargetType=\"CheckBox\">\n" +
        "                  <StackPanel Orientation=\"Horizontal\" Background=\"Transparent\">\n" +
        "                    <Border x:Name=\"Box\" Width=\"16\" Height=\"16\" CornerRadius=\"4\" Background=\"@CARD@\" BorderBrush=\"@CHEVRON@\" BorderThickness=\"1\" VerticalAlignment=\"Top\" Margin=\"0,2,8,0\">\n" +
        "                      <TextBlock x:Name=\"Tick\" Text=\"&#xE73E;\" FontFamily=\"Segoe Fluent Icons, Segoe MDL2 Assets\" FontSize=\"10\" Foreground=\"#FFFFFFFF\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" Visibility=\"Collapsed\"/>\n" +
        "                    </Border>\n" +
        "                    <ContentPresenter VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/>\n" +
        "                  </StackPanel>\n" +
        "                  <ControlTemplate.Triggers>\n" +
        "                    <Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"Box\" Property=\"Background\" Value=\"@ACCENT@\"/><Setter TargetName=\"Box\" Property=\"BorderBrush\" Value=\"@ACCENT@\"/><Setter TargetName=\"Tick\" Property=\"Visibility\" Value=\"Visible\"/></Trigger>\n" +
        "                    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Box\" Property=\"BorderBrush\" Value=\"@ACCENT@\"/></Trigger>\n" +
        "                    <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger>\n" +
        "                  </ControlTemplate.Triggers>\n" +
        "                </ControlTemplate>\n" +
        "              </Setter.Value>\n" +
        "            </Setter>\n" +
        "          </Style>\n" +
        "          <Style TargetType=\"RadioButton\">\n" +
        "            <Setter Property=\"Foreground\" Value=\"@INK@\"/>\n" +
        "            <Setter Property=\"FocusVisualStyle\"><Setter.Value><Style><Setter Property=\"Control.Template\"><Setter.Value><ControlTemplate><Border Margin=\"-4\" CornerRadius=\"11\" BorderBrush=\"@ACCENT@\" BorderThickness=\"2\" Opacity=\"0.7\" SnapsToDevicePixels=\"True\"/></ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter><Setter Property=\"FontSize\" Value=\"13.5\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>\n" +
        "            <Setter Property=\"Template\">\n" +
        "              <Setter.Value>\n" +
        "                <ControlTemplate TargetType=\"RadioButton\">\n" +
        "                  <StackPanel Orientation=\"Horizontal\" Background=\"Transparent\">\n" +
        "                    <Grid Width=\"16\" Height=\"16\" VerticalAlignment=\"Center\" Margin=\"0,0,8,0\">\n" +
        "                      <Ellipse x:Name=\"Ring\" Fill=\"@CARD@\" Stroke=\"@CHEVRON@\" StrokeThickness=\"1\"/>\n" +
        "                      <Ellipse x:Name=\"Dot\" Width=\"6\" Height=\"6\" Fill=\"#FFFFFFFF\" Visibility=\"Collapsed\"/>\n" +
        "                    </Grid>\n" +
        "                    <ContentPresenter VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/>\n" +
        "                  </StackPanel>\n" +
        "                  <ControlTemplate.Triggers>\n" +
        "                    <Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"Ring\" Property=\"Fill\" Value=\"@ACCENT@\"/><Setter TargetName=\"Ring\" Property=\"Stroke\" Value=\"@ACCENT@\"/><Setter TargetName=\"Dot\" Property=\"Visibility\" Value=\"Visible\"/></Trigger>\n" +
        "                    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Ring\" Property=\"Stroke\" Value=\"@ACCENT@\"/></Trigger>\n" +
        "                    <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger>\n" +
        "                  </ControlTemplate.Triggers>\n" +
        "                </ControlTemplate>\n" +
        "              </Setter.Value>\n" +
        "            </Setter>\n" +
        "          </Style>\n" +
        "          <Style TargetType=\"ComboBoxItem\">\n" +
        "            <Setter Property=\"Foreground\" Value=\"@INK@\"/><Setter Property=\"Padding\" Value=\"10,6\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>\n" +
        "            <Setter Property=\"Template\">\n" +
        "              <Setter.Value>\n" +
        "                <ControlTemplate TargetType=\"ComboBoxItem\">\n" +
        "                  <Border x:Name=\"Bd\" CornerRadius=\"6\" Padding=\"{TemplateBinding Padding}\" Background=\"Transparent\" Margin=\"4,1\">\n" +
        "                    <ContentPresenter/>\n" +
        "                  </Border>\n" +
        "                  <ControlTemplate.Triggers>\n" +
        "                    <Trigger Property=\"IsHighlighted\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"@ACCENT@\"/><Setter Property=\"Foreground\" Value=\"#FFFFFFFF\"/></Trigger>\n" +
        "                  </ControlTemplate.Triggers>\n" +
        "                </ControlTemplate>\n" +
        "              </Setter.Value>\n" +
        "            </Setter>\n" +
        "          </Style>\n" +
        "          <Style TargetType=\"ComboBox\">\n" +
        "            <Setter Property=\"Foreground\" Value=\"@INK@\"/>\n" +
        "            <Setter Property=\"FocusVisualStyle\"><Setter.Value><Style><Setter Property=\"Control.Template\"><Setter.Value><ControlTemplate><Border Margin=\"-4\" CornerRadius=\"10\" BorderBrush=\"@ACCENT@\" BorderThickness=\"2\" Opacity=\"0.7\" SnapsToDevicePixels=\"True\"/></ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter><Setter Property=\"FontSize\" Value=\"13\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>\n" +
        "            <Setter Property=\"Template\">\n" +
        "              <Setter.Value>\n" +
        "                <ControlTemplate TargetType=\"ComboBox\">\n" +
        "                  <Grid>\n" +
        "                    <ToggleButton x:Name=\"Toggle\" Focusable=\"False\" ClickMode=\"Press\" IsChecked=\"{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}\">\n" +
        "                      <ToggleButton.Template>\n" +
        "                        <ControlTemplate TargetType=\"ToggleButton\">\n" +
        "                          <Border x:Name=\"Bd\" CornerRadius=\"7\" Background=\"@CARD@\" BorderBrush=\"@HAIR@\" BorderThickness=\"1\" Padding=\"10,0,8,0\" MinHeight=\"30\">\n" +
        "                            <TextBlock Text=\"&#xE70D;\" FontFamily=\"Segoe Fluent Icons, Segoe MDL2 Assets\" FontSize=\"10\" Foreground=\"@CHEVRON@\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\"/>\n" +
        "                          </Border>\n" +
        "                          <ControlTemplate.Triggers>\n" +
        "                            <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"BorderBrush\" Value=\"@CHEVRON@\"/></Trigger>\n" +
        "                          </ControlTemplate.Triggers>\n" +
        "                        </ControlTemplate>\n" +
        "                      </ToggleButton.Template>\n" +
        "                    </ToggleButton>\n" +
        "                    <ContentPresenter IsHitTestVisible=\"False\" Margin=\"11,6,28,6\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Left\"\n" +
        "                                      Content=\"{TemplateBinding SelectionBoxItem}\" ContentTemplate=\"{TemplateBinding SelectionBoxItemTemplate}\"/>\n" +
        "                    <Popup x:Name=\"PART_Popup\" Placement=\"Bottom\" VerticalOffset=\"4\" AllowsTransparency=\"True\" Focusable=\"False\" PopupAnimation=\"Fade\"\n" +
        "                           IsOpen=\"{TemplateBinding IsDropDownOpen}\">\n" +
        // The menu card: 10 corner, 6 inset, 4 vertical padding.
        "                      <Border CornerRadius=\"10\" Background=\"@CARD@\" BorderBrush=\"@HAIR@\" BorderThickness=\"1\" Padding=\"0,4\" Margin=\"6,0,6,10\"\n" +
        "                              MinWidth=\"{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}\" MaxHeight=\"{TemplateBinding MaxDropDownHeight}\">\n" +
        "                        <Border.Effect><DropShadowEffect BlurRadius=\"14\" ShadowDepth=\"3\" Direction=\"270\" Opacity=\"0.18\"/></Border.Effect>\n" +
        "                        <ScrollViewer VerticalScrollBarVisibility=\"Auto\"><ItemsPresenter KeyboardNavigation.DirectionalNavigation=\"Contained\"/></ScrollViewer>\n" +
        "                      </Border>\n" +
        "                    </Popup>\n" +
        "                  </Grid>\n" +
        "                  <ControlTemplate.Triggers>\n" +
        "                    <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger>\n" +
        "                  </ControlTemplate.Triggers>\n" +
        "                </ControlTemplate>\n" +
        "              </Setter.Value>\n" +
        "            </Setter>\n" +
        "          </Style>\n" +
        "          <Style TargetType=\"TextBox\">\n" +
        "            <Setter Property=\"Background\" Value=\"@CARD@\"/><Setter Property=\"Foreground\" Value=\"@INK@\"/>\n" +
        "            <Setter Property=\"BorderBrush\" Value=\"@HAIR@\"/><Setter Property=\"CaretBrush\" Value=\"@INK@\"/>\n" +
        "            <Setter Property=\"Template\">\n" +
        "              <Setter.Value>\n" +
        "                <ControlTemplate TargetType=\"TextBox\">\n" +
        "                  <Border x:Name=\"Bd\" CornerRadius=\"8\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\"\n" +
        "                          BorderThickness=\"{TemplateBinding BorderThickness}\" Padding=\"{TemplateBinding Padding}\">\n" +
        "                    <ScrollViewer x:Name=\"PART_ContentHost\" Focusable=\"False\" HorizontalScrollBarVisibility=\"Hidden\" VerticalScrollBarVisibility=\"Hidden\"/>\n" +
        "                  </Border>\n" +
        "                  <ControlTemplate.Triggers>\n" +
        "                    <Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"BorderBrush\" Value=\"@ACCENT@\"/></Trigger>\n" +
        "                    <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.5\"/></Trigger>\n" +
        "                  </ControlTemplate.Triggers>\n" +
        "                </ControlTemplate>\n" +
        "              </Setter.Value>\n" +
        "            </Setter>\n" +
        "          </Style>";

    /// The frames of the logo's melt, loaded once.
    static BitmapSource[]? butterStages;

    /// How many of those frames the sidebar's melt walks.
    internal const int SidebarStages = 7;
    /// The well card's template, made once.
    static ControlTemplate? wellTemplate;

    /// The plan tab: its page hosts the plan pane, and the tab is in the sidebar only while a plan is up.
    void PlanTab(TabControl tabs)
    {
        // The host is neither focusable nor a tab stop, so the Tab key passes through this wrapper
        // into the pane's own controls instead of stopping on an empty control first.
        ContentControl host = new() { Focusable = false, IsTabStop = false };
        // The page sits in a vertical ScrollViewer, so a plan taller than the window scrolls
        // instead of being clipped. The header text is PlanTitle, which PlanForTest matches on.
        TabItem tab = new TabItem { Header = PlanTitle, Content = new ScrollViewer { Content = host, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        // The pane is built once per window, whether or not the tab is listed yet. Its root is
        // then reused each time the tab comes and goes.
        Plans.PlanPane pane = new Plans.PlanPane(true, true);
        host.Content = pane.Root;
        // At construction the tab is listed only if a plan is already up. Otherwise
        // OnPlanningChanged adds it later.
        if (TormeTec.App.Plans.Planning.Visible) tabs.Items.Add(tab);

        // The tab follows the plan: added when one comes up, removed when it goes.
        void OnPlanningChanged() => tabs.Dispatcher.Invoke(() =>
        {
            // Running through Dispatcher.Invoke keeps every change to tabs.Items on the tab
            // control's thread, whatever thread raises Changed. This guard returns when the tab's
            // presence already matches Visible. That makes repeated Changed events harmless and
            // keeps the same TabItem from being added twice or removed when absent.
            if (tabs.Items.Contains(tab) == TormeTec.App.Plans.Planning.Visible) return;
            // Removing the tab while it is selected leaves the tab control to pick another
            // selection. Adding it back puts it at the end of the sidebar, after the other rows.
            if (TormeTec.App.Plans.Planning.Visible) tabs.Items.Add(tab); else tabs.Items.Remove(tab);
        });

        // Selects the plan tab when it is shown.
        void RevealTab()
        {
            // When the plan tab is not listed, the current selection is left as it is.
            if (tabs.Items.Contains(tab)) tabs.SelectedItem = tab;
        }

        // Planning.Changed is a static event, so it would keep this window and its tabs reachable
        // for as long as the event lives.
        TormeTec.App.Plans.Planning.Changed += OnPlanningChanged;
        // Unsubscribing on Closed releases that hold, and it stops a closed window's tab control
        // from reacting to later plan changes.
        Closed += (_, _) => TormeTec.App.Plans.Planning.Changed -= OnPlanningChanged;
        // SelectionChanged is a routed event, so selection changes from list-like controls inside
        // a page also reach this handler. Start therefore runs on every such change while the plan
        // tab is selected, not only when the tab is first picked.
        tabs.SelectionChanged += (_, _) => { if (tab.IsSelected) pane.Start(); };
        // Each time the window comes to the front, the plan tab is selected again if it is listed.
        // That overrides whichever tab the user left open.
        Activated += (_, _) => RevealTab();
        // Loaded covers the first showing. Activated then covers every later return to the window.
        Loaded += (_, _) => RevealTab();
    }

    /// For tests: a plan pane's root, and whether a fresh window lists the plan tab.
    internal static (FrameworkElement, bool) PlanForTest()
    {
        // The window is constructed but never shown, so the check sees only the tab list that the
        // constructor builds.
        SettingsWindow window = new SettingsWindow();
        // The cast assumes the window's Content is the TabControl itself. The test reads true only
        // if some TabItem's header is the exact string PlanTitle, which happens when Planning was
        // visible during construction.
        bool listed = ((TabControl)window.Content).Items.OfType<TabItem>().Any(item => item.Header as string == PlanTitle);
        // A separate pane is built for the returned root, with its second argument false. It is
        // not the pane inside the window's plan tab.
        Plans.PlanPane pane = new Plans.PlanPane(true, false);
        // The window is closed before returning, so only the new pane's root and the listed flag
        // leave this method.
        window.Close();
        return (pane.Root, listed);
    }

    /// <summary>
    /// It is static, so one value serves every settings window.
    /// </summary>
    public static TormeTec.App.Capture.HotKeys HotKeyCenter { get; set; }

    /// The General page's capture rows: the shot sound and the File Explorer entry.
    static void CaptureGeneral(StackPanel page)
    {
        // The open-after rows go in first, so they appear above the sound choice on the page.
        OpenAfterGeneral(page);
        // The top margin of 14 sets the sound block apart from the rows above it.
        page.Children.Add(new TextBlock { Text = "Sound when you take a shot", Margin = new Thickness(0, 14, 0, 4) });
        StackPanel sounds = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
        // One radio button is made for each kind, in the order CaptureSound.All gives them.
        foreach (TormeTec.App.Capture.CaptureSound.Kind kind in TormeTec.App.Capture.CaptureSound.All)
        {
            // IsChecked is set in the initializer, before the Checked handler is attached.
            // Building the page therefore neither saves a choice nor plays a sound. The shared
            // GroupName makes the buttons exclusive, so checking one unchecks the others.
            RadioButton choice = new RadioButton
            {
                Content = TormeTec.App.Capture.CaptureSound.Name(kind),
                GroupName = "captureSound",
                IsChecked = Prefs.CaptureSoundKind == kind,
                Margin = new Thickness(0, 0, 18, 0),
            };
            // Checked fires only when a button becomes checked. Clicking the already-checked kind
            // again neither saves nor plays anything.
            choice.Checked += (_, _) =>
            {
                // The choice is saved first, then played as a preview. The foreach variable is
                // fresh on each pass, so each handler keeps its own kind.
                Prefs.CaptureSoundKind = kind;
                TormeTec.App.Capture.CaptureSound.Play(kind);
            };
            // The row is horizontal with an 18 right margin on each button, so the kinds sit side
            // by side.
            sounds.Children.Add(choice);
        }
        // The row is added only after the loop has filled it, so the buttons appear together below
        // the heading.
        page.Children.Add(sounds);
        page.Children.Add(Note("A soft pop, a camera shutter, or nothing."));
        // The switch appears only when the package plan writes the shell entry. Otherwise this
        // block adds nothing, and the explanatory note below is still added.
        if (Packaged.Plan.WritesShellEntry)
        {
            // Switch receives the label, the entry's current state from IsOn and a callback that
            // is given the new on or off value.
            page.Children.Add(Switch("Show “Open with TormeTec™” for pictures in File Explorer", TormeTec.App.Capture.ShellEntry.IsOn, on =>
            {
                try
                {
                    // The second argument is passed as null.
                    TormeTec.App.Capture.ShellEntry.Set(on, null);
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is SecurityException || e is IOException)
                {
                    // Only access, security and I/O failures are caught here. Each is logged with
                    // its message, and the page carries on. Any other exception type passes out of
                    // the callback.
                    AppLog.Write("File Explorer entry: " + e.Message);
                }
            }));
        }
        // This note is added in every case, whether or not the switch above was shown.
        page.Children.Add(Note("Right-click a picture (on Windows 11, Show more options) to mark it up. TormeTec™ is also in its Open with list."));
    }
}
