// Arranca el sustituto de la web del servidor y del servicio de cabezas:
// dotnet run --project stubs/ServidorWeb [-- URL [CARPETA_DE_DATOS]]
using EvsaVel.Sustitutos;

string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
string datos = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "datos");
Console.WriteLine($"Web del servidor sustituta en {url} (EVSAVEL_ORIGEN={url}pack/ EVSAVEL_CABEZAS={url})");
await ServidorWeb.Crear(url, datos).RunAsync();
