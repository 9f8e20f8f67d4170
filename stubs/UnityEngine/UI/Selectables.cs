// Stand-in for UnityEngine.UI controls (Selectable, Button, Toggle, ToggleGroup, Slider, Scrollbar, InputField, Dropdown): values and events, no drawing.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public partial class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        /// <summary>
        /// In this stub setting the flag only stores it. In uGUI, turning it off also deselects the
        /// control if it is the current selection and updates its transition state.
        /// </summary>
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        /// <summary>
        /// In this stub only the control's own flag counts. uGUI's Selectable also returns false
        /// when an enclosing CanvasGroup disallows interaction.
        /// </summary>
        public virtual bool IsInteractable() { return interactable; }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
        }
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }

        /// <summary>
        /// Nothing in this stub ever raises onClick. In uGUI a pointer click or submit on an
        /// active, interactable button invokes it, so code driving this stub must call
        /// onClick.Invoke() itself.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public partial class ToggleGroup : MonoBehaviour
    {
        private readonly List<Toggle> _toggles = new List<Toggle>();

        public bool allowSwitchOff { get; set; }

        internal void Register(Toggle t) { if (!_toggles.Contains(t)) _toggles.Add(t); }
        internal void Unregister(Toggle t) { _toggles.Remove(t); }

        public bool AnyTogglesOn()
        {
            foreach (var t in _toggles) if (t.isOn) return true;
            return false;
        }

        // Turning one toggle on turns the others of the group off (each sends its event).
        internal void NotifyToggleOn(Toggle on)
        {
            foreach (var t in _toggles.ToArray())
                if (t != on && t.isOn) t.isOn = false;
        }
    }

    public partial class Toggle : Selectable
    {
        public partial class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;
        private ToggleGroup _group;

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public ToggleGroup group
        {
            get { return _group; }
            set
            {
                if (_group != null) _group.Unregister(this);
                _group = value;
                if (_group != null)
                {
                    _group.Register(this);
                    if (_isOn) _group.NotifyToggleOn(this);
                }
            }
        }

        public bool isOn
        {
            get { return _isOn; }
            set { Set(value, true); }
        }

        private void Set(bool value, bool notify)
        {
            if (_isOn == value) return;
            _isOn = value;
            if (_group != null)
            {
                // In a group that can't be empty, the last toggle that is on stays on.
                if (_isOn || (!_group.AnyTogglesOn() && !_group.allowSwitchOff))
                {
                    if (!_isOn) { _isOn = true; return; }
                    _group.NotifyToggleOn(this);
                }
            }
            if (notify) onValueChanged.Invoke(_isOn);
        }
    }

    public partial class Slider : Selectable
    {
        public partial class SliderEvent : UnityEvent<float> { }

        private float _value, _min, _max = 1f;
        private bool _whole;

        public RectTransform fillRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue { get { return _min; } set { _min = value; Set(_value, true); } }
        public float maxValue { get { return _max; } set { _max = value; Set(_value, true); } }
        public bool wholeNumbers { get { return _whole; } set { _whole = value; Set(_value, true); } }

        public float value
        {
            get { return _whole ? Mathf.Round(_value) : _value; }
            set { Set(value, true); }
        }

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, _min, _max);
            if (_whole) v = Mathf.Round(v);
            if (v == _value) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public partial class Scrollbar : Selectable { }

    public partial class InputField : Selectable { }

    /// <summary>What the uGUI and TextMeshPro dropdowns share: options, the chosen value, its caption and event.</summary>
    public abstract partial class DropdownBase<TCaption> : Selectable where TCaption : Object
    {
        public partial class OptionData
        {
            public string text { get; set; }
            public Sprite image { get; set; }
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
        }

        public partial class DropdownEvent : UnityEvent<int> { }

        private int _value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public TCaption captionText { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value
        {
            get { return _value; }
            set { Set(value, true); }
        }

        // The caption shows the chosen option's text.
        public void RefreshShownValue()
        {
            if (captionText != null)
                SetCaption(_value >= 0 && _value < options.Count ? options[_value].text ?? "" : "");
        }

        protected abstract void SetCaption(string text);

        private void Set(int input, bool notify)
        {
            if (input == _value || options.Count == 0) return;
            _value = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(_value);
        }
    }

    public partial class Dropdown : DropdownBase<Text>
    {
        protected override void SetCaption(string text) { captionText.text = text; }
    }
}
