// Stand-in server's input: one line at a time, as ../shared/HOST.md's input table says.
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace StandIn
{
    public static class ServerInput
    {
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Vector3 V(string[] p, int i) => new Vector3(F(p[i]), F(p[i + 1]), F(p[i + 2]));

        /// <summary>Runs one line; false once the line is quit.</summary>
        public static bool Input(string line)
        {
            try { return Run(line); }
            catch (System.Exception e) { Server.Print($"[host] cannot run '{line}': {e.Message}"); return true; }
        }

        static bool Run(string line)
        {
            var p = line.Trim().Split(' ');
            BasePlayer Player(int i) => Server.FindPlayer(p[i]) ?? Missing(p[i]);
            switch (p[0])
            {
                case "": break;
                case "quit": Server.Quit(); return false;
                case "connect": Server.Connect(ulong.Parse(p[1]), string.Join(" ", p.Skip(2))); break;
                case "disconnect": if (Player(1) is { } leaving) Server.Disconnect(leaving); break;
                case "chat":
                case "teamchat":
                    if (Player(1) is { } talker)
                        Server.Chat(talker, string.Join(" ", p.Skip(2)), p[0] == "chat" ? ConVar.Chat.ChatChannel.Global : ConVar.Chat.ChatChannel.Team);
                    break;
                case "team": Server.Team(p.Skip(1).Select(id => Server.FindPlayer(id)).Where(x => x != null).ToList()); break;
                case "move":
                    if (Player(1) is { } mover) { mover.transform.position = V(p, 2); Server.CallHook("OnPlayerTick", mover); }
                    break;
                case "respawn": if (Player(1) is { } respawner) Server.Respawn(respawner); break;
                case "build": Build(Player(1), p[2], V(p, 3)); break;
                case "spawn": Spawn(p[1], ulong.Parse(p[2]), V(p, 3)); break;
                case "auth":
                    if (Server.FindEntity(p[1]) is BuildingPrivlidge tc) { tc.authorizedPlayers.Add(ulong.Parse(p[2])); Server.Print($"[auth] {p[2]} on {p[1]}"); }
                    else Server.Print($"no tool cupboard {p[1]}");
                    break;
                case "hit": Hit(p); break;
                case "gather":
                case "pickup": Gather(p[0], Player(1), p[2], int.Parse(p[3])); break;
                case "inv": if (Player(1) is { } owner) Inventory(owner); break;
                case "ents": Entities(); break;
                case "wait": Server.Wait(double.Parse(p[1], CultureInfo.InvariantCulture)); break;
                case "save": Server.CallHook("OnServerSave"); Server.Print("[save]"); break;
                default: Server.Console(line.Trim()); break;
            }
            Server.RunNextFrames();
            return true;
        }

        static BasePlayer Missing(string id) { Server.Print($"no player {id}"); return null; }

        static void Build(BasePlayer player, string prefab, Vector3 pos)
        {
            if (player == null) return;
            var planner = new Planner { owner = player };
            if (Server.CallHook("CanBuild", planner, new Construction { fullName = prefab }, new Construction.Target()) != null)
            { Server.Print($"[build] {prefab} refused"); return; }
            Spawn(prefab, player.userID, pos);
        }

        static void Spawn(string prefab, ulong owner, Vector3 pos)
        {
            var entity = GameManager.server.CreateEntity(prefab, pos);
            entity.OwnerID = owner;
            entity.Spawn();
            Server.Print($"[spawned] {entity.ShortPrefabName} {entity.net.ID.Value}");
        }

        static void Hit(string[] p)
        {
            var attacker = (BaseEntity)Server.FindPlayer(p[1]) ?? Server.FindEntity(p[1]) as BaseEntity;
            var target = (BaseEntity)Server.FindPlayer(p[2]) ?? Server.FindEntity(p[2]) as BaseEntity;
            if (target is not BaseCombatEntity victim) { Server.Print($"no target {p[2]}"); return; }
            var info = new HitInfo { Initiator = attacker, HitEntity = victim, isHeadshot = p.Contains("head") };
            var type = p.Length > 4 && System.Enum.TryParse<Rust.DamageType>(p[4], true, out var t) ? t : Rust.DamageType.Bullet;
            info.damageTypes.Set(type, F(p[3]));
            Server.Damage(victim, info);
        }

        static void Gather(string how, BasePlayer player, string shortname, int amount)
        {
            var item = player == null ? null : ItemManager.CreateByName(shortname, amount);
            if (item == null) { Server.Print($"no item {shortname}"); return; }
            // The hook's result is ignored and the item is always given; in the game a non-null
            // return from OnDispenserGather stops the default gather.
            if (how == "gather") Server.CallHook("OnDispenserGather", new ResourceDispenser(), player, item);
            else Server.CallHook("OnCollectiblePickup", new CollectibleEntity(), player);
            player.GiveItem(item);
            Server.Print($"[{how}] {player.displayName} {shortname} x{amount}");
        }

        static void Inventory(BasePlayer player)
        {
            string List(ItemContainer c) => string.Join(", ", c.itemList.Select(i => $"{i.info.shortname} x{i.amount}"));
            Server.Print($"[inv] {player.displayName} main: {List(player.inventory.containerMain)}");
            Server.Print($"[inv] {player.displayName} belt: {List(player.inventory.containerBelt)}");
            Server.Print($"[inv] {player.displayName} wear: {List(player.inventory.containerWear)}");
            var bps = ItemManager.GetItemDefinitions().Where(d => player.blueprints.IsUnlocked(d)).Select(d => d.shortname);
            Server.Print($"[inv] {player.displayName} blueprints: {string.Join(", ", bps)}");
        }

        static void Entities()
        {
            foreach (var e in BaseNetworkable.serverEntities.OfType<BaseEntity>())
            {
                var extra = e switch
                {
                    StorageContainer s => "contents: " + string.Join(", ", s.inventory.itemList.Select(i => $"{i.info.shortname} x{i.amount}")),
                    VendingMachineMapMarker v => $"name: {v.markerShopName}",
                    MapMarkerGenericRadius r => $"radius: {r.radius} parent: {r.parent?.net.ID.Value}",
                    _ => "",
                };
                var health = e is BaseCombatEntity c ? $" health {c.health:0.#}" : "";
                Server.Print($"[ent] {e.net.ID.Value} {e.GetType().Name} {e.ShortPrefabName} owner {e.OwnerID} at {e.transform.position}{health} {extra}".TrimEnd());
            }
        }
    }
}
