// Stand-in for the game's join-server list (ServerListGui): favourite and recent servers kept in files, each with what its server registered with the matchmaking service, a filter, adding by address.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public interface IServerList
{
    string DisplayName { get; }
    uint TotalServers { get; }
    bool CanRefresh { get; }
    void GetFilteredList(List<ServerListEntryData> output);
}

public partial class ServerListEntryData
{
    public ServerJoinData m_joinData;
    public uint m_playerCount;
    public uint m_playerLimit = 10;
    public string m_serverName = "";
    public object m_gameVersion = "";
    public bool m_hasMatchmakingData;
    public bool m_passwordProtected;
    public bool m_online;
    public bool m_crossplay;

    public bool IsPasswordProtected => m_passwordProtected;
    public bool HasMatchmakingData => m_hasMatchmakingData;
    public bool IsOnline => m_online;
    /// <summary>
    /// This is always false here, so no listed server is ever marked as one that cannot be joined.
    /// The game marks servers whose version does not match.
    /// </summary>
    public bool IsUnjoinable => false;
    public bool IsCrossplay => m_crossplay;
}

/// <summary>Servers kept as "host:port" lines in a file of the save folder.</summary>
public partial class FileServerList : IServerList
{
    private readonly string m_file;
    private readonly List<ServerJoinData> m_servers = new List<ServerJoinData>();
    public string Filter = "";

    public FileServerList(string displayName, string file)
    {
        DisplayName = displayName;
        m_file = file;
        Load();
    }

    public string DisplayName { get; }
    public uint TotalServers => (uint)m_servers.Count;
    public bool CanRefresh => true;

    private string FilePath => Path.Combine(World.SaveRoot, m_file);

    public void Load()
    {
        m_servers.Clear();
        if (!File.Exists(FilePath)) return;
        foreach (string line in File.ReadAllLines(FilePath))
        {
            ServerJoinData d = ServerListGui.Parse(line);
            if (d != null) m_servers.Add(d);
        }
    }

    public void Add(ServerJoinData data)
    {
        m_servers.RemoveAll(d => d.Equals(data));
        m_servers.Insert(0, data);
        Directory.CreateDirectory(World.SaveRoot);
        File.WriteAllLines(FilePath, m_servers.Select(d => d.ToString()));
    }

    public void GetFilteredList(List<ServerListEntryData> output)
    {
        foreach (ServerJoinData d in m_servers)
            if (string.IsNullOrEmpty(Filter) || d.ToString().IndexOf(Filter, System.StringComparison.OrdinalIgnoreCase) >= 0)
                output.Add(ZPlayFabMatchmaking.GetServerData(d));
    }
}

public partial class ServerListGui : MonoBehaviour
{
    private static ServerListGui m_instance;

    private TMP_InputField m_addServerTextInput;
    private bool m_isAwaitingServerAdd;
    private TMP_Text m_addServerError;
    private GameObject m_addServerPanel;
    private IList m_serverLists;
    private TabHandler m_serverListTabHandler;

    private void Awake()
    {
        m_instance = this;
        // Only the favourite and recent files are listed. The game also has tabs for servers found
        // through its matchmaking services.
        m_serverLists = new List<IServerList>
        {
            new FileServerList("Favorites", "servers_favorite.txt"),
            new FileServerList("Recent", "servers_recent.txt"),
        };
        m_serverListTabHandler = gameObject.AddComponent<TabHandler>();
        foreach (IServerList list in m_serverLists)
        {
            var button = new GameObject(list.DisplayName, typeof(RectTransform));
            button.transform.SetParent(transform, false);
            var page = new GameObject(list.DisplayName + "Page", typeof(RectTransform));
            page.transform.SetParent(transform, false);
            m_serverListTabHandler.AddTab(button.AddComponent<Button>(), (RectTransform)page.transform);
        }
        m_addServerPanel = new GameObject("AddServer", typeof(RectTransform));
        m_addServerPanel.transform.SetParent(transform, false);
        m_addServerTextInput = Child("Address").AddComponent<TMP_InputField>();
        m_addServerError = Child("Error").AddComponent<TextMeshProUGUI>();
        m_addServerPanel.SetActive(false);
    }

    private GameObject Child(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(m_addServerPanel.transform, false);
        return go;
    }

    /// <summary>"host[:port]" (port 2456 when left out) as join data, or null.</summary>
    public static ServerJoinData Parse(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return null;
        string host = text;
        ushort port = 2456;
        int colon = text.LastIndexOf(':');
        if (colon > 0)
        {
            if (!ushort.TryParse(text.Substring(colon + 1), out port)) return null;
            host = text.Substring(0, colon);
        }
        return new ServerJoinData(new ServerJoinDataDedicated(host, port));
    }

    /// <summary>A server that was joined goes to the top of the recent list.</summary>
    public static void AddToRecent(ServerJoinData data)
    {
        if (m_instance != null && data != null) ((FileServerList)m_instance.m_serverLists[1]).Add(data);
    }

    /// <summary>Adds the typed address to the favourites; a join code is looked up with the matchmaking service and its server chosen to join.</summary>
    public void OnAddServer()
    {
        string text = m_addServerTextInput.text;
        m_isAwaitingServerAdd = false;
        if (ZPlayFabMatchmaking.IsJoinCode(text))
        {
            ServerJoinData found = ZPlayFabMatchmaking.FindServer(text);
            if (found == null) { m_addServerError.text = "No server was found for that join code."; return; }
            if (FejdStartup.instance != null) FejdStartup.instance.SetServerToJoin(found);
            OnAddServerClose();
            return;
        }
        ServerJoinData data = Parse(text);
        if (data == null)
        {
            m_addServerError.text = "Not a server address.";
            return;
        }
        ((FileServerList)m_serverLists[0]).Add(data);
        OnAddServerClose();
    }

    public void OnAddServerClose()
    {
        m_isAwaitingServerAdd = false;
        m_addServerPanel.SetActive(false);
    }

    public void OnRefreshButton()
    {
        foreach (FileServerList list in m_serverLists) list.Load();
    }

    private void SetServerFilter(string filter)
    {
        foreach (FileServerList list in m_serverLists) list.Filter = filter ?? "";
    }
}
