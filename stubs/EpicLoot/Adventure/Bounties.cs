// Stands in for Epic Loot's bounty data (EpicLoot.Adventure.AdventureDataManager.Bounties): offers, accepted hunts, kill tracking and rewards.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot.Adventure
{
    public enum BountyState { Available, InProgress, Complete, Claimed }

    public partial class BountyInfo
    {
        public string TargetName;     // the creature's m_name, e.g. "$enemy_boar"
        public int TargetCount;
        public int Killed;
        public int RewardIron;
        public int RewardGold;
        public int RewardCoins;
        public BountyState State;

        public string Reward()
        {
            var parts = new List<string>();
            if (RewardCoins > 0) parts.Add(RewardCoins + " coins");
            if (RewardIron > 0) parts.Add(RewardIron + " iron tokens");
            if (RewardGold > 0) parts.Add(RewardGold + " gold tokens");
            return string.Join(", ", parts);
        }
    }

    public static partial class AdventureDataManager
    {
        public static BountiesAdventureFeature Bounties = new BountiesAdventureFeature();
    }

    public partial class BountiesAdventureFeature
    {
        public const int MaxAccepted = 5;
        /// <summary>Creatures bounties are put on: name, how many, coins, iron and gold tokens.</summary>
        static readonly (string name, int count, int coins, int iron, int gold)[] Targets =
        {
            ("$enemy_boar", 3, 20, 1, 0), ("$enemy_neck", 3, 20, 1, 0), ("$enemy_greydwarf", 5, 30, 2, 0),
            ("$enemy_skeleton", 4, 40, 2, 0), ("$enemy_draugr", 3, 60, 3, 0), ("$enemy_wolf", 2, 80, 3, 1), ("$enemy_troll", 1, 100, 2, 1),
        };

        public readonly List<BountyInfo> Available = new List<BountyInfo>();
        public readonly List<BountyInfo> Accepted = new List<BountyInfo>();
        readonly HashSet<Character> _tracked = new HashSet<Character>();
        readonly System.Random _rng = new System.Random();

        public void Restock()
        {
            Available.Clear();
            var pool = Targets.ToList();
            for (int i = 0; i < 3 && pool.Count > 0; i++)
            {
                var t = pool[_rng.Next(pool.Count)];
                pool.Remove(t);
                Available.Add(new BountyInfo { TargetName = t.name, TargetCount = t.count, RewardCoins = t.coins, RewardIron = t.iron, RewardGold = t.gold });
            }
        }

        public void Accept(BountyInfo b)
        {
            Available.Remove(b);
            b.State = BountyState.InProgress;
            Accepted.Add(b);
            EpicLoot.Log.LogInfo("Bounty accepted: " + b.TargetName + " × " + b.TargetCount + ".");
        }

        public void AbandonBounty(BountyInfo b)
        {
            if (!Accepted.Remove(b)) return;
            b.State = BountyState.Claimed;
            EpicLoot.Log.LogInfo("Bounty abandoned: " + b.TargetName + ".");
        }

        public void Claim(BountyInfo b, Inventory inv)
        {
            if (b.State != BountyState.Complete || !Accepted.Remove(b)) return;
            b.State = BountyState.Claimed;
            Tokens.Give(inv, "IronBountyToken", Tokens.IronName, b.RewardIron);
            Tokens.Give(inv, "GoldBountyToken", Tokens.GoldName, b.RewardGold);
            if (b.RewardCoins > 0)
            {
                var coins = UiBuild.NewItem("Coins", b.RewardCoins);
                if (coins != null) inv.AddItem(coins);
            }
            UiBuild.Message("Bounty claimed: " + b.Reward());
            EpicLoot.Log.LogInfo("Bounty claimed: " + b.TargetName + " for " + b.Reward() + ".");
        }

        /// <summary>Counts kills of hunted creatures: one that was seen alive near the player and is now dead or gone.</summary>
        internal void Tick()
        {
            // Any creature of a hunted kind that was seen alive within 60 units of the player and
            // is later found dead or destroyed counts as a kill here. Epic Loot instead spawns the
            // bounty's own marked targets at a location pinned on the map, and counts only kills
            // of those.
            var hunting = Accepted.Where(b => b.State == BountyState.InProgress).ToList();
            var player = Player.m_localPlayer;
            if (hunting.Count == 0 || player == null) { _tracked.Clear(); return; }
            foreach (var c in _tracked.ToList())
            {
                bool gone = c == null || c.IsDead();
                if (!gone) continue;
                _tracked.Remove(c);
                string name = (object)c != null ? c.m_name : null;
                var b = hunting.FirstOrDefault(x => x.TargetName == name && x.State == BountyState.InProgress);
                if (b == null) continue;
                b.Killed++;
                if (b.Killed >= b.TargetCount)
                {
                    b.State = BountyState.Complete;
                    UiBuild.Message("Bounty done: claim the reward at the merchant.");
                    EpicLoot.Log.LogInfo("Bounty complete: " + b.TargetName + ".");
                }
            }
            _tracked.RemoveWhere(c => c == null);
            foreach (var c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && hunting.Any(b => b.TargetName == c.m_name)
                    && Vector3.Distance(c.transform.position, player.transform.position) < 60f)
                    _tracked.Add(c);
        }
    }
}
