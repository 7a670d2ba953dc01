/*
 * Keeps player wallets, shop items, economy settings, a transaction log and per-player purchase
 * counters as one EconomyData object in the "WardenEconomy" data file. EnsureWallet creates
 * wallets with the configured starting balance and records that grant as a "reward" transaction.
 * Of the methods here, only TryDeduct lowers a balance, and it saves at once. EnsureWallet, LogTx
 * and IncrementPurchaseCount change memory only and need a later Save to persist. Wallets and
 * purchase counters are keyed by the Steam ID string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WardenCore
{
    public class EconomyModule
    {
        public EconomyData Data => _data;
        private EconomyData _data;

        public EconomyModule()
        {
            Load();
        }

        public void Load()
        {
            // If the file cannot be read, defaults are used and SafeWrite skips this file name, so
            // the unreadable data stays on disk.
            _data = WardenCoreExtension.SafeRead<EconomyData>("WardenEconomy") ?? new EconomyData();
        }

        public void Save()
        {
            WardenCoreExtension.SafeWrite("WardenEconomy", _data);
        }

        public void EnsureWallet(string steamId, string displayName)
        {
            // A new wallet gets StartingBalance as both Balance and LifetimeEarned, so lifetime
            // earnings include the opening grant. A null display name falls back to the Steam ID.
            if (!_data.Wallets.ContainsKey(steamId))
            {
                _data.Wallets[steamId] = new PlayerWallet
                {
                    SteamId     = steamId,
                    DisplayName = displayName ?? steamId,
                    Balance     = _data.Config.StartingBalance,
                    LifetimeEarned = _data.Config.StartingBalance,
                    LastUpdated = WardenCoreExtension.Now(),
                };
                LogTx(steamId, displayName ?? steamId, "reward",
                    null, null, _data.Config.StartingBalance,
                    _data.Config.StartingBalance, "Starting balance");
            }
            else if (displayName != null && _data.Wallets[steamId].DisplayName != displayName)
            {
                // Only a non-null name that differs is taken, so calling with null never wipes a
                // stored name.
                _data.Wallets[steamId].DisplayName = displayName;
            }
        }

        // Wallet balance, or -1 if no wallet exists.
        public double GetBalance(string steamId)
        {
            // -1 marks a missing wallet, which lets callers tell it apart from a real balance of
            // 0.
            return _data.Wallets.TryGetValue(steamId, out var w) ? w.Balance : -1;
        }

        /// <summary>Deduct <paramref name="amount"/> from steamId's wallet.
        ///          Returns false if wallet missing or insufficient.</summary>
        public bool TryDeduct(string steamId, double amount, string reason)
        {
            if (!_data.Wallets.TryGetValue(steamId, out var p)) return false;
            // An exact match is allowed: a balance of 50 and an amount of 50 leaves 0. An amount
            // of 50.01 is refused and nothing changes.
            if (p.Balance < amount) return false;
            p.Balance -= amount;
            p.LifetimeSpent += amount;
            p.LastUpdated = WardenCoreExtension.Now();
            // The transaction stores the amount as negative, along with the balance after the
            // deduction (for the case above, -50 and 0). A null reason is recorded as "API
            // deduct".
            LogTx(steamId, p.DisplayName, "admin",
                null, null, -amount, p.Balance, reason ?? "API deduct");
            Save();
            return true;
        }

        /// <summary>Currency symbol — printable ASCII only. Falls back
        /// to the currency name (or "SC") if the symbol is missing or holds other characters.</summary>
        public string GetCurrencySymbol()
        {
            string s = _data.Config.CurrencySymbol;
            // An empty or whitespace-only symbol falls back to "SC".
            if (string.IsNullOrWhiteSpace(s)) return "SC";
            // Any character outside printable ASCII 32–126 rejects the whole symbol. "SC" passes,
            // but a symbol containing "€" makes the method return CurrencyName, or "SC" if that is
            // blank too.
            foreach (char ch in s)
                if (ch < 32 || ch > 126)
                    return string.IsNullOrWhiteSpace(_data.Config.CurrencyName) ? "SC" : _data.Config.CurrencyName;
            return s;
        }

        /// <summary>Currency name — e.g. "Scrap Coin".</summary>
        public string GetCurrencyName()
        {
            // Returns the configured name as it is, without the blank check GetCurrencySymbol
            // applies, so it may be empty.
            return _data.Config.CurrencyName;
        }

        public void LogTx(string steamId, string name, string type,
                          string itemId, string itemName,
                          double amount, double balAfter, string note)
        {
            // Id is the first 12 hex digits of a new GUID, and a null name falls back to the Steam
            // ID. Amount is signed; TryDeduct logs deductions as negative values.
            _data.Transactions.Add(new TransactionRecord
            {
                Id          = Guid.NewGuid().ToString("N").Substring(0, 12),
                SteamId     = steamId,
                PlayerName  = name ?? steamId,
                Type        = type,
                ItemId      = itemId,
                ItemName    = itemName,
                Amount      = amount,
                BalanceAfter = balAfter,
                Timestamp   = WardenCoreExtension.Now(),
                Note        = note
            });

            // Keep log to 5000 entries
            if (_data.Transactions.Count > 5000)
                _data.Transactions.RemoveRange(0, _data.Transactions.Count - 5000);
        }

        // ----------------------------------------------------------
        // SHOP HELPERS
        // ----------------------------------------------------------

        /// <summary>Returns how many times <paramref name="steamId"/> has purchased <paramref name="itemId"/>.</summary>
        public int GetPurchaseCount(string steamId, string itemId)
        {
            // A player with no counters and an item never bought both give 0.
            if (!_data.PurchaseCounts.TryGetValue(steamId, out var counts)) return 0;
            return counts.TryGetValue(itemId, out int c) ? c : 0;
        }

        /// <summary>Increments the per-player purchase counter by <paramref name="qty"/>.</summary>
        public void IncrementPurchaseCount(string steamId, string itemId, int qty)
        {
            // The inner dictionary is created on the player's first purchase. qty is added to the
            // stored count, so buying 2 and then 3 gives 5.
            if (!_data.PurchaseCounts.ContainsKey(steamId))
                _data.PurchaseCounts[steamId] = new Dictionary<string, int>();
            var counts = _data.PurchaseCounts[steamId];
            counts[itemId] = (counts.TryGetValue(itemId, out int cur) ? cur : 0) + qty;
        }

        // ----------------------------------------------------------
        // DATA MODELS
        // ----------------------------------------------------------

        public class PlayerWallet
        {
            public string SteamId;
            public string DisplayName;
            public double Balance;
            public double LifetimeEarned;
            public double LifetimeSpent;
            /// <summary>
            /// Unix seconds, set when the wallet is created and on each successful TryDeduct.
            /// </summary>
            public long   LastUpdated;
        }

        public class ShopItem
        {
            public string Id;
            public string Name;
            public string Category;
            public string ShortName;
            public int    Amount;
            public double Price;
            public double SellPrice;
            public bool   Enabled;
            public string Description;
            public int    Stock;
            public int    MaxPerPlayer;
        }

        public class EconomyConfig
        {
            public bool   AnnounceRewards            = false;
            public string CurrencyName               = "Scrap Coin";
            public string CurrencySymbol             = "SC";
            public double StartingBalance            = 100;
            public double PlaytimeRewardAmount       = 10;
            public int    PlaytimeRewardIntervalMinutes = 30;
            public bool   EnableSelling              = true;
            public bool   EnableTransfers            = true;
            public double TransferMinAmount          = 1;
            public double MaxBalance                 = 1000000;
            public int    ShopPageSize               = 8;
        }

        public class TransactionRecord
        {
            public string Id;
            public string SteamId;
            public string PlayerName;
            public string Type;           // e.g. reward/admin
            public string ItemId;
            public string ItemName;
            public double Amount;
            public double BalanceAfter;
            public long   Timestamp;
            public string Note;
        }

        public class EconomyData
        {
            public Dictionary<string, PlayerWallet> Wallets       = new Dictionary<string, PlayerWallet>();
            public List<ShopItem>                   ShopItems     = new List<ShopItem>();
            public EconomyConfig                    Config        = new EconomyConfig();
            public List<TransactionRecord>          Transactions  = new List<TransactionRecord>();
            /// <summary>
            /// The outer key is the Steam ID, the inner key the item id, and the value the total
            /// quantity bought.
            /// </summary>
            public Dictionary<string, Dictionary<string, int>> PurchaseCounts = new Dictionary<string, Dictionary<string, int>>();
        }
    }
}
