// Stand-in for the game's join data (a server to join by address) and ZPlayFabMatchmaking's join codes.
using System;
using System.Linq;

public partial class ServerJoinDataDedicated
{
    public string m_host;
    public ushort m_port;

    public ServerJoinDataDedicated(string host, ushort port)
    {
        m_host = host;
        m_port = port;
    }

    public override string ToString() { return m_host + ":" + m_port; }
}

public partial class ServerJoinData : IEquatable<ServerJoinData>
{
    public ServerJoinDataDedicated m_dedicated;

    public ServerJoinData(ServerJoinDataDedicated dedicated) { m_dedicated = dedicated; }

    public bool IsValid() { return m_dedicated != null && !string.IsNullOrEmpty(m_dedicated.m_host); }

    public bool Equals(ServerJoinData other) { return other != null && ToString() == other.ToString(); }
    public override bool Equals(object obj) { return Equals(obj as ServerJoinData); }
    public override int GetHashCode() { return ToString().GetHashCode(); }
    public override string ToString() { return m_dedicated != null ? m_dedicated.ToString() : ""; }
}

public static partial class ZPlayFabMatchmaking
{
    /// <summary>The join code of the server being hosted; none here, as there is no PlayFab crossplay.</summary>
    public static string JoinCode;

    public static bool IsJoinCode(string text)
    {
        return text != null && text.Length == 6 && text.All(char.IsDigit);
    }
}
