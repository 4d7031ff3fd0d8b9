/*
 * Builds, in code rather than markup, the visual row used to show one location item, with every
 * binding resolved against the item that becomes the row's DataContext. A three-column grid holds
 * an icon, the trimmed name, and a right column shared by a cloud warning icon and an eject
 * button. Eject reaches its command through the enclosing TreeView's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TorleVan.Desktop.Controls;
using TorleVan.Desktop.Converters;

#nullable disable
namespace TorleVan.Desktop.Views;

public partial class MainWindow : Window
{
  /// <summary>
  /// Each call returns a new, independent control tree, so it can be used once per row.
  /// </summary>
  private Control BuildLocationItem()
  {
    Grid grid = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
    };
    // Toggling the "missing" class on the grid lets styles restyle the whole row when IsMissing is
    // true.
    grid.BindClass("missing", new Binding("IsMissing"), null);
    grid.Bind(ToolTip.TipProperty, new Binding("FavoriteTip"));

    PathIcon icon = new PathIcon
    {
      Width = 16.0,
      Height = 16.0,
      Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
    };
    grid.Children.Add(icon);
    // The "!" prefix negates IsPlaceholder, so placeholders show no icon.
    icon.Bind(Visual.IsVisibleProperty, new Binding("!IsPlaceholder"));
    icon.Bind(PathIcon.DataProperty, new Binding("Icon") { Converter = IconConverters.ToGeometry });
    icon.Bind(TemplatedControl.ForegroundProperty, new Binding("Icon") { Converter = IconConverters.ToBrush });

    TextBlock name = new TextBlock();
    grid.Children.Add(name);
    Grid.SetColumn(name, 1);
    name.Bind(TextBlock.TextProperty, new Binding("Name"));
    name.FontSize = 13.0;
    name.VerticalAlignment = VerticalAlignment.Center;
    name.TextTrimming = TextTrimming.CharacterEllipsis;
    name.BindClass("secondary", new Binding("IsPlaceholder"), null);

    PathIcon cloudOff = new PathIcon
    {
      Width = 13.0,
      Height = 13.0,
      Margin = new Thickness(6.0, 0.0, 2.0, 0.0)
    };
    grid.Children.Add(cloudOff);
    // The cloud warning and the eject button both occupy column 2 and overlap, so their IsVisible
    // bindings decide which appears.
    Grid.SetColumn(cloudOff, 2);
    cloudOff.Data = this.FindResource("Icon.CloudOff") as Geometry;
    cloudOff.Bind(TemplatedControl.ForegroundProperty, cloudOff.GetResourceObservable("ErrorTextBrush"));
    // FallbackValue keeps the warning hidden when Cloud is null, instead of an unresolved
    // binding leaving it visible.
    cloudOff.Bind(Visual.IsVisibleProperty, new Binding("Cloud.IsNotConnected") { FallbackValue = false });
    cloudOff.Bind(ToolTip.TipProperty, new Binding("Cloud.WarningText"));

    Button eject = new Button();
    grid.Children.Add(eject);
    Grid.SetColumn(eject, 2);
    eject.Classes.Add("eject");
    eject.Bind(Visual.IsVisibleProperty, new Binding("IsEjectable"));
    // The command comes from the TreeView's DataContext, not the item, and stays null when no
    // TreeView ancestor exists.
    eject.Bind(Button.CommandProperty, new Binding("DataContext.EjectCommand")
    {
      RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TreeView) },
      FallbackValue = null
    });
    // A path-less binding passes the row's own item as the eject parameter.
    eject.Bind(Button.CommandParameterProperty, new Binding());
    ToolTip.SetTip(eject, PlatformUi.EjectTip);

    StrokeIcon ejectIcon = new StrokeIcon();
    eject.Content = ejectIcon;
    ejectIcon.SetValue(StrokeIcon.DataProperty, this.FindResource("Stroke.Eject"));

    return grid;
  }
}
