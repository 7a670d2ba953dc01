/*
 * Formats in-game chat and moderates it. Each chat message first passes a mute check, then a word
 * filter, then either goes out by hand with a clan tag, a rank prefix and colours, or is handed
 * back to the server. Ranks, filter terms, mutes, the chat log and settings all live in one
 * ChatData object that is loaded once in Init and written back whole to a single data file. Server
 * console commands replace or read that state as JSON, and admin chat commands manage mutes in
 * game. Rank choice can depend on a balance fetched from the WardenEconomy plugin, cached per
 * player for a short time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oxide.Core.Plugins;

namespace Carbon.Plugins
{
    [Info("WardenChat", "LanvaRel", "1.0.0")]
    [Description("Formatted chat with rank prefixes, word filter, mute management, and economy-based titles. Fully managed via LanvaRel.")]
    public class WardenChat : CarbonPlugin
    {
        #region Data Models

        /// <summary>
        /// The single persisted object: SaveData always writes all of it, so changing any part and
        /// saving also writes the chat log, mutes and config.
        /// </summary>
        class ChatData
        {
            public List<ChatRank> Ranks = new();
            public List<string> Filter = new();
            public Dictionary<string, MuteRecord> Mutes = new();
            public List<ChatLogEntry> Log = new();
            public ChatConfig Config = new();
        }

        class ChatRank
        {
            public string Id;
            public string Name;
            public string Prefix;
            public string PrefixColour = "#f5a623";
            public string NameColour = "#ffffff";
            public string TextColour = "#cccccc";
            public string Permission;
            /// <summary>
            /// A negative value means the rank has no balance requirement; zero or more means the
            /// player's fetched balance must be at least this much.
            /// </summary>
            public double MinBalance = -1;
            /// <summary>
            /// When several ranks qualify, the one with the highest value wins; with equal values
            /// the one earlier in the list wins, since the ordering used is stable.
            /// </summary>
            public int Priority;
            public bool Enabled = true;
        }

        /// <summary>
        /// One player's mute, keyed in ChatData.Mutes by the same SteamId, so muting someone again
        /// replaces their earlier record.
        /// </summary>
        class MuteRecord
        {
            public string SteamId;
            public string DisplayName;
            public string Reason;
            public long MutedAt;
            /// <summary>
            /// Unix seconds, like MutedAt; zero marks a permanent mute, so a mute can never be set
            /// to expire at exactly the epoch.
            /// </summary>
            public long ExpiresAt;
            public string MutedBy;
            public bool IsPermanent => ExpiresAt == 0;
        }

        class ChatLogEntry
        {
            /// <summary>
            /// The first 10 hex characters of a new GUID, which makes it short but not guaranteed
            /// unique.
            /// </summary>
            public string Id;
            public string SteamId;
            public string DisplayName;
            public string Message;
            public string Channel;
            public long Timestamp;
            public bool WasFiltered;
            public bool WasMuted;
        }

        class ChatConfig
        {
            public bool EnableRanks     = true;
            public bool EnableFilter    = true;
            /// <summary>
            /// When true, matched terms are masked with FilterReplacement and the message still
            /// goes out; when false, the first match blocks the whole message.
            /// </summary>
            public bool FilterReplace   = true;
            public string FilterReplacement = "***";
            public bool LogChat         = true;
            /// <summary>
            /// The log is trimmed from the oldest end after each add, so a value of 0 or less keeps
            /// it empty.
            /// </summary>
            public int  LogMaxEntries   = 500;
            public bool AnnounceMutes   = true;
            public bool AnnounceUnmutes = true;
            public string DefaultNameColour = "#cccccc";
            public string DefaultTextColour = "#cccccc";
            public string MutedMessage  = "You are muted and cannot send messages.";
            public bool ShowMuteExpiry  = true;
        }

        private ChatData _data;
        private bool _dataUnreadable; // the data file failed to load, so it is not written over

        [PluginReference] private Plugin WardenEconomy;
        [PluginReference] private Plugin WardenClans;

        /// <summary>
        /// Set by LogEntry only; the periodic timer saves when this is set, so chat-only activity
        /// reaches disk within about 30 seconds instead of on every message.
        /// </summary>
        private bool _logDirty = false;
        private Oxide.Plugins.Timer _saveTimer;
        /// <summary>
        /// Per-player balance and the Unix second it was fetched, so rank lookups do not call the
        /// economy plugin on every message.
        /// </summary>
        private Dictionary<string, (double balance, long fetched)> _balanceCache = new();
        private const int BALANCE_CACHE_SECS = 30;

        #endregion

        #region Lifecycle

        /// <summary>
        /// Permissions are registered before data loads; rank permissions come from the loaded
        /// ranks, so RegisterRankPermissions must run after LoadData.
        /// </summary>
        void Init()
        {
            Puts("[WardenChat] Initialising v1.0.0...");
            permission.RegisterPermission("wardenchat.admin",        this);
            permission.RegisterPermission("wardenchat.muteignore",   this);
            permission.RegisterPermission("wardenchat.filterignore", this);
            try
            {
                LoadData();
                Puts($"[WardenChat] Loaded {_data.Ranks.Count} ranks, {_data.Filter.Count} filter entries, {_data.Mutes.Count} active mutes.");
            }
            catch (Exception ex)
            {
                PrintError($"[WardenChat] FATAL: LoadData failed — {ex.Message}");
                _data = new ChatData();
            }
            RegisterRankPermissions();
            // Saves only when the log has changed since the last save; mute and config changes
            // save right away at their own call sites.
            _saveTimer = timer.Every(30f, () => { if (_logDirty) { SaveData(); _logDirty = false; } });
            Puts("[WardenChat] Ready.");
        }

        void Unload()
        {
            Puts("[WardenChat] Unloading — saving data...");
            // The timer is stopped before the final save so a tick cannot run a second save during
            // unload.
            _saveTimer?.Destroy();
            try { SaveData(); Puts("[WardenChat] Saved."); }
            catch (Exception ex) { PrintError($"[WardenChat] Save failed — {ex.Message}"); }
        }

        /// <summary>
        /// Dropping the cached balance means the player's next rank lookup after reconnecting
        /// fetches a fresh value.
        /// </summary>
        void OnPlayerDisconnected(BasePlayer player, string reason)
        {
            _balanceCache.Remove(player.UserIDString);
        }

        #endregion

        #region Chat Handling

        /// <summary>
        /// Returning true stops the server's own handling of the message, because it was either
        /// blocked or already sent by hand; returning null lets the server deliver it unchanged.
        /// </summary>
        object OnPlayerChat(BasePlayer player, string message, ConVar.Chat.ChatChannel channel)
        {
            if (player == null) return null;
            string sid = player.UserIDString;
            string name = player.displayName;

            // Check mute
            if (_data.Mutes.TryGetValue(sid, out var mute))
            {
                // Expiry is checked only when the player chats. An expired mute is removed here
                // and the message then carries on through the filter as usual.
                if (!mute.IsPermanent && Now() >= mute.ExpiresAt)
                {
                    _data.Mutes.Remove(sid); SaveData();
                    SendReply(player, "<color=#4ade80>Your mute has expired. You can chat again.</color>");
                }
                else
                {
                    // Remaining time example: a mute that ends 3725 seconds from now shows as "
                    // (expires in 1h 2m)".
                    var expiryStr = mute.IsPermanent ? " (permanent)" : $" (expires in {FormatTime(mute.ExpiresAt - Now())})";
                    var mutedMsg = _data.Config.ShowMuteExpiry
                        ? $"<color=#f87171>{_data.Config.MutedMessage}{expiryStr}</color>"
                        : $"<color=#f87171>{_data.Config.MutedMessage}</color>";
                    SendReply(player, mutedMsg);
                    // The blocked message is still logged, with WasMuted set, so moderators can
                    // see what a muted player tried to say.
                    LogEntry(sid, name, message, channel.ToString().ToLower(), false, true);
                    return true; // block message
                }
            }

            // Word filter
            bool filtered = false;
            // Holds the text after masking; the original message is kept apart so a blocked
            // message is logged unmasked.
            string safePlainMsg = message;
            if (_data.Config.EnableFilter && _data.Filter.Count > 0 &&
                !permission.UserHasPermission(sid, "wardenchat.filterignore"))
            {
                foreach (var bad in _data.Filter)
                {
                    if (string.IsNullOrWhiteSpace(bad)) continue;
                    // The term is escaped and wrapped in word boundaries, so "cat" matches "Cat!"
                    // but not "concatenate". Matching ignores case.
                    var pattern = $@"\b{System.Text.RegularExpressions.Regex.Escape(bad)}\b";
                    if (System.Text.RegularExpressions.Regex.IsMatch(safePlainMsg, pattern,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        filtered = true;
                        // In blocking mode the first matching term ends processing, and later
                        // terms are not checked.
                        if (!_data.Config.FilterReplace)
                        {
                            SendReply(player, "<color=#f87171>Your message contains blocked words and was not sent.</color>");
                            LogEntry(sid, name, message, channel.ToString().ToLower(), true, false);
                            return true;
                        }
                        // Each replacement works on the text left by earlier terms, so terms are
                        // masked one after another in list order.
                        safePlainMsg = System.Text.RegularExpressions.Regex.Replace(safePlainMsg, pattern,
                            _data.Config.FilterReplacement, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }
                }
            }

            // Apply rank prefix; a filtered message is sent by hand too, so that it goes out masked
            bool ranksOn = _data.Config.EnableRanks && _data.Ranks.Any(r => r.Enabled);
            if (ranksOn || filtered)
            {
                // When ranks are off and the message only needs masking, rank is null and the
                // default colours from config are used.
                var rank = ranksOn ? GetRankForPlayer(player) : null;
                string prefix = rank != null && !string.IsNullOrEmpty(rank.Prefix)
                    ? $"<color={rank.PrefixColour}>{rank.Prefix}</color> "
                    : "";
                string nameStr = $"<color={rank?.NameColour ?? _data.Config.DefaultNameColour}>{name}</color>";
                string msgStr  = $"<color={rank?.TextColour ?? _data.Config.DefaultTextColour}>{safePlainMsg}</color>";

                // Optional clan tag prefix from WardenClans
                string clanTag = "";
                // The tag is whatever string the clan plugin returns, placed as is in front of the
                // rank prefix with no separator added.
                if (WardenClans != null)
                {
                    var tag = WardenClans.Call("API_GetClanTag", sid) as string;
                    if (!string.IsNullOrEmpty(tag))
                        clanTag = tag;
                }

                // Example result: tag, then "<color=#f5a623>[VIP]</color> ", then the coloured
                // name, ": " and the coloured text.
                string formatted = $"{clanTag}{prefix}{nameStr}: {msgStr}";

                // Send manually
                if (channel == ConVar.Chat.ChatChannel.Global)
                {
                    // Every online player gets the line, with the sender's id passed alongside the
                    // formatted text.
                    foreach (var p in BasePlayer.activePlayerList)
                        p.SendConsoleCommand("chat.add", 2, sid, formatted);
                }
                else if (channel == ConVar.Chat.ChatChannel.Team)
                {
                    // Each team member who is online gets the message; members not found in
                    // activePlayerList are skipped. A player with no team sees only their own
                    // message.
                    var team = RelationshipManager.ServerInstance?.FindPlayersTeam(player.userID);
                    if (team != null)
                        foreach (var memberId in team.members)
                            BasePlayer.activePlayerList.FirstOrDefault(p => p.userID == memberId)
                                ?.SendConsoleCommand("chat.add", 1, sid, formatted);
                    else
                        player.SendConsoleCommand("chat.add", 1, sid, formatted);
                }
                else
                {
                    // For any channel other than global or team, nothing is sent by hand.
                    // Returning null lets the server deliver the message itself; a filtered one
                    // can't go out masked there, so it is stopped.
                    LogEntry(sid, name, safePlainMsg, channel.ToString().ToLower(), filtered, false);
                    // Blocked here because returning null would let the server send the unmasked
                    // original.
                    if (filtered) { SendReply(player, "<color=#f87171>Your message contains blocked words and was not sent.</color>"); return true; }
                    return null; // let server handle unknown channels
                }

                // Only reached after a global or team send; the formatted text is not logged, only
                // the masked plain message.
                LogEntry(sid, name, safePlainMsg, channel.ToString().ToLower(), filtered, false);
                return true; // block original message
            }

            // Nothing was changed, so the server delivers the original message, which equals
            // safePlainMsg in this case.
            LogEntry(sid, name, safePlainMsg, channel.ToString().ToLower(), filtered, false);
            return null; // pass through when ranks are disabled and nothing was filtered
        }

        #endregion

        #region RCON Commands

        [ConsoleCommand("wardenchat.setranks")]
        void CmdSetRanks(ConsoleSystem.Arg arg)
        {
            // Only console input from the server side itself, such as RCON, is accepted;
            // player-issued console commands are ignored with no reply.
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenchat.setranks <json>"); return; }
            try
            {
                // The arguments are joined with spaces to rebuild the JSON body. The whole rank
                // list is replaced, and a JSON null gives an empty list. On a parse error the old
                // ranks stay as they were.
                _data.Ranks = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ChatRank>>(string.Join(" ", arg.Args)) ?? new();
                // Runs before saving so that any permission names in the new ranks are registered
                // and can be granted.
                RegisterRankPermissions();
                SaveData();
                Puts($"[WardenChat] Ranks updated via RCON — {_data.Ranks.Count} ranks ({_data.Ranks.Count(r=>r.Enabled)} enabled).");
                arg.ReplyWith($"OK ranks={_data.Ranks.Count}");
            }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenchat.setfilter")]
        void CmdSetFilter(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenchat.setfilter <json_array>"); return; }
            try
            {
                // Replaces the whole filter list; blank entries are allowed here and skipped
                // during matching.
                _data.Filter = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(string.Join(" ", arg.Args)) ?? new();
                SaveData();
                Puts($"[WardenChat] Filter updated — {_data.Filter.Count} entries.");
                arg.ReplyWith($"OK entries={_data.Filter.Count}");
            }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenchat.setconfig")]
        void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenchat.setconfig <json>"); return; }
            try
            {
                // Replaces the whole config; any field missing from the JSON takes its default
                // from the ChatConfig initialisers, not its previous value.
                _data.Config = Newtonsoft.Json.JsonConvert.DeserializeObject<ChatConfig>(string.Join(" ", arg.Args)) ?? new();
                SaveData();
                Puts("[WardenChat] Config updated via RCON.");
                arg.ReplyWith("OK");
            }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenchat.mute")]
        void CmdMute(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenchat.mute <steamid> [duration_seconds] [reason]"); return; }
            var sid    = arg.Args[0];
            // A missing, non-numeric, zero or negative duration gives 0, which makes the mute
            // permanent.
            long dur   = arg.Args.Length > 1 && long.TryParse(arg.Args[1], out var d) ? d : 0;
            var reason = arg.Args.Length > 2 ? string.Join(" ", arg.Args.Skip(2)) : "No reason given";
            // Works for offline players too: if no online player has this id, the id itself is
            // used as the display name.
            var name   = BasePlayer.activePlayerList.FirstOrDefault(p => p.UserIDString == sid)?.displayName ?? sid;
            if (permission.UserHasPermission(sid, "wardenchat.muteignore"))
            {
                arg.ReplyWith($"ERROR player {sid} has wardenchat.muteignore — cannot mute");
                return;
            }
            // Any existing mute for this id is replaced. Example: duration 600 sets ExpiresAt to
            // now plus 600 and reports " for 10m 0s".
            _data.Mutes[sid] = new MuteRecord { SteamId = sid, DisplayName = name, Reason = reason, MutedAt = Now(), ExpiresAt = dur > 0 ? Now() + dur : 0, MutedBy = "RCON" };
            SaveData();
            var durStr = dur > 0 ? $" for {FormatTime(dur)}" : " permanently";
            Puts($"[WardenChat] {name} ({sid}) muted{durStr}. Reason: {reason}");
            arg.ReplyWith($"OK muted={name} duration={durStr}");
            // The muted player is told only if they are online at the time.
            BasePlayer.activePlayerList.FirstOrDefault(p => p.UserIDString == sid)
                ?.SendConsoleCommand("chat.add", 2, "0", $"<color=#f87171>You have been muted{durStr}. Reason: {reason}</color>");
            if (_data.Config.AnnounceMutes)
                Server.Broadcast($"<color=#f87171>☞ {name} has been muted{durStr}.</color>");
        }

        [ConsoleCommand("wardenchat.unmute")]
        void CmdUnmute(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenchat.unmute <steamid>"); return; }
            var sid = arg.Args[0];
            // Only an exact id match is accepted here; the in-game /unmute also matches partial
            // names.
            if (!_data.Mutes.TryGetValue(sid, out var record)) { arg.ReplyWith("ERROR no mute record found"); return; }
            var name = record.DisplayName;
            _data.Mutes.Remove(sid); SaveData();
            Puts($"[WardenChat] {name} ({sid}) unmuted.");
            arg.ReplyWith($"OK unmuted={name}");
            BasePlayer.activePlayerList.FirstOrDefault(p => p.UserIDString == sid)
                ?.SendConsoleCommand("chat.add", 2, "0", "<color=#4ade80>You have been unmuted.</color>");
            if (_data.Config.AnnounceUnmutes)
                Server.Broadcast($"<color=#4ade80>☞ {name} has been unmuted.</color>");
        }

        [ConsoleCommand("wardenchat.getmutes")]
        void CmdGetMutes(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Purge expired
            var expired = _data.Mutes.Where(kv => !kv.Value.IsPermanent && Now() >= kv.Value.ExpiresAt).Select(kv => kv.Key).ToList();
            foreach (var k in expired) _data.Mutes.Remove(k);
            if (expired.Count > 0) SaveData();
            // Remaining is -1 for permanent mutes and never below 0 otherwise, since it is clamped
            // against clock drift between the purge and this line.
            var active = _data.Mutes.Values.Select(m => new { m.SteamId, m.DisplayName, m.Reason, m.MutedAt, m.ExpiresAt, m.IsPermanent, m.MutedBy, Remaining = m.IsPermanent ? -1 : Math.Max(0, m.ExpiresAt - Now()) }).ToList();
            arg.ReplyWith(Newtonsoft.Json.JsonConvert.SerializeObject(active));
        }

        [ConsoleCommand("wardenchat.getchatlog")]
        void CmdGetChatLog(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            int limit = 100;
            // A failed parse leaves limit at 0, and a negative limit also returns nothing, so the
            // reply is an empty JSON array in both cases.
            if (arg.Args != null && arg.Args.Length > 0) int.TryParse(arg.Args[0], out limit);
            // Returns the newest entries in oldest-first order, up to the limit or the whole log
            // if it is shorter.
            var recent = _data.Log.TakeLast(Math.Min(limit, _data.Log.Count)).ToList();
            arg.ReplyWith(Newtonsoft.Json.JsonConvert.SerializeObject(recent));
        }

        [ConsoleCommand("wardenchat.status")]
        void CmdStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // A summary of counts and the two main feature switches, serialised from an anonymous
            // object.
            arg.ReplyWith(Newtonsoft.Json.JsonConvert.SerializeObject(new {
                Ranks = _data.Ranks.Count, EnabledRanks = _data.Ranks.Count(r => r.Enabled),
                FilterEntries = _data.Filter.Count, ActiveMutes = _data.Mutes.Count,
                LogEntries = _data.Log.Count, RanksEnabled = _data.Config.EnableRanks, FilterEnabled = _data.Config.EnableFilter,
            }));
        }

        [ConsoleCommand("wardenchat.getranks")]
        void CmdGetRanks(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            arg.ReplyWith(Newtonsoft.Json.JsonConvert.SerializeObject(_data.Ranks));
        }

        #endregion

        #region Chat Commands

        [ChatCommand("mute")]
        void ChatMute(BasePlayer player, string cmd, string[] args)
        {
            // Unlike the console commands, the in-game commands need the wardenchat.admin
            // permission.
            if (!permission.UserHasPermission(player.UserIDString, "wardenchat.admin"))
            {
                SendReply(player, "<color=#f87171>No permission.</color>"); return;
            }
            if (args.Length < 1) { SendReply(player, "Usage: /mute <steamid|name> [duration_seconds] [reason]"); return; }

            // Only online players can be muted from chat; the target is the first online player
            // whose id matches or whose name contains the text.
            var target = FindPlayer(args[0]);
            if (target == null) { SendReply(player, $"<color=#f87171>Player '{args[0]}' not found online.</color>"); return; }
            if (permission.UserHasPermission(target.UserIDString, "wardenchat.muteignore"))
            { SendReply(player, "<color=#f87171>That player cannot be muted.</color>"); return; }

            // Same duration rules as the console command: anything not positive means a permanent
            // mute.
            long dur   = args.Length > 1 && long.TryParse(args[1], out var d) ? d : 0;
            var reason = args.Length > 2 ? string.Join(" ", args.Skip(2)) : "No reason given";

            // MutedBy records the admin's display name; console mutes record "RCON" instead.
            _data.Mutes[target.UserIDString] = new MuteRecord
            {
                SteamId = target.UserIDString, DisplayName = target.displayName,
                Reason = reason, MutedAt = Now(), ExpiresAt = dur > 0 ? Now() + dur : 0,
                MutedBy = player.displayName,
            };
            SaveData();

            var durStr = dur > 0 ? $" for {FormatTime(dur)}" : " permanently";
            SendReply(player, $"<color=#f5a623>Muted {target.displayName}{durStr}. Reason: {reason}</color>");
            target.SendConsoleCommand("chat.add", 2, "0", $"<color=#f87171>You have been muted by {player.displayName}{durStr}. Reason: {reason}</color>");
            Puts($"[WardenChat] {player.displayName} muted {target.displayName} ({target.UserIDString}){durStr}. Reason: {reason}");
            if (_data.Config.AnnounceMutes) Server.Broadcast($"<color=#f87171>☞ {target.displayName} has been muted{durStr}.</color>");
        }

        [ChatCommand("unmute")]
        void ChatUnmute(BasePlayer player, string cmd, string[] args)
        {
            if (!permission.UserHasPermission(player.UserIDString, "wardenchat.admin"))
            { SendReply(player, "<color=#f87171>No permission.</color>"); return; }
            if (args.Length < 1) { SendReply(player, "Usage: /unmute <steamid|name>"); return; }

            var target = FindPlayer(args[0]);
            if (target == null)
            {
                // Used only when no online player matches. It picks the first record whose id
                // matches or whose stored name contains the text, ignoring case, in dictionary
                // order.
                var offlineRec = _data.Mutes.Values.FirstOrDefault(m => m.SteamId == args[0] || m.DisplayName.ToLower().Contains(args[0].ToLower()));
                if (offlineRec == null) { SendReply(player, $"<color=#f87171>No mute record for '{args[0]}'.</color>"); return; }
                _data.Mutes.Remove(offlineRec.SteamId); SaveData();
                SendReply(player, $"<color=#4ade80>Unmuted {offlineRec.DisplayName} (offline).</color>");
                if (_data.Config.AnnounceUnmutes) Server.Broadcast($"<color=#4ade80>☞ {offlineRec.DisplayName} has been unmuted.</color>");
                return;
            }
            // An online match that has no mute ends the command here, even if a different offline
            // player's record would match the same text.
            if (!_data.Mutes.ContainsKey(target.UserIDString)) { SendReply(player, $"<color=#f87171>{target.displayName} is not muted.</color>"); return; }
            _data.Mutes.Remove(target.UserIDString); SaveData();
            SendReply(player, $"<color=#4ade80>Unmuted {target.displayName}.</color>");
            target.SendConsoleCommand("chat.add", 2, "0", "<color=#4ade80>You have been unmuted.</color>");
            Puts($"[WardenChat] {player.displayName} unmuted {target.displayName}.");
            if (_data.Config.AnnounceUnmutes) Server.Broadcast($"<color=#4ade80>☞ {target.displayName} has been unmuted.</color>");
        }

        [ChatCommand("mutelist")]
        void ChatMuteList(BasePlayer player, string cmd, string[] args)
        {
            if (!permission.UserHasPermission(player.UserIDString, "wardenchat.admin"))
            { SendReply(player, "<color=#f87171>No permission.</color>"); return; }
            // Expired records are left out of the list but not removed; removal happens at the
            // player's next chat or through the console getmutes command.
            var list = _data.Mutes.Values.Where(m => m.IsPermanent || Now() < m.ExpiresAt).OrderBy(m => m.MutedAt).ToList();
            if (list.Count == 0) { SendReply(player, "<color=#f5a623>No active mutes.</color>"); return; }
            var msg = $"<color=#f5a623>Active Mutes ({list.Count})</color>\n";
            foreach (var m in list)
                msg += $"  <b>{m.DisplayName}</b> — {m.Reason} ({(m.IsPermanent ? "permanent" : $"{FormatTime(m.ExpiresAt - Now())} remaining")})\n";
            SendReply(player, msg.TrimEnd());
        }

        [ChatCommand("myrank")]
        void ChatMyRank(BasePlayer player, string cmd, string[] args)
        {
            // Uses the same test that OnPlayerChat uses to decide whether ranks are applied.
            if (!_data.Config.EnableRanks || !_data.Ranks.Any(r => r.Enabled))
            { SendReply(player, "Ranks are not enabled on this server."); return; }
            var rank = GetRankForPlayer(player);
            if (rank == null) { SendReply(player, "<color=#888>You have no rank assigned. Chat in default style.</color>"); return; }
            SendReply(player, $"Your rank: <color={rank.PrefixColour}>{rank.Prefix}</color> — <i>{rank.Name}</i>");
        }

        #endregion

        #region Rank Helpers

        private ChatRank GetRankForPlayer(BasePlayer player)
        {
            // A quick exit that also skips the balance lookup when no rank is enabled.
            if (!_data.Ranks.Any(r => r.Enabled)) return null;

            double balance = -1;
            // The economy plugin is asked only if some enabled rank has a balance requirement.
            bool needsBalance = _data.Ranks.Any(r => r.Enabled && r.MinBalance >= 0);
            if (needsBalance && WardenEconomy != null)
            {
                var sid = player.UserIDString;
                // A cached balance is reused for up to 29 seconds after fetching; the check is a
                // strict less-than on whole seconds, so it goes stale at 30.
                if (_balanceCache.TryGetValue(sid, out var cached) && Now() - cached.fetched < BALANCE_CACHE_SECS)
                    balance = cached.balance;
                else
                {
                    var result = WardenEconomy.Call("API_GetBalance", sid);
                    // Any result that is not a double, including null when the call fails, is
                    // stored as -1, and the -1 is cached as well.
                    balance = result is double d ? d : -1;
                    _balanceCache[sid] = (balance, Now());
                }
            }

            // Keeps enabled ranks whose permission is empty or held and whose balance rule is met,
            // then takes the highest Priority. With no economy plugin the balance stays -1, so
            // ranks with a requirement never qualify.
            return _data.Ranks
                .Where(r => r.Enabled)
                .Where(r => (string.IsNullOrEmpty(r.Permission) || permission.UserHasPermission(player.UserIDString, r.Permission)) &&
                            (r.MinBalance < 0 || balance >= r.MinBalance))
                .OrderByDescending(r => r.Priority)
                .FirstOrDefault();
        }

        #endregion

        #region Logging

        /// <summary>
        /// Appends one entry when logging is on and trims the oldest entries until the count is at
        /// most LogMaxEntries. Disk writes are left to the periodic timer.
        /// </summary>
        private void LogEntry(string steamId, string name, string message, string channel, bool filtered, bool muted)
        {
            if (!_data.Config.LogChat) return;
            _data.Log.Add(new ChatLogEntry
            {
                Id = System.Guid.NewGuid().ToString("N").Substring(0, 10),
                SteamId = steamId, DisplayName = name, Message = message,
                Channel = channel, Timestamp = Now(), WasFiltered = filtered, WasMuted = muted,
            });
            while (_data.Log.Count > _data.Config.LogMaxEntries) _data.Log.RemoveAt(0);
            _logDirty = true;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns the first online player whose id equals the text or whose name contains it,
        /// ignoring case; with an ambiguous partial name, list order decides.
        /// </summary>
        private BasePlayer FindPlayer(string nameOrId) =>
            BasePlayer.activePlayerList.FirstOrDefault(p =>
                p.UserIDString == nameOrId ||
                p.displayName.ToLower().Contains(nameOrId.ToLower()));

        /// <summary>
        /// Registers each non-empty rank permission; it is called both at start and after ranks are
        /// replaced.
        /// </summary>
        private void RegisterRankPermissions()
        {
            foreach (var rank in _data.Ranks.Where(r => !string.IsNullOrEmpty(r.Permission)))
                permission.RegisterPermission(rank.Permission, this);
        }

        /// <summary>
        /// All stored times and comparisons use whole Unix seconds in UTC.
        /// </summary>
        private long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Shows two units at most, rounded down: 90 gives "1m 30s", 3725 gives "1h 2m", 90061
        /// gives "1d 1h". Zero or negative input gives "0s".
        /// </summary>
        private string FormatTime(long secs)
        {
            if (secs <= 0) return "0s";
            if (secs < 60) return $"{secs}s";
            if (secs < 3600) return $"{secs/60}m {secs%60}s";
            if (secs < 86400) return $"{secs/3600}h {(secs%3600)/60}m";
            return $"{secs/86400}d {(secs%86400)/3600}h";
        }

        private void LoadData()
        {
            // A missing or empty file yields a fresh ChatData. A read error also yields fresh data
            // but sets _dataUnreadable, so the file on disk is kept.
            try { _data = Oxide.Core.Interface.Oxide.DataFileSystem.ReadObject<ChatData>("WardenChat") ?? new ChatData(); }
            catch (Exception ex) { PrintError($"[WardenChat] LoadData — {ex.Message}"); _data = new ChatData(); _dataUnreadable = true; }
        }

        private void SaveData()
        {
            // Once loading has failed, nothing is saved for the rest of the session, so changes
            // made in memory are lost at unload.
            if (_dataUnreadable) return;
            try { Oxide.Core.Interface.Oxide.DataFileSystem.WriteObject("WardenChat", _data); }
            catch (Exception ex) { PrintError($"[WardenChat] SaveData — {ex.Message}"); }
        }

        #endregion
    }
}
