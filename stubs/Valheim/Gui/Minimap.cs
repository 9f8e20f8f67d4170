// Stand-in for the game's Minimap: small and large map modes, the pin list, the large map's mouse actions (double-click places a pin of the selected type and opens its name field, a click on a pin crosses it out or back, right-click removes a pin, middle-click pings the point to everybody), naming a new pin, pings that go after a few seconds.
using System;
using System.Collections.Generic;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea,
        Hildir1, Hildir2, Hildir3
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_checked;
        public Image m_iconElement;
        public RectTransform m_uiElement;
    }

    private static Minimap m_instance;
    public static Minimap instance => m_instance;

    public MapMode m_mode = MapMode.None;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootLarge;
    public RectTransform m_largeMarker;
    public RectTransform m_largeShipMarker;
    public RectTransform m_windMarker;
    public RectTransform m_gamepadCrosshair;
    public Toggle m_publicPosition;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    public Sprite[] m_icons = new Sprite[0];

    private float m_largeZoom = 0.1f;
    private Vector3 m_mapCenter;
    private readonly List<PinData> m_pins = new List<PinData>();
    private bool[] m_visibleIconTypes;
    private TMP_InputField m_nameInput;
    private PinType m_selectedType = PinType.Icon0;
    private bool m_pinUpdateRequired;
    private PinData m_namePin;
    private float m_leftClickTime;
    // The map texture covers the world: m_textureSize pixels of m_pixelSize metres; LargeZoom is the part of it shown.
    private int m_textureSize = 256;
    private float m_pixelSize = 64f;
    private float m_removeRadius = 128f;
    private float m_pingDuration = 8f;
    private readonly Dictionary<PinData, float> m_pingTimes = new Dictionary<PinData, float>();

    public float LargeZoom
    {
        get { return m_largeZoom; }
        set { m_largeZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom); }
    }

    private void Awake()
    {
        m_instance = this;
        m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
        ZInput.Initialize();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>Builds the small and large roots and the pin-name field the screen code looks for.</summary>
    public void Setup()
    {
        m_smallRoot = Child("small", transform);
        m_largeRoot = Child("large", transform);
        // The large map image is an empty RawImage with no texture, so the map itself is blank.
        // The game draws the explored world into it.
        m_mapImageLarge = Child("map", m_largeRoot.transform).AddComponent<RawImage>();
        m_pinRootLarge = Child("pins", m_largeRoot.transform).AddComponent<RectTransform>();
        m_pinNameRootLarge = Child("pinnames", m_largeRoot.transform).AddComponent<RectTransform>();
        m_largeMarker = Child("player_marker", m_largeRoot.transform).AddComponent<RectTransform>();
        m_largeShipMarker = Child("ship_marker", m_largeRoot.transform).AddComponent<RectTransform>();
        m_windMarker = Child("wind_marker", m_largeRoot.transform).AddComponent<RectTransform>();
        m_gamepadCrosshair = Child("crosshair", m_largeRoot.transform).AddComponent<RectTransform>();
        m_publicPosition = Child("public_position", m_largeRoot.transform).AddComponent<Toggle>();
        m_publicPosition.onValueChanged.AddListener(on => { if (ZNet.instance != null) ZNet.instance.SetPublicReferencePosition(on); });
        GameObject nameGroup = Child("NameGroup", m_largeRoot.transform);
        m_nameInput = Child("NameInput", nameGroup.transform).AddComponent<TMP_InputField>();
        nameGroup.SetActive(false);
        SetMapMode(MapMode.Small);
    }

    private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    public static bool IsOpen() => m_instance != null && m_instance.m_mode == MapMode.Large;

    public static bool InTextInput() => m_instance != null && m_instance.m_mode == MapMode.Large && m_instance.m_namePin != null;

    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode) return;
        m_mode = mode;
        if (m_smallRoot != null) m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot != null) m_largeRoot.SetActive(mode == MapMode.Large);
        if (mode == MapMode.Large && Player.m_localPlayer != null) m_mapCenter = Player.m_localPlayer.transform.position;
        if (mode != MapMode.Large) HidePinTextInput();
    }

    private void Update()
    {
        foreach (var ping in new List<KeyValuePair<PinData, float>>(m_pingTimes))
            if (Time.time - ping.Value > m_pingDuration) { m_pingTimes.Remove(ping.Key); RemovePin(ping.Key); }
        Player p = Player.m_localPlayer;
        if (p == null) return;
        if (InTextInput())
        {
            if (ZInput.GetKeyDown(KeyCode.Return, true)) OnPinTextEntered(m_nameInput != null ? m_nameInput.text : "");
            else if (ZInput.GetKeyDown(KeyCode.Escape, true)) { Menu.EscapeUsed(); RemovePin(m_namePin); HidePinTextInput(); }
            else if (m_nameInput != null) m_nameInput.text = Terminal.TypeInto(m_nameInput.text);
            return;
        }
        bool chat = Chat.instance != null && Chat.instance.HasFocus();
        if (!chat && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible()
            && (ZInput.GetButtonDown("Map") || ZInput.GetButtonDown("JoyMap")))
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            Menu.EscapeUsed();
            SetMapMode(MapMode.Small);
        }
        else if (m_mode == MapMode.Large && !chat && !Menu.IsVisible() && MouseOnMap())
        {
            // What the input handler on the large map image passes on: left button down, right click, middle click.
            if (ZInput.GetKeyDown(KeyCode.Mouse0, true)) OnMapLeftDown();
            if (ZInput.GetKeyDown(KeyCode.Mouse1, true)) OnMapRightClick();
            if (ZInput.GetKeyDown(KeyCode.Mouse2, true) && Chat.instance != null) Chat.instance.SendPing(ScreenToWorldPoint(Input.mousePosition));
        }
        // Pins are never drawn here, and the flag is only cleared. Toggling an icon filter or
        // crossing out a pin changes the pin data and nothing on screen. The game rebuilds the pin
        // icons when this flag is set.
        if (m_pinUpdateRequired) m_pinUpdateRequired = false;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default(PlatformUserID))
    {
        var pin = new PinData
        {
            m_type = type,
            m_name = name ?? "",
            m_pos = pos,
            m_icon = GetSprite(type),
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author,
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null) return;
        m_pins.Remove(pin);
        if (m_namePin == pin) m_namePin = null;
        m_pinUpdateRequired = true;
    }

    /// <summary>Removes the closest pin within radius of pos; false when there is none.</summary>
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData best = GetClosestPin(pos, radius);
        if (best == null) return false;
        RemovePin(best);
        return true;
    }

    private PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData best = null;
        float bestDist = radius;
        foreach (PinData p in m_pins)
        {
            float d = Vector3.Distance(p.m_pos, pos);
            if (d <= bestDist) { best = p; bestDist = d; }
        }
        return best;
    }

    /// <summary>A ping from a player (a chat message of the Ping type): a Ping pin at that point for a few seconds.</summary>
    public void ShowPing(Vector3 pos, string name)
    {
        m_pingTimes[AddPin(pos, PinType.Ping, name, false, false)] = Time.time;
    }

    public List<PinData> GetPins() => m_pins;

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapCenter = point;
    }

    private Sprite GetSprite(PinType type)
    {
        int i = (int)type;
        return i >= 0 && i < m_icons.Length ? m_icons[i] : null;
    }

    /// <summary>
    /// Host entry: the player double-clicks the large map at a world position, types a name and
    /// presses Enter (the pin gets the selected icon type).
    /// </summary>
    public PinData HostPlacePin(Vector3 pos, string name)
    {
        SetMapMode(MapMode.Large);
        m_namePin = AddPin(pos, m_selectedType, "", true, false, 0L, default(PlatformUserID));
        if (m_nameInput != null) { m_nameInput.transform.parent.gameObject.SetActive(true); m_nameInput.text = name; }
        PinData pin = m_namePin;
        OnPinTextEntered(name);
        return pin;
    }

    /// <summary>True while the mouse is over the large map image.</summary>
    private bool MouseOnMap()
    {
        if (m_mapImageLarge == null) return false;
        var c = new Vector3[4];
        m_mapImageLarge.rectTransform.GetWorldCorners(c);
        Vector3 m = Input.mousePosition;
        return m.x >= c[0].x && m.x <= c[2].x && m.y >= c[0].y && m.y <= c[2].y;
    }

    /// <summary>The world point under a screen point of the large map image (y = 0); the image's width shows LargeZoom of the map.</summary>
    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        var c = new Vector3[4];
        m_mapImageLarge.rectTransform.GetWorldCorners(c);
        float metresPerPixel = m_largeZoom * m_textureSize * m_pixelSize / Mathf.Max(1f, c[2].x - c[0].x);
        return new Vector3(m_mapCenter.x + (mousePos.x - (c[0].x + c[2].x) / 2f) * metresPerPixel, 0f,
            m_mapCenter.z + (mousePos.y - (c[0].y + c[2].y) / 2f) * metresPerPixel);
    }

    private void OnMapLeftDown()
    {
        // A press on a pin crosses it out or back; elsewhere, a second press within 0.3 s is a double-click.
        PinData pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), m_removeRadius * (m_largeZoom * 2f));
        if (pin != null && pin.m_type != PinType.Player && pin.m_type != PinType.Ping) { m_leftClickTime = 0f; pin.m_checked = !pin.m_checked; m_pinUpdateRequired = true; }
        else if (Time.time - m_leftClickTime < 0.3f) { m_leftClickTime = 0f; OnMapDblClick(); }
        else m_leftClickTime = Time.time;
    }

    private void OnMapDblClick()
    {
        if (m_selectedType == PinType.Death) return;
        m_namePin = AddPin(ScreenToWorldPoint(Input.mousePosition), m_selectedType, "", true, false, 0L, default(PlatformUserID));
        ShowPinNameInput();
    }

    private void OnMapRightClick()
    {
        RemovePin(ScreenToWorldPoint(Input.mousePosition), m_removeRadius * (m_largeZoom * 2f));
    }

    private void ShowPinNameInput()
    {
        if (m_nameInput == null) return;
        m_nameInput.text = "";
        m_nameInput.transform.parent.gameObject.SetActive(true);
        m_nameInput.ActivateInputField();
    }

    private void OnPinTextEntered(string t)
    {
        if (m_namePin == null) return;
        m_namePin.m_name = (t ?? "").Trim();
        m_namePin = null;
        HidePinTextInput();
        m_pinUpdateRequired = true;
    }

    private void HidePinTextInput()
    {
        m_namePin = null;
        if (m_nameInput != null) { m_nameInput.text = ""; m_nameInput.transform.parent.gameObject.SetActive(false); }
    }

    private void SelectIcon(PinType type) { m_selectedType = type; }

    private void ToggleIconFilter(PinType type)
    {
        m_visibleIconTypes[(int)type] = !m_visibleIconTypes[(int)type];
        m_pinUpdateRequired = true;
    }

    public void OnPressedIcon0() { SelectIcon(PinType.Icon0); }
    public void OnPressedIcon1() { SelectIcon(PinType.Icon1); }
    public void OnPressedIcon2() { SelectIcon(PinType.Icon2); }
    public void OnPressedIcon3() { SelectIcon(PinType.Icon3); }
    public void OnPressedIcon4() { SelectIcon(PinType.Icon4); }
    public void OnPressedIconDeath() { }
    public void OnPressedIconBoss() { }
    public void OnAltPressedIcon0() { ToggleIconFilter(PinType.Icon0); }
    public void OnAltPressedIcon1() { ToggleIconFilter(PinType.Icon1); }
    public void OnAltPressedIcon2() { ToggleIconFilter(PinType.Icon2); }
    public void OnAltPressedIcon3() { ToggleIconFilter(PinType.Icon3); }
    public void OnAltPressedIcon4() { ToggleIconFilter(PinType.Icon4); }
    public void OnAltPressedIconDeath() { ToggleIconFilter(PinType.Death); }
    public void OnAltPressedIconBoss() { ToggleIconFilter(PinType.Boss); }
}
