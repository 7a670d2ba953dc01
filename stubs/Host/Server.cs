// Stand-in for the game server and its plugin host: loads the WardenCore extension and the
// plugins, calls their hooks, routes console and chat lines, keeps the world, the players, the
// timers on its own clock, and prints every delivery. See ../shared/HOST.md for its rules.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Oxide.Core.Libraries;
using Oxide.Core.Plugins;
using Oxide.Plugins;
using UnityEngine;

namespace StandIn
{
    public static class Server
    {
        public static string Root = "./server";
        public static double Clock;
        public static readonly List<string> Output = new();
        public static readonly List<Plugin> Plugins = new();
        public static readonly List<API.Assembly.ICarbonExtension> Extensions = new();

        static readonly List<Timer> _timers = new();
        static readonly Queue<Action> _nextFrame = new();
        static readonly Dictionary<string, (Plugin plugin, MethodInfo method)> _consoleCommands = new();
        static readonly Dictionary<string, List<(Plugin plugin, MethodInfo method)>> _chatCommands = new();
        static readonly Permission _permission = new();
        static ulong _lastId = 1000;

        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        public static void Print(string line)
        {
            lock (Output) Output.Add(line);
            System.Console.WriteLine(line);
        }

        /// <summary>One delivery: to a player by name, or to "all".</summary>
        public static void Deliver(string to, string text) => Print($"[chat > {to}] {text}");

        public static ulong NextId() => ++_lastId;

        /// <summary>Clears every piece of host state (players, world, timers, permissions, output).</summary>
        public static void Reset(string root)
        {
            Root = root;
            Clock = 0;
            Output.Clear(); Plugins.Clear(); Extensions.Clear();
            _timers.Clear(); _nextFrame.Clear(); _consoleCommands.Clear(); _chatCommands.Clear();
            BasePlayer.activePlayerList.Clear(); BasePlayer.sleepingPlayerList.Clear();
            BaseNetworkable.serverEntities.Clear();
            Permission.Reset();
            LocalClanBackend.Instance.Clans.Clear();
        }

        // ── Loading (rule 1) ──────────────────────────────────────

        static Assembly _assembly;

        public static void Load(Assembly assembly)
        {
            _assembly = assembly;
            var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            foreach (var t in types.Where(t => typeof(API.Assembly.ICarbonExtension).IsAssignableFrom(t)))
            {
                var ext = (API.Assembly.ICarbonExtension)Activator.CreateInstance(t);
                ext.Awake(EventArgs.Empty);
                ext.OnLoaded(EventArgs.Empty);
                Extensions.Add(ext);
            }
            Plugins.AddRange(PluginTypes().Select(Create));
            foreach (var plugin in Plugins) Start(plugin);
            foreach (var plugin in Plugins) Invoke(plugin, "OnServerInitialized");
            RunNextFrames();
        }

        static IEnumerable<Type> PluginTypes() => _assembly.GetTypes().Where(t => !t.IsAbstract && typeof(Carbon.Plugins.CarbonPlugin).IsAssignableFrom(t));
        static string NameOf(Type type) => type.GetCustomAttribute<InfoAttribute>()?.Title ?? type.Name;

        static Plugin Create(Type type)
        {
            var plugin = (Plugin)Activator.CreateInstance(type);
            plugin.Name = NameOf(type);
            return plugin;
        }

        static IEnumerable<FieldInfo> References(Plugin plugin) =>
            plugin.GetType().GetFields(All).Where(f => f.GetCustomAttribute<PluginReferenceAttribute>() != null);

        /// <summary>One plugin, as at start: its references, config, commands, then LoadConfig and Init.</summary>
        static void Start(Plugin plugin)
        {
            foreach (var f in References(plugin))
                f.SetValue(plugin, Plugins.FirstOrDefault(p => p.Name == f.Name));
            typeof(Plugin).GetProperty("Config", All).SetValue(plugin, new Oxide.Core.Configuration.DynamicConfigFile(Path.Combine(Root, "config", plugin.Name + ".json")));
            foreach (var m in plugin.GetType().GetMethods(All))
            {
                var cc = m.GetCustomAttribute<ConsoleCommandAttribute>();
                if (cc != null) _consoleCommands[cc.Command] = (plugin, m);
                var chat = m.GetCustomAttribute<ChatCommandAttribute>();
                if (chat != null)
                {
                    if (!_chatCommands.TryGetValue(chat.Command, out var list)) _chatCommands[chat.Command] = list = new();
                    list.Add((plugin, m));
                }
            }
            Invoke(plugin, "LoadConfig");
            Invoke(plugin, "Init");
        }

