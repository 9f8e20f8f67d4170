// Stand-in for Steamworks.NET. Placeholder skeleton; filled in by the network stand-in work.
namespace Steamworks
{
    public struct GamepadTextInputDismissed_t { }
    public static class SteamMatchmaking { }
}
