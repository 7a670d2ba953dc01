using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Warden.Tests
{
    /// <summary>Starts the stand-in server on a fresh root, as the program does, and feeds it input lines.</summary>
    public abstract class HostTest : IDisposable
    {
        protected const string A = "76561198000000001", B = "76561198000000002", C = "76561198000000003";
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "warden-test-" + Guid.NewGuid().ToString("N"));

        protected HostTest() => Start();

        protected void Start()
        {
            Server.Reset(Root);
            Server.Load(typeof(WardenCore.WardenCoreExtension).Assembly);
        }

        protected void Restart()
        {
            ServerInput.Input("quit");
            Start();
        }

        /// <summary>Runs the lines; returns what the server printed meanwhile.</summary>
        protected List<string> Run(params string[] lines)
        {
            int from = Server.Output.Count;
            foreach (var line in lines) ServerInput.Input(line);
            return Server.Output.Skip(from).ToList();
        }

        /// <summary>The one line a console command answered.</summary>
        protected string Reply(string line) => Server.Console(line).Single();

        protected static void Has(List<string> output, string fragment) => Assert.True(output.Any(l => l.Contains(fragment)), $"no '{fragment}' in:\n" + string.Join("\n", output));
        protected static void Lacks(List<string> output, string fragment) => Assert.DoesNotContain(output, l => l.Contains(fragment));
        /// <summary>All the server printed so far; a ban fetch prints from another thread.</summary>
        protected static List<string> Printed() { lock (Server.Output) return Server.Output.ToList(); }

        protected static int Count(List<string> output, string fragment) => output.Count(l => l.Contains(fragment));

        /// <summary>Runs a plugin's console command as a player's client sends it; returns its replies.</summary>
        protected static List<string> FromClient(string plugin, string method, params string[] args)
        {
            var arg = new ConsoleSystem.Arg { Args = args, IsServerside = false };
            Server.Invoke(Server.Plugins.Single(p => p.Name == plugin), method, arg);
            return arg.Replies;
        }

        protected static string Data(string root, string name) => File.ReadAllText(Path.Combine(root, "data", name + ".json"));

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
