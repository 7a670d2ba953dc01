/*
 * Keeps per-player memberships in named groups with optional expiry times, and mirrors each
 * membership into the platform's permission groups. All state lives in one GateData object, which
 * is read from and written to the "WardenGate" data file. Server-side console commands replace
 * group definitions and config wholesale, assign through AssignGroup, remove entries and report
 * state as JSON. Expiry is a Unix-seconds timestamp per player and group, with 0 meaning
 * permanent. A 60-second timer, each player connect and server start all drop lapsed entries from
 * both the record and the permission group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace Carbon.Plugins
{
    // ============================================================
    // WardenGate — Group & VIP Manager
    // ============================================================

    [Info("WardenGate", "LanvaRel", "1.0.0")]
    [Description("Permission group management — VIP tiers, group assignment, expiry, and cross-mod integration. Fully managed via LanvaRel.")]
    public class WardenGate : CarbonPlugin
    {
        // ----------------------------------------------------------
        // Data
        // ----------------------------------------------------------
        private class GateData
        {
            /// <summary>
            /// Lookups by Id are linear FirstOrDefault scans, so if Ids are duplicated the earliest
            /// definition wins.
            /// </summary>
            public List<GateGroup> Groups = new List<GateGroup>();
            /// <summary>
            /// Keyed by SteamId string; records are created only by AssignGroup and are never
            /// deleted, even when their group map becomes empty.
            /// </summary>
            public Dictionary<string, PlayerGroupData> Players = new Dictionary<string, PlayerGroupData>();
            public GateConfig Config = new GateConfig();
        }

        private class GateGroup
        {
            public string Id;
            public string Name;
            public string OxideGroup;      // actual permission group name
            /// <summary>
            /// Only used to order GetActiveGroups results, highest first.
            /// </summary>
            public int    Priority;
            public bool   AutoExpire;
            public string Description = "";
            /// <summary>
            /// Disabled groups are hidden from GetActiveGroups and skipped at server start, but
            /// their timed entries are still removed by the periodic sweep.
            /// </summary>
            public bool   Enabled = true;
            public string Colour = "#f5a623";
            public string BadgePrefix = "";
            /// <summary>
            /// 2592000 seconds is 30 days (2592000 / 86400).
            /// </summary>
            public long   DefaultDuration = 2592000;
        }

        private class PlayerGroupData
        {
            public string SteamId;
            public string DisplayName;
            // groupId -> expiry unix timestamp (0 = permanent)
            public Dictionary<string, long> Groups = new Dictionary<string, long>();
        }

        private class GateConfig
        {
            public bool   AnnounceAssignment = true;
            public bool   AnnounceExpiry     = true;
            /// <summary>
            /// Gates only the connect message; the mygroup chat command ignores it.
            /// </summary>
            public bool   ShowGroupOnJoin    = true;
        }

        /// <summary>
        /// Null until Init runs; Init falls back to an empty GateData on failure, so later hooks do
        /// not meet null.
        /// </summary>
        private GateData _data;
        /// <summary>
        /// Held so Unload can stop the sweep.
        /// </summary>
        private Timer _expiryTimer;

        // ----------------------------------------------------------
        // Init
        // ----------------------------------------------------------
        void Init()
        {
            Puts("[WardenGate] Initialising v1.0.0...");
            // If anything escapes here, whatever was loaded is discarded for an empty GateData.
            try { LoadData(); SyncOxideGroups(); Puts($"[WardenGate] Loaded — {_data.Groups.Count} groups, {_data.Players.Count} player records."); }
            catch (Exception e) { PrintError($"[WardenGate] FATAL: Init failed — {e.Message}"); _data = new GateData(); }
            // Starts even after a failed load; with a 60 s period an entry can outlive its expiry
            // by up to about a minute.
            _expiryTimer = timer.Every(60f, CheckExpiredGroups);
            Puts("[WardenGate] Ready.");
        }

        void OnServerInitialized()
        {
            // Re-apply Oxide group memberships in case of restart
            foreach (var pd in _data.Players)
            {
                // ToList takes a snapshot so entries can be removed from Groups inside the loop.
                foreach (var gkv in pd.Value.Groups.ToList())
                {
                    var grp = _data.Groups.FirstOrDefault(g => g.Id == gkv.Key);
                    // Entries for unknown or disabled groups are left as they are, neither removed
                    // nor re-added, even if lapsed.
                    if (grp == null || !grp.Enabled) continue;
                    // Strict comparison: an entry whose expiry equals the current second still
                    // counts as active.
                    if (gkv.Value > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() > gkv.Value)
                    {
                        RemoveOxideGroup(pd.Key, grp.OxideGroup);
                        pd.Value.Groups.Remove(gkv.Key);
                    }
                    else
                    {
                        // The permission group is created first so the user add has a group to
                        // join.
                        EnsureOxideGroup(grp.OxideGroup);
                        AddOxideGroup(pd.Key, grp.OxideGroup);
                    }
                }
            }
            // Saves even when nothing changed.
            SaveData();
            Puts("[WardenGate] Group memberships re-applied on server init.");
        }

        void Unload()
        {
            _expiryTimer?.Destroy();
            // Save errors are ignored here so unloading always completes.
            try { SaveData(); } catch { /* swallow — never crash on unload */ }
        }

        // ----------------------------------------------------------
        // Hooks
        // ----------------------------------------------------------
        void OnPlayerConnected(BasePlayer player)
        {
            // Players with no record get no message and no name refresh.
            if (player == null || player.IsNpc) return;
            if (!_data.Players.TryGetValue(player.UserIDString, out var pd)) return;
            // The refreshed name reaches disk only if a later step in this method saves.
            pd.DisplayName = player.displayName;
            // Lapsed entries are removed silently here, without the broadcast the timer sweep
            // sends.
            CheckExpiredGroupsForPlayer(player.UserIDString, player.displayName);
            if (!_data.Config.ShowGroupOnJoin) return;
            var activeGroups = GetActiveGroups(player.UserIDString);
            if (activeGroups.Count == 0) return;
            var names = string.Join(", ", activeGroups.Select(g =>
            {
                // The indexer cannot miss, because GetActiveGroups returns only groups whose Id is
                // a key in this player's map.
                var exp = pd.Groups[g.Id];
                var expStr = exp == 0 ? "permanent" : $"expires {FormatExpiry(exp)}";
                return $"<color={g.Colour}>{g.Name}</color> ({expStr})";
            }));
            NextFrame(() =>
            {
                player.SendConsoleCommand("chat.add", 2, "0",
                    $"<color=#f5a623>[WardenGate]</color> Your groups: {names}");
            });
        }

        // ----------------------------------------------------------
        // IPC surface (ConsoleSystem commands)
        // ----------------------------------------------------------

        [ConsoleCommand("wardengate.setgroups")]
        void CmdSetGroups(ConsoleSystem.Arg arg)
        {
            // Calls from player clients are ignored without a reply.
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1)
            {
                arg.ReplyWith("Usage: wardengate.setgroups <json>");
                return;
            }
            try
            {
                // Console arguments arrive split on whitespace, so they are rejoined into one JSON
                // string.
                var json = string.Join(" ", arg.Args);
                var groups = JsonConvert.DeserializeObject<List<GateGroup>>(json);
                if (groups == null) { arg.ReplyWith("ERROR null parse"); return; }
                // Permission groups are ensured before the list is replaced.
                foreach (var group in groups.Where(g => g.Enabled && !string.IsNullOrEmpty(g.OxideGroup)))
                    EnsureOxideGroup(group.OxideGroup);
                // Replaces all definitions; player entries for Ids no longer present stay and are
                // then skipped or shown by raw Id.
                _data.Groups = groups;
                SaveData();
                arg.ReplyWith($"OK groups={_data.Groups.Count}");
            }
            catch (Exception e) { arg.ReplyWith($"ERROR {e.Message}"); }
        }

        [ConsoleCommand("wardengate.setconfig")]
        void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1)
            {
                arg.ReplyWith("Usage: wardengate.setconfig <json>");
                return;
            }
            try
            {
                var json = string.Join(" ", arg.Args);
                // A JSON null gives all defaults; fields missing from the JSON keep their
                // initializer values (true).
                _data.Config = JsonConvert.DeserializeObject<GateConfig>(json) ?? new GateConfig();
                SaveData();
                arg.ReplyWith("OK");
            }
            catch (Exception e) { arg.ReplyWith($"ERROR {e.Message}"); }
        }

        [ConsoleCommand("wardengate.assign")]
        void CmdAssign(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 2)
            {
                arg.ReplyWith("Usage: wardengate.assign <steamid> <groupid> [duration_seconds]");
                return;
            }
            var targetId = arg.Args[0];
            var groupId  = arg.Args[1];
            long dur = 0;
            // A parse failure leaves dur at 0, which AssignGroup treats as permanent.
            if (arg.Args.Length > 2) long.TryParse(arg.Args[2], out dur);
            // Matches the exact Id or a case-insensitive Name, first hit in list order; disabled
            // groups can still be assigned.
            var group = _data.Groups.FirstOrDefault(g => g.Id == groupId || g.Name.ToLower() == groupId.ToLower());
            if (group == null) { arg.ReplyWith($"ERROR group '{groupId}' not found"); return; }
            // Reassigning overwrites the expiry rather than extending it: 3600 on an entry with 10
            // days left leaves one hour.
            AssignGroup(targetId, group, dur);
            var expStr = dur == 0 ? "permanent" : $"expires in {FormatDuration(dur)}";
            arg.ReplyWith($"OK assigned={group.Name} player={targetId} ({expStr})");
        }

        [ConsoleCommand("wardengate.remove")]
        void CmdRemove(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 2)
            {
                arg.ReplyWith("Usage: wardengate.remove <steamid> <groupid>");
                return;
            }
            var targetId = arg.Args[0];
            var groupId  = arg.Args[1];
            var group = _data.Groups.FirstOrDefault(g => g.Id == groupId || g.Name.ToLower() == groupId.ToLower());
            if (group == null) { arg.ReplyWith($"ERROR group '{groupId}' not found"); return; }
            if (!_data.Players.TryGetValue(targetId, out var pd) || !pd.Groups.ContainsKey(group.Id))
            {
                arg.ReplyWith($"ERROR player {targetId} is not in group '{group.Name}'");
                return;
            }
            // Only the entry is removed; the player record itself stays.
            pd.Groups.Remove(group.Id);
            RemoveOxideGroup(targetId, group.OxideGroup);
            SaveData();
            arg.ReplyWith($"OK removed={group.Name} player={targetId}");
        }

        [ConsoleCommand("wardengate.getgroups")]
        void CmdGetGroups(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Returns every definition, disabled ones included.
            arg.ReplyWith(JsonConvert.SerializeObject(_data.Groups));
        }

        [ConsoleCommand("wardengate.getplayer")]
        void CmdGetPlayer(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1)
            {
                arg.ReplyWith("Usage: wardengate.getplayer <steamid>");
                return;
            }
            var targetId = arg.Args[0];
            if (!_data.Players.TryGetValue(targetId, out var pd))
            {
                arg.ReplyWith($"ERROR no record for {targetId}");
                return;
            }
            // Entries may show IsExpired true when they have lapsed but the sweep has not yet run.
            var result = new
            {
                SteamId = pd.SteamId,
                DisplayName = pd.DisplayName,
                Groups = pd.Groups.Select(kv =>
                {
                    var g = _data.Groups.FirstOrDefault(x => x.Id == kv.Key);
                    return new
                    {
                        GroupId = kv.Key,
                        GroupName = g?.Name ?? kv.Key,
                        ExpiresAt = kv.Value,
                        IsPermanent = kv.Value == 0,
                        IsExpired = kv.Value > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() > kv.Value
                    };
                }).ToList()
            };
            arg.ReplyWith(JsonConvert.SerializeObject(result));
        }

        [ConsoleCommand("wardengate.getall")]
        void CmdGetAll(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Unlike getplayer, entries here carry no IsExpired flag.
            var result = _data.Players.Values.Select(pd => new
            {
                SteamId = pd.SteamId,
                DisplayName = pd.DisplayName,
                Groups = pd.Groups.Select(kv =>
                {
                    var g = _data.Groups.FirstOrDefault(x => x.Id == kv.Key);
                    return new
                    {
                        GroupId = kv.Key,
                        GroupName = g?.Name ?? kv.Key,
                        ExpiresAt = kv.Value,
                        IsPermanent = kv.Value == 0
                    };
                }).ToList()
            }).ToList();
            arg.ReplyWith(JsonConvert.SerializeObject(result));
        }

        [ConsoleCommand("wardengate.status")]
        void CmdStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Counts records with any entry, including lapsed or unknown-group entries not yet
            // swept.
            var activeCount = _data.Players.Values.Count(p => p.Groups.Count > 0);
            arg.ReplyWith(JsonConvert.SerializeObject(new
            {
                TotalGroups = _data.Groups.Count,
                PlayersWithGroups = activeCount,
                TotalPlayerRecords = _data.Players.Count,
            }));
        }

        // ----------------------------------------------------------
        // Chat commands
        // ----------------------------------------------------------

        [ChatCommand("mygroup")]
        void ChatMyGroup(BasePlayer player, string cmd, string[] args)
        {
            // An empty list is returned for players with no record, so the indexer below is
            // reached only when a record exists.
            var groups = GetActiveGroups(player.UserIDString);
            if (groups.Count == 0) { SendReply(player, "<color=#f5a623>[WardenGate]</color> You have no special group."); return; }
            var pd = _data.Players[player.UserIDString];
            var lines = groups.Select(g =>
            {
                var exp = pd.Groups[g.Id];
                var expStr = exp == 0 ? "Permanent" : $"Expires {FormatExpiry(exp)}";
                return $"  <color={g.Colour}>{g.Name}</color> — {expStr}";
            });
            SendReply(player, "<color=#f5a623>[WardenGate]</color> Your groups:\n" + string.Join("\n", lines));
        }

        // ----------------------------------------------------------
        // Core logic
        // ----------------------------------------------------------
        void AssignGroup(string steamId, GateGroup group, long durationSeconds)
        {
            // The first assignment creates the record, taking the name from online players or
            // falling back to the SteamId.
            if (!_data.Players.ContainsKey(steamId))
            {
                var name = BasePlayer.activePlayerList.FirstOrDefault(p => p.UserIDString == steamId)?.displayName ?? steamId;
                _data.Players[steamId] = new PlayerGroupData { SteamId = steamId, DisplayName = name, Groups = new Dictionary<string, long>() };
            }
            // At now = 1,000,000 with 86400 seconds, expiresAt = 1,086,400; 0 or negative
            // durations give 0 (permanent).
            long expiresAt = durationSeconds <= 0 ? 0 : Now() + durationSeconds;
            _data.Players[steamId].Groups[group.Id] = expiresAt;
            EnsureOxideGroup(group.OxideGroup);
            AddOxideGroup(steamId, group.OxideGroup);
            SaveData();
            if (_data.Config.AnnounceAssignment)
            {
                var durStr = expiresAt == 0 ? "permanently" : $"for {FormatDuration(durationSeconds)}";
                // Broadcasts to every player.
                Server.Broadcast($"<color=#f5a623>[WardenGate]</color> <color={group.Colour}>{_data.Players[steamId].DisplayName}</color> has been assigned <color={group.Colour}>{group.Name}</color> {durStr}.");
            }
            // Logs the duration in seconds, not the resulting timestamp.
            Puts($"[WardenGate] Assigned {group.Name} to {steamId} expiry={durationSeconds}s");
        }

        void CheckExpiredGroups()
        {
            bool dirty = false;
            long now = Now();
            foreach (var pd in _data.Players)
            {
                foreach (var gkv in pd.Value.Groups.ToList())
                {
                    // Permanent entries are skipped.
                    if (gkv.Value == 0) continue;
                    if (now > gkv.Value)
                    {
                        var group = _data.Groups.FirstOrDefault(g => g.Id == gkv.Key);
                        // If the definition is gone, the group Id itself is used as the permission
                        // group name.
                        RemoveOxideGroup(pd.Key, group?.OxideGroup ?? gkv.Key);
                        pd.Value.Groups.Remove(gkv.Key);
                        dirty = true;
                        // Entries for unknown groups are removed without an announcement.
                        if (_data.Config.AnnounceExpiry && group != null)
                        {
                            Server.Broadcast($"<color=#64748b>[WardenGate]</color> <color={group.Colour}>{pd.Value.DisplayName}</color>'s <color={group.Colour}>{group.Name}</color> group has expired.");
                        }
                        Puts($"[WardenGate] Expired group {gkv.Key} for {pd.Key}");
                    }
                }
            }
            // Writes only when at least one entry was removed.
            if (dirty) SaveData();
        }

        /// <summary>
        /// Same removal rule as the sweep, but for one player and without broadcasts.
        /// </summary>
        void CheckExpiredGroupsForPlayer(string steamId, string displayName)
        {
            if (!_data.Players.TryGetValue(steamId, out var pd)) return;
            long now = Now();
            bool dirty = false;
            foreach (var gkv in pd.Groups.ToList())
            {
                if (gkv.Value == 0) continue;
                if (now > gkv.Value)
                {
                    var group = _data.Groups.FirstOrDefault(g => g.Id == gkv.Key);
                    RemoveOxideGroup(steamId, group?.OxideGroup ?? gkv.Key);
                    pd.Groups.Remove(gkv.Key);
                    dirty = true;
                    Puts($"[WardenGate] Expired group {gkv.Key} for {steamId} on connect");
                }
            }
            if (dirty) SaveData();
        }

        List<GateGroup> GetActiveGroups(string steamId)
        {
            if (!_data.Players.TryGetValue(steamId, out var pd)) return new List<GateGroup>();
            long now = Now();
            // Keeps permanent entries and those with now <= expiry, the same boundary the sweep
            // uses. It then drops unknown or disabled groups and sorts by Priority descending.
            return pd.Groups
                .Where(kv => kv.Value == 0 || now <= kv.Value)
                .Select(kv => _data.Groups.FirstOrDefault(g => g.Id == kv.Key))
                .Where(g => g != null && g.Enabled)
                .OrderByDescending(g => g.Priority)
                .ToList();
        }

        // Sync all configured WardenGate groups into Carbon's permission registry
        void SyncOxideGroups()
        {
            foreach (var group in _data.Groups.Where(g => g.Enabled && !string.IsNullOrEmpty(g.OxideGroup)))
                EnsureOxideGroup(group.OxideGroup);
        }

        void EnsureOxideGroup(string groupName)
        {
            // Empty names are a no-op, so definitions without a permission group are not mirrored.
            if (string.IsNullOrEmpty(groupName)) return;
            // Created with the name as its title and rank 0; failures are logged, not thrown.
            try { if (!permission.GroupExists(groupName)) permission.CreateGroup(groupName, groupName, 0); }
            catch (Exception e) { PrintError($"[WardenGate] EnsureOxideGroup({groupName}) failed — {e.Message}"); }
        }

        void AddOxideGroup(string steamId, string groupName)
        {
            if (string.IsNullOrEmpty(groupName)) return;
            // Checking membership first avoids a duplicate add.
            try { if (!permission.UserHasGroup(steamId, groupName)) permission.AddUserGroup(steamId, groupName, false); }
            catch (Exception e) { PrintError($"[WardenGate] AddOxideGroup({steamId},{groupName}) failed — {e.Message}"); }
        }

        void RemoveOxideGroup(string steamId, string groupName)
        {
            if (string.IsNullOrEmpty(groupName)) return;
            try { if (permission.UserHasGroup(steamId, groupName)) permission.RemoveUserGroup(steamId, groupName); }
            catch (Exception e) { PrintError($"[WardenGate] RemoveOxideGroup({steamId},{groupName}) failed — {e.Message}"); }
        }

        /// <summary>
        /// Current UTC time in whole Unix seconds, the unit all stored expiries use.
        /// </summary>
        long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        string FormatDuration(long secs)
        {
            // Integer division truncates: 59 gives "0m", 5400 gives "1h", 2592000 gives "30d".
            if (secs < 3600)  return $"{secs / 60}m";
            if (secs < 86400) return $"{secs / 3600}h";
            return $"{secs / 86400}d";
        }

        string FormatExpiry(long unixTs)
        {
            var dt = DateTimeOffset.FromUnixTimeSeconds(unixTs).UtcDateTime;
            // Month names follow the current culture; for example 0 formats as "01 Jan 1970 00:00
            // UTC" in English.
            return dt.ToString("dd MMM yyyy HH:mm") + " UTC";
        }

        // ----------------------------------------------------------
        // Persistence
        // ----------------------------------------------------------
        void LoadData()
        {
            // A null read falls back to an empty GateData, as does any read error.
            try { _data = Oxide.Core.Interface.Oxide.DataFileSystem.ReadObject<GateData>("WardenGate") ?? new GateData(); }
            catch (Exception e) { PrintError($"[WardenGate] LoadData — {e.Message}"); _data = new GateData(); }
        }

        void SaveData()
        {
            // Writes the whole object each time; on failure the in-memory state is kept and only
            // an error is logged.
            try { Oxide.Core.Interface.Oxide.DataFileSystem.WriteObject("WardenGate", _data); }
            catch (Exception e) { PrintError($"[WardenGate] SaveData — {e.Message}"); }
        }
    }
}
