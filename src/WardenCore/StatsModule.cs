/*
 * Tracks per-player kills, deaths, streaks, playtime and gathered resources in one StatsData
 * object stored in the "WardenStats" data file, keyed by Steam ID string. Connecting opens a
 * session by stamping SessionStart. FlushSession, called on disconnect and by FlushAllSessions,
 * adds the elapsed seconds to PlaytimeSecs and closes the session by setting SessionStart to 0.
 * Death events update the victim and, for a player killer, the killer's kills and streak, and may
 * broadcast streak messages. The event and batch methods save at once, AddFarm saves only on every
 * 20th counted update, and EnsureRecord and FlushSession change memory only.
 */
using System;
using System.Collections.Generic;

namespace WardenCore
{
    public class StatsModule
    {
        public StatsData Data => _data;
        private StatsData _data;
        /// <summary>
        /// Counts farm updates since the last save AddFarm triggered. It lives only in memory and
        /// is not reset by saves from other methods.
        /// </summary>
        private int _farmDirty;

        public StatsModule()
        {
            Load();
        }

        public void Load()
        {
            // On a read failure defaults are used and SafeWrite skips this file name, so the
            // unreadable file is kept.
            _data = WardenCoreExtension.SafeRead<StatsData>("WardenStats") ?? new StatsData();
        }

        public void Save()
        {
            WardenCoreExtension.SafeWrite("WardenStats", _data);
        }

        public void EnsureRecord(string steamId, string displayName)
        {
            // Only new records get FirstSeen; existing ones just have a non-null name updated.
            if (!_data.Players.ContainsKey(steamId))
                _data.Players[steamId] = new PlayerStats
                    { SteamId = steamId, DisplayName = displayName ?? steamId, FirstSeen = WardenCoreExtension.Now() };
            else if (displayName != null)
                _data.Players[steamId].DisplayName = displayName;
        }

        public void FlushSession(string steamId)
        {
            // SessionStart 0 means no open session, so flushing twice, or flushing a player who
            // has no open session, adds nothing. Example: SessionStart 1000 and Now() 1600 adds
            // 600 seconds.
            if (!_data.Players.TryGetValue(steamId, out var p) || p.SessionStart <= 0) return;
            p.PlaytimeSecs += WardenCoreExtension.Now() - p.SessionStart;
            p.SessionStart = 0;
            p.LastSeen     = WardenCoreExtension.Now();
        }

        // ----------------------------------------------------------
        // EVENT HANDLERS
        // ----------------------------------------------------------

        public void OnPlayerConnected(BasePlayer player)
        {
            // NPCs are skipped, so they never get stats records.
            if (player == null || player.IsNpc) return;
            EnsureRecord(player.UserIDString, player.displayName);
            var p = _data.Players[player.UserIDString];
            p.SessionStart = WardenCoreExtension.Now();
            p.LastSeen     = WardenCoreExtension.Now();
            p.DisplayName  = player.displayName;
            // Covers stored records whose FirstSeen is 0, since EnsureRecord stamps it only when
            // it creates a record.
            if (p.FirstSeen == 0) p.FirstSeen = WardenCoreExtension.Now();
            Save();
        }

        public void OnPlayerDisconnected(BasePlayer player)
        {
            if (player == null || player.IsNpc) return;
            FlushSession(player.UserIDString);
            Save();
        }

        public void OnPlayerDeath(BasePlayer victim, HitInfo info)
        {
            if (victim == null || victim.IsNpc) return;
            EnsureRecord(victim.UserIDString, victim.displayName);
            var vD = _data.Players[victim.UserIDString];
            // A missing HitInfo or initiator is treated like a self-kill.
            var killer = info?.InitiatorPlayer;

            // There are three outcomes. No killer or a self-kill counts as both a suicide and a
            // death. A player killer gives the victim a death and the killer a kill. An NPC killer
            // only gives the victim a death. Every branch resets the victim's streak.
            if (killer == null || killer == victim)
            {
                vD.Suicides++;
                vD.Deaths++;
                vD.KillStreak = 0;
            }
            else if (!killer.IsNpc)
            {
                vD.Deaths++;
                vD.KillStreak = 0;
                EnsureRecord(killer.UserIDString, killer.displayName);
                var kD = _data.Players[killer.UserIDString];
                kD.Kills++;
                kD.KillStreak++;
                if (info?.isHeadshot == true) kD.HeadShots++;
                // Example with threshold 5 and a best of 12: a streak of 13 is a new record, so
                // only the record message can be sent. A streak of 10 is not a record, and 10 % 5
                // == 0, so the streak message is sent. A new record never also triggers the
                // threshold message.
                if (kD.KillStreak > kD.BestStreak)
                {
                    kD.BestStreak = kD.KillStreak;
                    // A streak of 1 is never announced as a record, so a first kill that lifts the
                    // best from 0 to 1 stays silent.
                    if (_data.Config.AnnounceNewRecord && kD.KillStreak > 1)
                        WardenCoreExtension.BroadcastChat(
                            $"<color=#f5a623>{killer.displayName} set a new personal kill streak record: {kD.KillStreak}!</color>");
                }
                else if (_data.Config.AnnounceKillStreak
                      && _data.Config.StreakAnnounceThreshold > 0
                      && kD.KillStreak > 0
                      && kD.KillStreak % _data.Config.StreakAnnounceThreshold == 0)
                {
                    WardenCoreExtension.BroadcastChat(
                        $"<color=#f5a623>{killer.displayName} is on a {kD.KillStreak} kill streak!</color>");
                }
            }
            else
            {
                vD.Deaths++;
                vD.KillStreak = 0;
            }

            Save();
        }

