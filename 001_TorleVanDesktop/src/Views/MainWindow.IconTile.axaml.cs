/*
 * Builds the visual tree for one icon tile in code and exposes it as a shared data template that
 * creates a fresh tile for each item. Every visual is driven by bindings to the item's data
 * context, so the tile holds no state of its own. The icon area stacks four candidate visuals in
 * one panel, and the bound visibility flags decide which are shown. Below it come either the name
 * or the rename box, then a row of tag dots.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TorleVan.Desktop.Controls;
using TorleVan.Desktop.Converters;

namespace TorleVan.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both template arguments are ignored. Each call builds a new tile whose bindings resolve
    /// against the data context Avalonia assigns to it.
    /// </summary>
    private static readonly IDataTemplate IconTileTemplate =
        new FuncDataTemplate<object>((_, _) => BuildIconTile());

    private static Control BuildIconTile()
    {
        var tile = new StackPanel
        {
            Width = 112,
            Spacing = 6
        };
        // The "hidden" style class is added while the bound IsHidden is true and removed when it
        // is false.
        tile.BindClass("hidden", new Binding("IsHidden"), null);
        tile.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));

        // Icon area: vector glyph, bordered thumbnail, plain image or shared icon.
        var iconArea = new Panel
        {
            Width = 96,
            Height = 96,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var glyph = new PathIcon
        {
            Width = 64,
            Height = 64
        };
        glyph.Bind(Visual.IsVisibleProperty, new Binding("ShowsTileGlyph"));
        // The geometry and its brush both come from the same Icon value, through two different
        // converters.
        glyph.Bind(PathIcon.DataProperty, new Binding("Icon") { Converter = IconConverters.ToGeometry });
        glyph.Bind(TemplatedControl.ForegroundProperty, new Binding("Icon") { Converter = IconConverters.ToBrush });
        iconArea.Children.Add(glyph);

        var thumbnailFrame = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 1 3 0 #40000000")
        };
        // The framed thumbnail shows only when HasThumbnail is true and HasOwnIcon is false. The
        // "!" in the path negates the bound value.
        thumbnailFrame.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("HasThumbnail"),
                new Binding("!HasOwnIcon")
            }
        });
        // Uniform stretch within 96 by 96 keeps the aspect ratio. A 200 by 100 source renders at
        // 96 by 48, and the centred border wraps that size.
        var thumbnail = new Image
        {
            Stretch = Stretch.Uniform,
            MaxWidth = 96,
            MaxHeight = 96
        };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail") { Converter = ImageConverters.FromBytes });
        thumbnailFrame.Child = thumbnail;
        iconArea.Children.Add(thumbnailFrame);

        var iconImage = new Image
        {
            Width = 80,
            Height = 80
        };
        iconImage.Bind(Visual.IsVisibleProperty, new Binding("HasOwnIcon"));
        // This binds the same Thumbnail as the framed thumbnail. Only the HasOwnIcon flag
        // decides which of the two displays it.
        iconImage.Bind(Image.SourceProperty, new Binding("Thumbnail") { Converter = ImageConverters.FromBytes });
        iconArea.Children.Add(iconImage);

        var sharedIcon = new Image
        {
            Width = 80,
            Height = 80
        };
        sharedIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowsTileTypeIcon"));
        // High-quality interpolation smooths the shared bitmap when it is scaled to 80 by 80.
        RenderOptions.SetBitmapInterpolationMode(sharedIcon, BitmapInterpolationMode.HighQuality);
        sharedIcon.Bind(Image.SourceProperty, new Binding("SystemIconLarge") { Converter = ImageConverters.FromSharedBytes });
        iconArea.Children.Add(sharedIcon);

        tile.Children.Add(iconArea);

        // Name area: an invisible two-line placeholder keeps every tile the same height.
        var nameArea = new Panel();

        // A panel sizes to its largest child, so this two-line text keeps the name area two lines
        // tall even for one-line names. Opacity 0 keeps it in the layout, unlike IsVisible false.
        // Hit testing is off so pointer input reaches the label or rename box.
        nameArea.Children.Add(new TextBlock
        {
            Text = "X\nX",
            FontSize = 12,
            Opacity = 0,
            IsHitTestVisible = false
        });

        var nameLabel = new TextBlock();
        nameLabel.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameLabel.FontSize = 12;
        nameLabel.VerticalAlignment = VerticalAlignment.Top;
        nameLabel.TextAlignment = TextAlignment.Center;
        nameLabel.TextWrapping = TextWrapping.Wrap;
        // Long names wrap to at most two lines, and any overflow is trimmed with an ellipsis.
        nameLabel.MaxLines = 2;
        nameLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        // The label and the rename box are bound to opposite values of IsRenaming, so only one of
        // them shows.
        nameLabel.Bind(Visual.IsVisibleProperty, new Binding("!IsRenaming"));
        nameArea.Children.Add(nameLabel);

        var renameBox = new RenameBox();
        renameBox.Bind(TextBox.TextProperty, new Binding("EditName"));
        // The rename box receives the length of its initial selection from the item through
        // NameStemLength.
        renameBox.Bind(RenameBox.InitialSelectionLengthProperty, new Binding("NameStemLength"));
        renameBox.Bind(Visual.IsVisibleProperty, new Binding("IsRenaming"));
        renameBox.FontSize = 12;
        renameBox.MinHeight = 24;
        renameBox.Padding = new Thickness(4, 2, 4, 2);
        renameBox.TextAlignment = TextAlignment.Center;
        renameBox.VerticalAlignment = VerticalAlignment.Top;
        nameArea.Children.Add(renameBox);

        tile.Children.Add(nameArea);

        // Tag dots.
        var tagArea = new Panel
        {
            Height = 8
        };
        // The tag area has a fixed height of 8, so a tile without tags is as tall as one with
        // tags. The negative top margin lifts the dots 2 pixels toward the name.
        var tagDots = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, 0, 0)
        };
        tagDots.Classes.Add("tagDots");
        tagDots.Bind(ItemsControl.ItemsSourceProperty, new Binding("TagColors"));
        tagDots.Bind(Visual.IsVisibleProperty, new Binding("HasColorTags"));
        tagArea.Children.Add(tagDots);

        tile.Children.Add(tagArea);

        return tile;
    }
}
