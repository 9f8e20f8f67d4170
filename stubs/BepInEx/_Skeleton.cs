// Small working replacement of BepInEx. Placeholder skeleton; filled in by the BepInEx stand-in work.
namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute { public BepInPlugin(string guid, string name, string version) { } }
}
namespace BepInEx.Configuration { public class ConfigFile { } public abstract class ConfigEntryBase { } public class ConfigEntry<T> : ConfigEntryBase { } }
namespace BepInEx.Logging { public interface ILogListener { } public class ManualLogSource { } public class LogEventArgs : System.EventArgs { } public static class Logger { } }
namespace BepInEx.Bootstrap { public static class Chainloader { } }
