// Stand-in for the game's Hud (vitals, build piece selection, loading screen) and the small HUD parts around it.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    private static Hud m_instance;
    public static Hud instance => m_instance;

    public GameObject m_rootObject;
    public RectTransform m_healthPanel;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_foodBarRoot;
    public Image m_crosshair;
    public TMP_Text m_hoverName;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_gpRoot;
    public GameObject m_buildSelection;
    public GameObject[] m_requirementItems = new GameObject[0];
    public GameObject m_pieceSelectionWindow;
    public GameObject m_pieceHealthRoot;
    public GameObject m_hoveredPieceAuthorWindow;
    public BuildHud m_buildUi;

    private CanvasGroup m_loadingScreen;
    private TMP_Text m_loadingTip;
    private Image m_loadingImage;

    private bool m_userHidden;
    private bool m_pieceSelectionVisible;
    private float m_staminaFlashTime = -10f;
    private float m_loadingTime;

    private void Awake()
    {
        m_instance = this;
        ZInput.Initialize();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>Builds the child objects the screen code looks for (root, build selection, loading screen).</summary>
    public void Setup()
    {
        m_rootObject = Child("hudroot");
        m_healthPanel = Child("HealthPanel", m_rootObject.transform).AddComponent<RectTransform>();
        m_staminaBar2Root = Child("StaminaBar2", m_rootObject.transform).AddComponent<RectTransform>();
        m_eitrBarRoot = Child("EitrBar", m_rootObject.transform).AddComponent<RectTransform>();
        m_foodBarRoot = Child("FoodBar", m_rootObject.transform).AddComponent<RectTransform>();
        m_crosshair = Child("crosshair", m_rootObject.transform).AddComponent<Image>();
        m_hoverName = Child("HoverName", m_rootObject.transform).AddComponent<TextMeshProUGUI>();
        m_statusEffectListRoot = Child("StatusEffects", m_rootObject.transform).AddComponent<RectTransform>();
        m_gpRoot = Child("GuardianPower", m_rootObject.transform).AddComponent<RectTransform>();
        m_buildSelection = Child("BuildSelection", m_rootObject.transform);
        m_pieceSelectionWindow = Child("PieceSelection", m_rootObject.transform);
        m_pieceSelectionWindow.SetActive(false);
        m_pieceHealthRoot = Child("PieceHealth", m_rootObject.transform);
        m_hoveredPieceAuthorWindow = Child("PieceAuthor", m_rootObject.transform);
        m_buildUi = Child("BuildHud", m_rootObject.transform).AddComponent<BuildHud>();
        GameObject loading = Child("LoadingScreen");
        m_loadingScreen = loading.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 1f;
        m_loadingTip = Child("Tip", loading.transform).AddComponent<TextMeshProUGUI>();
        m_loadingTip.text = "Loading...";
        m_loadingImage = Child("Image", loading.transform).AddComponent<Image>();
    }

    private GameObject Child(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent != null ? parent : transform, false);
        return go;
    }

    public static bool IsUserHidden() => m_instance != null && m_instance.m_userHidden;

    public static bool IsPieceSelectionVisible() => m_instance != null && m_instance.m_pieceSelectionVisible;

    public static bool InRadial() => Valheim.UI.RadialBase.IsOpen;

    public static void HidePieceSelection()
    {
        if (m_instance != null) m_instance.SetPieceSelection(false);
    }

    public void TogglePieceSelection()
    {
        SetPieceSelection(!m_pieceSelectionVisible);
    }

    private void SetPieceSelection(bool visible)
    {
        m_pieceSelectionVisible = visible;
        if (m_pieceSelectionWindow != null) m_pieceSelectionWindow.SetActive(visible);
    }

    /// <summary>Flashes the stamina bar when an action needs more stamina than there is.</summary>
    public void StaminaBarEmptyFlash()
    {
        // Only the time is stored here; the game's Hud also uses it to draw the flash on the
        // stamina bar.
        m_staminaFlashTime = Time.time;
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (ZInput.GetKeyDown(KeyCode.F3, true) && ZInput.GetKey(KeyCode.LeftControl, true)) m_userHidden = !m_userHidden;
        if (m_rootObject != null) m_rootObject.SetActive(!m_userHidden);
        if (p == null || !p.InPlaceMode()) { if (m_pieceSelectionVisible) SetPieceSelection(false); return; }
        // The build-menu button is read by Player.UpdateBuildGuiInput, not here.
        if (m_pieceSelectionVisible && ZInput.GetKeyDown(KeyCode.Escape, true)) { Menu.EscapeUsed(); SetPieceSelection(false); }
    }

    /// <summary>The loading screen stays up until the local player is in the world (and while it teleports or sleeps), then fades out.</summary>
    public void LateUpdate()
    {
        if (m_loadingScreen == null) return;
        Player p = Player.m_localPlayer;
        bool loading = p == null || p.IsTeleporting() || p.IsSleeping();
        if (loading) m_loadingTime = Time.unscaledTime;
        bool show = loading || Time.unscaledTime - m_loadingTime < 0.5f;
        m_loadingScreen.alpha = show ? 1f : Mathf.MoveTowards(m_loadingScreen.alpha, 0f, Time.unscaledDeltaTime * 2f);
        m_loadingScreen.gameObject.SetActive(m_loadingScreen.alpha > 0f);
    }
}

