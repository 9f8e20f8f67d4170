// Stand-in for the game's PlatformPrefs: small settings kept between runs, saved as key=value lines in <SaveRoot>/prefs.txt.
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static partial class PlatformPrefs
{
    private static string FilePath => Path.Combine(World.SaveRoot, "prefs.txt");

    private static Dictionary<string, string> Load()
    {
        var d = new Dictionary<string, string>();
        if (!File.Exists(FilePath)) return d;
        foreach (string line in File.ReadAllLines(FilePath))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
        }
        return d;
    }

    public static string GetString(string key, string defaultValue = "")
    {
        return Load().TryGetValue(key, out string v) ? v : defaultValue;
    }

    public static void SetString(string key, string value)
    {
        Dictionary<string, string> d = Load();
        d[key] = (value ?? "").Replace("\n", " ");
        Directory.CreateDirectory(World.SaveRoot);
        File.WriteAllLines(FilePath, d.Select(kv => kv.Key + "=" + kv.Value));
    }
}
