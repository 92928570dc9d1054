// Arranca el sustituto de los servicios de inicio de sesión: dotnet run --project stubs/ServiciosSesion [-- URL [cuenta.json]]
using EvsaVel.Sustitutos;

string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5081/";
string cuenta = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "cuenta.json");
Console.WriteLine($"Servicios de sesión sustitutos en {url} (EVSAVEL_SESION={url})");
await ServiciosSesion.Crear(url, cuenta).RunAsync();
