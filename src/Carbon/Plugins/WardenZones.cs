/*
 * Manages PvP and PvE rules on a Rust server using elliptical zones that are kept in a data file
 * and replaced through console commands. Each zone is an ellipse on the map's x/z plane that can
 * be rotated; the first enabled zone that contains a position decides the rule there, and
 * positions outside every zone follow a global mode. The damage hook compares the rules at the
 * attacker's and the victim's positions and cancels player-versus-player hits unless both are pvp.
 * A per-player tick compares the current zone id with a cache to announce entries and exits.
 * Commands that change the zones or the mode clear that cache and save at once.
 */
using Carbon.Plugins;
using ConVar;
using Network;
using Oxide.Core;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Oxide.Plugins;
using System;
using System.Text;

namespace Carbon.Plugins
{
    /// <summary>
    /// Zone data lives in the plugin's data file under the plugin Name, so a load and a save use
    /// the same file.
    /// </summary>
    [Info("WardenZones", "LanvaRel", "1.0.0")]
    [Description("Zone-based PVP/PVE management. Controlled via LanvaRel dashboard.")]
    public class WardenZones : CarbonPlugin
    {
        // Data
        class ZoneDefinition
        {
            /// <summary>
            /// Compared by OnPlayerTick to detect zone changes, so ids should differ between zones.
            /// </summary>
            public string Id       = "";
            public string Name     = "Zone";
            /// <summary>
            /// Any value other than "pvp" or "safe" acts as pve: the damage hook only allows hits
            /// under "pvp", and messages fall through to the PVE label.
            /// </summary>
            public string Type     = "pvp"; // pvp | pve | safe
            public float X;
            /// <summary>
            /// Used as the world z coordinate in GetZoneAt, not as height.
            /// </summary>
            public float Y;
            /// <summary>
            /// Semi-axes along the zone's local x and z after rotation; GetZoneAt treats values
            /// below 1 as 1.
            /// </summary>
            public float RadiusX   = 200f;
            public float RadiusY   = 200f;
            /// <summary>
            /// Degrees; GetZoneAt rotates the offset by its negative to reach zone space.
            /// </summary>
            public float Rotation  = 0f;
            /// <summary>
            /// Disabled zones are skipped by GetZoneAt, so they affect neither damage nor messages.
            /// </summary>
            public bool  Enabled   = true;
        }

        class PluginData
        {
            /// <summary>
            /// Rule used wherever no enabled zone covers a position; CmdGlobal only sets "pvp" or
            /// "pve".
            /// </summary>
            public string GlobalMode = "pvp";
            public List<ZoneDefinition> Zones = new List<ZoneDefinition>();
        }

        private PluginData _data = new PluginData();
        private bool _dataUnreadable; // the data file failed to load, so it is not written over

        // Cache: playerId to current zone id (empty = no zone)
        private readonly Dictionary<ulong, string?> _playerZoneCache = new Dictionary<ulong, string?>();

        // Lifecycle
        void Init()
        {
            LoadData();
            Puts($"[WardenZones] Loaded — GlobalMode={_data.GlobalMode}, Zones={_data.Zones.Count}");
        }

        void OnServerSave() => SaveData();
        void Unload()       => SaveData();

        // Persistence
        void LoadData()
        {
            try
            {
                // A missing file or a read that returns null falls back to defaults; a corrupt
                // file is reported and falls back too, but is not written over.
                _data = Oxide.Core.Interface.Oxide.DataFileSystem.ReadObject<PluginData>(Name) ?? new PluginData();
            }
            catch (Exception ex) { PrintError($"[WardenZones] LoadData — {ex.Message}"); _data = new PluginData(); _dataUnreadable = true; }
        }

        void SaveData()
        {
            // The commands call this right after a change, so while the file is unreadable their
            // edits last only until the plugin unloads.
            if (!_dataUnreadable) Oxide.Core.Interface.Oxide.DataFileSystem.WriteObject(Name, _data, false);
        }

        // Command: wardenzones.set
        // Called via RCON with the zone list as JSON.
        [ConsoleCommand("wardenzones.set")]
        void CmdSet(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) { arg.ReplyWith("Server-side only."); return; }

            // The whole argument string is parsed as a JSON array of zones, which replaces the
            // list instead of merging with it.
            string json = arg.FullString;
            if (string.IsNullOrEmpty(json)) { arg.ReplyWith("Usage: wardenzones.set <json>"); return; }

