/*
 * Checks the guild feature end to end from the host's side: founding, ranks, vault and treasury,
 * chat and shared pins, diplomacy, upgrades, config reloads, saving and the admin console. A test
 * sends an op with GuildClient.Send or one of the window's calls, waits with Pump or RunUntil,
 * then reads the outcome from GuildClient.Mine and from the output lines logged since a mark. A
 * second player is a separate client process run from a script of key presses and clicks, and its
 * output list is read under a lock; two tests instead run a whole separate host through OwnHost.
 * The local player's guild carries over from test to test, so Mine founds one only when it is
 * missing, and every loosened rule or changed rank is put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Host;
using System.Linq;
using BepInEx.Configuration;
using GalbeBex.Guilds;
using HarmonyLib;
using Xunit;

namespace GalbeBex.Tests
{
    /// <summary>
    /// In the host collection like CombatTests, so xUnit never runs the two at once on the shared
    /// world.
    /// </summary>
    [Collection("host")]
    public class GuildTests
    {
        readonly Booted _b;
        public GuildTests(Booted b) { _b = b; }

        /// <summary>
        /// A sent op and the updated guild coming back take a while; 1.2 s is the wait these tests
        /// treat as enough for a change to show in GuildClient.Mine.
        /// </summary>
        void Pump() => _b.App.Wait(1.2f);
        /// <summary>
        /// Adds coins in stacks of at most 500: 1200 goes in as 500, 500 and 200.
        /// </summary>
        static void AddCoins(Player p, int n) { for (; n > 0; n -= 500) p.GetInventory().AddItem("Coins", Math.Min(n, 500), 1, 0, 0, ""); }
        /// <summary>
        /// Reads a private static ConfigEntry&lt;int&gt; of GuildConfig by its field name.
        /// </summary>
        static ConfigEntry<int> Entry(string field) => Traverse.Create(typeof(GuildConfig)).Field(field).GetValue<ConfigEntry<int>>();

        /// <summary>Runs body with no rejoin cooldown, so a test may disband and found again (restored after).</summary>
        void NoCooldown(Action body)
        {
            var cd = Entry("rejoinCooldown");
            int old = cd.Value;
            // ReloadRules after each change makes the server use the new cooldown at once; the
            // finally block puts the old value back even when body fails.
            cd.Value = 0; GuildServer.Instance.ReloadRules();
            try { body(); }
            finally { cd.Value = old; GuildServer.Instance.ReloadRules(); }
        }

        /// <summary>The local player leads a guild (founds one through the window's call if needed).</summary>
        Guild Mine(Player p)
        {
            // Pumps first so GuildClient.Mine matches the server before deciding; only when the
            // player has no guild does it add the 1000 coins that founding costs and found one.
            Pump();
            if (GuildClient.Mine == null)
            {
                AddCoins(p, 1000);
                GuildClient.Create("Test Guild", "TG", 0x3366CC, GuildClient.Rules.EmblemList[0]);
                Pump();
            }
            // Fails the test if founding was refused.
            Assert.NotNull(GuildClient.Mine);
            return GuildClient.Mine;
        }

        [Fact]
        public void FoundingThroughTheWindowCallTakesCoinsRefundsRefusalsAndIsSaved()
        {
            Player p = _b.InWorld();
            NoCooldown(() =>
            {
                Pump();
                // guildadmin (host console) disbands whatever guild the player is in.
                if (GuildClient.Mine != null) { _b.App.Line("/guildadmin disband " + GuildClient.Mine.Tag); Pump(); }
                // The rest of the test starts without a guild.
                Assert.Null(GuildClient.Mine);
                AddCoins(p, 1500);
                // Coin count after adding 1500, the baseline for the refused attempts and the
                // founding fee.
                int coins = Util.CountCoins();
                int mark = _b.Mark;
                string emblem = GuildClient.Rules.EmblemList[0];
                // A guildless intruder is no error to the intruder.
                GuildClient.Send(Op.Intruder, w => w.Write(12345));
                // "ab" is one character short of the 3-24 name rule; "A!" below breaks the tag
                // rule with its "!".
                GuildClient.Create("ab", "AB", 0xFF0000, emblem);
                Pump();
                GuildClient.Create("Tag Test", "A!", 0xFF0000, emblem);
                Pump();
                Assert.Null(GuildClient.Mine);
                // Both refusals must leave the coins where they were, whether or not they were
                // taken and given back.
                Assert.Equal(coins, Util.CountCoins());
                string[] log = _b.Since(mark);
                Assert.DoesNotContain(log, l => l.Contains("You are not in a guild."));
                Assert.Contains(log, l => l.Contains("The guild name must be 3-24 characters."));
                Assert.Contains(log, l => l.Contains("The tag must be 2-4 letters or digits."));

                // The lowercase tag is accepted and stored as "IW"; founding costs 1000, and a new
                // guild starts with four ranks.
                GuildClient.Create("Iron Wolves", "iw", 0x3366CC, emblem);
                Pump();
                Assert.Equal("Iron Wolves", GuildClient.Mine.Name);
                Assert.Equal("IW", GuildClient.Mine.Tag);
                Assert.Equal(coins - 1000, Util.CountCoins());
                Assert.Equal(4, GuildClient.Mine.Ranks.Count);
                Assert.Contains(_b.Since(mark), l => l.Contains("You founded Iron Wolves [IW]"));
            });
            // After :save, the guild data and its log must be files named after the world,
            // Testworld, under the config folder.
            _b.App.Line(":save");
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "GalbeBex", "Guilds");
            Assert.True(File.Exists(Path.Combine(dir, "Testworld.dat")));
            Assert.Contains("founded 'Iron Wolves'", File.ReadAllText(Path.Combine(dir, "Testworld.log")));
        }
        [Fact]
        public void LeaderEditsInfoRenamesAndManagesRanksAndTheLogShowsIt()
        {
            Player p = _b.InWorld();
            Guild g = Mine(p);
            // Kept to rename the guild back at the end.
            string name = g.Name, tag = g.Tag;
            int mark = _b.Mark;
            // SetInfo's fields in order: the first string becomes the Motd and the second the
            // Description, as asserted below, then a colour and the current emblem.
            GuildClient.Send(Op.SetInfo, w => { w.Write("Meet at dawn"); w.Write("We hunt trolls."); w.Write(0x22AA44); w.Write(g.Emblem); });
            GuildClient.Send(Op.Rename, w => { w.Write("Renamed Guild"); w.Write("RG"); });
            GuildClient.Send(Op.RankAdd, w => w.Write("Scout"));
            // One Pump covers all three ops.
            Pump();
            g = GuildClient.Mine;
            Assert.Equal("Meet at dawn", g.Motd);
            Assert.Equal("We hunt trolls.", g.Description);
            Assert.Equal("RG", g.Tag);
            // A new rank goes to the end of the list.
            Rank scout = g.Ranks.Last();
            Assert.Equal("Scout", scout.Name);
            int n = g.Ranks.Count;
            // RankEdit carries the rank id, the new name, the permissions as a uint and the daily
            // coin limit as a long.
            GuildClient.Send(Op.RankEdit, w => { w.Write(scout.Id); w.Write("Ranger"); w.Write((uint)Perm.GuildChat); w.Write(50L); });
            // Moving by −1 takes the rank one place toward the front: from last, index n−1, to
            // n−2.
            GuildClient.Send(Op.RankMove, w => { w.Write(scout.Id); w.Write(-1); });
            Pump();
            g = GuildClient.Mine;
            Rank ranger = g.Ranks.Single(r => r.Id == scout.Id);
            Assert.Equal("Ranger", ranger.Name);
            Assert.Equal(50L, ranger.DailyCoinLimit);
            Assert.Equal(n - 2, g.Ranks.IndexOf(ranger));
            // Removing the rank and restoring the old name put the guild back as it was: n counted
            // Scout, so n−1 ranks remain.
            GuildClient.Send(Op.RankRemove, w => w.Write(scout.Id));
            GuildClient.Send(Op.Rename, w => { w.Write(name); w.Write(tag); });
            Pump();
            g = GuildClient.Mine;
            Assert.Equal(n - 1, g.Ranks.Count);
            Assert.Equal(tag, g.Tag);
            // The log keeps the rename after the name has gone back.
            Assert.Contains(g.Log, e => e.Text.Contains("Renamed Guild"));
            // The log tab lists the entries.
            GuildWindow.Open("log");
            _b.App.Frames(3);
            // :screen writes what is drawn as lines starting with [screen]; the window is hidden
            // again right after.
            _b.App.Line(":screen");
            GuildWindow.Visible = false;
            Assert.Contains(_b.Since(mark), l => l.StartsWith("[screen]") && l.Contains("Renamed Guild"));
        }
        /// <summary>Adds wood and returns the biggest wood stack the inventory now holds.</summary>
        static ItemDrop.ItemData Wood(Player p, int n)
        {
            p.GetInventory().AddItem("Wood", n, 1, 0, 0, "");
            // Returns the fullest wood stack, so the deposit takes from the largest one rather
            // than whichever the inventory lists first.
            return p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Wood").OrderByDescending(i => i.m_stack).First();
        }

        /// <summary>
        /// Totals the stacks of one prefab across all slots.
        /// </summary>
        static int Count(Player p, string prefab) => p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void VaultAndTreasuryMoveItemsAndCoinsBothWays()
        {
            Player p = _b.InWorld();
            Guild g = Mine(p);
            // Coins to cover the 300 deposited below.
            AddCoins(p, 500);
            ItemDrop.ItemData wood = Wood(p, 20);
            int woodBefore = Count(p, "Wood"), coins = Util.CountCoins();
            long treasury = g.Treasury, xp = g.Xp;
            int stored = g.Warehouse.Where(r => r.Prefab == "Wood").Sum(r => r.Stack);
            // Both deposits go out before a single Pump.
            GuildClient.DepositItem(wood, 20);
            GuildClient.DepositCoins(300);
            Pump();
            g = GuildClient.Mine;
            Assert.Equal(woodBefore - 20, Count(p, "Wood"));
            Assert.Equal(stored + 20, g.Warehouse.Where(r => r.Prefab == "Wood").Sum(r => r.Stack));
            Assert.Equal(treasury + 300, g.Treasury);
            Assert.Equal(coins - 300, Util.CountCoins());
            int idx = g.Warehouse.FindIndex(r => r.Prefab == "Wood");
            int mark = _b.Mark;
            // Takes 5 wood back from the warehouse row found above, leaving the player 15 down
            // from the start.
            GuildClient.Send(Op.VaultWithdraw, w => { w.Write(false); w.Write(idx); w.Write(5); });
            GuildClient.Send(Op.CoinWithdraw, w => w.Write(100L));
            // Donate takes from the treasury, not from the player, and must show up as guild
            // progress: the treasury ends at +300 − 100 − 100 = +100 and the player's coins at
            // −300 + 100 = −200.
            GuildClient.Send(Op.Donate, w => w.Write(100L));
            // More than the treasury holds is refused.
            GuildClient.Send(Op.CoinWithdraw, w => w.Write(1000000L));
            Pump();
            g = GuildClient.Mine;
            Assert.Equal(woodBefore - 15, Count(p, "Wood"));
            Assert.Equal(coins - 200, Util.CountCoins());
            Assert.Equal(treasury + 100, g.Treasury);
            // The donation must show as more xp unless the guild is already past level 1.
            Assert.True(g.Xp > xp || g.Level > 1);
            Assert.Contains(_b.Since(mark), l => l.Contains("The treasury does not hold that much."));
        }

        [Fact]
        public void GuildChatAndASharedPinReachTheGuild()
        {
            Player p = _b.InWorld();
            Guild g = Mine(p);
            int mark = _b.Mark;
            // /g sends guild chat; the host must log it with the sender's name, and it must land
            // in GuildClient.ChatLog.
            _b.App.Line("/g hello guild");
            // A minimap pin named "!Camp" becomes a shared guild pin; removing its mirror on the map removes it.
            Minimap.instance.HostPlacePin(p.transform.position + new UnityEngine.Vector3(30, 0, 30), "!Camp");
            Pump();
            Assert.Contains(_b.Since(mark), l => l.Contains("hello guild") && l.Contains(p.GetPlayerName()));
            Assert.Contains(GuildClient.ChatLog, c => c.Text.Contains("hello guild"));
            // The shared pin's name drops the leading "!".
            SharedPin pin = GuildClient.Mine.Pins.Single(x => x.Name == "Camp");
            Minimap.PinData mirror = Minimap.instance.GetPins().Single(x => x.m_name.Contains("Camp"));
            // Removing the mirror pin on the local map must delete the shared pin, matched by its
            // id.
            Minimap.instance.RemovePin(mirror);
            Pump();
            Assert.DoesNotContain(GuildClient.Mine.Pins, x => x.Id == pin.Id);
        }
        /// <summary>
        /// Joins the host's lines since mark with the client process's lines for a failure message;
        /// client is read under a lock, as at every other read of it in this class.
        /// </summary>
        string Seen(int mark, List<string> client) { lock (client) return string.Join("\n", _b.Since(mark).Concat(client)); }

        /// <summary>Invites NAME, sent again each second until the server has it on record (it knows a joining player's name a little later).</summary>
        void Invite(string name)
        {
            int frames = 0;
            // Sends on the first call and on every 60th call after that; it stops once an invite
            // for the name (not an application) is pending or the player is already a member. The
            // result isn't checked, so a failure shows up at the next assert.
            _b.RunUntil(() =>
            {
                if (GuildClient.GuildInvites.Any(i => !i.IsApplication && i.PlayerName == name) || GuildClient.Mine.Members.Any(m => m.Name == name)) return true;
                if (frames++ % 60 == 0) GuildClient.Send(Op.Invite, w => w.Write(name));
                return false;
            }, 10);
        }

        [Fact]
        public void ASecondHostAcceptsAnInviteChatsIsPromotedDemotedMadeLeaderKickedAndApplies()
        {
            Player me = _b.InWorld();
            Guild g = Mine(me);
            // The client opens its guild window once the invite is there, accepts it and talks in guild chat.
            string script = ":wait 12\n:key press F9\n:wait 1\n:click Accept\n:wait 3\n/g hi from the mate\n:wait 12\n:mouse click 870 272\n:type " + g.Tag + "\n:wait 1\n:click Apply\n:wait 20\n:quit\n";
            string dir = null;
            var client = new List<string>();
            int mark = _b.Mark;
            // Null once the mate has left or the host has no guild.
            Member mate() => GuildClient.Mine != null ? GuildClient.Mine.Members.FirstOrDefault(m => m.Name == "Mate") : null;
            try
            {
                // StartClient gives back the client's folder in dir, which the finally block
                // deletes; disposing the Process only releases its handle.
                using (Process proc = _b.StartClient("Mate", script, client, out dir))
                {
                    // Waits up to 30 for the host to log the client's arrival before inviting it.
                    Assert.True(_b.RunUntil(() => _b.Since(mark).Any(l => l.Contains("joined from")), 30), "the mate did not join");
                    Invite("Mate");
                    Assert.True(_b.RunUntil(() => mate() != null, 25), "the invite was not accepted\n" + Seen(mark, client));
                    Assert.True(_b.RunUntil(() => _b.Since(mark).Any(l => l.Contains("hi from the mate")), 10), "no guild chat from the mate");
                    long pid = mate().PlayerId;
                    // The mate's place in the rank list; a promotion must lower the index by one
                    // and a demotion restore it.
                    int rank = g.RankIndex(mate().RankId);
                    GuildClient.Send(Op.Promote, w => w.Write(pid));
                    Assert.True(_b.RunUntil(() => GuildClient.Mine.RankIndex(mate().RankId) == rank - 1, 5), "no promotion");
                    GuildClient.Send(Op.Demote, w => w.Write(pid));
                    Assert.True(_b.RunUntil(() => GuildClient.Mine.RankIndex(mate().RankId) == rank, 5), "no demotion");
                    int said = _b.Mark;
                    // This second demotion finds the mate already in the last rank and must be
                    // refused with "Already at the lowest rank.".
                    GuildClient.Send(Op.Demote, w => w.Write(pid));
                    // After handing over the lead, the host's rename below must be refused.
                    GuildClient.Send(Op.TransferLeader, w => w.Write(pid));
                    Assert.True(_b.RunUntil(() => GuildClient.Mine.LeaderId == pid, 5), "no transfer");
                    // Once no longer leader, renaming is refused.
                    GuildClient.Send(Op.Rename, w => { w.Write("Not Allowed"); w.Write("NA"); });
                    Assert.Contains(_b.Since(said), l => l.Contains("Already at the lowest rank."));
                    Assert.Contains(_b.Since(said), l => l.Contains("Only the leader can rename the guild."));
                    // The host takes the lead back through the admin console, then kicks the mate.
                    _b.App.Line("/guildadmin leader " + GuildClient.Mine.Tag + " " + me.GetPlayerName());
                    Assert.True(_b.RunUntil(() => GuildClient.Mine.LeaderId == me.GetPlayerID(), 5), "guildadmin leader failed");
                    // Kicked with no cooldown, so the same mate may apply and be taken back below.
                    NoCooldown(() => GuildClient.Send(Op.Kick, w => w.Write(pid)));
                    Assert.True(_b.RunUntil(() => mate() == null, 5), "no kick");
                    // The kicked mate applies from its guild list; the host accepts the application.
                    Assert.True(_b.RunUntil(() => GuildClient.GuildInvites.Any(i => i.IsApplication && i.PlayerId == pid), 25), "no application");
                    GuildClient.Send(Op.AcceptApplication, w => w.Write(pid));
                    Assert.True(_b.RunUntil(() => mate() != null, 5), "the application was not accepted");
                    // Both online: the map tab shows the mate once and the host only as "You".
                    Assert.True(_b.RunUntil(() => GuildClient.MemberPositions.Any(m => m.Name == "Mate"), 6), "no member positions");
                    GuildWindow.Open("map");
                    _b.App.Frames(3);
                    int shot = _b.Mark;
                    _b.App.Line(":screen");
                    GuildWindow.Visible = false;
                    Assert.Contains(_b.Since(shot), l => l.StartsWith("[screen] label \"Mate\""));
                    Assert.DoesNotContain(_b.Since(shot), l => l.StartsWith("[screen] label \"" + me.GetPlayerName() + "\""));
                    // Gives the script up to 40 s to reach :quit, then kills the client and its
                    // child processes.
                    if (!proc.WaitForExit(40000)) proc.Kill(true);
                }
                // The mate logged off: its marker goes.
                Assert.True(_b.RunUntil(() => !GuildClient.MemberPositions.Any(m => m.Name == "Mate"), 5), "a stale mate marker stayed");
                // Kicks the mate again so the guild is left with the host alone, which the
                // last-member test expects.
                NoCooldown(() => GuildClient.Send(Op.Kick, w => w.Write(mate().PlayerId)));
                Pump();
            }
            finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
            // The mate's client must have shown a [center] message naming the guild.
            lock (client) Assert.Contains(client, l => l.Contains("[center]") && l.Contains(g.Name));
        }
        [Fact]
        public void AMemberIsHeldToItsRankAndTheAdminRenamesAndKicks()
        {
            Player me = _b.InWorld();
            Guild g = Mine(me);
            string name = g.Name, tag = g.Tag;
            AddCoins(me, 100);
            GuildClient.DepositCoins(100);
            // The vassal accepts the invite in its window, then tries to raise a banner with the hammer.
            string script = ":wait 12\n:key press F9\n:wait 1\n:click Accept\n:wait 3\n:key press Escape\n:give Hammer\n:place VO_GuildBanner\n:wait 5\n:quit\n";
            string dir = null;
            var client = new List<string>();
            int mark = _b.Mark;
            // Null once the vassal isn't a member.
            Member vassal() => GuildClient.Mine.Members.FirstOrDefault(m => m.Name == "Vassal");
            // An op from the vassal's client, as its registered RPC hands it to the server.
            void asVassal(long pid, Op op, Action<ZPackage> w)
            {
                var pkg = new ZPackage();
                w(pkg);
                // SetPos(0) rewinds the written package so HandleOp reads the payload from its
                // start; the peer uid makes the server take the op as the vassal's.
                pkg.SetPos(0);
                GuildServer.Instance.HandleOp(ZNet.instance.GetPeers().First(x => x.m_playerID == pid).m_uid, (int)op, pkg);
            }
            // Saved so the finally block can undo the rank edit; if rank is still null, the edit
            // never happened and nothing is undone.
            Rank rank = null;
            Perm perms = Perm.None;
            long limit = 0;
            try
            {
                using (Process proc = _b.StartClient("Vassal", script, client, out dir))
                {
                    Assert.True(_b.RunUntil(() => _b.Since(mark).Any(l => l.Contains("joined from")), 30), "the vassal did not join");
                    Invite("Vassal");
                    Assert.True(_b.RunUntil(() => vassal() != null, 25), "the invite was not accepted\n" + Seen(mark, client));
                    long pid = vassal().PlayerId;
                    // Its rank may kick, promote and take up to 50 coins a day, but the leader outranks it.
                    rank = GuildClient.Mine.GetRank(vassal().RankId);
                    (perms, limit) = (rank.Perms, rank.DailyCoinLimit);
                    int id = rank.Id;
                    // Adds kick, promote and coin-taking rights and a daily limit of 50.
                    GuildClient.Send(Op.RankEdit, w => { w.Write(id); w.Write(rank.Name); w.Write((uint)(perms | Perm.Kick | Perm.Promote | Perm.VaultTakeCoins)); w.Write(50L); });
                    Assert.True(_b.RunUntil(() => GuildClient.Mine.GetRank(id).DailyCoinLimit == 50, 5), "no rank edit");
                    long treasury = GuildClient.Mine.Treasury;
                    // Both target the leader and must be refused, as the client's messages show at
                    // the end.
                    asVassal(pid, Op.Kick, w => w.Write(me.GetPlayerID()));
                    asVassal(pid, Op.Promote, w => w.Write(me.GetPlayerID()));
                    // The 100 coins deposited at the start cover this. The first 30 stays within
                    // the 50 limit; a second 30 would make 60, so it is refused with 50 − 30 = 20
                    // coins left for the day, and the treasury falls by only 30.
                    asVassal(pid, Op.CoinWithdraw, w => w.Write(30L));
                    asVassal(pid, Op.CoinWithdraw, w => w.Write(30L));
                    Assert.True(_b.RunUntil(() => GuildClient.Mine.Treasury == treasury - 30, 5), "the first withdrawal failed");
                    Assert.Equal(me.GetPlayerID(), GuildClient.Mine.LeaderId);
                    // The vassal's script places a banner with the hammer; its rank must not allow
                    // that.
                    Assert.True(_b.RunUntil(() => { lock (client) return client.Any(l => l.Contains("Your rank cannot place the guild banner.")); }, 15), "the banner was not refused");
                    // The host's admin console renames the guild and back, then kicks the vassal.
                    _b.App.Line("/guildadmin rename " + tag + " AN Admin Named");
                    Assert.True(_b.RunUntil(() => GuildClient.Mine.Tag == "AN" && GuildClient.Mine.Name == "Admin Named", 5), "guildadmin rename failed");
                    _b.App.Line("/guildadmin list");
                    // The list line shows tag, name, level, member count and leader in exactly
                    // this form.
                    Assert.True(_b.RunUntil(() => _b.Since(mark).Any(l => l.Contains("[AN] Admin Named — lvl " + GuildClient.Mine.Level + ", " + GuildClient.Mine.Members.Count + " members, leader " + me.GetPlayerName())), 5), "guildadmin list");
                    _b.App.Line("/guildadmin rename AN " + tag + " " + name);
                    Assert.True(_b.RunUntil(() => GuildClient.Mine.Tag == tag, 5), "guildadmin rename back failed");
                    _b.App.Line("/guildadmin kick " + tag + " Vassal");
                    Assert.True(_b.RunUntil(() => vassal() == null, 5), "guildadmin kick failed");
                    // The admin rename stays in the guild log.
                    Assert.Contains(GuildClient.Mine.Log, e => e.Text.Contains("An admin renamed the guild to Admin Named [AN]."));
                    if (!proc.WaitForExit(40000)) proc.Kill(true);
                }
            }
            finally
            {
                if (rank != null)
                {
                    int id = rank.Id;
                    // Restores the rank's permissions and limit from before the test.
                    GuildClient.Send(Op.RankEdit, w => { w.Write(id); w.Write(rank.Name); w.Write((uint)perms); w.Write(limit); });
                    Pump();
                }
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
            string all;
            lock (client) all = string.Join("\n", client);
            // The client's output, read after the process ended, must hold all three refusals.
            Assert.Contains("You can only kick members below your rank.", all);
            Assert.Contains("You can only change members below your rank.", all);
            Assert.Contains("Daily limit: you can take 20 more coins today.", all);
        }
        /// <summary>Runs a host process of its own with ARGS and SCRIPT, its .cfg holding CFG; returns its output lines.</summary>
        static List<string> OwnHost(string cfg, string script, out string dir, params string[] args)
        {
            // A fresh folder under the temp path for each run, so separate hosts don't share
            // config or saves.
            dir = Path.Combine(Path.GetTempPath(), "ravenview-own-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.galbebex.cfg"), cfg);
            File.WriteAllText(Path.Combine(dir, "script.txt"), script);
            // ARGS are appended after the fixed options.
            return Booted.RunHost(dir, 90000, new[] { "--fast", "--port", "0", "--script", Path.Combine(dir, "script.txt") }.Concat(args).ToArray());
        }

        [Fact]
        public void TheSelfTestOnAVOGuildTestWorldWritesItsReport()
        {
            string dir = null;
            try
            {
                // The debug section turns on the self test at load, and the script gives it 60 s
                // before quitting.
                OwnHost("[Guilds - 9 Debug]\nSelfTestOnLoad = true\n", ":wait 60\n:quit\n", out dir, "--server", "--world", "VOGuildTestRun", "--character", "Selfie");
                string report = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "GalbeBex", "selftest.txt"));
                // The report must have no FAIL line and must name each check and the error count
                // below.
                Assert.DoesNotContain("FAIL", report);
                Assert.Contains("PASS banner registered", report);
                Assert.Contains("PASS bought Territory upgrade (size 80)", report);
                Assert.Contains("Errors logged by the mod during the test: 0", report);
                Assert.Contains("Self-test finished.", report);
                Assert.True(File.Exists(Path.Combine(dir, "BepInEx", "config", "GalbeBex", "shots", "01_territory_top.png")));
            }
            finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
            // The report's error count is of the plug-in's own log.
            int errors = ErrorCounter.Count;
            // One LogError through Plugin.Log must raise ErrorCounter.Count by exactly one.
            Plugin.Log.LogError("GuildTests: one counted error");
            Assert.Equal(errors + 1, ErrorCounter.Count);
        }

        [Fact]
        public void WithGuildsOffOnlyTheGuildPartsAreOff()
        {
            string dir = null;
            List<string> output;
            // The folder is deleted even if the host run throws.
            try { output = OwnHost("[Guilds - 0 General]\nEnabled = false\n", ":wait 3\n:key press F9\n:screen\n:key press P\n:screen\n:quit\n", out dir, "--server", "--world", "Quiet", "--character", "Loner"); }
            finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
            // The echoed command line splits the output: lines before it come from before P was
            // pressed, lines after it from after.
            int p = output.IndexOf("> :key press P");
            Assert.True(p > 0, string.Join("\n", output));
            Assert.Contains(output, l => l.Contains("Guilds are turned off in the config."));
            Assert.DoesNotContain(output, l => l.Contains("Guild server started"));
            // The HUD is drawn, F9 opens no guild window, P opens the social window.
            Assert.Contains(output.Take(p), l => l.StartsWith("[screen] label \"Health\""));
            Assert.DoesNotContain(output.Take(p), l => l.StartsWith("[screen]") && (l.Contains("Found guild") || l.Contains("Loading guild data")));
            // After P, the social window's profile label must be on screen.
            Assert.Contains(output.Skip(p), l => l.StartsWith("[screen] label \"My profile\""));
        }
        [Fact]
        public void BossKillAndActivityRaiseTheGuildAndItsPointBuysAnUpgrade()
        {
            Player p = _b.InWorld();
            Guild g = Mine(p);
            int level = g.Level, mark = _b.Mark;
            long xp = g.Xp;
            // A boss kill must raise the guild at least one level, record the boss and show a
            // [center] message about the level.
            Game.instance.ReportBossKill("Eikthyr", 1, p);
            Pump();
            g = GuildClient.Mine;
            Assert.True(g.Level > level, "no level-up");
            Assert.Contains("Eikthyr", g.BossesKilled);
            Assert.Contains(_b.Since(mark), l => l.StartsWith("[center]") && l.Contains("level"));
            // Trees felled reach the guild with the next 30-second stat report.
            _b.App.Wait(31f);
            // Read after a first 31 s wait, so a report already pending doesn't count toward the 5
            // trees added below.
            GuildClient.Mine.AchCounts.TryGetValue("Tree", out long trees);
            Game.instance.IncrementPlayerStat(PlayerStatType.Tree, 5);
            _b.App.Wait(31f);
            // Checked with at least rather than exactly 5 more.
            Assert.True(GuildClient.Mine.AchCounts.TryGetValue("Tree", out long now) && now >= trees + 5, "no stat report");
            g = GuildClient.Mine;
            var atBanner = Traverse.Create(typeof(GuildConfig)).Field("upgradeAtBanner").GetValue<ConfigEntry<bool>>();
            int points = g.Points, vault = g.UpgradeLevel("Vault");
            // The flag is off only around the purchase, and the rules are reloaded each time so
            // the server sees the change at once.
            atBanner.Value = false; GuildServer.Instance.ReloadRules();
            try { GuildClient.Send(Op.BuyUpgrade, w => w.Write("Vault")); Pump(); }
            finally { atBanner.Value = true; GuildServer.Instance.ReloadRules(); }
            g = GuildClient.Mine;
            // The purchase must raise Vault by one level and spend points.
            Assert.Equal(vault + 1, g.UpgradeLevel("Vault"));
            Assert.True(g.Points < points);
        }

        [Fact]
        public void F9OpensTheWindowWhichBlocksInputAndEscapeClosesIt()
        {
            Player p = _b.InWorld();
            Mine(p);
            int mark = _b.Mark;
            _b.App.Line(":key press F9");
            // The window opens and the player stops taking input while it shows.
            Assert.True(GuildWindow.Visible);
            Assert.False(p.TakeInput());
            _b.App.Line(":screen");
            Assert.Contains(_b.Since(mark), l => l.StartsWith("[screen]") && l.Contains(GuildClient.Mine.Name));
            _b.App.Line(":key press Escape");
            Assert.False(GuildWindow.Visible);
        }

        [Fact]
        public void EditingTheCfgReloadsTheRules()
        {
            Player p = _b.InWorld();
            Mine(p);
            var pins = Entry("maxPins");
            int old = pins.Value;
            // The .cfg file of the running host itself.
            string cfg = Path.Combine(_b.App.Opt.Dir, "BepInEx", "config", "com.galbebex.cfg");
            // A condition that never holds makes RunUntil a plain 1.5 s wait before the file is
            // changed.
            _b.RunUntil(() => false, 1.5);
            int mark = _b.Mark;
            // Rewrites the MaxGuildPins line as text; nothing changes unless the file holds the
            // current value written exactly this way.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("MaxGuildPins = " + old, "MaxGuildPins = 77"));
            try
            {
                // The host must notice the edit within 10 s and log that the rules were reloaded.
                Assert.True(_b.RunUntil(() => GuildClient.Rules.MaxGuildPins == 77, 10), "the edit was not picked up");
                Assert.Contains(_b.Since(mark), l => l.Contains("Guild rules reloaded from the config file."));
            }
            finally { _b.RunUntil(() => false, 1.2); pins.Value = old; GuildServer.Instance.ReloadRules(); }
        }
        [Fact]
        public void TheLastMemberLeavingDisbandsAndGetsTheVaultAndTreasuryBack()
        {
            Player p = _b.InWorld();
            Guild g = Mine(p);
            // The guild must hold only the local player, which the other tests' kicks leave it
            // with.
            Assert.Single(g.Members);
            AddCoins(p, 200);
            GuildClient.DepositCoins(200);
            GuildClient.DepositItem(Wood(p, 10), 10);
            Pump();
            g = GuildClient.Mine;
            // Baselines taken after the deposits have landed.
            int coins = Util.CountCoins(), wood = Count(p, "Wood");
            long treasury = g.Treasury;
            int stored = g.Warehouse.Where(r => r.Prefab == "Wood").Sum(r => r.Stack);
            // Leaving as the last member must disband the guild and return the whole treasury and
            // all stored wood, not just these deposits: a treasury of 300 gives 300 coins back.
            NoCooldown(() => { GuildClient.Send(Op.Leave); Pump(); });
            Assert.Null(GuildClient.Mine);
            Assert.Equal(coins + treasury, Util.CountCoins());
            Assert.Equal(wood + stored, Count(p, "Wood"));
            // Founds a new guild for the tests that run after.
            Mine(p);
        }
        [Fact]
        public void TwoGuildsAllyGoToWarAndMakePeace()
        {
            Player me = _b.InWorld();
            Guild g = Mine(me);
            var cost = Entry("createCost");
            // Saved to restore in finally.
            int oldCost = cost.Value;
            // The rival founds a guild in its window, opens the diplomacy tab and accepts what is offered.
            string script = ":wait 12\n:key press F9\n:wait 1\n:mouse click 320 368\n:type Rival Band\n:mouse click 100 458\n:type RB\n:screen\n:click Found guild\n:wait 2\n:click Diplomacy\n:wait 8\n:click Accept\n:wait 10\n:click Accept\n:wait 5\n:quit\n";
            string dir = null;
            var client = new List<string>();
            int mark = _b.Mark;
            GuildSummary rival() => GuildClient.Summaries.Values.FirstOrDefault(x => x.Tag == "RB");
            Relation rel() => GuildClient.RelationBetween(g.Id, rival().Id);
            void act(DiploAction a) => GuildClient.Send(Op.Diplomacy, w => { w.Write(rival().Id); w.Write((int)a); });
            // Free founding lets the rival, whose script gives it no coins, found its guild.
            cost.Value = 0; GuildServer.Instance.ReloadRules();
            try
            {
                using (Process proc = _b.StartClient("Rival", script, client, out dir))
                {
                    // The rival's guild shows up in GuildClient.Summaries under its tag once
                    // founded.
                    Assert.True(_b.RunUntil(() => rival() != null, 40), "the rival guild was not founded");
                    // The rival's script clicks Accept twice: first for this alliance, later for
                    // the peace offer.
                    act(DiploAction.ProposeAlliance);
                    Assert.True(_b.RunUntil(() => rel() == Relation.Alliance, 20), "no alliance");
                    act(DiploAction.BreakAlliance);
                    // War takes no acceptance from the rival.
                    act(DiploAction.DeclareWar);
                    Assert.True(_b.RunUntil(() => rel() == Relation.War, 5), "no war");
                    act(DiploAction.OfferPeace);
                    // Peace is checked as any relation other than War.
                    Assert.True(_b.RunUntil(() => rel() != Relation.War, 20), "no peace");
                    if (!proc.WaitForExit(30000)) proc.Kill(true);
                }
            }
            finally
            {
                cost.Value = oldCost; GuildServer.Instance.ReloadRules();
                // Disbands the rival's guild if it was founded, so it doesn't remain in the world
                // for later tests.
                if (rival() != null) { _b.App.Line("/guildadmin disband RB"); Pump(); }
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
            // The rival's name must appear in the host guild's log.
            Assert.Contains(GuildClient.Mine.Log, e => e.Text.Contains("Rival Band"));
        }
        [Fact]
        public void TheGuildServerSavesOnStopAndLoadsTheGuildsBackOnStart()
        {
            Player p = _b.InWorld();
            Guild g = Mine(p);
            // The deposit gives the treasury a value to compare after the reload.
            AddCoins(p, 50);
            GuildClient.DepositCoins(50);
            Pump();
            g = GuildClient.Mine;
            int mark = _b.Mark;
            // After Stop, the server must be running again within two frames and must log the
            // world's name.
            GuildServer.Stop();
            _b.App.Frames(2);
            Assert.NotNull(GuildServer.Instance);
            Assert.Contains(_b.Since(mark), l => l.Contains("Guild server started for world 'Testworld' with "));
            // Asks for the guilds again so GuildClient.Mine is replaced by what was loaded.
            GuildClient.RequestSync();
            Pump();
            Guild back = GuildClient.Mine;
            // A new object with the same id, name, tag, treasury, rank count and level shows the
            // data came back from the save.
            Assert.NotSame(g, back);
            Assert.Equal((g.Id, g.Name, g.Tag, g.Treasury, g.Ranks.Count, g.Level), (back.Id, back.Name, back.Tag, back.Treasury, back.Ranks.Count, back.Level));
            // A .dat.bak must exist beside the save.
            Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "GalbeBex", "Guilds", "Testworld.dat.bak")));
        }
    }
}
