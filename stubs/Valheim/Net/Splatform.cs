// Stand-in for the game's Splatform library (platform user ids, the distribution platform and its local user).
using System;

namespace Splatform
{
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }

        public bool IsValid => !string.IsNullOrEmpty(m_userID);

        public bool Equals(PlatformUserID other) { return m_platform == other.m_platform && m_userID == other.m_userID; }
        public override bool Equals(object obj) { return obj is PlatformUserID o && Equals(o); }
        public override int GetHashCode() { return HashCode.Combine(m_platform, m_userID); }
        public static bool operator ==(PlatformUserID a, PlatformUserID b) { return a.Equals(b); }
        public static bool operator !=(PlatformUserID a, PlatformUserID b) { return !a.Equals(b); }
        public override string ToString() { return IsValid ? m_platform + "_" + m_userID : ""; }
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
        string DisplayName { get; }
    }

    public interface IDistributionPlatform
    {
        IUser LocalUser { get; }
    }

    public class LocalUser : IUser
    {
        public PlatformUserID PlatformUserID { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>The platform this copy runs on: no store client here, so a local user with a per-process id.</summary>
    public class LocalDistributionPlatform : IDistributionPlatform
    {
        public IUser LocalUser { get; set; }
    }

    public static class PlatformManager
    {
        public static IDistributionPlatform DistributionPlatform { get; set; } = new LocalDistributionPlatform
        {
            LocalUser = new LocalUser
            {
                PlatformUserID = new PlatformUserID("Local", ((ulong)Random.Shared.NextInt64(1, long.MaxValue)).ToString()),
                DisplayName = Environment.UserName
            }
        };
    }
}
