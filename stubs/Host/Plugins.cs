// Stand-in for the plugin host (its Oxide-compatible API and its own Carbon types): only what
// the plugins and WardenCore call. The work itself is done by StandIn.Server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using StandIn;

namespace API.Assembly
{
    public interface ICarbonAddon { }

    public interface ICarbonExtension
    {
        void Awake(EventArgs args);
        void OnLoaded(EventArgs args);
        void OnUnloaded(EventArgs args);
    }
}

namespace Carbon
{
    public static class Logger
    {
        public static void Log(string message) => Server.Print(message);
        public static void Error(string message, Exception ex = null) => Server.Print(message + (ex == null ? "" : " " + ex.Message));
    }
}

namespace Carbon.Base
{
    /// <summary>What hooks are called on: every plugin.</summary>
    public abstract class BaseHookable
    {
        public string Name { get; set; }
    }
}

namespace Carbon.Components
{
    /// <summary>The plugin's timers, on the server's own clock.</summary>
    public class Timers
    {
        readonly List<Oxide.Plugins.Timer> _started = new();
        /// <summary>
        /// These timers fire only when StandIn.Server.Wait advances its clock, never on real time
        /// as in Oxide.
        /// </summary>
        public Oxide.Plugins.Timer Once(float seconds, Action callback) => Start(Server.AddTimer(seconds, callback, false));
        public Oxide.Plugins.Timer Every(float seconds, Action callback) => Start(Server.AddTimer(seconds, callback, true));
        Oxide.Plugins.Timer Start(Oxide.Plugins.Timer t) { _started.RemoveAll(x => x.Destroyed); _started.Add(t); return t; }
        /// <summary>On unload the host stops the plugin's timers.</summary>
        internal void DestroyAll() => _started.ForEach(t => t.Destroy());
    }
}

namespace Carbon.Plugins
{
    public abstract class CarbonPlugin : Oxide.Core.Plugins.Plugin { }
}

