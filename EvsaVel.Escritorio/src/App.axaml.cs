/*
 * Loads the application's XAML, then, under a classic desktop lifetime, makes a new
 * VentanaPrincipal the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace EvsaVel.Escritorio;

/// <summary>La aplicación: tema oscuro y la ventana principal.</summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime escritorio)
            escritorio.MainWindow = new VentanaPrincipal();
        base.OnFrameworkInitializationCompleted();
    }
}
