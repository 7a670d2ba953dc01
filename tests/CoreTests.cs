/*
 * Calls WardenCore's modules directly, through the loaded extension instance, and checks their
 * in-memory data, saved files and server output. Each test starts with A connected as Alice and B
 * as Bob, while C stays unconnected. Tests change module config or data fields in place before
 * calling the methods that read them. Several tests check persistence by saving or quitting and
 * then reading the file, or by building a fresh module that loads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using WardenCore;
using Xunit;

namespace Warden.Tests
{
    /// <summary>WardenCore's modules, called as a plugin would call them once the server has loaded the extension.</summary>
    public class CoreTests : HostTest
    {
        static WardenCoreExtension Core => WardenCoreExtension.Instance;
        BasePlayer Player(string id) => StandIn.Server.FindPlayer(id);

        /// <summary>
        /// xUnit builds a new instance for each test, so both players are connected before every
        /// test.
        /// </summary>
        public CoreTests() => Run("connect " + A + " Alice", "connect " + B + " Bob");

        [Fact]
        public void HelpersFormatTimeArgsAndSafeFiles()
        {
            // Negative seconds give 0s, and only the two largest units are shown. For example,
            // 3725 is 1h 2m 5s and prints as "1h 2m", and 90061 is 1d 1h 1m 1s and prints as "1d
            // 1h".
            Assert.Equal(new[] { "0s", "45s", "1m 5s", "1h 2m", "1d 1h" }, new long[] { -5, 45, 65, 3725, 90061 }.Select(WardenCoreExtension.FormatTime));
            var arg = new ConsoleSystem.Arg { Args = new[] { "x" } };
            // An index past the arguments, or a null Arg, gives an empty string rather than
            // throwing.
            Assert.Equal(("x", "", ""), (WardenCoreExtension.A(arg, 0), WardenCoreExtension.A(arg, 1), WardenCoreExtension.A(null, 0)));
            WardenCoreExtension.SafeWrite("Probe", new Dictionary<string, int> { ["a"] = 1 });
            Assert.Equal(1, WardenCoreExtension.SafeRead<Dictionary<string, int>>("Probe")["a"]);
            // An unparseable file reads as null, the same as a missing one.
            File.WriteAllText(Path.Combine(Root, "data", "Probe.json"), "{ not json");
            Assert.Null(WardenCoreExtension.SafeRead<Dictionary<string, int>>("Probe"));
            Assert.Null(WardenCoreExtension.SafeRead<Dictionary<string, int>>("Missing"));
        }

        [Fact]
        public void StatsRecordsSessionsDeathsStreaksAndFarm()
        {
            var stats = Core.Stats;
            // With the threshold at 2, the second kill below announces a new personal streak
            // record.
            stats.Data.Config.StreakAnnounceThreshold = 2;
            stats.OnPlayerConnected(Player(A));
            Assert.True(stats.Data.Players[A].SessionStart > 0);
            // Flushing ends the session by setting SessionStart to 0. A second flush on an ended
            // session leaves it at 0.
            stats.FlushSession(A);
            stats.FlushSession(A);
            Assert.Equal(0, stats.Data.Players[A].SessionStart);
            var kill = new HitInfo { Initiator = Player(A), isHeadshot = true };
            stats.OnPlayerDeath(Player(B), kill);
            stats.OnPlayerDeath(Player(B), kill);
            Assert.Contains(StandIn.Server.Output, l => l.Contains("Alice set a new personal kill streak record: 2!"));
            // A death with no initiator counts as both a death and a suicide and resets the streak
            // to 0, while BestStreak stays at 2. KDR is 2 kills over 1 death, which gives 2.
            stats.OnPlayerDeath(Player(A), new HitInfo());
            var a = stats.Data.Players[A];
            Assert.Equal((2, 2, 1, 0, 2, 1), (a.Kills, a.HeadShots, a.Deaths, a.KillStreak, a.BestStreak, a.Suicides));
            Assert.Equal(2, a.KDR);
            // Twenty farms of 5 wood give 100. hq.metal.ore is counted under hqm. An unknown
            // category name returns 103, the wood plus the hqm, which shows that the apple was not
            // counted.
            for (int i = 0; i < 20; i++) stats.AddFarm(Player(A), "wood", 5);
            stats.AddFarm(Player(A), "hq.metal.ore", 3);
            stats.AddFarm(Player(A), "apple", 3);
            Assert.Equal((100, 3, 103), (stats.FarmValue(a, "wood"), stats.FarmValue(a, "hqm"), stats.FarmValue(a, "nope")));
            // The farm totals are already in the saved file without an explicit save.
            Assert.Contains("\"FarmWood\": 100", Data(Root, "WardenStats"));
            // Seeding starts a session for Bob, who is connected but has never gone through
            // OnPlayerConnected.
            stats.SeedActivePlayers();
            Assert.True(stats.Data.Players[B].SessionStart > 0);
            stats.FlushAllSessions();
            Assert.Equal(0, stats.Data.Players[B].SessionStart);
        }

        [Fact]
        public void EconomyWalletsDeductSymbolLogAndPurchases()
        {
            var eco = Core.Economy;
            // A player without a wallet reads -1. EnsureWallet opens one at 100, an overdraft of
            // 150 is refused, and 100 minus 40 leaves 60.
            Assert.Equal(-1, eco.GetBalance(C));
            eco.EnsureWallet(C, "Carol");
            Assert.Equal(100, eco.GetBalance(C));
            Assert.False(eco.TryDeduct(C, 150, "too much"));
            Assert.True(eco.TryDeduct(C, 40, "kit"));
            Assert.Equal(60, eco.GetBalance(C));
            Assert.False(eco.TryDeduct("nobody", 1, null));
            Assert.Equal("SC", eco.GetCurrencySymbol());
            // With the symbol set to ⚙ the currency name comes back, and with a blank name the
            // result is SC again.
            eco.Data.Config.CurrencySymbol = "⚙";
            Assert.Equal("Scrap Coin", eco.GetCurrencySymbol());
            eco.Data.Config.CurrencyName = " ";
            Assert.Equal("SC", eco.GetCurrencySymbol());
            // The transaction log keeps at most 5000 entries. After 5005 writes the oldest five
            // are gone and the newest, n5004, is last.
            for (int i = 0; i < 5005; i++) eco.LogTx(C, "Carol", "reward", null, null, 1, 1, "n" + i);
            Assert.Equal(5000, eco.Data.Transactions.Count);
            Assert.Equal("n5004", eco.Data.Transactions.Last().Note);
            // Purchase counts add up, 2 plus 1 gives 3, and an unknown item or player reads 0.
            eco.IncrementPurchaseCount(C, "ak", 2);
            eco.IncrementPurchaseCount(C, "ak", 1);
            Assert.Equal((3, 0, 0), (eco.GetPurchaseCount(C, "ak"), eco.GetPurchaseCount(C, "x"), eco.GetPurchaseCount("nobody", "ak")));
        }

        [Fact]
        public void KitsCountsClaimsAndCooldownDisplay()
        {
            var kits = Core.Kits;
            kits.EnsureRecord(A, "Alice");
            var rec = kits.Data.Players[A];
            Assert.Equal((0, 0L), (kits.GetCount(rec, "k"), kits.GetLast(rec, "k")));
            var kit = new KitsModule.Kit { Id = "k", CooldownSeconds = 3600 };
            Assert.Equal("Ready", kits.GetCooldownDisplay(rec, kit));
            // Claimed 600 seconds ago with a 3600-second cooldown leaves 3000 seconds, which shows
            // as 50m 0s, or 49m 59s if a second ticks over.
            rec.LastClaimed["k"] = WardenCoreExtension.Now() - 600;
            rec.ClaimCounts["k"] = 2;
            Assert.Matches("^(50m 0s|49m 59s)$", kits.GetCooldownDisplay(rec, kit));
            Assert.Equal(2, kits.GetCount(rec, "k"));
            // The daily type counts from a 24-hour period instead: 86400 minus 600 is 85800
            // seconds, which is 23h 50m.
            kit.Type = KitsModule.KitType.daily;
            Assert.Matches("^23h (50|49)m$", kits.GetCooldownDisplay(rec, kit));
            Assert.Equal("Once per wipe", kits.GetCooldownDisplay(rec, new KitsModule.Kit { Type = KitsModule.KitType.starter, MaxClaims = 1 }));
            Assert.Equal("None", kits.GetCooldownDisplay(rec, new KitsModule.Kit { Id = "n", CooldownSeconds = 0 }));
        }

        [Fact]
        public void ChatMutesLapseAndTheLogIsCapped()
        {
            var chat = Core.Chat;
            // The first mute expired a second ago, and the second has ExpiresAt 0, which marks a
            // permanent mute.
            chat.Data.Mutes[A] = new ChatModule.MuteRecord { SteamId = A, ExpiresAt = WardenCoreExtension.Now() - 1 };
            chat.Data.Mutes[B] = new ChatModule.MuteRecord { SteamId = B, ExpiresAt = 0 };
            // A lapsed mute reads as not muted, gives null, and is removed from the saved file.
            Assert.False(chat.IsMuted(A, out var lapsed));
            Assert.Null(lapsed);
            Assert.True(chat.IsMuted(B, out var permanent));
            Assert.True(permanent.IsPermanent);
            Assert.DoesNotContain(A, Data(Root, "WardenChat"));
            // With the cap at 2, the third entry drops the first.
            chat.Data.Config.LogMaxEntries = 2;
            foreach (var m in new[] { "one", "two", "three" }) chat.LogEntry(A, "Alice", m, "global", false, false);
            Assert.Equal(new[] { "two", "three" }, chat.Data.Log.Select(e => e.Message));
        }

        [Fact]
        public void ClansReadTheGamesClanBackend()
        {
            // The clan colour is packed ARGB and needs unchecked because 0xFF112233 exceeds int.
            // The alpha byte is dropped, so it becomes tag colour #112233.
            var wolves = new LocalClan { ClanId = 7, Name = "Wolves", Tag = "WLF", Color = unchecked((int)0xFF112233), Creator = ulong.Parse(A) };
            wolves.Members.Add(new LocalClanMember { SteamId = ulong.Parse(A), Role = "leader" });
            wolves.Members.Add(new LocalClanMember { SteamId = ulong.Parse(B) });
            var bears = new LocalClan { ClanId = 8, Name = "Bears", Tag = "BRS" };
            bears.Members.Add(new LocalClanMember { SteamId = ulong.Parse(C) });
            LocalClanBackend.Instance.Clans.AddRange(new[] { wolves, bears });

            var clans = Core.Clans;
            // Official clans are listed in backend order.
            Assert.Equal(new[] { "Wolves", "Bears" }, clans.ListOfficial().Select(c => c.Name));
            // A clan is found by its numeric id or by its tag, ignoring case. The owner comes from
            // Creator, and the member name from the connected player.
            var byId = clans.GetClan("7");
            Assert.Equal(("WLF", A, "#112233", "Alice"), (byId.Tag, byId.OwnerSteamId, byId.TagColour, byId.Members[0].DisplayName));
            Assert.Equal("8", clans.GetClan("brs").Id);
            Assert.Null(clans.GetClan("nope"));
            Assert.Equal("7", clans.GetClanIdForPlayer(B));
            // The tag is coloured and ends in a space, and a player in no clan gets null.
            Assert.Equal("<color=#112233>[WLF]</color> ", clans.GetClanTag(A));
            Assert.Null(clans.GetClanTag("123"));
            Assert.True(OfficialClans.SameClan(A, B));
            Assert.False(OfficialClans.SameClan(A, C));
            // Only the line sent to Bob, a member of clan 7, is checked.
            clans.NotifyClan("7", "hello");
            Assert.Contains(StandIn.Server.Output, l => l == "[chat > Bob] <color=#112233>[WLF]</color> hello");
            // A negative bank balance is stored as 0.
            clans.SetBank("7", -5);
            Assert.Equal(0, clans.GetBank("7"));
            clans.SetBank("7", 40);
            Assert.Equal(40, clans.GetClan("7").BankBalance);
            OfficialClans.SetConvar("clan.maxsize", 8);
            Assert.Contains(StandIn.Server.Output, l => l == "[game] clan.maxsize 8");
        }

        [Fact]
        public void LegacyClansBecomeClaimsAppliedToAnOfficialClan()
        {
            // The legacy clan is created through commands and written on quit. Deleting
            // WardenCore_Clans.json makes the next start migrate it.
            Run("wardenclans.create old OLD Old", "wardenclans.addmember old " + A + " owner", "wardenclans.setbank old 25", "quit");
            File.Delete(Path.Combine(Root, "data", "WardenCore_Clans.json"));
            Start();
            Assert.Contains("\"Id\":\"old\"", Reply("wardenclans.getall"));
            var clans = Core.Clans;
            // After migration the core clan list is empty, and the legacy clan waits as a pending
            // claim keyed by its owner.
            Assert.True(clans.Data.Migrated);
            Assert.Empty(clans.Data.Clans);
            // The claim carries the legacy tag, the bank of 25 and A as its single member, and B
            // owns no claim.
            var claim = clans.ClaimForOwner(A);
            Assert.Equal(("OLD", 25.0, A), (claim.Tag, claim.BankBalance, claim.MemberSteamIds.Single()));
            Assert.Null(clans.ClaimForOwner(B));
            // Applying the claim to official clan 7 moves the bank of 25 there and removes the
            // claim from the pending list.
            clans.ApplyClaim(claim, "7");
            Assert.Equal(25, clans.GetBank("7"));
            Assert.Empty(clans.Data.PendingClaims);
        }

        [Fact]
        public void GuardRaidWindowsAndBanCache()
        {
            var guard = Core.Guard;
            // With no windows the raid window is closed.
            Assert.False(guard.IsRaidWindowOpen());
            var now = DateTime.UtcNow;
            // This window runs from one hour ahead, through midnight, to one hour back, so it
            // skips the current hour.
            guard.Data.RaidWindows.Add(new GuardModule.RaidWindow { StartHour = now.AddHours(1).Hour, EndHour = now.AddHours(-1).Hour });
            Assert.False(guard.IsRaidWindowOpen());
            // This one covers now, but only on tomorrow's weekday.
            guard.Data.RaidWindows.Add(new GuardModule.RaidWindow { StartHour = now.AddHours(-1).Hour, EndHour = now.AddHours(1).Hour, DayOfWeek = (int)now.AddDays(1).DayOfWeek });
            Assert.False(guard.IsRaidWindowOpen());
            // This one starts two hours ahead and wraps round to one hour ahead, so the current
            // hour is inside it.
            guard.Data.RaidWindows.Add(new GuardModule.RaidWindow { StartHour = now.AddHours(2).Hour, EndHour = now.AddHours(1).Hour });
            Assert.True(guard.IsRaidWindowOpen());
            // A fetch failure marks the cache invalid but keeps the banned entry it already holds.
            Assert.False(guard.CacheValid);
            guard.UpdateBanCache(new Dictionary<string, GuardModule.BanEntry> { [A] = new GuardModule.BanEntry { SteamId = A, Reason = "cheat" } });
            Assert.True(guard.CacheValid);
            Assert.Equal("cheat", guard.BanCache[A].Reason);
            guard.MarkCacheFetchFailed();
            Assert.False(guard.CacheValid);
            Assert.Single(guard.BanCache);
        }

        [Fact]
        public void LimitsLastSeenOverridesAndItsFourFiles()
        {
            var limits = Core.Limits;
            // A player never seen reads as inactive for double.MaxValue days.
            Assert.Equal(double.MaxValue, limits.DaysInactive(C));
            limits.LastSeen[C] = DateTime.UtcNow.AddDays(-3).Ticks;
            Assert.Equal(3, Math.Round(limits.DaysInactive(C)));
            limits.RecordSeen(C);
            Assert.True(limits.DaysInactive(C) < 0.01);
            // GetOrCreateOverride returns the same object on a second call, and a new override's
            // BuildingBlocks is -1.
            var ov = limits.GetOrCreateOverride(C);
            Assert.Same(ov, limits.GetOrCreateOverride(C));
            Assert.Equal(-1, ov.BuildingBlocks);
            limits.Save();
            foreach (var name in new[] { "WardenLimits_config", "WardenLimits_overrides", "WardenLimits_lastseen", "WardenLimits_abandoned" })
                Assert.True(File.Exists(Path.Combine(Root, "data", name + ".json")), name);
            // A fresh module reads back the four saved files, including the four default decay
            // tiers and C's override.
            var reread = new LimitsModule();
            Assert.Equal(4, reread.Config.InactivityDecay.Tiers.Count);
            Assert.True(reread.Overrides.ContainsKey(C));
        }

        [Fact]
        public void ProgressionXpBonusLevelJumpsAndRewards()
        {
            var prog = Core.Progression;
            Assert.Equal(100, prog.Data.Levels.Count);
            Assert.Equal(403, prog.Data.Levels[1].XPRequired);
            prog.Data.Levels.Clear();
            prog.Data.Levels.AddRange(new[]
            {
                new ProgressionModule.ProgressionLevel { Level = 2, XPRequired = 50, Reward = "inventory.giveto {steamid} apple 1" },
                new ProgressionModule.ProgressionLevel { Level = 3, XPRequired = 100, SkillPointsAwarded = 2 },
            });
            // Zero XP does not create a player record.
            prog.AwardXP(Player(A), 0);
            Assert.False(prog.Data.Players.ContainsKey(A));
            // Two points of xp_bonus turn 100 XP into 130. That passes both 50 and 100, so the
            // player reaches level 3, and the 3 skill points include the 2 that level 3 awards.
            prog.GetOrCreate(Player(A)).Skills["xp_bonus"] = 2;
            prog.AwardXP(Player(A), 100, "test");
            var p = prog.Data.Players[A];
            Assert.Equal((130L, 3, 3), (p.XP, p.Level, p.SkillPoints));
            // The level-2 reward command runs with {steamid} filled in, which gives the apple.
            Assert.Contains(StandIn.Server.Output, l => l == "Gave 1 x apple to Alice");
            Assert.Contains(StandIn.Server.Output, l => l.Contains("[+130 XP — test]</color> Level 3"));
            Run("quit");
            // A saved file with a single level is loaded as it is and is not filled back up to 100
            // levels.
            File.WriteAllText(Path.Combine(Root, "data", "WardenProgression.json"), "{\"Levels\":[{\"Level\":2,\"XPRequired\":10}]}");
            Start();
            Assert.Single(Core.Progression.Data.Levels);
        }

        [Fact]
        public void BroadcastEventsAndGate()
        {
            // An empty Prefix sends the bare text, and the default prefix is the orange [Server]
            // tag.
            Core.Broadcast.SendMessage(new BroadcastModule.BroadcastMessage { Text = "hi", Prefix = "" });
            Core.Broadcast.SendMessage(new BroadcastModule.BroadcastMessage { Text = "yo" });
            Assert.Contains(StandIn.Server.Output, l => l == "[chat > all] hi");
            Assert.Contains(StandIn.Server.Output, l => l == "[chat > all] <color=#f5a623>[Server]</color> yo");

            // Event types ignore case, so "Cargo" maps to cargoship.call. A given announcement
            // text replaces the default one.
            Assert.True(Core.Events.TriggerEvent("Cargo", "test"));
            Assert.Contains(StandIn.Server.Output, l => l == "[game] cargoship.call");
            Assert.True(Core.Events.TriggerEvent("heli", "test", "Look up"));
            Assert.Contains(StandIn.Server.Output, l => l == "[chat > all] <color=#f5a623>[Event]</color> Look up");
            Assert.True(Core.Events.TriggerEvent("chinook", "test"));
            Assert.Contains(StandIn.Server.Output, l => l == "[game] event.run chinook");
            // An unknown type fails, is logged with its note, and is saved to file at once.
            Assert.False(Core.Events.TriggerEvent("nuke", "test"));
            var log = Core.Events.Data.Log;
            Assert.Equal(("nuke", false, "Unknown event type: nuke"), (log.Last().EventType, log.Last().Success, log.Last().Note));
            Assert.Contains("\"EventType\": \"nuke\"", Data(Root, "WardenEvents"));

            var gate = Core.Gate;
            gate.Data.Groups.AddRange(new[]
            {
                new GateModule.GateGroup { Id = "vip", Priority = 1 }, new GateModule.GateGroup { Id = "mvp", Priority = 5 },
                new GateModule.GateGroup { Id = "old", Priority = 9 }, new GateModule.GateGroup { Id = "off", Priority = 9, Enabled = false },
            });
            // vip never expires (0), mvp expires in 60 seconds, old expired long ago at 1, off is
            // disabled, and gone has no group definition. Only mvp and vip stay active, with the
            // higher priority first.
            gate.Data.Players[A] = new GateModule.PlayerGroupData { Groups = { ["vip"] = 0, ["mvp"] = WardenCoreExtension.Now() + 60, ["old"] = 1, ["off"] = 0, ["gone"] = 0 } };
            Assert.Equal(new[] { "mvp", "vip" }, gate.GetActiveGroups(A).Select(g => g.Id));
            Assert.Empty(gate.GetActiveGroups(B));
        }

        [Fact]
        public void LootMapSnapshotSpawnAndZones()
        {
            var loot = Core.Loot;
            loot.Data.Profiles.Add(new LootModule.LootProfile { Id = "p", ContainerPrefab = "Crate_Normal", ContainerSkin = "42" });
            // Lookups go through the cache, so the new profile is unseen until RebuildCache. After
            // the rebuild, prefab matching ignores case and accepts crate_normal_2, but the skin
            // must match.
            Assert.Null(loot.FindProfile("crate_normal", "42"));
            loot.RebuildCache();
            Assert.Equal("p", loot.FindProfile("crate_normal_2", "42").Id);
            Assert.Null(loot.FindProfile("crate_normal", "7"));

            // Each hex pair is scaled by 255: f5 is 245 and gives 0.96, a6 is 166 and gives 0.65,
            // 23 is 35 and gives 0.14. Short or invalid strings give white.
            var c = MapModule.HexToColor("#f5a623");
            Assert.Equal((0.96, 0.65, 0.14), (Math.Round(c.r, 2), Math.Round(c.g, 2), Math.Round(c.b, 2)));
            Assert.Equal(Color.white, MapModule.HexToColor("#fff"));
            Assert.Equal(Color.white, MapModule.HexToColor("zzzzzz"));

            Core.Snapshot.PendingBps[A] = new List<string> { "hatchet" };
            Core.Snapshot.Save();
            Assert.Contains("hatchet", Data(Root, "WardenSnapshot_pending"));
            Assert.Equal("hatchet", new SnapshotModule().PendingBps[A].Single());

            var zone = new SpawnModule.SpawnZone { Points = { new SpawnModule.SpawnPoint { X = 10, Y = 5, Z = 10, Yaw = 90 } } };
            // A zone without points gives null. With the default radius, the chosen point lies
            // within 2 units of the stored point on X and Z, and keeps its Y and yaw.
            Assert.Null(Core.Spawn.SelectPoint(new SpawnModule.SpawnZone()));
            var point = Core.Spawn.SelectPoint(zone);
            Assert.True(Math.Sqrt((point.X - 10) * (point.X - 10) + (point.Z - 10) * (point.Z - 10)) <= 2.0001);
            Assert.Equal((5f, 90f), (point.Y, point.Yaw));
            // With the radius at 0, the stored point object itself is returned.
            Core.Spawn.Data.Config.SpawnRadius = 0;
            Assert.Same(zone.Points[0], Core.Spawn.SelectPoint(zone));

            var zones = Core.Zones;
            zones.Data.Zones.Add(new ZonesModule.ZoneDefinition { Id = "town", Type = "safe", RadiusX = 50, RadiusY = 10, Rotation = 90 });
            zones.Data.Zones.Add(new ZonesModule.ZoneDefinition { Id = "off", Type = "pve", Enabled = false, X = 500, Y = 500 });
            // Rotated by 90 degrees, the town ellipse reaches 50 along z and 10 along x, so
            // (0,0,40) is inside and (45,0,0) is outside. The disabled zone is skipped, so
            // (500,0,500) falls back to pvp.
            Assert.Equal("town", zones.GetZoneAt(new Vector3(0, 0, 40)).Id);
            Assert.Null(zones.GetZoneAt(new Vector3(45, 0, 0)));
            Assert.Equal(("safe", "pvp"), (zones.EffectiveRule(new Vector3(0, 0, 40)), zones.EffectiveRule(new Vector3(500, 0, 500))));
        }
    }
}