        // ----------------------------------------------------------
        // BATCH OPERATIONS
        // ----------------------------------------------------------

        /// <summary>Ensure every online player has a record and an open session.</summary>
        public void SeedActivePlayers()
        {
            // Only players without an open session get a new start time, so existing start times
            // are kept.
            foreach (var p in BasePlayer.activePlayerList)
            {
                if (p == null || p.IsNpc) continue;
                EnsureRecord(p.UserIDString, p.displayName);
                var pD = _data.Players[p.UserIDString];
                if (pD.SessionStart <= 0)
                    pD.SessionStart = WardenCoreExtension.Now();
            }
            Save();
        }

        /// <summary>Flush every active player's current session.</summary>
        public void FlushAllSessions()
        {
            // Players with no record or no open session are left unchanged by FlushSession.
            foreach (var p in BasePlayer.activePlayerList)
                FlushSession(p.UserIDString);
            Save();
        }

        // ----------------------------------------------------------
        // FARM TRACKING
        // ----------------------------------------------------------

        /// <summary>Adds gathered resources to the player's farm totals; saves every 20 updates.</summary>
        public void AddFarm(BasePlayer player, string shortname, int amount)
        {
            // Zero or negative amounts and empty shortnames are ignored.
            if (player == null || player.IsNpc || amount <= 0 || string.IsNullOrEmpty(shortname)) return;
            EnsureRecord(player.UserIDString, player.displayName);
            var p = _data.Players[player.UserIDString];
            switch (shortname)
            {
                case "wood":         p.FarmWood    += amount; break;
                case "stones":       p.FarmStone   += amount; break;
                case "metal.ore":    p.FarmMetal   += amount; break;
                case "sulfur.ore":   p.FarmSulfur  += amount; break;
                case "hq.metal.ore": p.FarmHqm     += amount; break;
                case "cloth":        p.FarmCloth   += amount; break;
                case "leather":      p.FarmLeather += amount; break;
                // Shortnames not listed here return before the counter moves, so they never bring
                // a save closer.
                default:             return;
            }
            _farmDirty++;
            // Up to 19 counted updates can sit unsaved until the next Save from any method.
            if (_farmDirty >= 20) { _farmDirty = 0; Save(); }
        }

        public int FarmValue(PlayerStats p, string key)
        {
            // Keys here are short labels such as "stone", "metal" and "hqm", not the item
            // shortnames AddFarm matches. Any unknown key returns the total, just like "farm".
            switch (key)
            {
                case "wood":    return p.FarmWood;
                case "stone":   return p.FarmStone;
                case "metal":   return p.FarmMetal;
                case "sulfur":  return p.FarmSulfur;
                case "hqm":     return p.FarmHqm;
                case "cloth":   return p.FarmCloth;
                case "leather": return p.FarmLeather;
                case "farm":    return p.FarmTotal;
                default:        return p.FarmTotal;
            }
        }

        // ----------------------------------------------------------
        // DATA MODELS
        // ----------------------------------------------------------

        public class PlayerStats
        {
            public string SteamId, DisplayName;
            public int    Kills, Deaths, Suicides, HeadShots;
            public long   PlaytimeSecs;
            public int    KillStreak, BestStreak;
            public long   SessionStart, LastSeen, FirstSeen;

            // Resources gathered via harvesting.
            public int FarmWood, FarmStone, FarmMetal, FarmSulfur, FarmHqm, FarmCloth, FarmLeather;

            /// <summary>
            /// Example: 7 kills and 3 deaths gives 2.33. With no deaths, KDR is just the kill
            /// count.
            /// </summary>
            public double KDR => Deaths == 0 ? Kills : Math.Round((double)Kills / Deaths, 2);
            public int    FarmTotal => FarmWood + FarmStone + FarmMetal + FarmSulfur + FarmHqm + FarmCloth + FarmLeather;
        }

        public class StatsConfig
        {
            public bool AnnounceKillStreak        = true;
            /// <summary>
            /// A value of 0 or less turns off threshold messages, since OnPlayerDeath requires it
            /// to be above 0.
            /// </summary>
            public int  StreakAnnounceThreshold   = 5;
            public bool AnnounceNewRecord         = true;
            public bool ShowKDRInChat             = true;
        }

        public class StatsData
        {
            public Dictionary<string, PlayerStats> Players = new Dictionary<string, PlayerStats>();
            public StatsConfig Config = new StatsConfig();
        }
    }
}
