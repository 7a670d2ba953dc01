/*
 * Holds guard settings and raid windows, persisted together as WardenGuard, and decides from those
 * windows whether raiding is open right now. It also keeps an in-memory ban cache that outside
 * code fills through UpdateBanCache or flags as stale through MarkCacheFetchFailed. The ban cache
 * and its fetch state are not part of GuardData, so Save does not write them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WardenCore
{
    public class GuardModule
    {
        public class GuardConfig
        {
            // Master switches
            public bool EnableStructureProtection = false;
            public bool ProtectWhileOwnerOffline = false;
            public bool EnableRaidHours = false;
            public bool DisableDecay = false;

            // Structure damage protection
            public bool AllowSelfDamage = true;
            public bool AllowTeamDamage = true;
            public bool AllowClanDamage = true;
            public bool AllowAuthedDamage = true;
            public bool AllowExplosiveDamage = true;

            // Raid hours
            public string Timezone = "UTC";
            public bool BlockOutsideRaidHours = true;
            public string BlockedMessage = "Raiding is not allowed outside raid hours.";
            public bool NotifyOnBlock = true;

            // Network bans
            public bool EnableNetworkBans = true;
            public string AuthApiUrl = "https://auth.bansync.example";
            public string LicenceToken = "";
            public int BanCacheRefreshMins = 5;
            public int BanGraceHours = 2;
        }

        public class BanEntry
        {
            public string SteamId, Reason, BannedBy;
        }

        public class RaidWindow
        {
            /// <summary>
            /// The first 8 of the 32 hex digits of a new GUID, giving each window a short id.
            /// </summary>
            public string Id = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name = "Raid Window";
            public bool Enabled = true;
            /// <summary>
            /// Compared against System.DayOfWeek cast to int, so 0 is Sunday and 6 is Saturday.
            /// </summary>
            public int DayOfWeek = -1; // -1 all
            public int StartHour = 18, EndHour = 22;
            public int StartMinute, EndMinute;
        }

        public class GuardData
        {
            public GuardConfig Config = new GuardConfig();
            public List<RaidWindow> RaidWindows = new List<RaidWindow>();
        }

        private GuardData _data;
        public GuardData Data => _data;
        public Dictionary<string, BanEntry> BanCache { get; private set; } = new Dictionary<string, BanEntry>();
        public DateTime CacheLastFetched { get; private set; } = DateTime.MinValue;
        /// <summary>
        /// False until the first UpdateBanCache.
        /// </summary>
        public bool CacheValid { get; private set; }

        public GuardModule() { Load(); }

        public void Load() => _data = WardenCoreExtension.SafeRead<GuardData>("WardenGuard") ?? new GuardData();
        public void Save() => WardenCoreExtension.SafeWrite("WardenGuard", _data);

        public bool IsRaidWindowOpen()
        {
            // With no windows the answer is always closed.
            if (_data.RaidWindows.Count == 0) return false;
            // Times are compared in UTC.
            var now = DateTime.UtcNow;
            int dow = (int)now.DayOfWeek;
            int minOfDay = now.Hour * 60 + now.Minute;
            foreach (var w in _data.RaidWindows.Where(w => w.Enabled))
            {
                if (w.DayOfWeek != -1 && w.DayOfWeek != dow) continue;
                int s = w.StartHour * 60 + w.StartMinute;
                int e = w.EndHour * 60 + w.EndMinute;
                // An end before the start means the window crosses midnight. Example: 22:00 to
                // 02:00 gives s 1320 and e 120; at 01:30, minOfDay is 90 < 120, so the window is
                // open. The part after midnight is checked against the new day's DayOfWeek.
                if (e < s)
                {
                    if (minOfDay >= s || minOfDay < e) return true;
                }
                else if (minOfDay >= s && minOfDay < e) return true;
            }
            return false;
        }

        public void UpdateBanCache(Dictionary<string, BanEntry> newCache)
        {
            // Replaces the whole dictionary reference rather than merging into it.
            BanCache = newCache;
            CacheLastFetched = DateTime.UtcNow;
            CacheValid = true;
        }

        /// <summary>
        /// Leaves the last cache and CacheLastFetched in place; only the flag changes.
        /// </summary>
        public void MarkCacheFetchFailed() => CacheValid = false;
    }
}
