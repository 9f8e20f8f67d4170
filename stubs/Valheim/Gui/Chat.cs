// Stand-in for the game's Chat window: Return opens the field, typed text goes in, Return sends the line ("/" commands through the Terminal, anything else said over ZRoutedRpc "ChatMessage"); a map ping goes the same way and shows on the map.
using System;
using Splatform;
using UnityEngine;

public partial class Chat : Terminal
{
    private static Chat m_instance;
    public static Chat instance => m_instance;

    /// <summary>Chat lines as the chat window shows them, for the host to print.</summary>
    public static new Action<string> HostOut;

    private bool m_focused;
    private ZRoutedRpc m_registeredRpc;

    protected override void Awake()
    {
        base.Awake();
        m_instance = this;
        ZInput.Initialize();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        // Every session has its own ZRoutedRpc, so the handler is registered on each new one.
        if (ZRoutedRpc.instance != null && !ReferenceEquals(ZRoutedRpc.instance, m_registeredRpc))
        {
            m_registeredRpc = ZRoutedRpc.instance;
            m_registeredRpc.Register<ZPackage>("ChatMessage", RPC_ChatMessage);
        }
        if (m_focused)
        {
            if (ZInput.GetKeyDown(KeyCode.Escape, true)) { Menu.EscapeUsed(); m_focused = false; if (m_input != null) m_input.text = ""; }
            else if (ZInput.GetKeyDown(KeyCode.Return, true)) SubmitInput(m_input != null ? m_input.text : "");
            else if (m_input != null) m_input.text = TypeInto(m_input.text);
        }
        else if (ZInput.GetButtonDown("Chat") && !Console.IsVisible() && !TextInput.IsVisible() && !Minimap.InTextInput()
            && !Menu.IsVisible() && !InventoryGui.IsVisible())
        {
            m_focused = true;
            if (m_chatWindow != null) m_chatWindow.gameObject.SetActive(true);
            if (m_input != null) m_input.ActivateInputField();
        }
    }

    public bool HasFocus() => m_focused;

    protected override void OnLineAdded(string text) { HostOut?.Invoke(text); }

    /// <summary>
    /// Host entry: the player types a line into the chat field and presses Enter.
    /// "/name args" runs a terminal command with this chat as its context, anything else is said.
    /// </summary>
    public void SubmitInput(string text)
    {
        m_focused = false;
        if (m_input != null) m_input.text = "";
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        if (text.StartsWith("/")) TryRunCommand(text);
        else SendText(Talker.Type.Normal, text);
    }

    /// <summary>Sends a chat line to everybody (or just shows it when there is no network).</summary>
    public void SendText(Talker.Type type, string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        Player p = Player.m_localPlayer;
        Send(type, text, p != null ? p.transform.position : Vector3.zero);
    }

    /// <summary>Pings a point of the map to everybody.</summary>
    public void SendPing(Vector3 position) { Send(Talker.Type.Ping, "", position); }

    private void Send(Talker.Type type, string text, Vector3 pos)
    {
        PlatformUserID user = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;
        Player p = Player.m_localPlayer;
        string name = p != null ? p.GetPlayerName() : PlatformManager.DistributionPlatform.LocalUser.DisplayName;
        if (ZRoutedRpc.instance == null)
        {
            OnNewChatMessage(null, 0L, pos, type, user, name, text);
            return;
        }
        var pkg = new ZPackage();
        pkg.Write(pos);
        pkg.Write((int)type);
        pkg.Write(user.m_platform ?? "");
        pkg.Write(user.m_userID ?? "");
        pkg.Write(name ?? "");
        pkg.Write(text);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", pkg);
    }

    private void RPC_ChatMessage(long sender, ZPackage pkg)
    {
        Vector3 pos = pkg.ReadVector3();
        var type = (Talker.Type)pkg.ReadInt();
        var user = new PlatformUserID(pkg.ReadString(), pkg.ReadString());
        string name = pkg.ReadString();
        string text = pkg.ReadString();
        OnNewChatMessage(null, sender, pos, type, user, name, text);
    }

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, PlatformUserID user, string name, string text)
    {
        if (user.IsValid && !string.IsNullOrEmpty(name)) s_knownNames[user] = name;
        if (type == Talker.Type.Ping) { if (Minimap.instance != null) Minimap.instance.ShowPing(pos, name); return; }
        AddString(user, text, type, false);
    }
}
