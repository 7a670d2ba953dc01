/*
 * Enforces per-owner caps on placed entities, and decays and then demolishes tool-cupboard bases
 * whose authorized players have been away too long. Entity counts live in an in-memory cache keyed
 * by owner ID. The cache is rebuilt from every server entity at start-up and every five minutes,
 * and the spawn and kill hooks adjust it in between. CanBuild compares the cache against limits
 * that come from per-player overrides or from config values scaled by team size. A timer-driven
 * check walks the cupboards, records who was seen, assigns decay tiers and schedules demolition;
 * overrides, last-seen ticks and abandoned-base records persist to three data files that console
 * and chat commands also edit.
 */
using Carbon.Base;
using Carbon.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Oxide.Core;
using Oxide.Core.Plugins;

namespace Carbon.Plugins
{
    [Info("WardenLimits", "LanvaRel", "1.1.0")]
    [Description("Entity limits, inactivity decay, and abandoned base cleanup for persistent PvE servers")]
    public class WardenLimits : CarbonPlugin
    {
        #region Config

        /// <summary>
        /// Init reads permission names from _cfg right away, so _cfg has to be non-null once this
        /// returns, which is why the catch falls back to a fresh Configuration.
        /// </summary>
        protected override void LoadConfig()
        {
            base.LoadConfig();
            try { _cfg = base.Config.ReadObject<Configuration>(); }
            // An unreadable file is reported and left as it is; the defaults run until it is fixed.
            catch (Exception ex) { PrintError($"[WardenLimits] Config file could not be read, defaults used — {ex.Message}"); _cfg = new Configuration(); }
        }

        /// <summary>
        /// The true argument writes indented JSON; setconfig calls this after replacing _cfg, so
        /// the file on disk follows the console edit.
        /// </summary>
        protected override void SaveConfig() => base.Config.WriteObject(_cfg, true);
        protected override void LoadDefaultConfig() => _cfg = new Configuration();

        /// <summary>
        /// Overrides are keyed by the SteamID as a string; a read that yields null becomes an empty
        /// dictionary, while a read that throws is caught in Init.
        /// </summary>
        private void LoadOverrides() => _overrides = Interface.Oxide.DataFileSystem.ReadObject<Dictionary<string, PlayerOverride>>("WardenLimits_overrides") ?? new Dictionary<string, PlayerOverride>();
        private void SaveOverrides() { if (!_dataUnreadable) Interface.Oxide.DataFileSystem.WriteObject("WardenLimits_overrides", _overrides); }
        /// <summary>
        /// A new entry starts with every limit and the decay multiplier at -1, which GetLimitById
        /// and RunDecayCheck read as "no override", so only the field the caller then sets takes
        /// effect; the caller is responsible for saving it.
        /// </summary>
        private PlayerOverride GetOrCreateOverride(string steamId)
        {
            if (!_overrides.TryGetValue(steamId, out var ov)) { ov = new PlayerOverride { SteamId = steamId }; _overrides[steamId] = ov; }
            return ov;
        }

        private void LoadLastSeen() => _lastSeen = Interface.Oxide.DataFileSystem.ReadObject<Dictionary<string, long>>("WardenLimits_lastseen") ?? new Dictionary<string, long>();
        private void SaveLastSeen() { if (!_dataUnreadable) Interface.Oxide.DataFileSystem.WriteObject("WardenLimits_lastseen", _lastSeen); }
        /// <summary>
        /// Ticks are UTC so DaysInactive can rebuild the time with DateTimeKind.Utc.
        /// </summary>
        private void RecordSeen(string steamId) => _lastSeen[steamId] = DateTime.UtcNow.Ticks;
        /// <summary>
        /// A player with no record returns double.MaxValue, which RunDecayCheck skips as unknown
        /// and ShowStatus prints as "unknown"; a record 36 hours old returns 1.5.
        /// </summary>
        private double DaysInactive(string steamId)
        {
            if (!_lastSeen.TryGetValue(steamId, out var t)) return double.MaxValue;
            return (DateTime.UtcNow - new DateTime(t, DateTimeKind.Utc)).TotalDays;
        }

        /// <summary>
        /// Abandoned records are keyed by the cupboard's network ID, the same value the console
        /// commands take as tcNetId.
        /// </summary>
        private void LoadAbandoned() => _abandoned = Interface.Oxide.DataFileSystem.ReadObject<Dictionary<ulong, AbandonedBase>>("WardenLimits_abandoned") ?? new Dictionary<ulong, AbandonedBase>();
        private void SaveAbandoned() { if (!_dataUnreadable) Interface.Oxide.DataFileSystem.WriteObject("WardenLimits_abandoned", _abandoned); }

        #endregion

        #region Hooks

        /// <summary>
        /// Registers both permissions, loads the three data files and starts the timers; with the
        /// default 60-minute interval the decay check runs every 3600 seconds. The five-minute
        /// cache rebuild corrects any drift left by the spawn and kill hooks.
        /// </summary>
        private void Init()
        {
            permission.RegisterPermission(_cfg.ExemptPermission, this);
            permission.RegisterPermission(_cfg.AdminPermission, this);
            // An unreadable data file is reported, and none of the three is written over.
            try { LoadOverrides(); LoadLastSeen(); LoadAbandoned(); }
            catch (Exception ex) { PrintError($"[WardenLimits] LoadData — {ex.Message}"); _dataUnreadable = true; }
            if (_cfg.InactivityDecay.Enabled)
                timer.Every(_cfg.InactivityDecay.CheckIntervalMinutes * 60f, RunDecayCheck);
            timer.Every(300f, RebuildCountCache);
        }

