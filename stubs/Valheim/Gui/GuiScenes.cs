// Stand-in for the game's scene set-up of its GUI objects (what the start scene and the world scene contain).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Host entry points: build the GUI objects of the start scene and of the world scene, as the game's scenes hold them.</summary>
public static class GuiScenes
{
    /// <summary>The F5 console lives across scenes; created once.</summary>
    public static Console EnsureConsole()
    {
        if (Console.instance != null) return Console.instance;
        var go = new GameObject("_Console");
        Object.DontDestroyOnLoad(go);
        var window = new GameObject("ConsoleWindow", typeof(RectTransform));
        window.transform.SetParent(go.transform, false);
        Console console = go.AddComponent<Console>();
        console.m_chatWindow = (RectTransform)window.transform;
        console.m_input = window.AddComponent<TMP_InputField>();
        window.SetActive(false);
        return console;
    }

    /// <summary>The start scene: the console and FejdStartup (its menus, intro and camera).</summary>
    public static FejdStartup CreateStartScene()
    {
        EnsureConsole();
        return new GameObject("GuiRoot").AddComponent<FejdStartup>();
    }

    /// <summary>The world scene's GUI: HUD, messages, chat, inventory, map, pause menu, trader, name plates, radial, camera.</summary>
    public static GameObject CreateGameGui()
    {
        EnsureConsole();
        var root = new GameObject("_GameMain");
        Child<Hud>(root, "Hud").Setup();
        Child<MessageHud>(root, "MessageHud");
        Chat chat = Child<Chat>(root, "Chat");
        var window = new GameObject("ChatWindow", typeof(RectTransform));
        window.transform.SetParent(chat.transform, false);
        chat.m_chatWindow = (RectTransform)window.transform;
        chat.m_input = window.AddComponent<TMP_InputField>();
        Child<EnemyHud>(root, "EnemyHud");
        KeyHints hints = Child<KeyHints>(root, "KeyHints");
        hints.m_combatHints = Plain(hints.gameObject, "CombatHints");
        hints.m_buildHints = Plain(hints.gameObject, "BuildHints");
        hints.m_inventoryHints = Plain(hints.gameObject, "InventoryHints");
        hints.m_inventoryWithContainerHints = Plain(hints.gameObject, "InventoryContainerHints");
        Child<HotkeyBar>(root, "HotkeyBar");
        Child<InventoryGui>(root, "InventoryGui").Setup();
        Child<Minimap>(root, "Minimap").Setup();
        Child<Menu>(root, "Menu").Setup();
        Child<StoreGui>(root, "Store");
        Child<TextInput>(root, "TextInput");
        Child<Valheim.UI.RadialBase>(root, "Radial");
        var cam = new GameObject("Main Camera");
        cam.tag = "MainCamera";
        cam.transform.SetParent(root.transform, false);
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        return root;
    }

    private static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    private static GameObject Plain(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}
