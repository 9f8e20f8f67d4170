// Interim placeholder for the game's GUI calls (MessageHud, Hud, InventoryGui, StoreGui, Localization, ZInput) until the GUI stand-in is in; removed then.
using UnityEngine;

public static class GuiPending
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public sealed class Sink
    {
        public void ShowMessage(MessageType type, string msg, int amount = 0, Sprite icon = null) { }
        public void StaminaBarEmptyFlash() { }
        public void TogglePieceSelection() { }
        public void Show(object target, int group = 1) { }
        public string Localize(string s) { return s; }
        public bool HasFocus() { return false; }
    }

    public static readonly Sink Hud = null;

    public static bool False() { return false; }

    public static bool Button(string name) { return false; }
}
