/*
 * Keeps a persisted map of string keys to lists of strings in the "WardenSnapshot_pending" data
 * file, with a null read replaced by an empty map. Load swaps in a new dictionary, so references
 * held to the previous PendingBps are not updated.
 */
using System.Collections.Generic;

namespace WardenCore
{
    public class SnapshotModule
    {
        private const string BP_QUEUE_FILE = "WardenSnapshot_pending";

        public Dictionary<string, List<string>> PendingBps { get; private set; } = new();

        public SnapshotModule() { Load(); }

        public void Load()
        {
            PendingBps = WardenCoreExtension.SafeRead<Dictionary<string, List<string>>>(BP_QUEUE_FILE) ?? new();
        }

        public void Save()
        {
            WardenCoreExtension.SafeWrite(BP_QUEUE_FILE, PendingBps);
        }

        public class PlayerSnapshot
        {
            /// <summary>
            /// The JsonProperty attributes give each field a snake_case name in Json.NET output,
            /// independent of the C# field names.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("steam_id")]      public string SteamId          = "";
            [Newtonsoft.Json.JsonProperty("display_name")]  public string DisplayName      = "";
            [Newtonsoft.Json.JsonProperty("clan_tag")]      public string ClanTag          = "";
            [Newtonsoft.Json.JsonProperty("rank")]          public string Rank             = "";
            [Newtonsoft.Json.JsonProperty("playtime_secs")] public int    PlaytimeSecs     = 0;
            [Newtonsoft.Json.JsonProperty("economy_bal")]   public double EconomyBal       = 0;
            [Newtonsoft.Json.JsonProperty("blueprints")]    public List<string> Blueprints = new();
            [Newtonsoft.Json.JsonProperty("kit_cooldowns")] public string KitCooldownsJson = "{}";
            [Newtonsoft.Json.JsonProperty("stats_json")]    public string StatsJson        = "{}";
        }
    }
}
