// Starts the board stand-in: [address] [port] [--arduino], by default 127.0.0.1 7000.
using System.Net;
using EspBoard;

var arduino = args.Contains("--arduino");
var rest = args.Where(a => a != "--arduino").ToArray();
var address = IPAddress.Parse(rest.Length > 0 ? rest[0] : "127.0.0.1");
var board = new ClsEspBoard(address, rest.Length > 1 ? int.Parse(rest[1]) : 7000, arduino);

board.Start();
if (!arduino)
    board.StartDiscovery(address);

Console.WriteLine($"{(arduino ? "Scheda Arduino" : "Scheda ESP32")} in ascolto su {address}:{board.Port}");
await Task.Delay(Timeout.Infinite);
