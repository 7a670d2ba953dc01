/*
 * Exercises the chat, clan and economy plugins end to end by feeding text commands to a host
 * fixture and checking the lines it prints. Each test class connects its players in its
 * constructor, so every test starts with the same online set. Console commands (dotted names) and
 * player chat lines ("chat <id> ...") go through the same Run and Reply helpers. A broadcast is
 * checked by counting its copies, one per recipient. A reply to a single player is matched by its
 * "[chat > Name]" prefix. Later assertions depend on state left by earlier steps, such as
 * balances, memberships and stock, so steps cannot be reordered freely.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace Warden.Tests
{
    public class ChatTests : HostTest
    {
        /// <summary>
        /// With three players online, a message everyone sees appears three times in the output,
        /// which is what the Count == 3 assertions rely on.
        /// </summary>
        public ChatTests() => Run("connect " + A + " Alice", "connect " + B + " Bob", "connect " + C + " Carol");

        [Fact]
        public void RanksByPermissionPriorityAndBalanceWithClanTag()
        {
            // Two ranks: "vip" is chosen by the chat.vip permission at priority 5, and "rich" is
            // chosen by holding at least 500 at priority 10.
            Reply("wardenchat.setranks [{\"Id\":\"vip\",\"Name\":\"VIP\",\"Prefix\":\"[VIP]\",\"Permission\":\"chat.vip\",\"Priority\":5},{\"Id\":\"rich\",\"Name\":\"Rich\",\"Prefix\":\"[$]\",\"MinBalance\":500,\"Priority\":10}]");
            // Alice gets the permission and the WLF clan, and Bob's balance of 600 clears the 500
            // minimum. Alice keeps the starting balance, so only vip applies to her.
            Run("oxide.grant user " + A + " chat.vip", "wardeneconomy.setbalance " + B + " 600", "wardenclans.create wolves WLF Wolves", "wardenclans.addmember wolves " + A);
            var output = Run("chat " + A + " hello", "chat " + B + " money");
            // The clan tag is printed before the rank prefix, and the line reaches all three
            // players.
            Assert.Equal(3, Count(output, "<color=#f5a623>[WLF]</color> <color=#f5a623>[VIP]</color> <color=#ffffff>Alice</color>: <color=#cccccc>hello</color>"));
            Has(output, "[chat > Carol] <color=#f5a623>[$]</color> <color=#ffffff>Bob</color>: <color=#cccccc>money</color>");
            // /myrank is answered to Bob alone and names the rank his balance earned.
            Has(Run("chat " + B + " /myrank"), "Your rank: <color=#f5a623>[$]</color> — <i>Rich</i>");
            // Both configured ranks are counted as enabled.
            Assert.Contains("\"EnabledRanks\":2", Reply("wardenchat.status"));
            Assert.Contains("\"Id\":\"rich\"", Reply("wardenchat.getranks"));
        }

        [Fact]
        public void TeamChatGoesToTheTeamOrBackToAPlayerWithout()
        {
            // A single rank with no permission or balance condition, so every sender gets the [A]
            // prefix.
            Reply("wardenchat.setranks [{\"Id\":\"all\",\"Name\":\"All\",\"Prefix\":\"[A]\"}]");
            // Alice and Bob share a team, and Carol has none.
            Run("team " + A + " " + B);
            var output = Run("teamchat " + A + " plan", "teamchat " + C + " alone");
            // Two copies, because team chat reaches only Alice and Bob.
            Assert.Equal(2, Count(output, "Alice</color>: <color=#cccccc>plan"));
            Lacks(output, "[chat > Carol] <color=#f5a623>[A]</color> <color=#ffffff>Alice");
            // With no team, the message falls back to the sender alone, giving one copy.
            Assert.Equal(1, Count(output, "Carol</color>: <color=#cccccc>alone"));
        }

        [Fact]
        public void FilterReplacesOrBlocksUnlessIgnored()
        {
            Reply("wardenchat.setranks [{\"Id\":\"all\",\"Name\":\"All\"}]");
            // While replacement is on, each filtered word is masked as "***" and the message is
            // still delivered.
            Reply("wardenchat.setfilter [\"darn\"]");
            Assert.Equal(3, Count(Run("chat " + C + " darn it"), "*** it"));
            // The printed line count is saved so that the check below looks only at what this
            // server-side clan-channel message produced.
            int from = Printed().Count;
            StandIn.Server.Chat(BasePlayer.activePlayerList.Single(p => p.UserIDString == C), "darn it", ConVar.Chat.ChatChannel.Clan);
            // The unmasked text is not expected in any line printed for the clan channel either.
            Lacks(Printed().Skip(from).ToList(), "darn it");
            // Turning replacement off makes a filtered message blocked: the sender gets an error
            // and no one else receives anything.
            Reply("wardenchat.setconfig {\"FilterReplace\":false}");
            var blocked = Run("chat " + C + " darn it");
            Has(blocked, "[chat > Carol] <color=#f87171>Your message contains blocked words and was not sent.</color>");
            Lacks(blocked, "[chat > Alice]");
            // The filterignore permission bypasses the filter, so the raw text reaches all three
            // players.
            Run("oxide.grant user " + C + " wardenchat.filterignore");
            Assert.Equal(3, Count(Run("chat " + C + " darn it"), ": <color=#cccccc>darn it"));
        }

        [Fact]
        public void FilteredMessageIsDeliveredMaskedWithRanksOff()
        {
            // No ranks are configured in this test.
            Reply("wardenchat.setfilter [\"darn\",\"heck\"]");
            var output = Run("chat " + B + " darn this heck of a day", "chat " + B + " fine day");
            // Both filtered words are masked, and the masked message is still sent in the colored
            // format to all three players.
            Assert.Equal(3, Count(output, "Bob</color>: <color=#cccccc>*** this *** of a day</color>"));
            Lacks(output, "darn");
            // An unfiltered message with no ranks goes out as a plain "[chat > all]" line instead.
            Has(output, "[chat > all] Bob: fine day");
        }

        [Fact]
        public void MutesBlockAndATimedMuteRunsOut()
        {
            // The 2 is a duration in seconds and "spam" is the stored reason.
            Has(Run("wardenchat.mute " + B + " 2 spam"), "OK muted=Bob duration= for 2s");
            Has(Run("chat " + B + " hi"), "[chat > Bob] <color=#f87171>You are muted and cannot send messages. (expires in ");
            Assert.Contains("\"Reason\":\"spam\"", Reply("wardenchat.getmutes"));
            // This is a real sleep rather than a simulated "wait", so the 2-second mute is over by
            // wall-clock time: 3.1 s is past its end.
            Thread.Sleep(3100);
            var output = Run("chat " + B + " back");
            // The first message after expiry tells Bob the mute ran out and is also broadcast.
            Has(output, "Your mute has expired");
            Has(output, "[chat > all] Bob: back");
            // A mute with no duration is permanent.
            Has(Run("wardenchat.mute " + B), "has been muted permanently");
            Assert.Equal("OK unmuted=Bob", Run("wardenchat.unmute " + B).First(l => l.StartsWith("OK")));
            // Unmuting twice fails the second time because the record is already gone.
            Assert.Equal("ERROR no mute record found", Reply("wardenchat.unmute " + B));
            Run("chat " + C + " last words");
            // The chat log is not written to the data file when a message is sent. The test
            // expects it there only after 30 simulated seconds.
            Assert.DoesNotContain("last words", Data(Root, "WardenChat"));
            Run("wait 30");
            Assert.Contains("last words", Data(Root, "WardenChat"));
            Assert.Contains("\"Message\":\"last words\"", Reply("wardenchat.getchatlog 1"));
        }

        [Fact]
        public void MuteChatCommandsNeedTheAdminPermission()
        {
            // Chat-side mute commands are refused without wardenchat.admin.
            Has(Run("chat " + A + " /mute Bob"), "[chat > Alice] <color=#f87171>No permission.</color>");
            Run("oxide.grant user " + A + " wardenchat.admin");
            // A duration of 0 gives a permanent mute, and the words after it form the reason.
            Has(Run("chat " + A + " /mute Bob 0 rude"), "Muted Bob permanently. Reason: rude");
            Has(Run("chat " + A + " /mutelist"), "<b>Bob</b> — rude (permanent)");
            Has(Run("chat " + A + " /unmute Bob"), "Unmuted Bob.");
            // Carol is muted and then leaves, so the unmute below has to find her by name while
            // she is offline.
            Run("chat " + A + " /mute Carol", "disconnect " + C);
            Has(Run("chat " + A + " /unmute Carol"), "Unmuted Carol (offline).");
        }
    }

    public class ClansTests : HostTest
    {
        /// <summary>
        /// Same three players as the chat tests. Carol is the member who does not fit under the cap
        /// or who gets kicked.
        /// </summary>
        public ClansTests() => Run("connect " + A + " Alice", "connect " + B + " Bob", "connect " + C + " Carol");

        [Fact]
        public void ConsoleManagesClansAndMembers()
        {
            // A cap of two members makes the third add fail below.
            Reply("wardenclans.setconfig {\"MaxMembers\":2}");
            // The id is lower-cased, the tag is upper-cased, and everything after the tag becomes
            // the name: "Wolves wlf The Wolves" gives id wolves, tag WLF and name "The Wolves".
            Assert.Equal("OK id=wolves tag=WLF name=The Wolves", Reply("wardenclans.create Wolves wlf The Wolves"));
            Reply("wardenclans.create bears BRS Bears");
            Assert.Equal("OK added=" + A + " role=owner clan=wolves", Run("wardenclans.addmember wolves " + A + " owner").Last());
            // A player can belong to only one clan at a time.
            Assert.Equal("ERROR " + A + " already in another clan", Reply("wardenclans.addmember bears " + A));
            Run("wardenclans.addmember wolves " + B);
            // Alice and Bob fill both places, so Carol is refused and the message states the cap.
            Assert.Equal("ERROR clan is full (2)", Reply("wardenclans.addmember wolves " + C));
            Assert.Equal("OK " + B + " role=officer", Reply("wardenclans.setrole wolves " + B + " officer"));
            Assert.Equal("OK bank=77", Reply("wardenclans.setbank wolves 77"));
            Assert.Contains("\"BankBalance\":77.0", Reply("wardenclans.getclan wolves"));
            Assert.Contains("\"members\":2", Reply("wardenclans.getall"));
            Assert.Equal("OK removed=" + B, Run("wardenclans.removemember wolves " + B).Last());
            // After Bob is removed, the two clans hold one member between them (Alice).
            Assert.Contains("\"clans\":2,\"members\":1", Reply("wardenclans.status"));
            Assert.Equal("OK deleted=bears", Reply("wardenclans.delete bears"));
            // Only wolves remains after bears is deleted, hence wiped=1.
            Assert.Equal("OK wiped=1 clans", Reply("wardenclans.wipe"));
        }

        [Fact]
        public void ClansMembersBankAndConfigSurviveARestart()
        {
            // The clan, the owner membership, the bank and a non-default config are all set before
            // the restart, so each can be checked after reloading.
            Run("wardenclans.create wolves WLF The Wolf Pack", "wardenclans.addmember wolves " + A + " owner", "wardenclans.setbank wolves 40");
            Reply("wardenclans.setconfig {\"EnableClanChat\":false,\"MaxMembers\":20}");
            Restart();
            Assert.Contains("\"OwnerSteamId\":\"" + A + "\",\"members\":1", Reply("wardenclans.getall"));
            Assert.Contains("\"BankBalance\":40.0", Reply("wardenclans.getclan wolves"));
            Assert.Contains("\"EnableClanChat\":false", Reply("wardenclans.status"));
        }

        [Fact]
        public void PlayersInviteJoinPromoteKickAndLeave()
        {
            Run("wardenclans.create wolves WLF Wolves", "wardenclans.addmember wolves " + A + " owner");
            Has(Run("chat " + A + " /clan info"), "<color=#fff>Wolves</color>\n  Members: 1/");
            // Joining without an invite is refused.
            Has(Run("chat " + B + " /clan join wolves"), "This clan is invite-only.");
            Run("chat " + A + " /clan invite Bob");
            Has(Run("chat " + B + " /clan join wolves"), "Welcome to");
            // The owner cannot leave while still owner.
            Has(Run("chat " + A + " /clan leave"), "Transfer ownership before leaving.");
            // Each promote moves Bob up one step: member to officer, then officer to owner.
            Has(Run("chat " + A + " /clan promote Bob"), "Bob is now a <color=#f5a623>officer</color>");
            Has(Run("chat " + A + " /clan promote Bob"), "Bob is now a <color=#f5a623>owner</color>");
            // Bob is now owner, so the remaining officer must be Alice, the previous owner.
            Assert.Contains("\"Role\":\"officer\"", Reply("wardenclans.getclan wolves"));
            // Bob, as owner, invites Carol, and Carol joins.
            Run("chat " + B + " /clan invite Carol", "chat " + C + " /clan join wolves");
            // Alice, now an officer, can still kick a plain member.
            Has(Run("chat " + A + " /clan kick Carol"), "Carol</color> was kicked from the clan.");
            // The star marks Bob as owner in the member list.
            Has(Run("chat " + A + " /clan members"), "★ Bob");
            Run("chat " + A + " /clan leave");
            Has(Run("chat " + B + " /clan leave"), "You have left [WLF] Wolves.");
            // Once the last member has left, no clan remains.
            Assert.Equal("[]", Reply("wardenclans.getall"));
        }

        [Fact]
        public void BankThroughEconomyAndClanChat()
        {
            Run("wardenclans.create wolves WLF Wolves", "wardenclans.addmember wolves " + A + " owner", "wardenclans.addmember wolves " + B);
            // Alice starts with 100, so depositing 50 leaves her wallet at 50 and the bank at 50.
            Has(Run("chat " + A + " /clan deposit 50"), "Deposited ⚙50 into clan bank. New balance: ⚙50");
            // 5000 is more than her wallet holds.
            Has(Run("chat " + A + " /clan deposit 5000"), "Insufficient balance.");
            // Bob is a plain member, so his withdrawal is refused.
            Has(Run("chat " + B + " /clan withdraw 10"), "Only officers and owners can withdraw.");
            // The bank goes from 50 to 30 (50 − 20), and Alice's wallet goes from 50 to 70 (50 +
            // 20).
            Has(Run("chat " + A + " /clan withdraw 20"), "Withdrew ⚙20 from clan bank.");
            // Both commands run, and the message is looked for in their combined output.
            Has(Run("chat " + A + " /clan withdraw NaN", "chat " + A + " /clan deposit NaN"), "Invalid amount.");
            Has(Run("chat " + A + " /clan bank"), "Clan bank: <color=#f5a623>⚙30 Scrap Coin</color>");
            // Alice's latest transaction records her wallet at 70 after the withdrawal.
            Assert.Contains("\"BalanceAfter\":70.0", Reply("wardeneconomy.gettransactions 1 " + A));
            Run("disconnect " + B);
            // /c is clan chat. With Bob offline and Carol not a member, only Alice receives it.
            var output = Run("chat " + A + " /c secret plan");
            Has(output, "[chat > Alice] <color=#f5a623>[WLF]</color> <color=#60a5fa>★ Alice</color>: secret plan");
            Lacks(output, "[chat > Bob]");
            Lacks(output, "[chat > Carol]");
            // Reconnecting under a new name updates the member's stored display name.
            Run("connect " + B + " Bobby");
            Assert.Contains("\"DisplayName\":\"Bobby\"", Reply("wardenclans.getclan wolves"));
        }
    }

    public class EconomyTests : HostTest
    {
        /// <summary>
        /// Three shop items: ak is limited (stock 2, one per player), wood is unlimited (-1) and
        /// sells for more than it costs, and bad has a ShortName that matches no item.
        /// </summary>
        const string Shop = "wardeneconomy.setshop [{\"Id\":\"ak\",\"Name\":\"AK\",\"Category\":\"Guns\",\"ShortName\":\"rifle.ak\",\"Amount\":1,\"Price\":100,\"SellPrice\":50,\"Enabled\":true,\"Stock\":2,\"MaxPerPlayer\":1},"
            + "{\"Id\":\"wood\",\"Name\":\"Wood\",\"Category\":\"Res\",\"ShortName\":\"wood\",\"Amount\":100,\"Price\":1,\"SellPrice\":2,\"Enabled\":true,\"Stock\":-1,\"MaxPerPlayer\":-1},"
            + "{\"Id\":\"bad\",\"Name\":\"Bad\",\"Category\":\"Res\",\"ShortName\":\"nope\",\"Amount\":1,\"Price\":1,\"Enabled\":true,\"Stock\":-1,\"MaxPerPlayer\":-1}]";

        /// <summary>
        /// Two players, each starting with a balance of 100.
        /// </summary>
        public EconomyTests() => Run("connect " + A + " Alice", "connect " + B + " Bob");

        [Fact]
        public void WalletsAndAdminCommands()
        {
            Assert.Contains("\"Balance\":100.0", Reply("wardeneconomy.getwallets"));
            // 99999999 is clamped to a maximum of 1000000.
            Assert.Equal("OK balance=1000000", Run("wardeneconomy.setbalance " + A + " 99999999").Last());
            // Taking 500 from Bob's 100 stops at 0 instead of going negative.
            Assert.Equal("OK balance=0", Run("wardeneconomy.addbalance " + B + " -500").Last());
            // 0 + 25 = 25.
            Assert.Equal("OK balance=25", Run("wardeneconomy.addbalance " + B + " 25").Last());
            Assert.Contains("\"wallets\":2", Reply("wardeneconomy.status"));
            var txs = Reply("wardeneconomy.gettransactions 1 " + B);
            Assert.Contains("Admin added balance", txs);
            // Bob's log is expected to hold an admin add entry and no admin deduction entry.
            Assert.DoesNotContain("Admin deducted", txs);
            Assert.Contains("\"SteamId\":\"" + A + "\"", Reply("wardeneconomy.topbalances 1"));
            Has(Run("chat " + A + " /balance"), "Scrap Coin: <b>1000000</b>");
            // Wiping a single wallet resets it to the starting 100.
            Assert.Equal("OK balance=100", Reply("wardeneconomy.wipewallet " + B));
            Assert.Equal("OK wiped=2", Reply("wardeneconomy.wipewallet all"));
        }

        [Fact]
        public void ShopBuySellAndLimits()
        {
            // All three items load, including bad, which fails only at delivery.
            Assert.Equal("OK items=3", Run(Shop).Last());
            // Categories are taken from the items' Category fields.
            Has(Run("chat " + A + " /shop"), "Categories: <color=#fff>Guns</color>  <color=#fff>Res</color>");
            Has(Run("chat " + A + " /shop Guns"), "<color=#fff>[ak]</color> AK");
            Has(Run("chat " + A + " /shop Nope"), "No items in category 'Nope'.");
            Reply("wardeneconomy.setconfig {\"ShopPageSize\":1}");
            // With one item per page, Res (wood and bad) spans two pages.
            Has(Run("chat " + A + " /shop Res 2"), "Pg 2/2");
            // Alice pays 100 of her 100, and the ak stock drops to 1.
            Has(Run("chat " + A + " /buy ak"), "Bought 1x AK for 100");
            // MaxPerPlayer 1 blocks a second purchase.
            Has(Run("chat " + A + " /buy ak"), "You've reached the limit of 1 for this item.");
            // Clearing the purchase record and raising the balance leaves only the stock check to
            // fail next.
            Run("wardeneconomy.resetpurchases " + A, "wardeneconomy.setbalance " + A + " 1000");
            // Two are asked for, but only 1 is in stock.
            Has(Run("chat " + A + " /buy ak 2"), "Only 1 in stock.");
            Has(Run("chat " + A + " /buy bad"), "Item delivery failed — invalid shortname.");
            // Price is charged per unit: 200 × 1 = 200, against Bob's 100.
            Has(Run("chat " + B + " /buy wood 200"), "Need 200 ⚙ but you have 100.");
            // Each unit delivers Amount 100, so 3 units give 300 wood.
            Run("chat " + A + " /buy wood 3");
            Has(Run("inv " + A), "main: rifle.ak x1, wood x300");
            // Selling 2 units removes 200 wood and pays 2 × SellPrice 2 = 4.
            Has(Run("chat " + A + " /sell wood 2"), "Sold 2x Wood for 4");
            // 5 units would need 500 wood, and only 100 remain.
            Has(Run("chat " + A + " /sell wood 5"), "Need 500x wood, you have 100.");
            Has(Run("inv " + A), "main: rifle.ak x1, wood x100");
            // Thirty single rifles are expected to leave Bob no room for the wood.
            for (int i = 0; i < 30; i++) Run("inventory.giveto " + B + " rifle.ak 1");
            Has(Run("chat " + B + " /buy wood"), "Your inventory is full.");
        }

        [Fact]
        public void TransfersRichlistAndPlaytimeReward()
        {
            // Alice goes from 100 to 90 and Bob to 110, and Bob is notified.
            Has(Run("chat " + A + " /transfer Bob 10"), "[chat > Bob] <color=#4ade80>💸 Alice sent you 10");
            // A recipient can also be named by Steam id. Alice goes from 90 to 85 (90 − 5).
            Has(Run("chat " + A + " /transfer " + B + " 5"), "Sent 5 ⚙ to Bob. Balance: 85");
            Has(Run("chat " + A + " /transfer Alice 5"), "You can't transfer to yourself.");
            // Bob holds 100 + 10 + 5 = 115.
            Has(Run("chat " + B + " /transfer Alice 9999"), "Insufficient funds. You have 115");
            // Bob's 115 is the highest balance.
            Has(Run("chat " + A + " /richlist"), "#1</color> Bob");
            Reply("wardeneconomy.setconfig {\"PlaytimeRewardIntervalMinutes\":1,\"PlaytimeRewardAmount\":7,\"AnnounceRewards\":true}");
            // One simulated minute at a 1-minute interval pays 7, taking Alice from 85 to 92, and
            // the reward is announced to her.
            Has(Run("wait 60"), "[chat > Alice] <color=#f5a623>+7 ⚙ playtime reward! Balance: 92</color>");
        }
    }
}
