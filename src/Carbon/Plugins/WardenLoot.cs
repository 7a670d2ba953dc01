/*
 * Replaces or adds to the contents of loot containers as they spawn, using profiles matched on
 * container prefab name and an optional skin. Profiles and a global config live in one data file,
 * which Init loads before RebuildCache indexes enabled profiles for FindProfile to scan on each
 * OnLootSpawn. Server console commands replace profiles or config from JSON, rebuild the index
 * when profiles change, save, and report status, the profile list or counts of live containers.
 * Once a load has failed, saving is skipped, so the unreadable file is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Oxide.Core;
using Oxide.Core.Plugins;
using UnityEngine;

namespace Carbon.Plugins
{
    [Info("WardenLoot", "LanvaRel", "1.0.0")]
    [Description("Custom loot table control per container type. Override item lists, quantities, spawn chances. Managed via LanvaRel.")]
    public class WardenLoot : CarbonPlugin
    {
        private LootData _data;
        private bool _dataUnreadable; // the data file failed to load, so it is not written over
        /// <summary>
        /// Enabled profiles with a non-empty prefab, grouped by lowercased prefab; rebuilt after
        /// profile changes only, since config plays no part in it.
        /// </summary>
        private Dictionary<string, List<LootProfile>> _profileCache = new();
        private readonly System.Random _random = new System.Random();

        private class LootData
        {
            public List<LootProfile> Profiles = new();
            public LootConfig Config = new();
        }
        private class LootProfile
        {
            /// <summary>
            /// A new profile gets the first 8 hex digits of a fresh GUID unless the JSON supplies
            /// an Id.
            /// </summary>
            public string Id = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name = "Custom Loot Profile";
            public bool Enabled = true;
            public string ContainerPrefab = "";
            public string ContainerSkin = "";   // empty = all skins
            public List<LootItem> Items = new();
            public bool ClearDefault = true;    // remove existing items
            public int MinSlots = 1;
            public int MaxSlots = 6;
        }
        private class LootItem
        {
            public string ShortName;
            public ulong SkinId;
            public int MinAmount = 1;
            public int MaxAmount = 1;
            /// <summary>
            /// Compared with NextDouble in [0,1): 1 or more always passes, 0 or less never does.
            /// </summary>
            public float Chance    = 1f;
        }
        private class LootConfig
        {
            public bool Enabled = true;
            /// <summary>
            /// Scales each rolled amount, then truncates with a floor of 1: a roll of 3 at 1.5
            /// gives 4, at 0.2 gives 0.6, which becomes 1.
            /// </summary>
            public float GlobalMultiplier = 1f;
            public bool LogSpawns;
        }

        private void Init()
        {
            Puts("[WardenLoot] Initialising v1.0.0...");
            // On any failure here the data is reset to empty, so later hooks and commands never
            // read a null _data.
            try { LoadData(); RebuildCache(); Puts($"[WardenLoot] Loaded — {_data.Profiles.Count} profiles."); }
            catch (Exception ex) { PrintError($"[WardenLoot] FATAL: {ex.Message}"); _data = new LootData(); }
            Puts("[WardenLoot] Ready.");
        }

        /// <summary>
        /// Exceptions are swallowed so unloading goes on even if the save throws.
        /// </summary>
        private void Unload() { try { SaveData(); } catch { } }

        private void RebuildCache()
        {
            _profileCache.Clear();
            foreach (var p in _data.Profiles.Where(p => p.Enabled && !string.IsNullOrEmpty(p.ContainerPrefab)))
            {
                // Keys are lowercased, and FindProfile compares them with a case-sensitive
                // substring check against the container's name.
                var key = p.ContainerPrefab.ToLower();
                if (!_profileCache.ContainsKey(key)) _profileCache[key] = new();
                _profileCache[key].Add(p);
            }
        }

        // Find matching profile for a given loot container
        private LootProfile FindProfile(string prefabName, string skinId)
        {
            // The first hit wins: keys are tried in dictionary enumeration order, so when two keys
            // are both substrings of one name, that order decides; within a key, profiles go in
            // list order, and an empty ContainerSkin matches any skin.
            foreach (var kvp in _profileCache)
            {
                if (!prefabName.Contains(kvp.Key)) continue;
                foreach (var p in kvp.Value)
                {
                    if (!string.IsNullOrEmpty(p.ContainerSkin) && p.ContainerSkin != skinId) continue;
                    return p;
                }
            }
            return null;
        }

        // Fill a spawning loot container from its profile
        private void OnLootSpawn(LootContainer container)
        {
            // With the plugin disabled the container keeps its default loot.
            if (!_data.Config.Enabled || container == null) return;
            var profile = FindProfile(container.ShortPrefabName, container.skinID.ToString());
            if (profile == null) return;
            // With ClearDefault off, items are added on top, and the existing stacks count toward
            // neither MinSlots nor MaxSlots, since only this call's stacks are tallied in added.
            if (profile.ClearDefault) container.inventory.Clear();
            var added = new List<string>();
            // Chances are rolled again until MinSlots stacks are in, never past MaxSlots stacks.
            for (int pass = 0; pass < Math.Max(1, profile.MaxSlots) && (pass == 0 || added.Count < profile.MinSlots); pass++)
                foreach (var li in profile.Items)
                {
                    // Example: MinSlots 2, MaxSlots 6, one item at chance 0.5; pass 0 always runs,
                    // later passes run while fewer than 2 stacks are in, for at most 6 passes, so
                    // unlucky rolls can still end with 0 or 1.
                    if (added.Count >= profile.MaxSlots) break;
                    if (_random.NextDouble() >= li.Chance) continue;
                    // Random.Next excludes its upper bound, hence the +1; a MaxAmount below
                    // MinAmount collapses to MinAmount. Min 2, Max 5, multiplier 1.5: a roll of 4
                    // gives 6.
                    int amount = Math.Max(1, (int)(_random.Next(li.MinAmount, Math.Max(li.MinAmount, li.MaxAmount) + 1) * _data.Config.GlobalMultiplier));
                    var item = ItemManager.CreateByName(li.ShortName, amount, li.SkinId);
                    // An unknown shortname yields null and is skipped without using a slot.
                    if (item == null) continue;
                    // An item that cannot be moved in is removed and this pass ends; another pass
                    // may still follow.
                    if (!item.MoveToContainer(container.inventory)) { item.Remove(); break; }
                    added.Add($"{li.ShortName} x{amount}");
                }
            if (_data.Config.LogSpawns)
                Puts($"[WardenLoot] {container.ShortPrefabName} filled from '{profile.Name}': {string.Join(", ", added)}");
        }

        [ConsoleCommand("wardenloot.setprofiles")]
        private void CmdSetProfiles(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenloot.setprofiles <json>"); return; }
            try
            {
                // The split console arguments are rejoined with spaces to rebuild the JSON; the
                // whole list is replaced, and a parse error leaves the old profiles in place.
                _data.Profiles = JsonConvert.DeserializeObject<List<LootProfile>>(string.Join(" ", arg.Args)) ?? new();
                RebuildCache(); SaveData();
                arg.ReplyWith($"OK profiles={_data.Profiles.Count}");
            }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenloot.setconfig")]
        private void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenloot.setconfig <json>"); return; }
            // Fields missing from the JSON take their defaults, since the whole config is
            // replaced.
            try { _data.Config = JsonConvert.DeserializeObject<LootConfig>(string.Join(" ", arg.Args)) ?? new(); SaveData(); arg.ReplyWith("OK"); }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenloot.status")]
        private void CmdStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // activeProfiles counts the Enabled flag alone, including profiles with no prefab that
            // the cache leaves out.
            arg.ReplyWith(JsonConvert.SerializeObject(new { enabled = _data.Config.Enabled, profiles = _data.Profiles.Count, activeProfiles = _data.Profiles.Count(p => p.Enabled), globalMultiplier = _data.Config.GlobalMultiplier }));
        }

        [ConsoleCommand("wardenloot.getprofiles")]
        private void CmdGetProfiles(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            arg.ReplyWith(JsonConvert.SerializeObject(_data.Profiles));
        }

        [ConsoleCommand("wardenloot.listcontainers")]
        private void CmdListContainers(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Gives the 40 most common live container names, which can be used as ContainerPrefab
            // values.
            var found = BaseNetworkable.serverEntities.OfType<LootContainer>()
                .GroupBy(c => c.ShortPrefabName)
                .Select(g => new { container = g.Key, count = g.Count() })
                .OrderByDescending(x => x.count)
                .Take(40)
                .ToList();
            arg.ReplyWith(JsonConvert.SerializeObject(found));
        }

        /// <summary>
        /// A missing file gives null and thus empty data; only an exception marks the data
        /// unreadable.
        /// </summary>
        private void LoadData() { try { _data = Interface.Oxide.DataFileSystem.ReadObject<LootData>("WardenLoot") ?? new(); } catch (Exception ex) { PrintError($"[WardenLoot] LoadData — {ex.Message}"); _data = new(); _dataUnreadable = true; } }
        private void SaveData() { if (_dataUnreadable) return; try { Interface.Oxide.DataFileSystem.WriteObject("WardenLoot", _data); } catch (Exception ex) { PrintError($"[WardenLoot] SaveData — {ex.Message}"); } }
    }
}