        /// <summary>
        /// Recounts once the server's entities exist.
        /// </summary>
        private void OnServerInitialized() => RebuildCountCache();

        /// <summary>
        /// Writes all three data files, each still subject to the _dataUnreadable guard.
        /// </summary>
        private void Unload() { SaveOverrides(); SaveLastSeen(); SaveAbandoned(); }

        /// <summary>
        /// Last-seen time is saved on every connect and disconnect rather than only at Unload. The
        /// warning waits five seconds and checks again that the player is connected, then sends at
        /// most one message, built from the first tracked base of theirs whose state is one of the
        /// listed labels; a custom tier label that is not listed gets no message.
        /// </summary>
        private void OnPlayerConnected(BasePlayer player)
        {
            RecordSeen(player.UserIDString);
            SaveLastSeen();
            if (!_cfg.InactivityDecay.WarnOnLogin) return;
            timer.Once(5f, () =>
            {
                if (player == null || !player.IsConnected) return;
                foreach (var a in _abandoned.Values)
                {
                    if (a.OwnerSteamId != player.UserIDString) continue;
                    if (a.State == "Warning" || a.State == "Decaying" || a.State == "Abandoned" || a.State == "Critical" || a.State == "PendingDemolish")
                    {
                        SendReply(player, $"<color=#f59e0b>[WardenLimits]</color> ⚠ One or more of your bases is {a.State} due to inactivity ({a.DaysInactive:F0} days). Log in regularly to prevent demolition.");
                        return;
                    }
                }
            });
        }

        private void OnPlayerDisconnected(BasePlayer player, string reason)
        {
            RecordSeen(player.UserIDString);
            SaveLastSeen();
        }

        /// <summary>
        /// Returning false stops the placement and null leaves the decision to other hooks. A limit
        /// below zero means unlimited. The count comes from the cache, so it reflects only entities
        /// that have already spawned. With a limit of 300 and a WarnAtFraction of 0.85 the
        /// threshold is (int)255, so counts from 255 to 299 warn and 300 blocks.
        /// </summary>
        private object CanBuild(Planner planner, Construction prefab, Construction.Target target)
        {
            if (!_cfg.EntityLimits.Enabled || !_cfg.EntityLimits.HardBlock) return null;
            var player = planner?.GetOwnerPlayer();
            if (player == null || IsExempt(player)) return null;
            // Classification here uses only substrings of the prefab path; ClassifyEntity uses the
            // same rules for entities that no type check matches.
            var cat = ClassifyPrefab(prefab.fullName);
            if (cat == EntityCategory.None) return null;
            int limit = GetLimit(player, cat);
            if (limit < 0) return null;
            int current = GetCachedCount(player, cat);
            if (current >= limit) { SendReply(player, $"<color=#f97316>[WardenLimits]</color> You've reached your {cat} limit ({limit}). Remove some before placing more."); return false; }
            if (current >= (int)(limit * _cfg.EntityLimits.WarnAtFraction))
            {
                var now = DateTime.UtcNow;
                // Warnings are throttled to one per player per 60 seconds, tracked in
                // _lastWarnTime.
                if (!_lastWarnTime.TryGetValue(player.userID, out var lw) || (now - lw).TotalSeconds > 60)
                { _lastWarnTime[player.userID] = now; SendReply(player, $"<color=#f59e0b>[WardenLimits]</color> Warning: {current}/{limit} {cat} placed."); }
            }
            return null;
        }

        /// <summary>
        /// Every owned, classified entity increments its owner's count, whether it was placed by a
        /// player or spawned some other way. With soft decay on, the limit is checked after the
        /// increment: with a turret limit of 10, the 11th turret makes the count 11, which is over
        /// 10. ApplySoftDecay then acts only on building blocks.
        /// </summary>
        private void OnEntitySpawned(BaseNetworkable entity)
        {
            if (!_cfg.EntityLimits.Enabled) return;
            // Entities with OwnerID 0 have no owner to charge, so they are never counted.
            if (!(entity is BaseEntity be) || be.OwnerID == 0) return;
            var cat = ClassifyEntity(be);
            if (cat == EntityCategory.None) return;
            if (!_countCache.TryGetValue(be.OwnerID, out var counts)) counts = _countCache[be.OwnerID] = new EntityCounts();
            IncrementCount(counts, cat);
            if (_cfg.EntityLimits.SoftDecay)
            {
                int limit = GetLimitById(be.OwnerID, cat);
                if (limit >= 0 && GetCountFromCache(counts, cat) > limit) ApplySoftDecay(be);
            }
        }

        /// <summary>
        /// The count is lowered only if the owner already has a cache entry; DecrementCount stops
        /// at zero, so a kill with no matching increment cannot make a count negative.
        /// </summary>
        private void OnEntityKill(BaseNetworkable entity)
        {
            if (!(entity is BaseEntity be) || be.OwnerID == 0) return;
            if (_countCache.TryGetValue(be.OwnerID, out var counts)) DecrementCount(counts, ClassifyEntity(be));
        }

