using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using EvsaVel.Escritorio;
using EvsaVel.Nucleo.Ajustes;

namespace EvsaVel.Pruebas.Escritorio;

public sealed class VentanaPruebas : IDisposable
{
    private readonly CarpetaTemporal _t = new();

    public VentanaPruebas() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _t["datos"]);

    [AvaloniaFact]
    public void AbreConLosAjustesGuardados()
    {
        new AjustesLocales { MemoriaMiB = 5120, CarpetaJuego = _t["juego"], Perfil = "admin" }.Guardar();

        var ventana = new VentanaPrincipal();
        ventana.Show();

        Assert.Equal(5120, ventana.FindControl<Slider>("DeslizadorMemoria")!.Value);
        Assert.Equal("5120 MB", ventana.FindControl<TextBlock>("EtiquetaMemoria")!.Text);
        Assert.Equal(_t["juego"], ventana.FindControl<TextBox>("CampoCarpeta")!.Text);
        Assert.Equal(1, ventana.FindControl<ComboBox>("SelectorPerfil")!.SelectedIndex);
        Assert.Equal("Admin", ventana.FindControl<TextBlock>("TextoPerfil")!.Text);
        ventana.Close();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        _t.Dispose();
    }
}
