/*
 * Keeps per-clan bank balances and legacy tags alongside the game's own clans, and turns legacy
 * clan rosters into one-time claims. Load reads WardenCore's state file; when that yields nothing,
 * it seeds the state with the legacy rosters. MigrateLegacyStore then turns each roster into a
 * PendingClaim and, for positive balances, an unbound ClanExtra, which ApplyClaim later binds to
 * an official clan id. The read paths (ListOfficial, GetClan, GetClanTag, NotifyClan) fetch live
 * snapshots through OfficialClans and merge in the bank from the matching extra. Extra with create
 * and BindExtraByTag change state without saving; their callers SetBank and ApplyClaim do the
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WardenCore
{
    public class ClansModule
    {
        /// <summary>
        /// View model built by ToClan from a live snapshot; it is also the shape of the legacy
        /// rosters read during migration.
        /// </summary>
        public class Clan
        {
            /// <summary>
            /// The TagColour default is the same value used by Snapshot and by the ColorToHex
            /// fallback.
            /// </summary>
            public string Id, Name, Tag, OwnerSteamId, Description = "", TagColour = "#e879f9";
            public double BankBalance;
            public long CreatedAt, Score;
            public List<ClanMember> Members = new List<ClanMember>();
            public string Motd = "";
            public bool Official = true;
        }
        public class ClanMember { public string SteamId, DisplayName, Role; public long JoinedAt; }

        /// <summary>Server-side bank/legacy tag beside facepunch clans.</summary>
        public class ClanExtra
        {
            /// <summary>
            /// An empty Id means the row is not yet bound to an official clan. Migration creates
            /// such rows, and BindExtraByTag fills in the Id.
            /// </summary>
            public string Id;
            public string LegacyTag;
            public double BankBalance;
        }

        /// <summary>One-time bridge from legacy clan claims + banks.</summary>
        public class PendingClaim
        {
            public string OwnerSteamId, Tag, Name;
            public double BankBalance;
            /// <summary>
            /// Copied from the legacy roster's member ids; it is an empty list when that roster had
            /// no member list.
            /// </summary>
            public List<string> MemberSteamIds = new List<string>();
        }

        public class ClansConfig
        {
            public double CreateCost;
            public bool WipeOfficialOnWipe;
            public bool ShowTagInChat = true;
            public bool EnableClanBank = true;
            public int MaxMembers = 100;
            public string ChatPrefix = "[Clan]", ChatColour = "#e879f9";
            public bool FriendlyFireWarning = true;
            public bool WipeExtrasOnWipe = true;
            public bool OfficialEnabled = true;
            public bool EditsRequireTable = true;
        }
        /// <summary>
        /// The whole persisted state, written as one object to WardenCore_Clans by Save.
        /// </summary>
        public class ClansData
        {
            // Legacy rosters — kept for migration (cleared once migrated).
            public List<Clan> Clans = new List<Clan>();
            public List<ClanExtra> Extras = new List<ClanExtra>();
            public List<PendingClaim> PendingClaims = new List<PendingClaim>();
            public ClansConfig Config = new ClansConfig();
            /// <summary>
            /// Once true, MigrateLegacyStore returns at once, so later loads never rebuild claims
            /// from Clans.
            /// </summary>
            public bool Migrated;
        }
        private ClansData _data;
        public ClansData Data => _data;

        public ClansModule() { Load(); }

        /// <summary>WardenCore's own clans state; the plugin's WardenClans file is only the migration's source.</summary>
        private const string DATA_FILE = "WardenCore_Clans";

        public void Load()
        {
            // With no state of its own yet, the legacy rosters are read from the plugin's file, once.
            _data = WardenCoreExtension.SafeRead<ClansData>(DATA_FILE)
                ?? new ClansData { Clans = WardenCoreExtension.SafeRead<ClansData>("WardenClans")?.Clans ?? new List<Clan>() };
            // Runs after _data is assigned; on a state file already marked Migrated it does
            // nothing.
            MigrateLegacyStore();
        }

        public void Save() => WardenCoreExtension.SafeWrite(DATA_FILE, _data);

        private void MigrateLegacyStore()
        {
            if (_data.Migrated) return;
            // With no legacy clans the flag is still set and saved, so the legacy file is not
            // consulted for migration again once that save lands.
            if (_data.Clans == null || _data.Clans.Count == 0)
            {
                _data.Migrated = true;
                Save();
                return;
            }
            foreach (var c in _data.Clans)
            {
                // One claim per legacy clan, found later by OwnerSteamId in ClaimForOwner. If two
                // legacy clans share an owner, the first claim in list order is returned first.
                _data.PendingClaims.Add(new PendingClaim
                {
                    OwnerSteamId = c.OwnerSteamId,
                    Tag = c.Tag,
                    Name = c.Name,
                    BankBalance = c.BankBalance,
                    MemberSteamIds = c.Members?.Select(m => m.SteamId).ToList() ?? new List<string>()
                });
                // Only positive balances get an extra. Its empty Id keeps Extra from finding it
                // until BindExtraByTag matches its tag. Example: a legacy clan ABC with 500 gives
                // a claim holding 500 and an unbound extra holding 500.
                if (c.BankBalance > 0)
                    _data.Extras.Add(new ClanExtra { Id = "", LegacyTag = c.Tag, BankBalance = c.BankBalance });
            }
            // Legacy rosters are cleared from WardenCore's own state after the claims are built;
            // the plugin's file keeps them.
            _data.Clans.Clear();
            _data.Migrated = true;
            Save();
            Carbon.Logger.Log($"[WardenCore] Migrated {_data.PendingClaims.Count} legacy clan(s) to official-clan claims.");
        }

        /// <summary>
        /// Linear search by Id. A null or empty id returns null even with create, so unbound rows
        /// are unreachable here. With create, a missing row is added with a zero balance but not
        /// saved.
        /// </summary>
        public ClanExtra Extra(string clanId, bool create = false)
        {
            if (string.IsNullOrEmpty(clanId)) return null;
            var e = _data.Extras.FirstOrDefault(x => x.Id == clanId);
            if (e == null && create)
            {
                e = new ClanExtra { Id = clanId };
                _data.Extras.Add(e);
            }
            return e;
        }

        /// <summary>True when an unbound legacy extra was bound to the clan.</summary>
        public bool BindExtraByTag(string clanId, string tag)
        {
            if (string.IsNullOrEmpty(tag)) return false;
            // The tag match ignores case, and only rows with an empty Id qualify, so a legacy row
            // binds at most once. When several rows match, the first in list order wins.
            var e = _data.Extras.FirstOrDefault(x => string.Equals(x.LegacyTag, tag, StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(x.Id));
            if (e != null) e.Id = clanId;
            return e != null;
        }

        /// <summary>
        /// A missing row reads as 0, and no row is created.
        /// </summary>
        public double GetBank(string clanId) => Extra(clanId)?.BankBalance ?? 0;

        public void SetBank(string clanId, double amount)
        {
            var e = Extra(clanId, true);
            if (e == null) return;
            // Negative amounts clamp to 0; for example, SetBank(id, -50) stores 0. A null or empty
            // id returns earlier without saving.
            e.BankBalance = Math.Max(0, amount);
            Save();
        }

        public Clan ToClan(OfficialClans.Snapshot s)
        {
            if (s == null) return null;
            // Looked up without create, so building views never adds rows.
            var e = Extra(s.Id);
            return new Clan
            {
                Id = s.Id,
                Name = s.Name,
                Tag = s.Tag,
                TagColour = s.TagColour,
                Description = s.Motd,
                Motd = s.Motd,
                OwnerSteamId = s.OwnerSteamId,
                Score = s.Score,
                BankBalance = e?.BankBalance ?? 0,
                Official = true,
                Members = s.Members.Select(m => new ClanMember { SteamId = m.SteamId, DisplayName = m.DisplayName, Role = m.Role }).ToList()
            };
        }

        /// <summary>
        /// Each call re-reads every clan through reflection. The results are new objects, so
        /// editing them does not change the game's clans.
        /// </summary>
        public List<Clan> ListOfficial() => OfficialClans.All().Select(ToClan).Where(c => c != null).ToList();

        /// <summary>
        /// The id may be a numeric id, a tag or a name; RawById decides which matches.
        /// </summary>
        public Clan GetClan(string id) => ToClan(OfficialClans.ByIdOrTag(id));

        public string GetClanIdForPlayer(string steamId) => OfficialClans.ForPlayer(steamId)?.Id;

        public string GetClanTag(string steamId)
        {
            // Returns null when the setting is off, or when the player has no clan or the clan has
            // no tag. Otherwise it returns a coloured tag with a trailing space, such as
            // "<color=#e879f9>[ABC]</color> ", ready to go in front of a chat name.
            if (!_data.Config.ShowTagInChat) return null;
            var s = OfficialClans.ForPlayer(steamId);
            if (s == null || string.IsNullOrEmpty(s.Tag)) return null;
            return $"<color={s.TagColour}>[{s.Tag}]</color> ";
        }

        public void NotifyClan(string clanId, string msg)
        {
            var s = OfficialClans.ByIdOrTag(clanId);
            if (s == null) return;
            foreach (var m in s.Members)
            {
                // Only members found in activePlayerList receive the message; offline members are
                // skipped silently.
                var pl = BasePlayer.activePlayerList.FirstOrDefault(x => x.UserIDString == m.SteamId);
                pl?.SendConsoleCommand("chat.add", 2, "0", $"<color={s.TagColour}>[{s.Tag}]</color> {msg}");
            }
        }

        /// <summary>
        /// Returns null when the owner has no claim or it was already applied.
        /// </summary>
        public PendingClaim ClaimForOwner(string steamId) => _data.PendingClaims.FirstOrDefault(c => c.OwnerSteamId == steamId);

        /// <summary>
        /// Bind runs first so an unbound legacy extra with the same tag becomes this clan's row.
        /// That row already holds the legacy balance; with none, the claim's balance is added.
        /// </summary>
        public void ApplyClaim(PendingClaim claim, string officialId)
        {
            if (claim == null || string.IsNullOrEmpty(officialId)) return;
            bool legacy = BindExtraByTag(officialId, claim.Tag);
            var e = Extra(officialId, true);
            // Example: a claim for ABC with 500 plus a migrated extra for ABC holding 500. The
            // extra binds, legacy is true, and the row keeps 500 rather than 1000. A claim with 0
            // had no extra, so a new row gets 0 added.
            if (!legacy) e.BankBalance += claim.BankBalance;
            e.LegacyTag = claim.Tag;
            // Removing the claim makes ClaimForOwner stop returning it, so each claim applies
            // once.
            _data.PendingClaims.Remove(claim);
            Save();
        }
    }
}
