// Stand-in for the game's settings window (Settings and the Valheim.SettingsGui tabs): a few real options on tab pages, key bindings.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

/// <summary>
/// The settings window. Global namespace: the screen code names it without importing Valheim.SettingsGui.
/// </summary>
public partial class Settings : MonoBehaviour
{
    private static Settings m_instance;
    public static Settings instance => m_instance;

    private TabHandler m_tabHandler;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>Builds the window under parent: Gameplay, Graphics, Audio and Controls tabs.</summary>
    public static GameObject Create(Transform parent)
    {
        var go = new GameObject("Settings", typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        Settings s = go.AddComponent<Settings>();
        s.m_tabHandler = s.Child("Tabs", go.transform).AddComponent<TabHandler>();
        s.AddPage<GameplaySettings>("Gameplay");
        s.AddPage<GraphicsSettings>("Graphics");
        s.AddPage<Valheim.SettingsGui.AudioSettings>("Audio");
        s.AddPage<KeyboardMouseSettings>("Controls");
        foreach (ISettingsTab tab in go.GetComponentsInChildren<ISettingsTab>(true)) tab.LoadSettings();
        s.m_tabHandler.SetActiveTab(0, true, false);
        return go;
    }

    private GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    private void AddPage<T>(string title) where T : Component
    {
        GameObject buttonGo = Child(title + "Tab", m_tabHandler.transform);
        Button button = buttonGo.AddComponent<Button>();
        Child("Text", buttonGo.transform).AddComponent<TextMeshProUGUI>().text = title;
        GameObject page = Child(title, transform);
        page.AddComponent<T>();
        m_tabHandler.AddTab(button, (RectTransform)page.transform);
    }

    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape, true) || KeyboardMouseSettings.Binding) return;
        Menu.EscapeUsed();
        OnBack();
    }

    /// <summary>Saves every tab and closes the window.</summary>
    public void OnOk()
    {
        foreach (ISettingsTab tab in GetComponentsInChildren<ISettingsTab>(true)) tab.SaveSettings();
        Close();
    }

    public void OnBack()
    {
        Close();
    }

    private void Close()
    {
        if (Menu.instance != null && Menu.instance.m_menuDialog != null && Menu.IsVisible())
            Menu.instance.m_menuDialog.gameObject.SetActive(true);
        Destroy(gameObject);
    }

    /// <summary>Saved option values (PlayerPrefs in the game), shared by the tabs.</summary>
    internal static readonly Dictionary<string, float> s_values = new Dictionary<string, float>();

    internal static float Get(string key, float def) => s_values.TryGetValue(key, out float v) ? v : def;
}

namespace Valheim.SettingsGui
{
    public interface ISettingsTab
    {
        void LoadSettings();
        void SaveSettings();
    }

    /// <summary>Adds labelled toggles and sliders to a settings page.</summary>
    public abstract class SettingsPage : MonoBehaviour, ISettingsTab
    {
        protected Transform Row(string label, string tooltip)
        {
            var row = new GameObject(label, typeof(RectTransform));
            row.transform.SetParent(transform, false);
            var text = new GameObject("Label", typeof(RectTransform));
            text.transform.SetParent(row.transform, false);
            text.AddComponent<TextMeshProUGUI>().text = label;
            if (tooltip != null) row.AddComponent<SettingsTooltip>().SetTextId(tooltip);
            return row.transform;
        }

        protected Toggle AddToggle(string label, string tooltip)
        {
            var go = new GameObject("Toggle", typeof(RectTransform));
            go.transform.SetParent(Row(label, tooltip), false);
            return go.AddComponent<Toggle>();
        }

        protected Slider AddSlider(string label, string tooltip, float min, float max)
        {
            var go = new GameObject("Slider", typeof(RectTransform));
            go.transform.SetParent(Row(label, tooltip), false);
            Slider s = go.AddComponent<Slider>();
            s.minValue = min;
            s.maxValue = max;
            return s;
        }

        protected TMP_Dropdown AddDropdown(string label, string tooltip, params string[] options)
        {
            var go = new GameObject("Dropdown", typeof(RectTransform));
            go.transform.SetParent(Row(label, tooltip), false);
            TMP_Dropdown d = go.AddComponent<TMP_Dropdown>();
            var caption = new GameObject("Caption", typeof(RectTransform));
            caption.transform.SetParent(go.transform, false);
            d.captionText = caption.AddComponent<TextMeshProUGUI>();
            foreach (string o in options) d.options.Add(new TMP_Dropdown.OptionData(o));
            d.RefreshShownValue();
            return d;
        }

        public abstract void LoadSettings();
        public abstract void SaveSettings();
    }

    public partial class GameplaySettings : SettingsPage
    {
        private Toggle m_showKeyHints;
        private Toggle m_autoPickup;
        private GameObject m_blockedPlayerListInstance;

        public override void LoadSettings()
        {
            m_showKeyHints = AddToggle("Show key hints", "$settings_keyhints");
            m_autoPickup = AddToggle("Auto pickup", "$settings_autopickup");
            m_showKeyHints.isOn = global::Settings.Get("KeyHints", 1f) > 0f;
            m_autoPickup.isOn = global::Settings.Get("AutoPickup", 1f) > 0f;
        }

