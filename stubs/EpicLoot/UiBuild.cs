// Helper of the Epic Loot stand-in: builds its windows out of plain Unity UI objects (labels, buttons, lists).
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace EpicLoot
{
    /// <summary>
    /// Builds uGUI objects in code: Node makes a RectTransform GameObject under an optional parent;
    /// Label, Button and Toggle add a TextMeshPro caption. Loc, Message and NewItem pass text
    /// through, show nothing, or return null without the game's singletons.
    /// </summary>
    internal static class UiBuild
    {
        public static GameObject Node(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        public static T Node<T>(string name, Transform parent) where T : Component
        {
            return Node(name, parent).AddComponent<T>();
        }

        public static TMP_Text Label(Transform parent, string name, string text, float size = 18f)
        {
            var t = Node<TextMeshProUGUI>(name, parent);
            t.text = text;
            t.fontSize = size;
            return t;
        }

        public static Button Button(Transform parent, string name, string text, UnityAction onClick)
        {
            var b = Node<Button>(name, parent);
            b.targetGraphic = b.gameObject.AddComponent<Image>();
            Label(b.transform, "Text", text, 16f);
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }

        public static Toggle Toggle(Transform parent, string name, string text, ToggleGroup group, UnityAction<bool> onChange)
        {
            var t = Node<Toggle>(name, parent);
            t.targetGraphic = t.gameObject.AddComponent<Image>();
            Label(t.transform, "Label", text, 16f);
            t.group = group;
            if (onChange != null) t.onValueChanged.AddListener(onChange);
            return t;
        }

        public static string Loc(string s)
        {
            return Localization.instance != null && !string.IsNullOrEmpty(s) ? Localization.instance.Localize(s) : s;
        }

        public static void Message(string text)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }

        /// <summary>A copy of the catalogue item with that prefab name, or null.</summary>
        public static ItemDrop.ItemData NewItem(string prefab, int stack)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = go;
            it.m_stack = stack;
            return it;
        }
    }
}
