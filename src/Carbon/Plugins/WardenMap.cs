/*
 * A Carbon plugin that keeps a saved list of named map markers and shows each enabled one as a
 * vending-machine map marker entity, with an optional coloured radius ring attached to it. Markers
 * and settings are loaded from the "WardenMap" data file in Init and spawned once the server is
 * initialised. Server-side console commands replace the marker list or config wholesale from JSON,
 * then respawn every marker and save. _liveMarkers links each marker Id to its spawned entity so
 * that a refresh or unload can remove it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Carbon.Plugins
{
    [Info("WardenMap", "LanvaRel", "1.0.0")]
    [Description("Custom F1 map markers — persistent named markers with icons, colours, radii. Managed via LanvaRel.")]
    public class WardenMap : CarbonPlugin
    {
        private MapData   _data;
        private bool _dataUnreadable; // the data file failed to load, so it is not written over
        /// <summary>
        /// Keyed by MapMarker.Id and holding only the vending marker, not its ring. If two markers
        /// share an Id, the second spawn replaces and kills the first.
        /// </summary>
        private Dictionary<string, VendingMachineMapMarker> _liveMarkers =
            new Dictionary<string, VendingMachineMapMarker>();

        // ─────────────────────────────────────────────────────────────────────
        // DATA STRUCTURES
        // ─────────────────────────────────────────────────────────────────────

        private class MapMarker
        {
            /// <summary>
            /// Eight hex characters, taken from the front of a 32-character "N" Guid. A JSON entry
            /// that omits Id gets a fresh one on every deserialisation.
            /// </summary>
            public string Id     = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name   = "Marker";
            /// <summary>
            /// Only X and Z are used, since entities are placed at height 0.
            /// </summary>
            public float  X;
            public float  Z;
            public bool   Enabled = true;
            public string Type   = "generic";
            /// <summary>
            /// Parsed by HexToColor only for the ring colour; the marker itself is not tinted.
            /// </summary>
            public string Colour = "#f5a623";
            /// <summary>
            /// The ring also needs Config.ShowRadius to be true.
            /// </summary>
            public float  Radius = 0f;        // 0 = no radius ring
            public string Icon   = "";
        }

        private class MapConfig
        {
            public bool Enabled    = true;
            public bool ShowRadius = true;
        }

        private class MapData
        {
            public List<MapMarker> Markers = new List<MapMarker>();
            public MapConfig       Config  = new MapConfig();
        }

        // ─────────────────────────────────────────────────────────────────────
        // LIFECYCLE
        // ─────────────────────────────────────────────────────────────────────

        private void Init()
        {
            Puts("[WardenMap] Initialising v1.0.0...");
            try
            {
                // LoadData catches its own read errors, so this outer catch is only a fallback. It
                // still leaves _data non-null and blocks saving.
                LoadData();
                Puts($"[WardenMap] Loaded — {_data.Markers.Count} markers.");
            }
            catch (Exception ex)
            {
                PrintError($"[WardenMap] FATAL: {ex.Message}");
                _data = new MapData();
                _dataUnreadable = true;
            }
        }

        private void OnServerInitialized()
        {
            // Spawning waits until here rather than Init, so entity creation happens only once the
            // server is up.
            SpawnAllMarkers();
            Puts("[WardenMap] Ready.");
        }

        private void Unload()
        {
            // Live entities are killed so they do not stay on the map after the plugin goes. A
            // save failure is swallowed so that unloading still completes.
            RemoveAllMarkers();
            try { SaveData(); } catch { }
        }

        // ─────────────────────────────────────────────────────────────────────
        // MARKERS
        // ─────────────────────────────────────────────────────────────────────

        private void SpawnAllMarkers()
        {
            // Markers with Enabled false are never spawned. They stay in the data and in
            // getmarkers output.
            foreach (var m in _data.Markers.Where(m => m.Enabled))
                SpawnMarker(m);
        }

        private void SpawnMarker(MapMarker m)
        {
            // An existing entity for this Id is removed first, so respawning never leaves a
            // duplicate. Because the global check below comes after this removal, a disabled
            // config clears the marker instead of keeping it.
            RemoveMarker(m.Id);
            if (!_data.Config.Enabled) return;

            try
            {
                var entity = GameManager.server.CreateEntity(
                    "assets/prefabs/deployable/vendingmachine/vending_mapmarker.prefab",
                    new Vector3(m.X, 0, m.Z)) as VendingMachineMapMarker;

                if (entity == null)
                {
                    PrintError($"[WardenMap] Failed to create marker entity for '{m.Name}'");
                    return;
                }

                entity.markerShopName = m.Name;
                entity.enabled        = true;
                entity.Spawn();

                // The entity is recorded only after Spawn succeeds. A failed creation therefore
                // leaves no entry, and status shows fewer spawned than active.
                _liveMarkers[m.Id] = entity;

                // Add radius ring if configured
                if (_data.Config.ShowRadius && m.Radius > 0f)
                {
                    var ring = GameManager.server.CreateEntity(
                        "assets/prefabs/tools/map/genericradiusmarker.prefab",
                        new Vector3(m.X, 0, m.Z)) as MapMarkerGenericRadius;

                    if (ring != null)
                    {
                        ring.radius = m.Radius;
                        ring.alpha  = 0.35f;
                        ring.color1 = HexToColor(m.Colour);
                        ring.color2 = HexToColor(m.Colour);
                        // The ring is parented to the marker entity, and the ring itself is not
                        // tracked in _liveMarkers.
                        ring.SetParent(entity, false, false);
                        ring.Spawn();
                        ring.SendUpdate(true);
                    }
                }
            }
            catch (Exception ex)
            {
                PrintError($"[WardenMap] SpawnMarker error — {ex.Message}");
            }
        }

        private void RemoveMarker(string id)
        {
            if (_liveMarkers.TryGetValue(id, out var entity))
            {
                if (entity != null && !entity.IsDestroyed)
                    entity.Kill(BaseNetworkable.DestroyMode.None);
                _liveMarkers.Remove(id);
            }
        }

        private void RemoveAllMarkers()
        {
            // ToList iterates over a snapshot of the dictionary entries.
            foreach (var kvp in _liveMarkers.ToList())
            {
                // Entities already destroyed elsewhere are skipped but still cleared from the map
                // below.
                if (kvp.Value != null && !kvp.Value.IsDestroyed)
                    kvp.Value.Kill(BaseNetworkable.DestroyMode.None);
            }
            _liveMarkers.Clear();
        }

        private void RefreshMarkers()
        {
            RemoveAllMarkers();
            SpawnAllMarkers();
        }

        private Color HexToColor(string hex)
        {
            // With "#f5a623", the trimmed "f5a623" gives r=245/255≈0.961, g=166/255≈0.651 and
            // b=35/255≈0.137. Characters past the sixth, such as an alpha pair, are ignored.
            hex = hex.TrimStart('#');
            // Strings too short, or with non-hex digits that make Convert throw, fall back to
            // opaque white.
            if (hex.Length < 6) return Color.white;
            try
            {
                float r = Convert.ToInt32(hex.Substring(0, 2), 16) / 255f;
                float g = Convert.ToInt32(hex.Substring(2, 2), 16) / 255f;
                float b = Convert.ToInt32(hex.Substring(4, 2), 16) / 255f;
                return new Color(r, g, b, 1f);
            }
            catch { return Color.white; }
        }

        // ─────────────────────────────────────────────────────────────────────
        // CONSOLE COMMANDS
        // ─────────────────────────────────────────────────────────────────────

        [ConsoleCommand("wardenmap.setmarkers")]
        private void CmdSetMarkers(ConsoleSystem.Arg arg)
        {
            // Only server console or RCON calls are served. Calls from other sources return with
            // no reply.
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenmap.setmarkers <json>"); return; }
            try
            {
                // Arguments are rejoined with spaces because the console splits the JSON at
                // whitespace. A literal "null" becomes an empty list. If parsing throws, the
                // assignment never runs and the old list stays.
                _data.Markers = JsonConvert.DeserializeObject<List<MapMarker>>(string.Join(" ", arg.Args)) ?? new List<MapMarker>();
                // Entities are rebuilt before saving, so the map reflects the new list even if the
                // save then fails.
                RefreshMarkers();
                SaveData();
                arg.ReplyWith($"OK markers={_data.Markers.Count}");
            }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenmap.setconfig")]
        private void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenmap.setconfig <json>"); return; }
            try
            {
                // Fields missing from the JSON take the MapConfig defaults, so a partial object
                // resets the other flags to true.
                _data.Config = JsonConvert.DeserializeObject<MapConfig>(string.Join(" ", arg.Args)) ?? new MapConfig();
                RefreshMarkers();
                SaveData();
                arg.ReplyWith("OK");
            }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenmap.status")]
        private void CmdStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // "markers" is the total count and "active" the enabled count. "spawned" is the number
            // of live entities, which is 0 when the global config is disabled.
            arg.ReplyWith(JsonConvert.SerializeObject(new {
                enabled = _data.Config.Enabled,
                markers = _data.Markers.Count,
                active  = _data.Markers.Count(m => m.Enabled),
                spawned = _liveMarkers.Count
            }));
        }

        [ConsoleCommand("wardenmap.getmarkers")]
        private void CmdGetMarkers(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // The full list is returned, including disabled markers, in the same shape that
            // setmarkers accepts.
            arg.ReplyWith(JsonConvert.SerializeObject(_data.Markers));
        }

        [ConsoleCommand("wardenmap.refresh")]
        private void CmdRefresh(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            RefreshMarkers();
            arg.ReplyWith($"OK refreshed={_liveMarkers.Count}");
        }

        // ─────────────────────────────────────────────────────────────────────
        // DATA
        // ─────────────────────────────────────────────────────────────────────

        private void LoadData()
        {
            // A missing or unreadable data file yields an empty MapData rather than stopping
            // initialisation; an unreadable one is not written over.
            try { _data = Oxide.Core.Interface.Oxide.DataFileSystem.ReadObject<MapData>("WardenMap") ?? new MapData(); }
            catch (Exception ex) { PrintError($"[WardenMap] LoadData — {ex.Message}"); _data = new MapData(); _dataUnreadable = true; }
        }

        private void SaveData()
        {
            // Once loading has failed, every save is skipped for this plugin session, so an
            // unreadable file is never overwritten with defaults.
            if (_dataUnreadable) return;
            try { Oxide.Core.Interface.Oxide.DataFileSystem.WriteObject("WardenMap", _data); }
            catch (Exception ex) { PrintError($"[WardenMap] SaveData — {ex.Message}"); }
        }
    }
}
