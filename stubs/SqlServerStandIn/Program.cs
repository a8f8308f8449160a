// Starts the SQL Server stand-in (see StandInServer.cs) from the command line:
//   --port N --data FOLDER [--host ADDRESS] --db NAME=SCRIPT[,SCRIPT…] (once for each database)
// or, with --run NAME=SCRIPT[,SCRIPT…], runs scripts on the existing databases of the folder and stops.
using System.Net;
using Allevik.SqlServerStandIn;

var options = args.Chunk(2).Where(p => p.Length == 2).ToLookup(p => p[0], p => p[1]);
using var server = new StandInServer(options["--data"].FirstOrDefault() ?? "standin-data", IPAddress.Parse(options["--host"].FirstOrDefault() ?? IPAddress.Loopback.ToString()), int.Parse(options["--port"].FirstOrDefault() ?? "0"));
foreach (var database in options["--db"]) server.Setup(database[..database.IndexOf('=')], database[(database.IndexOf('=') + 1)..].Split(','));
foreach (var database in options["--run"]) server.Run(database[..database.IndexOf('=')], database[(database.IndexOf('=') + 1)..].Split(','));
if (options["--run"].Any()) return;
server.Start();
Console.WriteLine($"SQL Server stand-in listening on port {server.Port}");
await Task.Delay(Timeout.Infinite);
