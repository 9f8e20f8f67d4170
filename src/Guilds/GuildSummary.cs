/*
 * Holds the reduced view of a guild that is serialised for clients: identity, colour, level,
 * member ids and names, ward member ids, upgrade levels, banner position and territory size, with
 * no vault contents. Write and Read handle the fields in the same order, with the building list
 * last as a count plus records. InTerritory tests a position against the square centred on the
 * banner.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GalbeBex.Guilds
{
    /// <summary>A guild as broadcast to every client, for the HUD and territory checks; it carries no item data.</summary>
    public class GuildSummary
    {
        public int Id;
        public string Name = "";
        public string Tag = "";
        public string Emblem = "";
        public string Description = "";
        public string LeaderName = "";
        public int ColorRgb;
        public int Level;
        public int MemberCount;
        public int MaxMembers;

        /// <summary>Member ids with their character names, so the roster can show who is in without a request per member.</summary>
        public List<long> MemberIds = new List<long>();
        /// <summary>
        /// Written as a second, separately counted list after MemberIds. Nothing here checks that
        /// the two lists have equal lengths.
        /// </summary>
        public List<string> MemberNames = new List<string>();

        public List<long> WardMemberIds = new List<long>();

        public Dictionary<string, int> Upgrades = new Dictionary<string, int>();

        /// <summary>Guild building anchors.</summary>
        public List<BuildingRecord> Buildings = new List<BuildingRecord>();

        public bool HasBanner;
        public Vector3 BannerPos;
        public float TerritorySize;     // square side length

        public Color Color => Guild.RgbToColor(ColorRgb);
        public string ColorHex => ColorRgb.ToString("X6");

        public int UpgradeLevel(string id)
        {
            int v; return Upgrades.TryGetValue(id, out v) ? v : 0;
        }

        /// <summary>
        /// List.Contains scans the ids linearly.
        /// </summary>
        public bool IsMember(long pid)
        {
            return MemberIds.Contains(pid);
        }

        /// <summary>The guild's standing area: a square centred on the banner.</summary>
        public bool InTerritory(Vector3 pos, float margin = 0f)
        {
            if (!HasBanner) return false;
            // Only x and z are compared, so height is ignored. With TerritorySize 40 and margin 5
            // the half-width is 25, so a point 24 units from the banner along x is inside and one
            // 26 units away is not. A negative margin shrinks the square.
            float h = TerritorySize * 0.5f + margin;
            return Mathf.Abs(pos.x - BannerPos.x) <= h && Mathf.Abs(pos.z - BannerPos.z) <= h;
        }

        public void Write(ZPackage p)
        {
            p.Write(Id);
            p.Write(Name);
            p.Write(Tag);
            p.Write(Emblem);
            p.Write(Description);
            p.Write(LeaderName);
            p.Write(ColorRgb);
            p.Write(Level);
            p.Write(MemberCount);
            p.Write(MaxMembers);
            // Each list is a count followed by its items, which Read's loops consume in the same
            // order.
            p.Write(MemberIds.Count);
            foreach (long id in MemberIds) p.Write(id);
            p.Write(MemberNames.Count);
            foreach (string n in MemberNames) p.Write(n);
            p.Write(WardMemberIds.Count);
            foreach (long id in WardMemberIds) p.Write(id);
            p.Write(Upgrades.Count);
            foreach (KeyValuePair<string, int> kv in Upgrades) { p.Write(kv.Key); p.Write(kv.Value); }
            p.Write(HasBanner);
            p.Write(BannerPos);
            p.Write(TerritorySize);
            // This is the building count that Read expects last. Because 0 is written, a summary
            // read back from this output has an empty Buildings list.
            p.Write(0);
        }

        public static GuildSummary Read(ZPackage p)
        {
            var s = new GuildSummary();
            s.Id = p.ReadInt();
            s.Name = p.ReadString();
            s.Tag = p.ReadString();
            s.Emblem = p.ReadString();
            s.Description = p.ReadString();
            s.LeaderName = p.ReadString();
            s.ColorRgb = p.ReadInt();
            s.Level = p.ReadInt();
            s.MemberCount = p.ReadInt();
            s.MaxMembers = p.ReadInt();
            int n = p.ReadInt();
            for (int i = 0; i < n; i++) s.MemberIds.Add(p.ReadLong());
            n = p.ReadInt();
            for (int i = 0; i < n; i++) s.MemberNames.Add(p.ReadString());
            n = p.ReadInt();
            for (int i = 0; i < n; i++) s.WardMemberIds.Add(p.ReadLong());
            n = p.ReadInt();
            for (int i = 0; i < n; i++) s.Upgrades[p.ReadString()] = p.ReadInt();
            s.HasBanner = p.ReadBool();
            s.BannerPos = p.ReadVector3();
            s.TerritorySize = p.ReadSingle();
            n = p.ReadInt();
            // Each record is parsed with BuildingRecord.Read, so its Type, Uid, Pos order must
            // match that of the writer.
            for (int i = 0; i < n; i++) s.Buildings.Add(BuildingRecord.Read(p));
            return s;
        }
    }
}
