/*
 * Tracks per-player experience, levels and skill points in the "WardenProgression" data file,
 * keyed by the player's UserIDString. AwardXP fetches or creates the player's record, applies the
 * xp_bonus skill, adds the XP, runs CheckLevelUp, saves the whole data file and sends the player a
 * chat line. CheckLevelUp looks up the level table by Level number, so the table needs an entry
 * for every level a player can reach next. When the loaded file has no levels, the constructor
 * fills in 100 default ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ConVar;
using UnityEngine;
using Color = UnityEngine.Color;

namespace WardenCore
{
    public class ProgressionModule
    {
        public ProgressionData Data => _data;
        private ProgressionData _data = null!;

        public ProgressionModule()
        {
            Load();
            if (_data.Levels.Count == 0)
                GenerateDefaultLevels();
        }

        public void Load()
        {
            _data = WardenCoreExtension.SafeRead<ProgressionData>("WardenProgression") ?? new();
        }

        public void Save() => WardenCoreExtension.SafeWrite("WardenProgression", _data);

        /// <summary>
        /// Creates and stores a record on first sight but does not save it; the record reaches disk
        /// on the next Save, such as the one in AwardXP.
        /// </summary>
        public PlayerProgress GetOrCreate(BasePlayer player)
        {
            string sid = player.UserIDString;
            if (!_data.Players.TryGetValue(sid, out var prog))
            {
                prog = new PlayerProgress { SteamId = sid, DisplayName = player.displayName };
                _data.Players[sid] = prog;
            }
            return prog;
        }

        public void AwardXP(BasePlayer player, long amount, string reason = "")
        {
            if (!_data.Config.Enabled || player == null || amount <= 0) return;

            var prog = GetOrCreate(player);

            // Each xp_bonus skill level adds 15%: with bonus 2, an award of 100 becomes 100 +
            // (long)(100 * 0.3f) = 130, with any fractional part truncated.
            int bonus = prog.Skills.TryGetValue("xp_bonus", out int b) ? b : 0;
            long awarded = amount + (long)(amount * (bonus * 0.15f));

            prog.XP += awarded;
            prog.DisplayName = player.displayName;
            prog.LastSeen = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

            // Level-up runs before Save so the new level and skill points are persisted together
            // with the XP.
            CheckLevelUp(player, prog);
            Save();

            player.SendConsoleCommand("chat.add", 2, "0",
                $"<color={_data.Config.AnnounceColour}>[+{awarded} XP{(string.IsNullOrEmpty(reason) ? "" : " — " + reason)}]</color> Level {prog.Level} · {prog.XP:N0} XP");
        }

        public void CheckLevelUp(BasePlayer player, PlayerProgress prog)
        {
            // Players start at Level 1, so the first threshold checked is the Level 2 entry; when
            // no entry exists for the next level, as after level 100 of the defaults, the level
            // stays put.
            var next = _data.Levels.FirstOrDefault(l => l.Level == prog.Level + 1);
            if (next == null || prog.XP < next.XPRequired) return;

            prog.Level++;
            prog.SkillPoints += next.SkillPointsAwarded;

            // A custom announcement may use {player} and {level}, and because Level was already
            // incremented it shows the new level.
            string msg = string.IsNullOrEmpty(next.Announcement)
                ? $"<color={_data.Config.AnnounceColour}>[Level Up!]</color> {player.displayName} reached <color=#fff>Level {prog.Level}</color>! (+{next.SkillPointsAwarded} skill point{(next.SkillPointsAwarded > 1 ? "s" : "")})"
                : next.Announcement.Replace("{player}", player.displayName).Replace("{level}", prog.Level.ToString());

            if (_data.Config.AnnounceLevel)
                WardenCoreExtension.BroadcastChat(msg);

            // Reward is run as a server console command with {steamid} replaced by the player's
            // UserIDString.
            if (!string.IsNullOrEmpty(next.Reward))
                ConsoleSystem.Run(ConsoleSystem.Option.Server, next.Reward.Replace("{steamid}", player.UserIDString));

            // Check for multi-level jumps
            CheckLevelUp(player, prog);
        }

        private void GenerateDefaultLevels()
        {
            long xp = 0;
            for (int i = 1; i <= 100; i++)
            {
                // Thresholds are cumulative: level 1 needs 100, level 2 adds (long)(100 * 2^1.6) =
                // 303 for 403, and each later level adds a larger step; every fifth level awards 2
                // skill points instead of 1.
                xp += (long)(100 * Math.Pow(i, 1.6));
                _data.Levels.Add(new ProgressionLevel
                {
                    Level             = i,
                    XPRequired        = xp,
                    SkillPointsAwarded = i % 5 == 0 ? 2 : 1
                });
            }
        }

        public class PlayerProgress
        {
            public string SteamId;
            public string DisplayName;
            public int    Level        = 1;
            public long   XP           = 0;
            public int    SkillPoints  = 0;
            public Dictionary<string, int> Skills = new();
            public string LastSeen;
        }

        public class ProgressionLevel
        {
            public int    Level              = 1;
            public long   XPRequired         = 100;
            public int    SkillPointsAwarded = 1;
            public string Reward             = "";   // console command when reached
            public string Announcement       = "";
        }

        public class ProgressionConfig
        {
            public bool Enabled             = true;
            public long XpPerKill           = 50;
            public long XpPerHeadshot       = 25;
            public long XpPerDeathPenalty   = 0;
            public long XpPerHarvest        = 5;
            public long XpPerMinutePlayed   = 1;
            public Dictionary<string, SkillDef> SkillTree = new()
            {
                ["gather_bonus"]  = new() { Name="Gatherer",    MaxLevel=5, Description="+10% gather rate per level" },
                ["xp_bonus"]      = new() { Name="Scholar",     MaxLevel=3, Description="+15% XP gain per level" },
                ["health_bonus"]  = new() { Name="Survivalist", MaxLevel=5, Description="+10 max health per level" },
                ["kit_discount"]  = new() { Name="Quartermaster",MaxLevel=3,Description="-10% kit cost per level" },
            };
            public bool AnnounceLevel       = true;
            public string AnnounceColour    = "#f5a623";
            public int PlaytimeTickMins     = 5;
        }

        public class SkillDef
        {
            public string Name;
            public int    MaxLevel    = 5;
            public string Description = "";
        }

        public class ProgressionData
        {
            public Dictionary<string, PlayerProgress> Players = new();
            public List<ProgressionLevel>             Levels  = new();
            public ProgressionConfig                  Config  = new();
        }
    }
}