        /// <summary>
        /// Scores each cupboard by its authorized players. If any of them is online, all of them
        /// are recorded as seen and the base's non-exempt record is dropped. Otherwise the most
        /// recently seen player stands as owner, and their days away choose a tier, a damage
        /// multiplier and whether demolition is due. Demolition waits until after the loop so that
        /// no entities are killed while serverEntities is being enumerated.
        /// </summary>
        private void RunDecayCheck()
        {
            var now = DateTime.UtcNow;
            var toDemolish = new List<ulong>();
            foreach (var tc in BaseNetworkable.serverEntities.OfType<BuildingPrivlidge>())
            {
                if (tc == null || tc.IsDestroyed) continue;
                // The IDs are turned into strings so they match the keys of _lastSeen and
                // _overrides.
                var authList = tc.authorizedPlayers.Select(p => p.ToString()).ToList();
                if (authList.Count == 0) continue;
                // Only a player that FindByID returns and that is connected counts as present; an
                // ID that fails to parse counts as absent.
                if (authList.Any(id => { if (ulong.TryParse(id, out var uid)) { var op = BasePlayer.FindByID(uid); if (op != null) return op.IsConnected; } return false; }))
                {
                    foreach (var id in authList) RecordSeen(id);
                    if (_abandoned.TryGetValue(tc.net.ID.Value, out var seen) && !seen.Exempt) { _abandoned.Remove(tc.net.ID.Value); SaveAbandoned(); }
                    continue;
                }
                double minDays = double.MaxValue;
                // The first authorized ID is the fallback owner, and the name stays "Unknown"
                // unless the chosen player is found sleeping.
                string ownerId = authList[0], ownerName = "Unknown";
                foreach (var id in authList)
                {
                    var d = DaysInactive(id);
                    // The strict less-than keeps the earlier ID on a tie; the owner is the player
                    // with the fewest days away, so one active member shields the whole base.
                    if (d < minDays) { minDays = d; ownerId = id; if (ulong.TryParse(id, out var uid)) { var op = BasePlayer.FindSleeping(uid); if (op != null) ownerName = op.displayName; } }
                }
                // No authorized player has ever been recorded, so there is no inactivity figure to
                // act on.
                if (minDays == double.MaxValue) continue;
                if (!_cfg.InactivityDecay.ApplyToSolo && authList.Count == 1) continue;

                var ov = _overrides.TryGetValue(ownerId, out var o) ? o : null;
                // For the chosen owner, only the override's Exempt flag is consulted here.
                if (ov?.Exempt == true) continue;

                // Picks the highest threshold not above minDays; with the default tiers, 10 days
                // matches 3 and 7 and selects 7 ("Decaying", multiplier 2), and 2 days matches
                // none.
                var tier = _cfg.InactivityDecay.Tiers.Where(t => minDays >= t.DaysInactive).OrderByDescending(t => t.DaysInactive).FirstOrDefault();
                // An owner back in time for no tier is no longer abandoned; a later lapse starts a new grace period.
                if (tier == null) { if (_abandoned.TryGetValue(tc.net.ID.Value, out var back) && !back.Exempt) _abandoned.Remove(tc.net.ID.Value); continue; }
                // The lifted comparison is false when ov is null, and the default of -1 also fails
                // it, so in both cases the tier's multiplier applies; an override of 3 replaces
                // it.
                float mult = ov?.DecayMultiplier > 0 ? ov.DecayMultiplier : tier.DecayMultiplier;
                ulong tcId = tc.net.ID.Value;
                var pos = tc.transform.position;
                // A cupboard with no building, or no block list, records zero blocks.
                int blockCount = tc.GetBuilding()?.buildingBlocks?.Count ?? 0;

                // A record is created the first time a base reaches a tier, and its MarkedAt keeps
                // that first time.
                if (!_abandoned.TryGetValue(tcId, out var ab))
                {
                    ab = new AbandonedBase { OwnerSteamId = ownerId, OwnerName = ownerName, TcNetId = tcId, Position = $"{pos.x:F0},{pos.y:F0},{pos.z:F0}", MarkedAt = now.ToString("o") };
                    _abandoned[tcId] = ab;
                }
                // An exempt record keeps its state and is never updated, damaged or demolished by
                // this check.
                if (ab.Exempt) continue;
                ab.DaysInactive = minDays;
                ab.State = tier.StateLabel;
                ab.BlockCount = blockCount;

                // With the defaults (abandon after 30 days, demolish 7 days later), a base first
                // seen at 31 days gets a DemolishAt of now plus 7 days, which is kept on later
                // checks. The label becomes PendingDemolish over the tier's own label, and the
                // base is queued once now passes DemolishAt.
                if (minDays >= _cfg.InactivityDecay.AbandonAfterDays)
                {
                    var demolishOn = now.AddDays(_cfg.InactivityDecay.DemolishAfterAbandonDays);
                    if (string.IsNullOrEmpty(ab.DemolishAt)) ab.DemolishAt = demolishOn.ToString("o");
                    ab.State = "PendingDemolish";
                    // RoundtripKind reads back the "o" format that DemolishAt was written in,
                    // keeping it as UTC for the comparison with now.
                    if (DateTime.TryParse(ab.DemolishAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) && now >= dt) toDemolish.Add(tcId);
                }
                // Only multipliers above 1 cause damage, so the default Warning tier (multiplier
                // 1) only labels the base.
                if (mult > 1f) ApplyDecayToTcRange(tc, mult);
            }
            SaveAbandoned();
            SaveLastSeen();
            foreach (var id in toDemolish) DemolishAbandoned(id);
        }

        /// <summary>
        /// Each block that is alive is hurt by 1% of its max health times the multiplier on every
        /// decay check. At the default Critical multiplier of 10 that is 10% of max health per
        /// check, dealt as Decay damage with no attacker.
        /// </summary>
        private void ApplyDecayToTcRange(BuildingPrivlidge tc, float multiplier)
        {
            var building = tc.GetBuilding();
            if (building == null) return;
            foreach (var block in building.buildingBlocks)
            {
                if (block == null || block.IsDestroyed) continue;
                float dmg = block.MaxHealth() * 0.01f * multiplier;
                block.Hurt(dmg, Rust.DamageType.Decay, null);
            }
        }

