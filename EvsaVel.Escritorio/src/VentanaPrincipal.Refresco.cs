/*
 * Shares one HTTP client across the window, and clears the busy flag before repainting the
 * buttons.
 */
using Avalonia.Controls;

namespace EvsaVel.Escritorio;

public partial class VentanaPrincipal : Window
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    private void Refrescar()
    {
        // The flag is cleared first because RefrescarBotones reads it to enable the buttons.
        _ocupado = false;
        RefrescarBotones();
    }
}
