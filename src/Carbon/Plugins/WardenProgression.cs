/*
 * Tracks per-player XP, levels and skill points, and persists them with a nested config and level
 * table in one data file named WardenProgression. Game hooks and a repeating playtime timer feed
 * amounts into AwardXP, which applies the xp_bonus skill, calls CheckLevelUp to advance levels and
 * run rewards, then saves. Chat commands let players view progress, spend skill points and see a
 * top-ten list. Server-side console commands read and replace the config, the level table and
 * player records as JSON. Init must run before the other members, since every member dereferences
 * _data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Plugins;
using Newtonsoft.Json;
using Oxide.Core;
using Oxide.Plugins;
using Rust;
using UnityEngine;

namespace Carbon.Plugins
{
    [Info("WardenProgression", "LanvaRel", "1.0.0")]
    [Description("Player XP, levels, and skill point system. XP from kills, gathering, and playtime. Managed via LanvaRel.")]
    public class WardenProgression : CarbonPlugin
    {
        // ── Data ─────────────────────────────────────────────────────────────────

        class ProgressionData
        {
            /// <summary>
            /// Keyed by the player's UserIDString, the same key GetOrCreate and the console
            /// commands use.
            /// </summary>
            public Dictionary<string, PlayerProgress> Players = new Dictionary<string, PlayerProgress>();
            /// <summary>
            /// Looked up by each entry's Level number, not by list position, so a gap in the
            /// numbers stops CheckLevelUp at the gap.
            /// </summary>
            public List<ProgressionLevel> Levels = new List<ProgressionLevel>();
            public ProgressionConfig Config = new ProgressionConfig();
        }

        class PlayerProgress
        {
            public string SteamId;
            public string DisplayName;
            /// <summary>
            /// Cumulative total XP, compared directly against each level's cumulative XPRequired.
            /// </summary>
            public long XP;
            public int Level = 1;
            public int SkillPoints;
            public Dictionary<string, int> Skills = new Dictionary<string, int>();
            public string LastSeen;
        }

        class ProgressionLevel
        {
            public int Level = 1;
            /// <summary>
            /// A cumulative threshold: CheckLevelUp compares it with the player's total XP, not
            /// with XP gained since the last level.
            /// </summary>
            public long XPRequired = 100;
            public int SkillPointsAwarded = 1;
            public string Reward = "";        // server console command, {steamid} is replaced
            public string Announcement = "";  // optional server message
        }

        class ProgressionConfig
        {
            public bool Enabled = true;
            public long XpPerKill = 50;
            public long XpPerHeadshot = 25;
            /// <summary>
            /// Subtracted from the victim's XP on a PvP death, floored at zero; the victim's level
            /// is not lowered.
            /// </summary>
            public long XpPerDeathPenalty = 0;  // 0 = no death penalty
            /// <summary>
            /// Also used for each collectible pickup.
            /// </summary>
            public long XpPerHarvest = 5;       // per resource dispenser hit
            public long XpPerMinutePlayed = 1;
            public Dictionary<string, SkillDef> SkillTree = new Dictionary<string, SkillDef>
            {
                ["gather_bonus"] = new SkillDef { Name = "Gatherer", MaxLevel = 5, Description = "+10% gather rate per level" },
                ["xp_bonus"]     = new SkillDef { Name = "Scholar", MaxLevel = 3, Description = "+15% XP gain per level" },
                ["health_bonus"] = new SkillDef { Name = "Survivalist", MaxLevel = 5, Description = "+10 max health per level" },
                ["kit_discount"] = new SkillDef { Name = "Quartermaster", MaxLevel = 3, Description = "-10% kit cost per level" },
            };
            public bool AnnounceLevel = true;
            public string AnnounceColour = "#f5a623";
            /// <summary>
            /// Also scales the per-minute value, so each tick awards XpPerMinutePlayed times this
            /// value.
            /// </summary>
            public int PlaytimeTickMins = 5;    // award playtime XP every N minutes
        }

        class SkillDef
        {
            public string Name;
            public int MaxLevel = 5;
            public string Description = "";
        }

        private ProgressionData _data;
        /// <summary>
        /// Checked by SaveData, so once set every save in this session is skipped and changes live
        /// only in memory.
        /// </summary>
        private bool _dataUnreadable; // the data file failed to load, so it is not written over
        private Timer _playtimeTick;
        /// <summary>
        /// Holds UTC start times keyed by UserIDString; filled at server start and on connect, and
        /// cleared on disconnect.
        /// </summary>
        private Dictionary<string, DateTime> _sessionStart = new Dictionary<string, DateTime>();

        // ── Init ─────────────────────────────────────────────────────────────────

        void Init()
        {
            Puts("[WardenProgression] Initialising v1.0.0...");
            try
            {
                // LoadData catches its own errors and leaves a fresh ProgressionData in place, so
                // the catch below handles failures from the rest of this block.
                LoadData();
                // Generate default levels if none exist
                if (_data.Levels.Count == 0) GenerateDefaultLevels();
                Puts($"[WardenProgression] Loaded — {_data.Players.Count} players, {_data.Levels.Count} levels.");
            }
            catch (Exception ex) { PrintError($"[WardenProgression] FATAL: {ex.Message}"); _data = new ProgressionData(); GenerateDefaultLevels(); }
        }

        void OnServerInitialized()
        {
            foreach (var player in BasePlayer.activePlayerList)
                _sessionStart[player.UserIDString] = DateTime.UtcNow;

            // The interval is in seconds, so the default of 5 minutes gives a 300 second repeat.
            _playtimeTick = timer.Every(_data.Config.PlaytimeTickMins * 60f, PlaytimeTick);
            Puts("[WardenProgression] Ready.");
        }

        void Unload()
        {
            _playtimeTick?.Destroy();
            // Errors are swallowed so a failed write cannot interrupt unloading.
            try { SaveData(); } catch { }
        }

        // ── Default Level Table ───────────────────────────────────────────────────

        void GenerateDefaultLevels()
        {
            // Clearing first means a partly filled table is replaced, not appended to.
            _data.Levels.Clear();
            long cumulative = 0;
            for (int i = 1; i <= 100; i++)
            {
                // Per-level cost grows as i to the power 1.6: level 1 adds 100 and level 2 adds
                // 303, so the cumulative thresholds start at 100 and 403. Because players start at
                // level 1, the first real threshold reached is 403, for level 2.
                long required = (long)(100 * Math.Pow(i, 1.6));
                cumulative += required;
                // Every fifth level (5, 10, and so on) awards 2 skill points; the others award 1.
                _data.Levels.Add(new ProgressionLevel
                {
                    Level            = i,
                    XPRequired       = cumulative,
                    SkillPointsAwarded = i % 5 == 0 ? 2 : 1,
                });
            }
        }

        // ── XP Awarding ───────────────────────────────────────────────────────────

        void AwardXP(BasePlayer player, long amount, string reason = "")
        {
            // Zero and negative amounts are ignored, so a config value set to 0 disables that XP
            // source.
            if (!_data.Config.Enabled || player == null || amount <= 0) return;
            var prog = GetOrCreate(player);

            // Apply XP multiplier from skills
            int xpSkill = prog.Skills.TryGetValue("xp_bonus", out var x) ? x : 0;
            // Each xp_bonus level adds 15% of the base amount, truncated: at skill level 2 a 50 XP
            // kill becomes 50 + 15 = 65.
            long bonus  = (long)(amount * (xpSkill * 0.15f));
            long total  = amount + bonus;

            prog.XP       += total;
            prog.DisplayName = player.displayName;
            prog.LastSeen    = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

            CheckLevelUp(player, prog);
            // Every award writes the data file, including each harvest hit and each playtime tick
            // per player.
            SaveData();

            player.SendConsoleCommand("chat.add", 2, "0",
                $"<color={_data.Config.AnnounceColour}>[+{total} XP{(string.IsNullOrEmpty(reason)?"":" — "+reason)}]</color> Level {prog.Level} · {prog.XP:N0} XP");
        }

        void CheckLevelUp(BasePlayer player, PlayerProgress prog)
        {
            // Finds the next level by number; at the top of the table, or past a gap, the lookup
            // returns null and no level-up happens.
            var next = _data.Levels.FirstOrDefault(l => l.Level == prog.Level + 1);
            if (next == null) return;
            if (prog.XP < next.XPRequired) return;

            prog.Level++;
            prog.SkillPoints += next.SkillPointsAwarded;

            string msg = string.IsNullOrEmpty(next.Announcement)
                ? $"<color={_data.Config.AnnounceColour}>[Level Up!]</color> {player.displayName} reached <color=#fff>Level {prog.Level}</color>! (+{next.SkillPointsAwarded} skill point{(next.SkillPointsAwarded>1?"s":"")})"
                : next.Announcement.Replace("{player}", player.displayName).Replace("{level}", prog.Level.ToString());

            if (_data.Config.AnnounceLevel)
                Server.Broadcast(msg, 0);

            if (!string.IsNullOrEmpty(next.Reward))
                ConsoleSystem.Run(ConsoleSystem.Option.Server, next.Reward.Replace("{steamid}", player.UserIDString));

            // recursive in case multiple level-ups at once
            CheckLevelUp(player, prog);
        }

        /// <summary>
        /// A new entry starts at level 1 with 0 XP and is not written to disk here; it is stored on
        /// the next SaveData call.
        /// </summary>
        PlayerProgress GetOrCreate(BasePlayer player)
        {
            string sid = player.UserIDString;
            if (!_data.Players.TryGetValue(sid, out var prog))
            {
                prog = new PlayerProgress { SteamId = sid, DisplayName = player.displayName };
                _data.Players[sid] = prog;
            }
            return prog;
        }

        // ── Hooks ─────────────────────────────────────────────────────────────────

        void OnPlayerConnected(BasePlayer player)
        {
            if (player != null) _sessionStart[player.UserIDString] = DateTime.UtcNow;
        }

        void OnPlayerDisconnected(BasePlayer player, string reason)
        {
            if (player == null) return;
            _sessionStart.Remove(player.UserIDString);
        }

        void OnEntityDeath(BaseCombatEntity entity, HitInfo info)
        {
            if (!_data.Config.Enabled) return;
            if (entity == null || info == null) return;

            BasePlayer attacker = info.InitiatorPlayer;
            // Skips kills with no player initiator and deaths the player caused to themselves.
            if (attacker == null || attacker == entity) return;

            // PvP kill
            if (entity is BasePlayer victim && victim != attacker && !victim.IsNpc)
            {
                long xp = _data.Config.XpPerKill;
                bool hs = info.isHeadshot;
                if (hs) xp += _data.Config.XpPerHeadshot;
                // With the defaults a headshot kill gives 50 + 25 = 75 XP and a body kill gives
                // 50.
                AwardXP(attacker, xp, hs ? "headshot kill" : "kill");

                // optional death penalty on victim
                if (_data.Config.XpPerDeathPenalty > 0)
                {
                    var vp = GetOrCreate(victim);
                    // This change is held in memory and written on the next save; with a penalty
                    // of 50, a victim with 30 XP drops to 0.
                    vp.XP = Math.Max(0, vp.XP - _data.Config.XpPerDeathPenalty);
                }
                // Returning here keeps a PvP kill from also matching the NPC checks below. A
                // BasePlayer with IsNpc set skips the PvP block and can match them instead.
                return;
            }

            // NPC kill (use base XP at 50% of player kill value)
            if (entity is BaseNpc || entity is NPCPlayer ||
                entity.ShortPrefabName.Contains("scientist") ||
                entity.ShortPrefabName.Contains("npc"))
            {
                // Integer division halves the kill value: 50 becomes 25, and an odd value such as
                // 51 also gives 25.
                AwardXP(attacker, _data.Config.XpPerKill / 2L, "NPC kill");
            }
        }

        void OnDispenserGather(ResourceDispenser dispenser, BaseEntity entity, Item item)
        {
            if (!_data.Config.Enabled) return;
            var player = entity as BasePlayer;
            // Only player gatherers earn XP; the dispenser and item are not used.
            if (player == null) return;
            if (_data.Config.XpPerHarvest > 0)
                AwardXP(player, _data.Config.XpPerHarvest);
        }

        void OnCollectiblePickup(CollectibleEntity collectible, BasePlayer player)
        {
            if (!_data.Config.Enabled || player == null) return;
            if (_data.Config.XpPerHarvest > 0)
                AwardXP(player, _data.Config.XpPerHarvest);
        }

        void PlaytimeTick()
        {
            if (!_data.Config.Enabled || _data.Config.XpPerMinutePlayed <= 0) return;
            // Every active player receives the same amount, with no check of how long they have
            // been online; with the defaults that is 1 × 5 = 5 XP per tick.
            long xp = _data.Config.XpPerMinutePlayed * _data.Config.PlaytimeTickMins;
            foreach (var player in BasePlayer.activePlayerList)
                AwardXP(player, xp);
        }

        // ── Chat Commands ─────────────────────────────────────────────────────────

        [ChatCommand("level")]
        void ChatLevel(BasePlayer player, string cmd, string[] args)
        {
            var prog = GetOrCreate(player);
            var next = _data.Levels.FirstOrDefault(l => l.Level == prog.Level + 1);
            // Negative or zero when XP already meets the next threshold, for example after the
            // level table was replaced; the hint below is then left out.
            long toNext = next != null ? next.XPRequired - prog.XP : 0;
            string progress = $"<color={_data.Config.AnnounceColour}>[Level {prog.Level}]</color> {prog.XP:N0} XP · {prog.SkillPoints} skill point{(prog.SkillPoints==1?"":"s")}";
            if (toNext > 0) progress += $" · <color=#aaa>{toNext:N0} XP to next level</color>";
            player.SendConsoleCommand("chat.add", 2, "0", progress);
        }

        [ChatCommand("skills")]
        void ChatSkills(BasePlayer player, string cmd, string[] args)
        {
            var prog = GetOrCreate(player);

            if (args.Length >= 2 && args[0] == "spend")
            {
                // Lowercased before lookup, and the dictionary compares keys exactly, so a
                // SkillTree key is only spendable if it is all lowercase.
                string skillId = args[1].ToLower();
                // Checks run in a fixed order: unknown skill, then already maxed, then no points,
                // so a maxed skill reports maxed even with zero points.
                if (!_data.Config.SkillTree.TryGetValue(skillId, out var def))
                {
                    player.SendConsoleCommand("chat.add", 2, "0", "<color=#f87171>Unknown skill: " + skillId + "</color>");
                    return;
                }
                int current = prog.Skills.TryGetValue(skillId, out var x) ? x : 0;
                if (current >= def.MaxLevel)
                {
                    player.SendConsoleCommand("chat.add", 2, "0", "<color=#f87171>" + def.Name + " is already maxed.</color>");
                    return;
                }
                if (prog.SkillPoints <= 0)
                {
                    player.SendConsoleCommand("chat.add", 2, "0", "<color=#f87171>No skill points available.</color>");
                    return;
                }
                prog.Skills[skillId] = current + 1;
                prog.SkillPoints--;
                SaveData();
                player.SendConsoleCommand("chat.add", 2, "0",
                    $"<color={_data.Config.AnnounceColour}>[Skills]</color> {def.Name} → Level {prog.Skills[skillId]}/{def.MaxLevel}");
                return;
            }

            // list
            var msgs = new List<string>
            {
                $"<color={_data.Config.AnnounceColour}>[Skills]</color> {prog.SkillPoints} point{(prog.SkillPoints==1?"":"s")} available. Use /skills spend <id>"
            };
            // Skills appear in SkillTree order, at level 0 where the player has not spent points.
            foreach (var kv in _data.Config.SkillTree)
            {
                int lvl = prog.Skills.TryGetValue(kv.Key, out var x) ? x : 0;
                msgs.Add($"  <color=#aaa>{kv.Key}</color> — {kv.Value.Name} {lvl}/{kv.Value.MaxLevel}: {kv.Value.Description}");
            }
            foreach (var m in msgs) player.SendConsoleCommand("chat.add", 2, "0", m);
        }

        [ChatCommand("top")]
        void ChatTop(BasePlayer player, string cmd, string[] args)
        {
            // Sorted by level, then XP within a level, limited to ten entries; shorter when fewer
            // players are stored.
            var top = _data.Players.Values
                .OrderByDescending(p => p.Level)
                .ThenByDescending(p => p.XP)
                .Take(10)
                .ToList();
            player.SendConsoleCommand("chat.add", 2, "0", $"<color={_data.Config.AnnounceColour}>[Top Players]</color>");
            for (int i = 0; i < top.Count; i++)
                player.SendConsoleCommand("chat.add", 2, "0", $"  {i+1}. {top[i].DisplayName} — Level {top[i].Level} ({top[i].XP:N0} XP)");
        }

        // ── LanvaRel RCON interface ─────────────────────────────────────────────

        [ConsoleCommand("wardenprog.status")]
        void CmdStatus(ConsoleSystem.Arg arg)
        {
            // Ignores calls that do not come from the server side, such as a player's client
            // console; every console command below does the same.
            if (!arg.IsServerside) return;
            // Replies with a JSON object whose properties are Enabled, Players and Levels.
            arg.ReplyWith(JsonConvert.SerializeObject(new { _data.Config.Enabled, Players = _data.Players.Count, Levels = _data.Levels.Count }));
        }

        [ConsoleCommand("wardenprog.setconfig")]
        void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenprog.setconfig <json>"); return; }
            try
            {
                // The arguments are joined back with single spaces, because the console splits the
                // JSON text at whitespace. Fields missing from the JSON keep ProgressionConfig
                // defaults. With Newtonsoft's default object creation, a SkillTree in the JSON is
                // added into the four default entries rather than replacing them.
                _data.Config = JsonConvert.DeserializeObject<ProgressionConfig>(string.Join(" ", arg.Args)) ?? new ProgressionConfig();
                _playtimeTick?.Destroy();
                // Restarting the timer is what makes a new PlaytimeTickMins value take effect.
                _playtimeTick = timer.Every(_data.Config.PlaytimeTickMins * 60f, PlaytimeTick);
                SaveData();
                arg.ReplyWith("OK");
            }
            catch (Exception ex) { arg.ReplyWith("ERROR " + ex.Message); }
        }

        [ConsoleCommand("wardenprog.setlevels")]
        void CmdSetLevels(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenprog.setlevels <json>"); return; }
            try
            {
                // Replaces the whole table; existing players keep their current Level and XP until
                // they earn XP or are set by setxp.
                _data.Levels = JsonConvert.DeserializeObject<List<ProgressionLevel>>(string.Join(" ", arg.Args)) ?? new List<ProgressionLevel>();
                // Sorting keeps the stored table in level order.
                _data.Levels = _data.Levels.OrderBy(l => l.Level).ToList();
                SaveData();
                arg.ReplyWith($"OK levels={_data.Levels.Count}");
            }
            catch (Exception ex) { arg.ReplyWith("ERROR " + ex.Message); }
        }

        [ConsoleCommand("wardenprog.getall")]
        void CmdGetAll(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            arg.ReplyWith(JsonConvert.SerializeObject(
                _data.Players.Values
                    .OrderByDescending(p => p.Level)
                    .ThenByDescending(p => p.XP)
                    .ToList()));
        }

        [ConsoleCommand("wardenprog.getplayer")]
        void CmdGetPlayer(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenprog.getplayer <steamid>"); return; }
            // Looked up by the exact key string; an unknown id replies with an empty JSON object.
            _data.Players.TryGetValue(arg.Args[0], out var p);
            arg.ReplyWith(p != null ? JsonConvert.SerializeObject(p) : "{}");
        }

        [ConsoleCommand("wardenprog.setxp")]
        void CmdSetXP(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 2) { arg.ReplyWith("Usage: wardenprog.setxp <steamid> <xp>"); return; }
            if (!_data.Players.TryGetValue(arg.Args[0], out var prog)) { arg.ReplyWith("ERROR player not found"); return; }
            if (!long.TryParse(arg.Args[1], out var xp)) { arg.ReplyWith("ERROR invalid xp"); return; }
            // Any parsed long is accepted, including negatives, and SkillPoints are left as they
            // are.
            prog.XP = xp;
            // recalculate level
            prog.Level = 1;
            // Sets the level to the highest entry whose threshold the XP meets, starting from 1.
            // With the default table, 500 XP meets the 100 and 403 thresholds but not level 3's
            // 983, giving level 2.
            foreach (var l in _data.Levels.OrderBy(l => l.Level))
                if (prog.XP >= l.XPRequired) prog.Level = l.Level;
            SaveData();
            arg.ReplyWith($"OK xp={prog.XP} level={prog.Level}");
        }

        [ConsoleCommand("wardenprog.wipe")]
        void CmdWipe(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            int count = _data.Players.Count;
            // Removes all player records but leaves the config and level table in place.
            _data.Players.Clear();
            SaveData();
            arg.ReplyWith($"OK wiped={count}");
        }

        [ConsoleCommand("wardenprog.leaderboard")]
        void CmdLeaderboard(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Falls back to 20 when no argument is given or it is not an integer.
            int count = arg.Args != null && arg.Args.Length >= 1 && int.TryParse(arg.Args[0], out var n) ? n : 20;
            var board = _data.Players.Values
                .OrderByDescending(p => p.Level)
                .ThenByDescending(p => p.XP)
                .Take(count)
                .ToList();
            arg.ReplyWith(JsonConvert.SerializeObject(board));
        }

        // ── Persistence ───────────────────────────────────────────────────────────

        void LoadData()
        {
            // A missing file reads as null and becomes a fresh ProgressionData. Only an exception
            // marks the data as unreadable.
            try { _data = Interface.Oxide.DataFileSystem.ReadObject<ProgressionData>("WardenProgression") ?? new ProgressionData(); }
            catch (Exception ex) { PrintError($"[WardenProgression] LoadData — {ex.Message}"); _data = new ProgressionData(); _dataUnreadable = true; }
        }

        void SaveData()
        {
            // Blocks writes after a failed load, so whatever is in the existing file is not
            // written over.
            if (_dataUnreadable) return;
            try { Interface.Oxide.DataFileSystem.WriteObject("WardenProgression", _data); }
            catch (Exception ex) { PrintError($"[WardenProgression] SaveData — {ex.Message}"); }
        }
    }
}
