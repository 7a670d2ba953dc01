/*
 * Records which groups each player belongs to, with an expiry per membership, and works out which
 * of them are active now. The data loads from "WardenGate" and is written back only through Save.
 * GetActiveGroups joins a player's map of group ID to expiry with the Groups list and filters it
 * by time and by each group's Enabled flag.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace WardenCore
{
    public class GateModule
    {
        public GateData Data => _data;
        private GateData _data = null!;

        public GateModule() { Load(); }

        public void Load()
        {
            _data = WardenCoreExtension.SafeRead<GateData>("WardenGate") ?? new();
        }

        public void Save() => WardenCoreExtension.SafeWrite("WardenGate", _data);

        /// <summary>
        /// Returns an empty list for an unknown player. Expiry values are compared with
        /// WardenCoreExtension.Now; 0 means permanent.
        /// </summary>
        public List<GateGroup> GetActiveGroups(string steamId)
        {
            // Example with now = 1000 and entries {vip:0, mod:900, pro:1500}: vip (permanent) and
            // pro stay, and mod drops out because 900 is already past.
            if (!_data.Players.TryGetValue(steamId, out var pd)) return new();
            long now = WardenCoreExtension.Now();
            // Expired and disabled groups, and IDs missing from Groups, are filtered out; highest
            // Priority comes first.
            return pd.Groups
                .Where(kv => kv.Value == 0 || now <= kv.Value) // 0 = permanent
                .Select(kv => _data.Groups.FirstOrDefault(g => g.Id == kv.Key))
                .Where(g => g != null && g.Enabled)
                .OrderByDescending(g => g!.Priority)
                .ToList()!;
        }

        public class GateGroup
        {
            public string Id;
            public string Name;
            public string Description    = "";
            public bool   Enabled        = true;
            public string OxideGroup;
            public string Colour         = "#f5a623";
            public string BadgePrefix    = "";
            public int    Priority       = 0;
            public bool   AutoExpire     = false;
            /// <summary>
            /// 2592000 is 30 × 86,400, so it is a count of seconds.
            /// </summary>
            public long   DefaultDuration= 2592000; // 30 days
        }

        public class PlayerGroupData
        {
            public string SteamId;
            public string DisplayName;
            /// <summary>
            /// Keys are GateGroup Ids. A key with no matching group is kept here but skipped by
            /// GetActiveGroups.
            /// </summary>
            public Dictionary<string, long> Groups = new();
        }

        public class GateConfig
        {
            public bool AnnounceAssignment   = true;
            public bool AnnounceExpiry       = true;
            public bool ShowGroupOnJoin      = true;
        }

        public class GateData
        {
            /// <summary>
            /// Lookups use the first group with a matching Id, so a later duplicate Id is never
            /// returned.
            /// </summary>
            public List<GateGroup>                    Groups  = new();
            /// <summary>
            /// Keyed by the exact steamId string callers pass, with no normalising.
            /// </summary>
            public Dictionary<string, PlayerGroupData> Players = new();
            public GateConfig                         Config  = new();
        }
    }
}
