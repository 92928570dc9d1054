/*
 * Adds a private three-value enum to the main window's partial class.
 */
using Avalonia.Controls;

namespace EvsaVel.Escritorio;

public partial class VentanaPrincipal : Window
{
    private enum Puesta { AlDia, Reiniciando, NoSePudo }
}
