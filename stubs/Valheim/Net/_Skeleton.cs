// Stand-in for the game's networking and persistence classes. Placeholder skeleton; filled in by the network stand-in work.
using UnityEngine;
public class ZNet : MonoBehaviour { }
public class ZNetPeer { }
public class ZRpc { }
public class ZRoutedRpc { }
public class ZPackage { }
public class ZDO { }
public struct ZDOID { }
public class ZDOMan { }
public class ZDOPeer { }
public class ZNetView : MonoBehaviour { }
public class ZNetScene : MonoBehaviour { }
public class ZSteamMatchmaking { }
public class ZSteamSocket { }
public class World { }
namespace Splatform
{
    public struct PlatformUserID { }
    public class PlatformManager { }
}
