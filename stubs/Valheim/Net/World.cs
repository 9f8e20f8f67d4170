// Stand-in for the game's World: a world's metadata (.fwl) and where its files live (<SaveRoot>/worlds_local/<name>.fwl and .db).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public partial class World
{
    public enum SaveDataError { None, BadVersion, LoadError, MissingMeta }
    public enum FileSource { Local, Legacy, Cloud }

    public const int c_currentVersion = 1;

    /// <summary>The game's save folder (the host sets it from --dir); worlds go under worlds_local.</summary>
    public static string SaveRoot = Directory.GetCurrentDirectory();

    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion = 2;
    public List<string> m_startingGlobalKeys = new List<string>();
    public SaveDataError m_dataError = SaveDataError.None;
    public FileSource m_fileSource = FileSource.Local;

    public World() { }

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
        // m_seed is the stable hash of the seed name, but the hash in this stub's
        // GetStableHashCode is not the game's, so a seed name gives a different seed number here
        // than in the game.
        m_seed = seed.GetStableHashCode();
        m_uid = Random.Shared.NextInt64(1, long.MaxValue);
    }

    public static string GetWorldSavePath() { return Path.Combine(SaveRoot, "worlds_local"); }
    public string GetMetaPath() { return Path.Combine(GetWorldSavePath(), m_name + ".fwl"); }
    public string GetDBPath() { return Path.Combine(GetWorldSavePath(), m_name + ".db"); }

    public static string GenerateSeed()
    {
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ023456789";
        var s = new char[10];
        for (int i = 0; i < s.Length; i++) s[i] = chars[Random.Shared.Next(chars.Length)];
        return new string(s);
    }

    public void SaveWorldMetaData(DateTime now)
    {
        var pkg = new ZPackage();
        pkg.Write(c_currentVersion);
        pkg.Write(m_name);
        pkg.Write(m_seedName);
        pkg.Write(m_seed);
        pkg.Write(m_uid);
        pkg.Write(m_worldGenVersion);
        pkg.Write(m_startingGlobalKeys.Count);
        foreach (string key in m_startingGlobalKeys) pkg.Write(key);
        pkg.Write(now.Ticks);
        Directory.CreateDirectory(GetWorldSavePath());
        // Writes the package bytes bare and LoadWorld reads them back the same way, while the game
        // writes the package length as an int ahead of the bytes in a .fwl file, so the two kinds
        // of file don't match.
        File.WriteAllBytes(GetMetaPath(), pkg.GetArray());
    }

    /// <summary>Reads a world's metadata; a world that can't be read comes back with m_dataError set.</summary>
    public static World LoadWorld(string name)
    {
        var world = new World { m_name = name };
        if (!File.Exists(world.GetMetaPath()))
        {
            world.m_dataError = SaveDataError.MissingMeta;
            return world;
        }
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(world.GetMetaPath()));
            if (pkg.ReadInt() > c_currentVersion)
            {
                world.m_dataError = SaveDataError.BadVersion;
                return world;
            }
            world.m_name = pkg.ReadString();
            world.m_seedName = pkg.ReadString();
            world.m_seed = pkg.ReadInt();
            world.m_uid = pkg.ReadLong();
            world.m_worldGenVersion = pkg.ReadInt();
            for (int n = pkg.ReadInt(); n > 0; n--) world.m_startingGlobalKeys.Add(pkg.ReadString());
        }
        catch (Exception)
        {
            world.m_dataError = SaveDataError.LoadError;
        }
        return world;
    }

    /// <summary>The saved world of that name, or a new one (its metadata written at once).</summary>
    public static World GetCreateWorld(string name)
    {
        if (HaveWorld(name)) return LoadWorld(name);
        var world = new World(name, GenerateSeed());
        world.SaveWorldMetaData(DateTime.Now);
        return world;
    }

    public static bool HaveWorld(string name) { return File.Exists(new World { m_name = name }.GetMetaPath()); }

    public static List<World> GetWorldList()
    {
        if (!Directory.Exists(GetWorldSavePath())) return new List<World>();
        return Directory.GetFiles(GetWorldSavePath(), "*.fwl")
            .Select(f => LoadWorld(Path.GetFileNameWithoutExtension(f)))
            .OrderBy(w => w.m_name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void RemoveWorld(string name)
    {
        var world = new World { m_name = name };
        File.Delete(world.GetMetaPath());
        File.Delete(world.GetDBPath());
    }
}
