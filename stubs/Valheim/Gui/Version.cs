// Stand-in for the game's version information (shown in the main menu).
public static partial class Version
{
    public const int Major = 0, Minor = 220, Patch = 5;

    public static string GetVersionString(bool includeMergeInfo = false) { return Major + "." + Minor + "." + Patch; }
}
