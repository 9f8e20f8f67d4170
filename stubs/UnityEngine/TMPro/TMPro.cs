// Stand-in for TextMeshPro (TMP_Text, TextMeshProUGUI, TMP_InputField, TMP_Dropdown, TMP_FontAsset): values and events, no text rendering.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_FontAsset : ScriptableObject { }

    public partial class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// No comment here: this stub also matches TextMesh Pro in keeping an empty string as the
        /// default text.
        /// </summary>
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public float outlineWidth { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TMP_InputField : Selectable
    {
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }

        private string _text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public bool isFocused { get; private set; }

        // Setting the text sends onValueChanged when it changes, as typing does.
        public string text
        {
            get { return _text; }
            set
            {
                string v = value ?? "";
                if (v == _text) return;
                _text = v;
                onValueChanged.Invoke(_text);
            }
        }

        public void ActivateInputField()
        {
            // In this stub isFocused turns true at once. In TextMesh Pro the field only activates
            // on its next update, so isFocused stays false until then.
            isFocused = true;
            Select();
        }
    }

    public partial class TMP_Dropdown : DropdownBase<TMP_Text>
    {
        protected override void SetCaption(string text) { captionText.text = text; }
    }
}
