// Stand-in for the game's Steam networking classes ZSteamMatchmaking (lobby for an open server) and ZSteamSocket (global send-rate set-up).
using Steamworks;

public partial class ZSteamMatchmaking
{
    public static ZSteamMatchmaking instance;

    private string m_registerServerName = "";
    private bool m_registerPassword;
    private string m_registerWorldName = "";
    private SteamAPICall_t m_lobbyCall;

    public static void Initialize()
    {
        if (instance == null) instance = new ZSteamMatchmaking();
    }

    /// <summary>Opens the server's Steam lobby (public or friends only) with room for the vanilla 10 players.</summary>
    public void RegisterServer(string name, bool password, bool publicServer, string worldName)
    {
        m_registerServerName = name;
        m_registerPassword = password;
        m_registerWorldName = worldName;
        ELobbyType type = publicServer ? ELobbyType.k_ELobbyTypePublic : ELobbyType.k_ELobbyTypeFriendsOnly;
        m_lobbyCall = SteamMatchmaking.CreateLobby(type, 10);
    }
}

public partial class ZSteamSocket
{
    /// <summary>Sets Steam networking's global send rate (bytes per second), once for every connection.</summary>
    public static void RegisterGlobalCallbacks()
    {
        int sendRate = 153600;
        SteamNetworkingUtils.SetGlobalConfigValueInt32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, sendRate);
        SteamNetworkingUtils.SetGlobalConfigValueInt32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, sendRate);
    }
}