        /// <summary>
        /// Finds the cupboard by scanning every server cupboard for the network ID. If the cupboard
        /// is gone, only the record is dropped. Otherwise the building's blocks, then its decay
        /// entities, then the cupboard itself are killed, and the record is removed. The
        /// demolishnow command calls this too, for any ID, tracked or not.
        /// </summary>
        private void DemolishAbandoned(ulong tcId)
        {
            var tc = BaseNetworkable.serverEntities.OfType<BuildingPrivlidge>().FirstOrDefault(t => t.net?.ID.Value == tcId);
            if (tc == null || tc.IsDestroyed) { _abandoned.Remove(tcId); SaveAbandoned(); return; }
            var building = tc.GetBuilding();
            if (building != null)
            {
                // The loops run over copies made with ToList so the building's own lists may
                // change while entities are being killed.
                foreach (var b in building.buildingBlocks.ToList()) if (!b.IsDestroyed) b.Kill(BaseNetworkable.DestroyMode.None, true);
                foreach (var d in building.decayEntities.ToList()) if (!d.IsDestroyed) d.Kill(BaseNetworkable.DestroyMode.None, true);
            }
            if (!tc.IsDestroyed) tc.Kill(BaseNetworkable.DestroyMode.None, true);
            _abandoned.Remove(tcId); SaveAbandoned();
            Puts($"[WardenLimits] Demolished abandoned base (TC {tcId})");
        }

        /// <summary>
        /// Only building blocks are affected. Each spawn over the limit schedules one hit 60
        /// seconds later, of 2% of max health times SoftDecayMultiplier, which is 10% at the
        /// default of 5.
        /// </summary>
        private void ApplySoftDecay(BaseEntity entity)
        {
            var block = entity as BuildingBlock;
            if (block == null) return;
            timer.Once(60f, () =>
            {
                // Unity's overloaded null check also treats a destroyed block as null, so a block
                // removed during the delay is skipped.
                if (block == null || block.IsDestroyed) return;
                block.Hurt(block.MaxHealth() * 0.02f * _cfg.EntityLimits.SoftDecayMultiplier, Rust.DamageType.Decay, null);
            });
        }

        #endregion

        #region RCON API

        /// <summary>
        /// Replies with a JSON summary of the main switches and the sizes of the tracked
        /// collections; pending_demolish counts records labelled PendingDemolish.
        /// </summary>
        [ConsoleCommand("wardenlimits.status")]
        private void RconStatus(ConsoleSystem.Arg arg) =>
            arg.ReplyWith(JsonConvert.SerializeObject(new { enabled = _cfg.EntityLimits.Enabled, hard_block = _cfg.EntityLimits.HardBlock, soft_decay = _cfg.EntityLimits.SoftDecay, inactivity_decay_enabled = _cfg.InactivityDecay.Enabled, overrides_count = _overrides.Count, tiers = _cfg.InactivityDecay.Tiers.Count, tracked_players = _lastSeen.Count, abandoned_count = _abandoned.Count, pending_demolish = _abandoned.Values.Count(a => a.State == "PendingDemolish") }));

        [ConsoleCommand("wardenlimits.getabandoned")]
        private void RconGetAbandoned(ConsoleSystem.Arg arg)
        {
            // IsServerside limits this to the server console or RCON, not player clients.
            if (!arg.IsServerside) return;
            arg.ReplyWith(JsonConvert.SerializeObject(_abandoned.Values.ToList()));
        }

        [ConsoleCommand("wardenlimits.exemptbase")]
        private void RconExemptBase(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (!ulong.TryParse(arg.GetString(0, ""), out ulong tcNetId)) { arg.ReplyWith("error: invalid tcNetId"); return; }
            // The flag defaults to true when not given. Exempting relabels the record "Exempt";
            // removing the exemption leaves that label until the next decay check that reaches
            // this base overwrites it.
            bool exempt = arg.GetBool(1, true);
            if (_abandoned.TryGetValue(tcNetId, out var b)) { b.Exempt = exempt; if (exempt) b.State = "Exempt"; SaveAbandoned(); arg.ReplyWith("ok"); }
            else arg.ReplyWith("error: base not tracked");
        }

        [ConsoleCommand("wardenlimits.demolishnow")]
        private void RconDemolishNow(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (!ulong.TryParse(arg.GetString(0, ""), out ulong tcNetId)) { arg.ReplyWith("error: invalid tcNetId"); return; }
            // Replies "ok" even when no such cupboard exists, since DemolishAbandoned then only
            // drops any record.
            DemolishAbandoned(tcNetId); arg.ReplyWith("ok");
        }

        [ConsoleCommand("wardenlimits.restorebase")]
        private void RconRestoreBase(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (!ulong.TryParse(arg.GetString(0, ""), out ulong tcNetId)) { arg.ReplyWith("error: invalid tcNetId"); return; }
            // Only the record is removed. If the base is still inactive, the next check creates it
            // again with a new MarkedAt and DemolishAt.
            _abandoned.Remove(tcNetId); SaveAbandoned(); arg.ReplyWith("ok");
        }

        [ConsoleCommand("wardenlimits.getoverrides")]
        private void RconGetOverrides(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            arg.ReplyWith(JsonConvert.SerializeObject(_overrides.Values.ToList()));
        }

