/*
 * Stores map markers and their config under "WardenMap" and turns the markers' hex colour strings
 * into Unity colours. HexToColor is static and independent of the loaded data, so it can be used
 * without an instance.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace WardenCore
{
    public class MapModule
    {
        public MapData Data => _data;
        private MapData _data = null!;

        public MapModule() { Load(); }

        public void Load()
        {
            _data = WardenCoreExtension.SafeRead<MapData>("WardenMap") ?? new();
        }

        public void Save() => WardenCoreExtension.SafeWrite("WardenMap", _data);

        /// <summary>
        /// Reads only the first six hex digits; any alpha pair is ignored. Shorter or invalid input
        /// gives white, e.g. "#f5a623" gives (0.96, 0.65, 0.14).
        /// </summary>
        public static Color HexToColor(string hex)
        {
            // TrimStart drops every leading '#', so "##ffffff" parses the same as "ffffff".
            hex = hex.TrimStart('#');
            if (hex.Length < 6) return Color.white;
            try
            {
                // Base-16 conversion throws on a non-hex pair such as "zz", and the catch below
                // turns that into white. Each pair divided by 255 gives a 0–1 channel, e.g. "f5"
                // is 245/255 ≈ 0.96.
                float r = System.Convert.ToInt32(hex.Substring(0, 2), 16) / 255f;
                float g = System.Convert.ToInt32(hex.Substring(2, 2), 16) / 255f;
                float b = System.Convert.ToInt32(hex.Substring(4, 2), 16) / 255f;
                return new Color(r, g, b, 1f);
            }
            catch { return Color.white; }
        }

        public class MapMarker
        {
            public string Id      = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name    = "Marker";
            public float  X;
            public float  Z;
            /// <summary>
            /// The radius is stored as given; nothing here checks it against negative values.
            /// </summary>
            public float  Radius  = 0;   // 0 = point, >0 = circle radius
            public bool   Enabled = true;
            /// <summary>
            /// Type is free text and is not checked against the listed names.
            /// </summary>
            public string Type    = "generic";  // generic, safezone, vault, raid, trader, custom
            public string Colour  = "#f5a623";
            public string Icon    = "";
        }

        public class MapConfig
        {
            public bool Enabled     = true;
            public bool ShowRadius  = true;
        }

        public class MapData
        {
            /// <summary>
            /// Marker order is the order kept in the file; nothing here sorts or deduplicates by
            /// Id.
            /// </summary>
            public List<MapMarker> Markers = new();
            public MapConfig       Config  = new();
        }
    }
}
