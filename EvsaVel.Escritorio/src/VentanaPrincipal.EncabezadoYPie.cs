/*
 * Builds the main window's header and footer in code rather than markup, each as a static factory
 * that returns a detached control tree. Every changing value (icon, version badge, title, status
 * and footer text) is a `Binding` by property name. It has no explicit source, so it resolves
 * against the `DataContext` the controls inherit once placed in the window. The two shared brushes
 * keep the header and footer icon frames and light text consistent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
namespace EvsaVel.Escritorio;
public partial class VentanaPrincipal : Window
{
    /// <summary>
    /// Immutable brushes can be shared across many controls, so one static instance serves both
    /// icon frames.
    /// </summary>
    private static readonly IBrush FondoIcono = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1B222C));
    private static readonly IBrush TextoClaro = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFEDF1F7));

    private static Control CrearEncabezado()
    {
        // With "Auto,*,Auto" the brand and status columns take their natural width and the title
        // gets whatever remains. That leftover width is what lets the title's ellipsis trimming
        // take effect.
        var encabezado = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 9)
        };

        // A plain `Panel` layers its children in the same cell, so the badge added later draws
        // over the icon frame.
        var marca = new Panel
        {
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(marca, 0);

        // `ClipToBounds` together with `CornerRadius` crops the bound image to the rounded 32×32
        // frame.
        var marcoIcono = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(7),
            ClipToBounds = true,
            Background = FondoIcono
        };
        var icono = new Image { Width = 32, Height = 32 };
        icono.Bind(Image.SourceProperty, new Binding("IconoMarca"));
        marcoIcono.Child = icono;
        marca.Children.Add(marcoIcono);

        // A 17-pixel square with radius 9 (more than half of 17) renders as a circle. The negative
        // right and bottom margins push it about 5 and 4 pixels past the icon's bottom-right
        // corner.
        var badge = new Border
        {
            Width = 17,
            Height = 17,
            CornerRadius = new CornerRadius(9),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -5, -4)
        };
        badge.Bind(Border.BackgroundProperty, new Binding("ColorBadgeVersion"));
        var textoBadge = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF12161C)),
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        textoBadge.Bind(TextBlock.TextProperty, new Binding("TextoBadgeVersion"));
        badge.Child = textoBadge;
        marca.Children.Add(badge);

        encabezado.Children.Add(marca);

        var titulo = new TextBlock
        {
            Foreground = TextoClaro,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(titulo, 1);
        titulo.Bind(TextBlock.TextProperty, new Binding("TituloVentana"));
        encabezado.Children.Add(titulo);

        var estado = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF93A0B2)),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(estado, 2);
        estado.Bind(TextBlock.TextProperty, new Binding("TextoEstado"));
        encabezado.Children.Add(estado);

        return encabezado;
    }

    private static Control CrearPie()
    {
        var pie = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // This is a smaller 24-pixel version of the header's icon frame, with the same background
        // and binding.
        var marcoIcono = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(5),
            ClipToBounds = true,
            Background = FondoIcono,
            VerticalAlignment = VerticalAlignment.Center
        };
        var icono = new Image { Width = 24, Height = 24 };
        icono.Bind(Image.SourceProperty, new Binding("IconoMarca"));
        marcoIcono.Child = icono;
        pie.Children.Add(marcoIcono);

        var texto = new TextBlock
        {
            Foreground = TextoClaro,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        texto.Bind(TextBlock.TextProperty, new Binding("TextoPie"));
        pie.Children.Add(texto);

        // This dot is not bound to anything, so it is always shown with the same fixed colour.
        pie.Children.Add(new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF4ECB71)),
            VerticalAlignment = VerticalAlignment.Center
        });

        return pie;
    }
}
