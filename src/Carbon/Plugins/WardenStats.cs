/*
 * Tracks per-player combat and playtime statistics for a Rust server and serves them through
 * console commands and chat commands, with everything kept in one StatsData object that is read
 * from the Oxide data file on Init and written back after each change. Connect and disconnect
 * hooks open and close a session by stamping SessionStart and later folding the elapsed seconds
 * into PlaytimeSecs through FlushSession. OnPlayerDeath updates kills, deaths, suicides, headshots
 * and streaks and may broadcast streak messages chosen by the StatsConfig settings. Readers add
 * the still-open session time where they report live playtime. If loading fails, a flag stops
 * every later save so the unreadable file is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Plugins;
using Newtonsoft.Json;
using Oxide.Core;

namespace Carbon.Plugins
{
    [Info("WardenStats", "LanvaRel", "1.0.0")]
    [Description("Player statistics — kills, deaths, KDR, playtime, streaks, and leaderboards. Fully managed via LanvaRel.")]
    public class WardenStats : CarbonPlugin
    {
        // ── Data ──────────────────────────────────────────────────────────────

        private StatsData _data;
        /// <summary>
        /// SaveData checks this flag first, so once it is set nothing is written for the rest of
        /// the plugin's life.
        /// </summary>
        private bool _dataUnreadable; // the data file failed to load, so it is not written over

        // ── Hooks ─────────────────────────────────────────────────────────────

        private void Init()
        {
            Puts("[WardenStats] Initialising v1.0.0...");
            try
            {
                // LoadData catches its own errors, so this catch only runs if something else
                // throws; it takes the same path of empty data plus no further saves.
                LoadData();
                Puts($"[WardenStats] Loaded {_data.Players.Count} player records.");
            }
            catch (Exception ex)
            {
                PrintError("[WardenStats] FATAL: LoadData failed — " + ex.Message);
                _data = new StatsData();
                _dataUnreadable = true;
            }
            Puts("[WardenStats] Ready.");
        }

        // Seed session timers for players already connected when the plugin
        // loaded (e.g. after a mid-session plugin reload). Without this,
        // OnPlayerDisconnected later would compute playtime from a SessionStart
        // of 0, which produces epoch-sized garbage.
        private void OnServerInitialized()
        {
            // Counts only the timers set here, so the data file is rewritten only when at least
            // one player needed seeding.
            int seeded = 0;
            foreach (var player in BasePlayer.activePlayerList)
            {
                if (player == null || player.IsNpc) continue;
                EnsureRecord(player.UserIDString, player.displayName);
                var p = _data.Players[player.UserIDString];
                // A record that already holds a nonzero SessionStart keeps it; only zero or
                // negative values are replaced with the current time.
                if (p.SessionStart <= 0)
                {
                    p.SessionStart = Now();
                    seeded++;
                }
            }
            if (seeded > 0)
            {
                SaveData();
                Puts($"[WardenStats] Seeded session timers for {seeded} already-connected player(s).");
            }
        }

        private void Unload()
        {
            // Flush all active sessions before shutdown
            Puts("[WardenStats] Unloading — flushing session playtimes...");
            // FlushSession returns early for any ID with no record or no open session, so every
            // entry in the active list can be passed to it without checks.
            foreach (var player in BasePlayer.activePlayerList)
                FlushSession(player.UserIDString);
            try { SaveData(); Puts("[WardenStats] Saved."); }
            catch (Exception ex) { PrintError("[WardenStats] Save failed — " + ex.Message); }
        }

        // ── Player tracking ───────────────────────────────────────────────────

        private void OnPlayerConnected(BasePlayer player)
        {
            if (player == null || player.IsNpc) return;
            EnsureRecord(player.UserIDString, player.displayName);
            var p = _data.Players[player.UserIDString];
            // Opens a new session even if one was already recorded; the elapsed time is added to
            // PlaytimeSecs only at disconnect or unload.
            p.SessionStart = Now();
            p.LastSeen = Now();
            p.DisplayName = player.displayName;
            // EnsureRecord already stamps FirstSeen on a new record, so this covers existing
            // records that were loaded with a zero FirstSeen.
            if (p.FirstSeen == 0) p.FirstSeen = Now();
            SaveData();
        }

        private void OnPlayerDisconnected(BasePlayer player, string reason)
        {
            if (player == null || player.IsNpc) return;
            // Closes the session and adds its length to PlaytimeSecs before the save, so the
            // stored total includes this visit.
            FlushSession(player.UserIDString);
            SaveData();
        }

        // ── Kill tracking ─────────────────────────────────────────────────────

        private void OnPlayerDeath(BasePlayer victim, HitInfo info)
        {
            if (victim == null || victim.IsNpc) return;

            EnsureRecord(victim.UserIDString, victim.displayName);
            var vData = _data.Players[victim.UserIDString];

            // With info null or no initiating player this is null, and the branch below counts the
            // death as a suicide.
            var killer = info?.InitiatorPlayer;

            // Suicide
            if (killer == null || killer == victim)
            {
                // Any death with no player initiator, not only self-kills, increments both
                // Suicides and Deaths and resets the streak.
                vData.Suicides++;
                vData.Deaths++;
                vData.KillStreak = 0;
                Puts($"[WardenStats] {victim.displayName} suicided. Deaths: {vData.Deaths}");
                SaveData();
                return;
            }

            // A death to an NPC counts as a death and ends the victim's streak but credits no kill
            // and no suicide.
            if (killer.IsNpc) { vData.Deaths++; vData.KillStreak = 0; SaveData(); return; }

            // Normal death
            vData.Deaths++;
            vData.KillStreak = 0;

            EnsureRecord(killer.UserIDString, killer.displayName);
            var kData = _data.Players[killer.UserIDString];
            kData.Kills++;
            // The killer's streak keeps growing across kills and resets only in the branches
            // above, when that player dies.
            kData.KillStreak++;

            bool headshot = info?.isHeadshot == true;
            if (headshot) kData.HeadShots++;

            // Streak tracking
            if (kData.KillStreak > kData.BestStreak)
            {
                kData.BestStreak = kData.KillStreak;
                // A first kill raising BestStreak from 0 to 1 updates the record silently; only
                // records of 2 or more are broadcast.
                if (_data.Config.AnnounceNewRecord && kData.KillStreak > 1)
                    Server.Broadcast($"<color=#f5a623>🏆 {killer.displayName} set a new personal kill streak record: {kData.KillStreak}!</color>");
            }
            else if (_data.Config.AnnounceKillStreak &&
                     _data.Config.StreakAnnounceThreshold > 0 &&
                     kData.KillStreak > 0 &&
                     kData.KillStreak % _data.Config.StreakAnnounceThreshold == 0)
            {
                // With the default threshold of 5, a player whose best is already 12 gets this
                // message at streaks 5 and 10 but not 6 through 9; a threshold of 0 or less
                // disables it and avoids a modulo by zero.
                Server.Broadcast($"<color=#f5a623>🔥 {killer.displayName} is on a {kData.KillStreak} kill streak!</color>");
            }

            Puts($"[WardenStats] {killer.displayName} killed {victim.displayName}{(headshot ? " (headshot)" : "")}. Attacker: {kData.Kills}K/{kData.Deaths}D streak:{kData.KillStreak}");
            SaveData();
        }

        // ── Console commands ──────────────────────────────────────────────────

        /// <summary>wardenstats.status — returns stats summary as JSON</summary>
        [ConsoleCommand("wardenstats.status")]
        private void CmdStatus(ConsoleSystem.Arg arg)
        {
            // Each console command returns at once unless it comes from the server side, not from
            // a player's client.
            if (!arg.IsServerside) return;
            // totalPlaytimeSecs sums only the stored PlaytimeSecs, so time in sessions still open
            // is not included.
            arg.ReplyWith(JsonConvert.SerializeObject(new
            {
                players             = _data.Players.Count,
                totalKills          = _data.Players.Values.Sum(p => p.Kills),
                totalDeaths         = _data.Players.Values.Sum(p => p.Deaths),
                totalPlaytimeSecs   = _data.Players.Values.Sum(p => p.PlaytimeSecs),
                announceKillStreak  = _data.Config.AnnounceKillStreak,
            }));
        }

        /// <summary>wardenstats.getall — returns all player stats as JSON</summary>
        [ConsoleCommand("wardenstats.getall")]
        private void CmdGetAll(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Each entry's playtime adds the open session, so a player connected since 600 seconds
            // ago with 3000 stored reports 3600.
            var all = _data.Players.Values.Select(p => new
            {
                steamId      = p.SteamId,
                displayName  = p.DisplayName,
                kills        = p.Kills,
                deaths       = p.Deaths,
                suicides     = p.Suicides,
                headShots    = p.HeadShots,
                kdr          = p.KDR,
                killStreak   = p.KillStreak,
                bestStreak   = p.BestStreak,
                playtimeSecs = p.PlaytimeSecs + (p.SessionStart > 0 ? (Now() - p.SessionStart) : 0),
                lastSeen     = p.LastSeen,
                firstSeen    = p.FirstSeen,
            }).ToList();
            arg.ReplyWith(JsonConvert.SerializeObject(all));
        }

        /// <summary>wardenstats.getplayer &lt;steamid&gt; — returns one player's stats</summary>
        [ConsoleCommand("wardenstats.getplayer")]
        private void CmdGetPlayer(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1)
            {
                arg.ReplyWith("Usage: wardenstats.getplayer <steamid>");
                return;
            }

            // The lookup uses the exact record key, so a display name or partial ID finds nothing.
            string steamId = arg.Args[0];
            if (!_data.Players.TryGetValue(steamId, out var p))
            {
                arg.ReplyWith("ERROR no record for " + steamId);
                return;
            }

            arg.ReplyWith(JsonConvert.SerializeObject(new
            {
                steamId      = p.SteamId,
                displayName  = p.DisplayName,
                kills        = p.Kills,
                deaths       = p.Deaths,
                suicides     = p.Suicides,
                headShots    = p.HeadShots,
                kdr          = p.KDR,
                killStreak   = p.KillStreak,
                bestStreak   = p.BestStreak,
                playtimeSecs = p.PlaytimeSecs + (p.SessionStart > 0 ? (Now() - p.SessionStart) : 0),
                lastSeen     = p.LastSeen,
                firstSeen    = p.FirstSeen,
            }));
        }

        /// <summary>
        /// wardenstats.leaderboard [stat] [top] — returns leaderboard as JSON.
        /// Valid stat fields: kills, deaths, kdr, playtime, streak, headshots.
        /// Defaults to kills, top 10.
        /// </summary>
        [ConsoleCommand("wardenstats.leaderboard")]
        private void CmdLeaderboard(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Any stat word that matches no case below falls through to kills, both for the
            // ordering and for the reported value.
            string stat  = (arg.Args?.Length > 0) ? arg.Args[0].ToLower() : "kills";
            // A missing or non-numeric second argument gives 10; a zero or negative count makes
            // Take return an empty list.
            int    count = (arg.Args?.Length > 1 && int.TryParse(arg.Args[1], out var n)) ? n : 10;

            IOrderedEnumerable<PlayerStats> sorted;
            switch (stat)
            {
                case "deaths":   sorted = _data.Players.Values.OrderByDescending(p => p.Deaths);       break;
                case "kdr":      sorted = _data.Players.Values.OrderByDescending(p => p.KDR);          break;
                // Ranks by stored PlaytimeSecs only, so a connected player's open session does not
                // count toward the order.
                case "playtime": sorted = _data.Players.Values.OrderByDescending(p => p.PlaytimeSecs); break;
                case "streak":   sorted = _data.Players.Values.OrderByDescending(p => p.BestStreak);   break;
                case "headshots":sorted = _data.Players.Values.OrderByDescending(p => p.HeadShots);    break;
                default:         sorted = _data.Players.Values.OrderByDescending(p => p.Kills);        break;
            }

            // The value is boxed to object so a single anonymous type can carry int, double or
            // long depending on the stat; rank is the 1-based position after sorting.
            var result = sorted.Take(count).Select((p, i) => new
            {
                rank        = i + 1,
                steamId     = p.SteamId,
                displayName = p.DisplayName,
                value       = stat == "deaths" ? (object)p.Deaths
                            : stat == "kdr"    ? (object)p.KDR
                            : stat == "playtime" ? (object)p.PlaytimeSecs
                            : stat == "streak" ? (object)p.BestStreak
                            : stat == "headshots" ? (object)p.HeadShots
                            : (object)p.Kills,
            }).ToList();

            arg.ReplyWith(JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// wardenstats.setconfig &lt;json&gt;
        /// Sets stat announcement settings.
        /// Accepted keys: AnnounceKillStreak, StreakAnnounceThreshold, AnnounceNewRecord, ShowKDRInChat.
        /// </summary>
        [ConsoleCommand("wardenstats.setconfig")]
        private void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1)
            {
                arg.ReplyWith("Usage: wardenstats.setconfig <json>");
                return;
            }
            try
            {
                // The arguments are joined back with spaces because the console splits the JSON
                // text at each space. The result replaces the whole config, so keys left out take
                // the StatsConfig defaults, not their previous values; JSON null yields a default
                // config.
                _data.Config = JsonConvert.DeserializeObject<StatsConfig>(string.Join(" ", arg.Args)) ?? new StatsConfig();
                SaveData();
                arg.ReplyWith("OK");
            }
            catch (Exception ex) { arg.ReplyWith("ERROR " + ex.Message); }
        }

        /// <summary>wardenstats.resetplayer &lt;steamid&gt; — resets one player's stats</summary>
        [ConsoleCommand("wardenstats.resetplayer")]
        private void CmdResetPlayer(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1)
            {
                arg.ReplyWith("Usage: wardenstats.resetplayer <steamid>");
                return;
            }

            string steamId = arg.Args[0];
            if (!_data.Players.TryGetValue(steamId, out var ps))
            {
                arg.ReplyWith("ERROR no record for " + steamId);
                return;
            }

            // Only the counters and stored playtime are zeroed; SteamId, DisplayName, first and
            // last seen and SessionStart stay, so an open session is still added at the next
            // flush.
            string name = ps.DisplayName;
            ps.Kills        = 0;
            ps.Deaths       = 0;
            ps.Suicides     = 0;
            ps.HeadShots    = 0;
            ps.KillStreak   = 0;
            ps.BestStreak   = 0;
            ps.PlaytimeSecs = 0;
            SaveData();
            Puts($"[WardenStats] Stats reset for {name} ({steamId}).");
            arg.ReplyWith("OK reset=" + name);
        }

        /// <summary>wardenstats.wipe — wipes ALL player stats</summary>
        [ConsoleCommand("wardenstats.wipe")]
        private void CmdWipe(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            int count = _data.Players.Count;
            // Records of connected players are removed too; EnsureRecord recreates them on their
            // next kill, death, /stats or /kdr.
            _data.Players.Clear();
            SaveData();
            Puts($"[WardenStats] WIPE — all player stats cleared ({count} records).");
            arg.ReplyWith($"OK cleared={count}");
        }

        // ── Chat commands ─────────────────────────────────────────────────────

        /// <summary>/stats [player] — show your own or another player's stats</summary>
        [ChatCommand("stats")]
        private void ChatStats(BasePlayer player, string cmd, string[] args)
        {
            BasePlayer target = player;
            if (args.Length > 0)
            {
                // Matches either an exact SteamID or a case-insensitive substring of a display
                // name, taking the first online player in list order, so a short fragment may pick
                // a different player than intended.
                target = BasePlayer.activePlayerList
                    .FirstOrDefault(p => p.UserIDString == args[0] || p.displayName.ToLower().Contains(args[0].ToLower()));
                if (target == null) { SendReply(player, $"<color=#f87171>Player '{args[0]}' not found online.</color>"); return; }
            }

            EnsureRecord(target.UserIDString, target.displayName);
            var ps = _data.Players[target.UserIDString];

            // Add time since session start to get current session playtime
            long currentPlaytime = ps.PlaytimeSecs + (ps.SessionStart > 0 ? (Now() - ps.SessionStart) : 0);

            string heading = target == player
                ? $"<color=#f5a623>📊 Your Stats</color>"
                : $"<color=#f5a623>📊 Stats — {target.displayName}</color>";

            string msg = $"{heading}\n" +
                         $"  Kills: <b>{ps.Kills}</b>  Deaths: <b>{ps.Deaths}</b>  KDR: <b>{ps.KDR}</b>\n" +
                         $"  Headshots: <b>{ps.HeadShots}</b>  Suicides: <b>{ps.Suicides}</b>\n" +
                         $"  Best streak: <b>{ps.BestStreak}</b>  Current streak: <b>{ps.KillStreak}</b>\n" +
                         $"  Playtime: <b>{FormatTime(currentPlaytime)}</b>";

            SendReply(player, msg);
        }

        /// <summary>/top [kills|deaths|kdr|playtime|streak|headshots] — show leaderboard</summary>
        [ChatCommand("top")]
        private void ChatTop(BasePlayer player, string cmd, string[] args)
        {
            string stat = args.Length > 0 ? args[0].ToLower() : "kills";
            // Unknown stats are rejected here, so the default case below is reached only for
            // kills.
            if (!new[] { "kills", "deaths", "kdr", "playtime", "streak", "headshots" }.Contains(stat))
            {
                SendReply(player, "<color=#f87171>Valid: /top kills | deaths | kdr | playtime | streak | headshots</color>");
                return;
            }

            IOrderedEnumerable<PlayerStats> sorted;
            switch (stat)
            {
                case "deaths":    sorted = _data.Players.Values.OrderByDescending(p => p.Deaths);       break;
                case "kdr":       sorted = _data.Players.Values.OrderByDescending(p => p.KDR);          break;
                case "playtime":  sorted = _data.Players.Values.OrderByDescending(p => p.PlaytimeSecs); break;
                case "streak":    sorted = _data.Players.Values.OrderByDescending(p => p.BestStreak);   break;
                case "headshots": sorted = _data.Players.Values.OrderByDescending(p => p.HeadShots);    break;
                default:          sorted = _data.Players.Values.OrderByDescending(p => p.Kills);        break;
            }

            // Shows at most ten rows; an empty data set replies with a message instead of an empty
            // heading.
            var top = sorted.Take(10).ToList();
            if (top.Count == 0) { SendReply(player, "<color=#f5a623>No stats yet.</color>"); return; }

            string label = stat == "deaths" ? "💀 Top Deaths" : stat == "kdr" ? "⚔ Top KDR" :
                           stat == "playtime" ? "⏱ Top Playtime" : stat == "streak" ? "🔥 Top Kill Streaks" :
                           stat == "headshots" ? "🎯 Top Headshots" : "🏆 Top Kills";

            string msg = $"<color=#f5a623>{label}</color>\n";
            for (int i = 0; i < top.Count; i++)
            {
                var p = top[i];
                string val = stat == "deaths"    ? p.Deaths.ToString() :
                             stat == "kdr"       ? p.KDR.ToString("F2") :
                             stat == "playtime"  ? FormatTime(p.PlaytimeSecs) :
                             stat == "streak"    ? p.BestStreak.ToString() :
                             stat == "headshots" ? p.HeadShots.ToString() :
                             p.Kills.ToString();
                // The first three ranks get medals and the rest show their 1-based rank, e.g. the
                // fourth row is #4.
                string medal = i == 0 ? "🥇" : i == 1 ? "🥈" : i == 2 ? "🥉" : $"#{i + 1}";
                msg += $"  {medal} {p.DisplayName}  <color=#f5a623>{val}</color>\n";
            }

            // TrimEnd drops the trailing newline left by the last row.
            SendReply(player, msg.TrimEnd());
        }

        /// <summary>/kdr — show your KDR</summary>
        [ChatCommand("kdr")]
        private void ChatKdr(BasePlayer player, string cmd, string[] args)
        {
            EnsureRecord(player.UserIDString, player.displayName);
            var ps = _data.Players[player.UserIDString];
            SendReply(player, $"<color=#f5a623>Your KDR:</color> {ps.Kills}K / {ps.Deaths}D = <b>{ps.KDR}</b>  (streak: {ps.KillStreak})");
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private void EnsureRecord(string steamId, string displayName)
        {
            // A new record gets FirstSeen now and falls back to the ID when no name is given; an
            // existing record only has its name refreshed when a non-null name is passed.
            if (!_data.Players.ContainsKey(steamId))
                _data.Players[steamId] = new PlayerStats { SteamId = steamId, DisplayName = displayName ?? steamId, FirstSeen = Now() };
            else if (displayName != null)
                _data.Players[steamId].DisplayName = displayName;
        }

        private void FlushSession(string steamId)
        {
            // Returns without change when there is no record or no open session, which makes
            // repeated calls harmless: only the first adds time.
            if (!_data.Players.TryGetValue(steamId, out var ps)) return;
            if (ps.SessionStart <= 0) return;
            // SessionStart is reset to 0 right after the elapsed time is added, marking the
            // session closed so the same span cannot be counted twice.
            ps.PlaytimeSecs += Now() - ps.SessionStart;
            ps.SessionStart = 0;
            ps.LastSeen     = Now();
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC; every timestamp and duration in the records
        /// uses this unit.
        /// </summary>
        private long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private string FormatTime(long secs)
        {
            // Each tier drops the smaller units: 59 gives 59s, 125 gives 2m, 3725 gives 1h 2m, and
            // 90000 gives 1d 1h.
            if (secs < 60)     return $"{secs}s";
            if (secs < 3600)   return $"{secs / 60}m";
            if (secs < 86400)  return $"{secs / 3600}h {(secs % 3600) / 60}m";
            return $"{secs / 86400}d {(secs % 86400) / 3600}h";
        }

        private void LoadData()
        {
            // A missing or unreadable file starts empty instead of failing; an unreadable one is
            // not written over. The file name must match the one in SaveData.
            try { _data = Interface.Oxide.DataFileSystem.ReadObject<StatsData>("WardenStats") ?? new StatsData(); }
            catch (Exception ex) { PrintError("[WardenStats] LoadData — " + ex.Message); _data = new StatsData(); _dataUnreadable = true; }
        }

        private void SaveData()
        {
            if (_dataUnreadable) return;
            // Write errors are only logged, so a failed save leaves the in-memory data as it is
            // and the next save tries again.
            try { Interface.Oxide.DataFileSystem.WriteObject("WardenStats", _data); }
            catch (Exception ex) { PrintError("[WardenStats] SaveData — " + ex.Message); }
        }

        // ── Data model ────────────────────────────────────────────────────────

        private class StatsData
        {
            /// <summary>
            /// Keyed by the SteamID string; each value also stores the same ID in SteamId so the
            /// list outputs can report it.
            /// </summary>
            public Dictionary<string, PlayerStats> Players = new Dictionary<string, PlayerStats>();
            /// <summary>
            /// The announcement settings are stored in the same data file as the player records, so
            /// wardenstats.wipe clears players but keeps them.
            /// </summary>
            public StatsConfig Config = new StatsConfig();
        }

        private class PlayerStats
        {
            public string SteamId;
            public string DisplayName;
            public int    Kills;
            public int    Deaths;
            public int    Suicides;
            public int    HeadShots;
            public long   PlaytimeSecs;
            public int    KillStreak;
            public int    BestStreak;
            /// <summary>
            /// Unix seconds when the open session began; 0 means no open session, and readers add
            /// live time only when this is above 0.
            /// </summary>
            public long   SessionStart;
            public long   LastSeen;
            public long   FirstSeen;
            /// <summary>
            /// With no deaths the kill count is returned as is, so 7 kills and 0 deaths gives 7;
            /// otherwise the ratio is rounded to two places, so 7 kills and 3 deaths gives 2.33.
            /// </summary>
            public double KDR => Deaths == 0 ? Kills : Math.Round((double)Kills / Deaths, 2);
        }

        private class StatsConfig
        {
            public bool AnnounceKillStreak      = true;
            /// <summary>
            /// Used as a modulo in OnPlayerDeath; only values above 0 trigger streak messages.
            /// </summary>
            public int  StreakAnnounceThreshold = 5;
            public bool AnnounceNewRecord       = true;
            public bool ShowKDRInChat           = true;
        }
    }
}