        public override void SaveSettings()
        {
            global::Settings.s_values["KeyHints"] = m_showKeyHints.isOn ? 1f : 0f;
            global::Settings.s_values["AutoPickup"] = m_autoPickup.isOn ? 1f : 0f;
        }
    }

    public partial class GraphicsSettings : SettingsPage
    {
        private Toggle m_vsync;
        private Slider m_fov;
        private TMP_Dropdown m_textureQuality;
        private GameObject m_resolutionDialog;
        private GameObject m_resolutionSwitchDialog;

        public override void LoadSettings()
        {
            m_vsync = AddToggle("Vsync", "$settings_vsync");
            m_fov = AddSlider("Field of view", "$settings_fov", 50f, 90f);
            m_vsync.isOn = global::Settings.Get("VSync", 1f) > 0f;
            m_fov.value = global::Settings.Get("FOV", 65f);
            m_textureQuality = AddDropdown("Texture quality", "$settings_texturequality", "Low", "Medium", "High");
            m_textureQuality.value = (int)global::Settings.Get("TextureQuality", 2f);
        }

        public override void SaveSettings()
        {
            global::Settings.s_values["VSync"] = m_vsync.isOn ? 1f : 0f;
            global::Settings.s_values["FOV"] = m_fov.value;
            global::Settings.s_values["TextureQuality"] = m_textureQuality.value;
        }
    }

    public partial class AudioSettings : SettingsPage
    {
        private Slider m_masterVolume;
        private Slider m_musicVolume;

        public override void LoadSettings()
        {
            m_masterVolume = AddSlider("Master volume", "$settings_mastervolume", 0f, 1f);
            m_musicVolume = AddSlider("Music volume", "$settings_musicvolume", 0f, 1f);
            m_masterVolume.value = global::Settings.Get("MasterVolume", 1f);
            m_musicVolume.value = global::Settings.Get("MusicVolume", 1f);
        }

        public override void SaveSettings()
        {
            global::Settings.s_values["MasterVolume"] = m_masterVolume.value;
            global::Settings.s_values["MusicVolume"] = m_musicVolume.value;
        }
    }

    public partial class GamepadSettings : SettingsPage
    {
        /// <summary>
        /// Both methods are empty in this stub, so the tab builds no rows and saves nothing, unlike
        /// the game's gamepad tab, which loads and saves controller options here.
        /// </summary>
        public override void LoadSettings() { }
        public override void SaveSettings() { }
    }

    public partial class AccessibilitySettings : SettingsPage
    {
        public override void LoadSettings() { }
        public override void SaveSettings() { }
    }

    /// <summary>One key-binding row: the ZInput button name and its row object.</summary>
    public partial class KeySetting
    {
        public string m_keyName;
        public Transform m_keyTransform;
    }

    public partial class KeyboardMouseSettings : SettingsPage
    {
        private static readonly string[] s_bindable =
        {
            "Forward", "Backward", "Left", "Right", "Jump", "Crouch", "Run", "AutoRun", "Use", "Hide", "GP",
            "Inventory", "Map", "Sit", "Attack", "SecondaryAttack", "Block",
        };

        /// <summary>True while some bind dialog waits for a key.</summary>
        internal static bool Binding;

        private List<KeySetting> m_keys = new List<KeySetting>();
        private GameObject m_bindDialog;
        private KeySetting m_selectedKey;

        public override void LoadSettings()
        {
            foreach (string name in s_bindable)
            {
                Transform row = Row(name, null);
                var b = new GameObject("Key", typeof(RectTransform));
                b.transform.SetParent(row, false);
                Button button = b.AddComponent<Button>();
                var key = new KeySetting { m_keyName = name, m_keyTransform = row };
                button.onClick.AddListener(() => OpenBindDialog(key));
                m_keys.Add(key);
            }
            m_bindDialog = new GameObject("BindDialog", typeof(RectTransform));
            m_bindDialog.transform.SetParent(transform, false);
            m_bindDialog.SetActive(false);
        }

        public override void SaveSettings() { }

        private void OnDestroy() { if (m_selectedKey != null) Binding = false; }

        private void OpenBindDialog(KeySetting key)
        {
            m_selectedKey = key;
            m_bindDialog.SetActive(true);
            Binding = true;
        }

        private void Update()
        {
            if (m_selectedKey == null || !m_bindDialog.activeSelf) return;
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                if (k == KeyCode.None || !Input.GetKeyDown(k)) continue;
                if (k != KeyCode.Escape) ZInput.instance.Rebind(m_selectedKey.m_keyName, k);
                m_selectedKey = null;
                m_bindDialog.SetActive(false);
                Binding = false;
                Menu.EscapeUsed();
                break;
            }
        }
    }

    public partial class SettingsTooltip : MonoBehaviour
    {
        private string m_textId = "";

        public void SetTextId(string id) { m_textId = id; }
    }
}