        /// <summary>oxide.load: a new instance, loaded as at start; other plugins' references point at it.</summary>
        static string LoadPlugin(string name)
        {
            if (Plugins.Any(p => p.Name == name)) return $"Plugin {name} is already loaded";
            var type = PluginTypes().FirstOrDefault(t => NameOf(t) == name);
            if (type == null) return $"Plugin {name} not found";
            var plugin = Create(type);
            Plugins.Add(plugin);
            Start(plugin);
            Invoke(plugin, "OnServerInitialized");
            SetReferences(name, plugin);
            return $"Loaded plugin {name}";
        }

        /// <summary>oxide.unload: Unload, then its commands, hooks, timers and references are gone.</summary>
        static string UnloadPlugin(string name)
        {
            var plugin = Plugins.FirstOrDefault(p => p.Name == name);
            if (plugin == null) return $"Plugin {name} is not loaded";
            Invoke(plugin, "Unload");
            Plugins.Remove(plugin);
            ((Carbon.Components.Timers)typeof(Plugin).GetField("timer", All).GetValue(plugin)).DestroyAll();
            foreach (var key in _consoleCommands.Where(c => c.Value.plugin == plugin).Select(c => c.Key).ToList()) _consoleCommands.Remove(key);
            foreach (var list in _chatCommands.Values) list.RemoveAll(c => c.plugin == plugin);
            foreach (var key in _chatCommands.Where(c => c.Value.Count == 0).Select(c => c.Key).ToList()) _chatCommands.Remove(key);
            SetReferences(name, null);
            return $"Unloaded plugin {name}";
        }

        static void SetReferences(string name, Plugin value)
        {
            foreach (var plugin in Plugins)
                foreach (var f in References(plugin).Where(f => f.Name == name)) f.SetValue(plugin, value);
        }

        public static void Quit()
        {
            foreach (var ext in Extensions) ext.OnUnloaded(EventArgs.Empty);
            foreach (var plugin in Plugins) Invoke(plugin, "Unload");
        }

        // ── Hooks (rules 2, 3) ────────────────────────────────────

        /// <summary>A plugin type's method for a hook, looked up once: every hook call goes through here.</summary>
        static readonly Dictionary<(Type, string), MethodInfo> _hookMethods = new();

        static MethodInfo Find(Plugin plugin, string name)
        {
            var type = plugin.GetType();
            if (_hookMethods.TryGetValue((type, name), out var found)) return found;
            var methods = type.GetMethods(All);
            return _hookMethods[(type, name)] =
                methods.FirstOrDefault(m => m.GetCustomAttribute<HookMethodAttribute>()?.Name == name)
                ?? methods.Where(m => m.Name == name && m.GetCustomAttribute<HookMethodAttribute>() == null)
                    .OrderBy(m => m.DeclaringType == type ? 0 : 1).FirstOrDefault();
        }

        public static object Invoke(Plugin plugin, string name, params object[] args)
        {
            var m = Find(plugin, name);
            if (m == null) return null;
            var ps = m.GetParameters();
            var call = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                call[i] = i < args.Length ? Convert(args[i], ps[i].ParameterType) : ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
            try { return m.Invoke(plugin, call); }
            catch (TargetInvocationException e) { Print($"[host] {plugin.Name}.{name} failed: {e.InnerException?.Message}"); return null; }
        }

        static object Convert(object value, Type type) =>
            value == null || type.IsInstanceOfType(value) ? value : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

        public static object CallHook(string name, params object[] args)
        {
            object result = null;
            foreach (var plugin in Plugins.ToList())
            {
                var r = Invoke(plugin, name, args);
                if (result == null && r != null) result = r;
            }
            return result;
        }

