/*
 * Drives a placed guild banner. On its first start, if the local client owns the network object
 * and placed the banner, it marks the banner registered, stores the local guild id and sends the
 * banner's position to the guild service. Owner does not read the stored guild id. It matches this
 * banner's position against each known guild summary's banner position. Every two seconds Update
 * looks up that owner, recolours the cloth when the colour changes and hands owned banners to
 * territory levelling. Hover text and interaction also go through Owner, so a banner missing from
 * the summaries acts as unowned.
 */
using System.Linq;
using UnityEngine;

namespace GalbeBex.Guilds;

/// <summary>ZDO keys the banner prefab uses.</summary>
public static class Keys
{
    /// <summary>
    /// Each key is the stable hash of a fixed name, so every client reads and writes the same ZDO
    /// entry.
    /// </summary>
    public static readonly int Guild = "vo_guild".GetStableHashCode();
    public static readonly int Reg = "vo_reg".GetStableHashCode();
    public static readonly int Levelled = "vo_lvl".GetStableHashCode();
}

/// <summary>Action hung on the placed banner object.</summary>
public class GuildBanner : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView? _nview;
    private Piece? _piece;
    /// <summary>
    /// Seconds left until the next colour and levelling check; it starts at zero, so the first
    /// Update runs the check at once.
    /// </summary>
    private float _tintTimer;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _piece = GetComponent<Piece>();
    }

    private void Start()
    {
        if (_nview == null || !_nview.IsValid()) return;
        var zdo = _nview.GetZDO();

        // Registration: the owner of the ZDO who also placed the banner registers it once
        // and sends its position.
        if (_nview.IsOwner() && _piece != null && _piece.IsCreator() && !zdo.GetBool(Keys.Reg))
        {
            // The flag is set before sending, so a later Start on this owner finds it and does not
            // register the banner a second time.
            zdo.Set(Keys.Reg, true);
            // The guild id is stored only when the local player is in a guild; otherwise the key
            // stays unset.
            if (GuildClient.Mine != null) zdo.Set(Keys.Guild, GuildClient.Mine.Id);
            var pos = transform.position;
            GuildClient.Send(Op.BannerPlaced, p =>
            {
                p.Write(pos);
            });
        }
    }

    public GuildSummary? Owner
    {
        get
        {
            var p = transform.position;
            // Only x and z are compared, ignoring height. A squared distance under 2.5 means
            // within about 1.58 m. For example, a summary banner at (10, 0, 10) matches this one
            // at (11, 5, 10.5), since 1 + 0.25 = 1.25. The first matching guild wins.
            foreach (var g in GuildClient.Summaries.Values)
                if (g.HasBanner && new Vector2(g.BannerPos.x - p.x, g.BannerPos.z - p.z).sqrMagnitude < 2.5f)
                    return g;
            return null;
        }
    }

    /// <summary>
    /// The grey fallback has alpha 1 and so differs from this clear start value, which means an
    /// unowned banner is tinted on its first check.
    /// </summary>
    private Color _lastTint = Color.clear;

    private void Update()
    {
        if (_nview == null || !_nview.IsValid()) return;

        _tintTimer -= Time.deltaTime;
        if (_tintTimer > 0) return;
        // The check runs at most every 2 s, because Owner scans every guild summary.
        _tintTimer = 2f;

        // Colour the banner cloth with the owning guild's colour (grey when no guild owns it),
        // so every banner is recognisable at a glance.
        var g2 = Owner;
        Color c = g2 != null ? g2.Color : new Color(0.5f, 0.5f, 0.5f);
        // When the colour is unchanged, renderers and property blocks are not touched again.
        if (c != _lastTint)
        {
            Tint(c);
            _lastTint = c;
        }

        // Levelling runs only for owned banners, at the same 2 s pace.
        if (g2 != null) Territory.CheckLevelling(this, _nview, g2);
    }

    private void Tint(Color c)
    {
        var all = GetComponentsInChildren<Renderer>();
        // Only recolour skinned or cloth meshes; fall back to every renderer if there are none.
        var renderers = all.Where(r => r is SkinnedMeshRenderer || r.GetComponent<Cloth>() != null).ToList();
        if (renderers.Count == 0) renderers = all.ToList();
        var block = new MaterialPropertyBlock();
        foreach (var r in renderers)
        {
            r.GetPropertyBlock(block);
            // GetPropertyBlock refills the shared block from each renderer, so that renderer's
            // other overrides are kept and only _Color changes. The colour moves 85% from white
            // toward the guild colour. For example, grey 0.5 becomes 1 - 0.85 × 0.5 = 0.575 per
            // channel.
            block.SetColor("_Color", Color.Lerp(Color.white, c, 0.85f));
            r.SetPropertyBlock(block);
        }
    }

    public string GetHoverText()
    {
        var g = Owner;
        if (g == null)
            return "Guild banner\n" + "<color=#999999>(inactive — not registered to a guild)</color>";
        string text = "<color=#" + g.ColorHex + ">" + Util.Esc(g.Name) + " [" + g.Tag + "]</color>\n" +
                      "Guild banner · territory " + g.TerritorySize + " m";
        // Key hints appear only for members of the owning guild. The respawn hint also needs the
        // Respawn upgrade level to be above zero.
        if (GuildClient.Mine != null && GuildClient.Mine.Id == g.Id)
        {
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] Guild banner (upgrades)";
            if (g.UpgradeLevel("Respawn") > 0) text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Toggle respawn here";
        }
        // Localize turns the $KEY_ tokens into key names; without a localization instance the raw
        // text is returned.
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName() => "Guild banner";
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses and interactions by anyone but the local player are ignored and report not
        // handled.
        if (hold || user != Player.m_localPlayer) return false;
        var g = Owner;
        // Unowned banners and other guilds' banners only show an info line, and the interaction
        // still counts as handled.
        if (g == null || GuildClient.Mine == null || GuildClient.Mine.Id != g.Id)
        {
            Notify.Show(MsgKind.Info, g == null
                ? "This banner belongs to no guild."
                : "The banner of " + g.Name + " [" + g.Tag + "].");
            return true;
        }

        // Alt-use sends the toggle request with no payload; plain use opens the guild window at
        // this banner's position.
        if (alt) GuildClient.Send(Op.ToggleBannerRespawn, null);
        else GuildWindow.OpenAtBanner(transform.position);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
