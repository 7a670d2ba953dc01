/*
 * Drives the stats, progression, snapshot, spawn and zones plugins with simulated game lines such
 * as hit, respawn, gather, pickup, move and wait. It checks chat, console answers and saved data.
 * Kills come from hit lines of 150 damage, and the victim is respawned between kills. Most
 * constructors connect Alice and Bob, and each class instance runs on its own root, so counts
 * start from zero. Snapshot and zones tests also read plugins' data files through Data to check
 * what was written.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Warden.Tests
{
    public class StatsTests : HostTest
    {
        public StatsTests() => Run("connect " + A + " Alice", "connect " + B + " Bob");

        [Fact]
        public void KillsDeathsHeadshotsAndStreaks()
        {
            // Threshold 2 makes a streak of 2 or more announce, which keeps the counts below easy
            // to trace.
            Reply("wardenstats.setconfig {\"StreakAnnounceThreshold\":2}");
            // First kill, a headshot: streak 1 is under the threshold, so nothing goes to all.
            Lacks(Run("hit " + A + " " + B + " 150 Bullet head", "respawn " + B), "[chat > all]");
            // Streak 2 beats Alice's previous best of 1, so the record message is sent.
            Has(Run("hit " + A + " " + B + " 150", "respawn " + B), "[chat > all] <color=#f5a623>🏆 Alice set a new personal kill streak record: 2!</color>");
            // Kill three brings the streak and the best to 3. Bob then kills Alice, giving her one
            // death and ending her streak, and kill four starts a new streak of 1.
            Run("hit " + A + " " + B + " 150", "respawn " + B, "hit " + B + " " + A + " 150", "respawn " + A, "hit " + A + " " + B + " 150", "respawn " + B);
            // Kill five brings the streak to 2. It is announced as a streak but not as a record,
            // since the best is 3.
            var output = Run("hit " + A + " " + B + " 150", "respawn " + B);
            Has(output, "[chat > all] <color=#f5a623>🔥 Alice is on a 2 kill streak!</color>");
            Lacks(output, "record");
            var p = Reply("wardenstats.getplayer " + A);
            // Five kills by Alice, one death from Bob, and one headshot from the first kill.
            Assert.Contains("\"kills\":5,\"deaths\":1,\"suicides\":0,\"headShots\":1", p);
            Assert.Contains("\"killStreak\":2,\"bestStreak\":3", p);
            // Bob hitting himself counts as both a suicide and a death.
            Run("hit " + B + " " + B + " 150", "respawn " + B);
            Run("spawn assets/prefabs/npc/scientist/scientist.prefab 0 5 0 5");
            var npc = BaseNetworkable.serverEntities.OfType<NPCPlayer>().Single().net.ID.Value;
            // An NPC kill counts as a death for Bob: five deaths from Alice, one suicide and this
            // one make 7. His one kill is the one on Alice.
            Run("hit " + npc + " " + B + " 150");
            Assert.Contains("\"kills\":1,\"deaths\":7,\"suicides\":1", Reply("wardenstats.getplayer " + B));
            // An unknown id answers with an error rather than an empty record.
            Assert.Equal("ERROR no record for 123", Reply("wardenstats.getplayer 123"));
        }

        [Fact]
        public void PlaytimeCountsFromConnectToDisconnect()
        {
            // About 1.1 s passes while Alice is connected and another 1.1 s after she leaves. The
            // range 1 to 2 allows for rounding and timing.
            Thread.Sleep(1100);
            Run("disconnect " + A);
            Thread.Sleep(1100);
            Assert.InRange((int)Newtonsoft.Json.Linq.JObject.Parse(Reply("wardenstats.getplayer " + A))["playtimeSecs"], 1, 2);
        }

        [Fact]
        public void LeaderboardsChatAndAdmin()
        {
            Run("hit " + A + " " + B + " 150");
            // After one kill Bob has 1 death, and a limit of 1 returns just the top row.
            Assert.Contains("\"displayName\":\"Bob\",\"value\":1", Reply("wardenstats.leaderboard deaths 1"));
            foreach (var stat in new[] { "kills", "kdr", "playtime", "streak", "headshots" })
                Assert.Contains("\"rank\":1", Reply("wardenstats.leaderboard " + stat));
            Has(Run("chat " + A + " /stats Bob"), "📊 Stats — Bob");
            Has(Run("chat " + A + " /stats"), "Kills: <b>1</b>");
            Has(Run("chat " + A + " /top kills"), "🥇 Alice  <color=#f5a623>1</color>");
            Has(Run("chat " + A + " /top nope"), "Valid: /top kills");
            // With zero deaths the ratio equals the kill count: 1K / 0D = 1.
            Has(Run("chat " + A + " /kdr"), "1K / 0D = <b>1</b>");
            Assert.Contains("\"totalKills\":1", Reply("wardenstats.status"));
            Assert.Contains("\"steamId\":\"" + B + "\"", Reply("wardenstats.getall"));
            Assert.Equal("OK reset=Alice", Run("wardenstats.resetplayer " + A).Last());
            // cleared=2 counts both players, so Alice's record was still there after her reset.
            Assert.Equal("OK cleared=2", Run("wardenstats.wipe").Last());
        }
    }

    public class ProgressionTests : HostTest
    {
        public ProgressionTests()
        {
            Run("connect " + A + " Alice", "connect " + B + " Bob");
            // Level 2 needs 60 XP, and its Reward is a console command with {steamid} filled in
            // for the player; level 3 needs 100.
            Reply("wardenprog.setlevels [{\"Level\":1,\"XPRequired\":0},{\"Level\":2,\"XPRequired\":60,\"Reward\":\"inventory.giveto {steamid} apple 2\"},{\"Level\":3,\"XPRequired\":100}]");
        }

        [Fact]
        public void XpForKillsGatherAndPlaytimeWithLevelUps()
        {
            // A headshot kill gives 75 XP, which passes 60, so Alice reaches level 2 and the
            // reward command gives 2 apples.
            var output = Run("hit " + A + " " + B + " 150 Bullet head");
            Has(output, "[chat > all] <color=#f5a623>[Level Up!]</color> Alice reached <color=#fff>Level 2</color>!");
            Has(output, "Gave 2 x apple to Alice");
            Has(output, "[+75 XP — headshot kill]");
            Run("spawn assets/rust.ai/agents/bear/bear.prefab 0 5 0 5");
            var bear = BaseNetworkable.serverEntities.OfType<BaseNpc>().Single().net.ID.Value;
            // A bear kill adds 25, and 75 + 25 = 100 reaches level 3.
            Has(Run("hit " + A + " " + bear + " 500"), "[+25 XP — NPC kill]");
            // Gathering and picking up add 5 each, giving 105 and then 110.
            Has(Run("gather " + A + " wood 50"), "Level 3 · 105 XP");
            Has(Run("pickup " + A + " cloth 5"), "Level 3 · 110 XP");
            // Five minutes of play give Bob 5 XP.
            Has(Run("wait 300"), "[chat > Bob] <color=#f5a623>[+5 XP]</color> Level 1 · 5 XP");
            Reply("wardenprog.setconfig {\"XpPerDeathPenalty\":3}");
            Run("respawn " + B, "hit " + A + " " + B + " 150");
            // With a death penalty of 3, Bob dying again leaves 5 − 3 = 2 XP.
            Assert.Contains("\"XP\":2,", Reply("wardenprog.getplayer " + B));
        }

        [Fact]
        public void AScientistGivesTheNpcRateAndGetsNoRecord()
        {
            Reply("wardenprog.setconfig {\"XpPerDeathPenalty\":3}");
            Run("spawn assets/prefabs/npc/scientist/scientist.prefab 0 10 0 10");
            var scientist = BaseNetworkable.serverEntities.OfType<NPCPlayer>().Single().net.ID.Value;
            // A headshot on a scientist still pays the NPC rate of 25, not the 75 of a player
            // headshot, and the scientist gets no progression record.
            Has(Run("hit " + A + " " + scientist + " 150 Bullet head"), "[+25 XP — NPC kill]");
            Assert.DoesNotContain(scientist.ToString(), Reply("wardenprog.getall"));
        }

        [Fact]
        public void SkillsAndXpBonus()
        {
            // Two plain kills of 50 each give 100 XP, which means level 3 and 2 skill points.
            Run("hit " + A + " " + B + " 150", "respawn " + B, "hit " + A + " " + B + " 150", "respawn " + B);
            Has(Run("chat " + A + " /level"), "[Level 3]</color> 100 XP · 2 skill points");
            Has(Run("chat " + A + " /skills"), "xp_bonus</color> — Scholar 0/3");
            Has(Run("chat " + A + " /skills spend nope"), "Unknown skill: nope");
            Has(Run("chat " + A + " /skills spend xp_bonus"), "Scholar → Level 1/3");
            // With Scholar at 1, a plain kill pays 57 instead of 50.
            Has(Run("hit " + A + " " + B + " 150"), "[+57 XP — kill]");
            // The first spend uses the last point and the second finds none. Level 3 is the top
            // level, so reaching 157 XP earned no more points.
            Run("chat " + A + " /skills spend xp_bonus", "chat " + A + " /skills spend xp_bonus");
            Has(Run("chat " + A + " /skills spend xp_bonus"), "No skill points available.");
            // In the new table level 2 needs 10 XP and awards 4 points, so Bob's next kill gives
            // him 4.
            Reply("wardenprog.setlevels [{\"Level\":2,\"XPRequired\":10,\"SkillPointsAwarded\":4}]");
            Run("respawn " + A, "hit " + B + " " + A + " 150");
            // Three spends reach 3/3; the fourth is refused as maxed although a point is left.
            for (int i = 0; i < 3; i++) Run("chat " + B + " /skills spend xp_bonus");
            Has(Run("chat " + B + " /skills spend xp_bonus"), "Scholar is already maxed.");
            // At 0 XP Alice reads as level 1 and ranks below Bob.
            Reply("wardenprog.setxp " + A + " 0");
            Has(Run("chat " + A + " /top"), "2. Alice — Level 1 (0 XP)");
        }

        [Fact]
        public void AdminCommands()
        {
            Run("hit " + A + " " + B + " 150");
            Assert.Contains("\"Levels\":3", Reply("wardenprog.status"));
            // 65 lies between 60 and 100, so the level is 2.
            Assert.Equal("OK xp=65 level=2", Reply("wardenprog.setxp " + A + " 65"));
            Assert.Equal("ERROR player not found", Reply("wardenprog.setxp 1 5"));
            // An unknown player reads as an empty object rather than an error.
            Assert.Equal("{}", Reply("wardenprog.getplayer 1"));
            Assert.StartsWith("[{\"SteamId\":\"" + A, Reply("wardenprog.leaderboard 1"));
            Assert.Contains("\"XP\":65", Reply("wardenprog.getall"));
            Assert.Equal("OK", Reply("wardenprog.setconfig {\"Enabled\":false}"));
            // With Enabled false, gathering gives no XP line.
            Lacks(Run("gather " + A + " wood 5"), "XP]");
            Assert.Equal("OK wiped=1", Reply("wardenprog.wipe"));
        }
    }

    public class SnapshotTests : HostTest
    {
        /// <summary>
        /// Bob connects and leaves, so he is a known but offline player in every test.
        /// </summary>
        public SnapshotTests() => Run("connect " + A + " Alice", "connect " + B + " Bob", "disconnect " + B);

        [Fact]
        public void ExportReadsTheOtherPluginsDataAndBlueprints()
        {
            // Alice joins a clan and claims kit k, which has a 60-second cooldown, so the export
            // has clan and cooldown data to read.
            Run("wardenclans.create wolves WLF Wolves", "wardenclans.addmember wolves " + A, "wardenkits.setkits [{\"Id\":\"k\",\"Name\":\"K\",\"CooldownSeconds\":60}]", "chat " + A + " /kit k");
            Assert.Equal("ok: unlocked rifle.ak for Alice", Reply("wardensnapshot.givebp " + A + " rifle.ak"));
            var export = Reply("wardensnapshot.export");
            Assert.Contains("\"steam_id\":\"" + A + "\",\"display_name\":\"Alice\"", export);
            // The balance is the untouched 100. Kit cooldowns are embedded as a JSON string, hence
            // the escaped quotes.
            Assert.Contains("\"economy_bal\":100.0,\"blueprints\":[\"rifle.ak\"],\"kit_cooldowns\":\"{\\\"k\\\":", export);
            Assert.Contains("\"clan_tag\":\"WLF\"", export);
            // Bob is exported even though he is offline.
            Assert.Contains("\"steam_id\":\"" + B + "\"", export);
        }

        [Fact]
        public void BlueprintsQueuedForOfflinePlayersAndWiped()
        {
            // Bob is offline, so the blueprint is queued. An item without a blueprint is skipped,
            // and an unknown name is refused.
            Assert.Equal("ok: queued hatchet for " + B + " (offline)", Reply("wardensnapshot.givebp " + B + " hatchet"));
            Assert.Equal("error: unknown item 'nothing'", Reply("wardensnapshot.givebp " + B + " nothing"));
            Assert.Equal("ok: wood has no blueprint, skipped", Reply("wardensnapshot.givebp " + B + " wood"));
            Assert.Contains("\"pending\":1", Reply("wardensnapshot.status"));
            // The queue survives the restart and is applied when Bob connects.
            Restart();
            Has(Run("connect " + B + " Bob"), "1 blueprint(s) restored from pre-wipe snapshot.");
            Has(Run("inv " + B), "blueprints: hatchet");
            Assert.Equal("ok: wiped blueprints for 1 players", Reply("wardenblueprints.wipe"));
            Has(Run("inv " + B), "blueprints: ");
            Lacks(Run("inv " + B), "hatchet");
        }

        [Fact]
        public void SettersWriteTheOtherPluginsFiles()
        {
            // C has never connected. The setters write straight into the plugins' data files,
            // which are saved indented, hence the space after each colon.
            Assert.Equal("ok: stats set for " + C, Reply("wardensnapshot.setstats " + C + " {\"kills\":4,\"deaths\":2}"));
            Assert.Equal("ok: " + C + " added to clan 'ABC'", Reply("wardensnapshot.setclan " + C + " ABC"));
            Assert.Equal("ok: kit cooldowns set for " + C, Reply("wardensnapshot.setkits " + C + " {\"vip\":123}"));
            Assert.Contains("\"Kills\": 4", Data(Root, "WardenStats"));
            Assert.Contains("\"Tag\": \"ABC\"", Data(Root, "WardenClans"));
            Assert.Contains("\"vip\": 123", Data(Root, "WardenKits"));
        }

        [Fact]
        public void ConsoleCommandsFromAPlayersClientAreIgnored()
        {
            Reply("wardensnapshot.givebp " + A + " hatchet");
            // FromClient marks each call as not server-side. These commands answer nothing and
            // change nothing, and the server-side grant above stays in place.
            Assert.Empty(FromClient("WardenSnapshot", "CmdExport"));
            Assert.Empty(FromClient("WardenSnapshot", "CmdGiveBp", A, "rifle.ak"));
            Assert.Empty(FromClient("WardenSnapshot", "CmdSetStats", B, "{\"kills\":9}"));
            Assert.Empty(FromClient("WardenSnapshot", "CmdWipeBps"));
            Has(Run("inv " + A), "blueprints: hatchet");
            Lacks(Run("inv " + A), "rifle.ak");
            Assert.DoesNotContain("\"Kills\": 9", Data(Root, "WardenStats"));
        }

        [Fact]
        public void StatsRestoredThroughUnloadAndLoadKeepEverythingElse()
        {
            // Bob reconnects and Alice kills him. The stats config is changed so that its survival
            // can be checked.
            Run("connect " + B + " Bob", "hit " + A + " " + B + " 150", "wardenstats.setconfig {\"AnnounceKillStreak\":false}");
            Assert.Equal("Unloaded plugin WardenStats", Reply("oxide.unload WardenStats"));
            // Bob's stats are written while WardenStats is unloaded. After loading and restarting,
            // his new numbers, Alice's record and the config are all still present.
            Run("wardensnapshot.setstats " + B + " {\"kills\":7,\"deaths\":2}", "oxide.load WardenStats");
            Restart();
            Assert.Contains("\"kills\":7,\"deaths\":2", Reply("wardenstats.getplayer " + B));
            Assert.Contains("\"displayName\":\"Alice\",\"kills\":1,\"deaths\":0,\"suicides\":0,\"headShots\":0,\"kdr\":1.0,\"killStreak\":1,\"bestStreak\":1", Reply("wardenstats.getplayer " + A));
            Assert.Contains("\"announceKillStreak\":false", Reply("wardenstats.status"));
        }
    }

    public class SpawnTests : HostTest
    {
        /// <summary>
        /// Three zones: new for first-time players at (100, 1, 100), re for respawns at (−50, 2,
        /// −50), and g at (7, 7, 7) for vipgroup with weight 100.
        /// </summary>
        const string Zones = "wardenspawn.setzones [{\"Id\":\"new\",\"Name\":\"New\",\"NewPlayersOnly\":true,\"Points\":[{\"X\":100,\"Y\":1,\"Z\":100}]},{\"Id\":\"re\",\"Name\":\"Re\",\"RespawnOnly\":true,\"Points\":[{\"X\":-50,\"Y\":2,\"Z\":-50}]},{\"Id\":\"g\",\"Name\":\"G\",\"RequiredGroup\":\"vipgroup\",\"Weight\":100,\"Points\":[{\"X\":7,\"Y\":7,\"Z\":7}]}]";

        [Fact]
        public void RespawnAtAnEligibleZonePoint()
        {
            Assert.Equal("OK zones=3 points=3", Reply(Zones));
            // SpawnRadius 0 places players exactly on a zone point, so positions can be matched as
            // text.
            Assert.Equal("OK", Reply("wardenspawn.setconfig {\"SpawnRadius\":0}"));
            Run("connect " + A + " Alice");
            // The respawn lands at re; g needs a group Alice does not have yet.
            Has(Run("respawn " + A), "[spawn] Alice at (-50.0, 2.0, -50.0)");
            Reply("wardenspawn.setconfig {\"SpawnRadius\":0,\"UseForRespawns\":false}");
            // With UseForRespawns false, the respawn keeps the default position at the origin.
            Has(Run("respawn " + A), "[spawn] Alice at (0.0, 0.0, 0.0)");
            // This config omits UseForRespawns, and the respawns after it use the zones again.
            Reply("wardenspawn.setconfig {\"SpawnRadius\":0}");
            Run("oxide.usergroup add " + A + " vipgroup");
            // Zone choice is random by weight, so five tries give g's point room to come up at
            // least once.
            Assert.Contains(Enumerable.Range(0, 5), _ => Run("respawn " + A).Any(l => l.Contains("at (7.0, 7.0, 7.0)")));
            Assert.Contains("\"x\":", Reply("wardenspawn.getpos"));
            Assert.Contains("\"total_points\":3", Reply("wardenspawn.status"));
            Assert.Contains("\"Id\":\"new\"", Reply("wardenspawn.getzones"));
        }

        [Fact]
        public void NewPlayerTeleportedOneSecondAfterConnecting()
        {
            Reply(Zones);
            // Nothing happens on connect; one second later Alice goes to the new-player point.
            Reply("wardenspawn.setconfig {\"SpawnRadius\":0,\"TeleportOnSpawn\":true}");
            Lacks(Run("connect " + A + " Alice"), "[teleport]");
            Has(Run("wait 1"), "[teleport] Alice to (100.0, 1.0, 100.0)");
            // A returning player is not new and is not teleported.
            Run("disconnect " + A, "connect " + A + " Alice");
            Lacks(Run("wait 1"), "[teleport]");
            Reply("wardenspawn.setconfig {\"Enabled\":false,\"SpawnRadius\":0,\"TeleportOnSpawn\":true}");
            // With the plugin disabled, even first-time Bob is not moved.
            Lacks(Run("connect " + B + " Bob", "wait 1"), "[teleport]");
        }
    }

    public class ZonesTests : HostTest
    {
        public ZonesTests()
        {
            Run("connect " + A + " Alice", "connect " + B + " Bob");
            // Town is a safe ellipse at the origin with radii 50 and 10, rotated 90; arena is a
            // pvp circle of radius 20 at (500, 500). Zone X and Y are matched against the first
            // and third coordinates of move.
            Reply("wardenzones.set [{\"Id\":\"town\",\"Name\":\"Town\",\"Type\":\"safe\",\"X\":0,\"Y\":0,\"RadiusX\":50,\"RadiusY\":10,\"Rotation\":90},{\"Id\":\"arena\",\"Name\":\"Arena\",\"Type\":\"pvp\",\"X\":500,\"Y\":500,\"RadiusX\":20,\"RadiusY\":20}]");
        }

        [Fact]
        public void ZoneCommandAndEnterLeaveMessagesFollowTheRotatedEllipse()
        {
            // (0, 40) is inside and (45, 0) is outside only if the 90 rotation turns the 50 radius
            // onto the third coordinate's axis. Unrotated, it would be the other way round.
            Has(Run("move " + A + " 0 0 40"), "🛡 Entered <color=#3b82f6>Town</color>");
            Has(Run("chat " + A + " /zone"), "You are in <color=#22c55e>Town</color>");
            // Leaving a zone reports the server-wide mode, PVP here.
            Has(Run("move " + A + " 45 0 0"), "Left <color=#fb923c>Town</color>. Server is <color=#ef4444>PVP</color>.");
            Has(Run("chat " + A + " /zone"), "No zone — server is <color=#ef4444>PVP</color>");
            Assert.Contains("[SAFE] Town (town)", string.Join("\n", StandIn.Server.Console("wardenzones.status")));
        }

        [Fact]
        public void DamageRefusedInSafeAndPveAllowedInPvp()
        {
            Run("move " + A + " 0 0 5", "move " + B + " 0 0 6");
            // Both players stand in Town, so the damage is cancelled.
            Has(Run("hit " + A + " " + B + " 10"), "[damage] to Bob cancelled");
            Run("move " + A + " 500 0 500", "move " + B + " 505 0 500");
            // In the arena the hit lands, and 100 − 10 leaves 90.
            Has(Run("hit " + A + " " + B + " 10"), "[damage] Bob health 90");
            Has(Run("wardenzones.global pve"), "[chat > all] <color=#fb923c>[WardenZones]</color> Server combat mode changed to <color=#22c55e>PVE</color>.");
            Assert.Equal("Usage: wardenzones.global pvp|pve", Reply("wardenzones.global nope"));
            Run("move " + B + " 900 0 900");
            // Bob stands outside every zone, so the global PVE mode refuses the hit.
            Has(Run("hit " + A + " " + B + " 10"), "Your target is in a PVE zone.");
            // save writes the changed global mode to the zones data file.
            Run("save");
            Assert.Contains("\"GlobalMode\": \"pve\"", Data(Root, "WardenZones"));
        }
    }
}
