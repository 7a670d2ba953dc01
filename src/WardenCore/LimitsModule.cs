/*
 * Holds entity-limit and inactivity-decay settings, per-player overrides, last-seen times and
 * abandoned-base records, each stored in its own data file. The constructor loads the four stores
 * independently, so one that reads as null falls back to defaults without affecting the others.
 * Save writes all four together. RecordSeen and DaysInactive share the last-seen map, storing and
 * comparing UTC ticks. Nothing here saves by itself; callers must call Save after changes.
 */
using System;
using System.Collections.Generic;

namespace WardenCore
{
    public class LimitsModule
    {
        public class EntityLimitConfig
        {
            public bool Enabled = true, HardBlock = true, SoftDecay = true;
            public float SoftDecayMultiplier = 5.0f;
            public int SoloBuildingBlocks = 1500, SoloDeployables = 300;
            public int SoloStorage = 80, SoloTurrets = 10, SoloVehicles = 3;
            public float TeamMemberMultiplier = 0.70f, ClanMemberMultiplier = 0.60f;
            public float WarnAtFraction = 0.85f;
        }

        public class DecayTier
        {
            public int DaysInactive = 7;
            public float DecayMultiplier = 2.0f;
            public bool AnnounceToPlayer = true;
            public string StateLabel = "Inactive";
        }

        public class InactivityDecayConfig
        {
            public bool Enabled = true;
            public int CheckIntervalMinutes = 60;
            public bool ApplyToSolo = true;
            public int ActivePlaytimeWeeklySecs = 3600;
            public int AbandonAfterDays = 30, DemolishAfterAbandonDays = 7;
            public bool WarnOnLogin = true;
            /// <summary>
            /// By default Json.NET would add the file's tiers to this default list. Replace makes a
            /// saved list take the place of the four defaults entirely.
            /// </summary>
            [Newtonsoft.Json.JsonProperty(ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace)]
            public List<DecayTier> Tiers = new List<DecayTier>
            {
                new DecayTier { DaysInactive = 3,  DecayMultiplier = 1.0f, AnnounceToPlayer = true,  StateLabel = "Warning"  },
                new DecayTier { DaysInactive = 7,  DecayMultiplier = 2.0f, AnnounceToPlayer = false, StateLabel = "Decaying"  },
                new DecayTier { DaysInactive = 14, DecayMultiplier = 5.0f, AnnounceToPlayer = false, StateLabel = "Abandoned" },
                new DecayTier { DaysInactive = 21, DecayMultiplier = 10.0f,AnnounceToPlayer = false, StateLabel = "Critical"  },
            };
        }

        public class LimitsConfiguration
        {
            public EntityLimitConfig EntityLimits = new EntityLimitConfig();
            public InactivityDecayConfig InactivityDecay = new InactivityDecayConfig();
            public string ExemptPermission = "wardenlimits.exempt";
            public string AdminPermission = "wardenlimits.admin";
        }

        public class PlayerOverride
        {
            public bool Exempt = false;
            public string SteamId = "";
            /// <summary>
            /// Every limit starts at -1, and DecayMultiplier starts at -1f.
            /// </summary>
            public int BuildingBlocks = -1, Deployables = -1, Storage = -1, Turrets = -1, Vehicles = -1;
            public float DecayMultiplier = -1f;
            public string Notes = "", SetBy = "", SetAt = "";
        }

        public class AbandonedBase
        {
            public ulong TcNetId;
            public string OwnerSteamId = "", OwnerName = "", Position = "";
            public double DaysInactive;
            public int BlockCount;
            public string State = "Warning", MarkedAt = "", DemolishAt = "";
            public bool Exempt;
        }

        private LimitsConfiguration _cfg;
        public LimitsConfiguration Config => _cfg;
        private Dictionary<string, PlayerOverride> _overrides = new Dictionary<string, PlayerOverride>();
        public Dictionary<string, PlayerOverride> Overrides => _overrides;
        /// <summary>
        /// Values are DateTime.Ticks in UTC, written by RecordSeen.
        /// </summary>
        private Dictionary<string, long> _lastSeen = new Dictionary<string, long>();
        public Dictionary<string, long> LastSeen => _lastSeen;
        /// <summary>
        /// Keyed by ulong; Json.NET writes dictionary keys as strings and parses them back into
        /// ulong on load.
        /// </summary>
        private Dictionary<ulong, AbandonedBase> _abandoned = new Dictionary<ulong, AbandonedBase>();
        public Dictionary<ulong, AbandonedBase> Abandoned => _abandoned;

        public LimitsModule()
        {
            // Each store falls back to a fresh default on its own.
            _cfg = WardenCoreExtension.SafeRead<LimitsConfiguration>("WardenLimits_config") ?? new LimitsConfiguration();
            _overrides = WardenCoreExtension.SafeRead<Dictionary<string, PlayerOverride>>("WardenLimits_overrides") ?? new Dictionary<string, PlayerOverride>();
            _lastSeen = WardenCoreExtension.SafeRead<Dictionary<string, long>>("WardenLimits_lastseen") ?? new Dictionary<string, long>();
            _abandoned = WardenCoreExtension.SafeRead<Dictionary<ulong, AbandonedBase>>("WardenLimits_abandoned") ?? new Dictionary<ulong, AbandonedBase>();
        }

        public void Save()
        {
            WardenCoreExtension.SafeWrite("WardenLimits_config", _cfg);
            WardenCoreExtension.SafeWrite("WardenLimits_overrides", _overrides);
            WardenCoreExtension.SafeWrite("WardenLimits_lastseen", _lastSeen);
            WardenCoreExtension.SafeWrite("WardenLimits_abandoned", _abandoned);
        }

        /// <summary>
        /// Overwrites any earlier time for the player; it persists only once Save runs.
        /// </summary>
        public void RecordSeen(string steamId) => _lastSeen[steamId] = DateTime.UtcNow.Ticks;

        public double DaysInactive(string steamId)
        {
            // A player never seen reads as double.MaxValue, which is larger than any tier's
            // DaysInactive.
            if (!_lastSeen.TryGetValue(steamId, out var ticks)) return double.MaxValue;
            // Example: last seen 10 days and 6 hours ago gives 10.25.
            return (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalDays;
        }

        public PlayerOverride GetOrCreateOverride(string steamId)
        {
            // Creates and stores a blank override keyed by steamId, so repeated calls return the
            // same object. It is not persisted until Save.
            if (!_overrides.TryGetValue(steamId, out var o))
            {
                o = new PlayerOverride { SteamId = steamId };
                _overrides[steamId] = o;
            }
            return o;
        }
    }
}
