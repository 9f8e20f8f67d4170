// Stand-in for the game's world options panel (ServerOptionsGUI): presets and world modifiers turned into starting global keys.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum WorldPresets { Normal, Default, Custom, Casual, Easy, Hard, Hardcore, Immersive, Hammer }

public enum WorldModifiers { CombatSetting, DeathPenalty, Resources, RaidTimes, Portals, NoBuildCost, PassiveMobs, NoMap }

public enum WorldModifierOption { Default, None, VeryEasy, Easy, Hard, VeryHard, Casual, Less, More, MuchMore, Most, Hardcore, CasualPortals, HardPortals, VeryHardPortals }

/// <summary>A control of the world options panel.</summary>
public partial class KeyUI : MonoBehaviour
{
    public virtual void SetKeys(List<string> keys) { }
    public virtual void AddKeys(List<string> keys) { }
}

/// <summary>A preset button.</summary>
public partial class KeyButton : KeyUI
{
    public WorldPresets m_preset;
    public string m_toolTip = "";
    private Button m_button;

    private void Awake()
    {
        m_button = GetComponent<Button>() ?? gameObject.AddComponent<Button>();
        m_button.onClick.AddListener(OnClick);
    }

    private string GetName() => m_preset.ToString();

    private void OnClick()
    {
        ServerOptionsGUI options = GetComponentInParent<ServerOptionsGUI>(true);
        if (options != null) options.SetPreset(m_preset);
    }
}

/// <summary>A modifier with a few settings on a slider, each setting giving its global keys.</summary>
public partial class KeySlider : KeyUI
{
    [System.Serializable]
    public class SliderSetting
    {
        public string m_name = "";
        public List<string> m_keys = new List<string>();
        public WorldModifierOption m_modifierValue;
    }

    public WorldModifiers m_modifier;
    public List<SliderSetting> m_settings = new List<SliderSetting>();
    private Slider m_slider;

    private void Awake()
    {
        m_slider = GetComponent<Slider>() ?? gameObject.AddComponent<Slider>();
    }

    public void Init(WorldModifiers modifier, params SliderSetting[] settings)
    {
        m_modifier = modifier;
        m_settings = settings.ToList();
        m_slider.wholeNumbers = true;
        m_slider.minValue = 0;
        m_slider.maxValue = settings.Length - 1;
        m_slider.value = m_settings.FindIndex(s => s.m_modifierValue == WorldModifierOption.Default);
    }

    public SliderSetting Current => m_settings[Mathf.Clamp((int)m_slider.value, 0, m_settings.Count - 1)];

    public void SetOption(WorldModifierOption option)
    {
        int i = m_settings.FindIndex(s => s.m_modifierValue == option);
        if (i >= 0) m_slider.value = i;
    }

    public override void SetKeys(List<string> keys)
    {
        int i = m_settings.FindIndex(s => s.m_keys.Count > 0 && s.m_keys.All(keys.Contains));
        if (i < 0) i = m_settings.FindIndex(s => s.m_modifierValue == WorldModifierOption.Default);
        if (i >= 0) m_slider.value = i;
    }

    public override void AddKeys(List<string> keys) { keys.AddRange(Current.m_keys); }
}

/// <summary>A modifier that is on or off.</summary>
public partial class KeyToggle : KeyUI
{
    public bool m_defaultOn;
    public string m_enabledKey = "";
    public string m_toolTip = "";
    private Toggle m_toggle;
    private TMP_Text m_text;

    private void Awake()
    {
        m_toggle = GetComponent<Toggle>() ?? gameObject.AddComponent<Toggle>();
        var label = new GameObject("Label", typeof(RectTransform));
        label.transform.SetParent(transform, false);
        m_text = label.AddComponent<TextMeshProUGUI>();
    }

    public void Init(string label, string key, string tooltip)
    {
        m_text.text = label;
        m_enabledKey = key;
        m_toolTip = tooltip;
        m_toggle.isOn = m_defaultOn;
    }

    public override void SetKeys(List<string> keys) { m_toggle.isOn = keys.Contains(m_enabledKey); }

    public override void AddKeys(List<string> keys) { if (m_toggle.isOn) keys.Add(m_enabledKey); }
}

public partial class ServerOptionsGUI : MonoBehaviour
{
    private static KeyButton[] m_presets = new KeyButton[0];
    private static KeyUI[] m_modifiers = new KeyUI[0];
    private WorldPresets m_preset = WorldPresets.Default;