            try
            {
                var zones = JsonConvert.DeserializeObject<List<ZoneDefinition>>(json);
                // A JSON literal null deserializes to null, which leaves an empty zone list.
                _data.Zones = zones ?? new List<ZoneDefinition>();
                // Clearing the cache makes the next tick re-announce the zone each player stands
                // in, because a missing entry never matches.
                _playerZoneCache.Clear();
                SaveData();
                arg.ReplyWith($"[WardenZones] Updated — {_data.Zones.Count} zones loaded.");
                Puts($"[WardenZones] Zones updated via RCON — {_data.Zones.Count} zones.");
            }
            catch (Exception ex)
            {
                // On a parse error the earlier zones stay unchanged and nothing is saved.
                arg.ReplyWith($"[WardenZones] Parse error: {ex.Message}");
            }
        }

        // Command: wardenzones.global
        [ConsoleCommand("wardenzones.global")]
        void CmdGlobal(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) { arg.ReplyWith("Server-side only."); return; }

            // Input is lowercased, so "PVE" is accepted; "safe" is rejected because only zones can
            // be safe.
            string mode = arg.GetString(0, "")?.ToLower();
            if (mode != "pvp" && mode != "pve")
            {
                arg.ReplyWith("Usage: wardenzones.global pvp|pve"); return;
            }

            _data.GlobalMode = mode;
            _playerZoneCache.Clear();
            SaveData();
            arg.ReplyWith($"[WardenZones] Global mode set to {mode.ToUpper()}.");
            Puts($"[WardenZones] Global mode → {mode.ToUpper()}");

            // Broadcast server-wide PvP/PvE announcement
            Server.Broadcast($"<color=#fb923c>[WardenZones]</color> Server combat mode changed to <color={(mode == "pvp" ? "#ef4444" : "#22c55e")}>{mode.ToUpper()}</color>.");
        }

        // Command: wardenzones.status
        [ConsoleCommand("wardenzones.status")]
        void CmdStatus(ConsoleSystem.Arg arg)
        {
            // Players counts the cached entries, meaning players seen by the tick since the last
            // clear.
            arg.ReplyWith($"[WardenZones] GlobalMode={_data.GlobalMode}, Zones={_data.Zones.Count}, Players={_playerZoneCache.Count}");
            foreach (var z in _data.Zones)
                arg.ReplyWith($"  [{z.Type.ToUpper()}] {z.Name} ({z.Id}) — enabled={z.Enabled} x={z.X} y={z.Y} rx={z.RadiusX} ry={z.RadiusY}");
        }

        // Command: /zone
        [ChatCommand("zone")]
        void ChatCmdZone(BasePlayer player, string cmd, string[] args)
        {
            // A chat-only report of the position's rule; unlike the tick, it does not touch the
            // cache.
            var zone = GetZoneAt(player.transform.position);
            if (zone != null)
            {
                var color = zone.Type == "pvp" ? "#ef4444" : zone.Type == "safe" ? "#22c55e" : "#fb923c";
                var rule  = zone.Type == "pvp" ? "PvP Zone" : zone.Type == "safe" ? "Safe Zone" : "PvE Zone";
                SendChat(player, $"📍 You are in <color={color}>{zone.Name}</color> — <color={color}>{rule}</color>");
            }
            else
            {
                var color = _data.GlobalMode == "pvp" ? "#ef4444" : "#22c55e";
                SendChat(player, $"📍 No zone — server is <color={color}>{_data.GlobalMode.ToUpper()}</color>");
            }
        }

        // Core hook: deny player-vs-player damage in safe/pve rules
        object OnEntityTakeDamage(BaseCombatEntity entity, HitInfo info)
        {
            if (entity == null || info == null) return null;

            var victim    = entity as BasePlayer;
            var attacker  = info.InitiatorPlayer;

            // Only care about player-vs-player
            if (victim == null || attacker == null) return null;
            // Self-inflicted damage and hits involving NPCs are left to the game.
            if (victim == attacker) return null;
            if (victim.IsNpc || attacker.IsNpc) return null;

            var attackerRule = EffectiveRule(attacker.transform.position);
            var victimRule   = EffectiveRule(victim.transform.position);

            // Safe zone: block all damage
            if (attackerRule == "safe" || victimRule == "safe")
            {
                SendZoneMessage(victim,   "safe");
                SendZoneMessage(attacker, "safe");
                // Returning a non-null value from this hook cancels the damage, and both players
                // get the safe message on every blocked hit.
                return true;
            }

            // PvE: both must be under pvp rules, else block
            bool attackerEnabled = attackerRule == "pvp";
            bool victimEnabled   = victimRule   == "pvp";

