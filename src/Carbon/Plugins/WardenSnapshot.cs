/*
 * Exports a JSON snapshot of each online and sleeping player's blueprints, playtime, wallet
 * balance, kit claim times, stats and clan tag, built from the live player lists plus four Oxide
 * data files, and offers console commands that write those values back after a wipe. A blueprint
 * restore applies at once to a player found by ID; otherwise it goes into a per-SteamID queue that
 * is saved to its own data file and used up in OnPlayerConnected. The stats, clan and kit commands
 * each read their data file, change one player's record and write the whole file back. Init loads
 * the queue first, and if that read fails the queue file is not written again while the plugin is
 * loaded. Every command except status ignores calls that are not server side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Plugins;
using Newtonsoft.Json;
using Oxide.Core;
using UnityEngine;

namespace Carbon.Plugins
{
    [Info("WardenSnapshot", "LanvaRel", "1.0.0")]
    [Description("Export player data for pre-wipe snapshots; restore BPs, stats, clans and kit cooldowns post-wipe")]
    public class WardenSnapshot : CarbonPlugin
    {
        /// <summary>
        /// Data file name for the offline blueprint queue, used by both Init and SavePendingBps.
        /// </summary>
        const string BP_QUEUE_FILE  = "WardenSnapshot_pending";
        /// <summary>
        /// Maps the raw SteamID string given to givebp to the shortnames waiting for that player;
        /// Init replaces it with the file contents.
        /// </summary>
        Dictionary<string, List<string>> _pendingBps = new();
        bool _queueUnreadable; // the queue file could not be read at load, so it is not written over

        // ─ Snapshot dataclass ──────────────────────────────────────────────────
        class PlayerSnapshot
        {
            [JsonProperty("steam_id")]       public string       SteamId      = "";
            [JsonProperty("display_name")]    public string       DisplayName  = "";
            [JsonProperty("playtime_secs")]   public int          PlaytimeSecs = 0;
            [JsonProperty("economy_bal")]     public double       EconomyBal   = 0;
            [JsonProperty("blueprints")]      public List<string> Blueprints   = new();
            /// <summary>
            /// Kit cooldowns and stats are held as JSON text, so the export shows them as quoted
            /// strings rather than nested objects, and as "{}" when the player has no record.
            /// </summary>
            [JsonProperty("kit_cooldowns")]   public string       KitCooldownsJson = "{}";
            [JsonProperty("stats_json")]      public string       StatsJson    = "{}";
            [JsonProperty("clan_tag")]        public string       ClanTag      = "";
            [JsonProperty("rank")]            public string       Rank         = "";
        }

        // ─ Generic data file readers ──────────────────────────────────────────
        // A missing file reads as null; an unreadable one is reported and the error passed on,
        // so no caller writes an empty copy over it.
        T SafeRead<T>(string filename) where T : class
        {
            // The bare throw passes the original exception on: export then stops with no reply,
            // while the set commands catch it, reply with an error and write nothing.
            try { return Interface.Oxide.DataFileSystem.ReadObject<T>(filename); }
            catch (Exception ex) { PrintError($"[WardenSnapshot] {filename} could not be read — {ex.Message}"); throw; }
        }

        // ─ Data class mirrors (for deserialising Oxide data files) ─────────────
        // Fields a mirror does not name are kept in Rest, so writing it back loses none of them.
        class Mirror { [JsonExtensionData] public Dictionary<string, object> Rest = new(); }
        class StatsData : Mirror { public Dictionary<string, PlayerStatRecord>    Players = new(); }
        /// <summary>
        /// KillStreak is kept when setstats rewrites the file, but no command sets it.
        /// </summary>
        class PlayerStatRecord : Mirror { public int Kills, Deaths, Suicides, Headshots, KillStreak; }

        class KitsData : Mirror { public Dictionary<string, PlayerKitRecord>     Players = new(); }
        /// <summary>
        /// setkits replaces LastClaimed as a whole and leaves ClaimCounts as it was.
        /// </summary>
        class PlayerKitRecord : Mirror { public Dictionary<string, long> LastClaimed = new(); public Dictionary<string, int> ClaimCounts = new(); }

        /// <summary>
        /// Only export reads this file and nothing writes it back, so it has no Rest bag.
        /// </summary>
        class EconomyData  { public Dictionary<string, PlayerWallet>        Wallets = new(); }
        class PlayerWallet { public double Balance; }

        class ClansData : Mirror { public List<Clan> Clans = new(); }
        /// <summary>
        /// Export uses Tag as a member's clan label and falls back to Id only when Tag is null.
        /// </summary>
        class Clan : Mirror { public string Id = "", Tag = ""; public List<ClanMember> Members = new(); }
        class ClanMember : Mirror { public string SteamId = "", DisplayName = "", Role = "member"; }

        // ─ Export ──────────────────────────────────────────────────────────────
        [ConsoleCommand("wardensnapshot.export")]
        void CmdExport(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // A missing file comes back null and the null checks below skip it; an unreadable one
            // throws and ends the export.
            var stats  = SafeRead<StatsData>("WardenStats");
            var kits   = SafeRead<KitsData>("WardenKits");
            var econ   = SafeRead<EconomyData>("WardenEconomy");
            var clans  = SafeRead<ClansData>("WardenClans");

            // Build steamId -> clanTag lookup
            var clanLookup = new Dictionary<string, string>();
            // A SteamID listed in two clans gets the tag of the clan that comes later in the list,
            // since each assignment overwrites the previous one.
            if (clans?.Clans != null)
                foreach (var c in clans.Clans)
                    foreach (var m in c.Members)
                        if (!string.IsNullOrEmpty(m.SteamId))
                            clanLookup[m.SteamId] = c.Tag ?? c.Id;

            var list = new List<PlayerSnapshot>();
            // Each player is exported only once; the active list is walked first, so for a player
            // in both lists the entry comes from the active loop.
            var seen = new HashSet<ulong>();

            foreach (var player in BasePlayer.activePlayerList)
            {
                if (!seen.Add(player.userID)) continue;
                list.Add(BuildSnap(player, stats, kits, econ, clanLookup));
            }
            foreach (var player in BasePlayer.sleepingPlayerList)
            {
                if (!seen.Add(player.userID)) continue;
                list.Add(BuildSnap(player, stats, kits, econ, clanLookup));
            }

            // The whole array is returned as one compact JSON reply.
            arg.ReplyWith(JsonConvert.SerializeObject(list));
        }

        PlayerSnapshot BuildSnap(BasePlayer player, StatsData stats, KitsData kits, EconomyData econ, Dictionary<string,string> clans)
        {
            // The SteamID string is the key used for every data file lookup below.
            var sid = player.UserIDString;
            // The (int) cast drops the fractional part of secondsConnected, so 3599.9 becomes
            // 3599.
            var snap = new PlayerSnapshot
            {
                SteamId      = sid,
                DisplayName  = player.displayName ?? "",
                PlaytimeSecs = (int)player.secondsConnected,
            };

            // Blueprints
            if (player.blueprints != null)
                foreach (var bp in ItemManager.GetItemDefinitions())
                    if (bp?.Blueprint != null && bp.Blueprint.userCraftable && player.blueprints.IsUnlocked(bp))
                        snap.Blueprints.Add(bp.shortname);

            // Economy
            if (econ?.Wallets != null && econ.Wallets.TryGetValue(sid, out var wallet))
                snap.EconomyBal = wallet.Balance;

            // Kit cooldowns
            if (kits?.Players != null && kits.Players.TryGetValue(sid, out var kitRec))
                snap.KitCooldownsJson = JsonConvert.SerializeObject(kitRec.LastClaimed ?? new Dictionary<string,long>());

            // Stats
            if (stats?.Players != null && stats.Players.TryGetValue(sid, out var statRec))
            {
                // With zero deaths the ratio is the kill count itself: 7 kills and 0 deaths gives
                // 7, while 7 kills and 3 deaths gives 2.333, rounded to 2.33.
                var kdr = statRec.Deaths == 0 ? statRec.Kills : (double)statRec.Kills / statRec.Deaths;
                snap.StatsJson = JsonConvert.SerializeObject(new { kills = statRec.Kills, deaths = statRec.Deaths, suicides = statRec.Suicides, headshots = statRec.Headshots, kd = System.Math.Round(kdr, 2) });
            }

            // Clan
            if (clans.TryGetValue(sid, out var tag)) snap.ClanTag = tag;

            return snap;
        }

        // ─ Restore: blueprints ─────────────────────────────────────────────────
        [ConsoleCommand("wardensnapshot.givebp")]
        void CmdGiveBp(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // Only the first two arguments are used; any more are ignored.
            if (arg.Args == null || arg.Args.Length < 2)
            { arg.ReplyWith("usage: wardensnapshot.givebp <steamid> <shortname>"); return; }

            var steamId  = arg.Args[0];
            var shortname = arg.Args[1];

            // The ID is parsed only to find an online player; the queue key stays the raw string
            // as typed.
            if (!ulong.TryParse(steamId, out var id)) { arg.ReplyWith($"error: bad steamid '{steamId}'"); return; }
            var item = ItemManager.FindItemDefinition(shortname);
            if (item == null) { arg.ReplyWith($"error: unknown item '{shortname}'"); return; }
            // An item without a blueprint gets an ok reply, not an error, and nothing is queued.
            if (item.Blueprint == null) { arg.ReplyWith($"ok: {shortname} has no blueprint, skipped"); return; }

            // When a player is found the blueprint is unlocked at once and nothing is queued.
            var player = BasePlayer.FindByID(id);
            if (player != null)
            {
                player.blueprints.Unlock(item);
                arg.ReplyWith($"ok: unlocked {shortname} for {player.displayName}");
                return;
            }

            // Queue for next login
            if (!_pendingBps.TryGetValue(steamId, out var queue))
                _pendingBps[steamId] = queue = new List<string>();
            // A shortname already queued is not added twice, and the file is written only when the
            // queue changes.
            if (!queue.Contains(shortname)) { queue.Add(shortname); SavePendingBps(); }
            arg.ReplyWith($"ok: queued {shortname} for {steamId} (offline)");
        }

        void SavePendingBps()
        {
            // While the queue file is flagged unreadable, queue changes stay in memory only.
            if (_queueUnreadable) return;
            // Write errors are logged and not thrown, so the calling command still sends its
            // reply.
            try { Interface.Oxide.DataFileSystem.WriteObject(BP_QUEUE_FILE, _pendingBps); }
            catch (Exception ex) { PrintError($"[WardenSnapshot] Failed to save pending BP queue: {ex.Message}"); }
        }

        void OnPlayerConnected(BasePlayer player)
        {
            if (player == null) return;
            // Players with no queue, or an empty one, are left alone.
            if (!_pendingBps.TryGetValue(player.UserIDString, out var queue) || queue.Count == 0) return;

            int gave = 0;
            foreach (var shortname in queue)
            {
                var item = ItemManager.FindItemDefinition(shortname);
                // Shortnames that no longer resolve to an item with a blueprint are skipped
                // without a message.
                if (item?.Blueprint == null) continue;
                player.blueprints.Unlock(item);
                gave++;
            }
            // The whole queue is removed, skipped names included, so they are not tried again.
            _pendingBps.Remove(player.UserIDString);
            SavePendingBps();
            if (gave > 0)
                SendReply(player, $"<color=#f97316>[WardenSnapshot]</color> {gave} blueprint(s) restored from pre-wipe snapshot.");
        }

        // ─ Restore: stats, clan (via direct Oxide data file manipulation) ──────
        [ConsoleCommand("wardensnapshot.setstats")]
        void CmdSetStats(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 2)
            { arg.ReplyWith("usage: wardensnapshot.setstats <steamid> <json>"); return; }

            var steamId = arg.Args[0];
            // The console splits arguments on spaces, so everything after the SteamID is joined
            // back into one JSON string; {"kills": 5} arrives as two pieces and is rejoined.
            var json    = string.Join(" ", arg.Args.Skip(1));
            try
            {
                var d = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                // A missing stats file starts a new root; an unreadable one throws into the catch
                // below, so nothing is written over it.
                var statsRoot = SafeRead<StatsData>("WardenStats") ?? new StatsData();
                if (!statsRoot.Players.TryGetValue(steamId, out var rec))
                    statsRoot.Players[steamId] = rec = new PlayerStatRecord();

                // Only the keys present change; a key left out keeps its stored value. A number
                // too big for an int throws and becomes the error reply.
                if (d.ContainsKey("kills"))    rec.Kills    = Convert.ToInt32(d["kills"]);
                if (d.ContainsKey("deaths"))   rec.Deaths   = Convert.ToInt32(d["deaths"]);
                if (d.ContainsKey("suicides")) rec.Suicides = Convert.ToInt32(d["suicides"]);
                if (d.ContainsKey("headshots"))rec.Headshots= Convert.ToInt32(d["headshots"]);

                Interface.Oxide.DataFileSystem.WriteObject("WardenStats", statsRoot);
                arg.ReplyWith($"ok: stats set for {steamId}");
            }
            catch (Exception ex) { arg.ReplyWith($"error: {ex.Message}"); }
        }

        [ConsoleCommand("wardensnapshot.setclan")]
        void CmdSetClan(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 2)
            { arg.ReplyWith("usage: wardensnapshot.setclan <steamid> <tag>"); return; }

            var sid    = arg.Args[0];
            var tag    = arg.Args[1];
            try
            {
                var root = SafeRead<ClansData>("WardenClans") ?? new ClansData();
                // Tags are matched ignoring case, so "ABC" joins an existing "abc" clan.
                var existing = root.Clans.FirstOrDefault(c => string.Equals(c.Tag, tag, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    // A new clan gets the lowercased tag as its Id.
                    existing = new Clan { Id = tag.ToLower(), Tag = tag };
                    root.Clans.Add(existing);
                }
                // Only this clan is checked for the member, so a player can belong to other clans
                // as well.
                if (!existing.Members.Any(m => m.SteamId == sid))
                {
                    // The display name comes from a player FindByID returns, and otherwise is the
                    // SteamID string itself.
                    string displayName = ulong.TryParse(sid, out var id) ? (BasePlayer.FindByID(id)?.displayName ?? sid) : sid;
                    existing.Members.Add(new ClanMember { SteamId = sid, DisplayName = displayName, Role = "member" });
                }
                Interface.Oxide.DataFileSystem.WriteObject("WardenClans", root);
                arg.ReplyWith($"ok: {sid} added to clan '{tag}'");
            }
            catch (Exception ex) { arg.ReplyWith($"error: {ex.Message}"); }
        }

        [ConsoleCommand("wardensnapshot.setkits")]
        void CmdSetKits(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 2)
            { arg.ReplyWith("usage: wardensnapshot.setkits <steamid> <json>"); return; }

            var steamId = arg.Args[0];
            var json    = string.Join(" ", arg.Args.Skip(1));
            try
            {
                // Values are kit claim times keyed by kit name, as stored in LastClaimed.
                var cooldowns = JsonConvert.DeserializeObject<Dictionary<string, long>>(json);
                var kitsRoot  = SafeRead<KitsData>("WardenKits") ?? new KitsData();
                if (!kitsRoot.Players.TryGetValue(steamId, out var rec))
                    kitsRoot.Players[steamId] = rec = new PlayerKitRecord();
                // The parsed dictionary replaces the old one, so kits not named in the JSON lose
                // their stored time.
                rec.LastClaimed = cooldowns;
                Interface.Oxide.DataFileSystem.WriteObject("WardenKits", kitsRoot);
                arg.ReplyWith($"ok: kit cooldowns set for {steamId}");
            }
            catch (Exception ex) { arg.ReplyWith($"error: {ex.Message}"); }
        }

        // ─ Blueprint wipe ──────────────────────────────────────────────────────
        [ConsoleCommand("wardenblueprints.wipe")]
        void CmdWipeBps(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            int count = 0;
            foreach (var player in BasePlayer.activePlayerList)
            {
                // Each player's PersistantPlayerInfo is replaced with a fresh empty record, and
                // the update is sent to the network at once.
                player.PersistantPlayerInfo = new ProtoBuf.PersistantPlayer();
                player.SendNetworkUpdateImmediate();
                count++;
            }
            foreach (var player in BasePlayer.sleepingPlayerList)
            {
                player.PersistantPlayerInfo = new ProtoBuf.PersistantPlayer();
                player.SendNetworkUpdateImmediate();
                count++;
            }
            // The count covers both lists, so it is the number of player objects changed.
            arg.ReplyWith($"ok: wiped blueprints for {count} players");
        }

        // ─ Status ──────────────────────────────────────────────────────────────
        [ConsoleCommand("wardensnapshot.status")]
        void CmdStatus(ConsoleSystem.Arg arg) =>
            arg.ReplyWith(JsonConvert.SerializeObject(new
            {
                ready   = true,
                version = "1.0.0",
                players = BasePlayer.activePlayerList.Count,
                sleepers= BasePlayer.sleepingPlayerList.Count,
                pending = _pendingBps.Count,
            }));

        /// <summary>
        /// Runs before any command can touch the queue, so the flag is set before the first save.
        /// </summary>
        void Init()
        {
            // A missing file gives an empty queue; an unreadable one sets the flag and keeps the
            // empty dictionary from the field initializer.
            try { _pendingBps = SafeRead<Dictionary<string, List<string>>>(BP_QUEUE_FILE) ?? new(); }
            catch { _queueUnreadable = true; }
            Puts($"[WardenSnapshot] Ready. Pending BP queues: {_pendingBps.Count}");
        }

        /// <summary>
        /// Saves the queue on unload, unless it was flagged unreadable at load.
        /// </summary>
        void Unload() => SavePendingBps();
    }
}
