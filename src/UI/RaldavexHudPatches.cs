/*
 * After each vanilla HUD late update, runs a fixed sequence of custom UI updates, most wrapped so
 * a failure is logged and the rest still run. It then checks the K, B and P hotkeys that open the
 * character shell on tabs 4, 2 and 6. Top-left game messages go into the custom HUD feed when it
 * is enabled.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GalbeBex.UI;

[HarmonyPatch]
static class RaldavexHudPatches
{
    [HarmonyPatch(typeof(Hud), nameof(Hud.LateUpdate)), HarmonyPostfix]
    static void HudLate()
    {
        try { RaldavexHud.AfterVanillaUpdate(); } catch (System.Exception e) { Plugin.Log.LogWarning("HUD: " + e.Message); }
        try { RaldavexWheel.Tick(); } catch (System.Exception e) { Plugin.Log.LogWarning("Wheel: " + e.Message); }
        try { RaldavexCreate.InGame(); } catch (System.Exception e) { Plugin.Log.LogWarning("Create: " + e.Message); }
        try { CharacterKey(); } catch { }
        RaldavexPortrait.Render();
        try { RaldavexBuild.AfterHud(); } catch (System.Exception e) { Plugin.Log.LogWarning("Build UI: " + e.Message); }
        try { Social.ChatOverlay.AfterHud(); } catch (System.Exception e) { Plugin.Log.LogWarning("Chat overlay: " + e.Message); }
        // Stamped every frame social is visible, so P is ignored for 0.3 s after it closes and the
        // closing press cannot reopen it.
        if (RaldavexSocial.Visible) _socialClosedAt = Time.unscaledTime;
    }

    // K, B and P each open the character shell on their own tab, unless
    // another window already has the input.
    static float _socialClosedAt;
    static void CharacterKey()
    {
        var kb = Keyboard.current;
        var p = Player.m_localPlayer;
        if (kb == null || p == null || !RaldavexInventory.Enabled || p.IsDead()) return;
        // K wins over B, and B over P; B gets the same 0.3 s grace from the build UI's close time.
        int key = kb.kKey.wasPressedThisFrame ? 4
                : kb.bKey.wasPressedThisFrame && Time.unscaledTime - RaldavexBuild.ClosedByKeyAt > 0.3f ? 2
                : kb.pKey.wasPressedThisFrame && Time.unscaledTime - _socialClosedAt > 0.3f && !RaldavexSocial.Visible ? 6 : -1;
        // Any open vanilla or custom window keeps the key, so the shell never opens over another
        // input.
        if (key < 0 || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()
            || StoreGui.IsVisible() || TextInput.IsVisible() || Hud.IsPieceSelectionVisible()
            || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
            || Guilds.WindowInputPatches.Blocking || RaldavexWheel.IsOpen) return;
        RaldavexShell.OpenTab(key);
    }

    // Top-left messages go into the HUD feed instead of the vanilla corner.
    [HarmonyPatch(typeof(MessageHud), "ShowMessage"), HarmonyPrefix]
    static bool Message(MessageHud.MessageType __0, string __1, int __2, Sprite __3)
    {
        if (!RaldavexHud.Enabled || __0 != MessageHud.MessageType.TopLeft) return true;
        var s = __1 ?? "";
        // A count above 1 is appended, so 3 gives "text x3".
        if (__2 > 1) s += " x" + __2;
        RaldavexHud.AddFeed(s, __3);
        // Returning false skips vanilla, so the message is not shown twice.
        return false;
    }
}
