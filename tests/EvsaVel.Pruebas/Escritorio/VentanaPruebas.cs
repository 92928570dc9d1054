/*
 * Checks that the main window opens with the saved settings when neither the pack nor the server
 * can be reached. The constructor points both URLs at a free local port with nothing listening and
 * XDG_DATA_HOME at a temporary folder. Dispose clears those three variables and deletes the
 * folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using EvsaVel.Escritorio;
using EvsaVel.Nucleo.Ajustes;

namespace EvsaVel.Pruebas.Escritorio;

public sealed class VentanaPruebas : IDisposable
{
    private readonly CarpetaTemporal _t = new();

    public VentanaPruebas()
    {
        // Nada escucha en ese puerto: la ventana abre sin pack ni servidor y sin salir de este equipo.
        string nadie = $"http://127.0.0.1:{ServidorPrueba.PuertoLibre()}/";
        Environment.SetEnvironmentVariable("EVSAVEL_ORIGEN", nadie + "pack/");
        Environment.SetEnvironmentVariable("EVSAVEL_CABEZAS", nadie);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _t["datos"]);
    }

    [AvaloniaFact]
    public void AbreConLosAjustesGuardados()
    {
        // Saved before the window opens, so that the window starts from these values.
        new AjustesLocales { MemoriaMiB = 5120, CarpetaJuego = _t["juego"], Perfil = "admin" }.Guardar();

        var ventana = new VentanaPrincipal();
        ventana.Show();

        Assert.Equal(5120, ventana.FindControl<Slider>("DeslizadorMemoria")!.Value);
        Assert.Equal("5120 MB", ventana.FindControl<TextBlock>("EtiquetaMemoria")!.Text);
        Assert.Equal(_t["juego"], ventana.FindControl<TextBox>("CampoCarpeta")!.Text);
        // The admin profile is index 1 in the profile selector, and it is shown as "Admin".
        Assert.Equal(1, ventana.FindControl<ComboBox>("SelectorPerfil")!.SelectedIndex);
        Assert.Equal("Admin", ventana.FindControl<TextBlock>("TextoPerfil")!.Text);
        ventana.Close();
    }

    public void Dispose()
    {
        foreach (string variable in new[] { "EVSAVEL_ORIGEN", "EVSAVEL_CABEZAS", "XDG_DATA_HOME" })
            Environment.SetEnvironmentVariable(variable, null);
        _t.Dispose();
    }
}