        // ── Time (rule 9) ─────────────────────────────────────────

        public static Timer AddTimer(float seconds, Action callback, bool repeat)
        {
            var t = new Timer { Due = Clock + seconds, Interval = seconds, Callback = callback, Repeat = repeat };
            _timers.Add(t);
            return t;
        }

        public static void NextFrame(Action callback) => _nextFrame.Enqueue(callback);

        public static void RunNextFrames()
        {
            while (_nextFrame.Count > 0) _nextFrame.Dequeue()();
        }

        /// <summary>
        /// Time moves only here: due timers fire in Due order, with Clock set to each one's due
        /// time, then Clock is set to the target. Nothing fires between input lines, unlike a live
        /// server's running clock.
        /// </summary>
        public static void Wait(double seconds)
        {
            double end = Clock + seconds;
            while (true)
            {
                var t = _timers.Where(x => !x.Destroyed && x.Due <= end).OrderBy(x => x.Due).FirstOrDefault();
                if (t == null) break;
                Clock = t.Due;
                if (t.Repeat && t.Interval > 0) t.Due += t.Interval; else t.Destroyed = true;
                t.Callback();
                RunNextFrames();
            }
            _timers.RemoveAll(x => x.Destroyed);
            Clock = end;
        }

        // ── Console (rule 4) ──────────────────────────────────────

        public static List<string> Console(string line)
        {
            var parts = line.Split(' ');
            var arg = new ConsoleSystem.Arg
            {
                Args = parts.Skip(1).ToArray(),
                FullString = line.Length > parts[0].Length ? line.Substring(parts[0].Length + 1) : "",
            };
            if (_consoleCommands.TryGetValue(parts[0], out var cmd))
            {
                try { cmd.method.Invoke(cmd.plugin, new object[] { arg }); }
                catch (TargetInvocationException e) { arg.ReplyWith($"[host] {parts[0]} failed: {e.InnerException?.Message}"); }
            }
            else if (!HostCommand(parts, arg))
                Print("[game] " + line);
            return arg.Replies;
        }

        static bool HostCommand(string[] p, ConsoleSystem.Arg arg)
        {
            switch (p[0])
            {
                // Any permission, group or user name is accepted here without the existence checks
                // Oxide makes, and any p[1] other than group is taken as a user id.
                case "oxide.grant" when p.Length == 4:
                    if (p[1] == "group") _permission.GrantGroupPermission(p[2], p[3]); else _permission.GrantUserPermission(p[2], p[3]);
                    arg.ReplyWith($"Granted {p[3]} to {p[1]} {p[2]}");
                    return true;
                case "oxide.revoke" when p.Length == 4:
                    if (p[1] == "group") _permission.RevokeGroupPermission(p[2], p[3]); else _permission.RevokeUserPermission(p[2], p[3]);
                    arg.ReplyWith($"Revoked {p[3]} from {p[1]} {p[2]}");
                    return true;
                case "oxide.usergroup" when p.Length == 4:
                    if (p[1] == "add") _permission.AddUserGroup(p[2], p[3]); else _permission.RemoveUserGroup(p[2], p[3]);
                    arg.ReplyWith($"User {p[2]} {(p[1] == "add" ? "added to" : "removed from")} group {p[3]}");
                    return true;
                case "oxide.load" when p.Length == 2:
                    arg.ReplyWith(LoadPlugin(p[1]));
                    return true;
                case "oxide.unload" when p.Length == 2:
                    arg.ReplyWith(UnloadPlugin(p[1]));
                    return true;
                case "inventory.giveto" when p.Length == 4:
                    var player = FindPlayer(p[1]);
                    var item = ItemManager.CreateByName(p[2], int.Parse(p[3]));
                    if (player == null || item == null) { arg.ReplyWith("Player or item not found"); return true; }
                    player.GiveItem(item);
                    arg.ReplyWith($"Gave {p[3]} x {p[2]} to {player.displayName}");
                    return true;
            }
            return false;
        }

