/*
 * Runs a per-player currency economy on a Carbon/Oxide game server: wallets, an item shop,
 * selling, transfers between players, timed playtime rewards and a capped transaction log. All of
 * it lives in one EconomyData object, which every handler changes in place and then writes out
 * through SaveData. Server-side console commands let a remote admin tool set balances, replace the
 * shop list or config from JSON, and read wallets and transactions back as JSON. Players act
 * through chat commands, and other plugins act through the hook methods. Chat and console commands
 * that change a wallet call EnsureWallet first, so an unknown id gets a starting-balance wallet
 * before anything reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Components;
using Oxide.Core;
using Oxide.Core.Plugins;
using Oxide.Plugins;
using Newtonsoft.Json;
using UnityEngine;

namespace Carbon.Plugins
{
    [Info("WardenEconomy", "LanvaRel", "1.1.0")]
    [Description("Full economy system for LanvaRel — currency, shop, wallets, transfers. Managed via RCON.")]
    public class WardenEconomy : CarbonPlugin
    {
        /// <summary>
        /// All persisted state. LoadData replaces it as a whole, and setshop and setconfig replace
        /// its ShopItems and Config members.
        /// </summary>
        private EconomyData _data;
        private bool _dataUnreadable; // the data file failed to load, so it is not written over
        /// <summary>
        /// Handle for the repeating playtime payout. It is destroyed on unload and before each
        /// restart in setconfig, so only one payout timer runs at a time.
        /// </summary>
        private Timer       _rewardTimer;

        // ── Data Model ───────────────────────────────────────────────────────

        private class EconomyData
        {
            /// <summary>
            /// Keyed by the player id string. EnsureWallet stores each wallet under the same id it
            /// writes into the wallet's SteamId field.
            /// </summary>
            public Dictionary<string, PlayerWallet> Wallets    = new Dictionary<string, PlayerWallet>();
            public List<ShopItem>                   ShopItems  = new List<ShopItem>();
            public EconomyConfig                    Config     = new EconomyConfig();
            /// <summary>
            /// Kept oldest first. LogTx appends to the end and trims from the front down to the
            /// newest 5000.
            /// </summary>
            public List<TransactionRecord>          Transactions = new List<TransactionRecord>();
            // Per-player purchase cap tracking: steamId → itemId → count
            public Dictionary<string, Dictionary<string, int>> PurchaseCounts = new Dictionary<string, Dictionary<string, int>>();
        }

        /// <summary>
        /// Admin set and add commands clamp Balance to the range 0 to MaxBalance. Rewards, sales
        /// and incoming transfers cap only the upper end. LifetimeEarned and LifetimeSpent are
        /// running totals that the commands add to.
        /// </summary>
        private class PlayerWallet
        {
            public string SteamId;
            public string DisplayName;
            public double Balance;
            public double LifetimeEarned;
            public double LifetimeSpent;
            /// <summary>
            /// Unix seconds in UTC, taken from Now().
            /// </summary>
            public long   LastUpdated;
        }

        /// <summary>
        /// One shop entry. Id is matched case-insensitively by /buy and /sell. ShortName is the
        /// game item name passed to ItemManager. Amount is the number of game items per unit of
        /// quantity, so a quantity of 3 with Amount 100 delivers 300.
        /// </summary>
        private class ShopItem
        {
            public string Id;
            public string Name;
            public string Category;
            public string ShortName;
            public int    Amount;
            public double Price;
            /// <summary>
            /// Price per unit of quantity paid out on /sell. An item with zero or negative
            /// SellPrice cannot be sold.
            /// </summary>
            public double SellPrice;
            public bool   Enabled;
            public string Description;
            /// <summary>
            /// -1 means unlimited, and both /shop and /buy treat it that way. Any other value drops
            /// by the quantity bought. Selling does not add to it.
            /// </summary>
            public int    Stock;
            public int    MaxPerPlayer; // -1 = unlimited
        }

        /// <summary>
        /// Newtonsoft keeps these initializer values for any field missing from the JSON. A
        /// setconfig payload that omits a field therefore resets it to this default, not to its
        /// previous value.
        /// </summary>
        private class EconomyConfig
        {
            public bool   AnnounceRewards;
            public string CurrencyName                = "Scrap Coin";
            public string CurrencySymbol              = "⚙";
            public double StartingBalance             = 100;
            public double PlaytimeRewardAmount        = 10;
            /// <summary>
            /// StartRewardTimer multiplies this by 60 to get seconds. Zero or less turns the payout
            /// off.
            /// </summary>
            public int    PlaytimeRewardIntervalMinutes = 30;
            public bool   EnableSelling               = true;
            public bool   EnableTransfers             = true;
            public double TransferMinAmount           = 1;
            public double MaxBalance                  = 1000000;
            /// <summary>
            /// /shop raises any value below 1 to 1 before paging.
            /// </summary>
            public int    ShopPageSize                = 8;
        }

        /// <summary>
        /// One log entry. The Id is the first 12 hex characters of a new GUID.
        /// </summary>
        private class TransactionRecord
        {
            public string Id;
            public string SteamId;
            public string PlayerName;
            public string Type;        // purchase, sell, transfer_in, transfer_out, reward, admin
            public string ItemId;
            public string ItemName;
            public double Amount;      // negative = spent/sent, positive = received
            public double BalanceAfter;
            public long   Timestamp;
            public string Note;
        }

        // ── Init ─────────────────────────────────────────────────────────────

        private void Init()
        {
            permission.RegisterPermission("wardeneconomy.admin", this);
            Puts("[WardenEconomy] Initialising v1.1.0...");

            try
            {
                // LoadData catches its own read errors and sets _dataUnreadable, so a broken file
                // shows up here as an empty-data load.
                LoadData();
                Puts($"[WardenEconomy] Data loaded — {_data.Wallets.Count} wallets, {_data.ShopItems.Count} shop items, {_data.Transactions.Count} transactions.");
            }
            catch (Exception ex)
            {
                PrintError($"[WardenEconomy] FATAL: Failed to load data — {ex.Message}");
                _data = new EconomyData(); // don't leave it null
                Puts("[WardenEconomy] Started with empty data as fallback.");
            }

            // Must come after loading, because the timer interval is read from the loaded config.
            StartRewardTimer();
            Puts($"[WardenEconomy] Ready. Currency: '{_data.Config.CurrencyName}' ({_data.Config.CurrencySymbol}) | Starting balance: {_data.Config.StartingBalance} | Reward: {_data.Config.PlaytimeRewardAmount} every {_data.Config.PlaytimeRewardIntervalMinutes}m");
        }

        private void Unload()
        {
            Puts("[WardenEconomy] Unloading — saving data...");
            // The timer is stopped before the final save, so a payout tick cannot change the data
            // after it has been written.
            _rewardTimer?.Destroy();
            // Save errors are logged rather than thrown, so unloading carries on either way.
            try   { SaveData(); Puts("[WardenEconomy] Data saved successfully."); }
            catch (Exception ex) { PrintError($"[WardenEconomy] Failed to save on unload — {ex.Message}"); }
        }

        private void OnPlayerConnected(BasePlayer player)
        {
            // Checked before EnsureWallet, because EnsureWallet creates the wallet and ContainsKey
            // would then always be true.
            bool isNew = !_data.Wallets.ContainsKey(player.UserIDString);
            EnsureWallet(player.UserIDString, player.displayName);
            if (isNew)
                Puts($"[WardenEconomy] New wallet: {player.displayName} ({player.UserIDString}) — starting balance {_data.Config.StartingBalance} {_data.Config.CurrencySymbol}");
        }

        /// <summary>
        /// Writes everything on each disconnect, including any display-name change EnsureWallet
        /// made when the player connected.
        /// </summary>
        private void OnPlayerDisconnected(BasePlayer player, string reason) => SaveData();

        // ── Console commands (RCON bridge) ───────────────────────────────────

        [ConsoleCommand("wardeneconomy.setbalance")]
        private void CmdSetBalance(ConsoleSystem.Arg arg)
        {
            // Only the server console or RCON passes this check. A call from a player's client
            // returns with no reply at all.
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 2) { arg.ReplyWith("Usage: wardeneconomy.setbalance <steamid> <amount>"); return; }
            if (!double.TryParse(arg.Args[1], out double newBal)) { arg.ReplyWith("ERROR invalid amount"); return; }
            string steamId = arg.Args[0];
            // With no name, an unknown id gets a placeholder wallet named by the id; it takes the
            // real name when that player next runs EnsureWallet. A known wallet keeps its name.
            EnsureWallet(steamId, null);
            var w = _data.Wallets[steamId];
            double prev = w.Balance;
            // Clamp example with MaxBalance 1000000: -50 becomes 0 and 2000000 becomes 1000000.
            // The log records the actual change, so going from 100 to 250 logs +150.
            w.Balance = Math.Max(0, Math.Min(newBal, _data.Config.MaxBalance));
            w.LastUpdated = Now();
            LogTx(steamId, w.DisplayName, "admin", null, null, w.Balance - prev, w.Balance, "Admin set balance");
            SaveData();
            NotifyPlayer(steamId, $"<color=#f5a623>Your balance was set to {w.Balance:F0} {_data.Config.CurrencySymbol}</color>");
            arg.ReplyWith($"OK balance={w.Balance}");
        }

        [ConsoleCommand("wardeneconomy.addbalance")]
        private void CmdAddBalance(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 2) { arg.ReplyWith("Usage: wardeneconomy.addbalance <steamid> <amount>"); return; }
            if (!double.TryParse(arg.Args[1], out double delta)) { arg.ReplyWith("ERROR invalid amount"); return; }
            string steamId = arg.Args[0];
            EnsureWallet(steamId, null);
            var w = _data.Wallets[steamId];
            double prev = w.Balance;
            // Example: a balance of 30 with a delta of -50 ends at 0, so actual is -30 even though
            // the note, chosen from the sign of delta, says deducted. LifetimeEarned grows only on
            // a positive actual change.
            w.Balance = Math.Max(0, Math.Min(w.Balance + delta, _data.Config.MaxBalance));
            double actual = w.Balance - prev;
            if (actual > 0) w.LifetimeEarned += actual;
            w.LastUpdated = Now();
            LogTx(steamId, w.DisplayName, "admin", null, null, actual, w.Balance, delta >= 0 ? "Admin added balance" : "Admin deducted balance");
            SaveData();
            // Uses the clamped change, so the player sees what really moved and not the requested
            // delta.
            NotifyPlayer(steamId, actual >= 0
                ? $"<color=#f5a623>+{actual:F0} {_data.Config.CurrencySymbol} added to your wallet. Balance: {w.Balance:F0}</color>"
                : $"<color=#f87171>{Math.Abs(actual):F0} {_data.Config.CurrencySymbol} deducted. Balance: {w.Balance:F0}</color>");
            arg.ReplyWith($"OK balance={w.Balance}");
        }

        [ConsoleCommand("wardeneconomy.setshop")]
        private void CmdSetShop(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardeneconomy.setshop <json>"); return; }
            try
            {
                // The JSON may arrive split across several console arguments, so they are joined
                // back into one string before parsing.
                string json = string.Join(" ", arg.Args);
                // Replaces the entire list, including each item's stock. JSON "null" gives an
                // empty shop. A parse error jumps to the catch and leaves the old list in place.
                // Purchase counts are keyed by item Id, so they carry over to a new item that
                // reuses an Id.
                _data.ShopItems = JsonConvert.DeserializeObject<List<ShopItem>>(json) ?? new List<ShopItem>();
                SaveData();
                Puts($"[WardenEconomy] Shop updated via RCON — {_data.ShopItems.Count} items.");
                arg.ReplyWith($"OK items={_data.ShopItems.Count}");
            }
            catch (Exception ex) { PrintError($"[WardenEconomy] setshop failed — {ex.Message}"); arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardeneconomy.setconfig")]
        private void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardeneconomy.setconfig <json>"); return; }
            try
            {
                string json = string.Join(" ", arg.Args);
                // Replaces the whole config. A JSON null falls back to all defaults.
                _data.Config = JsonConvert.DeserializeObject<EconomyConfig>(json) ?? new EconomyConfig();
                SaveData();
                // The timer is rebuilt so a new interval takes effect. The reward amount is read
                // on every tick anyway.
                _rewardTimer?.Destroy();
                StartRewardTimer();
                Puts($"[WardenEconomy] Config updated via RCON. Currency: {_data.Config.CurrencyName} | Reward: {_data.Config.PlaytimeRewardAmount} every {_data.Config.PlaytimeRewardIntervalMinutes}m");
                arg.ReplyWith("OK");
            }
            catch (Exception ex) { PrintError($"[WardenEconomy] setconfig failed — {ex.Message}"); arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardeneconomy.status")]
        private void CmdStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Returns a flat JSON summary so the admin tool can poll counts and feature flags.
            arg.ReplyWith(JsonConvert.SerializeObject(new {
                wallets      = _data.Wallets.Count,
                shopItems    = _data.ShopItems.Count,
                transactions = _data.Transactions.Count,
                currency     = _data.Config.CurrencyName,
                symbol       = _data.Config.CurrencySymbol,
                rewardInterval = _data.Config.PlaytimeRewardIntervalMinutes,
                sellingEnabled = _data.Config.EnableSelling,
                transfersEnabled = _data.Config.EnableTransfers,
            }));
        }

        [ConsoleCommand("wardeneconomy.getwallets")]
        private void CmdGetWallets(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            arg.ReplyWith(JsonConvert.SerializeObject(_data.Wallets.Values.ToList()));
        }

        [ConsoleCommand("wardeneconomy.gettransactions")]
        private void CmdGetTransactions(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            int limit = 200;
            string filterSteamId = null;
            if (arg.Args != null)
            {
                if (arg.Args.Length > 0) int.TryParse(arg.Args[0], out limit);
                if (arg.Args.Length > 1) filterSteamId = arg.Args[1];
            }
            // Filtering matches the id string exactly. Without a filter the live list is used, and
            // Skip plus ToList below produce a copy to serialize.
            var txs = filterSteamId != null
                ? _data.Transactions.Where(t => t.SteamId == filterSteamId).ToList()
                : _data.Transactions;
            // Returns the newest records, still in oldest-first order. With 5000 records and a
            // limit of 200, the first 4800 are skipped.
            int skip = Math.Max(0, txs.Count - limit);
            arg.ReplyWith(JsonConvert.SerializeObject(txs.Skip(skip).ToList()));
        }

        [ConsoleCommand("wardeneconomy.resetpurchases")]
        private void CmdResetPurchases(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // With no argument or with "all", every player's purchase counts are cleared.
            // Otherwise only the given id's counts go, and an unknown id still gets an OK reply.
            if (arg.Args == null || arg.Args.Length < 1 || arg.Args[0] == "all")
            {
                _data.PurchaseCounts.Clear(); SaveData(); arg.ReplyWith("OK reset=all"); return;
            }
            _data.PurchaseCounts.Remove(arg.Args[0]);
            SaveData();
            arg.ReplyWith($"OK reset={arg.Args[0]}");
        }

        [ConsoleCommand("wardeneconomy.wipewallet")]
        private void CmdWipeWallet(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardeneconomy.wipewallet <steamid|all>"); return; }
            if (arg.Args[0] == "all")
            {
                // Each wallet goes back to the state EnsureWallet gives a new one: the starting
                // balance, with that amount counted as earned. Purchase counts and the whole log
                // are cleared, and shop stock is left as it is.
                foreach (var w in _data.Wallets.Values) { w.Balance = _data.Config.StartingBalance; w.LifetimeEarned = _data.Config.StartingBalance; w.LifetimeSpent = 0; w.LastUpdated = Now(); }
                _data.PurchaseCounts.Clear();
                _data.Transactions.Clear();
                SaveData();
                arg.ReplyWith($"OK wiped={_data.Wallets.Count}");
                return;
            }
            string sid = arg.Args[0];
            // An unknown id first gets a new wallet, along with its own "Starting balance" log
            // entry. For a known id the transaction log is left untouched.
            EnsureWallet(sid, null);
            var wallet = _data.Wallets[sid];
            wallet.Balance = _data.Config.StartingBalance;
            wallet.LifetimeEarned = _data.Config.StartingBalance;
            wallet.LifetimeSpent = 0;
            wallet.LastUpdated = Now();
            _data.PurchaseCounts.Remove(sid);
            SaveData();
            arg.ReplyWith($"OK balance={wallet.Balance}");
        }

        [ConsoleCommand("wardeneconomy.topbalances")]
        private void CmdTopBalances(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            int limit = 10;
            if (arg.Args != null && arg.Args.Length > 0) int.TryParse(arg.Args[0], out limit);
            // Ordered by balance, highest first. OrderByDescending is stable, so wallets with
            // equal balances keep the dictionary's enumeration order.
            var top = _data.Wallets.Values.OrderByDescending(w => w.Balance).Take(limit).ToList();
            arg.ReplyWith(JsonConvert.SerializeObject(top));
        }

        // ── Chat commands ────────────────────────────────────────────────────

        [ChatCommand("balance")]
        private void ChatBalance(BasePlayer player, string cmd, string[] args)
        {
            EnsureWallet(player.UserIDString, player.displayName);
            var w = _data.Wallets[player.UserIDString];
            SendReply(player,
                $"<color=#f5a623>💰 {_data.Config.CurrencyName}: <b>{w.Balance:F0}</b> {_data.Config.CurrencySymbol}</color>\n" +
                $"<size=12><color=#aaa>Earned: {w.LifetimeEarned:F0}  ·  Spent: {w.LifetimeSpent:F0}</color></size>");
        }

        [ChatCommand("shop")]
        private void ChatShop(BasePlayer player, string cmd, string[] args)
        {
            EnsureWallet(player.UserIDString, player.displayName);
            // Disabled items are left out of both the category list and the item pages.
            var items = _data.ShopItems.Where(i => i.Enabled).ToList();
            if (items.Count == 0)
            {
                SendReply(player, "<color=#f5a623>The shop is currently empty.</color>");
                return;
            }

            // Optional category filter from args
            string filterCat = null;
            int page = 1;
            // A numeric argument sets the page, and any other argument replaces the category, so
            // only the last non-numeric one counts. "/shop tools 2" shows page 2 of tools.
            foreach (var arg in args)
            {
                if (int.TryParse(arg, out int pg)) page = Math.Max(1, pg);
                else filterCat = arg;
            }

            if (filterCat == null)
            {
                // Show category list
                var cats = items.Select(i => i.Category ?? "General").Distinct().OrderBy(c => c).ToList();
                string catList = string.Join("  ", cats.Select(c => $"<color=#fff>{c}</color>"));
                SendReply(player,
                    $"<color=#f5a623>🛒 SHOP  <size=12><color=#aaa>Balance: {_data.Wallets[player.UserIDString].Balance:F0} {_data.Config.CurrencySymbol}</color></size></color>\n" +
                    $"Categories: {catList}\n" +
                    "<size=11><color=#888>/shop <category>  ·  /buy <id> [qty]  ·  /sell <id> [qty]</color></size>");
                return;
            }

            // Show filtered category with pagination
            var filtered = items.Where(i => (i.Category ?? "General").ToLower() == filterCat.ToLower()).ToList();
            if (filtered.Count == 0)
            {
                SendReply(player, $"<color=#f87171>No items in category '{filterCat}'.</color>");
                return;
            }

            int pageSize = Math.Max(1, _data.Config.ShopPageSize);
            // Example: 19 items with a page size of 8 give 3 pages. A request for page 5 clamps to
            // 3 and skips 16 items, which shows items 17 to 19.
            int totalPages = (int)Math.Ceiling(filtered.Count / (double)pageSize);
            page = Math.Max(1, Math.Min(page, totalPages));
            var pageItems = filtered.Skip((page - 1) * pageSize).Take(pageSize).ToList();
            double bal = _data.Wallets[player.UserIDString].Balance;

            string header = $"<color=#f5a623>🛒 {filterCat}</color>  <size=12><color=#aaa>Bal:{bal:F0}{_data.Config.CurrencySymbol}  Pg {page}/{totalPages}</color></size>\n";

            // Compact single-line-per-item format
            var lines = pageItems.Select(item =>
            {
                string stock = item.Stock == -1 ? "∞" : item.Stock.ToString();
                string sell  = item.SellPrice > 0 && _data.Config.EnableSelling ? $" <color=#4ade80>sell:{item.SellPrice:F0}</color>" : "";
                // Marks an item whose single-unit price is above the player's current balance.
                string afford = bal >= item.Price ? "" : " <color=#f87171>✗</color>";
                return $"<color=#fff>[{item.Id}]</color> {item.Name} <color=#666>x{item.Amount}</color>  " +
                       $"<color=#f5a623>{item.Price:F0}{_data.Config.CurrencySymbol}</color>{sell}  " +
                       $"<size=11><color=#555>stk:{stock}</color></size>{afford}";
            });

            // The page hint is added only when there is more than one page.
            string footer = $"\n<size=11><color=#888>/buy <id> [qty]  /sell <id> [qty]{(totalPages > 1 ? "  /shop " + filterCat + " <page>" : "")}</color></size>";
            SendReply(player, header + string.Join("\n", lines) + footer);
        }

        [ChatCommand("buy")]
        private void ChatBuy(BasePlayer player, string cmd, string[] args)
        {
            if (args.Length == 0) { SendReply(player, "Usage: /buy <item_id> [quantity]"); return; }
            EnsureWallet(player.UserIDString, player.displayName);

            string itemId = args[0].ToLower();
            // A missing or non-numeric quantity becomes 1, and zero or a negative number is raised
            // to 1.
            int qty = args.Length > 1 && int.TryParse(args[1], out int q) ? Math.Max(1, q) : 1;

            var item = _data.ShopItems.Find(i => i.Id.ToLower() == itemId && i.Enabled);
            if (item == null) { SendReply(player, $"<color=#f87171>Item '{itemId}' not found. Use /shop to browse.</color>"); return; }
            // Stock is checked before the per-player cap, so an item that is short on stock is
            // refused whatever the cap says.
            if (item.Stock != -1 && item.Stock < qty) { SendReply(player, $"<color=#f87171>Only {item.Stock} in stock.</color>"); return; }

            // Per-player purchase cap check
            if (item.MaxPerPlayer != -1)
            {
                int bought = GetPurchaseCount(player.UserIDString, item.Id);
                // Example: a cap of 5 with 3 already bought and a request for 4 gives remaining 2.
                // Since 3 + 4 > 5, the purchase is refused with "2 more".
                int remaining = item.MaxPerPlayer - bought;
                if (remaining <= 0) { SendReply(player, $"<color=#f87171>You've reached the limit of {item.MaxPerPlayer} for this item.</color>"); return; }
                if (bought + qty > item.MaxPerPlayer) { SendReply(player, $"<color=#f87171>You can only buy {remaining} more of this item (limit: {item.MaxPerPlayer}).</color>"); return; }
            }

            double total = item.Price * qty;
            var wallet = _data.Wallets[player.UserIDString];
            if (wallet.Balance < total) { SendReply(player, $"<color=#f87171>Need {total:F0} {_data.Config.CurrencySymbol} but you have {wallet.Balance:F0}.</color>"); return; }

            // The game item is created before any money is taken, so a bad shortname costs the
            // player nothing. Its count is Amount times quantity, and it has skin 0.
            Item gameItem = ItemManager.CreateByName(item.ShortName, item.Amount * qty, 0UL);
            if (gameItem == null)
            {
                PrintError($"[WardenEconomy] /buy FAILED — invalid shortname '{item.ShortName}' for item '{item.Id}'. Fix the shortname in the shop.");
                SendReply(player, "<color=#f87171>Item delivery failed — invalid shortname. Contact an admin.</color>");
                return;
            }

            // Requires at least one free slot in either the main inventory or the belt.
            bool hasMainSpace  = player.inventory.containerMain.itemList.Count < player.inventory.containerMain.capacity;
            bool hasBeltSpace  = player.inventory.containerBelt.itemList.Count < player.inventory.containerBelt.capacity;
            if (!hasMainSpace && !hasBeltSpace)
            {
                // The created item is destroyed so it is not left without an owner when delivery
                // is refused.
                gameItem.Remove(0f);
                SendReply(player, "<color=#f87171>Your inventory is full. Make space and try again.</color>");
                return;
            }

            // All checks passed — deduct and deliver
            wallet.Balance -= total;
            wallet.LifetimeSpent += total;
            wallet.LastUpdated = Now();
            if (item.Stock != -1) item.Stock -= qty;
            IncrementPurchaseCount(player.UserIDString, item.Id, qty);
            player.GiveItem(gameItem, BaseEntity.GiveItemReason.PickedUp);

            // Logged as a negative amount, following the spent-is-negative rule in
            // TransactionRecord.
            LogTx(player.UserIDString, player.displayName, "purchase", item.Id, item.Name, -total, wallet.Balance, null);
            SaveData();

            Puts($"[WardenEconomy] PURCHASE: {player.displayName} bought {qty}x {item.Name} ({item.ShortName}) for {total} {_data.Config.CurrencySymbol}. New balance: {wallet.Balance}");
            SendReply(player, $"<color=#f5a623>✅ Bought {qty}x {item.Name} for {total:F0} {_data.Config.CurrencySymbol}. Balance: {wallet.Balance:F0}</color>");
        }

        [ChatCommand("sell")]
        private void ChatSell(BasePlayer player, string cmd, string[] args)
        {
            if (!_data.Config.EnableSelling) { SendReply(player, "<color=#f87171>Selling is currently disabled.</color>"); return; }
            if (args.Length == 0) { SendReply(player, "Usage: /sell <item_id> [quantity]"); return; }
            EnsureWallet(player.UserIDString, player.displayName);

            string itemId = args[0].ToLower();
            int qty = args.Length > 1 && int.TryParse(args[1], out int q) ? Math.Max(1, q) : 1;

            // Only enabled items with a positive sell price can be matched. Others give the same
            // "not found" reply.
            var item = _data.ShopItems.Find(i => i.Id.ToLower() == itemId && i.Enabled && i.SellPrice > 0);
            if (item == null) { SendReply(player, $"<color=#f87171>'{itemId}' not found or cannot be sold. Use /shop to browse.</color>"); return; }

            // Held as long because Amount times quantity can exceed int. For example, 1000 times
            // 3000000 is 3e9.
            long needed = (long)item.Amount * qty;
            long found = 0;
            var toRemove = new List<(Item, int)>();
            // Looks through main, belt and worn items in that order. This pass only plans the
            // removals, so nothing is taken if the player has too few.
            foreach (var inv in new[] { player.inventory.containerMain.itemList, player.inventory.containerBelt.itemList, player.inventory.containerWear.itemList })
            {
                foreach (var gi in inv)
                {
                    if (gi.info.shortname != item.ShortName) continue;
                    // Each stack gives at most what is still needed. Needing 250 from stacks of
                    // 200 and 100 takes all 200, then 50.
                    int take = (int)Math.Min(gi.amount, needed - found);
                    toRemove.Add((gi, take));
                    found += take;
                    if (found >= needed) break;
                }
                if (found >= needed) break;
            }
            if (found < needed) { SendReply(player, $"<color=#f87171>Need {needed}x {item.ShortName}, you have {found}.</color>"); return; }

            foreach (var (gi, take) in toRemove)
            {
                // A fully used stack is removed. A partly used one is reduced and marked dirty so
                // the change reaches the client.
                if (take >= gi.amount) gi.Remove(0f);
                else { gi.amount -= take; gi.MarkDirty(); }
            }

            double earned = item.SellPrice * qty;
            var wallet = _data.Wallets[player.UserIDString];
            // The balance is capped at MaxBalance, while LifetimeEarned adds the full amount
            // earned.
            wallet.Balance = Math.Min(wallet.Balance + earned, _data.Config.MaxBalance);
            wallet.LifetimeEarned += earned;
            wallet.LastUpdated = Now();

            LogTx(player.UserIDString, player.displayName, "sell", item.Id, item.Name, earned, wallet.Balance, null);
            SaveData();
            SendReply(player, $"<color=#4ade80>💰 Sold {qty}x {item.Name} for {earned:F0} {_data.Config.CurrencySymbol}. Balance: {wallet.Balance:F0}</color>");
        }

        [ChatCommand("transfer")]
        private void ChatTransfer(BasePlayer player, string cmd, string[] args)
        {
            if (!_data.Config.EnableTransfers) { SendReply(player, "<color=#f87171>Transfers are currently disabled.</color>"); return; }
            if (args.Length < 2) { SendReply(player, "Usage: /transfer <player_name_or_steamid> <amount>"); return; }
            EnsureWallet(player.UserIDString, player.displayName);

            // The NaN test is needed because double.TryParse accepts "NaN", and any comparison
            // with NaN, including the minimum check, is false.
            if (!double.TryParse(args[1], out double amount) || double.IsNaN(amount) || amount < _data.Config.TransferMinAmount)
            { SendReply(player, $"<color=#f87171>Minimum transfer is {_data.Config.TransferMinAmount:F0} {_data.Config.CurrencySymbol}.</color>"); return; }

            string targetName  = args[0];
            // The first online player whose name contains the text, ignoring case, or whose id
            // matches it exactly is chosen. If there is none, stored wallets are searched the same
            // way, which lets transfers reach offline players.
            var targetPlayer   = BasePlayer.activePlayerList.FirstOrDefault(p => p.displayName.ToLower().Contains(targetName.ToLower()) || p.UserIDString == targetName);
            string targetSteam = targetPlayer?.UserIDString;
            if (targetSteam == null)
                targetSteam = _data.Wallets.Values.FirstOrDefault(w => w.DisplayName.ToLower().Contains(targetName.ToLower()) || w.SteamId == targetName)?.SteamId;

            if (targetSteam == null) { SendReply(player, $"<color=#f87171>Player '{targetName}' not found.</color>"); return; }
            // Checked after name resolution, so a partial name that resolves to the sender is
            // refused too.
            if (targetSteam == player.UserIDString) { SendReply(player, "<color=#f87171>You can't transfer to yourself.</color>"); return; }

            var senderWallet = _data.Wallets[player.UserIDString];
            if (senderWallet.Balance < amount) { SendReply(player, $"<color=#f87171>Insufficient funds. You have {senderWallet.Balance:F0} {_data.Config.CurrencySymbol}.</color>"); return; }

            // For an online target this also refreshes the wallet name. An offline target found
            // through the wallet search already has a wallet, and the null name leaves it
            // unchanged.
            EnsureWallet(targetSteam, targetPlayer?.displayName);
            var receiverWallet = _data.Wallets[targetSteam];
            string receiverName = receiverWallet.DisplayName;

            senderWallet.Balance   -= amount;
            senderWallet.LifetimeSpent += amount;
            senderWallet.LastUpdated = Now();
            // The receiver's balance is capped at MaxBalance, and the sender pays the full amount.
            receiverWallet.Balance = Math.Min(receiverWallet.Balance + amount, _data.Config.MaxBalance);
            receiverWallet.LifetimeEarned += amount;
            receiverWallet.LastUpdated = Now();

            // One log entry for each side, with opposite signs and each side's own balance
            // afterwards.
            LogTx(player.UserIDString, player.displayName, "transfer_out", null, null, -amount, senderWallet.Balance, "Transfer to " + receiverName);
            LogTx(targetSteam, receiverName, "transfer_in", null, null, amount, receiverWallet.Balance, "Transfer from " + player.displayName);
            SaveData();

            SendReply(player, $"<color=#f5a623>💸 Sent {amount:F0} {_data.Config.CurrencySymbol} to {receiverName}. Balance: {senderWallet.Balance:F0}</color>");
            // Reaches the receiver only if they are online.
            NotifyPlayer(targetSteam, $"<color=#4ade80>💸 {player.displayName} sent you {amount:F0} {_data.Config.CurrencySymbol}. Balance: {receiverWallet.Balance:F0}</color>");
        }

        [ChatCommand("richlist")]
        private void ChatRichList(BasePlayer player, string cmd, string[] args)
        {
            var top = _data.Wallets.Values.OrderByDescending(w => w.Balance).Take(10).ToList();
            if (top.Count == 0) { SendReply(player, "No wallets yet."); return; }
            string msg = $"<color=#f5a623>🏆 Top {top.Count} Richest Players</color>\n";
            for (int i = 0; i < top.Count; i++)
                msg += $"<color=#888>#{i+1}</color> {top[i].DisplayName}  <color=#f5a623>{top[i].Balance:F0} {_data.Config.CurrencySymbol}</color>\n";
            SendReply(player, msg.TrimEnd());
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        private void EnsureWallet(string steamId, string displayName)
        {
            // A new wallet starts at StartingBalance, counted as earned, with a "reward" log
            // entry. For an existing wallet the name changes only when a non-null name differs, so
            // callers passing null never overwrite a real name.
            if (!_data.Wallets.ContainsKey(steamId))
            {
                _data.Wallets[steamId] = new PlayerWallet
                {
                    SteamId        = steamId,
                    DisplayName    = displayName ?? steamId,
                    Balance        = _data.Config.StartingBalance,
                    LifetimeEarned = _data.Config.StartingBalance,
                    LifetimeSpent  = 0,
                    LastUpdated    = Now()
                };
                LogTx(steamId, displayName ?? steamId, "reward", null, null, _data.Config.StartingBalance, _data.Config.StartingBalance, "Starting balance");
            }
            else if (displayName != null && _data.Wallets[steamId].DisplayName != displayName)
            {
                _data.Wallets[steamId].DisplayName = displayName;
            }
        }

        private void NotifyPlayer(string steamId, string message)
        {
            // Ids that do not parse as ulong are skipped silently, as are players not found by
            // FindByID.
            if (!ulong.TryParse(steamId, out ulong uid)) return;
            var p = BasePlayer.FindByID(uid);
            if (p != null) SendReply(p, message);
        }

        private void LogTx(string steamId, string name, string type, string itemId, string itemName, double amount, double balAfter, string note)
        {
            _data.Transactions.Add(new TransactionRecord {
                Id          = Guid.NewGuid().ToString("N").Substring(0, 12),
                SteamId     = steamId,
                PlayerName  = name ?? steamId,
                Type        = type,
                ItemId      = itemId,
                ItemName    = itemName,
                Amount      = amount,
                BalanceAfter= balAfter,
                Timestamp   = Now(),
                Note        = note
            });
            // Keeps only the newest 5000 records. After the 5001st add, the single oldest record
            // is removed.
            if (_data.Transactions.Count > 5000) _data.Transactions.RemoveRange(0, _data.Transactions.Count - 5000);
        }

        private int GetPurchaseCount(string steamId, string itemId)
        {
            // Returns 0 when the player or the item has no entry yet.
            if (!_data.PurchaseCounts.TryGetValue(steamId, out var counts)) return 0;
            return counts.TryGetValue(itemId, out int c) ? c : 0;
        }

        private void IncrementPurchaseCount(string steamId, string itemId, int qty)
        {
            if (!_data.PurchaseCounts.ContainsKey(steamId)) _data.PurchaseCounts[steamId] = new Dictionary<string, int>();
            var counts = _data.PurchaseCounts[steamId];
            // Adds to the existing count, creating the per-player map on first use.
            counts[itemId] = (counts.TryGetValue(itemId, out int c) ? c : 0) + qty;
        }

        private void StartRewardTimer()
        {
            // Converts minutes to seconds. 30 minutes gives 1800.
            int interval = _data.Config.PlaytimeRewardIntervalMinutes * 60;
            if (interval <= 0) { Puts("[WardenEconomy] Reward timer disabled (interval is 0)."); return; }
            Puts($"[WardenEconomy] Reward timer started — {_data.Config.PlaytimeRewardAmount} {_data.Config.CurrencySymbol} every {_data.Config.PlaytimeRewardIntervalMinutes}m.");
            // On each tick every active player is paid, a wallet is created if needed, and each
            // payment is logged. The data is saved once per tick.
            _rewardTimer = timer.Every(interval, () =>
            {
                int rewarded = 0;
                foreach (var player in BasePlayer.activePlayerList)
                {
                    EnsureWallet(player.UserIDString, player.displayName);
                    var w = _data.Wallets[player.UserIDString];
                    // Read on every tick, so a new reward amount applies without restarting the
                    // timer.
                    double amt = _data.Config.PlaytimeRewardAmount;
                    w.Balance = Math.Min(w.Balance + amt, _data.Config.MaxBalance);
                    w.LifetimeEarned += amt;
                    w.LastUpdated = Now();
                    LogTx(player.UserIDString, player.displayName, "reward", null, null, amt, w.Balance, "Playtime reward");
                    if (_data.Config.AnnounceRewards)
                        SendReply(player, $"<color=#f5a623>+{amt:F0} {_data.Config.CurrencySymbol} playtime reward! Balance: {w.Balance:F0}</color>");
                    rewarded++;
                }
                if (rewarded > 0) Puts($"[WardenEconomy] Playtime rewards paid to {rewarded} player(s).");
                SaveData();
            });
        }

        /// <summary>
        /// Unix seconds in UTC. Used for every LastUpdated and Timestamp value.
        /// </summary>
        private long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // ── API hooks (called by other plugins) ──────────────────────────────

        [HookMethod("API_GetBalance")]
        public double API_GetBalance(string steamId)
        {
            // Returns -1 for an unknown id so callers can tell it apart from a zero balance. No
            // wallet is created.
            if (!_data.Wallets.TryGetValue(steamId, out var w)) return -1;
            return w.Balance;
        }

        [HookMethod("API_TryDeduct")]
        public bool API_TryDeduct(string steamId, double amount, string reason)
        {
            // Returns false for an unknown id or when funds are short. Otherwise it deducts, logs
            // the change as "admin" with the reason as the note, saves, and returns true.
            if (!_data.Wallets.TryGetValue(steamId, out var w)) return false;
            if (w.Balance < amount) return false;
            w.Balance -= amount;
            w.LifetimeSpent += amount;
            w.LastUpdated = Now();
            LogTx(steamId, w.DisplayName, "admin", null, null, -amount, w.Balance, reason ?? "API deduct");
            SaveData();
            Puts($"[WardenEconomy] API_TryDeduct: -{amount} from {w.DisplayName} for '{reason}'. Balance: {w.Balance}");
            return true;
        }

        [HookMethod("API_GetCurrencySymbol")]
        public string API_GetCurrencySymbol() => _data.Config.CurrencySymbol;

        [HookMethod("API_GetCurrencyName")]
        public string API_GetCurrencyName() => _data.Config.CurrencyName;

        // ── Data persistence ─────────────────────────────────────────────────

        private void LoadData()
        {
            try
            {
                // A null result, as when ReadObject finds nothing to read, is replaced with fresh
                // empty data.
                _data = Interface.Oxide.DataFileSystem.ReadObject<EconomyData>("WardenEconomy") ?? new EconomyData();
            }
            catch (Exception ex)
            {
                PrintError($"[WardenEconomy] LoadData exception — {ex.Message}");
                _data = new EconomyData();
                // Set only when the read throws. It then stops every later SaveData call for the
                // rest of the session.
                _dataUnreadable = true;
            }
        }

        private void SaveData()
        {
            // This guard covers every save path, including unload, disconnects, commands and
            // reward ticks.
            if (_dataUnreadable) return;
            try   { Interface.Oxide.DataFileSystem.WriteObject("WardenEconomy", _data); }
            catch (Exception ex) { PrintError($"[WardenEconomy] SaveData exception — {ex.Message}"); }
        }
    }
}
