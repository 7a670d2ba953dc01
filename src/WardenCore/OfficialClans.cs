/*
 * Reaches the game's built-in clan system through reflection alone, finding types and members by
 * trying lists of candidate names, and copies each clan into a plain Snapshot. Backend resolves
 * the clan backend object. RawAll, RawForPlayer and RawById query it, and the last two fall back
 * to scanning every clan with Read; All, ForPlayer and ByIdOrTag wrap those results as snapshots.
 * Prop and Call swallow reflection failures and return null, so a missing member shows up as an
 * empty or default field instead of an exception. Nothing is cached: each lookup resolves the
 * backend again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WardenCore
{
    /// <summary>
    /// Adapter over facepunch's first-party clans system.
    /// Keep game API types transient; only primitive snapshots cross plugin boundaries.
    /// </summary>
    public static class OfficialClans
    {
        /// <summary>
        /// Assemblies form the outer loop, so an earlier assembly matching any candidate name beats
        /// a later assembly matching an earlier name. An assembly whose lookup throws is skipped.
        /// </summary>
        private static Type FindType(params string[] names)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try
                {
                    foreach (var n in names)
                    {
                        t = a.GetType(n, false, false);
                        if (t != null) return t;
                    }
                }
                catch { }
            }
            return null;
        }

        private static object Prop(object o, params string[] names)
        {
            if (o == null) return null;
            // Passing a Type reads its static members; passing an instance reads members of its
            // runtime type.
            var t = o as Type ?? o.GetType();
            foreach (var n in names)
            {
                // For each name, a property is tried before a field, ignoring case and visibility.
                // A member that exists returns its value even when that value is null, so later
                // names are tried only when earlier ones are absent or their read throws.
                var p = t.GetProperty(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (p != null)
                {
                    try { return p.GetValue(o is Type ? null : o); } catch { }
                }
                var f = t.GetField(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (f != null)
                {
                    try { return f.GetValue(o is Type ? null : o); } catch { }
                }
            }
            return null;
        }

        private static object Call(object o, string name, params object[] args)
        {
            if (o == null) return null;
            var t = o as Type ?? o.GetType();
            // Methods match on name and argument count only. Each match is invoked in turn until
            // one does not throw, so an overload whose parameter type rejects the argument is
            // passed over. A void method's null result ends the search.
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase))
            {
                if (!string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                if (m.GetParameters().Length != args.Length) continue;
                try { return m.Invoke(o is Type ? null : o, args); } catch { }
            }
            return null;
        }

        private static object Backend()
        {
            // A static Server or Backend member on a clan type is tried first, then an Instance or
            // Server member on a backend type.
            var ct = FindType("Clan", "Rust.Clan", "Facepunch.Rust.Clan");
            if (ct != null)
            {
                var b = Prop(ct, "Server", "Backend");
                if (b != null) return b;
            }
            var backendType = FindType("LocalClanBackend", "ClanBackend");
            if (backendType != null)
            {
                var inst = Prop(backendType, "Instance", "Server");
                if (inst != null) return inst;
            }
            return null;
        }

        public static bool Available()
        {
            // Also true when only a LocalClan type is loaded, even if no backend instance is
            // found.
            try { return Backend() != null || FindType("LocalClan") != null; }
            catch { return false; }
        }

        public static IEnumerable<object> RawAll()
        {
            // This is an iterator, so Backend runs only when enumeration begins.
            var b = Backend();
            if (b == null) yield break;
            // Takes the first non-null of GetAll, GetClans, or a Clans/All member. A result that
            // is not enumerable yields nothing.
            var all = Call(b, "GetAll") ?? Call(b, "GetClans") ?? Prop(b, "Clans", "All");
            if (all is IEnumerable en)
                foreach (var c in en)
                {
                    if (c != null) yield return c;
                }
        }

        public static object RawForPlayer(ulong steamId)
        {
            var b = Backend();
            if (b != null)
            {
                // The ulong id is passed as is; methods expecting another parameter type throw and
                // Call skips them.
                var c = Call(b, "GetClanForPlayer", steamId) ?? Call(b, "GetByMember", steamId) ?? Call(b, "FindClanByMember", steamId);
                if (c != null) return c;
            }
            // The fallback reads every clan and compares member ids as decimal strings.
            foreach (var cl in RawAll())
            {
                var s = Read(cl);
                if (s.Members.Any(m => m.SteamId == steamId.ToString())) return cl;
            }
            return null;
        }

        public static object RawById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var b = Backend();
            if (b != null)
            {
                // Numeric ids such as "123" try the long lookups first; any id, numeric or not,
                // then goes on to the name lookups.
                if (long.TryParse(id, out var lid))
                {
                    var c = Call(b, "Get", lid) ?? Call(b, "GetClan", lid) ?? Call(b, "Find", lid);
                    if (c != null) return c;
                }
                var named = Call(b, "FindByName", id) ?? Call(b, "GetClan", id);
                if (named != null) return named;
            }
            foreach (var cl in RawAll())
            {
                var s = Read(cl);
                // Id must match exactly, while Tag and Name ignore case.
                if (s.Id == id || string.Equals(s.Tag, id, StringComparison.OrdinalIgnoreCase) || string.Equals(s.Name, id, StringComparison.OrdinalIgnoreCase))
                    return cl;
            }
            return null;
        }

        public class Snapshot
        {
            public string Id, Name, Tag, TagColour = "#e879f9", Motd = "", OwnerSteamId = "";
            public long Score;
            public List<Member> Members = new List<Member>();
        }

        public class Member { public string SteamId, DisplayName, Role; }

        public static Snapshot Read(object clan)
        {
            var s = new Snapshot();
            // Never returns null; a null clan gives an empty snapshot with the default colour.
            if (clan == null) return s;
            s.Id = Prop(clan, "ClanId", "Id", "ID")?.ToString() ?? "";
            s.Name = Prop(clan, "Name", "ClanName")?.ToString() ?? "";
            // Name is also one of the candidates, and a missing tag falls back to Name.
            s.Tag = Prop(clan, "Tag", "ClanTag", "Name")?.ToString() ?? s.Name;
            var col = Prop(clan, "Color", "Colour", "BannerColor");
            if (col != null) s.TagColour = ColorToHex(col);
            s.Motd = Prop(clan, "Motd", "MOTD", "Announcement")?.ToString() ?? "";
            var sc = Prop(clan, "Score");
            // A score that cannot convert leaves Score at 0.
            if (sc != null) { try { s.Score = Convert.ToInt64(sc); } catch { } }
            var owner = Prop(clan, "Creator", "Owner", "LeaderSteamId", "OwnerSteamId");
            if (owner != null) s.OwnerSteamId = owner.ToString();
            var members = Prop(clan, "Members", "MemberList") as IEnumerable;
            if (members != null)
            {
                foreach (var m in members)
                {
                    if (m == null) continue;
                    // Members may be objects with an id member or bare numbers. A bare ulong, long
                    // or uint is used as the id itself, and the next step extends that to any
                    // other value type.
                    var sid = Prop(m, "SteamId", "UserId", "UserID", "steamId") ?? (m is ulong || m is long || m is uint ? m : null);
                    if (sid == null && m is ValueType) sid = m;
                    var mem = new Member
                    {
                        SteamId = sid?.ToString() ?? "",
                        DisplayName = Prop(m, "Name", "DisplayName")?.ToString() ?? "",
                        Role = Prop(m, "Role", "Rank", "RoleName")?.ToString() ?? "member"
                    };
                    // A missing name falls back to the found player's displayName, and otherwise
                    // to the id itself.
                    if (string.IsNullOrEmpty(mem.DisplayName) && ulong.TryParse(mem.SteamId, out var id))
                    {
                        var pl = BasePlayer.FindByID(id);
                        mem.DisplayName = pl?.displayName ?? mem.SteamId;
                    }
                    // Entries with no id are dropped.
                    if (!string.IsNullOrEmpty(mem.SteamId)) s.Members.Add(mem);
                }
            }
            // Without an owner member, the first listed member is taken as owner.
            if (string.IsNullOrEmpty(s.OwnerSteamId) && s.Members.Count > 0)
                s.OwnerSteamId = s.Members[0].SteamId;
            return s;
        }

        private static string ColorToHex(object color)
        {
            try
            {
                // Integers keep only their low 24 bits; for example, 0xFFE879F9 becomes "#E879F9".
                if (color is int ci) return string.Format("#{0:X6}", ci & 0xFFFFFF);
                if (color is uint cu) return string.Format("#{0:X6}", cu & 0xFFFFFF);
                var r = Prop(color, "r");
                var g = Prop(color, "g");
                var b = Prop(color, "b");
                if (r != null && g != null && b != null)
                    return string.Format("#{0:X2}{1:X2}{2:X2}", (int)(Convert.ToSingle(r) * 255), (int)(Convert.ToSingle(g) * 255), (int)(Convert.ToSingle(b) * 255));
            }
            catch { }
            // Any failure, or a value without r, g and b, gives the default colour.
            return "#e879f9";
        }

        public static List<Snapshot> All()
        {
            var list = new List<Snapshot>();
            foreach (var c in RawAll())
            {
                var s = Read(c);
                // Clans lacking both an Id and a Name are left out.
                if (!string.IsNullOrEmpty(s.Id) || !string.IsNullOrEmpty(s.Name)) list.Add(s);
            }
            return list;
        }

        public static Snapshot ForPlayer(string steamId)
        {
            // A non-numeric id returns null without touching the backend.
            if (!ulong.TryParse(steamId, out var id)) return null;
            var raw = RawForPlayer(id);
            return raw == null ? null : Read(raw);
        }

        public static Snapshot ByIdOrTag(string idOrTag)
        {
            var raw = RawById(idOrTag);
            return raw == null ? null : Read(raw);
        }

        public static bool SameClan(string a, string b)
        {
            var ca = ForPlayer(a);
            var cb = ForPlayer(b);
            // Both players must resolve and share a non-empty Id, so two players without a clan
            // are never the same clan.
            return ca != null && cb != null && !string.IsNullOrEmpty(ca.Id) && ca.Id == cb.Id;
        }

        public static void SetConvar(string name, object value)
        {
            // Runs "name value" as a single server console command; failures are ignored.
            try { ConsoleSystem.Run(ConsoleSystem.Option.Server, name + " " + value); }
            catch { }
        }
    }
}
