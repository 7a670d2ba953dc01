// Stand-in game server program: `dotnet run --project stubs/Server -- [--root DIR] [--bans-port N]`.
// Loads WardenCore and the plugins, then runs standard input a line at a time (../shared/HOST.md).
using System;
using System.Net;
using System.Threading.Tasks;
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

/// <summary>
/// Stand-in for the outside, licensed network-ban service: it answers on 127.0.0.1 and refuses
/// every request (401), as a licence service's stand-in must.
/// </summary>
static class BanServiceStandIn
{
    public static void Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var ctx = listener.GetContext();
                ctx.Response.StatusCode = 401;
                ctx.Response.Close();
            }
        });
    }
}