    private void Awake()
    {
        var presets = new List<KeyButton>();
        foreach (WorldPresets p in new[] { WorldPresets.Default, WorldPresets.Casual, WorldPresets.Easy, WorldPresets.Hard, WorldPresets.Hardcore, WorldPresets.Immersive, WorldPresets.Hammer })
        {
            KeyButton b = Child("Preset" + p).AddComponent<KeyButton>();
            b.m_preset = p;
            b.m_toolTip = p + " world rules";
            presets.Add(b);
        }
        m_presets = presets.ToArray();
        var mods = new List<KeyUI>
        {
            Slider(WorldModifiers.CombatSetting, "Combat", new[] { WorldModifierOption.VeryEasy, WorldModifierOption.Easy, WorldModifierOption.Default, WorldModifierOption.Hard, WorldModifierOption.VeryHard }, "combat"),
            Slider(WorldModifiers.DeathPenalty, "Death penalty", new[] { WorldModifierOption.Casual, WorldModifierOption.VeryEasy, WorldModifierOption.Easy, WorldModifierOption.Default, WorldModifierOption.Hard, WorldModifierOption.Hardcore }, "deathpenalty"),
            Slider(WorldModifiers.Resources, "Resources", new[] { WorldModifierOption.Less, WorldModifierOption.Default, WorldModifierOption.More, WorldModifierOption.MuchMore, WorldModifierOption.Most }, "resources"),
            Slider(WorldModifiers.RaidTimes, "Raids", new[] { WorldModifierOption.None, WorldModifierOption.Less, WorldModifierOption.Default, WorldModifierOption.More, WorldModifierOption.MuchMore }, "raids"),
            Slider(WorldModifiers.Portals, "Portals", new[] { WorldModifierOption.CasualPortals, WorldModifierOption.Default, WorldModifierOption.HardPortals, WorldModifierOption.VeryHardPortals }, "portals"),
            Toggle("No build cost", "nobuildcost"),
            Toggle("Passive enemies", "passivemobs"),
            Toggle("No map", "nomap"),
        };
        m_modifiers = mods.ToArray();
    }

    private GameObject Child(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return go;
    }

    private KeySlider Slider(WorldModifiers modifier, string name, WorldModifierOption[] options, string key)
    {
        KeySlider s = Child(name).AddComponent<KeySlider>();
        s.Init(modifier, options.Select(o => new KeySlider.SliderSetting
        {
            m_name = o.ToString(),
            m_modifierValue = o,
            m_keys = o == WorldModifierOption.Default ? new List<string>() : new List<string> { key + " " + o.ToString().ToLowerInvariant() },
        }).ToArray());
        return s;
    }

    private KeyToggle Toggle(string name, string key)
    {
        KeyToggle t = Child(name).AddComponent<KeyToggle>();
        t.Init(name, key, name);
        return t;
    }

    /// <summary>Sets every modifier to what the preset uses.</summary>
    public void SetPreset(WorldPresets preset)
    {
        m_preset = preset;
        foreach (KeyUI m in m_modifiers)
        {
            var s = m as KeySlider;
            if (s != null) s.SetOption(PresetOption(preset, s.m_modifier));
            var t = m as KeyToggle;
            if (t != null) t.SetKeys(preset == WorldPresets.Hammer && t.m_enabledKey == "nobuildcost" ? new List<string> { "nobuildcost" } : new List<string>());
        }
    }

    private static WorldModifierOption PresetOption(WorldPresets preset, WorldModifiers modifier)
    {
        switch (preset)
        {
            case WorldPresets.Casual: return modifier == WorldModifiers.DeathPenalty ? WorldModifierOption.Casual
                : modifier == WorldModifiers.Portals ? WorldModifierOption.CasualPortals : modifier == WorldModifiers.RaidTimes ? WorldModifierOption.None : WorldModifierOption.VeryEasy;
            case WorldPresets.Easy: return modifier == WorldModifiers.CombatSetting || modifier == WorldModifiers.DeathPenalty ? WorldModifierOption.Easy : WorldModifierOption.Default;
            case WorldPresets.Hard: return modifier == WorldModifiers.CombatSetting || modifier == WorldModifiers.DeathPenalty ? WorldModifierOption.Hard : WorldModifierOption.Default;
            case WorldPresets.Hardcore: return modifier == WorldModifiers.DeathPenalty ? WorldModifierOption.Hardcore
                : modifier == WorldModifiers.CombatSetting ? WorldModifierOption.VeryHard : modifier == WorldModifiers.Portals ? WorldModifierOption.HardPortals : WorldModifierOption.Default;
            case WorldPresets.Immersive: return modifier == WorldModifiers.Portals ? WorldModifierOption.VeryHardPortals : WorldModifierOption.Default;
            default: return WorldModifierOption.Default;
        }
    }

    /// <summary>The starting global keys the modifiers give.</summary>
    public List<string> GetKeys()
    {
        var keys = new List<string>();
        foreach (KeyUI m in m_modifiers) m.AddKeys(keys);
        return keys;
    }

    public void ReadKeys(World world)
    {
        foreach (KeyUI m in m_modifiers) m.SetKeys(world.m_startingGlobalKeys);
        m_preset = world.m_startingGlobalKeys.Count == 0 ? WorldPresets.Default : WorldPresets.Custom;
    }

    /// <summary>"combat hard, nobuildcost" style summary of a world's keys, or "Default".</summary>
    public static string GetWorldModifierSummary(List<string> keys, bool alwaysShow = false, string divider = ", ")
    {
        if (keys == null || keys.Count == 0) return alwaysShow ? "Default" : "";
        return string.Join(divider, keys);
    }
}
