using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace EvsaVel.Nucleo.Juego;

/// <summary>
/// La ventana del juego sin bordes y del tamaño de su pantalla (solo Windows): como la pantalla
/// completa, pero dejando ver lo que se abra encima.
/// </summary>
public static partial class VentanaSinBordes
{
    /// <summary>El juego tiene que arrancar en ventana: options.txt con <c>fullscreen:false</c>, el resto igual.</summary>
    public static void ExigirVentana(string carpeta)
    {
        string opciones = Path.Combine(carpeta, "options.txt");
        var lineas = File.Exists(opciones) ? File.ReadAllLines(opciones).ToList() : new List<string>();
        int i = lineas.FindIndex(l => l.StartsWith("fullscreen:", StringComparison.Ordinal));
        if (i >= 0 && lineas[i] == "fullscreen:false") return;
        if (i >= 0) lineas[i] = "fullscreen:false";
        else lineas.Add("fullscreen:false");

        Directory.CreateDirectory(carpeta);
        string temporal = opciones + ".tmp";
        File.WriteAllLines(temporal, lineas);
        File.Move(temporal, opciones, overwrite: true);
    }

    /// <summary>Espera la ventana principal del juego y le quita los bordes, ocupando su pantalla entera.</summary>
    [SupportedOSPlatform("windows")]
    public static async Task AplicarAsync(Process juego, string carpeta)
    {
        // El juego tarda en abrir su ventana: hasta dos minutos, mirando cada medio segundo.
        for (int intento = 0; intento < 240 && !juego.HasExited; intento++)
        {
            juego.Refresh();
            IntPtr ventana = juego.MainWindowHandle;
            if (ventana != IntPtr.Zero)
            {
                long estilo = GetWindowLongPtr(ventana, GwlEstilo).ToInt64();
                SetWindowLongPtr(ventana, GwlEstilo, new IntPtr(estilo & ~(WsCaption | WsThickFrame | WsMinimizeBox | WsMaximizeBox | WsSysMenu)));
                var info = new InfoMonitor { Tamano = Marshal.SizeOf<InfoMonitor>() };
                if (GetMonitorInfo(MonitorFromWindow(ventana, MonitorMasCercano), ref info))
                {
                    Rect r = info.Monitor;
                    SetWindowPos(ventana, IntPtr.Zero, r.Izquierda, r.Arriba, r.Derecha - r.Izquierda, r.Abajo - r.Arriba,
                        SwpMarcoCambiado | SwpSinOrden);
                }
                return;
            }
            await Task.Delay(500);
        }
    }

    private const int GwlEstilo = -16;
    private const long WsCaption = 0x00C00000, WsThickFrame = 0x00040000, WsMinimizeBox = 0x00020000,
        WsMaximizeBox = 0x00010000, WsSysMenu = 0x00080000;
    private const uint MonitorMasCercano = 2, SwpMarcoCambiado = 0x0020, SwpSinOrden = 0x0200;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Izquierda, Arriba, Derecha, Abajo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct InfoMonitor { public int Tamano; public Rect Monitor, Trabajo; public uint Opciones; }

    [LibraryImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static partial IntPtr GetWindowLongPtr(IntPtr ventana, int indice);

    [LibraryImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static partial IntPtr SetWindowLongPtr(IntPtr ventana, int indice, IntPtr valor);

    [LibraryImport("user32.dll")]
    private static partial IntPtr MonitorFromWindow(IntPtr ventana, uint opciones);

    [LibraryImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetMonitorInfo(IntPtr monitor, ref InfoMonitor info);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetWindowPos(IntPtr ventana, IntPtr despuesDe, int x, int y, int ancho, int alto, uint opciones);
}
