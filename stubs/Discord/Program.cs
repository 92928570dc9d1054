// Arranca el sustituto del cliente de Discord: dotnet run --project stubs/Discord [-- RUTA_DEL_SOCKET]
using EvsaVel.Sustitutos;

string ruta = args.Length > 0 ? args[0] : ClienteDiscord.RutaPorDefecto;
using var discord = new ClienteDiscord(ruta);
Console.WriteLine($"Discord (sustituto) escuchando en {ruta}");
await Task.Delay(Timeout.Infinite);
