// Stand-in for the game's screens, console, chat, input and camera classes. Placeholder skeleton; filled in by the GUI stand-in work.
using UnityEngine;
public class Terminal : MonoBehaviour { }
public class Chat : Terminal { }
public class Console : Terminal { }
public class MessageHud : MonoBehaviour { }
public class Hud : MonoBehaviour { }
public class EnemyHud : MonoBehaviour { }
public class HotkeyBar : MonoBehaviour { }
public class InventoryGui : MonoBehaviour { }
public class InventoryGrid : MonoBehaviour { }
public class Minimap : MonoBehaviour { }
public class FejdStartup : MonoBehaviour { }
public class Menu : MonoBehaviour { }
public class StoreGui : MonoBehaviour { }
public class TabHandler : MonoBehaviour { }
public class ServerListGui : MonoBehaviour { }
public class ServerOptionsGUI : MonoBehaviour { }
public class EulaWindow : MonoBehaviour { }
public class KeyUI : MonoBehaviour { }
public class KeyButton : KeyUI { }
public class GameCamera : MonoBehaviour { }
public class PlayerController : MonoBehaviour { }
public class ZInput { }
public class Localization { }
public class TextInput : MonoBehaviour { }
public class UITooltip : MonoBehaviour { }
public enum WorldModifiers { CombatSetting = 0 }
public enum WorldPresets { Normal = 0, Default }
namespace Valheim.UI
{
    public interface IRadialConfig { }
    public class RadialBase : UnityEngine.MonoBehaviour { }
}
namespace Valheim.SettingsGui
{
    public interface ISettingsTab { }
    public class Settings : UnityEngine.MonoBehaviour { }
    public class AudioSettings : UnityEngine.MonoBehaviour { }
    public class GraphicsSettings : UnityEngine.MonoBehaviour { }
    public class GameplaySettings : UnityEngine.MonoBehaviour { }
    public class KeyboardMouseSettings : UnityEngine.MonoBehaviour { }
    public class SettingsTooltip : UnityEngine.MonoBehaviour { }
}
