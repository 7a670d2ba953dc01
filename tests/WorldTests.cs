/*
 * Exercises the guard, ban, build-limit, map-marker and loot plugins through the same host
 * fixture. World commands (spawn, build, hit, auth, team) create entities and act on them. Entity
 * ids are read from the order entities appear in BaseNetworkable.serverEntities, so tests depend
 * on spawn order. Timed behaviour is driven by simulated "wait" commands. The ban cache tests also
 * poll the printed log in real time while a local service answers. Restart, or quit followed by
 * Start, is used to check what persists.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WardenCore;
using Xunit;

namespace Warden.Tests
{
    public class GuardTests : HostTest
    {
        /// <summary>
        /// Prefix for spawning a tool cupboard; the owner id and coordinates are appended.
        /// </summary>
        const string Tc = "spawn assets/prefabs/deployable/tool_cupboard/cupboard.tool.deployed.prefab ";
        /// <summary>
        /// Net ids of the cupboard, the foundation (named wall here) and the large box, in that
        /// order.
        /// </summary>
        ulong _tc, _wall, _box;

        public GuardTests()
        {
            // Alice owns all three entities, and Bob acts against them.
            Run("connect " + A + " Alice", "connect " + B + " Bob", Tc + A + " 0 0 0", "build " + A + " assets/prefabs/building_core/foundation/foundation.prefab 5 0 0",
                "spawn assets/prefabs/deployable/woodenbox/box.wooden.large.prefab " + A + " 3 0 0");
            // The three entities are taken in spawn order: cupboard, foundation, box.
            var ids = BaseNetworkable.serverEntities.Select(e => e.net.ID.Value).ToList();
            (_tc, _wall, _box) = (ids[0], ids[1], ids[2]);
        }

        [Fact]
        public void RaidWindowsBlockDamageOutsideThem()
        {
            // Raid hours are on with no windows configured, so every moment is outside raid hours.
            // DisableDecay sets the game's decay.scale to 0.
            Has(Run("wardenguard.setconfig {\"EnableRaidHours\":true,\"DisableDecay\":true}"), "[game] decay.scale 0");
            // Bob's hit on Alice's foundation is refused and the damage is cancelled.
            var output = Run("hit " + B + " " + _wall + " 10");
            Has(output, "[chat > Bob] <color=#f87171>[WardenGuard]</color> Raiding is not allowed outside raid hours.");
            Has(output, "cancelled");
            var now = DateTime.UtcNow;
            // A window from one hour before to one hour after the current UTC hour contains now.
            Reply($"wardenguard.setraidwindows [{{\"Name\":\"Now\",\"StartHour\":{now.AddHours(-1).Hour},\"EndHour\":{now.AddHours(1).Hour}}}]");
            // The foundation starts at 500 health, so 10 damage leaves 490.
            Has(Run("hit " + B + " " + _wall + " 10"), "health 490");
            Assert.Contains("\"active\":true", Reply("wardenguard.raidstatus"));
            Has(Run("chat " + B + " /raidtime"), "Raid hours: <color=#4ade80>OPEN</color> — Closes in");
            // The window starts two hours ahead and ends two hours back. At 10:xx that gives a
            // start of 12 and an end of 8, a window that crosses midnight and leaves out the hours
            // around now.
            Reply($"wardenguard.setraidwindows [{{\"Name\":\"Wrap\",\"StartHour\":{now.AddHours(2).Hour},\"EndHour\":{now.AddHours(-2).Hour}}}]");
            Assert.Contains("\"active\":false", Reply("wardenguard.raidstatus"));
            Assert.Contains("\"next\":\"Opens in ", Reply("wardenguard.raidstatus"));
            Assert.Contains("\"Name\":\"Wrap\"", Reply("wardenguard.getraidwindows"));
            Assert.Contains("\"raidHoursActive\":false", Reply("wardenguard.status"));
            // 1437 = 23 × 60 + 57, so this check runs only up to 23:57 UTC, which keeps now before
            // the window's 23:58 end.
            if (now.Hour * 60 + now.Minute < 1437)
            {
                // Open from 23:59 yesterday to 23:58 today: now is its after-midnight part, which belongs to yesterday.
                Reply($"wardenguard.setraidwindows [{{\"Name\":\"Night\",\"DayOfWeek\":{(int)now.AddDays(-1).DayOfWeek},\"StartHour\":23,\"StartMinute\":59,\"EndHour\":23,\"EndMinute\":58}}]");
                Assert.Contains("\"active\":true", Reply("wardenguard.raidstatus"));
            }
            // An empty config brings back defaults, which turns decay on again.
            Has(Run("wardenguard.setconfig {}"), "[game] decay.scale 1");
        }

        [Fact]
        public void StructureProtectionRules()
        {
            // Protection is on and explosive damage is off. Fields left out of a config take their
            // defaults.
            Reply("wardenguard.setconfig {\"EnableStructureProtection\":true,\"AllowExplosiveDamage\":false}");
            // A stranger cannot damage Alice's foundation.
            Has(Run("hit " + B + " " + _wall + " 10"), "That structure is protected.");
            // The owner can: 500 → 490.
            Has(Run("hit " + A + " " + _wall + " 10"), "health 490");
            Run("team " + A + " " + B);
            // As Alice's teammate, Bob may damage her box: 100 → 90.
            Has(Run("hit " + B + " " + _box + " 10"), "health 90");
            // After this team change and a cupboard auth, Bob can damage the foundation: 490 →
            // 480.
            Run("team " + B, "auth " + _tc + " " + B);
            Has(Run("hit " + B + " " + _wall + " 10"), "health 480");
            // This config replaces the previous one, so AllowExplosiveDamage is back to its
            // default. With ProtectWhileOwnerOffline, the test expects protection only while the
            // owner is away.
            Reply("wardenguard.setconfig {\"EnableStructureProtection\":true,\"AllowAuthedDamage\":false,\"ProtectWhileOwnerOffline\":true}");
            Has(Run("hit " + B + " " + _wall + " 10"), "health 470");
            Run("disconnect " + A);
            // With Alice offline, an explosion still gets through (470 → 460), but the plain hit
            // that follows is refused.
            Has(Run("hit " + B + " " + _wall + " 10 Explosion"), "health 460");
            Has(Run("hit " + B + " " + _wall + " 10"), "That structure is protected.");
        }

        [Fact]
        public void ToolCupboardAuths()
        {
            Run("auth " + _tc + " " + B);
            // The auth list names Bob with his display name.
            Assert.Contains("\"authedPlayers\":[{\"steamId\":\"" + B + "\",\"displayName\":\"Bob\"}]", Reply("wardenguard.gettcauths"));
            Assert.Equal($"OK removed={B} from TC={_tc}", Reply($"wardenguard.cleartcauth {_tc} {B}"));
            // Clearing again fails because the auth is already gone.
            Assert.Equal($"ERROR {B} not authed on TC {_tc}", Reply($"wardenguard.cleartcauth {_tc} {B}"));
            // Unknown cupboards and ids that cannot be parsed each get their own error.
            Assert.Equal("ERROR TC 9999 not found", Reply("wardenguard.cleartcauth 9999 1"));
            Assert.Equal("ERROR invalid entityId", Reply("wardenguard.cleartcauth x 1"));
            Assert.Equal("ERROR invalid steamId", Reply("wardenguard.cleartcauth 1 x"));
            // Network bans are on by default.
            Assert.Contains("\"EnableNetworkBans\":true", Reply("wardenguard.getconfig"));
        }

        [Fact]
        public void ClanFriendlyFireWarnsOnlyClanmates()
        {
            // Alice and Bob join clan w, and Carol stays out.
            Run("connect " + C + " Carol", "wardenclans.create w W W", "wardenclans.addmember w " + A, "wardenclans.addmember w " + B);
            var output = Run("hit " + B + " " + A + " 1");
            Has(output, "[chat > Bob] <color=#f87171>[Clans]</color> ⚠ Friendly fire — Alice is in your clan.");
            // The warning does not stop the damage: 100 → 99.
            Has(output, "[damage] Alice health 99");
            // Carol is not a clanmate, so no warning is given.
            Lacks(Run("hit " + C + " " + A + " 1"), "Friendly fire");
        }
    }

    public class BansTests : HostTest
    {
        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port. The listener is stopped at once so
        /// the ban service can take that number.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms intervals, about 5 seconds in all. On timeout it returns
        /// silently and leaves the following assertion to fail.
        /// </summary>
        static void WaitFor(Func<bool> done) { for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50); }

        [Fact]
        public void WithoutATokenBansAreSkippedAndPlayersLetIn()
        {
            // With no licence token, the ban fetch is skipped at start-up and joins are not
            // checked.
            Assert.Contains(Printed(), l => l == "[WardenGuard] Network bans enabled but no LicenceToken set — skipping.");
            Has(Run("connect " + A + " Alice"), "[join] Alice");
            Assert.Equal("Usage: wardenguard.isbanned <steamid>", Reply("wardenguard.isbanned"));
            // A player with no ban record is reported as not banned.
            Assert.Equal("{\"banned\":false}", Reply("wardenguard.isbanned " + A));
        }

        [Fact]
        public void TheRefusingServiceLeavesTheCacheInvalidAndPlayersIn()
        {
            int port = FreePort();
            // The service started here answers fetches with 401, as the printed errors show.
            StandIn.BanServiceStandIn.Start(port);
            // The plugin is pointed at it, with the cache set to refresh every minute.
            Reply("wardenguard.setconfig {\"AuthApiUrl\":\"http://127.0.0.1:" + port + "\",\"BanCacheRefreshMins\":1}");
            // Setting a token triggers the first fetch.
            Assert.Equal("OK licence token updated — ban cache refreshing", Reply("wardenguard.setlicence TOKEN"));
            WaitFor(() => Count(Printed(), "(401) Unauthorized") >= 1);
            // A failed fetch leaves the cache invalid and empty.
            Assert.Contains("\"hasLicenceToken\":true,\"cacheValid\":false,\"cachedBans\":0", Reply("wardenguard.bancachestatus"));
            Assert.Equal("OK refreshing — current cache has 0 bans", Reply("wardenguard.refreshbans"));
            // A manual refresh makes the second failed fetch.
            WaitFor(() => Count(Printed(), "(401) Unauthorized") >= 2);
            // One simulated minute triggers the scheduled third.
            Run("wait 60");
            WaitFor(() => Count(Printed(), "(401) Unauthorized") >= 3);
            // Exactly three failures: one after the token, one after the manual refresh and one
            // from the timer.
            Assert.Equal(3, Count(Printed(), "[WardenGuard] Ban cache fetch failed: The remote server returned an error: (401) Unauthorized."));
            // An invalid cache does not block joins.
            Has(Run("connect " + A + " Alice"), "[join] Alice");
        }
    }

    public class LimitsTests : HostTest
    {
        const string Foundation = "assets/prefabs/building_core/foundation/foundation.prefab";

        [Fact]
        public void ConfigFileWrittenOnFirstStartAndReadAfter()
        {
            // The config file exists before any step has run, because it is written on first
            // start.
            var file = Path.Combine(Root, "config", "WardenLimits.json");
            Assert.True(File.Exists(file));
            // The file is edited on disk so that the restart has to read it back.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"solo_turrets\": 10", "\"solo_turrets\": 4"));
            Restart();
            var config = Reply("wardenlimits.getconfig");
            Assert.Contains("\"solo_turrets\":4", config);
            // The default config holds four inactivity decay tiers.
            Assert.Equal(4, Newtonsoft.Json.Linq.JObject.Parse(config)["inactivity_decay"]["tiers"].Count());
            Assert.Equal("ok", Reply("wardenlimits.setconfig " + config.Replace("\"solo_turrets\":4", "\"solo_turrets\":6")));
            // The reply is compact JSON, while the file is written indented with a space after
            // each colon.
            Assert.Contains("\"solo_turrets\": 6", File.ReadAllText(file));
        }

        [Fact]
        public void BuildLimitsOverridesTeamsAndCounts()
        {
            Run("connect " + A + " Alice", "connect " + B + " Bob");
            // Alice's building block limit is overridden to 2.
            Assert.Equal("ok", Reply("wardenlimits.setoverride {\"steam_id\":\"" + A + "\",\"building_blocks\":2}"));
            Lacks(Run("build " + A + " " + Foundation + " 0 0 0"), "Warning");
            // The second block triggers a warning.
            Has(Run("build " + A + " " + Foundation + " 0 0 3"), "Warning: 1/2 BuildingBlock placed.");
            // The third block is refused at the limit.
            Has(Run("build " + A + " " + Foundation + " 0 0 6"), "You've reached your BuildingBlock limit (2).");
            Assert.Equal("{\"building_blocks\":2,\"deployables\":0,\"storage\":0,\"turrets\":0,\"vehicles\":0}", Reply("wardenlimits.getcounts " + A));
            // The first server entity is Alice's first foundation, so killing it lowers her count
            // from 2 to 1.
            BaseNetworkable.serverEntities.First().Kill();
            Assert.Contains("\"building_blocks\":1", Reply("wardenlimits.getcounts " + A));
            // Overrides persist across the restart, and both players stay tracked.
            Restart();
            Assert.Contains("\"building_blocks\":2", Reply("wardenlimits.getoverrides"));
            Assert.Contains("\"tracked_players\":2", Reply("wardenlimits.status"));
            Run("connect " + A + " Alice", "connect " + B + " Bob");
            // Two solo turrets are allowed, so Bob's third is refused while he has no team.
            Reply("wardenlimits.setconfig {\"entity_limits\":{\"solo_turrets\":2}}");
            const string Turret = " assets/prefabs/npc/autoturret/autoturret_deployed.prefab 0 0 0";
            Run("build " + B + Turret, "build " + B + Turret);
            Has(Run("build " + B + Turret), "You've reached your Turret limit (2).");
            Run("team " + A + " " + B);
            // Once Alice and Bob share a team, Bob's next turret spawns and the solo limit no
            // longer applies.
            Has(Run("build " + B + Turret), "[spawned]");
        }

        [Fact]
        public void PartsAreCountedUnderTheCategoryTheyAreLimitedBy()
        {
            // Hard block is on, with three deployables and two storage allowed per solo player.
            Reply("wardenlimits.setconfig {\"entity_limits\":{\"enabled\":true,\"hard_block\":true,\"solo_deployables\":3,\"solo_storage\":2}}");
            Run("connect " + A + " Alice");
            const string Furnace = " assets/prefabs/deployable/furnace/furnace.prefab 14 0 0";
            // Two furnaces and a door all count as deployables, even though a furnace holds items.
            Run("build " + A + Furnace, "build " + A + Furnace, "build " + A + " assets/prefabs/building/door.hinged/door.hinged.wood.prefab 16 0 0");
            // A fourth deployable is refused.
            Has(Run("build " + A + Furnace), "You've reached your Deployable limit (3).");
            // A wooden box counts as storage, which still has room.
            Has(Run("build " + A + " assets/prefabs/deployable/woodenbox/box.wooden.prefab 15 0 0"), "[spawned]");
            // The counts confirm 3 deployables and 1 storage.
            Assert.Contains("\"deployables\":3,\"storage\":1", Reply("wardenlimits.getcounts " + A));
        }

        [Fact]
        public void SoftDecayHurtsAPartOverTheLimit()
        {
            // Alice may keep one building block.
            Reply("wardenlimits.setoverride {\"steam_id\":\"" + A + "\",\"building_blocks\":1}");
            // Two foundations are spawned, one more than her limit.
            Run("spawn " + Foundation + " " + A + " 0 0 0", "spawn " + Foundation + " " + A + " 0 0 3");
            var output = Run("wait 60");
            // After a minute exactly one foundation takes damage: 500 → 450.
            Assert.Equal(1, Count(output, "[damage] foundation"));
            Has(output, "health 450");
        }

        [Fact]
        public void InactiveBasesDecayAreDemolishedAndWarnedOnLogin()
        {
            // Two owners: one last seen 10 days ago, the other 40 days ago.
            const string Idle = "76561198000000009", Gone = "76561198000000008";
            // The server is stopped before its last-seen file is written, so the next Start reads
            // the backdated times.
            Run("quit");
            File.WriteAllText(Path.Combine(Root, "data", "WardenLimits_lastseen.json"),
                $"{{\"{Idle}\": {DateTime.UtcNow.AddDays(-10).Ticks}, \"{Gone}\": {DateTime.UtcNow.AddDays(-40).Ticks}}}");
            Start();
            // With this setting, the 40-day base is expected to be demolished and the 10-day base
            // only to decay.
            Reply("wardenlimits.setconfig {\"inactivity_decay\":{\"demolish_after_abandon_days\":0}}");
            // Builds a base: a cupboard at x authed to the owner and a wall two units away. It
            // returns the cupboard id, and the wall is expected to get the next id.
            ulong Base(string owner, int x)
            {
                Run("spawn assets/prefabs/deployable/tool_cupboard/cupboard.tool.deployed.prefab " + owner + $" {x} 0 0");
                var id = BaseNetworkable.serverEntities.Last().net.ID.Value;
                Run("auth " + id + " " + owner, "spawn assets/prefabs/building_core/wall/wall.prefab " + owner + $" {x + 2} 0 0");
                return id;
            }
            ulong idle = Base(Idle, 100), gone = Base(Gone, 500);
            var output = Run("wait 3600");
            // The idle owner's wall (cupboard id + 1) decays 500 → 490.
            Has(output, "[damage] wall " + (idle + 1) + " health 490");
            Has(output, "Demolished abandoned base (TC " + gone + ")");
            // Only the idle owner's cupboard and wall remain.
            Assert.Equal(2, BaseNetworkable.serverEntities.Count());
            Assert.Contains("\"state\":\"Decaying\"", Reply("wardenlimits.getabandoned"));
            Assert.Contains("\"abandoned_count\":1", Reply("wardenlimits.status"));
            // The idle owner logs in and is warned after a short wait.
            Has(Run("connect " + Idle + " Ida", "wait 5"), "One or more of your bases is Decaying due to inactivity (10 days)");
            // The exempted base is shown as Exempt after the next hour instead of decaying.
            Assert.Equal("ok", Reply("wardenlimits.exemptbase " + idle + " true"));
            Run("wait 3600");
            Assert.Contains("\"state\":\"Exempt\"", Reply("wardenlimits.getabandoned"));
            Assert.Equal("ok", Reply("wardenlimits.exemptbase " + idle + " false"));
            // Her login refreshed her last-seen time, so the test expects no abandoned base after
            // she leaves and another hour passes.
            Run("disconnect " + Idle, "wait 3600");
            Assert.Equal("[]", Reply("wardenlimits.getabandoned"));
            // restorebase returns ok here, and afterwards the base is not tracked.
            Assert.Equal("ok", Reply("wardenlimits.restorebase " + idle));
            Assert.Equal("[]", Reply("wardenlimits.getabandoned"));
            Assert.Equal("error: base not tracked", Reply("wardenlimits.exemptbase " + idle));
            Assert.Equal("error: invalid tcNetId", Reply("wardenlimits.demolishnow x"));
            // demolishnow works on the untracked cupboard and removes the remaining base entirely.
            Has(Run("wardenlimits.demolishnow " + idle), "Demolished abandoned base (TC " + idle + ")");
            Assert.Empty(BaseNetworkable.serverEntities);
        }

        [Fact]
        public void ConsoleCommandsFromAPlayersClientAreIgnored()
        {
            Run("spawn assets/prefabs/deployable/tool_cupboard/cupboard.tool.deployed.prefab " + A + " 0 0 0");
            // The same handlers called from a player's client print nothing and change nothing.
            // The cupboard stays, no override appears and solo_turrets remains 10.
            Assert.Empty(FromClient("WardenLimits", "RconDemolishNow", BaseNetworkable.serverEntities.Single().net.ID.Value.ToString()));
            Assert.Empty(FromClient("WardenLimits", "RconSetOverride", "{\"steam_id\":\"" + A + "\",\"exempt\":true}"));
            Assert.Empty(FromClient("WardenLimits", "RconSetConfig", "{\"entity_limits\":{\"solo_turrets\":1}}"));
            Assert.Single(BaseNetworkable.serverEntities);
            Assert.Equal("[]", Reply("wardenlimits.getoverrides"));
            Assert.Contains("\"solo_turrets\":10", Reply("wardenlimits.getconfig"));
        }

        [Fact]
        public void WlChatCommandsNeedTheAdminPermission()
        {
            Run("connect " + A + " Alice");
            // Without wardenlimits.admin, even the help is refused.
            Has(Run("chat " + A + " /wl"), "[chat > Alice] No permission.");
            Run("oxide.grant user " + A + " wardenlimits.admin");
            // The help lists the subcommands.
            Has(Run("chat " + A + " /wl"), "/wl setdecay <steamid> <multiplier>");
            Has(Run("chat " + A + " /wl setlimit " + B + " blocks 5"), "Set blocks=5 for " + B);
            // An unknown category gets a reply listing the valid ones.
            Has(Run("chat " + A + " /wl setlimit " + B + " x 5"), "Category: blocks|deployables|storage|turrets|vehicles");
            Has(Run("chat " + A + " /wl setdecay " + B + " 3"), "Set decay multiplier=3 for " + B);
            Has(Run("chat " + A + " /wl exempt " + B + " false"), "Set exempt=False for " + B);
            Has(Run("chat " + A + " /wl status " + B), "Exempt:False | Blocks:5");
            // No counts are cached yet.
            Has(Run("chat " + A + " /wl counts"), "No cached counts.");
            Has(Run("chat " + A + " /wl abandoned"), "No abandoned bases tracked.");
            Has(Run("chat " + A + " /wl reset " + B), "Cleared all overrides for " + B);
            // After the reset, Bob has no overrides left.
            Has(Run("chat " + A + " /wl status " + B), "using server defaults");
        }
    }

    public class MapLootTests : HostTest
    {
        [Fact]
        public void MarkersSpawnedReplacedDisabledAndRemovedOnUnload()
        {
            // m1 has a radius and m2 does not.
            Assert.Equal("OK markers=2", Reply("wardenmap.setmarkers [{\"Id\":\"m1\",\"Name\":\"Trader\",\"X\":10,\"Z\":20,\"Radius\":30},{\"Id\":\"m2\",\"Name\":\"Vault\",\"X\":-5,\"Z\":5}]"));
            // Both markers get a vending marker, and only m1 also gets a radius marker, sized 30.
            Assert.Equal(2, BaseNetworkable.serverEntities.OfType<VendingMachineMapMarker>().Count());
            Assert.Equal(30, BaseNetworkable.serverEntities.OfType<MapMarkerGenericRadius>().Single().radius);
            Assert.Contains("\"spawned\":2", Reply("wardenmap.status"));
            Assert.Contains("\"Name\":\"Vault\"", Reply("wardenmap.getmarkers"));
            Restart();
            // After the restart the markers are recreated: two vending markers plus one radius
            // marker.
            Assert.Equal(3, BaseNetworkable.serverEntities.Count());
            // Refresh replaces the markers instead of adding to them, keeping three.
            Assert.Equal("OK refreshed=2", Reply("wardenmap.refresh"));
            Assert.Equal(3, BaseNetworkable.serverEntities.Count());
            // Disabling removes all markers, and quitting while enabled removes them too.
            Reply("wardenmap.setconfig {\"Enabled\":false}");
            Assert.Empty(BaseNetworkable.serverEntities);
            Reply("wardenmap.setconfig {\"Enabled\":true}");
            Run("quit");
            Assert.Empty(BaseNetworkable.serverEntities);
        }

        [Fact]
        public void LootProfilesFillContainersByChance()
        {
            // GlobalMultiplier doubles item amounts.
            Assert.Equal("OK", Reply("wardenloot.setconfig {\"Enabled\":true,\"GlobalMultiplier\":2,\"LogSpawns\":true}"));
            // ammo.rifle always drops (Chance 1) at 5, and apple never drops (Chance 0).
            Assert.Equal("OK profiles=1", Reply("wardenloot.setprofiles [{\"Name\":\"Crates\",\"ContainerPrefab\":\"crate_normal\",\"MinSlots\":1,\"MaxSlots\":3,\"Items\":[{\"ShortName\":\"ammo.rifle\",\"MinAmount\":5,\"MaxAmount\":5,\"Chance\":1},{\"ShortName\":\"apple\",\"Chance\":0}]}]"));
            // 5 × 2 = 10 rifle rounds.
            Has(Run("spawn assets/bundled/prefabs/radtown/crate_normal.prefab 0 0 0 0"), "[WardenLoot] crate_normal filled from 'Crates': ammo.rifle x10");
            Run("spawn assets/bundled/prefabs/radtown/loot_barrel_1.prefab 0 0 0 0");
            // Contents are listed in spawn order: the crate first, then the barrel.
            var items = BaseNetworkable.serverEntities.OfType<LootContainer>().Select(c => string.Join(",", c.inventory.itemList.Select(i => i.info.shortname))).ToList();
            Assert.Contains("ammo.rifle", items[0]);
            Assert.DoesNotContain("apple", items[0]);
            // The profile clears the crate's default scrap.
            Assert.DoesNotContain("scrap", items[0]);
            // The barrel has no profile and keeps its default scrap.
            Assert.Equal("scrap", items[1]);
            Assert.Contains("{\"container\":\"crate_normal\",\"count\":1}", Reply("wardenloot.listcontainers"));
            Assert.Contains("\"globalMultiplier\":2.0", Reply("wardenloot.status"));
            Assert.Contains("\"Name\":\"Crates\"", Reply("wardenloot.getprofiles"));
            // With ClearDefault false, the default loot is kept and the profile items are added
            // after it.
            Reply("wardenloot.setprofiles [{\"Name\":\"Keep\",\"ContainerPrefab\":\"crate_normal\",\"ClearDefault\":false,\"Items\":[{\"ShortName\":\"apple\",\"Chance\":1}]}]");
            Run("spawn assets/bundled/prefabs/radtown/crate_normal.prefab 0 0 0 0");
            Assert.Equal("scrap,apple", string.Join(",", BaseNetworkable.serverEntities.OfType<LootContainer>().Last().inventory.itemList.Select(i => i.info.shortname)));
            // With loot disabled, a crate gets only its default scrap.
            Reply("wardenloot.setconfig {\"Enabled\":false}");
            Run("spawn assets/bundled/prefabs/radtown/crate_normal.prefab 0 0 0 0");
            Assert.Equal("scrap", string.Join(",", BaseNetworkable.serverEntities.OfType<LootContainer>().Last().inventory.itemList.Select(i => i.info.shortname)));
        }
    }
}
