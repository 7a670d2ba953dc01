/*
 * Runs named server events through console commands, announces them in chat and keeps a persisted
 * record of each attempt. Load reads the "WardenEvents" data and TriggerEvent reads its Config to
 * decide on announcing and logging. TriggerEvent then adds to Log, trims it and saves the whole
 * data object. Schedule and FiredThisMinute are held here, but no method in this file reads them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ConVar;
using UnityEngine;
using Color = UnityEngine.Color;

namespace WardenCore
{
    public class EventsModule
    {
        /// <summary>
        /// Data returns the same object TriggerEvent reads, so a caller's edits take effect at once
        /// but persist only when Save runs.
        /// </summary>
        public EventsData Data => _data;
        /// <summary>
        /// Set in the constructor through Load, so it is never null after construction.
        /// </summary>
        private EventsData _data = null!;
        /// <summary>
        /// Runtime only and not saved.
        /// </summary>
        public HashSet<string> FiredThisMinute { get; } = new();

        public EventsModule() { Load(); }

        public void Load()
        {
            // A missing or unreadable file gives fresh defaults: empty schedule and log, and
            // events announced and logged.
            _data = WardenCoreExtension.SafeRead<EventsData>("WardenEvents") ?? new();
        }

        public void Save() => WardenCoreExtension.SafeWrite("WardenEvents", _data);

        /// <summary>
        /// Returns true only when a known event's console command ran without throwing; unknown
        /// types return false with a note.
        /// </summary>
        public bool TriggerEvent(string eventType, string triggeredBy, string? customMsg = null)
        {
            bool success = false;
            // Stays empty on success, so only unknown types and exceptions leave a note in the
            // log.
            string note = "";

            try
            {
                // A null eventType gives a null switch value and falls into default.
                switch (eventType?.ToLower())
                {
                    // Matching runs on the lowercased type, so "AirDrop" and "airdrop" both reach
                    // this case.
                    case "airdrop":
                        // The command runs before success is set, so an exception from it skips
                        // straight to the catch with success still false.
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "supply.call");
                        success = true;
                        // A custom message replaces the built-in announcement. An empty custom
                        // message suppresses both, since the check is for null and the later one
                        // for length.
                        if (customMsg == null && _data.Config.AnnounceEvents)
                            Announce($"An airdrop is incoming!");
                        break;

                    case "heli":
                    case "helicopter":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "heli.call");
                        success = true;
                        if (customMsg == null && _data.Config.AnnounceEvents)
                            Announce($"A patrol helicopter has been dispatched!");
                        break;

                    case "cargo":
                    case "cargoship":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "cargoship.call");
                        success = true;
                        if (customMsg == null && _data.Config.AnnounceEvents)
                            Announce($"The cargo ship is approaching!");
                        break;

                    case "bradley":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "bradley.quickrespawn");
                        success = true;
                        if (customMsg == null && _data.Config.AnnounceEvents)
                            Announce($"Bradley APC has been deployed at the launch site!");
                        break;

                    case "convoy":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "event.run");
                        success = true;
                        if (customMsg == null && _data.Config.AnnounceEvents)
                            Announce($"A convoy is moving through the island!");
                        break;

                    case "supply_signal":
                    case "supplysignal":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "supply.drop");
                        success = true;
                        if (customMsg == null && _data.Config.AnnounceEvents)
                            Announce($"A supply drop signal has been triggered!");
                        break;

                    case "chinook":
                        ConsoleSystem.Run(ConsoleSystem.Option.Server, "event.run chinook");
                        success = true;
                        if (customMsg == null && _data.Config.AnnounceEvents)
                            Announce($"CH47 Chinook is en route to a locked crate!");
                        break;

                    default:
                        // The type is recorded as given, not lowercased, and no command or
                        // announcement runs.
                        note = $"Unknown event type: {eventType}";
                        break;
                }

                // Sent even when AnnounceEvents is off.
                if (success && customMsg != null && customMsg.Length > 0)
                    Announce(customMsg);
            }
            catch (Exception ex)
            {
                // The exception message becomes the log note; success is forced false even if the
                // command ran.
                success = false;
                // The log keeps only the message, not the exception type or stack.
                note    = ex.Message;
            }

            // Log
            if (_data.Config.LogEvents)
            {
                // Logged for every attempt, including unknown types and failures.
                _data.Log.Add(new EventLogEntry
                {
                    EventType   = eventType,
                    TriggeredBy = triggeredBy,
                    Timestamp   = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    Success     = success,
                    Note        = note
                });
                while (_data.Log.Count > _data.Config.MaxLogEntries) _data.Log.RemoveAt(0);
                // The whole data object is written, so schedule and config edits made through Data
                // are saved here too. When LogEvents is off, TriggerEvent does not save.
                Save();
            }

            // Unknown types and exceptions both give false; only the note in the log tells them
            // apart.
            return success;
        }

        /// <summary>
        /// The colour goes into a rich-text tag, e.g. "#f5a623" and "An airdrop is incoming!" give
        /// "&lt;color=#f5a623&gt;[Event]&lt;/color&gt; An airdrop is incoming!".
        /// </summary>
        private void Announce(string msg) =>
            WardenCoreExtension.BroadcastChat($"<color={_data.Config.AnnounceColour}>[Event]</color> {msg}");

        public class ScheduledEvent
        {
            /// <summary>
            /// The first 8 characters of a dash-free GUID, so it is 8 hex digits and not guaranteed
            /// unique.
            /// </summary>
            public string  Id           = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string  Name         = "Event";
            public string  EventType;
            public bool    Enabled      = true;
            public int     DayOfWeek    = -1;
            public int     Hour         = 18;
            public int     Minute       = 0;
            public bool    Announce     = true;
            public string  AnnounceMsg  = "";
        }

        public class EventsConfig
        {
            public bool   AnnounceEvents = true;
            public string AnnounceColour = "#f5a623";
            public bool   LogEvents      = true;
            /// <summary>
            /// The trim loop removes from index 0, the oldest entry. With 200 as the limit, the
            /// 201st entry pushes out the first, and a limit of 0 or less leaves the log empty
            /// after every attempt.
            /// </summary>
            public int    MaxLogEntries  = 200;
        }

        public class EventLogEntry
        {
            public string EventType;
            public string TriggeredBy;
            public string Timestamp;
            /// <summary>
            /// Stays false for unknown types and for any attempt that threw.
            /// </summary>
            public bool   Success     = false;
            public string Note;
        }

        public class EventsData
        {
            public List<ScheduledEvent> Schedule = new();
            public EventsConfig         Config   = new();
            public List<EventLogEntry>  Log      = new();
        }
    }
}
