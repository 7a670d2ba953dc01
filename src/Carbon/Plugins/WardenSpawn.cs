/*
 * Replaces the game's spawn position with points from named zones kept in a data file. The file is
 * loaded at Init and written back after each console update and on Unload. On each spawn an
 * in-memory set of user IDs decides whether the player counts as new. Zones are then filtered by
 * flags and group, one is picked by weight, and a point is taken with a random offset inside
 * SpawnRadius. New players can also be teleported a second after connecting, and server-side
 * console commands replace or report the zones and config as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Plugins;
using Facepunch;
using Newtonsoft.Json;
using Oxide.Core;
using UnityEngine;

namespace Carbon.Plugins
{
    [Info("WardenSpawn", "LanvaRel", "1.0.0")]
    [Description("Custom spawn point management — named spawn zones, respawn rules, new player overrides. Managed via LanvaRel.")]
    public class WardenSpawn : CarbonPlugin
    {
        // ── Classes ───────────────────────────────────────────────────────────

        private class SpawnData
        {
            /// <summary>
            /// Both members start non-null, so a fresh SpawnData or one read from JSON without
            /// these keys can be used at once.
            /// </summary>
            public List<SpawnZone>  Zones  = new List<SpawnZone>();
            public SpawnConfig      Config = new SpawnConfig();
        }

        private class SpawnZone
        {
            /// <summary>
            /// Takes the first 8 of the 32 hex digits in the GUID's "N" format; a zone read from
            /// JSON without an Id gets a new one.
            /// </summary>
            public string        Id             = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string        Name           = "Spawn Zone";
            public bool          Enabled        = true;
            public bool          NewPlayersOnly;   // only for brand new connections
            /// <summary>
            /// A zone with both this and NewPlayersOnly set is never eligible, because SelectZone
            /// drops it for new players and for respawns alike.
            /// </summary>
            public bool          RespawnOnly;      // only for respawns (not first join)
            public List<SpawnPoint> Points      = new List<SpawnPoint>();
            /// <summary>
            /// Null or empty turns the group check off.
            /// </summary>
            public string        RequiredGroup  = "";   // if set, only members of this group
            /// <summary>
            /// Example: two eligible zones with weights 1 and 3 give totalWeight 4, so the first is
            /// picked 1 time in 4.
            /// </summary>
            public int           Weight         = 1;    // higher = more likely to be chosen
        }

        private class SpawnPoint
        {
            public float X, Y, Z;
            /// <summary>
            /// Degrees, as Quaternion.Euler takes them.
            /// </summary>
            public float Yaw; // rotation on Y axis
        }

        private class SpawnConfig
        {
            public bool  Enabled           = true;
            /// <summary>
            /// Read only in OnPlayerConnected, and only for new players when UseForNewPlayers is
            /// also on.
            /// </summary>
            public bool  TeleportOnSpawn   = false;  // force-teleport rather than spawn-point
            public bool  UseForNewPlayers  = true;
            public bool  UseForRespawns    = true;
            /// <summary>
            /// Zero or negative returns the stored point exactly.
            /// </summary>
            public float SpawnRadius       = 2f;    // random offset within this radius of chosen point
        }

        // ── State ─────────────────────────────────────────────────────────────

        private SpawnData             _data;
        private bool _dataUnreadable; // the data file failed to load, so it is not written over
        /// <summary>
        /// Kept in memory only, so after a server restart every player counts as new until they
        /// connect or spawn.
        /// </summary>
        private HashSet<string>       _hasSpawned = new HashSet<string>(); // first-join tracking
        /// <summary>
        /// One shared generator serves both zone and point picks.
        /// </summary>
        private readonly System.Random _random = new System.Random();

        // ── Init ──────────────────────────────────────────────────────────────

        private void Init()
        {
            Puts("[WardenSpawn] Initialising v1.0.0...");
            // LoadData catches its own read errors, so this catch mainly guards the summary line;
            // in both paths _data ends non-null.
            try
            {
                LoadData();
                Puts($"[WardenSpawn] Loaded — {_data.Zones.Count} zones, {_data.Zones.Sum(z => z.Points.Count)} points.");
            }
            catch (Exception ex)
            {
                PrintError($"[WardenSpawn] FATAL: {ex.Message}");
                _data = new SpawnData();
            }
            Puts("[WardenSpawn] Ready.");
        }

        private void OnServerInitialized()
        {
            // Pre-populate _hasSpawned for players already online (avoid re-spawning on reload)
            foreach (var p in BasePlayer.activePlayerList)
                _hasSpawned.Add(p.UserIDString);
        }

        private void Unload()
        {
            // SaveData already catches and logs, and it skips writing when the file could not be
            // read.
            try { SaveData(); } catch { }
        }

        // ── Hooks ─────────────────────────────────────────────────────────────

        private object OnPlayerRespawn(BasePlayer player, BasePlayer.SpawnPoint sp)
        {
            // Returning null leaves the game's own spawn point in place.
            if (!_data.Config.Enabled || player == null) return null;

            bool isNew = !_hasSpawned.Contains(player.UserIDString);
            // The player is marked before the config check, so a first spawn that this plugin
            // skips still makes the next one count as a respawn.
            _hasSpawned.Add(player.UserIDString);
            if (isNew ? !_data.Config.UseForNewPlayers : !_data.Config.UseForRespawns) return null;

            var zone = SelectZone(player, isNew);
            if (zone == null || zone.Points.Count == 0) return null;

            var point = SelectPoint(zone);
            if (point == null) return null;

            // Only yaw is applied, and Y is used as stored, so points should be recorded at
            // standing height.
            return new BasePlayer.SpawnPoint
            {
                pos = new Vector3(point.X, point.Y, point.Z),
                rot = Quaternion.Euler(0f, point.Yaw, 0f),
            };
        }

        private void OnPlayerConnected(BasePlayer player)
        {
            if (player == null) return;

            // Read before the Add at the end, so any later OnPlayerRespawn for this player in the
            // same session takes the respawn path.
            bool isNew = !_hasSpawned.Contains(player.UserIDString);

            if (isNew && _data.Config.Enabled && _data.Config.UseForNewPlayers && _data.Config.TeleportOnSpawn)
            {
                var zone = SelectZone(player, true);
                var point = zone != null && zone.Points.Count > 0 ? SelectPoint(zone) : null;
                if (point != null)
                {
                    // The teleport waits a second and sets position only, not Yaw; the connection
                    // check covers a player who left in the meantime.
                    timer.Once(1f, () =>
                    {
                        if (player != null && player.IsConnected)
                            player.Teleport(new Vector3(point.X, point.Y, point.Z));
                    });
                }
            }

            _hasSpawned.Add(player.UserIDString);
        }

        // ── Zone selection ────────────────────────────────────────────────────

        private SpawnZone SelectZone(BasePlayer player, bool isNew)
        {
            // Zones with no points are dropped here, so the weighted pick below never returns an
            // empty zone.
            var eligible = _data.Zones
                .Where(z =>
                {
                    if (!z.Enabled) return false;
                    if (z.Points.Count == 0) return false;
                    if (isNew && z.RespawnOnly) return false;
                    if (!isNew && z.NewPlayersOnly) return false;
                    if (!string.IsNullOrEmpty(z.RequiredGroup) &&
                        !permission.UserHasGroup(player.UserIDString, z.RequiredGroup))
                        return false;
                    return true;
                })
                .ToList();

            if (eligible.Count == 0) return null;

            // Weighted random selection
            int totalWeight = eligible.Sum(z => z.Weight);
            // roll falls in [0, totalWeight), and the loop returns the first zone whose running
            // total exceeds it: with weights 1 and 3, roll 0 gives the first zone and rolls 1 to 3
            // give the second.
            int roll = _random.Next(totalWeight);
            int acc = 0;
            foreach (var zone in eligible)
            {
                acc += zone.Weight;
                if (roll < acc) return zone;
            }
            // Reached only when no running total exceeds roll, as when every weight is 0, so
            // totalWeight is 0, roll is 0 and the test never passes.
            return eligible.Last();
        }

        private SpawnPoint SelectPoint(SpawnZone zone)
        {
            if (zone.Points.Count == 0) return null;

            // Each point in the zone is equally likely; Weight only affects which zone is picked.
            var point = zone.Points[_random.Next(zone.Points.Count)];
            float radius = _data.Config.SpawnRadius;
            if (radius <= 0f) return point;

            // Apply random offset within radius
            float angle = (float)(_random.NextDouble() * Math.PI * 2);
            // The square root spreads the points evenly over the disc's area; without it they
            // would cluster near the centre. Example: radius 2 and a draw of 0.25 give dist 1.
            float dist  = (float)(Math.Sqrt(_random.NextDouble()) * radius);
            // A new point is returned, so the stored one is not changed; only X and Z move.
            return new SpawnPoint
            {
                X   = point.X + dist * (float)Math.Cos(angle),
                Y   = point.Y,
                Z   = point.Z + dist * (float)Math.Sin(angle),
                Yaw = point.Yaw,
            };
        }

        // ── Console commands ──────────────────────────────────────────────────

        [ConsoleCommand("wardenspawn.setzones")]
        private void CmdSetZones(ConsoleSystem.Arg arg)
        {
            // Only the server console or RCON may run this; player-issued calls get no reply.
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1)
            {
                arg.ReplyWith("Usage: wardenspawn.setzones <json>");
                return;
            }
            try
            {
                // The console splits its input at spaces, so the parts are joined back into one
                // JSON string. The whole list is replaced, JSON null gives an empty list, and a
                // parse error keeps the old zones because the assignment never runs.
                _data.Zones = JsonConvert.DeserializeObject<List<SpawnZone>>(string.Join(" ", arg.Args))
                    ?? new List<SpawnZone>();
                // SaveData logs and swallows its own errors, so the reply below says OK even when
                // the write was skipped or failed.
                SaveData();
                arg.ReplyWith($"OK zones={_data.Zones.Count} points={_data.Zones.Sum(z => z.Points.Count)}");
            }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenspawn.setconfig")]
        private void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1)
            {
                arg.ReplyWith("Usage: wardenspawn.setconfig <json>");
                return;
            }
            try
            {
                // The whole config is replaced; fields missing from the JSON take SpawnConfig's
                // defaults.
                _data.Config = JsonConvert.DeserializeObject<SpawnConfig>(string.Join(" ", arg.Args))
                    ?? new SpawnConfig();
                SaveData();
                arg.ReplyWith("OK");
            }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenspawn.status")]
        private void CmdStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            arg.ReplyWith(JsonConvert.SerializeObject(new
            {
                enabled     = _data.Config.Enabled,
                zones       = _data.Zones.Count,
                active_zones = _data.Zones.Count(z => z.Enabled),
                total_points = _data.Zones.Sum(z => z.Points.Count),
            }));
        }

        [ConsoleCommand("wardenspawn.getzones")]
        private void CmdGetZones(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            arg.ReplyWith(JsonConvert.SerializeObject(_data.Zones));
        }

        [ConsoleCommand("wardenspawn.getpos")]
        private void CmdGetPos(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Lets an operator read off coordinates to use as spawn points. Values are rounded to
            // 0.1, and yaw falls back to 0 when eyes is null.
            var players = BasePlayer.activePlayerList
                .Select(p => new
                {
                    name  = p.displayName,
                    steam = p.UserIDString,
                    x     = Math.Round(p.transform.position.x, 1),
                    y     = Math.Round(p.transform.position.y, 1),
                    z     = Math.Round(p.transform.position.z, 1),
                    yaw   = Math.Round(p.eyes?.rotation.eulerAngles.y ?? 0, 1),
                })
                .ToList();
            arg.ReplyWith(JsonConvert.SerializeObject(players));
        }

        // ── Persistence ───────────────────────────────────────────────────────

        private void LoadData()
        {
            // An unreadable or missing file falls back to empty defaults; an unreadable one is
            // reported and never overwritten.
            try { _data = Interface.Oxide.DataFileSystem.ReadObject<SpawnData>("WardenSpawn") ?? new SpawnData(); }
            catch (Exception ex) { PrintError($"[WardenSpawn] LoadData — {ex.Message}"); _data = new SpawnData(); _dataUnreadable = true; }
        }

        private void SaveData()
        {
            // Leaves an unreadable file as it is; changes made since then stay in memory only.
            if (_dataUnreadable) return;
            try { Interface.Oxide.DataFileSystem.WriteObject("WardenSpawn", _data); }
            catch (Exception ex) { PrintError($"[WardenSpawn] SaveData — {ex.Message}"); }
        }
    }
}
