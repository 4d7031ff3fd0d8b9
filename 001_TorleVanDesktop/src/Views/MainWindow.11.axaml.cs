/*
 * Builds parts of the main window's visual tree in code: secondary text blocks, a docked row that
 * pairs a dot list with a caption, and a tile panel. Each builder takes the service provider it is
 * given and returns a new control. Every data-bound property goes through CreateBinding. The
 * builders share no state, so they can run in any order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using TorleVan.Desktop.Controls;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_7
    {
            /// <summary>
            /// Wraps one property from XamlIlHelpers in a single-step compiled binding path. The
            /// INPC accessor re-reads the value when the source raises PropertyChanged. The result
            /// comes from resolving the extension against serviceProvider.
            /// </summary>
            private static CompiledBinding CreateBinding(IPropertyInfo property, System.IServiceProvider serviceProvider)
            {
                var extension = new CompiledBindingExtension(
                    new CompiledBindingPathBuilder()
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                            .Build());
                return extension.ProvideValue(serviceProvider);
            }

            public static object Build_18(System.IServiceProvider serviceProvider)
            {
                var __x = new TextBlock();
                __x.Classes.Add("secondary");
                __x.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bzj(), serviceProvider));
                // Thickness order is left, top, right, bottom, so this gives 12 on both sides;
                // Build_19 uses 16 on the right.
                __x.Margin = new Thickness(12, 0, 12, 0);
                __x.VerticalAlignment = VerticalAlignment.Center;
                // A long line ends in an ellipsis instead of wrapping or overflowing.
                __x.TextTrimming = TextTrimming.CharacterEllipsis;
                return __x;
            }

            public static object Build_19(System.IServiceProvider serviceProvider)
            {
                var __x = new TextBlock();
                __x.Classes.Add("secondary");
                __x.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bzl(), serviceProvider));
                __x.Margin = new Thickness(12, 0, 16, 0);
                __x.VerticalAlignment = VerticalAlignment.Center;
                __x.HorizontalAlignment = HorizontalAlignment.Right;
                return __x;
            }

            public static object Build_20(System.IServiceProvider serviceProvider)
            {
                var __x = new DockPanel();
                __x.Margin = new Thickness(12, 0, 12, 0);
                __x.Bind(Visual.IsVisibleProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bzn(), serviceProvider));

                var tagDots = new ItemsControl();
                __x.Children.Add(tagDots);
                // The dots dock left, so the caption, added last, fills the remaining width
                // because DockPanel's LastChildFill defaults to true.
                DockPanel.SetDock(tagDots, Dock.Left);
                tagDots.Classes.Add("tagDots");
                tagDots.Margin = new Thickness(0, 0, 6, 0);
                tagDots.Bind(ItemsControl.ItemsSourceProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.byq(), serviceProvider));
                tagDots.Bind(Visual.IsVisibleProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bys(), serviceProvider));

                var caption = new TextBlock();
                __x.Children.Add(caption);
                caption.Classes.Add("secondary");
                caption.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bzp(), serviceProvider));
                caption.VerticalAlignment = VerticalAlignment.Center;
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                // The tooltip binds the same bzp value, so text cut off by the ellipsis can still
                // be read in full.
                caption.Bind(ToolTip.TipProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bzp(), serviceProvider));
                return __x;
            }

            public static object Build_21(System.IServiceProvider serviceProvider)
            {
                var __x = new VirtualizingTilePanel();
                // The margin is set at Template priority, so a local value overrides it.
                __x.SetValue(Layoutable.MarginProperty, new Thickness(8, 8, 0, 8), BindingPriority.Template);
                return __x;
            }
    }
}
