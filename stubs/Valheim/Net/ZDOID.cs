// Stand-in for the game's ZDOID: the id of a networked object (creating peer's uid + a running number).
using System;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public long UserID { get; private set; }
    public uint ID { get; private set; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() { return UserID == 0L && ID == 0U; }

    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID o && Equals(o); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}