        [ConsoleCommand("wardenlimits.setoverride")]
        private void RconSetOverride(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            var json = arg.GetString(0, "");
            if (string.IsNullOrEmpty(json)) { arg.ReplyWith("error: no json"); return; }
            // The whole override for that SteamID is replaced. Fields missing from the JSON take
            // the class defaults, so a missing limit means no override. JSON that deserializes to
            // null throws on ov.SteamId, and the catch reports that as an error.
            try { var ov = JsonConvert.DeserializeObject<PlayerOverride>(json); _overrides[ov.SteamId] = ov; SaveOverrides(); arg.ReplyWith("ok"); }
            catch (Exception ex) { arg.ReplyWith($"error: {ex.Message}"); }
        }

        [ConsoleCommand("wardenlimits.getcounts")]
        private void RconGetCounts(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (!ulong.TryParse(arg.GetString(0, ""), out ulong steamId)) { arg.ReplyWith("error: invalid steamid"); return; }
            // A player with no cached entry gets an empty JSON object rather than zeros.
            if (!_countCache.TryGetValue(steamId, out var counts)) { arg.ReplyWith("{}"); return; }
            arg.ReplyWith(JsonConvert.SerializeObject(new { building_blocks = counts.BuildingBlocks, deployables = counts.Deployables, storage = counts.Storage, turrets = counts.Turrets, vehicles = counts.Vehicles }));
        }

        [ConsoleCommand("wardenlimits.getconfig")]
        private void RconGetConfig(ConsoleSystem.Arg arg) => arg.ReplyWith(JsonConvert.SerializeObject(_cfg));

        [ConsoleCommand("wardenlimits.setconfig")]
        private void RconSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            var json = arg.GetString(0, "");
            if (string.IsNullOrEmpty(json)) { arg.ReplyWith("error: no json"); return; }
            // The whole configuration is replaced, and missing sections fall back to their
            // defaults. The decay interval and the permissions registered in Init are not set up
            // again by this.
            try { _cfg = JsonConvert.DeserializeObject<Configuration>(json); SaveConfig(); arg.ReplyWith("ok"); }
            catch (Exception ex) { arg.ReplyWith($"error: {ex.Message}"); }
        }

        #endregion

        #region Chat

        /// <summary>
        /// Every subcommand, including viewing one's own status, requires the admin permission;
        /// with no target, status and counts use the caller's own SteamID.
        /// </summary>
        [ChatCommand("wl")]
        private void CmdWl(BasePlayer player, string cmd, string[] args)
        {
            if (!permission.UserHasPermission(player.UserIDString, _cfg.AdminPermission)) { SendReply(player, "No permission."); return; }
            if (args.Length == 0) { ShowHelp(player); return; }
            switch (args[0].ToLower())
            {
                case "status":   ShowStatus(player, args.Length > 1 ? args[1] : player.UserIDString); break;
                case "counts":   ShowCounts(player, args.Length > 1 ? args[1] : player.UserIDString); break;
                // Any third argument other than the exact text "false" exempts, so "no" or "False"
                // sets true.
                case "exempt":   if (args.Length < 2) { SendReply(player, "Usage: /wl exempt <steamid> [true|false]"); break; } SetExempt(player, args[1], args.Length > 2 ? args[2] != "false" : true); break;
                case "setlimit": if (args.Length < 4) { SendReply(player, "Usage: /wl setlimit <steamid> <category> <value>"); break; } SetLimit(player, args[1], args[2], args[3]); break;
                case "setdecay": if (args.Length < 3) { SendReply(player, "Usage: /wl setdecay <steamid> <multiplier>"); break; } SetDecayOverride(player, args[1], args[2]); break;
                case "reset":    if (args.Length < 2) { SendReply(player, "Usage: /wl reset <steamid>"); break; } ResetOverride(player, args[1]); break;
                case "abandoned": ShowAbandoned(player); break;
                default: ShowHelp(player); break;
            }
        }

        #endregion

        #region Classify & Limit

        /// <summary>
        /// Tests run in a fixed order and the first match wins, so a name containing both "turret"
        /// and "box" counts as a Turret. A name that matches nothing is a Deployable, so this never
        /// returns None.
        /// </summary>
        private EntityCategory ClassifyPrefab(string name)
        {
            if (name.Contains("foundation") || name.Contains("wall") || name.Contains("floor") || name.Contains("roof") || name.Contains("stairs") || name.Contains("doorway")) return EntityCategory.BuildingBlock;
            if (name.Contains("turret")) return EntityCategory.Turret;
            if (name.Contains("box") || name.Contains("chest") || name.Contains("barrel") || name.Contains("fridge") || name.Contains("vending")) return EntityCategory.Storage;
            if (name.Contains("car") || name.Contains("boat") || name.Contains("heli") || name.Contains("horse") || name.Contains("minicopter") || name.Contains("scrap")) return EntityCategory.Vehicle;
            return EntityCategory.Deployable;
        }

        /// <summary>
        /// Type checks decide first, so a building block or turret is categorized correctly
        /// whatever its prefab name is.
        /// </summary>
        private EntityCategory ClassifyEntity(BaseEntity e)
        {
            if (e is BuildingBlock) return EntityCategory.BuildingBlock;
            if (e is AutoTurret) return EntityCategory.Turret;
            if (e is BaseVehicle) return EntityCategory.Vehicle;
            // Anything else is counted under the category that CanBuild limits its prefab by.
            return ClassifyPrefab(e.PrefabName);
        }

