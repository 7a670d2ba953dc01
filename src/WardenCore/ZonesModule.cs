/*
 * Defines rotated elliptical zones in the "WardenZones" data file and reports which zone, and
 * which rule type, applies at a world position. Zones are tested in list order, the first enabled
 * one containing the point wins, and GlobalMode applies when none does.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace WardenCore
{
    public class ZonesModule
    {
        public ZonesData Data => _data;
        private ZonesData _data = null!;

        public ZonesModule() { Load(); }

        public void Load()
        {
            _data = WardenCoreExtension.SafeRead<ZonesData>("WardenZones") ?? new();
        }

        public void Save() => WardenCoreExtension.SafeWrite("WardenZones", _data);

        // Returns the zone a world position is currently in, or null
        public ZoneDefinition? GetZoneAt(Vector3 pos)
        {
            foreach (var z in _data.Zones)
            {
                if (!z.Enabled) continue;
                // Ellipse test in XZ plane with rotation
                float dx = pos.x - z.X;
                // Zone Y holds the centre's world z coordinate; height is ignored.
                float dz = pos.z - z.Y;
                // Rotate
                float rad = z.Rotation * Mathf.Deg2Rad;
                // Rotating the offset by the negative angle expresses it in the zone's own axes.
                float cos = Mathf.Cos(-rad), sin = Mathf.Sin(-rad);
                float rx  = cos * dx - sin * dz;
                float rz  = sin * dx + cos * dz;
                // Radii below 1 are treated as 1, avoiding division by zero; e.g. with RadiusX
                // 200, RadiusY 100 and no rotation, an offset of (150, 50) gives 0.5625 + 0.25 =
                // 0.8125, which is inside.
                float nx  = rx / Mathf.Max(z.RadiusX, 1f);
                float nz  = rz / Mathf.Max(z.RadiusY, 1f);
                if (nx * nx + nz * nz <= 1f) return z;
            }
            return null;
        }

        public string EffectiveRule(Vector3 pos)
        {
            var zone = GetZoneAt(pos);
            return zone?.Type ?? _data.GlobalMode;
        }

        public class ZoneDefinition
        {
            public string Id       = "";
            public string Name     = "Zone";
            public string Type     = "pvp";   // pvp, safe, start_safe, neutral
            public float  X        = 0;
            public float  Y        = 0;
            public float  RadiusX  = 200;
            public float  RadiusY  = 200;
            public float  Rotation = 0;
            public bool   Enabled  = true;
        }

        public class ZonesData
        {
            public string          GlobalMode = "pvp";
            public List<ZoneDefinition> Zones = new();
        }
    }
}
