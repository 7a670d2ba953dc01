using System;
using Oxide.Core;

namespace WardenCore
{
    // ============================================================
    // CARBON EXTENSION ENTRY POINT
    //
    // Creates every module on load and flushes their data on unload.
    // ============================================================
    public class WardenCoreExtension : API.Assembly.ICarbonExtension, API.Assembly.ICarbonAddon
    {
        /// <summary>
        /// Set in Awake before any module is built, so module constructors and later callers can
        /// reach the other modules through it.
        /// </summary>
        public static WardenCoreExtension Instance { get; private set; }

        // Modules — accessible via WardenCoreExtension.Instance.X
        public StatsModule      Stats       { get; private set; }
        public EconomyModule    Economy     { get; private set; }
        public KitsModule       Kits        { get; private set; }
        public ChatModule       Chat        { get; private set; }
        public ClansModule      Clans       { get; private set; }
        public GuardModule      Guard       { get; private set; }
        public LimitsModule     Limits      { get; private set; }
        public ProgressionModule Progression { get; private set; }
        public BroadcastModule  Broadcast   { get; private set; }
        public EventsModule     Events      { get; private set; }
        public GateModule       Gate        { get; private set; }
        public LootModule       Loot        { get; private set; }
        public MapModule        Map         { get; private set; }
        public SnapshotModule   Snapshot    { get; private set; }
        public SpawnModule      Spawn       { get; private set; }
        public ZonesModule      Zones       { get; private set; }

        // ----------------------------------------------------------
        // Awake — assign Instance, instantiate every module
        // Called by Carbon when the extension DLL is loaded
        // ----------------------------------------------------------
        public void Awake(EventArgs args)
        {
            // Assigned first so every module constructor that runs below can already see Instance.
            Instance = this;
            Unreadable.Clear();

            // Each constructor loads its own data file, so a missing or unreadable file leaves
            // that module with fresh empty data instead of failing the load.
            Stats       = new StatsModule();
            Economy     = new EconomyModule();
            Kits        = new KitsModule();
            Chat        = new ChatModule();
            Clans       = new ClansModule();
            Guard       = new GuardModule();
            Limits      = new LimitsModule();
            Progression = new ProgressionModule();
            Broadcast   = new BroadcastModule();
            Events      = new EventsModule();
            Gate        = new GateModule();
            Loot        = new LootModule();
            Map         = new MapModule();
            Snapshot    = new SnapshotModule();
            Spawn       = new SpawnModule();
            Zones       = new ZonesModule();

            Carbon.Logger.Log("[WardenCore] Extension loaded.");
        }

        // ----------------------------------------------------------
        // OnLoaded
        // ----------------------------------------------------------
        public void OnLoaded(EventArgs args)
        {
        }

        // ----------------------------------------------------------
        // OnUnloaded
        // Called when Carbon is shutting down, reloading, or being disabled.
        // Flush all data here so nothing is lost between restarts.
        // ----------------------------------------------------------
        public void OnUnloaded(EventArgs args)
        {
            // Flush data for every data-backed module
            Stats?.Save();
            // Each call is null-conditional, so a module that never got built is skipped and the
            // rest still save.
            Economy?.Save();
            Kits?.Save();
            Chat?.Save();
            Clans?.Save();
            Guard?.Save();
            Limits?.Save();
            Progression?.Save();
            Broadcast?.Save();
            Events?.Save();
            Gate?.Save();
            Loot?.Save();
            // Map has no Save call, so it keeps nothing across restarts.
            Snapshot?.Save();
            Spawn?.Save();
            Zones?.Save();

            Carbon.Logger.Log("[WardenCore] Extension unloaded — all data saved.");
        }

        // ----------------------------------------------------------
        // Helper: broadcast a chat line to every connected player
        // Usage: WardenCoreExtension.BroadcastChat("Hello!");
        // ----------------------------------------------------------
        public static void BroadcastChat(string message)
        {
            // Sent to every client with the zero user id; the message text is passed through as it
            // is, including any color tags.
            ConsoleNetwork.BroadcastToAllClients("chat.add", 2, 0ul, message);
        }

        // ----------------------------------------------------------
        // Shared helpers
        // ----------------------------------------------------------

        /// <summary>Unix seconds (UTC).</summary>
        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>Human duration: "3h 12m" / "45s" / "2d 4h".</summary>
        public static string FormatTime(long secs)
        {
            // Zero and negative durations both print "0s", so an expired cooldown never shows a
            // negative value.
            if (secs <= 0) return "0s";
            if (secs < 60)    return $"{secs}s";
            // Two units, truncated: 3725 gives "1h 2m" and 90061 gives "1d 1h"; the leftover
            // seconds are dropped.
            if (secs < 3600)  return $"{secs / 60}m {secs % 60}s";
            if (secs < 86400) return $"{secs / 3600}h {secs % 3600 / 60}m";
            return $"{secs / 86400}d {secs % 86400 / 3600}h";
        }

        /// <summary>Safe ConsoleSystem arg accessor:
        /// <c>arg.Args?.Length > 0 ? arg.Args[0] : ""</c> becomes <c>A(arg, 0)</c>.</summary>
        public static string A(ConsoleSystem.Arg arg, int i)
        {
            // Returns an empty string for a null arg, null Args or an index out of range, so
            // callers never need their own bounds checks.
            return (arg?.Args != null && i >= 0 && i < arg.Args.Length) ? arg.Args[i].ToString() : "";
        }

        // ----------------------------------------------------------
        // DATAFILE HELPERS
        // ----------------------------------------------------------
        public static T SafeRead<T>(string filename) where T : class
        {
            // A read error, such as a corrupt file, is logged and comes back as null; callers fall
            // back to new defaults, and SafeWrite leaves that file as it is.
            try
            {
                return Interface.Oxide.DataFileSystem.ReadObject<T>(filename);
            }
            catch (Exception e)
            {
                Carbon.Logger.Error($"[WardenCore] LoadData({filename}) — {e.Message}; the file will not be overwritten", null);
                Unreadable.Add(filename);
                return null;
            }
        }

        /// <summary>Files that failed to read at load; they are never written over.</summary>
        private static readonly System.Collections.Generic.HashSet<string> Unreadable = new();

        /// <summary>
        /// Failures are logged and not rethrown, so one bad write at unload doesn't stop the other
        /// modules from saving.
        /// </summary>
        public static void SafeWrite(string filename, object data)
        {
            if (Unreadable.Contains(filename)) return;
            try
            {
                Interface.Oxide.DataFileSystem.WriteObject<object>(filename, data, false);
            }
            catch (Exception e)
            {
                Carbon.Logger.Error($"[WardenCore] SaveData({filename}) — {e.Message}", null);
            }
        }
    }
}
