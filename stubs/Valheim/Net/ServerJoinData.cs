// Stand-in for the game's join data (a server to join by address) and ZPlayFabMatchmaking's join codes.
using System;
using System.IO;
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
    /// <summary>The join code of the server being hosted (a crossplay host gets one).</summary>
    public static string JoinCode;

    /// <summary>The matchmaking service: one list of "code host:port" lines that every host on this machine shares.</summary>
    private static string ServicePath => Path.Combine(Path.GetTempPath(), "valheim-standin-joincodes.txt");

    /// <summary>A crossplay server registers its address with the service and gets a six-digit join code.</summary>
    public static void RegisterServer(int port)
    {
        JoinCode = Random.Shared.Next(100000, 1000000).ToString();
        File.AppendAllText(ServicePath, JoinCode + " " + System.Net.Dns.GetHostName() + ":" + port + "\n");
    }

    /// <summary>The server a join code stands for (the latest registration), or null when the service doesn't know the code.</summary>
    public static ServerJoinData FindServer(string code)
    {
        if (!File.Exists(ServicePath)) return null;
        string line = File.ReadAllLines(ServicePath).LastOrDefault(l => l.StartsWith(code + " "));
        return line != null ? ServerListGui.Parse(line.Substring(code.Length + 1)) : null;
    }

    public static bool IsJoinCode(string text)
    {
        return text != null && text.Length == 6 && text.All(char.IsDigit);
    }
}
