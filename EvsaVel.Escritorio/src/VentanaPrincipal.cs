/*
 * Declares the state of the main Avalonia window: the loaded manifest and Minecraft session, a
 * busy flag, three dispatcher timers, Discord presence, skin rotation and phase values, cached
 * server status and MOTD, and a lazily created Microsoft provider.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using EvsaVel.Nucleo.Ajustes;
using EvsaVel.Nucleo.Autenticacion;
using EvsaVel.Nucleo.Modelo;
using EvsaVel.Nucleo.Presencia;
using EvsaVel.Nucleo.Servidor;

namespace EvsaVel.Escritorio;

// Ventana principal de EvsaVelMC.
public partial class VentanaPrincipal : Window
{
    private Manifiesto? _manifiesto;
    private SesionMinecraft? _sesion;
    private bool _ocupado;
    private DispatcherTimer _reloj;
    private DispatcherTimer _relojDatos;
    private DispatcherTimer _relojSkin;
    private PresenciaDiscord? _discord;

    /// <summary>
    /// Built on first read and stored in _microsoft, so every later read returns that same instance
    /// instead of building a new provider.
    /// </summary>
    private ProveedorMicrosoft Microsoft => _microsoft ??= new ProveedorMicrosoft(AjustesLocales.CarpetaDatos, null, null);

    // Giro del cuerpo del jugador bajo la skin, en grados, y el giro hacia el que va.
    private double _giroSkin;
    private double _giroObjetivo;

    private double _fasePaso;
    private double _faseSuelta;

    private int _indiceDato;
    private EstadoServidor? _ultimoEstado;
    private string? _versionNueva;
    private TaskCompletionSource<bool>? _esperaNick;
    private ProveedorMicrosoft? _microsoft;
    private CancellationTokenSource? _cortarLogin;
    public const string ArgumentoJugar = "--seguir-jugando";
    private string? _motdPintado;

}
