// Stand-in for the game's string extension methods: the stable (process-independent) hash used for prefab names, ZDO keys and RPC names.
public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h ^= c;
                h *= 16777619;
            }
            return (int)h;
        }
    }
}
