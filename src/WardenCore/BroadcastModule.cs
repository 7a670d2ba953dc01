/*
 * Holds broadcast chat messages and their settings in the "WardenBroadcast" data file, and sends
 * one message to chat with its coloured prefix. Load replaces the whole data object and falls back
 * to defaults when the read returns null, so references taken from Data before a reload keep
 * pointing at the old object. LastFired and FiredScheduled live in memory only; Save writes just
 * the data object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ConVar;
using UnityEngine;
using Color = UnityEngine.Color;

namespace WardenCore
{
    public class BroadcastModule
    {
        public BroadcastData Data => _data;
        private BroadcastData _data = null!;
        public Dictionary<string, long> LastFired { get; } = new();
        public HashSet<string>          FiredScheduled { get; } = new();

        public BroadcastModule() { Load(); }

        public void Load()
        {
            _data = WardenCoreExtension.SafeRead<BroadcastData>("WardenBroadcast") ?? new();
        }

        public void Save() => WardenCoreExtension.SafeWrite("WardenBroadcast", _data);

        public void SendMessage(BroadcastMessage msg)
        {
            // An empty or null prefix sends the text alone; otherwise the prefix is wrapped in a
            // color tag and followed by one space, e.g. "<color=#f5a623>[Server]</color> Hello".
            string full = (string.IsNullOrEmpty(msg.Prefix) ? "" : $"<color={msg.Colour}>{msg.Prefix}</color> ") + msg.Text;
            WardenCoreExtension.BroadcastChat(full);
        }

        public class BroadcastMessage
        {
            public string Id        = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Text;
            public string Colour    = "#f5a623";
            public string Prefix    = "[Server]";
            public bool   Enabled   = true;
            public string Mode      = "interval";
            public int    IntervalMins = 30;
            public int    DayOfWeek = -1;
            public int    Hour      = -1;
            public int    Minute    = 0;
        }

        public class BroadcastConfig
        {
            public bool   Enabled      = true;
            public string DefaultColour = "#f5a623";
            public string DefaultPrefix = "[Server]";
            public bool   ShowInConsole = false;
        }

        public class BroadcastData
        {
            public List<BroadcastMessage> Messages = new();
            public BroadcastConfig        Config   = new();
        }
    }
}
