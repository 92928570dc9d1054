/*
 * Starts the desktop app: Velopack runs first and registers a callback for just before uninstall,
 * then Avalonia starts with the classic desktop lifetime.
 */
using System.Runtime.InteropServices;
using EvsaVel.Nucleo.Ajustes;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Velopack;

namespace EvsaVel.Escritorio;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run before any UI, since its install and uninstall hooks may end the
        // process here.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => Desinstalador.AlDesinstalarDesdeWindows())
            .Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