        // ── Players (rules 5, 10) ─────────────────────────────────

        public static IEnumerable<BasePlayer> AllPlayers() => BasePlayer.activePlayerList.Concat(BasePlayer.sleepingPlayerList);
        public static BasePlayer FindPlayer(string id) => AllPlayers().FirstOrDefault(p => p.UserIDString == id);

        public static BasePlayer Connect(ulong id, string name)
        {
            var connection = new Network.Connection { userid = id, username = name };
            CallHook("OnUserConnected", connection);
            if (connection.kickReason != null) { Print($"[kick] {name}: {connection.kickReason}"); return null; }
            var player = FindPlayer(id.ToString());
            bool fresh = player == null;
            player ??= new BasePlayer { userID = id };
            player.displayName = name;
            BasePlayer.sleepingPlayerList.Remove(player);
            BasePlayer.activePlayerList.Add(player);
            player.IsConnected = true;
            player.connectedAt = Clock;
            Print($"[join] {name} ({id})");
            CallHook("OnPlayerConnected", player);
            // A new or dead player is respawned at once on joining; in the game a dead player must
            // choose to respawn.
            if (fresh || player.IsDead) Respawn(player);
            return player;
        }

        public static void Disconnect(BasePlayer player)
        {
            // The reason is always "disconnect" here, whereas the game passes the actual reason.
            CallHook("OnPlayerDisconnected", player, "disconnect");
            BasePlayer.activePlayerList.Remove(player);
            BasePlayer.sleepingPlayerList.Add(player);
            player.IsConnected = false;
            Print($"[leave] {player.displayName}");
        }

        public static void Respawn(BasePlayer player)
        {
            // The default spawn is the origin, whereas the game picks a spawn point on the map; a
            // hook that returns a SpawnPoint replaces it.
            var sp = new BasePlayer.SpawnPoint { pos = Vector3.zero };
            if (CallHook("OnPlayerRespawn", player, sp) is BasePlayer.SpawnPoint chosen) sp = chosen;
            player.transform.position = sp.pos;
            player.IsDead = false;
            player.health = player.maxHealth;
            Print($"[spawn] {player.displayName} at {sp.pos}");
            CallHook("OnPlayerSpawned", player);
        }

        public static void Chat(BasePlayer player, string text, ConVar.Chat.ChatChannel channel)
        {
            if (text.StartsWith("/"))
            {
                var words = text.Substring(1).Split(' ');
                if (!_chatCommands.TryGetValue(words[0], out var handlers)) { Deliver(player.displayName, "Unknown command"); return; }
                foreach (var (plugin, method) in handlers)
                    method.Invoke(plugin, new object[] { player, words[0], words.Skip(1).ToArray() });
                return;
            }
            if (CallHook("OnPlayerChat", player, text, channel) != null) return;
            if (channel == ConVar.Chat.ChatChannel.Team && player.Team != null)
                foreach (var member in BasePlayer.activePlayerList.Where(p => player.Team.members.Contains(p.userID)))
                    Deliver(member.displayName, $"{player.displayName}: {text}");
            else
                Deliver("all", $"{player.displayName}: {text}");
        }

        public static void Team(List<BasePlayer> players)
        {
            // The team is formed at once from the listed players, with no invites or leader; any
            // earlier team held by a member is simply replaced.
            var team = new RelationshipManager.PlayerTeam { members = players.Select(p => p.userID).ToList() };
            foreach (var p in players) p.Team = team;
        }

        // ── World (rules 11–13) ───────────────────────────────────

