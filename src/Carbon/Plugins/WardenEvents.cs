/*
 * Runs server events such as airdrops, helicopters and the cargo ship on a schedule or on demand
 * by issuing event.run console commands, with an optional chat broadcast and a capped, saved log.
 * A schedule held in one data file is polled every 30 seconds, and entries matching the current
 * UTC weekday, hour and minute go through TriggerEvent, the same path the RCON trigger command
 * uses. Server-side console commands replace the schedule or config wholesale from JSON, report
 * status, schedule and log, or clear the log, and every change is saved at once. A set of
 * per-minute keys stops an entry firing twice in one minute, and a failed load blocks all later
 * saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon;
using Carbon.Plugins;
using Newtonsoft.Json;
using Oxide.Core;
using Oxide.Plugins;
using UnityEngine;

namespace Carbon.Plugins
{
    /// <summary>
    /// The plugin keeps all its state in fields: the loaded data, the poll timer and the fired-key
    /// set. The framework calls Init and Unload around its lifetime.
    /// </summary>
    [Info("WardenEvents", "LanvaRel", "1.0.0")]
    [Description("Server event scheduling and manual triggers — airdrops, helis, cargo ship, Bradley, convoy. Managed via LanvaRel.")]
    public class WardenEvents : CarbonPlugin
    {
        // ---------------------------------------------------------------------------
        // Data
        // ---------------------------------------------------------------------------

        private EventsData _data;
        private bool _dataUnreadable; // the data file failed to load, so it is not written over
        /// <summary>
        /// Held so that Unload can stop polling before the final save.
        /// </summary>
        private Oxide.Plugins.Timer _scheduleTimer;

        private void Init()
        {
            Puts("[WardenEvents] Initialising v1.0.0...");
            // LoadData catches its own errors. This catch covers anything else that throws here,
            // such as a loaded file whose Schedule is null, and falls back to empty data.
            try
            {
                LoadData();
                Puts($"[WardenEvents] Loaded — {_data.Schedule.Count} scheduled events.");
            }
            catch (Exception e)
            {
                PrintError($"[WardenEvents] FATAL: Init failed — {e.Message}");
                _data = new EventsData();
            }
            // Polling twice a minute means each wall-clock minute is seen at least once. The
            // second check in the same minute is absorbed by the per-event key in CheckSchedule.
            _scheduleTimer = timer.Every(30f, CheckSchedule);
            Puts("[WardenEvents] Ready.");
        }

        private void Unload()
        {
            // The timer is stopped first so no scheduled trigger can run or save during unload.
            // Save errors on the way out are ignored.
            _scheduleTimer?.Destroy();
            try { SaveData(); } catch { }
        }

        // ---------------------------------------------------------------------------
        // Schedule checker
        // ---------------------------------------------------------------------------

        private void CheckSchedule()
        {
            // All matching is in UTC, so schedule hours are UTC hours, not server local time.
            var now = DateTime.UtcNow;
            int nowD = (int)now.DayOfWeek;
            int nowH = now.Hour;
            int nowM = now.Minute;
            string key = $"{nowD}:{nowH}:{nowM}";
            if (_firedThisMinute.Contains(key)) return;

            // A DayOfWeek of -1 matches every day. Otherwise it is compared with System.DayOfWeek
            // as an int, where Sunday is 0 and Saturday is 6.
            foreach (var se in _data.Schedule.Where(e => e.Enabled))
            {
                if (se.DayOfWeek != -1 && se.DayOfWeek != nowD) continue;
                if (se.Hour != nowH || se.Minute != nowM) continue;
                // The key is, for example, "3:18:0:ab12cd34": Wednesday, 18:00, entry ab12cd34. It
                // is added before triggering, so the entry is marked as fired even if the trigger
                // fails.
                string tkey = key + ":" + se.Id;
                if (_firedThisMinute.Contains(tkey)) continue;
                _firedThisMinute.Add(tkey);

                // Three cases: Announce on with an empty message gives null, which plays the
                // built-in broadcast; Announce on with text gives that text, broadcast in place of
                // the built-in one; Announce off gives "", which is non-null and so suppresses the
                // built-in broadcast, yet empty and so broadcasts nothing.
                string announce = se.Announce ? (string.IsNullOrEmpty(se.AnnounceMsg) ? null : se.AnnounceMsg) : "";
                TriggerEvent(se.EventType, "schedule:" + se.Id, announce);
            }
            // Pruning keeps only the current minute's keys, e.g. "3:18:0" and "3:18:0:ab12cd34",
            // so events due this minute cannot fire twice, and the same minute a week later fires
            // again.
            _firedThisMinute.RemoveWhere(k => k != key && !k.StartsWith(key));
        }

        /// <summary>
        /// Returns true only when a known type's console command ran without throwing. Every call,
        /// whether it succeeds or fails, is logged when LogEvents is on.
        /// </summary>
        private bool TriggerEvent(string eventType, string triggeredBy, string customMsg = null)
        {
            bool ok = false;
            string note = "";
            try
            {
                // Matching is case-insensitive and several types have aliases, such as
                // heli/helicopter and cargo/cargoship. A null type yields a null switch value and
                // falls to default.
                switch (eventType?.ToLower())
                {
                    case "airdrop":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "event.run airdrop");
                        ok = true;
                        if (customMsg == null && _data.Config.AnnounceEvents) Announce("✈ An airdrop is incoming!");
                        break;
                    case "heli":
                    case "helicopter":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "event.run helicopter");
                        ok = true;
                        if (customMsg == null && _data.Config.AnnounceEvents) Announce("🚁 A patrol helicopter has been dispatched!");
                        break;
                    case "cargo":
                    case "cargoship":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "event.run cargoshipevent");
                        ok = true;
                        if (customMsg == null && _data.Config.AnnounceEvents) Announce("🚢 The cargo ship is approaching!");
                        break;
                    case "bradley":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "event.run bradleyapc");
                        ok = true;
                        if (customMsg == null && _data.Config.AnnounceEvents) Announce("🚛 Bradley APC has been deployed at the launch site!");
                        break;
                    case "convoy":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "event.run convoy");
                        ok = true;
                        if (customMsg == null && _data.Config.AnnounceEvents) Announce("🚚 A convoy is moving through the island!");
                        break;
                    case "supply_signal":
                    case "supplysignal":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "event.run supplydrop");
                        ok = true;
                        if (customMsg == null && _data.Config.AnnounceEvents) Announce("📦 A supply drop signal has been triggered!");
                        break;
                    case "chinook":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "event.run chinook");
                        ok = true;
                        if (customMsg == null && _data.Config.AnnounceEvents) Announce("🚁 CH47 Chinook is en route to a locked crate!");
                        break;
                    default:
                        note = $"Unknown event type: {eventType}";
                        Puts($"[WardenEvents] {note}");
                        break;
                }
                // A custom message is broadcast only after success, and regardless of the
                // AnnounceEvents setting, which gates only the built-in messages.
                if (ok && customMsg != null && customMsg.Length > 0) Announce(customMsg);
            }
            catch (Exception e)
            {
                ok = false; note = e.Message;
                PrintError($"[WardenEvents] TriggerEvent({eventType}) failed — {e.Message}");
            }

            // Oldest entries are dropped from the front until Count is at most MaxLogEntries. With
            // a value of 0 or less, each new entry is removed straight away. The file is saved on
            // every logged trigger.
            if (_data.Config.LogEvents)
            {
                _data.Log.Add(new EventLogEntry
                {
                    EventType  = eventType,
                    TriggeredBy = triggeredBy,
                    Timestamp  = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    Success    = ok,
                    Note       = note
                });
                while (_data.Log.Count > _data.Config.MaxLogEntries) _data.Log.RemoveAt(0);
                SaveData();
            }
            Puts($"[WardenEvents] {eventType} triggered by {triggeredBy} — ok={ok} {note}");
            return ok;
        }

        /// <summary>
        /// The colour comes from config unchecked and is placed straight into the rich-text colour
        /// tag.
        /// </summary>
        private void Announce(string msg)
        {
            Server.Broadcast($"<color={_data.Config.AnnounceColour}>[Event]</color> {msg}", 0);
        }

        // ---------------------------------------------------------------------------
        // RCON commands
        // ---------------------------------------------------------------------------

        [ConsoleCommand("wardenevents.trigger")]
        private void CmdTrigger(ConsoleSystem.Arg arg)
        {
            // Every console command here returns without a reply unless it was run from the server
            // console or RCON.
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenevents.trigger <type> [announce_msg]"); return; }
            string type = arg.Args[0];
            // Everything after the type is rejoined with single spaces to form the broadcast text.
            // For example, "trigger airdrop Drop at B4" gives the type "airdrop" and the message
            // "Drop at B4".
            string msg  = arg.Args.Length > 1 ? string.Join(" ", arg.Args.Skip(1)) : null;
            bool ok = TriggerEvent(type, "rcon", msg);
            arg.ReplyWith(ok ? $"OK triggered={type}" : $"ERROR type '{type}' not recognized or failed");
        }

        [ConsoleCommand("wardenevents.setschedule")]
        private void CmdSetSchedule(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenevents.setschedule <json>"); return; }
            try
            {
                // The console splits arguments on spaces, so they are rejoined to rebuild the
                // JSON. Runs of several spaces collapse to one.
                string json = string.Join(" ", arg.Args);
                // The whole schedule is replaced. JSON "null" gives an empty list. Entries without
                // an Id get a fresh random one from the field initializer.
                _data.Schedule = JsonConvert.DeserializeObject<List<ScheduledEvent>>(json) ?? new List<ScheduledEvent>();
                // Clearing the keys lets a replaced entry due in the current minute fire again on
                // the next poll.
                _firedThisMinute.Clear();
                SaveData();
                arg.ReplyWith($"OK events={_data.Schedule.Count}");
            }
            catch (Exception e) { arg.ReplyWith($"ERROR {e.Message}"); }
        }

        [ConsoleCommand("wardenevents.setconfig")]
        private void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenevents.setconfig <json>"); return; }
            try
            {
                string json = string.Join(" ", arg.Args);
                // The whole config is replaced. Fields missing from the JSON keep their
                // initializer defaults, and JSON "null" restores every default.
                _data.Config = JsonConvert.DeserializeObject<EventsConfig>(json) ?? new EventsConfig();
                SaveData();
                arg.ReplyWith("OK");
            }
            catch (Exception e) { arg.ReplyWith($"ERROR {e.Message}"); }
        }

        [ConsoleCommand("wardenevents.status")]
        private void CmdStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // next_event is the full ScheduledEvent object, or null when nothing is enabled.
            var next = NextScheduledEvent();
            arg.ReplyWith(JsonConvert.SerializeObject(new
            {
                scheduled = _data.Schedule.Count,
                enabled   = _data.Schedule.Count(e => e.Enabled),
                log_count = _data.Log.Count,
                time_utc  = DateTime.UtcNow.ToString("HH:mm") + " UTC",
                next_event = next
            }));
        }

        [ConsoleCommand("wardenevents.getschedule")]
        private void CmdGetSchedule(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            arg.ReplyWith(JsonConvert.SerializeObject(_data.Schedule));
        }

        [ConsoleCommand("wardenevents.getlog")]
        private void CmdGetLog(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            int n = 50;
            // By default this returns the last 50 entries. A non-numeric argument keeps 50, and 0
            // or a negative count returns an empty list. Results run newest first.
            if (arg.Args != null && arg.Args.Length > 0 && int.TryParse(arg.Args[0], out int parsed)) n = parsed;
            var log = _data.Log.TakeLast(n).Reverse().ToList();
            arg.ReplyWith(JsonConvert.SerializeObject(log));
        }

        [ConsoleCommand("wardenevents.clearlog")]
        private void CmdClearLog(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            int count = _data.Log.Count;
            _data.Log.Clear();
            SaveData();
            arg.ReplyWith($"OK cleared={count}");
        }

        // ---------------------------------------------------------------------------
        // Chat commands
        // ---------------------------------------------------------------------------

        [ChatCommand("events")]
        private void ChatEvents(BasePlayer player, string cmd, string[] args)
        {
            // Any player can run this. It shows the same soonest entry that the status command
            // reports.
            var next = NextScheduledEvent();
            if (next == null)
                player.SendConsoleCommand("chat.add", 2, "0", "<color=#f5a623>[Events]</color> No events scheduled.");
            else
                player.SendConsoleCommand("chat.add", 2, "0",
                    $"<color=#f5a623>[Events]</color> Next event: <color=#fff>{next.Name}</color> ({next.EventType}) — {FormatNextTime(next)}");
        }

        /// <summary>
        /// Finds the enabled entry with the fewest minutes until its next run. Example: at
        /// Wednesday 17:30 (1050 minutes), a daily 18:00 entry is 30 minutes away and a Monday
        /// 09:00 entry is 5×1440+540−1050 = 6690 minutes away. On a tie the earlier entry in the
        /// list wins, because the comparison is strict. An empty or all-disabled schedule gives
        /// null.
        /// </summary>
        private ScheduledEvent NextScheduledEvent()
        {
            var now = DateTime.UtcNow;
            int nowD = (int)now.DayOfWeek;
            int nowMinutes = now.Hour * 60 + now.Minute;
            ScheduledEvent best = null;
            int bestDelta = int.MaxValue;
            foreach (var se in _data.Schedule.Where(e => e.Enabled))
            {
                int seMinutes = se.Hour * 60 + se.Minute;
                if (se.DayOfWeek == -1)
                {
                    int delta = seMinutes - nowMinutes;
                    // An entry due in the current minute gives a delta of 0, which is pushed a
                    // full day (daily) or a full week (weekly) ahead, since it has already fired
                    // or is firing now.
                    if (delta <= 0) delta += 1440;
                    if (delta < bestDelta) { bestDelta = delta; best = se; }
                }
                else
                {
                    int dayDelta = se.DayOfWeek - nowD;
                    if (dayDelta < 0) dayDelta += 7;
                    int delta = dayDelta * 1440 + seMinutes - nowMinutes;
                    if (delta <= 0) delta += 10080;
                    if (delta < bestDelta) { bestDelta = delta; best = se; }
                }
            }
            return best;
        }

        /// <summary>
        /// Repeats the delta logic of NextScheduledEvent for display, in whole minutes with seconds
        /// ignored. Example: at 17:30, an 18:00 daily entry formats as "18:00 UTC (in 30m)", and
        /// one at 09:00 as "09:00 UTC (in 15h 30m)".
        /// </summary>
        private string FormatNextTime(ScheduledEvent e)
        {
            var now = DateTime.UtcNow;
            int nowM = now.Hour * 60 + now.Minute;
            int seM = e.Hour * 60 + e.Minute;
            int delta = seM - nowM;
            if (e.DayOfWeek != -1)
            {
                int dayDelta = e.DayOfWeek - (int)now.DayOfWeek;
                if (dayDelta < 0) dayDelta += 7;
                delta += dayDelta * 1440;
                if (delta <= 0) delta += 10080;
            }
            else if (delta <= 0) delta += 1440;
            int h = delta / 60, m = delta % 60;
            string inX = h > 0 ? $"in {h}h {m}m" : $"in {m}m";
            return $"{e.Hour:D2}:{e.Minute:D2} UTC ({inX})";
        }

        // ---------------------------------------------------------------------------
        // Persistence
        // ---------------------------------------------------------------------------

        private void LoadData()
        {
            // A null result from the read is replaced with empty data. An exception sets
            // _dataUnreadable, which keeps the file from being written over for the rest of this
            // load.
            try { _data = Interface.Oxide.DataFileSystem.ReadObject<EventsData>("WardenEvents") ?? new EventsData(); }
            catch (Exception e) { PrintError($"[WardenEvents] LoadData — {e.Message}"); _data = new EventsData(); _dataUnreadable = true; }
        }

        private void SaveData()
        {
            // Every save path, including command edits and logging, becomes a no-op after a failed
            // load, so changes made after that stay in memory only.
            if (_dataUnreadable) return;
            try { Interface.Oxide.DataFileSystem.WriteObject("WardenEvents", _data); }
            catch (Exception e) { PrintError($"[WardenEvents] SaveData — {e.Message}"); }
        }

        // ---------------------------------------------------------------------------
        // Models
        // ---------------------------------------------------------------------------

        private class EventsData
        {
            /// <summary>
            /// These three fields make up the whole saved file, and the status and getlog commands
            /// read from them.
            /// </summary>
            public List<ScheduledEvent> Schedule = new List<ScheduledEvent>();
            public EventsConfig Config = new EventsConfig();
            public List<EventLogEntry> Log = new List<EventLogEntry>();
        }

        private class ScheduledEvent
        {
            /// <summary>
            /// Eight hex characters taken from a GUID in "N" format. The Id identifies the entry in
            /// fired keys and in the "schedule:" TriggeredBy tag.
            /// </summary>
            public string Id  = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name = "Event";
            public bool Enabled = true;
            /// <summary>
            /// -1 means every day. The values 0 to 6 are UTC weekdays from Sunday. Other values
            /// never match in CheckSchedule.
            /// </summary>
            public int DayOfWeek = -1;
            public int Hour = 18;
            public int Minute = 0;
            /// <summary>
            /// Passed as-is to TriggerEvent. A null or unrecognised value logs a failure each time
            /// the entry comes due.
            /// </summary>
            public string EventType;
            public bool Announce = true;
            public string AnnounceMsg = "";
        }

        private class EventsConfig
        {
            public bool AnnounceEvents = true;
            public string AnnounceColour = "#f5a623";
            public bool LogEvents = true;
            /// <summary>
            /// The cap applied after each new log entry. Lowering it trims the log only at the next
            /// logged trigger.
            /// </summary>
            public int MaxLogEntries = 200;
        }

        private class EventLogEntry
        {
            public string EventType;
            public string TriggeredBy;
            /// <summary>
            /// A UTC time stored as text in "yyyy-MM-dd HH:mm:ss" format, so it sorts as text.
            /// </summary>
            public string Timestamp;
            public bool Success;
            public string Note;
        }

        /// <summary>
        /// Keys are "day:hour:minute:id". CheckSchedule prunes every key outside the current
        /// minute, and setschedule clears them all.
        /// </summary>
        private HashSet<string> _firedThisMinute = new HashSet<string>();
    }
}
