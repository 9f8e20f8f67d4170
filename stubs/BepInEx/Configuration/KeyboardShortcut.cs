// Stands in for BepInEx.Configuration.KeyboardShortcut: a main key plus held modifier keys, written as "LeftShift + F9".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode _mainKey;
        readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _mainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => (int)k).ToArray();
        }

        public KeyCode MainKey { get { return _mainKey; } }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? new KeyCode[0]; } }

        bool ModifiersHeld()
        {
            foreach (var k in Modifiers) if (!Input.GetKey(k)) return false;
            return true;
        }

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        }

        /// <summary>True while the main key and every modifier are held.</summary>
        public bool IsPressed()
        {
            return MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        }

        /// <summary>True on the frame the main key is released while every modifier is held.</summary>
        public bool IsUp()
        {
            return MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();
        }

        public string Serialize()
        {
            if (MainKey == KeyCode.None) return "None";
            return string.Join(" + ", Modifiers.Select(k => k.ToString()).Concat(new[] { MainKey.ToString() }));
        }

        /// <summary>Reads "F9" or "LeftShift + F9": the last key is the main key, the others are modifiers.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = (str ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            if (keys.Length == 0) return Empty;
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "Not set" : Serialize();
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override bool Equals(object obj) { return obj is KeyboardShortcut k && Equals(k); }
        public override int GetHashCode() { return Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k); }
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) { return a.Equals(b); }
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) { return !a.Equals(b); }
    }
}
