// Stand-in game server program: `dotnet run --project stubs/Server -- [--root DIR] [--bans-port N]`.
// Loads WardenCore and the plugins, then runs standard input a line at a time (../shared/HOST.md).
using System;
using StandIn;

var root = "./server";
int bansPort = 0;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--root") root = args[++i];
    else if (args[i] == "--bans-port") bansPort = int.Parse(args[++i]);
}

if (bansPort > 0) BanServiceStandIn.Start(bansPort);
Server.Reset(root);
Server.Load(typeof(WardenCore.WardenCoreExtension).Assembly);

bool running = true;
string line;
while (running && (line = Console.ReadLine()) != null)
    running = ServerInput.Input(line);
if (running) Server.Quit();
