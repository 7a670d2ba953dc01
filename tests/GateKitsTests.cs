/*
 * Drives the kits and gate plugins through console and chat lines, then checks what they print or
 * answer. KitsTests loads three kits in its constructor and connects Alice, so every test starts
 * after her first spawn. GateTests defines a group tied to an Oxide group that holds the VIP kit's
 * permission, so a kit claim shows whether a membership is in force. Each instance works on its
 * own root from HostTest.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace Warden.Tests
{
    public class KitsTests : HostTest
    {
        /// <summary>
        /// Three kits: starter has no cooldown, one claim and an automatic give on spawn; vip needs
        /// a permission and has a 600-second cooldown; paid costs 60 from the economy. Items
        /// without a Container go to main.
        /// </summary>
        const string Kits = "wardenkits.setkits [{\"Id\":\"starter\",\"Name\":\"Starter\",\"Type\":\"starter\",\"MaxClaims\":1,\"CooldownSeconds\":0,\"AutoGiveOnSpawn\":true,\"Items\":[{\"ShortName\":\"rock\"},{\"ShortName\":\"torch\",\"Container\":\"belt\"}]},"
            + "{\"Id\":\"vip\",\"Name\":\"VIP\",\"Permission\":\"wardenkits.vip\",\"CooldownSeconds\":600,\"Items\":[{\"ShortName\":\"hoodie\",\"Container\":\"wear\"},{\"ShortName\":\"rifle.ak\",\"Container\":\"belt\"}]},"
            + "{\"Id\":\"paid\",\"Name\":\"Paid\",\"RequiresEconomy\":true,\"Price\":60,\"CooldownSeconds\":0,\"Items\":[{\"ShortName\":\"bandage\",\"Amount\":3}]}]";

        public KitsTests() { Reply(Kits); Run("connect " + A + " Alice"); }

        [Fact]
        public void StarterKitIsGivenOnceOnFirstSpawn()
        {
            // The constructor's connect already spawned Alice, so the auto-given starter kit is in
            // her inventory without any claim.
            Has(Run("inv " + A), "main: rock x1");
            // MaxClaims 1 is used up by that automatic give, so a manual claim is refused.
            Has(Run("chat " + A + " /kit starter"), "You've already claimed 'Starter' this wipe.");
            Run("disconnect " + A, "connect " + A + " Alice", "respawn " + A);
            // The torch, whose Container is belt, is listed on the belt.
            Has(Run("inv " + A), "belt: torch x1");
            Assert.Contains("\"spawned\":true", Reply("wardenkits.getplayerdata"));
        }

        [Fact]
        public void ClaimsAreRefusedForPermissionCooldownAndMoney()
        {
            Has(Run("chat " + A + " /kit vip"), "You don't have permission to claim 'VIP'.");
            Run("oxide.grant user " + A + " wardenkits.vip");
            // Once the permission is granted the claim succeeds, and the reply counts both items.
            Has(Run("chat " + A + " /kit vip"), "Kit '<b>VIP</b>' claimed! 2 item(s) given.");
            Has(Run("inv " + A), "wear: hoodie x1");
            // The 600-second cooldown blocks an immediate second claim.
            Has(Run("chat " + A + " /kit vip"), "'VIP' is on cooldown — ");
            Has(Run("chat " + A + " /kit paid"), "Kit '<b>Paid</b>' claimed!");
            Assert.Contains("Kit claim: Paid", Reply("wardeneconomy.gettransactions 1"));
            // The first claim charged 60, leaving 40, which is below the price, so the second
            // claim is refused.
            Has(Run("chat " + A + " /kit paid"), "Insufficient funds — 'Paid' costs 60⚙ but you have 40⚙.");
            Has(Run("chat " + A + " /kits"), "<b>VIP</b> <color=#fbbf24>(");
            Has(Run("chat " + A + " /kitinfo vip"), "1× hoodie → wear");
            // A kit with MaxClaims 1 and no cooldown is shown as once per wipe.
            Has(Run("chat " + A + " /kitcooldowns"), "Starter  <color=#f87171>Once per wipe</color>");
            // Resetting vip clears its cooldown, so the next claim goes through.
            Assert.Equal("OK reset=vip", Run("wardenkits.resetcooldown " + A + " vip").Last());
            Has(Run("chat " + A + " /kit vip"), "claimed!");
        }

        [Fact]
        public void ResetCooldownClearsAKitWhoseIdHasCapitals()
        {
            // The kit Id has a capital while chat and the reset use lowercase. The second claim
            // passes only if the reset found the stored 86400-second cooldown despite the case
            // difference.
            Reply("wardenkits.setkits [{\"Id\":\"Daily\",\"Name\":\"Daily\",\"CooldownSeconds\":86400,\"Items\":[{\"ShortName\":\"apple\"}]}]");
            Has(Run("chat " + A + " /kit daily"), "claimed!");
            Run("wardenkits.resetcooldown " + A + " daily");
            Has(Run("chat " + A + " /kit daily"), "claimed!");
        }

        [Fact]
        public void FullInventoryDropsOrDiscardsByConfig()
        {
            // Thirty single rifles fill the inventory, so the kit's items cannot all fit.
            for (int i = 0; i < 30; i++) Run("inventory.giveto " + A + " rifle.ak 1");
            // With the default config the item that does not fit is dropped and reported as a
            // [drop] line.
            Has(Run("wardenkits.give " + A + " vip"), "[drop] rifle.ak x1");
            Assert.Equal("OK", Reply("wardenkits.setconfig {\"DropItemsIfInventoryFull\":false}"));
            // With dropping turned off the give still reports success, and nothing is dropped.
            Assert.Equal("OK gave='VIP' to='Alice'", Run("wardenkits.give " + A + " vip").Last());
            Lacks(Run("wardenkits.give " + A + " vip"), "[drop]");
            // B never connected in this test, so the give is refused.
            Assert.Equal("ERROR player " + B + " not online", Reply("wardenkits.give " + B + " vip"));
        }

        [Fact]
        public void AdminListsAndWipe()
        {
            Assert.Contains("\"kits\":3", Reply("wardenkits.status"));
            Assert.Contains("\"Id\":\"paid\"", Reply("wardenkits.getkits"));
            // vip sets no Type and is listed as cooldown; 600 seconds prints as 10m 0s.
            Assert.Contains("[vip] VIP | Type:cooldown CD:10m 0s", Reply("wardenkits.list"));
            // Only Alice has player data, so the wipe clears one record, and a reset for her
            // afterwards finds nothing.
            Assert.Equal("OK cleared=1", Run("wardenkits.wipeday").Last());
            Assert.Equal("ERROR no data for that player", Reply("wardenkits.resetcooldown " + A));
        }
    }

    public class GateTests : HostTest
    {
        /// <summary>
        /// Group vip maps to Oxide group vipgroup, which is granted the vip kit permission. The kit
        /// has no cooldown, so it can be claimed again and again, and each claim shows whether
        /// Alice belongs to the group.
        /// </summary>
        public GateTests()
        {
            Reply("wardengate.setgroups [{\"Id\":\"vip\",\"Name\":\"VIP\",\"OxideGroup\":\"vipgroup\",\"Priority\":1}]");
            Run("oxide.grant group vipgroup wardenkits.vip", "wardenkits.setkits [{\"Id\":\"vip\",\"Name\":\"VIP\",\"Permission\":\"wardenkits.vip\",\"CooldownSeconds\":0,\"Items\":[{\"ShortName\":\"hoodie\"}]}]");
            Run("connect " + A + " Alice");
        }

        [Fact]
        public void AssignedGroupGrantsItsPermissionsUntilRemoved()
        {
            // Assigning without a duration makes the membership permanent, and the group
            // permission reaches Alice at once.
            Has(Run("wardengate.assign " + A + " vip"), "OK assigned=VIP player=" + A + " (permanent)");
            Has(Run("chat " + A + " /kit vip"), "claimed!");
            Has(Run("chat " + A + " /mygroup"), "VIP</color> — Permanent");
            Assert.Contains("\"IsPermanent\":true", Reply("wardengate.getplayer " + A));
            Assert.Contains("\"PlayersWithGroups\":1", Reply("wardengate.status"));
            Assert.Contains("\"OxideGroup\":\"vipgroup\"", Reply("wardengate.getgroups"));
            Assert.Contains("\"GroupName\":\"VIP\"", Reply("wardengate.getall"));
            // Removing the membership also takes away the group's permission.
            Assert.Equal("OK removed=VIP player=" + A, Reply("wardengate.remove " + A + " vip"));
            Has(Run("chat " + A + " /kit vip"), "You don't have permission");
            Assert.Equal("ERROR group 'gold' not found", Reply("wardengate.assign " + A + " gold"));
        }

        [Fact]
        public void SummaryOnConnectAndExpiryBySweepOrOnConnect()
        {
            // The trailing 1 is a duration. Alice is disconnected so that the next connect shows
            // the join summary.
            Run("wardengate.assign " + A + " vip 1", "disconnect " + A);
            Has(Run("connect " + A + " Alice"), "[chat > Alice] <color=#f5a623>[WardenGate]</color> Your groups: <color=#f5a623>VIP</color> (expires");
            // Sleeping just over two seconds outlasts the duration. wait 60 then advances the
            // server, so the periodic sweep expires the membership and announces it to everyone.
            Thread.Sleep(2100);
            Has(Run("wait 60"), "[chat > all] <color=#64748b>[WardenGate]</color> <color=#f5a623>Alice</color>'s <color=#f5a623>VIP</color> group has expired.");
            Has(Run("chat " + A + " /kit vip"), "You don't have permission");
            // In the second round the membership expires while Alice is offline. It is removed
            // during connect and logged, with no broadcast.
            Run("wardengate.assign " + A + " vip 1", "disconnect " + A);
            Thread.Sleep(2100);
            var output = Run("connect " + A + " Alice");
            Has(output, "Expired group vip for " + A + " on connect");
            Lacks(output, "has expired.");
        }

        [Fact]
        public void MembershipsAreAppliedAgainAtServerStart()
        {
            // The assignment is stored under the same root, so it is applied again when the server
            // starts. The group grant is issued again after the restart, before the claim is
            // checked.
            Run("wardengate.assign " + A + " vip");
            Restart();
            Run("oxide.grant group vipgroup wardenkits.vip", "connect " + A + " Alice");
            Has(Run("chat " + A + " /kit vip"), "claimed!");
            Assert.Equal("OK", Reply("wardengate.setconfig {\"ShowGroupOnJoin\":false}"));
        }
    }
}
