/*
 * Holds chat settings, ranks, filter entries, active mutes and a capped message log as one
 * ChatData object stored in the "WardenChat" data file. The constructor loads it and Save writes
 * it back. IsMuted saves on its own when it drops an expired mute, while LogEntry only changes
 * memory and needs a later Save to persist. Mutes are keyed by the Steam ID string, and a mute
 * with ExpiresAt 0 never lapses.
 */
using System;
using System.Collections.Generic;

namespace WardenCore
{
    public class ChatModule
    {
        public ChatData Data => _data;
        private ChatData _data;

        public ChatModule()
        {
            Load();
        }

        public void Load()
        {
            // SafeRead returns null when the file cannot be read, so a fresh ChatData with default
            // config is used. SafeWrite then skips this file name, so the unreadable file is not
            // replaced by these defaults.
            _data = WardenCoreExtension.SafeRead<ChatData>("WardenChat") ?? new ChatData();
        }

        public void Save()
        {
            WardenCoreExtension.SafeWrite("WardenChat", _data);
        }

        /// <summary>True if steamId is muted AND the mute has not expired.</summary>
        public bool IsMuted(string steamId, out MuteRecord mute)
        {
            // A lapsed mute is removed at this point, when it is queried. The comparison is
            // inclusive: ExpiresAt 1000 with Now() 1000 counts as expired, so the record is
            // removed and saved and mute comes back null.
            if (!_data.Mutes.TryGetValue(steamId, out mute)) return false;
            if (!mute.IsPermanent && WardenCoreExtension.Now() >= mute.ExpiresAt)
            {
                _data.Mutes.Remove(steamId);
                Save();
                mute = null;
                return false;
            }
            return true;
        }

        public void LogEntry(string steamId, string name, string message, string channel, bool filtered, bool muted)
        {
            // With logging off nothing is recorded, not even filtered or muted messages.
            if (!_data.Config.LogChat) return;
            // Id is the first 10 of the 32 hex digits of a new GUID. Timestamp is Unix seconds
            // (UTC) from Now().
            _data.Log.Add(new ChatLogEntry
            {
                Id          = Guid.NewGuid().ToString("N").Substring(0, 10),
                SteamId     = steamId,
                DisplayName = name,
                Message     = message,
                Channel     = channel,
                Timestamp   = WardenCoreExtension.Now(),
                WasFiltered = filtered,
                WasMuted    = muted
            });
            // The oldest entries sit at the front, so removing from index 0 keeps the newest
            // LogMaxEntries. With the default 500, adding a 501st entry drops the first one.
            while (_data.Log.Count > _data.Config.LogMaxEntries)
                _data.Log.RemoveAt(0);
        }

        // ----------------------------------------------------------
        // DATA MODELS
        // ----------------------------------------------------------

        public class ChatRank
        {
            public string Id;
            public string Name;
            public string Prefix;
            public string PrefixColour = "#f5a623";
            public string NameColour   = "#ffffff";
            public string TextColour   = "#cccccc";
            public string Permission;
            public int    Priority      = 0;
            public double MinBalance   = -1;
            public bool   Enabled       = true;
        }

        public class MuteRecord
        {
            public string SteamId;
            public string DisplayName;
            public string Reason;
            public long   MutedAt;
            public long   ExpiresAt;       // 0 = permanent
            public string MutedBy;
            /// <summary>
            /// Only ExpiresAt is checked, so a timed mute must store a non-zero Unix-seconds
            /// expiry.
            /// </summary>
            public bool   IsPermanent => ExpiresAt == 0;
        }

        public class ChatLogEntry
        {
            public string Id;
            public string SteamId;
            public string DisplayName;
            public string Message;
            public string Channel;
            public long   Timestamp;
            public bool   WasFiltered;
            public bool   WasMuted;
        }

        public class ChatConfig
        {
            public bool   EnableRanks        = true;
            public bool   EnableFilter       = true;
            public bool   FilterReplace      = true;
            public string FilterReplacement  = "***";
            public bool   LogChat            = true;
            public int    LogMaxEntries      = 500;
            public bool   AnnounceMutes      = true;
            public bool   AnnounceUnmutes    = true;
            public string DefaultNameColour  = "#cccccc";
            public string DefaultTextColour  = "#cccccc";
            public string MutedMessage       = "You are muted and cannot send messages.";
            public bool   ShowMuteExpiry     = true;
            public bool   ShowLevelInChat    = false;
            public string LevelColour        = "#94a3b8";
        }

        public class ChatData
        {
            public List<ChatRank>           Ranks  = new List<ChatRank>();
            public List<string>             Filter = new List<string>();
            public Dictionary<string, MuteRecord> Mutes = new Dictionary<string, MuteRecord>();
            public List<ChatLogEntry>       Log    = new List<ChatLogEntry>();
            public ChatConfig               Config = new ChatConfig();
        }
    }
}