/// <summary>Stand-in for the build piece selection panel of the HUD.</summary>
public partial class BuildHud : MonoBehaviour
{
    public void OnSelectPiece(Piece piece)
    {
        Player p = Player.m_localPlayer;
        if (p != null && piece != null) p.SetSelectedPiece(piece);
        Hud.HidePieceSelection();
    }
}

/// <summary>Stand-in for the game's EnemyHud: a name plate for every character near the local player.</summary>
public partial class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TMP_Text m_name;
    }

    private static EnemyHud m_instance;
    public static EnemyHud instance => m_instance;

    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() { m_instance = this; }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    private void LateUpdate()
    {
        UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    private void UpdateHuds(Player player, float dt)
    {
        if (player == null) return;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == player || c.IsDead() || m_huds.ContainsKey(c)) continue;
            if (player == null || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            // Each plate holds only a name text and is never moved to the character's screen
            // position, while the game's EnemyHud places plates over the characters and shows
            // health and level too.
            var gui = new GameObject("hud " + c.name, typeof(RectTransform));
            gui.transform.SetParent(transform, false);
            var name = new GameObject("Name", typeof(RectTransform));
            name.transform.SetParent(gui.transform, false);
            var data = new HudData { m_character = c, m_gui = gui, m_name = name.AddComponent<TextMeshProUGUI>() };
            m_huds[c] = data;
        }
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            Character c = kv.Key;
            if (c == null || c.IsDead() || player == null
                || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            {
                gone.Add(c);
                continue;
            }
            Player other = c as Player;
            kv.Value.m_name.text = other != null ? other.GetPlayerName() : Localization.instance.Localize(c.GetHoverName());
        }
        foreach (Character c in gone)
        {
            if (m_huds[c].m_gui != null) Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }
}

/// <summary>Stand-in for the game's hotbar (the first inventory row on the HUD).</summary>
public partial class HotkeyBar : MonoBehaviour { }

/// <summary>Stand-in for the game's key hint panels.</summary>
public partial class KeyHints : MonoBehaviour
{
    private static KeyHints m_instance;
    public static KeyHints instance => m_instance;

    public GameObject m_combatHints;
    public GameObject m_buildHints;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;

    private void Awake() { m_instance = this; }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }
}

/// <summary>Stand-in for the game's hover tooltip (no tooltip is drawn here, so hiding has nothing to close).</summary>
public partial class UITooltip : MonoBehaviour
{
    public string m_text = "";
    public string m_topic = "";

    public static void HideTooltip() { }
}

/// <summary>Stand-in for the game's text-entry popup (signs, portal tags).</summary>
public partial class TextInput : MonoBehaviour
{
    private static TextInput m_instance;
    public static TextInput instance => m_instance;

    private bool m_visible;

    private void Awake() { m_instance = this; }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;
}
