// Stand-in for Steamworks.NET (the game's Steam bindings): only what the plug-in and the game stand-in call. No Steam client runs here.
using System.Collections.Generic;

namespace Steamworks
{
    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
    }

    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2, k_ELobbyTypeInvisible = 3 }

    public static class Constants
    {
        public const ulong k_uAPICallInvalid = 0;
    }

    public static class SteamMatchmaking
    {
        /// <summary>Asks Steam for a lobby. Steam isn't running here, so the call is never made (invalid handle).</summary>
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            LastLobbyType = eLobbyType;
            LastLobbyMaxMembers = cMaxMembers;
            return new SteamAPICall_t(Constants.k_uAPICallInvalid);
        }

        /// <summary>What the last CreateLobby asked for (kept so the request can be seen without a Steam client).</summary>
        public static ELobbyType LastLobbyType;
        public static int LastLobbyMaxMembers;
    }

    public enum ESteamNetworkingConfigValue { k_ESteamNetworkingConfig_SendRateMin = 10, k_ESteamNetworkingConfig_SendRateMax = 11 }

    public static class SteamNetworkingUtils
    {
        /// <summary>Global networking settings; Steam's library would keep them, so this keeps them too.</summary>
        public static readonly Dictionary<ESteamNetworkingConfigValue, int> GlobalConfig = new Dictionary<ESteamNetworkingConfigValue, int>();

        public static bool SetGlobalConfigValueInt32(ESteamNetworkingConfigValue eValue, int val)
        {
            GlobalConfig[eValue] = val;
            return true;
        }
    }

    public enum EGamepadTextInputMode { k_EGamepadTextInputModeNormal = 0, k_EGamepadTextInputModePassword = 1 }
    public enum EGamepadTextInputLineMode { k_EGamepadTextInputLineModeSingleLine = 0, k_EGamepadTextInputLineModeMultipleLines = 1 }

    public struct GamepadTextInputDismissed_t
    {
        public bool m_bSubmitted;
        public uint m_unSubmittedText;
    }

    public static class SteamUtils
    {
        /// <summary>The on-screen keyboard exists only in Steam's Big Picture overlay, which doesn't run here.</summary>
        public static bool ShowGamepadTextInput(EGamepadTextInputMode eInputMode, EGamepadTextInputLineMode eLineInputMode,
            string pchDescription, uint unCharMax, string pchExistingText)
        {
            return false;
        }

        public static bool GetEnteredGamepadTextInput(out string pchText, uint cchText)
        {
            pchText = "";
            return false;
        }
    }

    public class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate m_Func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T> { m_Func = func };
        }

        public void Unregister() { m_Func = null; }
    }
}
