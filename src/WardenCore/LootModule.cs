/*
 * Stores custom loot profiles for containers in the "WardenLoot" data file and finds which profile
 * applies to a container prefab and skin. Load reads the data and then rebuilds an index that
 * groups enabled profiles by lowercased container prefab. FindProfile reads only that index, so
 * edits to Data.Profiles are invisible to lookups until RebuildCache runs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace WardenCore
{
    public class LootModule
    {
        public LootData Data => _data;
        private LootData _data = null!;
        private Dictionary<string, List<LootProfile>> _profileCache = new();

        public LootModule() { Load(); }

        public void Load()
        {
            _data = WardenCoreExtension.SafeRead<LootData>("WardenLoot") ?? new();
            RebuildCache();
        }

        public void Save() => WardenCoreExtension.SafeWrite("WardenLoot", _data);

        public void RebuildCache()
        {
            _profileCache.Clear();
            // Profiles that are disabled or have an empty ContainerPrefab are left out; profiles
            // sharing one prefab end up in one list in their original order.
            foreach (var p in _data.Profiles.Where(p => p.Enabled && !string.IsNullOrEmpty(p.ContainerPrefab)))
            {
                string key = p.ContainerPrefab.ToLower();
                if (!_profileCache.ContainsKey(key))
                    _profileCache[key] = new List<LootProfile>();
                _profileCache[key].Add(p);
            }
        }

        public LootProfile? FindProfile(string prefabName, string skinId)
        {
            // find by prefab + optional skin
            foreach (var kv in _profileCache)
            {
                // Matching is by substring, so a key such as "crate_normal" matches any prefab
                // name containing it, and the first matching key in dictionary order wins.
                if (!prefabName.Contains(kv.Key)) continue;
                // Within a group, a profile with an empty ContainerSkin matches every skin, so it
                // shadows any skin-specific profile listed after it.
                foreach (var profile in kv.Value)
                    if (string.IsNullOrEmpty(profile.ContainerSkin) || profile.ContainerSkin == skinId)
                        return profile;
            }
            return null;
        }

        public class LootItem
        {
            public string ShortName;
            public ulong  SkinId      = 0;
            public int    MinAmount   = 1;
            public int    MaxAmount   = 1;
            public float  Chance      = 1f;   // 0.0 - 1.0
        }

        public class LootProfile
        {
            public string          Id              = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string          Name            = "Custom Loot Profile";
            public bool            Enabled         = true;
            public string          ContainerPrefab = "";  // e.g. "crate_normal"
            public string          ContainerSkin   = "";  // e.g. "2773968028" — empty = any
            public List<LootItem>  Items           = new();
            public bool            ClearDefault    = true; // remove Facepunch default loot
            public int             MinSlots        = 1;
            public int             MaxSlots        = 6;
        }

        public class LootConfig
        {
            public bool  Enabled          = true;
            public float GlobalMultiplier = 1f;   // global amount multiplier
            public bool  LogSpawns        = false;
        }

        public class LootData
        {
            public List<LootProfile> Profiles = new();
            public LootConfig        Config   = new();
        }
    }
}
