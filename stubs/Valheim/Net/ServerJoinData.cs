// Stand-in for the game's join data (a server to join by address) and ZPlayFabMatchmaking: join codes and what each server registered (password, crossplay, up, players).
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

    /// <summary>The matchmaking service: one list that every host on this machine shares, a line a server:
    /// "code host:port password crossplay players process" (code "-" without one, process 0 once it stopped).</summary>
    private static string ServicePath => Path.Combine(Path.GetTempPath(), "valheim-standin-joincodes.txt");

    /// <summary>A crossplay server registers its address with the service and gets a six-digit join code.</summary>
    public static void RegisterServer(int port)
    {
        JoinCode = Random.Shared.Next(100000, 1000000).ToString();
        Record(port, r => { r[0] = JoinCode; r[3] = "True"; });
    }

    /// <summary>An open server that starts tells the service its password flag and crossplay (a join code); it is up with no players yet.</summary>
    public static void ServerStarted(int port, bool password)
    {
        Record(port, r => { r[0] = JoinCode ?? "-"; r[2] = password.ToString(); r[3] = (JoinCode != null).ToString(); r[4] = "0"; r[5] = Environment.ProcessId.ToString(); });
    }

    public static void ServerPlayers(int port, int players) { Record(port, r => r[4] = players.ToString()); }

    public static void ServerStopped(int port) { Record(port, r => r[5] = "0"); }

    /// <summary>Changes (or adds) this machine's record of the server on that port.</summary>
    private static void Record(int port, Action<string[]> change)
    {
        string address = System.Net.Dns.GetHostName() + ":" + port;
        var lines = File.Exists(ServicePath) ? File.ReadAllLines(ServicePath).ToList() : new System.Collections.Generic.List<string>();
        int i = lines.FindLastIndex(l => Fields(l)[1] == address);
        string[] r = i >= 0 ? Fields(lines[i]) : new[] { "-", address, "False", "False", "0", Environment.ProcessId.ToString() };
        change(r);
        if (i >= 0) lines[i] = string.Join(" ", r); else lines.Add(string.Join(" ", r));
        File.WriteAllLines(ServicePath, lines);
    }

    private static string[] Fields(string line)
    {
        string[] f = line.Split(' ');
        string[] r = { "-", "", "False", "False", "0", "0" };
        Array.Copy(f, r, Math.Min(f.Length, r.Length));
        return r;
    }

    /// <summary>The server a join code stands for (the latest registration), or null when the service doesn't know the code.</summary>
    public static ServerJoinData FindServer(string code)
    {
        if (!File.Exists(ServicePath)) return null;
        string line = File.ReadAllLines(ServicePath).LastOrDefault(l => l.StartsWith(code + " "));
        return line != null ? ServerListGui.Parse(Fields(line)[1]) : null;
    }

    /// <summary>A list entry for that address, with what its server registered with the service (none: no matchmaking data).</summary>
    public static ServerListEntryData GetServerData(ServerJoinData data)
    {
        var entry = new ServerListEntryData { m_joinData = data, m_serverName = data.ToString() };
        string[] r = File.Exists(ServicePath) ? File.ReadAllLines(ServicePath).Select(Fields).LastOrDefault(f => SameServer(f[1], data)) : null;
        if (r == null) return entry;
        entry.m_hasMatchmakingData = true;
        entry.m_passwordProtected = r[2] == "True";
        entry.m_crossplay = r[3] == "True";
        entry.m_online = Running(int.Parse(r[5]));
        entry.m_playerCount = entry.m_online ? uint.Parse(r[4]) : 0;
        return entry;
    }

    // Records are made on this machine, which the entry may name as loopback, localhost or its host name.
    private static bool SameServer(string address, ServerJoinData data)
    {
        ServerJoinData d = ServerListGui.Parse(address);
        if (d == null || d.m_dedicated.m_port != data.m_dedicated.m_port) return false;
        return string.Equals(d.m_dedicated.m_host, data.m_dedicated.m_host, StringComparison.OrdinalIgnoreCase) || (ThisMachine(d.m_dedicated.m_host) && ThisMachine(data.m_dedicated.m_host));
    }

    private static bool ThisMachine(string host)
    {
        return string.Equals(host, System.Net.Dns.GetHostName(), StringComparison.OrdinalIgnoreCase) || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || (System.Net.IPAddress.TryParse(host, out System.Net.IPAddress ip) && System.Net.IPAddress.IsLoopback(ip));
    }

    // A server stays up while its process runs and it hasn't stopped.
    private static bool Running(int process)
    {
        if (process == 0) return false;
        try { return !System.Diagnostics.Process.GetProcessById(process).HasExited; }
        catch (ArgumentException) { return false; }
    }

    public static bool IsJoinCode(string text)
    {
        return text != null && text.Length == 6 && text.All(char.IsDigit);
    }
}
