/*
 * Stores spawn zones, each a list of points, in the "WardenSpawn" data file and picks a random
 * spawn position from a zone. SelectPoint chooses one point uniformly at random and, when the
 * configured SpawnRadius is positive, scatters the result within a horizontal disc around that
 * point. A single static Random is shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ConVar;
using UnityEngine;
using Random = System.Random;

namespace WardenCore
{
    public class SpawnModule
    {
        public SpawnData Data => _data;
        private SpawnData _data = null!;
        private static readonly Random _rng = new();

        public SpawnModule() { Load(); }

        public void Load()
        {
            _data = WardenCoreExtension.SafeRead<SpawnData>("WardenSpawn") ?? new();
        }

        public void Save() => WardenCoreExtension.SafeWrite("WardenSpawn", _data);

        public SpawnPoint? SelectPoint(SpawnZone zone)
        {
            // An empty zone yields null, so callers must handle that case.
            if (zone.Points.Count == 0) return null;
            var selected = zone.Points[_rng.Next(zone.Points.Count)];

            // Apply radius scatter
            float radius = _data.Config.SpawnRadius;
            // A radius of zero or less returns the stored point object itself rather than a new
            // one.
            if (radius <= 0) return selected;
            float angle  = (float)(_rng.NextDouble() * Math.PI * 2);
            // Taking the square root of a uniform value spreads points evenly over the disc's area
            // instead of bunching them at the centre; with the default radius 2 the offset is
            // always under 2 metres.
            float dist   = (float)(Math.Sqrt(_rng.NextDouble()) * radius);
            return new SpawnPoint
            {
                X   = selected.X + dist * (float)Math.Cos(angle),
                Y   = selected.Y,
                Z   = selected.Z + dist * (float)Math.Sin(angle),
                Yaw = selected.Yaw
            };
        }

        public class SpawnPoint
        {
            public float X, Y, Z;
            public float Yaw = 0f;
        }

        public class SpawnZone
        {
            public string          Id             = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string          Name           = "Spawn Zone";
            public bool            Enabled        = true;
            public List<SpawnPoint> Points        = new();
            public string          RequiredGroup  = "";
            public int             Weight         = 1;
            public bool            NewPlayersOnly = false;
            public bool            RespawnOnly    = false;
        }

        public class SpawnConfig
        {
            public bool  Enabled          = true;
            public bool  UseForNewPlayers = true;
            public bool  UseForRespawns   = true;
            public float SpawnRadius      = 2f;   // scatter radius in metres
            public bool  TeleportOnSpawn  = false;
        }

        public class SpawnData
        {
            public List<SpawnZone> Zones  = new();
            public SpawnConfig     Config = new();
        }
    }
}
