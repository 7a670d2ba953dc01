/*
 * Keeps clans in a plugin data file, with an in-memory index from player ID to clan ID that is
 * rebuilt at load and kept in step by each command that adds or removes members. Server console
 * commands let an external panel create, edit, inspect and wipe clans, while player chat commands
 * handle joining, inviting, kicking, promoting, leaving and a clan bank whose transfers go through
 * the economy plugin. Game hooks route clan-only chat, refresh stored display names and warn about
 * friendly fire. Each change is followed by SaveData, which writes the whole data object unless
 * the file failed to load. Another plugin can read a player's tag or clan ID through two exported
 * API methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oxide.Core;
using Oxide.Core.Plugins;
using Oxide.Core.Configuration;
using Newtonsoft.Json;
using UnityEngine;

namespace Carbon.Plugins
{
    [Info("WardenClans", "LanvaRel", "1.0.0")]
    [Description("Clan system — membership, roles, clan bank, clan chat, tags. Managed via LanvaRel.")]
    public class WardenClans : CarbonPlugin
    {
        /// <summary>
        /// Lets hooks and commands find a player's clan without scanning every clan, so every
        /// change to a Members list must be mirrored here. One entry per ID means a player belongs
        /// to at most one clan as far as the index is concerned.
        /// </summary>
        private Dictionary<string, string> _memberIndex = new Dictionary<string, string>(); // steamId → clanId

        #region Data Structures

        /// <summary>
        /// Root object written to the "WardenClans" data file; config lives beside the clans, so a
        /// config change is saved by the same write.
        /// </summary>
        private class ClansData
        {
            public List<Clan> Clans = new List<Clan>();
            public ClansConfig Config = new ClansConfig();
        }

        /// <summary>
        /// Id is the key GetClan matches exactly and case-sensitively; the create command stores it
        /// lowercased and the Tag uppercased, and checks both for uniqueness.
        /// </summary>
        private class Clan
        {
            public string Id;
            public string Name;
            public string Tag;
            public string TagColour = "#f5a623";       // hex colour for tag in chat
            public string Description = "";
            public string OwnerSteamId;
            public List<ClanMember> Members = new List<ClanMember>();
            /// <summary>
            /// Stored as a double, but every display formats it with F0, so fractions are rounded
            /// away in chat.
            /// </summary>
            public double BankBalance;
            /// <summary>
            /// Unix seconds in UTC, taken from Now.
            /// </summary>
            public long CreatedAt;
            public bool Open;                          // anyone can join
            /// <summary>
            /// An entry lets that player join an invite-only clan; ClanJoin removes it on joining.
            /// </summary>
            public List<string> Invites = new List<string>(); // pending invite steamIds
        }

        private class ClanMember
        {
            public string SteamId;
            public string DisplayName;
            /// <summary>
            /// Compared as lowercase strings; invite and kick refuse only "member", so any other
            /// role string set through setrole gets officer rights there, while promote needs
            /// exactly "owner".
            /// </summary>
            public string Role;                        // "owner" | "officer" | "member"
            /// <summary>
            /// Unix seconds in UTC, taken from Now.
            /// </summary>
            public long JoinedAt;
        }

        private class ClansConfig
        {
            public double CreateCost;                  // cost to create a clan (0 = free)
            public bool ShowTagInChat = true;
            public bool EnableClanChat = true;
            public bool EnableClanBank = true;
            /// <summary>
            /// Checked with &gt;= in addmember, invite and join, so with 20 a clan already holding
            /// 20 members rejects the next one.
            /// </summary>
            public int MaxMembers = 20;
            public int MaxTagLength = 5;
            public string ChatPrefix = "[Clan]";
            public string ChatColour = "#60a5fa";
            public bool FriendlyFireWarning = true;    // warn when damaging clanmates
        }

        #endregion

        /// <summary>
        /// Everything reads through this object; it is replaced when loading fails, when Init
        /// throws, and its Config is replaced by setconfig.
        /// </summary>
        private ClansData _data;
        private bool _dataUnreadable; // the data file failed to load, so it is not written over

        /// <summary>
        /// Filled by the framework when a plugin of that name is loaded and null otherwise, which
        /// is why the bank paths check it before calling.
        /// </summary>
        [PluginReference] private Plugin WardenEconomy;
        [PluginReference] private Plugin WardenChat;

        #region Initialisation

        /// <summary>
        /// LoadData must run before RebuildIndex because the index is built from the loaded clans.
        /// If either throws, _data falls back to an empty ClansData so later hooks still have a
        /// non-null object to read.
        /// </summary>
        void Init()
        {
            Puts("[WardenClans] Initialising v1.0.0...");
            try
            {
                LoadData();
                RebuildIndex();
                Puts($"[WardenClans] Loaded — {_data.Clans.Count} clans, {_memberIndex.Count} members.");
            }
            catch (Exception ex) { PrintError("[WardenClans] FATAL: Init failed — " + ex.Message); _data = new ClansData(); }
            Puts("[WardenClans] Ready.");
        }

        /// <summary>
        /// Exceptions are swallowed so a failed write cannot stop the unload.
        /// </summary>
        void Unload() { try { SaveData(); } catch { } }
        #endregion

        #region Hooks

        /// <summary>
        /// Refreshes the stored DisplayName, which member lists, kick and promote match against. It
        /// saves whenever the player is indexed, even if the name did not change.
        /// </summary>
        void OnPlayerConnected(BasePlayer player)
        {
            if (player == null || player.IsNpc) return;
            // Update display name on connect
            if (_memberIndex.TryGetValue(player.UserIDString, out string clanId))
            {
                var clan = GetClan(clanId);
                var member = clan?.Members.FirstOrDefault(m => m.SteamId == player.UserIDString);
                if (member != null) member.DisplayName = player.displayName;
                SaveData();
            }
        }

        /// <summary>
        /// Returning a non-null value (true) stops the message from reaching normal chat; returning
        /// null lets it through. Only messages starting with "/c " or equal to "/c" in any case are
        /// taken.
        /// </summary>
        object OnPlayerChat(BasePlayer player, string message, ConVar.Chat.ChatChannel channel)
        {
            if (player == null || !_data.Config.EnableClanChat) return null;
            // Intercept /c <message> for clan-only chat
            if (!message.StartsWith("/c ") && !message.ToLower().Equals("/c")) return null;

            // Substring(3) drops the "/c " prefix; a bare "/c" has length 2, gives an empty
            // message and is swallowed with no reply.
            var msg = message.Length > 3 ? message.Substring(3).Trim() : "";
            if (string.IsNullOrEmpty(msg)) return true;

            var sid = player.UserIDString;
            if (!_memberIndex.TryGetValue(sid, out var clanId))
            {
                player.SendConsoleCommand("chat.add", 2, "0", "<color=#f87171>[Clans]</color> You are not in a clan.");
                return true;
            }

            var clan = GetClan(clanId);
            if (clan == null) return true;

            // Broadcast to all online clan members
            var role = clan.Members.FirstOrDefault(m => m.SteamId == sid)?.Role ?? "member";
            var tag = $"<color={clan.TagColour}>[{clan.Tag}]</color>";
            var rolePrefix = role == "owner" ? "★ " : role == "officer" ? "◆ " : "";
            // Player name and message are escaped so they cannot inject rich-text tags; tag and
            // colours come from stored data and are inserted as they are.
            var formatted = $"{tag} <color={_data.Config.ChatColour}>{rolePrefix}{EscapeRichText(player.displayName)}</color>: {EscapeRichText(msg)}";

            // Each member is looked up among online players, so offline members are skipped and
            // the sender, being a member, sees their own line.
            foreach (var member in clan.Members)
            {
                var target = BasePlayer.activePlayerList.FirstOrDefault(p => p.UserIDString == member.SteamId);
                target?.SendConsoleCommand("chat.add", 2, "0", formatted);
            }
            return true;
        }

        // Friendly fire warning
        object OnEntityTakeDamage(BaseCombatEntity entity, HitInfo info)
        {
            if (!_data.Config.FriendlyFireWarning) return null;
            var victim = entity as BasePlayer;
            var attacker = info?.InitiatorPlayer;
            if (victim == null || attacker == null || victim == attacker) return null;
            if (victim.IsNpc || attacker.IsNpc) return null;

            if (_memberIndex.TryGetValue(attacker.UserIDString, out var clanAttacker) &&
                _memberIndex.TryGetValue(victim.UserIDString, out var clanVictim) &&
                clanAttacker == clanVictim)
            {
                attacker.SendConsoleCommand("chat.add", 2, "0",
                    $"<color=#f87171>[Clans]</color> ⚠ Friendly fire — {victim.displayName} is in your clan.");
            }
            return null; // Allow damage — just warn
        }

        #endregion

        #region Console Commands (WardenPanel)

        /// <summary>
        /// Only acts on server-side callers. All arguments are joined with spaces and parsed as a
        /// full ClansConfig, so fields missing from the JSON take their class defaults rather than
        /// keeping current values; a JSON null also yields defaults.
        /// </summary>
        [ConsoleCommand("wardenclans.setconfig")]
        void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenclans.setconfig <json>"); return; }
            try { _data.Config = JsonConvert.DeserializeObject<ClansConfig>(string.Join(" ", arg.Args)) ?? new ClansConfig(); SaveData(); arg.ReplyWith("OK"); }
            catch (Exception ex) { arg.ReplyWith("ERROR " + ex.Message); }
        }

        /// <summary>
        /// For example "wardenclans.create Wolves wlf The Wolf Pack" gives id "wolves", tag "WLF",
        /// name "The Wolf Pack". The clan starts with no members and no OwnerSteamId; adding a
        /// member with role owner sets it.
        /// </summary>
        [ConsoleCommand("wardenclans.create")]
        void CmdCreate(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 3) { arg.ReplyWith("Usage: wardenclans.create <id> <tag> <name>"); return; }
            var id = arg.Args[0].ToLower();
            var tag = arg.Args[1].ToUpper();
            var name = string.Join(" ", arg.Args.Skip(2));
            // Both checks run after lowercasing and uppercasing, so a duplicate is rejected
            // whatever case was typed.
            if (_data.Clans.Any(c => c.Id == id)) { arg.ReplyWith("ERROR clan id '" + id + "' already exists"); return; }
            if (_data.Clans.Any(c => c.Tag == tag)) { arg.ReplyWith("ERROR tag '" + tag + "' already taken"); return; }
            var clan = new Clan { Id = id, Name = name, Tag = tag, CreatedAt = Now() };
            _data.Clans.Add(clan);
            SaveData();
            arg.ReplyWith("OK id=" + id + " tag=" + tag + " name=" + name);
        }

        /// <summary>
        /// The id is passed to GetClan as typed, so it must match the stored lowercase id. Members'
        /// index entries are removed first so they can join other clans once the clan is gone.
        /// </summary>
        [ConsoleCommand("wardenclans.delete")]
        void CmdDelete(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenclans.delete <clanid>"); return; }
            var clan = GetClan(arg.Args[0]);
            if (clan == null) { arg.ReplyWith("ERROR clan not found"); return; }
            foreach (var m in clan.Members) _memberIndex.Remove(m.SteamId);
            _data.Clans.Remove(clan);
            SaveData();
            arg.ReplyWith("OK deleted=" + clan.Id);
        }

        /// <summary>
        /// Checks run in order: already in this clan, clan full, then in any other clan. A player
        /// who is offline is stored with their ID as display name until OnPlayerConnected replaces
        /// it.
        /// </summary>
        [ConsoleCommand("wardenclans.addmember")]
        void CmdAddMember(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Usage: wardenclans.addmember <clanid> <steamid> [role]
            if (arg.Args == null || arg.Args.Length < 2) { arg.ReplyWith("Usage: wardenclans.addmember <clanid> <steamid> [role]"); return; }
            var clan = GetClan(arg.Args[0]);
            if (clan == null) { arg.ReplyWith("ERROR clan not found"); return; }
            var sid = arg.Args[1];
            var role = arg.Args.Length > 2 ? arg.Args[2].ToLower() : "member";
            if (clan.Members.Any(m => m.SteamId == sid)) { arg.ReplyWith("ERROR " + sid + " already in clan"); return; }
            if (clan.Members.Count >= _data.Config.MaxMembers) { arg.ReplyWith($"ERROR clan is full ({_data.Config.MaxMembers})"); return; }
            if (_memberIndex.ContainsKey(sid)) { arg.ReplyWith("ERROR " + sid + " already in another clan"); return; }
            var name = BasePlayer.activePlayerList.FirstOrDefault(p => p.UserIDString == sid)?.displayName ?? sid;
            clan.Members.Add(new ClanMember { SteamId = sid, DisplayName = name, Role = role, JoinedAt = Now() });
            // Setting role owner moves OwnerSteamId here but leaves the previous owner's role as
            // it was.
            if (role == "owner") clan.OwnerSteamId = sid;
            _memberIndex[sid] = clan.Id;
            SaveData();
            NotifyClan(clan, $"<color=#4ade80>{name}</color> has joined the clan.");
            arg.ReplyWith("OK added=" + sid + " role=" + role + " clan=" + clan.Id);
        }

        /// <summary>
        /// Removes the member from both the clan and the index. The notice is sent after removal,
        /// so the removed player does not receive it, and a clan left empty is kept, unlike in
        /// ClanLeave.
        /// </summary>
        [ConsoleCommand("wardenclans.removemember")]
        void CmdRemoveMember(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 2) { arg.ReplyWith("Usage: wardenclans.removemember <clanid> <steamid>"); return; }
            var clan = GetClan(arg.Args[0]);
            if (clan == null) { arg.ReplyWith("ERROR clan not found"); return; }
            var sid = arg.Args[1];
            var member = clan.Members.FirstOrDefault(m => m.SteamId == sid);
            if (member == null) { arg.ReplyWith("ERROR " + sid + " not in clan"); return; }
            clan.Members.Remove(member);
            _memberIndex.Remove(sid);
            NotifyClan(clan, $"<color=#f87171>{member.DisplayName}</color> has left the clan.");
            SaveData();
            arg.ReplyWith("OK removed=" + sid);
        }

        /// <summary>
        /// Any role string is accepted and lowercased; "owner" also moves OwnerSteamId without
        /// changing the previous owner's role.
        /// </summary>
        [ConsoleCommand("wardenclans.setrole")]
        void CmdSetRole(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 3) { arg.ReplyWith("Usage: wardenclans.setrole <clanid> <steamid> <role>"); return; }
            var clan = GetClan(arg.Args[0]);
            if (clan == null) { arg.ReplyWith("ERROR clan not found"); return; }
            var member = clan.Members.FirstOrDefault(m => m.SteamId == arg.Args[1]);
            if (member == null) { arg.ReplyWith("ERROR member not found"); return; }
            member.Role = arg.Args[2].ToLower();
            if (member.Role == "owner") clan.OwnerSteamId = member.SteamId;
            SaveData();
            arg.ReplyWith("OK " + member.SteamId + " role=" + member.Role);
        }

        /// <summary>
        /// Sets the balance to the given amount rather than adding to it.
        /// </summary>
        [ConsoleCommand("wardenclans.setbank")]
        void CmdSetBank(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 2) { arg.ReplyWith("Usage: wardenclans.setbank <clanid> <amount>"); return; }
            var clan = GetClan(arg.Args[0]);
            if (clan == null) { arg.ReplyWith("ERROR clan not found"); return; }
            if (!double.TryParse(arg.Args[1], out double amt)) { arg.ReplyWith("ERROR invalid amount"); return; }
            clan.BankBalance = amt;
            SaveData();
            arg.ReplyWith($"OK bank={clan.BankBalance}");
        }

        /// <summary>
        /// Replies with one summary per clan, giving the member count instead of the member list;
        /// JSON keys follow the property names, with "members" for the count.
        /// </summary>
        [ConsoleCommand("wardenclans.getall")]
        void CmdGetAll(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            var summaries = _data.Clans.Select(c => new {
                c.Id, c.Name, c.Tag, c.TagColour, c.Description, c.OwnerSteamId,
                members = c.Members.Count, c.BankBalance, c.Open, c.CreatedAt
            }).ToList();
            arg.ReplyWith(JsonConvert.SerializeObject(summaries));
        }

        /// <summary>
        /// Serializes the full Clan, including Members and Invites.
        /// </summary>
        [ConsoleCommand("wardenclans.getclan")]
        void CmdGetClan(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenclans.getclan <clanid>"); return; }
            var clan = GetClan(arg.Args[0]);
            if (clan == null) { arg.ReplyWith("ERROR not found"); return; }
            arg.ReplyWith(JsonConvert.SerializeObject(clan));
        }

        [ConsoleCommand("wardenclans.status")]
        void CmdStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // The member count is the number of index entries, not a sum over Members lists.
            arg.ReplyWith(JsonConvert.SerializeObject(new { clans = _data.Clans.Count, members = _memberIndex.Count, config = _data.Config }));
        }

        /// <summary>
        /// Clears clans and the index together but keeps the config.
        /// </summary>
        [ConsoleCommand("wardenclans.wipe")]
        void CmdWipe(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            var count = _data.Clans.Count;
            _data.Clans.Clear(); _memberIndex.Clear(); SaveData();
            arg.ReplyWith($"OK wiped={count} clans");
        }

        #endregion

        #region Chat Commands

        /// <summary>
        /// The first argument picks the subcommand case-insensitively. Only args[1] is passed on,
        /// so a name or amount containing spaces is cut at its first word; invite, kick and promote
        /// then match it as a partial name.
        /// </summary>
        [ChatCommand("clan")]
        void ChatClan(BasePlayer player, string cmd, string[] args)
        {
            if (args.Length == 0) { ShowClanInfo(player); return; }

            switch (args[0].ToLower())
            {
                case "info":   ShowClanInfo(player); break;
                case "members": ShowMembers(player); break;
                case "leave":  ClanLeave(player); break;
                case "invite": if (args.Length < 2) { SendReply(player, "Usage: /clan invite <name>"); return; } ClanInvite(player, args[1]); break;
                case "kick":   if (args.Length < 2) { SendReply(player, "Usage: /clan kick <name>"); return; } ClanKick(player, args[1]); break;
                case "promote":if (args.Length < 2) { SendReply(player, "Usage: /clan promote <name>"); return; } ClanPromote(player, args[1]); break;
                case "join":   if (args.Length < 2) { SendReply(player, "Usage: /clan join <clanid>"); return; } ClanJoin(player, args[1]); break;
                case "bank":   ShowBank(player); break;
                case "deposit":if (args.Length < 2) { SendReply(player, "Usage: /clan deposit <amount>"); return; } ClanDeposit(player, args[1]); break;
                case "withdraw":if (args.Length < 2) { SendReply(player, "Usage: /clan withdraw <amount>"); return; } ClanWithdraw(player, args[1]); break;
                default: SendReply(player, "<color=#f5a623>[Clans]</color> Commands: /clan info | members | leave | invite | kick | promote | join | bank | deposit | withdraw"); break;
            }
        }

        /// <summary>
        /// Joins the words with single spaces and sends the same formatted line as the chat hook to
        /// each online member.
        /// </summary>
        [ChatCommand("c")]
        void ChatC(BasePlayer player, string cmd, string[] args)
        {
            if (!_data.Config.EnableClanChat) return;
            if (args.Length == 0) { SendReply(player, "Usage: /c <message>"); return; }
            var msg = string.Join(" ", args);
            var sid = player.UserIDString;
            if (!_memberIndex.TryGetValue(sid, out var clanId)) { SendReply(player, "<color=#f87171>[Clans]</color> You are not in a clan."); return; }
            var clan = GetClan(clanId);
            if (clan == null) return;
            var role = clan.Members.FirstOrDefault(m => m.SteamId == sid)?.Role ?? "member";
            var tag = $"<color={clan.TagColour}>[{clan.Tag}]</color>";
            var rolePrefix = role == "owner" ? "★ " : role == "officer" ? "◆ " : "";
            var formatted = $"{tag} <color={_data.Config.ChatColour}>{rolePrefix}{EscapeRichText(player.displayName)}</color>: {EscapeRichText(msg)}";
            foreach (var member in clan.Members)
            {
                var target = BasePlayer.activePlayerList.FirstOrDefault(p => p.UserIDString == member.SteamId);
                target?.SendConsoleCommand("chat.add", 2, "0", formatted);
            }
        }

        #endregion

        #region WardenChat Integration API

        /// <summary>
        /// Returns the coloured tag with a trailing space ready to put before a name, for example
        /// "&lt;color=#f5a623&gt;[WLF]&lt;/color&gt; ". It returns null when tags are off, the
        /// player is not indexed or the clan is missing.
        /// </summary>
        [HookMethod("API_GetClanTag")]
        public string API_GetClanTag(string steamId)
        {
            if (!_data.Config.ShowTagInChat) return null;
            if (!_memberIndex.TryGetValue(steamId, out var clanId)) return null;
            var clan = GetClan(clanId);
            return clan != null ? $"<color={clan.TagColour}>[{clan.Tag}]</color> " : null;
        }

        /// <summary>
        /// TryGetValue leaves id null when the player is not indexed, so the caller gets null.
        /// </summary>
        [HookMethod("API_GetClanId")]
        public string API_GetClanId(string steamId)
        {
            _memberIndex.TryGetValue(steamId, out var id);
            return id;
        }

        #endregion

        #region Core Clan Logic

        /// <summary>
        /// The currency symbol comes from the economy plugin, falling back to "$" when the plugin
        /// is absent or returns null. F0 rounds the balance, so 1234.6 shows as 1235.
        /// </summary>
        void ShowClanInfo(BasePlayer player)
        {
            var sid = player.UserIDString;
            if (!_memberIndex.TryGetValue(sid, out var clanId)) { SendReply(player, "<color=#f87171>[Clans]</color> You are not in a clan. Use /clan join <id> or ask for an invite."); return; }
            var clan = GetClan(clanId);
            if (clan == null) return;
            var sym = WardenEconomy == null ? "$" : (string)WardenEconomy.Call("API_GetCurrencySymbol") ?? "$";
            SendReply(player, $"<color={clan.TagColour}>[{clan.Tag}]</color> <color=#fff>{clan.Name}</color>\n" +
                $"  Members: {clan.Members.Count}/{_data.Config.MaxMembers}  Bank: {sym}{clan.BankBalance:F0}  {(clan.Open ? "Open" : "Invite-only")}");
        }

        /// <summary>
        /// Each member shows a role symbol (★ owner, ◆ officer, • other) and is green if found
        /// among online players, grey otherwise.
        /// </summary>
        void ShowMembers(BasePlayer player)
        {
            var sid = player.UserIDString;
            if (!_memberIndex.TryGetValue(sid, out var clanId)) { SendReply(player, "<color=#f87171>[Clans]</color> You are not in a clan."); return; }
            var clan = GetClan(clanId);
            var lines = string.Join(", ", clan.Members.Select(m => {
                var role = m.Role == "owner" ? "★" : m.Role == "officer" ? "◆" : "•";
                var online = BasePlayer.activePlayerList.Any(p => p.UserIDString == m.SteamId);
                return $"<color={( online ? "#4ade80" : "#64748b")}>{role} {m.DisplayName}</color>";
            }));
            SendReply(player, $"<color=#f5a623>[Clans]</color> Members: {lines}");
        }

        /// <summary>
        /// Symbol and currency name fall back to "$" and "Credits" when the economy plugin is
        /// absent or returns null.
        /// </summary>
        void ShowBank(BasePlayer player)
        {
            if (!_data.Config.EnableClanBank) { SendReply(player, "<color=#f87171>[Clans]</color> Clan bank is disabled."); return; }
            var sid = player.UserIDString;
            if (!_memberIndex.TryGetValue(sid, out var clanId)) { SendReply(player, "<color=#f87171>[Clans]</color> You are not in a clan."); return; }
            var clan = GetClan(clanId);
            var sym = WardenEconomy == null ? "$" : (string)WardenEconomy.Call("API_GetCurrencySymbol") ?? "$";
            var cur = WardenEconomy == null ? "Credits" : (string)WardenEconomy.Call("API_GetCurrencyName") ?? "Credits";
            SendReply(player, $"<color=#f5a623>[Clans]</color> Clan bank: <color=#f5a623>{sym}{clan.BankBalance:F0} {cur}</color>. Use /clan deposit <amount> or /clan withdraw <amount>.");
        }

        /// <summary>
        /// The clan is credited only after API_TryDeduct reports success; a null result counts as
        /// failure, so the clan balance stays unchanged whenever the player was not charged.
        /// </summary>
        void ClanDeposit(BasePlayer player, string amtStr)
        {
            if (!_data.Config.EnableClanBank) { SendReply(player, "<color=#f87171>[Clans]</color> Clan bank is disabled."); return; }
            if (WardenEconomy == null) { SendReply(player, "<color=#f87171>[Clans]</color> Economy not available."); return; }
            // Zero, negative, NaN and unparsable amounts are rejected before any economy call is made.
            if (!double.TryParse(amtStr, out var amt) || double.IsNaN(amt) || amt <= 0) { SendReply(player, "Invalid amount."); return; }
            var sid = player.UserIDString;
            if (!_memberIndex.TryGetValue(sid, out var clanId)) { SendReply(player, "<color=#f87171>[Clans]</color> You are not in a clan."); return; }
            var clan = GetClan(clanId);
            bool deducted = (bool)(WardenEconomy.Call("API_TryDeduct", sid, amt, "Clan deposit to [" + clan.Tag + "]") ?? false);
            if (!deducted) { SendReply(player, "<color=#f87171>[Clans]</color> Insufficient balance."); return; }
            clan.BankBalance += amt;
            SaveData();
            var sym = (string)WardenEconomy.Call("API_GetCurrencySymbol") ?? "$";
            SendReply(player, $"<color=#4ade80>[Clans]</color> Deposited {sym}{amt:F0} into clan bank. New balance: {sym}{clan.BankBalance:F0}");
            NotifyClan(clan, $"{player.displayName} deposited {sym}{amt:F0} into the clan bank.");
        }

        /// <summary>
        /// Only roles other than "member" may withdraw, and a player missing from Members gets null
        /// and is refused. The clan balance is lowered before the economy call that pays the
        /// player. For example, a balance of 500 and a withdrawal of 200 leave 300, and the player
        /// receives 200.
        /// </summary>
        void ClanWithdraw(BasePlayer player, string amtStr)
        {
            if (!_data.Config.EnableClanBank) { SendReply(player, "<color=#f87171>[Clans]</color> Clan bank is disabled."); return; }
            if (WardenEconomy == null) { SendReply(player, "<color=#f87171>[Clans]</color> Economy not available."); return; }
            if (!double.TryParse(amtStr, out var amt) || double.IsNaN(amt) || amt <= 0) { SendReply(player, "Invalid amount."); return; }
            var sid = player.UserIDString;
            if (!_memberIndex.TryGetValue(sid, out var clanId)) { SendReply(player, "<color=#f87171>[Clans]</color> You are not in a clan."); return; }
            var clan = GetClan(clanId);
            // Only officers and owner can withdraw
            var role = clan.Members.FirstOrDefault(m => m.SteamId == sid)?.Role;
            if (role == null || role == "member") { SendReply(player, "<color=#f87171>[Clans]</color> Only officers and owners can withdraw."); return; }
            // Withdrawing exactly the balance is allowed, so 500 from 500 leaves 0.
            if (clan.BankBalance < amt) { SendReply(player, $"<color=#f87171>[Clans]</color> Insufficient clan funds (have {clan.BankBalance:F0})."); return; }
            clan.BankBalance -= amt;
            WardenEconomy.Call("API_TryDeduct", sid, -amt, "Clan withdrawal from [" + clan.Tag + "]"); // negative deduct = add
            SaveData();
            var sym = (string)WardenEconomy.Call("API_GetCurrencySymbol") ?? "$";
            SendReply(player, $"<color=#4ade80>[Clans]</color> Withdrew {sym}{amt:F0} from clan bank.");
            NotifyClan(clan, $"{player.displayName} withdrew {sym}{amt:F0} from the clan bank.");
        }

        /// <summary>
        /// An owner may leave only as the last member; a clan left with no members is deleted. The
        /// leave notice goes out after removal, so the leaver is not among the recipients.
        /// </summary>
        void ClanLeave(BasePlayer player)
        {
            var sid = player.UserIDString;
            if (!_memberIndex.TryGetValue(sid, out var clanId)) { SendReply(player, "<color=#f87171>[Clans]</color> You are not in a clan."); return; }
            var clan = GetClan(clanId);
            var member = clan.Members.FirstOrDefault(m => m.SteamId == sid);
            if (member?.Role == "owner" && clan.Members.Count > 1)
            {
                SendReply(player, "<color=#f87171>[Clans]</color> Transfer ownership before leaving.");
                return;
            }
            clan.Members.Remove(member);
            _memberIndex.Remove(sid);
            if (clan.Members.Count == 0) _data.Clans.Remove(clan);
            else NotifyClan(clan, $"<color=#f87171>{player.displayName}</color> has left the clan.");
            SaveData();
            // Uses the clan object captured earlier, so the reply still works after the clan was
            // deleted.
            SendReply(player, "<color=#f5a623>[Clans]</color> You have left [" + clan.Tag + "] " + clan.Name + ".");
        }

        /// <summary>
        /// The target is the first online player whose name contains the text, ignoring case, so
        /// "bo" matches whichever of "Bob" or "Robot" comes first in the active player list. A
        /// repeat invite adds no duplicate entry.
        /// </summary>
        void ClanInvite(BasePlayer inviter, string targetName)
        {
            var sid = inviter.UserIDString;
            if (!_memberIndex.TryGetValue(sid, out var clanId)) { SendReply(inviter, "<color=#f87171>[Clans]</color> You are not in a clan."); return; }
            var clan = GetClan(clanId);
            var role = clan.Members.FirstOrDefault(m => m.SteamId == sid)?.Role ?? "member";
            if (role == "member") { SendReply(inviter, "<color=#f87171>[Clans]</color> Only officers and owners can invite."); return; }
            if (clan.Members.Count >= _data.Config.MaxMembers) { SendReply(inviter, "<color=#f87171>[Clans]</color> Clan is full."); return; }
            var target = BasePlayer.activePlayerList.FirstOrDefault(p => p.displayName.ToLower().Contains(targetName.ToLower()));
            if (target == null) { SendReply(inviter, "<color=#f87171>[Clans]</color> Player '" + targetName + "' not found online."); return; }
            if (_memberIndex.ContainsKey(target.UserIDString)) { SendReply(inviter, "<color=#f87171>[Clans]</color> That player is already in a clan."); return; }
            if (!clan.Invites.Contains(target.UserIDString)) clan.Invites.Add(target.UserIDString);
            SaveData();
            SendReply(inviter, "<color=#4ade80>[Clans]</color> Invited " + target.displayName + ".");
            target.SendConsoleCommand("chat.add", 2, "0", "<color=#f5a623>[Clans]</color> You have been invited to <color=" + clan.TagColour + ">[" + clan.Tag + "]</color> " + clan.Name + ". Type /clan join " + clan.Id + " to accept.");
        }

        /// <summary>
        /// The id is matched as typed, so it must be lowercase like the stored id. Open clans admit
        /// anyone; invite-only clans need an entry in Invites. Joiners always start as "member".
        /// </summary>
        void ClanJoin(BasePlayer player, string clanId)
        {
            var sid = player.UserIDString;
            if (_memberIndex.ContainsKey(sid)) { SendReply(player, "<color=#f87171>[Clans]</color> You are already in a clan. Use /clan leave first."); return; }
            var clan = GetClan(clanId);
            if (clan == null) { SendReply(player, "<color=#f87171>[Clans]</color> Clan '" + clanId + "' not found."); return; }
            if (!clan.Open && !clan.Invites.Contains(sid)) { SendReply(player, "<color=#f87171>[Clans]</color> This clan is invite-only."); return; }
            if (clan.Members.Count >= _data.Config.MaxMembers) { SendReply(player, "<color=#f87171>[Clans]</color> Clan is full."); return; }
            clan.Invites.Remove(sid);
            clan.Members.Add(new ClanMember { SteamId = sid, DisplayName = player.displayName, Role = "member", JoinedAt = Now() });
            _memberIndex[sid] = clan.Id;
            SaveData();
            NotifyClan(clan, $"<color=#4ade80>{player.displayName}</color> has joined the clan!");
            SendReply(player, "<color=#4ade80>[Clans]</color> Welcome to <color=" + clan.TagColour + ">[" + clan.Tag + "]</color> " + clan.Name + "!");
        }

        /// <summary>
        /// Officers and owners may kick, and the target is the first member whose display name
        /// contains the text, ignoring case. The owner cannot be kicked, but officers can kick
        /// other officers. The kicked player, if online, gets a separate message after the clan
        /// notice.
        /// </summary>
        void ClanKick(BasePlayer kicker, string targetName)
        {
            var sid = kicker.UserIDString;
            if (!_memberIndex.TryGetValue(sid, out var clanId)) { SendReply(kicker, "<color=#f87171>[Clans]</color> You are not in a clan."); return; }
            var clan = GetClan(clanId);
            var kickerRole = clan.Members.FirstOrDefault(m => m.SteamId == sid)?.Role ?? "member";
            if (kickerRole == "member") { SendReply(kicker, "<color=#f87171>[Clans]</color> Only officers and owners can kick."); return; }
            var target = clan.Members.FirstOrDefault(m => m.DisplayName.ToLower().Contains(targetName.ToLower()));
            if (target == null) { SendReply(kicker, "<color=#f87171>[Clans]</color> '" + targetName + "' not found in clan."); return; }
            if (target.Role == "owner") { SendReply(kicker, "<color=#f87171>[Clans]</color> Cannot kick the owner."); return; }
            clan.Members.Remove(target);
            _memberIndex.Remove(target.SteamId);
            SaveData();
            NotifyClan(clan, $"<color=#f87171>{target.DisplayName}</color> was kicked from the clan.");
            BasePlayer.activePlayerList.FirstOrDefault(p => p.UserIDString == target.SteamId)
                ?.SendConsoleCommand("chat.add", 2, "0", "<color=#f87171>[Clans]</color> You were kicked from [" + clan.Tag + "] " + clan.Name + ".");
        }

        /// <summary>
        /// Only the owner may promote, and the owner is excluded from the name match. A member
        /// becomes officer; any other role becomes owner, after which the previous owner becomes
        /// officer and OwnerSteamId moves. For example, owner A promoting member B twice makes B
        /// officer, then owner with A as officer.
        /// </summary>
        void ClanPromote(BasePlayer promoter, string targetName)
        {
            var sid = promoter.UserIDString;
            if (!_memberIndex.TryGetValue(sid, out var clanId)) { SendReply(promoter, "<color=#f87171>[Clans]</color> You are not in a clan."); return; }
            var clan = GetClan(clanId);
            var promoterRole = clan.Members.FirstOrDefault(m => m.SteamId == sid)?.Role;
            if (promoterRole != "owner") { SendReply(promoter, "<color=#f87171>[Clans]</color> Only the owner can promote."); return; }
            var target = clan.Members.FirstOrDefault(m => m.DisplayName.ToLower().Contains(targetName.ToLower()) && m.SteamId != sid);
            if (target == null) { SendReply(promoter, "<color=#f87171>[Clans]</color> '" + targetName + "' not found."); return; }
            target.Role = target.Role == "member" ? "officer" : "owner";
            if (target.Role == "owner") { clan.Members.First(m => m.SteamId == sid).Role = "officer"; clan.OwnerSteamId = target.SteamId; } // swap
            SaveData();
            NotifyClan(clan, $"{target.DisplayName} is now a <color=#f5a623>{target.Role}</color>.");
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Linear scan with exact, case-sensitive matching; returns null when no clan has that id.
        /// </summary>
        private Clan GetClan(string id) => _data.Clans.FirstOrDefault(c => c.Id == id);

        /// <summary>
        /// Clears first so stale entries vanish; if an ID appears in two clans, the later clan in
        /// list order wins.
        /// </summary>
        private void RebuildIndex()
        {
            _memberIndex.Clear();
            foreach (var clan in _data.Clans)
                foreach (var m in clan.Members)
                    _memberIndex[m.SteamId] = clan.Id;
        }

        /// <summary>
        /// Sends the message, prefixed with the clan's coloured tag, to each member currently
        /// online.
        /// </summary>
        private void NotifyClan(Clan clan, string msg)
        {
            foreach (var member in clan.Members)
            {
                var p = BasePlayer.activePlayerList.FirstOrDefault(x => x.UserIDString == member.SteamId);
                p?.SendConsoleCommand("chat.add", 2, "0", $"<color={clan.TagColour}>[{clan.Tag}]</color> {msg}");
            }
        }

        private long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static string EscapeRichText(string text) => string.IsNullOrEmpty(text) ? text : text.Replace("<", "<\u200B");

        /// <summary>
        /// A null result is replaced with an empty ClansData. On an exception the empty data is
        /// used and _dataUnreadable is set, which makes every later SaveData return early, leaving
        /// the file on disk as it was.
        /// </summary>
        private void LoadData() { try { _data = Interface.Oxide.DataFileSystem.ReadObject<ClansData>("WardenClans") ?? new ClansData(); } catch (Exception ex) { PrintError("[WardenClans] LoadData — " + ex.Message); _data = new ClansData(); _dataUnreadable = true; } }
        /// <summary>
        /// Writes the whole data object on each call. Errors are logged rather than thrown, so
        /// callers go on to send their normal replies.
        /// </summary>
        private void SaveData() { if (_dataUnreadable) return; try { Interface.Oxide.DataFileSystem.WriteObject("WardenClans", _data); } catch (Exception ex) { PrintError("[WardenClans] SaveData — " + ex.Message); } }

        #endregion
    }
}
