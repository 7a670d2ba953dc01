using System;
using System.IO;
using System.Linq;
using WardenCore;
using Xunit;

namespace Warden.Tests
{
    public class BroadcastTests : HostTest
    {
        [Fact]
        public void SetAndGetMessages()
        {
            // The reply counts the stored messages, and the same single message shows in both
            // getmessages and the status total.
            Assert.Equal("OK messages=1", Reply("wardenbr.setmessages [{\"Text\":\"hi\",\"IntervalMins\":5}]"));
            Assert.Contains("\"Text\":\"hi\"", Reply("wardenbr.getmessages"));
            Assert.Contains("\"total\":1", Reply("wardenbr.status"));
        }

        [Fact]
        public void IntervalAndScheduledMessagesFireOnceOnTheTick()
        {
            var now = DateTime.UtcNow;
            // The second entry is scheduled at the current UTC hour and minute, so it is already
            // due on the next tick. The JSON braces are doubled because this is an interpolated
            // string.
            Reply($"wardenbr.setmessages [{{\"Text\":\"every\",\"IntervalMins\":5}},{{\"Text\":\"sched\",\"Mode\":\"scheduled\",\"Hour\":{now.Hour},\"Minute\":{now.Minute}}}]");
            // Two 30-second waits span the tick. Counting exactly one line per message proves that
            // neither the interval message nor the scheduled one repeats on the second wait.
            var output = Run("wait 30", "wait 30");
            Assert.Equal(1, Count(output, "[chat > all] <color=#f5a623>[Server]</color> every"));
            Assert.Equal(1, Count(output, "[chat > all] <color=#f5a623>[Server]</color> sched"));
            // After broadcasts are disabled, a 600-second wait, twice the 5-minute interval, must
            // produce no chat line at all.
            Assert.Equal("OK", Reply("wardenbr.setconfig {\"Enabled\":false}"));
            Lacks(Run("wait 600"), "[chat > all]");
        }

        [Fact]
        public void SendWithAndWithoutText()
        {
            Has(Run("wardenbr.send hello all"), "[chat > all] <color=#f5a623>[Server]</color> hello all");
            // Without text, the command replies with usage and sends nothing.
            Assert.Equal("Usage: wardenbr.send <message>", Reply("wardenbr.send"));
        }
    }

    public class EventsTests : HostTest
    {
        [Fact]
        public void TriggerRunsTheGameCommandAnnouncesAndLogs()
        {
            // One trigger gives three lines: the game command, the prefixed announcement, and the
            // OK reply.
            var output = Run("wardenevents.trigger airdrop");
            Has(output, "[game] event.run airdrop");
            Has(output, "[chat > all] <color=#f5a623>[Event]</color> ✈ An airdrop is incoming!");
            Has(output, "OK triggered=airdrop");
            // An unknown type ends in an ERROR reply but is still logged, which is why the log
            // holds two entries and clearlog reports cleared=2.
            Assert.Equal("ERROR type 'nuke' not recognized or failed", Run("wardenevents.trigger nuke").Last());
            var log = Reply("wardenevents.getlog");
            Assert.Contains("\"EventType\":\"nuke\"", log);
            Assert.Contains("Unknown event type: nuke", log);
            Assert.Equal("OK cleared=2", Reply("wardenevents.clearlog"));
            Assert.Equal("[]", Reply("wardenevents.getlog"));
        }

        [Fact]
        public void ScheduledEventFiresOnceAndShowsAsNext()
        {
            var now = DateTime.UtcNow;
            // The cargo event is scheduled for the current UTC minute so that it fires during the
            // waits two lines below.
            Assert.Equal("OK events=1", Reply($"wardenevents.setschedule [{{\"Id\":\"e1\",\"Name\":\"Drop\",\"EventType\":\"cargo\",\"Hour\":{now.Hour},\"Minute\":{now.Minute}}}]"));
            Assert.Contains("\"Name\":\"Drop\"", Reply("wardenevents.getschedule"));
            // Across both waits the scheduled cargo event reaches the game exactly once, as
            // event.run cargoshipevent.
            Assert.Equal(1, Count(Run("wait 30", "wait 30"), "[game] event.run cargoshipevent"));
            // Once it has fired, e1 is still reported as the next event, and players see the same
            // entry through the /events chat command.
            Assert.Contains("\"next_event\":{\"Id\":\"e1\"", Reply("wardenevents.status"));
            Has(Run("connect " + A + " Alice", "chat " + A + " /events"), "Next event: <color=#fff>Drop</color> (cargo)");
            // AnnounceEvents false stops the chat line, and MaxLogEntries 1 means the heli entry
            // pushes the earlier cargo entry out of the log.
            Assert.Equal("OK", Reply("wardenevents.setconfig {\"AnnounceEvents\":false,\"LogEvents\":true,\"MaxLogEntries\":1}"));
            Lacks(Run("wardenevents.trigger heli"), "[chat > all]");
            Assert.DoesNotContain("cargo", Reply("wardenevents.getlog"));
        }

    }

    public class CoreLoadTests : HostTest
    {
        [Fact]
        public void ModulesReadTheirFilesOnLoadAndQuitWritesThemAll()
        {
            // The balance set by command must survive a restart, so it has been written to disk
            // and read back on load.
            Run("connect " + A + " Alice", "wardeneconomy.setbalance " + A + " 250");
            Restart();
            Assert.Equal(250, WardenCoreExtension.Instance.Economy.GetBalance(A));
            // Quitting saves every module, so each listed data file exists afterwards.
            Run("quit");
            foreach (var name in new[] { "WardenStats", "WardenKits", "WardenGuard", "WardenLimits_lastseen", "WardenSnapshot_pending", "WardenSpawn", "WardenZones", "WardenLoot" })
                Assert.True(File.Exists(Path.Combine(Root, "data", name + ".json")), name);
        }

        [Fact]
        public void UnreadableFilesAreReportedAndNotWrittenOver()
        {
            // The server is stopped first so that the broken files written next are what the
            // modules read on Start.
            Run("quit");
            var names = new[] { "WardenBroadcast", "WardenChat", "WardenClans", "WardenCore_Clans", "WardenEconomy", "WardenEvents", "WardenGuard", "WardenKits", "WardenLimits_overrides",
                "WardenLoot", "WardenMap", "WardenProgression", "WardenSnapshot_pending", "WardenSpawn", "WardenStats", "WardenZones" };
            // Every data file gets the same truncated JSON, which no module can parse.
            foreach (var name in names) File.WriteAllText(Path.Combine(Root, "data", name + ".json"), "{\"broken\": ");
            File.WriteAllText(Path.Combine(Root, "config", "WardenLimits.json"), "{\"entity_limits\": {");
            Start();
            Has(Printed(), "[WardenCore] LoadData(WardenCore_Clans) — ");
            Has(Printed(), "[WardenLimits] Config file could not be read, defaults used");
            // With its pending file unreadable, the snapshot command answers with an error line.
            Assert.StartsWith("error: ", Reply("wardensnapshot.setstats " + A + " {\"kills\":1}"));
            // These commands, save and quit would normally rewrite the files. The checks after
            // them prove that each broken data file and the limits config are left byte for byte
            // as they were.
            Run("connect " + A + " Alice", "wardenbr.setmessages []", "wardenspawn.setzones []", "save", "quit");
            foreach (var name in names) Assert.Equal("{\"broken\": ", Data(Root, name));
            Assert.Equal("{\"entity_limits\": {", File.ReadAllText(Path.Combine(Root, "config", "WardenLimits.json")));
        }
    }
}