        /// <summary>
        /// The permission and the override's Exempt flag each exempt a player on their own.
        /// </summary>
        private bool IsExempt(BasePlayer player)
        {
            if (permission.UserHasPermission(player.UserIDString, _cfg.ExemptPermission)) return true;
            return _overrides.TryGetValue(player.UserIDString, out var ov) && ov.Exempt;
        }

        private int GetLimit(BasePlayer player, EntityCategory cat) => GetLimitById(player.userID, cat);

        /// <summary>
        /// An override value of zero or more wins for its category, so 0 blocks every placement in
        /// it. Otherwise the configured solo value is scaled by team size: a team of 3 with a
        /// multiplier of 0.7 gives 1 + 2 × 0.7 = 2.4, so 1500 blocks become 3600 and 10 turrets
        /// become 24. When no player is found, or the player has no team, the size is 1. An unknown
        /// category returns -1, which callers read as unlimited.
        /// </summary>
        private int GetLimitById(ulong uid, EntityCategory cat)
        {
            if (_overrides.TryGetValue(uid.ToString(), out var ov))
            {
                int? v = cat switch { EntityCategory.BuildingBlock => ov.BuildingBlocks >= 0 ? ov.BuildingBlocks : null, EntityCategory.Deployable => ov.Deployables >= 0 ? ov.Deployables : null, EntityCategory.Storage => ov.Storage >= 0 ? ov.Storage : null, EntityCategory.Turret => ov.Turrets >= 0 ? ov.Turrets : null, EntityCategory.Vehicle => ov.Vehicles >= 0 ? ov.Vehicles : null, _ => null };
                if (v.HasValue) return v.Value;
            }
            var player = BasePlayer.FindByID(uid);
            int members = player?.Team != null ? player.Team.members.Count : 1;
            float mult = 1f + Math.Max(0, members - 1) * _cfg.EntityLimits.TeamMemberMultiplier;
            return cat switch { EntityCategory.BuildingBlock => (int)(_cfg.EntityLimits.SoloBuildingBlocks * mult), EntityCategory.Deployable => (int)(_cfg.EntityLimits.SoloDeployables * mult), EntityCategory.Storage => (int)(_cfg.EntityLimits.SoloStorage * mult), EntityCategory.Turret => (int)(_cfg.EntityLimits.SoloTurrets * mult), EntityCategory.Vehicle => (int)(_cfg.EntityLimits.SoloVehicles * mult), _ => -1 };
        }

        /// <summary>
        /// Returns null when the SteamID has no override.
        /// </summary>
        private PlayerOverride GetPlayerOverrideById(ulong uid) => _overrides.TryGetValue(uid.ToString(), out var o) ? o : null;

        #endregion

        #region Count Cache

        /// <summary>
        /// An owner with nothing cached counts as zero.
        /// </summary>
        private int GetCachedCount(BasePlayer p, EntityCategory cat)
        {
            if (!_countCache.TryGetValue(p.userID, out var c)) return 0;
            return GetCountFromCache(c, cat);
        }

        private int GetCountFromCache(EntityCounts c, EntityCategory cat) => cat switch { EntityCategory.BuildingBlock => c.BuildingBlocks, EntityCategory.Deployable => c.Deployables, EntityCategory.Storage => c.Storage, EntityCategory.Turret => c.Turrets, EntityCategory.Vehicle => c.Vehicles, _ => 0 };

        private void IncrementCount(EntityCounts c, EntityCategory cat) { switch (cat) { case EntityCategory.BuildingBlock: c.BuildingBlocks++; break; case EntityCategory.Deployable: c.Deployables++; break; case EntityCategory.Storage: c.Storage++; break; case EntityCategory.Turret: c.Turrets++; break; case EntityCategory.Vehicle: c.Vehicles++; break; } }
        /// <summary>
        /// Each count stops at zero instead of going negative.
        /// </summary>
        private void DecrementCount(EntityCounts c, EntityCategory cat) { switch (cat) { case EntityCategory.BuildingBlock: if (c.BuildingBlocks > 0) c.BuildingBlocks--; break; case EntityCategory.Deployable: if (c.Deployables > 0) c.Deployables--; break; case EntityCategory.Storage: if (c.Storage > 0) c.Storage--; break; case EntityCategory.Turret: if (c.Turrets > 0) c.Turrets--; break; case EntityCategory.Vehicle: if (c.Vehicles > 0) c.Vehicles--; break; } }

        /// <summary>
        /// Clears and recounts every owned entity; between rebuilds, counts rely only on the spawn
        /// and kill hooks.
        /// </summary>
        private void RebuildCountCache()
        {
            _countCache.Clear();
            foreach (var e in BaseNetworkable.serverEntities)
            {
                if (!(e is BaseEntity be) || be.OwnerID == 0) continue;
                var cat = ClassifyEntity(be);
                if (cat == EntityCategory.None) continue;
                if (!_countCache.TryGetValue(be.OwnerID, out var c)) c = _countCache[be.OwnerID] = new EntityCounts();
                IncrementCount(c, cat);
            }
        }

        #endregion

        #region Helpers

        private void ShowHelp(BasePlayer player) => SendReply(player, "<color=#f97316>[WardenLimits]</color> Commands:\n/wl status [steamid]\n/wl counts [steamid]\n/wl abandoned\n/wl exempt <steamid> [true|false]\n/wl setlimit <steamid> <blocks|deployables|storage|turrets|vehicles> <n>\n/wl setdecay <steamid> <multiplier>\n/wl reset <steamid>");