            if (!attackerEnabled || !victimEnabled)
            {
                // Example: an attacker in a pve zone hitting a victim in a pvp zone gets "You are
                // in a PVE zone."; only the attacker is told.
                var reason = !attackerEnabled && !victimEnabled ? "You are both in a PVE zone."
                           : !attackerEnabled                    ? "You are in a PVE zone."
                                                                  : "Your target is in a PVE zone.";
                SendZoneMessageRaw(attacker, reason, "#22c55e");
                return true;
            }

            // Null lets the damage go through, which happens only when both positions are under
            // pvp rules.
            return null;
        }

        // Core hook: clear zone cache on connect and disconnect
        void OnPlayerConnected(BasePlayer player)
        {
            if (player == null) return;
            _playerZoneCache.Remove(player.userID);
        }

        void OnPlayerDisconnected(BasePlayer player, string reason)
        {
            if (player == null) return;
            _playerZoneCache.Remove(player.userID);
        }

        // Core hook: zone entry/exit detection (polled, only on zone change)
        void OnPlayerTick(BasePlayer player)
        {
            if (player == null || !player.IsConnected) return;

            var  zone  = GetZoneAt(player.transform.position);
            var  newId = zone?.Id ?? "";

            // On a cache miss lastId is null, so it never equals newId and the change path runs; a
            // player first seen outside every zone only gets "" cached.
            if (_playerZoneCache.TryGetValue(player.userID, out string lastId) && lastId == newId)
                return; // No change

            // Finds the zone the player was last in; it is null after a miss or when the player
            // was outside every zone.
            var oldZone = _data.Zones.Find(z => z.Id == lastId);
            _playerZoneCache[player.userID] = newId;

            // Exited to no zone
            if (oldZone != null && zone == null)
            {
                var color = _data.GlobalMode == "pvp" ? "#ef4444" : "#22c55e";
                SendChat(player, $"Left <color=#fb923c>{oldZone.Name}</color>. Server is <color={color}>{_data.GlobalMode.ToUpper()}</color>.");
                return;
            }

            // Entered a zone
            if (zone != null && zone.Id != lastId)
                SendZoneMessage(player, zone.Type, zone.Name);
        }

        // Zone helpers
        ZoneDefinition? GetZoneAt(Vector3 pos)
        {
            // List order decides overlaps: the first enabled zone that contains the position wins.
            foreach (var z in _data.Zones)
            {
                if (!z.Enabled) continue;
                // Translate to zone local space
                var dx = pos.x - z.X;
                var dz = pos.z - z.Y;
                // Inverse rotation
                var rad = z.Rotation * Mathf.Deg2Rad;
                var cos = Mathf.Cos(-rad);
                var sin = Mathf.Sin(-rad);
                var rx  = cos * dx - sin * dz;
                // Example: Rotation 90, offset dx=0, dz=150 gives rx=150, rz=0; with RadiusX 200
                // and RadiusY 100, 0.75² = 0.5625 ≤ 1, so the point is inside, whereas without
                // rotation nz=1.5 and it would be outside.
                var rz  = sin * dx + cos * dz;
                // Normalized ellipse check
                var nx  = rx / Mathf.Max(z.RadiusX, 1f);
                var nz  = rz / Mathf.Max(z.RadiusY, 1f);
                // Points on the boundary count as inside.
                if (nx * nx + nz * nz <= 1f) return z;
            }
            return null;
        }

        string EffectiveRule(Vector3 pos)
        {
            var zone = GetZoneAt(pos);
            // Gives the zone's type, or the global mode when no zone matches.
            return zone != null ? zone.Type : _data.GlobalMode;
        }

        // Messaging
        void SendZoneMessage(BasePlayer player, string type, string zoneName = "")
        {
            var (color, emoji, label) = type switch
            {
                "pvp"  => ("#ef4444", "⚔",  "PVP Zone"),
                "safe" => ("#3b82f6", "🛡",  "Safe Zone"),
                _      => ("#22c55e", "☘",  "PVE Zone"),
            };
            // The damage hook passes no name, so it shows "Entered Safe Zone — Safe Zone".
            var name = string.IsNullOrEmpty(zoneName) ? label : zoneName;
            SendChat(player, $"{emoji} Entered <color={color}>{name}</color> — <color={color}>{label}</color>");
        }

        void SendZoneMessageRaw(BasePlayer player, string msg, string color)
        {
            SendChat(player, $"<color={color}>{msg}</color>");
        }

        void SendChat(BasePlayer player, string msg)
        {
            // Every message goes out with the same orange [WardenZones] prefix.
            Player.Message(player, msg, $"<color=#fb923c>[WardenZones]</color>");
        }
    }
}
