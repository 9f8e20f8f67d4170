// Stand-in for the game's Utils (the part about networked objects): an instance's prefab name.
using UnityEngine;

public static partial class Utils
{
    /// <summary>The prefab's name: the object's name without the "(Clone)" part Instantiate adds.</summary>
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    public static string GetPrefabName(GameObject go) { return GetPrefabName(go.name); }
}
