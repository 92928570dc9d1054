using Avalonia;
using Avalonia.Headless;
using EvsaVel.Escritorio;
using Velopack;

[assembly: AvaloniaTestApplication(typeof(EvsaVel.Pruebas.Escritorio.AppPruebas))]

namespace EvsaVel.Pruebas.Escritorio;

/// <summary>La aplicación del launcher sin pantalla, para las pruebas de la ventana.</summary>
public static class AppPruebas
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Como en Program.Main: Velopack arranca antes que cualquier ventana.
        VelopackApp.Build().Run();
        // Con Skia, como en el escritorio, las pieles se decodifican de verdad y sus píxeles se leen.
        return AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