namespace Oxide.Plugins
{
    public class Timer
    {
        public double Due, Interval;
        public Action Callback;
        public bool Repeat, Destroyed;
        public void Destroy() => Destroyed = true;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class InfoAttribute : Attribute
    {
        public string Title, Author, Version;
        public InfoAttribute(string title, string author, string version) { Title = title; Author = author; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DescriptionAttribute : Attribute
    {
        public string Description;
        public DescriptionAttribute(string description) { Description = description; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConsoleCommandAttribute : Attribute
    {
        public string Command;
        public ConsoleCommandAttribute(string command) { Command = command; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ChatCommandAttribute : Attribute
    {
        public string Command;
        public ChatCommandAttribute(string command) { Command = command; }
    }
}

namespace Oxide.Core
{
    public static class Interface
    {
        public static OxideMod Oxide { get; } = new OxideMod();
    }

    public class OxideMod
    {
        public DataFileSystem DataFileSystem { get; } = new DataFileSystem();
    }

    /// <summary>JSON files at ROOT/data/NAME.json; a missing file reads as null.</summary>
    public class DataFileSystem
    {
        static string PathOf(string name) => System.IO.Path.Combine(Server.Root, "data", name + ".json");

        public T ReadObject<T>(string name)
        {
            var path = PathOf(name);
            // A missing file gives default here, which is null for a class; Oxide instead creates
            // a new T, writes it and returns it.
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void WriteObject<T>(string name, T data, bool sync = false)
        {
            var path = PathOf(name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
        }
    }
}

namespace Oxide.Core.Configuration
{
    /// <summary>A plugin's config file, ROOT/config/NAME.json.</summary>
    public class DynamicConfigFile
    {
        public string Filename;
        public DynamicConfigFile(string filename) { Filename = filename; }
        public bool Exists() => File.Exists(Filename);
        public T ReadObject<T>() => JsonConvert.DeserializeObject<T>(File.ReadAllText(Filename));
        public void WriteObject<T>(T config, bool sync = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Filename));
            File.WriteAllText(Filename, JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    }
}

namespace Oxide.Core.Libraries
{
    /// <summary>Permissions: registered names, grants to users and groups, users in groups.</summary>
    public class Permission
    {
        public static readonly HashSet<string> Registered = new();
        public static readonly Dictionary<string, HashSet<string>> UserPerms = new();
        public static readonly Dictionary<string, HashSet<string>> GroupPerms = new() { ["default"] = new(), ["admin"] = new() };
        public static readonly Dictionary<string, HashSet<string>> UserGroups = new();

        static HashSet<string> Of(Dictionary<string, HashSet<string>> d, string key) => d.TryGetValue(key, out var s) ? s : d[key] = new HashSet<string>();

        public void RegisterPermission(string name, Oxide.Core.Plugins.Plugin owner) => Registered.Add(name.ToLower());
        public bool GroupExists(string group) => GroupPerms.ContainsKey(group.ToLower());
        public bool CreateGroup(string group, string title, int rank) { if (GroupExists(group)) return false; GroupPerms[group.ToLower()] = new(); return true; }
        public bool UserHasGroup(string id, string group) => UserGroups.TryGetValue(id, out var g) && g.Contains(group.ToLower());
        public void AddUserGroup(string id, string group, bool notify = false) => Of(UserGroups, id).Add(group.ToLower());
        public void RemoveUserGroup(string id, string group) => Of(UserGroups, id).Remove(group.ToLower());
        /// <summary>
        /// Grants are stored whether or not the name was registered, and a group grant creates the
        /// group; Oxide refuses a permission that is not registered.
        /// </summary>
        public void GrantUserPermission(string id, string perm) => Of(UserPerms, id).Add(perm.ToLower());
        public void RevokeUserPermission(string id, string perm) => Of(UserPerms, id).Remove(perm.ToLower());
        public void GrantGroupPermission(string group, string perm) => Of(GroupPerms, group.ToLower()).Add(perm.ToLower());
        public void RevokeGroupPermission(string group, string perm) => Of(GroupPerms, group.ToLower()).Remove(perm.ToLower());

        public bool UserHasPermission(string id, string perm)
        {
            perm = perm.ToLower();
            if (UserPerms.TryGetValue(id, out var own) && own.Contains(perm)) return true;
            return UserGroups.TryGetValue(id, out var groups) && groups.Any(g => GroupPerms.TryGetValue(g, out var p) && p.Contains(perm));
        }

        public static void Reset()
        {
            Registered.Clear(); UserPerms.Clear(); UserGroups.Clear(); GroupPerms.Clear();
            GroupPerms["default"] = new(); GroupPerms["admin"] = new();
        }
    }

    public class ServerLibrary
    {
        public void Broadcast(string message, ulong userId = 0) => Server.Deliver("all", message);
    }

    public class PlayerLibrary
    {
        public void Message(BasePlayer player, string message, string prefix) => Server.Deliver(player.displayName, $"{prefix} {message}");
    }
}

namespace Oxide.Core.Plugins
{
    [AttributeUsage(AttributeTargets.Method)]
    public class HookMethodAttribute : Attribute
    {
        public string Name;
        public HookMethodAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class PluginReferenceAttribute : Attribute { }

    public abstract class Plugin : Carbon.Base.BaseHookable
    {
        protected Carbon.Components.Timers timer = new();
        protected Oxide.Core.Libraries.Permission permission = new();
        protected Oxide.Core.Libraries.ServerLibrary Server = new();
        protected Oxide.Core.Libraries.PlayerLibrary Player = new();
        protected Oxide.Core.Configuration.DynamicConfigFile Config { get; set; }

        /// <summary>Runs this plugin's [HookMethod(name)] method, or the method of that name.</summary>
        public object Call(string name, params object[] args) => StandIn.Server.Invoke(this, name, args);

        protected virtual void LoadConfig()
        {
            // An existing file is not read here, so nothing from it reaches Config; Oxide loads
            // the file once defaults are written.
            if (Config.Exists()) return;
            LoadDefaultConfig();
            SaveConfig();
        }
        protected virtual void LoadDefaultConfig() { }
        /// <summary>
        /// Writes nothing unless a plugin overrides it, while Oxide's saves Config to its file.
        /// </summary>
        protected virtual void SaveConfig() { }

        /// <summary>
        /// These three print the message as is; Oxide puts the plugin's title in front of each
        /// line.
        /// </summary>
        protected void Puts(string message) => StandIn.Server.Print(message);
        protected void PrintError(string message) => StandIn.Server.Print(message);
        protected void PrintWarning(string message) => StandIn.Server.Print(message);
        protected void SendReply(BasePlayer player, string message) => StandIn.Server.Deliver(player.displayName, message);
        protected void NextFrame(Action callback) => StandIn.Server.NextFrame(callback);
    }
}
