/*
 * Broadcasts chat messages to all players on a repeating interval, at a fixed UTC time, or both,
 * and also handles one-off sends and remote edits through server-side console commands. Init loads
 * a stored BroadcastData record (the message list plus global settings) and starts a 30-second
 * timer whose Tick decides for each message whether to send it. Interval timing is held in memory
 * in _lastFired, and once-per-minute scheduling in _firedScheduled; SaveData writes neither of
 * them. The setmessages and setconfig commands replace their part of the data wholesale and write
 * it back, unless loading failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oxide.Core;
using Oxide.Core.Plugins;
namespace Carbon.Plugins
{
    [Info("WardenBroadcast", "LanvaRel", "1.0.0")]
    [Description("Scheduled recurring server broadcasts and one-shot announcements. Managed via LanvaRel.")]
    public class WardenBroadcast : CarbonPlugin
    {
        /// <summary>
        /// Read on every tick and replaced in parts by the console commands.
        /// </summary>
        private BroadcastData _data;
        /// <summary>
        /// Only LoadData sets this and nothing here clears it, so for this instance every SaveData
        /// call returns early.
        /// </summary>
        private bool _dataUnreadable; // the data file failed to load, so it is not written over
        private Oxide.Plugins.Timer _tick;

        // Per-message tracking
        private Dictionary<string, long>  _lastFired = new Dictionary<string, long>();
        /// <summary>
        /// Keys are "dow:hour:minute:id". Tick runs about twice a minute, so a present key means
        /// that message already fired in this minute.
        /// </summary>
        private HashSet<string>           _firedScheduled = new HashSet<string>();

        private void Init()
        {
            Puts("[WardenBroadcast] Initialising v1.0.0...");
            try
            {
                // LoadData catches its own read errors, so this catch mainly covers the count
                // line, for example a stored file whose Messages is null; _data is then reset so
                // Tick has something to read.
                LoadData();
                Puts($"[WardenBroadcast] Loaded — {_data.Messages.Count} messages.");
            }
            catch (Exception ex)
            {
                PrintError($"[WardenBroadcast] FATAL: {ex.Message}");
                _data = new BroadcastData();
            }
            _tick = timer.Every(30f, Tick);
            Puts("[WardenBroadcast] Ready.");
        }

        private void Unload()
        {
            _tick?.Destroy();
            // SaveData logs its own errors, and the empty catch keeps anything else from
            // interrupting unload.
            try { SaveData(); } catch { }
        }

        // ── Tick ──────────────────────────────────────────────────

        private void Tick()
        {
            // While disabled, interval stamps do not advance, so overdue interval messages fire on
            // the first tick after re-enabling.
            if (!_data.Config.Enabled) return;

            var now    = DateTime.UtcNow;
            var nowTs  = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Scheduling uses UTC clock fields, not server local time.
            var dow    = (int)now.DayOfWeek; // 0=Sun
            var hour   = now.Hour;
            var minute = now.Minute;

            // Prune scheduled triggers from other minutes
            var minKey = $"{dow}:{hour}:{minute}";
            // Keys start with "dow:hour:minute", so pruning keeps only the current minute's keys,
            // and the same minute on the same weekday a week later fires again.
            _firedScheduled.RemoveWhere(k => !k.StartsWith(minKey));

            foreach (var msg in _data.Messages.Where(m => m.Enabled))
            {
                var shouldFire = false;

                // Interval mode
                if (msg.Mode == "interval" || msg.Mode == "both")
                {
                    // An IntervalMins of zero or less turns off the interval half.
                    if (msg.IntervalMins > 0)
                    {
                        // A missing Id leaves last at 0, so the message fires on the first tick
                        // after load or after setmessages clears the map. With IntervalMins 30 and
                        // a fire at 1000, the next send needs nowTs at or after 2800.
                        _lastFired.TryGetValue(msg.Id, out var last);
                        var elapsed = nowTs - last;
                        if (elapsed >= msg.IntervalMins * 60)
                        {
                            shouldFire = true;
                            // The stamp is the tick time, not the due time, so each cycle can
                            // stretch by up to one 30-second tick.
                            _lastFired[msg.Id] = nowTs;
                        }
                    }
                }

                // Scheduled mode
                // Also when the interval fired this minute, so the key stops a second send.
                if (msg.Mode == "scheduled" || msg.Mode == "both")
                {
                    // Hour -1 disables the schedule, and Minute must match exactly.
                    if (msg.Hour >= 0 && msg.Hour == hour && msg.Minute == minute)
                    {
                        if (msg.DayOfWeek == -1 || msg.DayOfWeek == dow)
                        {
                            // The Id in the key lets several messages share a minute and each fire
                            // once. Messages with duplicate Ids share one key and one interval
                            // stamp.
                            var key = $"{minKey}:{msg.Id}";
                            if (!_firedScheduled.Contains(key))
                            {
                                _firedScheduled.Add(key);
                                shouldFire = true;
                            }
                        }
                    }
                }

                // In "both" mode, both halves can set the flag in the same tick, but only one send
                // follows.
                if (shouldFire)
                    SendMessage(msg);
            }
        }

        private void SendMessage(BroadcastMessage msg)
        {
            // An empty Prefix drops both the colour tag and the trailing space.
            var prefix  = string.IsNullOrEmpty(msg.Prefix) ? "" : $"<color={msg.Colour}>{msg.Prefix}</color> ";
            var fullMsg = prefix + msg.Text;
            Server.Broadcast(fullMsg);
            if (_data.Config.ShowInConsole)
                Puts($"[Broadcast] {msg.Prefix} {msg.Text}");
        }

        // ── Console commands ──────────────────────────────────────

        [ConsoleCommand("wardenbr.setmessages")]
        private void CmdSetMessages(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenbr.setmessages <json>"); return; }
            try
            {
                // The split arguments are rejoined with single spaces before parsing. A JSON null
                // becomes an empty list, and fields a message omits keep their class defaults,
                // including a fresh random Id.
                _data.Messages = JsonConvert.DeserializeObject<List<BroadcastMessage>>(string.Join(" ", arg.Args)) ?? new List<BroadcastMessage>();
                // Clearing the stamps makes every enabled interval message fire on the next tick.
                _lastFired.Clear();
                _firedScheduled.Clear();
                SaveData();
                arg.ReplyWith($"OK messages={_data.Messages.Count}");
            }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenbr.setconfig")]
        private void CmdSetConfig(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenbr.setconfig <json>"); return; }
            try
            {
                // Omitted fields fall back to class defaults rather than keeping their previous
                // values.
                _data.Config = JsonConvert.DeserializeObject<BroadcastConfig>(string.Join(" ", arg.Args)) ?? new BroadcastConfig();
                SaveData();
                arg.ReplyWith("OK");
            }
            catch (Exception ex) { arg.ReplyWith($"ERROR {ex.Message}"); }
        }

        [ConsoleCommand("wardenbr.send")]
        private void CmdSend(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            if (arg.Args == null || arg.Args.Length < 1) { arg.ReplyWith("Usage: wardenbr.send <message>"); return; }
            var text = string.Join(" ", arg.Args);
            // The default prefix is always wrapped in the colour tag, even when empty. The
            // one-shot text is neither stored nor logged.
            Server.Broadcast($"<color={_data.Config.DefaultColour}>{_data.Config.DefaultPrefix}</color> {text}");
            arg.ReplyWith("OK");
        }

        [ConsoleCommand("wardenbr.status")]
        private void CmdStatus(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // next_min reports only the current UTC time.
            arg.ReplyWith(JsonConvert.SerializeObject(new
            {
                enabled   = _data.Config.Enabled,
                total     = _data.Messages.Count,
                enabled_count = _data.Messages.Count(m => m.Enabled),
                next_min  = DateTime.UtcNow.ToString("HH:mm") + " UTC"
            }));
        }

        [ConsoleCommand("wardenbr.getmessages")]
        private void CmdGetMessages(ConsoleSystem.Arg arg)
        {
            if (!arg.IsServerside) return;
            // The reply includes Ids, so the list can be edited and sent back through setmessages
            // with the same Ids.
            arg.ReplyWith(JsonConvert.SerializeObject(_data.Messages));
        }

        // ── Persistence ───────────────────────────────────────────

        private void LoadData()
        {
            // A null read result counts as empty data that can still be saved.
            try { _data = Interface.Oxide.DataFileSystem.ReadObject<BroadcastData>("WardenBroadcast") ?? new BroadcastData(); }
            catch (Exception ex) { PrintError($"[WardenBroadcast] LoadData — {ex.Message}"); _data = new BroadcastData(); _dataUnreadable = true; }
        }

        private void SaveData()
        {
            if (_dataUnreadable) return;
            try { Interface.Oxide.DataFileSystem.WriteObject("WardenBroadcast", _data); }
            catch (Exception ex) { PrintError($"[WardenBroadcast] SaveData — {ex.Message}"); }
        }

        // ── Data models ───────────────────────────────────────────

        private class BroadcastData
        {
            public List<BroadcastMessage> Messages = new List<BroadcastMessage>();
            public BroadcastConfig        Config   = new BroadcastConfig();
        }

        private class BroadcastMessage
        {
            public string Text;
            /// <summary>
            /// Eight hex characters taken from a random GUID.
            /// </summary>
            public string Id          = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Colour      = "#f5a623";
            public string Prefix      = "[Server]";
            public bool   Enabled     = true;
            public int    IntervalMins= 30;
            public int    DayOfWeek   = -1;  // -1=every day, 0=Sun…6=Sat
            public int    Hour        = -1;  // -1=no scheduled time
            public int    Minute      = 0;
            public string Mode        = "interval"; // interval | scheduled | both
        }

        private class BroadcastConfig
        {
            public bool   Enabled       = true;
            public string DefaultColour = "#f5a623";
            public string DefaultPrefix = "[Server]";
            public bool   ShowInConsole = false;
        }
    }
}
