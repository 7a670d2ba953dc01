/*
 * Implements a Carbon plugin for a Rust server that blocks player damage to building blocks and
 * listed deployables according to configurable rules, limits raiding to scheduled UTC time
 * windows, and kicks connecting players found in a ban list fetched over HTTP. Settings and raid
 * windows live in one GuardData object, loaded from the plugin data file in Init and written back
 * after each console change and on Unload. The OnEntityTakeDamage hook reads that data to apply
 * the raid-hour check first and then the owner, team, auth and damage-type exemptions. A repeating
 * timer calls FetchBanCache, which swaps in a new in-memory dictionary that OnUserConnected
 * consults. Server-side console commands replace the config or windows from JSON, report status,
 * list or edit tool cupboard auths, and manage the ban cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Carbon.Plugins;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oxide.Core;
using UnityEngine;
using Network;
using Rust;

namespace Carbon.Plugins
{
    [Info("WardenGuard", "LanvaRel", "1.1.0")]
    [Description("Structure protection rules, raid hour scheduling, and TC auth management. Fully managed via LanvaRel.")]
    public class WardenGuard : CarbonPlugin
    {
        // =======================================================================
        //  DATA MODEL
        // =======================================================================

        private class GuardData
        {
            /// <summary>
            /// Holds every setting; it is replaced as a whole by wardenguard.setconfig.
            /// </summary>
            public GuardConfig Config      = new GuardConfig();
            /// <summary>
            /// Raid windows are checked in list order, and the first enabled match opens raiding;
            /// an empty list means raiding is never open.
            /// </summary>
            public List<RaidWindow> RaidWindows = new List<RaidWindow>();
        }

        /// <summary>
        /// Serialized field by field into the data file and exchanged as JSON by the getconfig and
        /// setconfig commands, so renaming a field changes the wire and file format.
        /// </summary>
        private class GuardConfig
        {
            // Protection rules
            public bool EnableStructureProtection = false;
            /// <summary>
            /// When true, protection applies only while the owner is not in the active player list;
            /// an online owner's structures take normal damage.
            /// </summary>
            public bool ProtectWhileOwnerOffline  = false;
            /// <summary>
            /// Takes effect only when BlockOutsideRaidHours is also true; the raid-hour check then
            /// runs before, and independently of, EnableStructureProtection.
            /// </summary>
            public bool EnableRaidHours           = false;
            /// <summary>
            /// Applied by running decay.scale 0 at Init; setconfig also writes decay.scale 1 when
            /// this is false.
            /// </summary>
            public bool DisableDecay              = false;
            /// <summary>
            /// The Allow flags below are exemptions that let damage through; each is tested only
            /// after the structure is known to have an owner.
            /// </summary>
            public bool AllowSelfDamage           = true;
            public bool AllowTeamDamage           = true;
            public bool AllowAuthedDamage         = true;
            /// <summary>
            /// Covers both Explosion and Heat damage types.
            /// </summary>
            public bool AllowExplosiveDamage      = true;
            public string Timezone                = "UTC";
            public bool BlockOutsideRaidHours     = true;
            /// <summary>
            /// Sent to the attacker in chat when NotifyOnBlock is true.
            /// </summary>
            public string BlockedMessage          = "Raiding is not allowed outside raid hours.";
            public bool NotifyOnBlock             = true;

            // Network bans
            public bool   EnableNetworkBans       = true;
            /// <summary>
            /// The base URL for the ban list request; a trailing slash is trimmed before
            /// "/bans?limit=500" is appended.
            /// </summary>
            public string AuthApiUrl              = "https://auth.bans-service.example";
            /// <summary>
            /// An empty token disables fetching entirely, even when EnableNetworkBans is true.
            /// </summary>
            public string LicenceToken            = "";
            /// <summary>
            /// Multiplied by 60 to give the timer interval in seconds, so the default of 5
            /// refreshes every 300 seconds.
            /// </summary>
            public int    BanCacheRefreshMins     = 5;   // how often to refresh ban cache
            /// <summary>
            /// Compared against the hours since the last successful fetch only while the cache is
            /// marked invalid.
            /// </summary>
            public int    BanGraceHours           = 2;   // keep enforcing bans for N hours if API is unreachable
        }

        /// <summary>
        /// Times are minutes of a UTC day; an end earlier than the start makes the window run past
        /// midnight into the next day.
        /// </summary>
        private class RaidWindow
        {
            /// <summary>
            /// The "N" format is 32 hex digits without hyphens, so this keeps the first eight as a
            /// short id.
            /// </summary>
            public string Id          = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name        = "Raid Window";
            public bool   Enabled     = true;
            /// <summary>
            /// -1 means every day; 0 to 6 follow System.DayOfWeek, where 0 is Sunday.
            /// </summary>
            public int    DayOfWeek   = -1;
            public int    StartHour   = 18;
            public int    StartMinute = 0;
            public int    EndHour     = 22;
            public int    EndMinute   = 0;
        }

        // =======================================================================
        //  NETWORK BANS
        // =======================================================================

        // In-memory ban cache: steam_id -> ban entry
        private Dictionary<string, BanEntry> _banCache = new Dictionary<string, BanEntry>();
        /// <summary>
        /// MinValue makes the stale-hours figure enormous before the first successful fetch, so
        /// OnUserConnected enforces nothing until one completes.
        /// </summary>
        private DateTime _cacheLastFetched = DateTime.MinValue;
        /// <summary>
        /// Set true only after a response has been parsed into a new cache, and false when a
        /// request fails; a parse error leaves it unchanged.
        /// </summary>
        private bool     _cacheValid       = false;
        /// <summary>
        /// Kept so the repeating refresh can be destroyed on Unload and on a licence change.
        /// </summary>
        private Oxide.Plugins.Timer _banRefreshTimer;

        /// <summary>
        /// The value stored per Steam id in the cache; SteamId repeats the dictionary key.
        /// </summary>
        private class BanEntry
        {
            public string SteamId  { get; set; }
            public string Reason   { get; set; }
            public string BannedBy { get; set; }
        }

        /// <summary>
        /// Property names match the snake_case keys of the JSON reply so Newtonsoft maps them
        /// without attributes.
        /// </summary>
        private class BanListResponse
        {
            public List<BanRecord> bans  { get; set; }
            public int             total { get; set; }
        }

        /// <summary>
        /// A steam_id that is null or empty is skipped when the cache is built.
        /// </summary>
        private class BanRecord
        {
            public string steam_id     { get; set; }
            public string reason       { get; set; }
            public string banned_by    { get; set; }
            public string display_name { get; set; }
        }

        private class BanCheckResult
        {
            public bool   banned { get; set; }
            public string reason { get; set; }
        }

        // =======================================================================
        //  STATE
        // =======================================================================

        private GuardData _data;
        /// <summary>
        /// Set only by LoadData on a read exception; SaveData then refuses to write, so the
        /// unreadable file on disk is kept instead of being replaced by defaults.
        /// </summary>
        private bool _dataUnreadable; // the data file failed to load, so it is not written over

        // =======================================================================
        //  LIFECYCLE
        // =======================================================================

        private void Init()
        {
            Puts("[WardenGuard] Initialising v1.1.0...");

            // LoadData catches its own read errors, and this outer catch covers anything else, so
            // _data is always non-null once this block ends.
            try
            {
                LoadData();
                Puts($"[WardenGuard] Loaded — protection={_data.Config.EnableStructureProtection}, raidHours={_data.Config.EnableRaidHours}, windows={_data.RaidWindows.Count}, networkBans={_data.Config.EnableNetworkBans}");
            }
            catch (Exception e)
            {
                PrintError($"[WardenGuard] FATAL: Init failed — {e.Message}");
                _data = new GuardData();
            }

            // Only forces decay off here; a false value leaves the server's current decay.scale
            // untouched at startup.
            if (_data.Config.DisableDecay)
                ConsoleSystem.Run(ConsoleSystem.Option.Server, "decay.scale 0");

            // Start network ban system
            if (_data.Config.EnableNetworkBans && !string.IsNullOrEmpty(_data.Config.LicenceToken))
            {
                // Fetches once right away so the cache fills before the first timer tick.
                FetchBanCache();
                int refreshSecs = _data.Config.BanCacheRefreshMins * 60;
                _banRefreshTimer = timer.Every(refreshSecs, FetchBanCache);
                Puts($"[WardenGuard] Network ban enforcement active — refresh every {_data.Config.BanCacheRefreshMins}min");
            }
            else if (_data.Config.EnableNetworkBans)
            {
                Puts("[WardenGuard] Network bans enabled but no LicenceToken set — skipping.");
            }

            Puts("[WardenGuard] Ready.");
        }

        private void Unload()
        {
            // Stops the refresh timer before saving so no new fetch starts after unload; a save
            // failure is swallowed so unloading still completes.
            _banRefreshTimer?.Destroy();
            try { SaveData(); } catch { }
        }

        // =======================================================================
        //  NETWORK BAN ENFORCEMENT
        // =======================================================================

        private void OnUserConnected(Network.Connection connection)
        {
            // Oxide-style hook called for each new connection; it only kicks and never blocks by
            // return value.
            if (!_data.Config.EnableNetworkBans) return;

            // If API is down beyond grace period — allow (fail open)
            if (!_cacheValid)
            {
                // Example with the default grace of 2 hours: a failed fetch 90 minutes after the
                // last success keeps enforcing the old entries, while one 3 hours after lets
                // everyone in.
                double hoursStale = (DateTime.UtcNow - _cacheLastFetched).TotalHours;
                if (hoursStale > _data.Config.BanGraceHours)
                    return;
            }

            // The cache is keyed by the decimal string of the Steam id, matching the steam_id text
            // from the API.
            string steamId = connection.userid.ToString();

            if (!_banCache.TryGetValue(steamId, out BanEntry ban))
                return;

            string reason = !string.IsNullOrEmpty(ban.Reason) ? ban.Reason : "Banned from this network";
            // The kick text shows the ban reason, or a generic line when the API gave none.
            Network.Net.sv.Kick(connection, $"[LanvaRel] You are network banned: {reason}", false);
            Puts($"[WardenGuard] Kicked banned player {steamId} — {reason}");
        }

        // =======================================================================
        //  HOOKS
        // =======================================================================

        private object OnEntityTakeDamage(BaseCombatEntity entity, HitInfo info)
        {
            // Returning null lets the damage proceed, and returning a non-null value cancels it
            // under the Oxide hook convention that Carbon follows.
            if (entity == null || info == null) return null;

            // Only building blocks and these deployable types are guarded; damage to anything else
            // passes untouched.
            bool isBuilding   = entity is BuildingBlock;
            bool isDeployable = entity is Door || entity is StorageContainer ||
                                entity is BaseOven || entity is SleepingBag ||
                                entity is AutoTurret || entity is Barricade;

            if (!isBuilding && !isDeployable) return null;

            // Damage with no player initiator, or from an NPC, is never blocked by either rule.
            BasePlayer attacker = info.InitiatorPlayer;
            if (attacker == null || attacker.IsNpc) return null;

            // Raid hours check
            if (_data.Config.EnableRaidHours && _data.Config.BlockOutsideRaidHours)
            {
                // Outside every open window, any player damage to a guarded entity is cancelled,
                // even to the attacker's own base, since this runs before the owner exemptions.
                if (!IsRaidWindowOpen())
                {
                    if (_data.Config.NotifyOnBlock)
                        attacker.SendConsoleCommand("chat.add", 2, "0",
                            $"<color=#f87171>[WardenGuard]</color> {_data.Config.BlockedMessage}");
                    return true;
                }
            }

            // From here on the structure protection rules apply; without that flag any damage
            // inside raid hours passes.
            if (!_data.Config.EnableStructureProtection) return null;

            ulong ownerId = entity.OwnerID;
            // An OwnerID of 0 means no recorded owner, and such entities are never protected.
            if (ownerId == 0) return null;

            if (_data.Config.ProtectWhileOwnerOffline)
            {
                if (BasePlayer.activePlayerList.Any(p => p.userID == ownerId))
                    return null;
            }

            // Self damage is let through even when ProtectWhileOwnerOffline would otherwise block
            // it.
            if (_data.Config.AllowSelfDamage && attacker.userID == ownerId)
                return null;

            // The team check needs the owner online: an offline owner's teammates fall through to
            // the later rules.
            if (_data.Config.AllowTeamDamage)
            {
                var ownerPlayer = BasePlayer.activePlayerList.FirstOrDefault(p => p.userID == ownerId);
                if (ownerPlayer != null)
                {
                    // Looks up the attacker's team and passes the damage if the owner is among its
                    // members.
                    var team = RelationshipManager.ServerInstance?.FindPlayersTeam(attacker.userID);
                    if (team != null && team.members.Contains(ownerId))
                        return null;
                }
            }

            if (_data.Config.AllowAuthedDamage)
            {
                // Uses the tool cupboard whose privilege covers the entity; with no cupboard in
                // range this exemption cannot apply.
                var tc = entity.GetBuildingPrivilege();
                if (tc != null && tc.IsAuthed(attacker))
                    return null;
            }

            if (_data.Config.AllowExplosiveDamage)
            {
                // A hit carrying either Explosion or Heat damage passes in full, whatever other
                // damage types it also carries.
                if (info.damageTypes.Has(Rust.DamageType.Explosion) ||
                    info.damageTypes.Has(Rust.DamageType.Heat))
                    return null;
            }

            if (_data.Config.NotifyOnBlock)
                attacker.SendConsoleCommand("chat.add", 2, "0",
                    $"<color=#f87171>[WardenGuard]</color> That structure is protected.");

            // Reached only when every enabled exemption failed, so the damage is cancelled.
            return true;
        }

        // =======================================================================
        //  RCON COMMANDS
        // =======================================================================

        [ConsoleCommand("wardenguard.setconfig")]
        private void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            // Server-side covers the server console and RCON, so player-issued console calls get
            // no reply at all.
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenguard.setconfig <json>"); return; }
            try
            {
                // Rebuilds one string from all arguments so JSON split at spaces is put back
                // together before parsing.
                string json = string.Join(" ", arg.Args);
                // Replaces the whole config: fields missing from the JSON take the GuardConfig
                // defaults, not their current values, and a literal null gives all defaults.
                _data.Config = JsonConvert.DeserializeObject<GuardConfig>(json) ?? new GuardConfig();
                // Unlike Init, both branches set the scale, so turning DisableDecay off restores
                // decay.scale 1.
                if (_data.Config.DisableDecay) ConsoleSystem.Run(ConsoleSystem.Option.Server, "decay.scale 0");
                else ConsoleSystem.Run(ConsoleSystem.Option.Server, "decay.scale 1");
                SaveData();
                arg.ReplyWith("OK");
            }
            catch (Exception e) { arg.ReplyWith($"ERROR {e.Message}"); }
        }

        /// <summary>
        /// Replaces the entire window list; sending [] leaves none, which closes raiding for good
        /// while raid hours are enabled.
        /// </summary>
        [ConsoleCommand("wardenguard.setraidwindows")]
        private void CmdSetRaidWindows(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenguard.setraidwindows <json>"); return; }
            try
            {
                string json = string.Join(" ", arg.Args);
                // Windows in the JSON that leave out Id get a fresh random one, since the field
                // initializer runs on each new object.
                _data.RaidWindows = JsonConvert.DeserializeObject<List<RaidWindow>>(json) ?? new List<RaidWindow>();
                SaveData();
                arg.ReplyWith($"OK windows={_data.RaidWindows.Count}");
            }
            catch (Exception e) { arg.ReplyWith($"ERROR {e.Message}"); }
        }

        /// <summary>
        /// Replies with a one-line JSON summary; raidHoursActive reflects the windows even when
        /// raid hours are disabled.
        /// </summary>
        [ConsoleCommand("wardenguard.status")]
        private void CmdStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            arg.ReplyWith(JsonConvert.SerializeObject(new
            {
                protectionEnabled  = _data.Config.EnableStructureProtection,
                raidHoursEnabled   = _data.Config.EnableRaidHours,
                raidHoursActive    = IsRaidWindowOpen(),
                windowCount        = _data.RaidWindows.Count,
                decayDisabled      = _data.Config.DisableDecay,
                serverTime         = DateTime.UtcNow.ToString("HH:mm") + " UTC"
            }));
        }

        /// <summary>
        /// Lists only enabled windows, with each day as a name or "Every day" and times padded to
        /// HH:mm.
        /// </summary>
        [ConsoleCommand("wardenguard.raidstatus")]
        private void CmdRaidStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            bool active = IsRaidWindowOpen();
            string next = NextWindowChange();
            arg.ReplyWith(JsonConvert.SerializeObject(new
            {
                active,
                serverTime = DateTime.UtcNow.ToString("HH:mm:ss") + " UTC",
                next,
                windows = _data.RaidWindows.Where(w => w.Enabled).Select(w => new
                {
                    w.Id, w.Name,
                    day   = w.DayOfWeek == -1 ? "Every day" : ((DayOfWeek)w.DayOfWeek).ToString(),
                    start = $"{w.StartHour:D2}:{w.StartMinute:D2}",
                    end   = $"{w.EndHour:D2}:{w.EndMinute:D2}"
                }).ToList()
            }));
        }

        /// <summary>
        /// Returns all authorised players per TC.
        /// Parameters: none
        /// Response: [{ entityId, ownerId, position, authedPlayers: [{ steamId, displayName }] }]
        /// </summary>
        [ConsoleCommand("wardenguard.gettcauths")]
        private void CmdGetTCAuths(ConsoleSystem.Arg arg)
        {
            // Walks every live tool cupboard entity on the server each time it runs.
            if (!arg.IsServerside) return;

            var results = new List<object>();

            foreach (var tc in BaseNetworkable.serverEntities.OfType<BuildingPrivlidge>())
            {
                var authedPlayers = new List<object>();
                foreach (var steamId in tc.authorizedPlayers)
                {
                    // A player not found by id, such as one who is offline, is listed as
                    // "Unknown".
                    var player = BasePlayer.FindByID(steamId);
                    authedPlayers.Add(new
                    {
                        steamId     = steamId.ToString(),
                        displayName = player?.displayName ?? "Unknown"
                    });
                }

                // entityId is the network id, or 0 for a cupboard without a network object; only x
                // and z are reported, rounded to one decimal.
                results.Add(new
                {
                    entityId    = tc.net?.ID.Value ?? 0,
                    ownerId     = tc.OwnerID,
                    position    = new
                    {
                        x = Math.Round(tc.transform.position.x, 1),
                        z = Math.Round(tc.transform.position.z, 1)
                    },
                    authedPlayers
                });
            }

            arg.ReplyWith(JsonConvert.SerializeObject(results));
        }

        /// <summary>
        /// Removes a specific player from a TC auth.
        /// Parameters: [0] = TC entity ID, [1] = Steam ID of player to remove
        /// Response: OK or ERROR message
        /// </summary>
        [ConsoleCommand("wardenguard.cleartcauth")]
        private void CmdClearTCAuth(ConsoleSystem.Arg arg)
        {
            // Both ids must parse as unsigned 64-bit numbers before any lookup happens.
            if (!arg.IsServerside) return;

            if (arg.Args == null || arg.Args.Length < 2)
            {
                arg.ReplyWith("Usage: wardenguard.cleartcauth <entityId> <steamid>");
                return;
            }

            if (!ulong.TryParse(arg.Args[0], out ulong entityId))
            {
                arg.ReplyWith("ERROR invalid entityId");
                return;
            }

            if (!ulong.TryParse(arg.Args[1], out ulong steamId))
            {
                arg.ReplyWith("ERROR invalid steamId");
                return;
            }

            // Matches on the network id reported by gettcauths; cupboards without a network object
            // never match.
            var tc = BaseNetworkable.serverEntities
                .OfType<BuildingPrivlidge>()
                .FirstOrDefault(t => t.net?.ID.Value == entityId);

            if (tc == null)
            {
                arg.ReplyWith($"ERROR TC {entityId} not found");
                return;
            }

            if (!tc.authorizedPlayers.Contains(steamId))
            {
                arg.ReplyWith($"ERROR {steamId} not authed on TC {entityId}");
                return;
            }

            tc.authorizedPlayers.Remove(steamId);
            // Pushes the changed auth list to clients so they see the removal without waiting for
            // another update.
            tc.SendNetworkUpdate(BasePlayer.NetworkQueue.Update);
            SaveData();

            arg.ReplyWith($"OK removed={steamId} from TC={entityId}");
        }

        /// <summary>
        /// Returns current config as JSON.
        /// Parameters: none
        /// Response: GuardConfig JSON
        /// </summary>
        [ConsoleCommand("wardenguard.getconfig")]
        private void CmdGetConfig(ConsoleSystem.Arg arg)
        {
            // Returns the full config, LicenceToken included.
            if (!arg.IsServerside) return;
            arg.ReplyWith(JsonConvert.SerializeObject(_data.Config));
        }

        /// <summary>
        /// Returns current raid windows as JSON.
        /// Parameters: none
        /// Response: RaidWindow[] JSON
        /// </summary>
        [ConsoleCommand("wardenguard.getraidwindows")]
        private void CmdGetRaidWindows(ConsoleSystem.Arg arg)
        {
            // Window ids in the reply are the ones setraidwindows takes back.
            if (!arg.IsServerside) return;
            arg.ReplyWith(JsonConvert.SerializeObject(_data.RaidWindows));
        }

        // =======================================================================
        //  CHAT COMMANDS
        // =======================================================================

        [ChatCommand("raidtime")]
        private void ChatRaidTime(BasePlayer player, string cmd, string[] args)
        {
            // The OPEN or CLOSED answer comes from the windows alone, whether or not
            // BlockOutsideRaidHours is set.
            if (!_data.Config.EnableRaidHours)
            {
                SendReply(player, "<color=#f5a623>[WardenGuard]</color> Raid hours are not enabled on this server.");
                return;
            }
            bool active = IsRaidWindowOpen();
            string next = NextWindowChange();
            string status = active ? $"<color=#4ade80>OPEN</color> — {next}" : $"<color=#f87171>CLOSED</color> — {next}";
            SendReply(player, $"<color=#f5a623>[WardenGuard]</color> Raid hours: {status}");
        }

        // =======================================================================
        //  NETWORK BAN CONSOLE COMMANDS
        // =======================================================================

        /// <summary>Set the licence token — triggers an immediate ban cache fetch</summary>
        [ConsoleCommand("wardenguard.setlicence")]
        private void CmdSetLicence(ConsoleSystem.Arg arg)
        {
            // Takes only the first argument, trimmed, as the token.
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1)
            {
                arg.ReplyWith("Usage: wardenguard.setlicence <token>");
                return;
            }

            _data.Config.LicenceToken = arg.Args[0].Trim();
            SaveData();

            // Restart refresh timer with new token
            if (_data.Config.EnableNetworkBans)
            {
                // The old timer is destroyed first so two refresh loops never run side by side.
                _banRefreshTimer?.Destroy();
                FetchBanCache();
                int refreshSecs = _data.Config.BanCacheRefreshMins * 60;
                _banRefreshTimer = timer.Every(refreshSecs, FetchBanCache);
            }

            arg.ReplyWith("OK licence token updated — ban cache refreshing");
        }

        /// <summary>Force an immediate ban cache refresh</summary>
        [ConsoleCommand("wardenguard.refreshbans")]
        private void CmdRefreshBans(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // The fetch is asynchronous, so the count in the reply is the cache from before this
            // request.
            FetchBanCache();
            arg.ReplyWith($"OK refreshing — current cache has {_banCache.Count} bans");
        }

        /// <summary>Returns ban cache status</summary>
        [ConsoleCommand("wardenguard.bancachestatus")]
        private void CmdBanCacheStatus(ConsoleSystem.Arg arg)
        {
            // Before any successful fetch, minutesSinceRefresh is measured from DateTime.MinValue
            // and is very large.
            if (!arg.IsServerside) return;
            double minutesSinceRefresh = (DateTime.UtcNow - _cacheLastFetched).TotalMinutes;
            arg.ReplyWith(JsonConvert.SerializeObject(new
            {
                networkBansEnabled  = _data.Config.EnableNetworkBans,
                hasLicenceToken     = !string.IsNullOrEmpty(_data.Config.LicenceToken),
                cacheValid          = _cacheValid,
                cachedBans          = _banCache.Count,
                minutesSinceRefresh = Math.Round(minutesSinceRefresh, 1),
                refreshInterval     = _data.Config.BanCacheRefreshMins,
                graceHours          = _data.Config.BanGraceHours
            }));
        }

        /// <summary>Returns whether a Steam ID is in the local ban cache</summary>
        [ConsoleCommand("wardenguard.isbanned")]
        private void CmdIsBanned(ConsoleSystem.Arg arg)
        {
            // Looks up the exact string given, so the id must be written as the same decimal text
            // as in the cache.
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1)
            {
                arg.ReplyWith("Usage: wardenguard.isbanned <steamid>");
                return;
            }
            string steamId = arg.Args[0];
            if (_banCache.TryGetValue(steamId, out BanEntry ban))
            {
                arg.ReplyWith(JsonConvert.SerializeObject(new { banned = true, reason = ban.Reason, bannedBy = ban.BannedBy }));
            }
            else
            {
                arg.ReplyWith(JsonConvert.SerializeObject(new { banned = false }));
            }
        }

        // =======================================================================
        //  RAID HOUR LOGIC
        // =======================================================================

        private bool IsRaidWindowOpen()
        {
            // Window times are compared against UTC; no other time zone is applied here.
            if (_data.RaidWindows.Count == 0) return false;
            var now     = DateTime.UtcNow;
            // Sunday is 0 and Saturday 6, the same numbering RaidWindow.DayOfWeek uses.
            int day     = (int)now.DayOfWeek;
            int minutes = now.Hour * 60 + now.Minute;

            // Example: a window 22:00 to 02:00 on Friday (5), checked Saturday at 01:00, has
            // minutes 60, start 1320 and end 120; since end < start and 60 < 120, windowDay
            // becomes (6 + 6) % 7 = 5, which matches, and 60 < 120 returns true.
            foreach (var window in _data.RaidWindows.Where(w => w.Enabled))
            {
                int start = window.StartHour * 60 + window.StartMinute;
                int end   = window.EndHour   * 60 + window.EndMinute;
                // The after-midnight part of a wrapping window belongs to the day it started on.
                int windowDay = end < start && minutes < end ? (day + 6) % 7 : day;
                if (window.DayOfWeek != -1 && window.DayOfWeek != windowDay) continue;
                // The end minute is exclusive in both branches; a window whose start equals its
                // end takes the second branch and is never open.
                if (end < start)
                {
                    if (minutes >= start || minutes < end) return true;
                }
                else
                {
                    if (minutes >= start && minutes < end) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the "Opens in" or "Closes in" text for the chat and console status replies.
        /// </summary>
        private string NextWindowChange()
        {
            if (_data.RaidWindows.Count == 0 || !_data.RaidWindows.Any(w => w.Enabled))
                return "No windows configured";

            // Only the opening verb depends on this; the duration is the nearest boundary of any
            // enabled window.
            bool currentlyOpen = IsRaidWindowOpen();
            var now     = DateTime.UtcNow;
            int minutes = now.Hour * 60 + now.Minute;
            int closest = int.MaxValue;

            foreach (var window in _data.RaidWindows.Where(w => w.Enabled))
            {
                // Both the start and the end of each window are treated as candidate boundaries.
                foreach (int boundary in new[]
                {
                    window.StartHour * 60 + window.StartMinute,
                    window.EndHour   * 60 + window.EndMinute
                })
                {
                    // Example: at 17:30 (1050) with a window 18:00 to 22:00, the diffs are 30 and
                    // 270, so closest is 30 and the text is "Opens in 30m".
                    int diff = boundary - minutes;
                    // A boundary equal to or earlier than now is moved to the next day, so one at
                    // exactly the current minute counts as 1440 minutes away.
                    if (diff <= 0) diff += 1440;
                    if (diff < closest) closest = diff;
                }
            }

            if (closest == int.MaxValue) return "Unknown";

            // Hours are shown only when at least one full hour remains, as in "in 2h 5m" versus
            // "in 45m".
            int hours = closest / 60;
            int mins  = closest % 60;
            string duration = hours > 0 ? $"in {hours}h {mins}m" : $"in {mins}m";

            return currentlyOpen ? $"Closes {duration}" : $"Opens {duration}";
        }

        // =======================================================================
        //  BAN CACHE
        // =======================================================================

        private void FetchBanCache()
        {
            // No token means no request and no change to the cache or its validity.
            if (string.IsNullOrEmpty(_data.Config.LicenceToken)) return;

            // The query caps the reply at 500 bans.
            string url = $"{_data.Config.AuthApiUrl.TrimEnd('/')}/bans?limit=500";

            try
            {
                using (var wc = new System.Net.WebClient())
                {
                    // The token travels in a request header rather than in the URL.
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    wc.Headers["X-Licence-Token"] = _data.Config.LicenceToken;

                    // The handler runs when the asynchronous download completes, after
                    // FetchBanCache has already returned.
                    wc.DownloadStringCompleted += (sender, e) =>
                    {
                        if (e.Error != null)
                        {
                            PrintWarning($"[WardenGuard] Ban cache fetch failed: {e.Error.Message}");
                            _cacheValid = false;
                            return;
                        }

                        try
                        {
                            var response = JsonConvert.DeserializeObject<BanListResponse>(e.Result);
                            // A reply without a bans list keeps the previous cache and its
                            // validity as they were.
                            if (response?.bans == null) return;

                            // Built as a separate dictionary and then assigned in one step, so
                            // lookups see either the full old cache or the full new one; a
                            // repeated steam_id keeps its last entry.
                            var newCache = new Dictionary<string, BanEntry>();
                            foreach (var ban in response.bans)
                            {
                                if (string.IsNullOrEmpty(ban.steam_id)) continue;
                                newCache[ban.steam_id] = new BanEntry
                                {
                                    SteamId  = ban.steam_id,
                                    Reason   = ban.reason,
                                    BannedBy = ban.banned_by
                                };
                            }

                            _banCache            = newCache;
                            // Only a successful parse resets the grace-period clock used by
                            // OnUserConnected.
                            _cacheLastFetched    = DateTime.UtcNow;
                            _cacheValid          = true;
                            Puts($"[WardenGuard] Ban cache refreshed — {newCache.Count} active bans");
                        }
                        catch (Exception ex)
                        {
                            PrintWarning($"[WardenGuard] Ban cache parse error: {ex.Message}");
                        }
                    };

                    wc.DownloadStringAsync(new Uri(url));
                }
            }
            catch (Exception ex)
            {
                // Catches errors raised while setting up the request, such as a malformed URL,
                // which the completion handler never sees.
                PrintWarning($"[WardenGuard] Ban cache fetch error: {ex.Message}");
            }
        }

        // =======================================================================
        //  DATA PERSISTENCE
        // =======================================================================

        private void LoadData()
        {
            try
            {
                // Reads the "WardenGuard" data file; a null result, such as from an empty file, is
                // replaced by defaults without marking the data unreadable.
                _data = Interface.Oxide.DataFileSystem.ReadObject<GuardData>("WardenGuard") ?? new GuardData();
            }
            catch (Exception ex)
            {
                PrintError($"[WardenGuard] LoadData — {ex.Message}");
                _data = new GuardData();
                _dataUnreadable = true;
            }
        }

        private void SaveData()
        {
            // Once loading has failed, every save in this session is skipped, including those from
            // console commands and Unload.
            if (_dataUnreadable) return;
            try
            {
                // Writes config and raid windows together into the same "WardenGuard" file
                // LoadData reads.
                Interface.Oxide.DataFileSystem.WriteObject("WardenGuard", _data);
            }
            catch (Exception ex)
            {
                PrintError($"[WardenGuard] SaveData — {ex.Message}");
            }
        }
    }
}
