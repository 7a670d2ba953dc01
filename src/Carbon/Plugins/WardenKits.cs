/*
 * Runs a kit system that keeps kits, per-player claim records and settings in one data object,
 * loaded by Init and written back after each change. A player's chat claim passes CanClaim, which
 * checks enabled state, permission, claim count, cooldown and balance in that order, and then
 * GiveKit. GiveKit charges through the economy plugin, creates and places the items, and records
 * the claim. Server-side console commands replace the kit list or settings from JSON, give kits
 * directly, clear records and report state. The spawn hook auto-gives flagged kits once per player
 * record. Init must set _data before any hook or command runs, and _dataUnreadable blocks every
 * save after a failed load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oxide.Core.Libraries;
using Oxide.Core.Plugins;
using Carbon.Plugins;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Carbon.Plugins
{
    [Info("WardenKits", "LanvaRel", "1.0.0")]
    [Description("Feature-rich kit system — starter, daily, VIP, cooldown, paid kits. Fully managed via LanvaRel.")]
    public class WardenKits : CarbonPlugin
    {
        /// <summary>
        /// Null when the economy plugin is not loaded; every economy helper checks it and falls
        /// back instead of calling.
        /// </summary>
        [PluginReference] private Plugin WardenEconomy;

        // ------------------------------------------------------------------ data

        private enum KitType { starter, cooldown, daily, vip }

        /// <summary>
        /// Holds all persisted state and is written as a single object under the data file name
        /// "WardenKits". The field initializers give a fresh instance empty collections, so it is
        /// usable straight away.
        /// </summary>
        private class KitsData
        {
            public List<Kit>                     Kits    = new();
            /// <summary>
            /// Keyed by the player's UserIDString. Records are created lazily by EnsureRecord, and
            /// code that indexes this dictionary directly relies on that call having run first.
            /// </summary>
            public Dictionary<string, PlayerKitRecord> Players = new();
            public KitsConfig                    Config  = new();
        }

        /// <summary>
        /// Chat and console lookups match Id case-insensitively, but claim records store the Id
        /// exactly as written.
        /// </summary>
        private class Kit
        {
            public string      Id;
            public string      Name;
            public string      Description;
            public bool        Enabled            = true;
            /// <summary>
            /// A daily kit uses a fixed 86400-second cooldown in CanClaim and in every display. A
            /// starter kit only changes the text from GetCooldownDisplay. Every other type follows
            /// CooldownSeconds.
            /// </summary>
            public KitType     Type               = KitType.cooldown;
            /// <summary>
            /// A value of zero or less skips the cooldown check entirely.
            /// </summary>
            public int         CooldownSeconds    = 3600;
            /// <summary>
            /// Compared with &gt;= against the player's claim count, so 0 blocks every claim and 1
            /// is shown as once per wipe.
            /// </summary>
            public int         MaxClaims          = -1;    // -1 = unlimited
            /// <summary>
            /// Registered with the permission system at Init and after each setkits.
            /// </summary>
            public string      Permission;                 // null/empty = everyone
            /// <summary>
            /// Given on a record's first spawn, with no charge and no chat message.
            /// </summary>
            public bool        AutoGiveOnSpawn    = false;
            public bool        RequiresEconomy    = false;
            /// <summary>
            /// Charged only when RequiresEconomy is set and this is above zero. Messages show it
            /// with no decimals.
            /// </summary>
            public double      Price              = 0;
            public string      Image              = "";
            public int         SortOrder          = 0;
            public List<KitItem> Items            = new();
        }

        private class KitItem
        {
            /// <summary>
            /// Passed to ItemManager.CreateByName. A name it does not recognise is counted as
            /// failed and that item is skipped.
            /// </summary>
            public string ShortName;
            public ulong  SkinId;
            public int    Amount    = 1;
            /// <summary>
            /// Compared in lower case. Any value other than belt or wear, including null, sends the
            /// item to the main inventory.
            /// </summary>
            public string Container = "main";  // main, belt, wear
            /// <summary>
            /// Scales the held entity's health, so 75 sets it to 0.75 of its maximum. It has no
            /// effect on items whose held entity is not a BaseCombatEntity.
            /// </summary>
            public int    Condition = -1;       // -1 = default, 0-100 = percentage
        }

        private class PlayerKitRecord
        {
            public string                    SteamId;
            public string                    DisplayName;
            /// <summary>
            /// Set on the first spawn even when nothing is given. Only wipeday, which removes the
            /// whole record, resets it.
            /// </summary>
            public bool                      HasSpawned;
            /// <summary>
            /// Maps each kit Id to the Unix seconds of its last non-admin give. A missing key reads
            /// as 0, so the cooldown treats the kit as claimed long ago.
            /// </summary>
            public Dictionary<string, long>  LastClaimed  = new();
            public Dictionary<string, int>   ClaimCounts  = new();
        }

        /// <summary>
        /// setconfig replaces this object whole. Newtonsoft builds a new instance first, so fields
        /// missing from the JSON keep these defaults.
        /// </summary>
        private class KitsConfig
        {
            /// <summary>
            /// Broadcasts only player claims; auto-given and admin gives are never announced.
            /// </summary>
            public bool   AnnounceClaims            = false;
            public bool   AllowClaimOnCooldown       = false;
            /// <summary>
            /// Inserted as-is into a color rich-text tag in the broadcast.
            /// </summary>
            public string AnnouncementColour         = "#f5a623";
            public bool   ShowCooldownInList         = true;
            public bool   DropItemsIfInventoryFull   = true;
            public string EconomyPlugin              = "WardenEconomy";
        }

        /// <summary>
        /// Null until Init runs; every hook and command assumes it is set.
        /// </summary>
        private KitsData _data;
        private bool _dataUnreadable; // the data file failed to load, so it is not written over

        // ------------------------------------------------------------------ lifecycle

        private void Init()
        {
            Puts("[WardenKits] Initialising v1.0.0...");

            // These fixed permissions are registered before the data loads. Per-kit permissions
            // come from RegisterKitPermissions once the kit list exists.
            permission.RegisterPermission("wardenkits.admin", this);
            permission.RegisterPermission("wardenkits.vip",   this);
            permission.RegisterPermission("wardenkits.mvp",   this);

            try
            {
                LoadData();
                // Runs after LoadData, which always assigns _data, even on its own read error.
                Puts($"[WardenKits] Loaded {_data.Kits.Count} kits ({_data.Kits.Count(k => k.Enabled)} enabled), {_data.Players.Count} player records.");
            }
            catch (Exception ex)
            {
                PrintError($"[WardenKits] FATAL: LoadData failed — {ex.Message}");
                // Starting with empty data keeps the commands working; it is not saved over the
                // stored file.
                _data = new KitsData();
                // Marks the data as unreadable so that SaveData writes nothing, leaving the stored
                // file as it was.
                _dataUnreadable = true;
            }

            // Must follow the load, because kit permissions come from the loaded kit list.
            RegisterKitPermissions();
            Puts("[WardenKits] Ready.");
        }

        private void Unload()
        {
            Puts("[WardenKits] Unloading — saving data...");
            // When the data could not be read, SaveData skips the write, and "Saved." is still
            // logged.
            try   { SaveData(); Puts("[WardenKits] Saved."); }
            catch (Exception ex) { PrintError($"[WardenKits] Save failed — {ex.Message}"); }
        }

        // ------------------------------------------------------------------ hooks

        private void OnPlayerConnected(BasePlayer player)
        {
            // Also refreshes the stored display name for a returning player.
            EnsureRecord(player.UserIDString, player.displayName);
        }

        private void OnPlayerSpawned(BasePlayer player)
        {
            // NPCs are filtered out here only; the connect hook does not check.
            if (player == null || player.IsNpc) return;
            EnsureRecord(player.UserIDString, player.displayName);

            // EnsureRecord has just run, so the indexer finds the record.
            var rec = _data.Players[player.UserIDString];
            if (rec.HasSpawned) return;

            // Set before any kit is given, so a record auto-gives at most once, even when a kit is
            // skipped.
            rec.HasSpawned = true;

            // Auto-give kits flagged for spawn
            bool gaveAny = false;
            // The full CanClaim rules apply here, so a paid auto-give kit is skipped when the
            // balance is too low, even though an auto give charges nothing. With auto true,
            // GiveKit skips the charge and the messages but still records the claim.
            foreach (var kit in _data.Kits.Where(k => k.Enabled && k.AutoGiveOnSpawn))
            {
                string reason;
                if (CanClaim(player, kit, out reason) == ClaimResult.Ok)
                {
                    GiveKit(player, kit, admin: false, auto: true);
                    gaveAny = true;
                }
            }

            // GiveKit saves after each recorded claim. When nothing was given, the HasSpawned
            // change is only stored by the next save.
            if (gaveAny) SaveData();
        }

        // ------------------------------------------------------------------ console commands

        [ConsoleCommand("wardenkits.setkits")]
        private void CmdSetKits(ConsoleSystem.Arg arg)
        {
            // Only server console or RCON callers are served; in-game clients get no reply.
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenkits.setkits <json>"); return; }
            try
            {
                // The console splits the input into Args, so the parts are joined again with
                // single spaces before parsing.
                var json = string.Join(" ", arg.Args);
                // Replaces the whole list, and JSON "null" gives an empty list. Player records
                // keep entries for kit Ids that no longer exist.
                _data.Kits = JsonConvert.DeserializeObject<List<Kit>>(json) ?? new List<Kit>();
                RegisterKitPermissions();
                SaveData();
                Puts($"[WardenKits] Kit list updated via RCON — {_data.Kits.Count} kits ({_data.Kits.Count(k => k.Enabled)} enabled).");
                arg.ReplyWith($"OK kits={_data.Kits.Count}");
            }
            catch (Exception ex) { PrintError($"[WardenKits] setkits parse failed — {ex.Message}"); arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenkits.setconfig")]
        private void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenkits.setconfig <json>"); return; }
            try
            {
                var json = string.Join(" ", arg.Args);
                // A parse failure throws before this assignment, so the old settings stay in
                // place.
                _data.Config = JsonConvert.DeserializeObject<KitsConfig>(json) ?? new KitsConfig();
                SaveData();
                Puts($"[WardenKits] Config updated via RCON. AnnounceClaims={_data.Config.AnnounceClaims}, DropIfFull={_data.Config.DropItemsIfInventoryFull}");
                arg.ReplyWith("OK");
            }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenkits.give")]
        private void CmdGive(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 2) { arg.ReplyWith("Usage: wardenkits.give <steamid> <kitid>"); return; }

            var sid    = arg.Args[0];
            // This lookup ignores Enabled, so a disabled kit can still be given here.
            var kitId  = arg.Args[1].ToLower();
            var kit    = _data.Kits.Find(k => k.Id.ToLower() == kitId);
            if (kit == null) { arg.ReplyWith($"ERROR kit '{kitId}' not found"); return; }

            var player = BasePlayer.activePlayerList.FirstOrDefault(p => p.UserIDString == sid);
            if (player == null) { arg.ReplyWith($"ERROR player {sid} not online"); return; }

            // admin true bypasses CanClaim, the charge, claim recording and the broadcast. The
            // player still gets the chat message.
            GiveKit(player, kit, admin: true);
            Puts($"[WardenKits] Admin gave kit '{kit.Name}' to {player.displayName} ({sid}) via RCON.");
            arg.ReplyWith($"OK gave='{kit.Name}' to='{player.displayName}'");
        }

        [ConsoleCommand("wardenkits.resetcooldown")]
        private void CmdResetCooldown(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenkits.resetcooldown <steamid> [kitid|all]"); return; }

            var sid   = arg.Args[0];
            // With no kit argument, every kit is reset.
            var kitId = arg.Args.Length > 1 ? arg.Args[1].ToLower() : "all";

            // The steam id must match the stored key exactly.
            if (!_data.Players.TryGetValue(sid, out var rec))
            { arg.ReplyWith("ERROR no data for that player"); return; }

            // The argument is lowercased first, so "ALL" also clears every kit.
            if (kitId == "all")
            {
                rec.LastClaimed.Clear();
                rec.ClaimCounts.Clear();
                Puts($"[WardenKits] Reset ALL cooldowns for {rec.DisplayName} ({sid}).");
                arg.ReplyWith("OK reset=all");
            }
            else
            {
                // Records are keyed by the kit's Id as written, so the argument is matched to it
                // the way /kit matches kit ids.
                kitId = _data.Kits.Find(k => k.Id.ToLower() == kitId)?.Id ?? kitId;
                // An Id with no entries makes these removals do nothing, and the command still
                // replies OK and saves.
                rec.LastClaimed.Remove(kitId);
                rec.ClaimCounts.Remove(kitId);
                Puts($"[WardenKits] Reset kit '{kitId}' cooldown for {rec.DisplayName}.");
                arg.ReplyWith($"OK reset={kitId}");
            }
            SaveData();
        }

        [ConsoleCommand("wardenkits.wipeday")]
        private void CmdWipeDay(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Removes whole records, so HasSpawned resets as well and auto-give kits are handed
            // out again on each player's next spawn.
            int count = _data.Players.Count;
            _data.Players.Clear();
            SaveData();
            Puts($"[WardenKits] WIPE DAY — cleared all player kit records ({count} players).");
            arg.ReplyWith($"OK cleared={count}");
        }

        [ConsoleCommand("wardenkits.status")]
        private void CmdStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // A compact state summary for remote tools, serialized as one JSON object.
            arg.ReplyWith(JsonConvert.SerializeObject(new
            {
                kits     = _data.Kits.Count,
                enabled  = _data.Kits.Count(k => k.Enabled),
                players  = _data.Players.Count,
                announce = _data.Config.AnnounceClaims,
                drop_full= _data.Config.DropItemsIfInventoryFull
            }));
        }

        [ConsoleCommand("wardenkits.getkits")]
        private void CmdGetKits(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Gives the same shape that setkits accepts, so the output can be edited and sent
            // back. Newtonsoft writes Type as the enum's number by default.
            arg.ReplyWith(JsonConvert.SerializeObject(_data.Kits));
        }

        [ConsoleCommand("wardenkits.getplayerdata")]
        private void CmdGetPlayerData(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Claim counts and last-claim times are keyed by kit Id, with times in Unix seconds.
            var result = _data.Players.Values.Select(r => new
            {
                steam    = r.SteamId,
                name     = r.DisplayName,
                counts   = r.ClaimCounts,
                lastused = r.LastClaimed,
                spawned  = r.HasSpawned
            }).ToList();
            arg.ReplyWith(JsonConvert.SerializeObject(result));
        }

        [ConsoleCommand("wardenkits.list")]
        private void CmdList(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (_data.Kits.Count == 0) { arg.ReplyWith("No kits configured."); return; }
            // For a daily kit, CD always shows 86400 seconds, formatted as "1d 0h".
            var lines = _data.Kits.Select(k =>
                $"{(k.Enabled ? "✓" : "✗")} [{k.Id}] {k.Name} | Type:{k.Type} CD:{FormatTime(k.Type == KitType.daily ? 86400 : k.CooldownSeconds)} Claims:{(k.MaxClaims == -1 ? "∞" : k.MaxClaims.ToString())} Items:{k.Items.Count} Perm:{(string.IsNullOrEmpty(k.Permission) ? "everyone" : k.Permission)}"
            );
            arg.ReplyWith(string.Join("\n", lines));
        }

        // ------------------------------------------------------------------ chat commands

        [ChatCommand("kit")]
        private void ChatKit(BasePlayer player, string cmd, string[] args)
        {
            // Needed before CanClaim or ShowKitList, because both index the Players dictionary
            // directly.
            EnsureRecord(player.UserIDString, player.displayName);

            if (args.Length == 0) { ShowKitList(player); return; }

            var kitId = args[0].ToLower();
            // Disabled kits are reported as not found, the same as unknown Ids.
            var kit   = _data.Kits.Find(k => k.Id.ToLower() == kitId && k.Enabled);
            if (kit == null)
            {
                SendReply(player, $"<color=#f87171>Kit '{args[0]}' not found. Type /kit to see available kits.</color>");
                return;
            }

            string reason;
            // CanClaim checks the balance first; GiveKit then does the actual deduction, and that
            // deduction decides whether the items are given.
            var result = CanClaim(player, kit, out reason);
            if (result != ClaimResult.Ok)
            {
                SendReply(player, $"<color=#f87171>❌ {reason}</color>");
                return;
            }

            GiveKit(player, kit);
        }

        [ChatCommand("kits")]
        private void ChatKits(BasePlayer player, string cmd, string[] args)
        {
            EnsureRecord(player.UserIDString, player.displayName);
            ShowKitList(player);
        }

        [ChatCommand("kitinfo")]
        private void ChatKitInfo(BasePlayer player, string cmd, string[] args)
        {
            if (args.Length == 0) { SendReply(player, "Usage: /kitinfo <kit_id>"); return; }

            var kit = _data.Kits.Find(k => k.Id.ToLower() == args[0].ToLower() && k.Enabled);
            if (kit == null) { SendReply(player, $"<color=#f87171>Kit '{args[0]}' not found.</color>"); return; }

            // Called only after the kit is found, so the record is not indexed for an unknown Id.
            EnsureRecord(player.UserIDString, player.displayName);
            var rec = _data.Players[player.UserIDString];
            var cdDisplay = GetCooldownDisplay(rec, kit);
            // Shows claims used over the limit, for example 2/5 after two claims of a five-claim
            // kit.
            var claimsLeft = kit.MaxClaims == -1 ? "Unlimited" : $"{GetCount(rec, kit.Id)}/{kit.MaxClaims}";
            var priceStr   = kit.RequiresEconomy && kit.Price > 0 ? $"  Cost: {kit.Price:F0}{GetCurrencySymbol()}" : "";

            var msg  = $"<color=#f5a623>📦 {kit.Name}</color>";
            if (!string.IsNullOrEmpty(kit.Description)) msg += $"\n<color=#aaa>{kit.Description}</color>";
            msg += $"\nType: {kit.Type}  ·  Cooldown: {cdDisplay}  ·  Claims: {claimsLeft}{priceStr}";
            msg += $"\n<color=#888>Contents:</color>";
            foreach (var item in kit.Items)
                msg += $"\n  • {item.Amount}× {item.ShortName}{(item.SkinId > 0 ? $" (skin:{item.SkinId})" : "")}{(item.Condition >= 0 ? $" [{item.Condition}% cond]" : "")} → {item.Container}";

            SendReply(player, msg);
        }

        [ChatCommand("kitcooldowns")]
        private void ChatKitCooldowns(BasePlayer player, string cmd, string[] args)
        {
            EnsureRecord(player.UserIDString, player.displayName);
            var rec   = _data.Players[player.UserIDString];
            // Only enabled kits the player may use are listed; kits without a permission are open
            // to everyone.
            var kits  = _data.Kits.Where(k => k.Enabled && (string.IsNullOrEmpty(k.Permission) || permission.UserHasPermission(player.UserIDString, k.Permission))).ToList();

            if (kits.Count == 0) { SendReply(player, "No kits available to you."); return; }

            var msg = "<color=#f5a623>⏱ Your Kit Cooldowns</color>\n";
            foreach (var kit in kits.OrderBy(k => k.SortOrder).ThenBy(k => k.Name))
            {
                var cd  = GetCooldownDisplay(rec, kit);
                // The colour is picked from the display text: "Ready" is green, "Once per wipe" is
                // red, and everything else, including "None" and "Limited", is amber.
                var col = cd == "Ready" ? "#4ade80" : cd.Contains("Once") ? "#f87171" : "#fbbf24";
                msg += $"  {kit.Name}  <color={col}>{cd}</color>\n";
            }
            SendReply(player, msg.TrimEnd());
        }

        // ------------------------------------------------------------------ logic

        private enum ClaimResult { Ok, Disabled, NoPerm, OnCooldown, MaxClaims, InventoryFull, NoFunds }

        /// <summary>
        /// Returns the first failing check, in this order: enabled, permission, claim limit,
        /// cooldown, funds. The reason is empty on Ok. The caller must have ensured the player's
        /// record exists, because it is indexed directly below.
        /// </summary>
        private ClaimResult CanClaim(BasePlayer player, Kit kit, out string reason)
        {
            reason = "";

            if (!kit.Enabled) { reason = "This kit is currently disabled."; return ClaimResult.Disabled; }

            if (!string.IsNullOrEmpty(kit.Permission) && !permission.UserHasPermission(player.UserIDString, kit.Permission))
            { reason = $"You don't have permission to claim '{kit.Name}'."; return ClaimResult.NoPerm; }

            var rec = _data.Players[player.UserIDString];

            // Max claims check
            if (kit.MaxClaims != -1 && GetCount(rec, kit.Id) >= kit.MaxClaims)
            {
                reason = kit.MaxClaims == 1
                    ? $"You've already claimed '{kit.Name}' this wipe."
                    : $"You've reached the claim limit ({kit.MaxClaims}×) for '{kit.Name}'.";
                return ClaimResult.MaxClaims;
            }

            // Use 24h for daily kits regardless of CooldownSeconds setting
            int effectiveCooldown = kit.Type == KitType.daily ? 86400 : kit.CooldownSeconds;

            // Example: a 3600-second cooldown claimed 1000 seconds ago leaves 2600 seconds,
            // reported as "43m 20s". A kit never claimed has last set to 0, so remaining is far
            // below zero.
            if (effectiveCooldown > 0)
            {
                var last      = GetLast(rec, kit.Id);
                var remaining = effectiveCooldown - (Now() - last);
                if (remaining > 0)
                { reason = $"'{kit.Name}' is on cooldown — {FormatTime(remaining)} remaining."; return ClaimResult.OnCooldown; }
            }

            // Economy check
            if (kit.RequiresEconomy && kit.Price > 0)
            {
                // With the economy plugin absent, a paid kit cannot be claimed at all.
                if (WardenEconomy == null)
                { reason = $"Kit '{kit.Name}' requires payment but WardenEconomy is not loaded."; return ClaimResult.NoFunds; }

                // The balance is assumed unlimited when the call does not return a double, so this
                // check passes and the deduction in GiveKit decides the outcome.
                var balance = GetBalance(player.UserIDString);
                if (balance < kit.Price)
                {
                    var sym = GetCurrencySymbol();
                    reason = $"Insufficient funds — '{kit.Name}' costs {kit.Price:F0}{sym} but you have {balance:F0}{sym}.";
                    return ClaimResult.NoFunds;
                }
            }

            return ClaimResult.Ok;
        }

        // ------------------------------------------------------------------ economy helpers

        private double GetBalance(string steamId)
        {
            if (WardenEconomy == null) return double.MaxValue;
            var r = WardenEconomy.Call("API_GetBalance", steamId);
            // Any non-double result, including null, counts as an unlimited balance.
            return r is double d ? d : double.MaxValue;
        }

        private bool TryDeduct(string steamId, double amount, string reason)
        {
            if (WardenEconomy == null) return false;
            var r = WardenEconomy.Call("API_TryDeduct", steamId, amount, reason);
            // Only a returned true counts as a successful charge; any other result aborts the
            // give.
            return r is bool b && b;
        }

        private string GetCurrencySymbol()
        {
            if (WardenEconomy == null) return "⚙";
            var r = WardenEconomy.Call("API_GetCurrencySymbol");
            // Falls back to the same symbol when the plugin is absent or returns something other
            // than a string.
            return r as string ?? "⚙";
        }

        /// <summary>
        /// Performs the give without any checks. Callers handling a player's own claim must run
        /// CanClaim first. The admin flag skips the charge, recording and broadcast; the auto flag
        /// skips the charge, the chat reply and the broadcast.
        /// </summary>
        private void GiveKit(BasePlayer player, Kit kit, bool admin = false, bool auto = false)
        {
            // Deduct price BEFORE giving items (skip for auto-given starter kits)
            if (!admin && !auto && kit.RequiresEconomy && kit.Price > 0)
            {
                // The charge comes before item creation, so a failed payment gives and records
                // nothing.
                if (!TryDeduct(player.UserIDString, kit.Price, $"Kit claim: {kit.Name}"))
                {
                    var sym = GetCurrencySymbol();
                    SendReply(player, $"<color=#f87171>❌ Could not deduct {kit.Price:F0}{sym} — insufficient funds or economy offline.</color>");
                    Puts($"[WardenKits] Economy deduction FAILED for '{kit.Name}' claim by {player.displayName} — aborting kit give.");
                    return; // Hard abort — do NOT give items if payment failed
                }
                Puts($"[WardenKits] Deducted {kit.Price:F0}{GetCurrencySymbol()} from {player.displayName} for kit '{kit.Name}'.");
            }

            int given   = 0;
            int failed  = 0;
            int dropped = 0;

            foreach (var kitItem in kit.Items)
            {
                // The amount and skin come straight from the kit entry, so each entry becomes one
                // item stack.
                var item = ItemManager.CreateByName(kitItem.ShortName, kitItem.Amount, kitItem.SkinId);
                if (item == null) { PrintError($"[WardenKits] Invalid shortname '{kitItem.ShortName}' in kit '{kit.Id}' — skipping item."); failed++; continue; }

                // Apply condition
                if (kitItem.Condition >= 0)
                {
                    var held = item.GetHeldEntity() as BaseCombatEntity;
                    if (held != null) held.SetHealth(held.MaxHealth() * (kitItem.Condition / 100f));
                }

                ItemContainer container;
                switch (kitItem.Container?.ToLower())
                {
                    case "belt":  container = player.inventory.containerBelt;  break;
                    case "wear":  container = player.inventory.containerWear;  break;
                    default:      container = player.inventory.containerMain;  break;
                }

                // Slot -1 lets the container choose a free slot. When the move fails, the item is
                // either dropped just above the player or removed.
                if (!item.MoveToContainer(container, -1, true, false, null, true))
                {
                    if (_data.Config.DropItemsIfInventoryFull)
                    {
                        item.Drop(player.transform.position + Vector3.up, Vector3.zero);
                        dropped++;
                    }
                    else
                    {
                        // The item is destroyed, so the player does not receive it.
                        item.Remove();
                    }
                }
                // Counts every item that was created, whether it was moved, dropped or removed.
                given++;
            }

            // Record the claim
            if (!admin)
            {
                // Auto gives are recorded too, so a starter kit with MaxClaims 1 counts against
                // the player's limit.
                var rec = _data.Players[player.UserIDString];
                rec.LastClaimed[kit.Id] = Now();
                // Example: a first claim stores 1 here and sets LastClaimed to the current Unix
                // time.
                rec.ClaimCounts[kit.Id] = GetCount(rec, kit.Id) + 1;
                SaveData();
            }

            var kind    = auto ? "auto-given" : admin ? "admin-given" : "claimed";
            var failStr = failed  > 0 ? $" ({failed} item(s) have bad shortnames — fix in LanvaRel)" : "";
            var dropStr = dropped > 0 ? $" ({dropped} item(s) dropped at your feet — inventory was full)" : "";
            Puts($"[WardenKits] Kit '{kit.Name}' {kind} to {player.displayName} ({player.UserIDString}) — {given} items.{failStr}{dropStr}");

            // Auto gives stay silent in chat, because the player is just spawning.
            if (!auto)
            {
                var msg = $"<color=#f5a623>✅ Kit '<b>{kit.Name}</b>' claimed! {given} item(s) given.";
                if (dropped > 0) msg += $" <color=#fbbf24>{dropped} item(s) dropped at your feet.</color>";
                if (failed  > 0) msg += $" <color=#f87171>{failed} item(s) failed — contact an admin.</color>";
                msg += "</color>";
                SendReply(player, msg);
            }

            if (_data.Config.AnnounceClaims && !auto && !admin)
                Server.Broadcast($"<color={_data.Config.AnnouncementColour}>{player.displayName} claimed the <b>{kit.Name}</b> kit!</color>");
        }

        private void ShowKitList(BasePlayer player)
        {
            // Indexes the record directly, so callers run EnsureRecord first.
            var rec  = _data.Players[player.UserIDString];
            var kits = _data.Kits.Where(k => k.Enabled).OrderBy(k => k.SortOrder).ThenBy(k => k.Name).ToList();

            if (kits.Count == 0)
            {
                SendReply(player, "<color=#f5a623>No kits available.</color>");
                return;
            }

            var msg = "<color=#f5a623>📦 KITS</color>  <size=11><color=#888>/kit <id>  ·  /kitinfo <id>  ·  /kitcooldowns</color></size>\n";
            foreach (var kit in kits)
            {
                // Kits the player lacks permission for are left out of the list rather than marked
                // unavailable.
                if (!string.IsNullOrEmpty(kit.Permission) && !permission.UserHasPermission(player.UserIDString, kit.Permission))
                    continue; // hide kits they can't even see

                string reason;
                // Runs the full claim check for each kit, which includes a balance lookup for
                // every paid kit.
                var result = CanClaim(player, kit, out reason);
                var ok     = result == ClaimResult.Ok;

                var statusEmoji = ok ? "✓" : "✗";
                var statusCol   = ok ? "#4ade80" : "#f87171";
                // The remaining time is only shown when the cooldown is what blocks the claim.
                var cdDisplay   = _data.Config.ShowCooldownInList && result == ClaimResult.OnCooldown ? $" <color=#fbbf24>({GetCooldownDisplay(rec, kit)})</color>" : "";
                var priceStr    = kit.RequiresEconomy && kit.Price > 0 ? $" <color=#f5a623>[{kit.Price:F0}{GetCurrencySymbol()}]</color>" : "";
                // Example: a kit with MaxClaims 3 claimed once shows "[1/3]". With MaxClaims 1 it
                // shows "[once/wipe]", and unlimited kits show nothing.
                var maxStr      = kit.MaxClaims == 1 ? " <size=10><color=#888>[once/wipe]</color></size>" : kit.MaxClaims > 1 ? $" <size=10><color=#888>[{GetCount(rec, kit.Id)}/{kit.MaxClaims}]</color></size>" : "";

                msg += $"<color={statusCol}>{statusEmoji}</color> <color=#fff>[{kit.Id}]</color> <b>{kit.Name}</b>{priceStr}{cdDisplay}{maxStr}";
                if (!string.IsNullOrEmpty(kit.Description))
                    msg += $"  <size=11><color=#555>{kit.Description}</color></size>";
                msg += "\n";
            }

            SendReply(player, msg.TrimEnd());
        }

        // ------------------------------------------------------------------ helpers

        private void EnsureRecord(string steamId, string displayName)
        {
            // A new record uses the steam id as its name when no name is given. An existing name
            // is only replaced by a non-null one.
            if (!_data.Players.ContainsKey(steamId))
                _data.Players[steamId] = new PlayerKitRecord { SteamId = steamId, DisplayName = displayName ?? steamId };
            else if (displayName != null)
                _data.Players[steamId].DisplayName = displayName;
        }

        private void RegisterKitPermissions()
        {
            // Kits without a permission are skipped, and those kits are open to everyone.
            foreach (var kit in _data.Kits.Where(k => !string.IsNullOrEmpty(k.Permission)))
                permission.RegisterPermission(kit.Permission, this);
        }

        /// <summary>
        /// Missing entries read as zero, so a kit never claimed has count 0 and a LastClaimed time
        /// of 0.
        /// </summary>
        private int GetCount(PlayerKitRecord r, string id) => r.ClaimCounts.TryGetValue(id, out var c) ? c : 0;
        private long GetLast(PlayerKitRecord r, string id) => r.LastClaimed.TryGetValue(id, out var l) ? l : 0;

        /// <summary>
        /// Uses the same UTC Unix-second unit stored in LastClaimed, so the two can be subtracted
        /// directly.
        /// </summary>
        private long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private string GetCooldownDisplay(PlayerKitRecord rec, Kit kit)
        {
            // Starter kits report their claim rule unless CanClaim's CooldownSeconds is still running.
            if (kit.Type == KitType.starter && Now() - GetLast(rec, kit.Id) >= kit.CooldownSeconds) return kit.MaxClaims == 1 ? "Once per wipe" : "Limited";
            int cooldown = kit.Type == KitType.daily ? 86400 : kit.CooldownSeconds;
            if (cooldown <= 0) return "None";
            var last = GetLast(rec, kit.Id);
            // A kit that was never claimed is reported as Ready without any subtraction.
            if (last == 0) return "Ready";
            var remaining = cooldown - (Now() - last);
            return remaining <= 0 ? "Ready" : FormatTime(remaining);
        }

        private string FormatTime(long secs)
        {
            // Examples: 59 gives "59s", 125 gives "2m 5s", 3725 gives "1h 2m", and 90000 gives "1d
            // 1h". Lower units are cut off, not rounded.
            if (secs <= 0) return "Ready";
            if (secs < 60)   return $"{secs}s";
            if (secs < 3600) return $"{secs / 60}m {secs % 60}s";
            if (secs < 86400) return $"{secs / 3600}h {(secs % 3600) / 60}m";
            return $"{secs / 86400}d {(secs % 86400) / 3600}h";
        }

        // ------------------------------------------------------------------ persistence

        private void LoadData()
        {
            // A missing file yields a fresh data set; a read error is logged and also falls back
            // to empty data, which is not saved over the file, so Init's own catch rarely fires.
            try   { _data = Oxide.Core.Interface.Oxide.DataFileSystem.ReadObject<KitsData>("WardenKits") ?? new KitsData(); }
            catch (Exception ex) { PrintError($"[WardenKits] LoadData — {ex.Message}"); _data = new KitsData(); _dataUnreadable = true; }
        }

        private void SaveData()
        {
            // Every save is skipped after a failed load, so empty fallback data never replaces the
            // stored file.
            if (_dataUnreadable) return;
            // Write errors are logged here and not thrown, so callers carry on as if the save
            // succeeded.
            try   { Oxide.Core.Interface.Oxide.DataFileSystem.WriteObject("WardenKits", _data); }
            catch (Exception ex) { PrintError($"[WardenKits] SaveData — {ex.Message}"); }
        }
    }
}
