using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using EvsaVel.Nucleo;
using EvsaVel.Nucleo.Modelo;
using System.Text.Json;
using Velopack;

namespace EvsaVel.Escritorio;

public partial class VentanaPrincipal : Window
{
    /// <summary>
    /// Private to this window, so its values never leak to other types.
    /// </summary>
    private enum Puesta { AlDia, Reiniciando, NoSePudo }
}