        /// <summary>
        /// Players without an override get only the defaults message, and their days away are not
        /// shown.
        /// </summary>
        private void ShowStatus(BasePlayer player, string target)
        {
            if (!_overrides.TryGetValue(target, out var ov)) { SendReply(player, target + ": using server defaults, no overrides."); return; }
            var days = DaysInactive(target);
            SendReply(player, $"<color=#f97316>[WardenLimits]</color> {target}:\n" +
                $"Exempt:{ov.Exempt} | Blocks:{ov.BuildingBlocks} | Deploy:{ov.Deployables}\n" +
                $"Storage:{ov.Storage} | Turrets:{ov.Turrets} | Vehicles:{ov.Vehicles}\n" +
                $"Decay multiplier:{ov.DecayMultiplier} | Days inactive:{(days == double.MaxValue ? "unknown" : days.ToString("F1"))}");
        }

        private void ShowCounts(BasePlayer player, string target)
        {
            if (!ulong.TryParse(target, out ulong steamId)) { SendReply(player, "Invalid SteamID."); return; }
            if (!_countCache.TryGetValue(steamId, out var c)) { SendReply(player, "No cached counts."); return; }
            SendReply(player, $"<color=#f97316>[WardenLimits]</color> Counts for {target}:\n" +
                $"Blocks:{c.BuildingBlocks} | Deploy:{c.Deployables} | Storage:{c.Storage}\n" +
                $"Turrets:{c.Turrets} | Vehicles:{c.Vehicles}");
        }

        private void ShowAbandoned(BasePlayer player)
        {
            if (_abandoned.Count == 0) { SendReply(player, "No abandoned bases tracked."); return; }
            // Shows the first 10 records in dictionary order, not sorted by age or state.
            var lines = _abandoned.Values.Take(10).Select(a => $"{a.OwnerName} ({a.State}) {a.DaysInactive:F0}d @{a.Position}");
            SendReply(player, $"<color=#f97316>[WardenLimits]</color> Abandoned bases (first 10):\n{string.Join("\n", lines)}");
        }

        private void SetExempt(BasePlayer admin, string steamId, bool exempt)
        {
            var ov = GetOrCreateOverride(steamId); ov.Exempt = exempt; ov.SetBy = admin.UserIDString; ov.SetAt = DateTime.UtcNow.ToString("o");
            SaveOverrides(); SendReply(admin, $"Set exempt={exempt} for {steamId}");
        }

        /// <summary>
        /// Setting a value of -1 returns that category to the team-scaled default.
        /// </summary>
        private void SetLimit(BasePlayer admin, string steamId, string category, string valueStr)
        {
            if (!int.TryParse(valueStr, out int value)) { SendReply(admin, "Value must be an integer."); return; }
            var ov = GetOrCreateOverride(steamId);
            switch (category.ToLower()) { case "blocks": ov.BuildingBlocks = value; break; case "deployables": ov.Deployables = value; break; case "storage": ov.Storage = value; break; case "turrets": ov.Turrets = value; break; case "vehicles": ov.Vehicles = value; break; default: SendReply(admin, "Category: blocks|deployables|storage|turrets|vehicles"); return; }
            ov.SetBy = admin.UserIDString; ov.SetAt = DateTime.UtcNow.ToString("o"); SaveOverrides(); SendReply(admin, $"Set {category}={value} for {steamId}");
        }

        private void SetDecayOverride(BasePlayer admin, string steamId, string valueStr)
        {
            // A multiplier of zero or less is stored, but RunDecayCheck then uses the tier's own
            // multiplier.
            if (!float.TryParse(valueStr, out float value)) { SendReply(admin, "Value must be a number."); return; }
            var ov = GetOrCreateOverride(steamId); ov.DecayMultiplier = value; ov.SetBy = admin.UserIDString; ov.SetAt = DateTime.UtcNow.ToString("o");
            SaveOverrides(); SendReply(admin, $"Set decay multiplier={value} for {steamId}");
        }

        /// <summary>
        /// Removes the player's whole entry, including exemption and notes.
        /// </summary>
        private void ResetOverride(BasePlayer admin, string steamId) { _overrides.Remove(steamId); SaveOverrides(); SendReply(admin, "Cleared all overrides for " + steamId); }

        #endregion

        #region Config Schema

        /// <summary>
        /// The solo values are per owner and are scaled by team size in GetLimitById;
        /// WarnAtFraction sets where CanBuild starts warning.
        /// </summary>
        public class EntityLimitConfig
        {
            [JsonProperty("enabled")] public bool Enabled = true;
            [JsonProperty("hard_block")] public bool HardBlock = true;
            [JsonProperty("soft_decay")] public bool SoftDecay = true;
            [JsonProperty("soft_decay_multiplier")] public float SoftDecayMultiplier = 5f;
            [JsonProperty("solo_building_blocks")] public int SoloBuildingBlocks = 1500;
            [JsonProperty("solo_deployables")] public int SoloDeployables = 300;
            [JsonProperty("solo_storage")] public int SoloStorage = 80;
            [JsonProperty("solo_turrets")] public int SoloTurrets = 10;
            [JsonProperty("solo_vehicles")] public int SoloVehicles = 3;
            [JsonProperty("team_member_multiplier")] public float TeamMemberMultiplier = 0.70f;
            [JsonProperty("clan_member_multiplier")] public float ClanMemberMultiplier = 0.60f;
            [JsonProperty("warn_at_fraction")] public float WarnAtFraction = 0.85f;
        }

        /// <summary>
        /// RunDecayCheck matches a tier by its DaysInactive threshold and copies StateLabel into
        /// the base's record.
        /// </summary>
        public class DecayTier
        {
            [JsonProperty("days_inactive")] public int DaysInactive = 7;
            [JsonProperty("decay_multiplier")] public float DecayMultiplier = 2f;
            [JsonProperty("announce_to_player")] public bool AnnounceToPlayer = true;
            [JsonProperty("state_label")] public string StateLabel = "Inactive";
        }