        public static BaseEntity EntityFor(string name)
        {
            // In the game the prefab fixes the entity type; here the first matching substring
            // does. Order therefore matters: wall.doorway hits doorway and becomes a BuildingBlock
            // before the door test is reached.
            if (name.Contains("vending_mapmarker")) return new VendingMachineMapMarker();
            if (name.Contains("genericradiusmarker")) return new MapMarkerGenericRadius();
            if (name.Contains("cupboard.tool")) return new BuildingPrivlidge();
            if (new[] { "foundation", "wall", "floor", "roof", "stairs", "doorway" }.Any(name.Contains)) return new BuildingBlock();
            if (name.Contains("turret")) return new AutoTurret();
            if (name.Contains("door")) return new Door();
            if (name.Contains("furnace")) return new BaseOven();
            if (name.Contains("sleepingbag")) return new SleepingBag();
            if (name.Contains("barricade")) return new Barricade();
            if (name.Contains("crate") || name.Contains("barrel")) return new LootContainer();
            if (name.Contains("box")) return new StorageContainer();
            if (name.Contains("minicopter")) return new BaseVehicle();
            if (name.Contains("scientist")) return new NPCPlayer { displayName = "Scientist" };
            if (name.Contains("bear") || name.Contains("wolf") || name.Contains("boar")) return new BaseNpc();
            return new BaseEntity();
        }

        public static void OnSpawned(BaseNetworkable entity)
        {
            if (entity is NPCPlayer npc) npc.userID = npc.net.ID.Value;
            CallHook("OnEntitySpawned", entity);
            if (entity is LootContainer loot)
            {
                // Every loot container gets exactly ten scrap here, before OnLootSpawn; the game
                // fills it from the container's loot table.
                ItemManager.CreateByName("scrap", 10).MoveToContainer(loot.inventory);
                CallHook("OnLootSpawn", loot);
            }
        }

        public static BaseNetworkable FindEntity(string id) => BaseNetworkable.serverEntities.FirstOrDefault(e => e.net.ID.Value.ToString() == id);

        /// <summary>Damage (rule 12): the hook may cancel it; at zero health the death hooks, then the kill.</summary>
        public static void Damage(BaseCombatEntity target, HitInfo info)
        {
            if (target.IsDestroyed || (target is BasePlayer { IsDead: true })) return;
            if (CallHook("OnEntityTakeDamage", target, info) != null) { Print($"[damage] to {Describe(target)} cancelled"); return; }
            target.health = Math.Max(0, target.health - info.damageTypes.Total());
            Print($"[damage] {Describe(target)} health {target.health:0.#}");
            if (target.health > 0) return;
            if (target is BasePlayer player) CallHook("OnPlayerDeath", player, info);
            CallHook("OnEntityDeath", target, info);
            // A dead non-NPC player is only flagged dead and printed, staying in the world until
            // Respawn with no corpse spawned, unlike the game.
            if (target is BasePlayer { IsNpc: false } dead) { dead.IsDead = true; Print($"[death] {dead.displayName}"); }
            else target.Kill();
        }

        static string Describe(BaseEntity e) => e is BasePlayer { IsNpc: false } p ? p.displayName : $"{e.ShortPrefabName} {e.net?.ID.Value}";

        public static List<ItemDefinition> ItemTable()
        {
            var rows = new (string name, int stack, bool bp)[]
            {
                ("wood", 1000, false), ("stones", 1000, false), ("metal.ore", 1000, false), ("sulfur.ore", 1000, false),
                ("hq.metal.ore", 1000, false), ("metal.fragments", 1000, false), ("cloth", 1000, false), ("leather", 1000, false),
                ("scrap", 1000, false), ("lowgradefuel", 500, true), ("apple", 10, false), ("rock", 1, true),
                ("torch", 1, true), ("hatchet", 1, true), ("pickaxe", 1, true), ("bandage", 3, true),
                ("syringe.medical", 2, true), ("rifle.ak", 1, true), ("pistol.revolver", 1, true), ("ammo.rifle", 128, true),
                ("ammo.pistol", 128, true), ("hoodie", 1, true), ("pants", 1, true), ("shoes.boots", 1, true),
                ("metal.facemask", 1, true), ("hazmatsuit", 1, true), ("explosive.timed", 10, true), ("box.wooden.large", 1, true),
                ("furnace", 1, true),
            };
            // itemid is the row number counted from 1, unlike the game's own item ids, and each
            // blueprint row gets a default ItemBlueprint.
            return rows.Select((r, i) => new ItemDefinition { itemid = i + 1, shortname = r.name, stackable = r.stack, Blueprint = r.bp ? new ItemBlueprint() : null }).ToList();
        }
    }
}
