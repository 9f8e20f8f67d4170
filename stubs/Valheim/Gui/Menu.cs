// Stand-in for the game's pause menu (Menu) and its tab control (TabHandler).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class Menu : MonoBehaviour
{
    private static Menu m_instance;
    public static Menu instance => m_instance;

    public Transform m_root;
    public Transform m_menuDialog;
    public Transform m_quitDialog;
    public Transform m_logoutDialog;
    public Button m_inviteButton;
    public Button m_playerListButton;
    public Button m_saveButton;
    public Button m_logoutButton;
    public Button m_quitButton;
    public float m_manualSaveCooldown = 60f;

    private GameObject m_settingsInstance;
    private GameObject m_currentPlayersInstance;
    private DateTime m_lastSavedDate = DateTime.MinValue;
    private float m_manualSaveCooldownUntil;
    private GameObject m_cloudStorageWarning;
    private GameObject m_cloudStorageWarningNextSave;
    private int m_openFrame;

    /// <summary>The frame in which some screen used Escape to close itself, so the menu does not also open.</summary>
    private static int s_escapeUsedFrame = -1;

    public static void EscapeUsed() { s_escapeUsedFrame = Time.frameCount; }

    private void Awake()
    {
        m_instance = this;
        ZInput.Initialize();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>Builds the root, the dialogs and the buttons the pause screen code looks for.</summary>
    public void Setup()
    {
        m_root = Child("Menu", transform).transform;
        m_menuDialog = Child("MenuDialog", m_root).transform;
        m_quitDialog = Child("QuitDialog", m_root).transform;
        m_logoutDialog = Child("LogoutDialog", m_root).transform;
        m_inviteButton = Child("Invite", m_menuDialog).AddComponent<Button>();
        m_playerListButton = Child("Players", m_menuDialog).AddComponent<Button>();
        m_saveButton = Child("Save", m_menuDialog).AddComponent<Button>();
        m_logoutButton = Child("Logout", m_menuDialog).AddComponent<Button>();
        m_quitButton = Child("Quit", m_menuDialog).AddComponent<Button>();
        m_inviteButton.onClick.AddListener(InviteFriends);
        m_playerListButton.onClick.AddListener(OnCurrentPlayers);
        m_saveButton.onClick.AddListener(OnManualSave);
        // The logout and quit buttons call the Yes handlers straight away, so LogoutDialog and
        // QuitDialog are never shown and no confirmation is asked. The game's menu opens those
        // dialogs first, and only their Yes buttons log out or quit.
        m_logoutButton.onClick.AddListener(OnLogoutYes);
        m_quitButton.onClick.AddListener(OnQuitYes);
        m_cloudStorageWarning = Child("CloudWarning", m_root);
        m_cloudStorageWarningNextSave = Child("CloudWarningNextSave", m_root);
        m_cloudStorageWarning.SetActive(false);
        m_cloudStorageWarningNextSave.SetActive(false);
        m_quitDialog.gameObject.SetActive(false);
        m_logoutDialog.gameObject.SetActive(false);
        m_root.gameObject.SetActive(false);
    }

    private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_root != null && m_instance.m_root.gameObject.activeSelf;

    /// <summary>Opens the pause menu (as Escape does in the world).</summary>
    public void Show()
    {
        if (m_root == null) Setup();
        m_root.gameObject.SetActive(true);
        m_menuDialog.gameObject.SetActive(true);
        m_openFrame = Time.frameCount;
    }

    public void Hide()
    {
        if (m_root != null) m_root.gameObject.SetActive(false);
        if (m_settingsInstance != null) { Destroy(m_settingsInstance); m_settingsInstance = null; }
        if (m_currentPlayersInstance != null) { Destroy(m_currentPlayersInstance); m_currentPlayersInstance = null; }
    }

    private void Update()
    {
        bool esc = ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyMenu");
        if (!esc || s_escapeUsedFrame == Time.frameCount) return;
        if (IsVisible())
        {
            if (Time.frameCount == m_openFrame) return;
            // The player list is a dialog over the menu: Escape closes it first.
            if (m_currentPlayersInstance != null) { Destroy(m_currentPlayersInstance); m_currentPlayersInstance = null; }
            else if (m_settingsInstance != null) { Destroy(m_settingsInstance); m_settingsInstance = null; m_menuDialog.gameObject.SetActive(true); }
            else if (m_quitDialog.gameObject.activeSelf || m_logoutDialog.gameObject.activeSelf)
            {
                m_quitDialog.gameObject.SetActive(false);
                m_logoutDialog.gameObject.SetActive(false);
                m_menuDialog.gameObject.SetActive(true);
            }
            else Hide();
            return;
        }
        if (InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
            || Hud.IsPieceSelectionVisible() || (Chat.instance != null && Chat.instance.HasFocus()))
            return;
        Show();
    }

    public void OnClose()
    {
        Hide();
    }

    public void OnSettings()
    {
        if (m_settingsInstance != null) return;
        m_settingsInstance = Settings.Create(m_root);
        m_menuDialog.gameObject.SetActive(false);
    }

    public void InviteFriends()
    {
        // This only shows a centre message. The game's menu opens the platform's invite screen
        // here.
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "No platform friends list to invite from.");
    }

    public void OnCurrentPlayers()
    {
        if (m_currentPlayersInstance != null) return;
        // An empty child object stands in for the game's list of connected players. It lists no
        // one. It only stops a second open, and Escape or Hide destroys it.
        m_currentPlayersInstance = Child("CurrentPlayers", m_root);
    }

    public void OnManualSave()
    {
        if (Time.time < m_manualSaveCooldownUntil) return;
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        ZNet.instance.Save(false);
        m_lastSavedDate = DateTime.Now;
        m_manualSaveCooldownUntil = Time.time + m_manualSaveCooldown;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "World saved");
    }

    public void OnLogoutYes()
    {
        Hide();
        if (Game.instance != null) Game.instance.Logout(true, true);
    }

    public void OnQuitYes()
    {
        Hide();
        Application.Quit();
    }
}

/// <summary>Stand-in for the game's TabHandler: a row of tab buttons, one page shown at a time.</summary>
public partial class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
    }

    public List<Tab> m_tabs = new List<Tab>();
    private int m_selected = -1;

    private void Start()
    {
        if (m_selected < 0 && m_tabs.Count > 0) SetActiveTab(Math.Max(0, m_tabs.FindIndex(t => t.m_default)), false, false);
    }

    /// <summary>Adds a tab whose button opens its page.</summary>
    public void AddTab(Button button, RectTransform page)
    {
        var tab = new Tab { m_button = button, m_page = page };
        m_tabs.Add(tab);
        int index = m_tabs.Count - 1;
        button.onClick.AddListener(() => SetActiveTab(index, false, false));
        page.gameObject.SetActive(false);
    }

    public int GetActiveTab() => m_selected;

    public void SetActiveTab(int index, bool forceSelect = false, bool invokeOnClick = true)
    {
        if (index < 0 || index >= m_tabs.Count) return;
        if (index == m_selected && !forceSelect) return;
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
            if (m_tabs[i].m_page != null) m_tabs[i].m_page.gameObject.SetActive(i == index);
        if (invokeOnClick && m_tabs[index].m_button != null) m_tabs[index].m_button.onClick.Invoke();
    }
}