        public class InactivityDecayConfig
        {
            [JsonProperty("enabled")] public bool Enabled = true;
            [JsonProperty("check_interval_minutes")] public int CheckIntervalMinutes = 60;
            [JsonProperty("apply_to_solo")] public bool ApplyToSolo = true;
            [JsonProperty("active_playtime_weekly_secs")] public int ActivePlaytimeWeeklySecs = 3600;
            [JsonProperty("abandon_after_days")] public int AbandonAfterDays = 30;
            [JsonProperty("demolish_after_abandon_days")] public int DemolishAfterAbandonDays = 7;
            [JsonProperty("warn_on_login")] public bool WarnOnLogin = true;
            /// <summary>
            /// Replace makes a tiers list from the config file take the place of the default four
            /// instead of being added to them.
            /// </summary>
            [JsonProperty("tiers", ObjectCreationHandling = ObjectCreationHandling.Replace)] public List<DecayTier> Tiers = new List<DecayTier>
            {
                new DecayTier { DaysInactive = 3, DecayMultiplier = 1f, AnnounceToPlayer = true, StateLabel = "Warning" },
                new DecayTier { DaysInactive = 7, DecayMultiplier = 2f, AnnounceToPlayer = false, StateLabel = "Decaying" },
                new DecayTier { DaysInactive = 14, DecayMultiplier = 5f, AnnounceToPlayer = false, StateLabel = "Abandoned" },
                new DecayTier { DaysInactive = 21, DecayMultiplier = 10f, AnnounceToPlayer = false, StateLabel = "Critical" },
            };
        }

        public class Configuration
        {
            [JsonProperty("entity_limits")] public EntityLimitConfig EntityLimits = new EntityLimitConfig();
            [JsonProperty("inactivity_decay")] public InactivityDecayConfig InactivityDecay = new InactivityDecayConfig();
            [JsonProperty("exempt_permission")] public string ExemptPermission = "wardenlimits.exempt";
            [JsonProperty("admin_permission")] public string AdminPermission = "wardenlimits.admin";
        }

        #endregion

        #region Data

        /// <summary>
        /// A value of -1 in any limit or in DecayMultiplier means "use the server default".
        /// </summary>
        public class PlayerOverride
        {
            [JsonProperty("exempt")] public bool Exempt = false;
            [JsonProperty("steam_id")] public string SteamId = "";
            [JsonProperty("building_blocks")] public int BuildingBlocks = -1;
            [JsonProperty("deployables")] public int Deployables = -1;
            [JsonProperty("storage")] public int Storage = -1;
            [JsonProperty("turrets")] public int Turrets = -1;
            [JsonProperty("vehicles")] public int Vehicles = -1;
            [JsonProperty("decay_multiplier")] public float DecayMultiplier = -1f;
            [JsonProperty("notes")] public string Notes = "";
            [JsonProperty("set_by")] public string SetBy = "";
            [JsonProperty("set_at")] public string SetAt = "";
        }

        /// <summary>
        /// MarkedAt and DemolishAt hold round-trip "o" timestamps; DemolishAt stays empty until the
        /// base passes AbandonAfterDays.
        /// </summary>
        public class AbandonedBase
        {
            [JsonProperty("tc_net_id")] public ulong TcNetId;
            [JsonProperty("days_inactive")] public double DaysInactive;
            [JsonProperty("block_count")] public int BlockCount;
            [JsonProperty("exempt")] public bool Exempt;
            [JsonProperty("owner_steam_id")] public string OwnerSteamId = "";
            [JsonProperty("owner_name")] public string OwnerName = "";
            [JsonProperty("position")] public string Position = "";
            [JsonProperty("state")] public string State = "Warning";
            [JsonProperty("marked_at")] public string MarkedAt = "";
            [JsonProperty("demolish_at")] public string DemolishAt = "";
        }

        /// <summary>
        /// None is what the classification and limit checks test for as "not counted".
        /// </summary>
        enum EntityCategory { None, BuildingBlock, Deployable, Storage, Turret, Vehicle }

        private class EntityCounts { public int BuildingBlocks, Deployables, Storage, Turrets, Vehicles; }

        #endregion

        #region Fields

        private Configuration _cfg;
        /// <summary>
        /// Keyed by SteamID string and saved to the overrides data file.
        /// </summary>
        private Dictionary<string, PlayerOverride> _overrides = new Dictionary<string, PlayerOverride>();
        /// <summary>
        /// Stores UTC ticks per SteamID string, written by RecordSeen.
        /// </summary>
        private Dictionary<string, long> _lastSeen = new Dictionary<string, long>();
        /// <summary>
        /// Keyed by the cupboard's network ID.
        /// </summary>
        private Dictionary<ulong, AbandonedBase> _abandoned = new Dictionary<ulong, AbandonedBase>();
        /// <summary>
        /// Keyed by owner ID; held in memory only and rebuilt from the world.
        /// </summary>
        private Dictionary<ulong, EntityCounts> _countCache = new Dictionary<ulong, EntityCounts>();
        /// <summary>
        /// Time of the last near-limit warning per player, used for the 60-second throttle in
        /// CanBuild.
        /// </summary>
        private Dictionary<ulong, DateTime> _lastWarnTime = new Dictionary<ulong, DateTime>();
        private bool _dataUnreadable; // a data file failed to load, so none is written over

        #endregion
    }
}
