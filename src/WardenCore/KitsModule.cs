/*
 * Stores kit definitions, per-player claim history and kit settings as one KitsData object in the
 * "WardenKits" data file. For each Steam ID, claim history keeps the last claim time in Unix
 * seconds and a claim count, both per kit id. GetCount and GetLast read these values and return 0
 * for a kit never claimed, and GetCooldownDisplay turns them into a status string. EnsureRecord
 * only changes memory, so a later Save is needed to persist new records.
 */
using System;
using System.Collections.Generic;

namespace WardenCore
{
    public class KitsModule
    {
        public KitsData Data => _data;
        private KitsData _data;

        public KitsModule()
        {
            Load();
        }

        public void Load()
        {
            // On a read failure defaults are used and SafeWrite skips this file name, so the
            // unreadable file is kept.
            _data = WardenCoreExtension.SafeRead<KitsData>("WardenKits") ?? new KitsData();
        }

        public void Save()
        {
            WardenCoreExtension.SafeWrite("WardenKits", _data);
        }

        public void EnsureRecord(string steamId, string displayName)
        {
            // A non-null display name always overwrites the stored one; null leaves it unchanged.
            if (!_data.Players.ContainsKey(steamId))
                _data.Players[steamId] = new PlayerKitRecord { SteamId = steamId, DisplayName = displayName ?? steamId };
            else if (displayName != null) _data.Players[steamId].DisplayName = displayName;
        }

        public int GetCount(PlayerKitRecord r, string id)
            => r.ClaimCounts.TryGetValue(id, out int c) ? c : 0;

        /// <summary>
        /// 0 also means "never claimed", which GetCooldownDisplay shows as "Ready".
        /// </summary>
        public long GetLast(PlayerKitRecord r, string id)
            => r.LastClaimed.TryGetValue(id, out long t) ? t : 0;

        // ----------------------------------------------------------
        // MODELS
        // ----------------------------------------------------------

        public enum KitType { starter, cooldown, daily, vip }

        public class KitItem
        {
            public string ShortName;
            public ulong  SkinId;
            public int    Amount    = 1;
            public string Container = "main";
            public int    Condition = -1;
        }

        public class Kit
        {
            public string   Id;
            public string   Name;
            public string   Description;
            public KitType  Type           = KitType.cooldown;
            public string   Permission;
            /// <summary>
            /// GetCooldownDisplay ignores this for daily kits, which always use 86400 seconds, and
            /// for starter kits.
            /// </summary>
            public int      CooldownSeconds = 3600;
            public int      MaxClaims       = -1;
            public bool     AutoGiveOnSpawn = false;
            public bool     RequiresEconomy = false;
            public double   Price           = 0;
            public bool     Enabled         = true;
            public string   Image           = "";
            public int      SortOrder       = 0;
            public List<KitItem> Items       = new List<KitItem>();
        }

        public class PlayerKitRecord
        {
            public string SteamId;
            public string DisplayName;
            /// <summary>
            /// Both maps are keyed by kit id.
            /// </summary>
            public Dictionary<string, long> LastClaimed = new Dictionary<string, long>();
            public Dictionary<string, int>  ClaimCounts = new Dictionary<string, int>();
            public bool   HasSpawned;
        }

        public class KitsConfig
        {
            public bool   AnnounceClaims           = false;
            public bool   AllowClaimOnCooldown     = false;
            public string AnnouncementColour       = "#f5a623";
            public bool   ShowCooldownInList       = true;
            public bool   DropItemsIfInventoryFull = true;
            public string EconomyPlugin            = "WardenEconomy";
        }

        public class KitsData
        {
            public List<Kit>                   Kits    = new List<Kit>();
            public Dictionary<string, PlayerKitRecord> Players = new Dictionary<string, PlayerKitRecord>();
            public KitsConfig Config = new KitsConfig();
        }

        /// <summary>Human display for a kit's cooldown (or "Once per wipe" for single-claim starters).</summary>
        public string GetCooldownDisplay(PlayerKitRecord rec, Kit kit)
        {
            // Starter kits report only whether MaxClaims is 1. The player's claim count is not
            // checked, so a starter kit already claimed still shows "Once per wipe".
            if (kit.Type == KitType.starter) return kit.MaxClaims == 1 ? "Once per wipe" : "Limited";
            // A cooldown of zero or less shows "None".
            int cd = kit.Type == KitType.daily ? 86400 : kit.CooldownSeconds;
            if (cd <= 0) return "None";
            long last = GetLast(rec, kit.Id);
            if (last == 0) return "Ready";
            // Example: a cooldown of 3600 with the last claim 1000 seconds ago leaves 2600, shown
            // as "43m 20s". Once the full cooldown has passed, left is 0 or less and the kit shows
            // "Ready". rec must not be null, since GetLast reads its dictionaries.
            long left = cd - (WardenCoreExtension.Now() - last);
            return left > 0 ? WardenCoreExtension.FormatTime(left) : "Ready";
        }
    }
}
