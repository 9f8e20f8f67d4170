// Stand-in for the game's start scene (FejdStartup): intro, main menu, characters, worlds, host or join, then the world scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;
    public static FejdStartup instance => m_instance;

    /// <summary>
    /// Host hook: the start scene hands over to the world scene (the game loads "main" here).
    /// ZNet.SetServer or ZNet.SetServerHost has been called; the argument is the chosen character.
    /// The start scene stays up next to the world scene until the world is in (LoadMainSceneAsync ends it).
    /// </summary>
    public static Action<PlayerProfile> HostLoadMainScene;

    /// <summary>The password to host with, or to join with.</summary>
    public static string ServerPassword { get; set; } = "";

    public float m_introLength = 5f;

    private Animator m_menuAnimator;
    private GameObject m_mainMenu;
    private GameObject m_startGamePanel;
    private GameObject m_createWorldPanel;
    private ServerOptionsGUI m_serverOptions;
    private GameObject m_characterSelectScreen;
    private GameObject m_newCharacterPanel;
    private GameObject m_serverListPanel;
    private GameObject m_settingsPopup;
    private GameObject m_creditsPanel;
    private GameObject m_cinematicsMenuList;
    private GameObject m_loading;
    private GameObject m_pleaseWait;
    private GameObject m_connectionFailedPanel;
    private TMP_Text m_connectionFailedError;
    private GameObject m_worldVersionPanel;
    private GameObject m_playerVersionPanel;
    private GameObject m_newGameVersionPanel;
    private GameObject m_ndaPanel;
    private GameObject m_removeWorldDialog;
    private GameObject m_removeCharacterDialog;
    private GameObject m_cloudStorageWarningNextSave;
    private EulaWindow m_eulaWindow;
    private ManageSavesMenu m_manageSavesMenu;
    private Toggle m_openServerToggle;
    private Toggle m_publicServerToggle;
    private Toggle m_crossplayServerToggle;
    private TMP_InputField m_serverPassword;
    private TMP_Text m_passwordError;
    private TMP_InputField m_newWorldName;
    private TMP_InputField m_newWorldSeed;
    private TMP_InputField m_csNewCharacterName;
    private TMP_Text m_csNewCharacterError;
    private Transform m_cameraMarkerMain;
    private Transform m_cameraMarkerCharacter;
    private GameObject m_mainCamera;

    private List<PlayerProfile> m_profiles;
    private int m_profileIndex;
    private List<World> m_worlds;
    private World m_world;
    private ServerJoinData m_joinServer;
    private PlayerProfile m_previewProfile;
    private GameObject m_playerInstance;

    private void Awake()
    {
        m_instance = this;
        ZInput.Initialize();
        Setup();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private GameObject Panel(string name, bool active, Transform parent = null)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent != null ? parent : transform, false);
        go.SetActive(active);
        return go;
    }

    private T Field<T>(string name, Transform parent) where T : Component => Panel(name, true, parent).AddComponent<T>();

    /// <summary>Builds the start scene's panels, fields, camera and markers.</summary>
    private void Setup()
    {
        if (ObjectDB.instance == null) new GameObject("ObjectDB").AddComponent<ObjectDB>();
        // The Animator is given no controller, so the FadeIn trigger animates nothing here; the
        // main menu appears only through the SetActive call after it, where the game fades its
        // menu in.
        m_menuAnimator = gameObject.AddComponent<Animator>();
        m_mainMenu = Panel("MainMenu", false);
        m_characterSelectScreen = Panel("CharacterSelection", false);
        m_newCharacterPanel = Panel("NewCharacterPanel", false, m_characterSelectScreen.transform);
        m_csNewCharacterName = Field<TMP_InputField>("CharacterName", m_newCharacterPanel.transform);
        m_csNewCharacterError = Field<TextMeshProUGUI>("CharacterNameError", m_newCharacterPanel.transform);
        PlayerCustomizaton look = Field<PlayerCustomizaton>("Customization", m_newCharacterPanel.transform);
        look.m_skinHue = Field<Slider>("SkinHue", look.transform);
        look.m_hairTone = Field<Slider>("HairTone", look.transform);
        look.m_hairLevel = Field<Slider>("HairLevel", look.transform);
        m_startGamePanel = Panel("StartGame", false);
        m_openServerToggle = Field<Toggle>("OpenServer", m_startGamePanel.transform);
        m_publicServerToggle = Field<Toggle>("PublicServer", m_startGamePanel.transform);
        m_crossplayServerToggle = Field<Toggle>("CrossplayServer", m_startGamePanel.transform);
        m_serverPassword = Field<TMP_InputField>("ServerPassword", m_startGamePanel.transform);
        m_passwordError = Field<TextMeshProUGUI>("PasswordError", m_startGamePanel.transform);
        m_passwordError.gameObject.SetActive(false);
        m_serverListPanel = Panel("ServerList", true, m_startGamePanel.transform);
        m_serverListPanel.AddComponent<ServerListGui>();
        m_createWorldPanel = Panel("CreateWorld", false);
        m_newWorldName = Field<TMP_InputField>("WorldName", m_createWorldPanel.transform);
        m_newWorldSeed = Field<TMP_InputField>("WorldSeed", m_createWorldPanel.transform);
        m_serverOptions = Panel("ServerOptions", false).AddComponent<ServerOptionsGUI>();
        m_creditsPanel = Panel("Credits", false);
        m_cinematicsMenuList = Panel("Cinematics", false);
        m_loading = Panel("Loading", false);
        m_pleaseWait = Panel("PleaseWait", false);
        m_connectionFailedPanel = Panel("ConnectionFailed", false);
        m_connectionFailedError = Field<TextMeshProUGUI>("ConnectionFailedError", m_connectionFailedPanel.transform);
        m_worldVersionPanel = Panel("WorldVersion", false);
        m_playerVersionPanel = Panel("PlayerVersion", false);
        m_newGameVersionPanel = Panel("NewGameVersion", false);
        m_ndaPanel = Panel("NDA", false);
        m_removeWorldDialog = Panel("RemoveWorld", false);
        m_removeCharacterDialog = Panel("RemoveCharacter", false);
        m_cloudStorageWarningNextSave = Panel("CloudStorageWarning", false);
        m_manageSavesMenu = Panel("ManageSaves", false).AddComponent<ManageSavesMenu>();
        m_eulaWindow = Panel("Eula", false).AddComponent<EulaWindow>();
        m_cameraMarkerMain = Panel("CameraMarkerMain", true).transform;
        m_cameraMarkerCharacter = Panel("CameraMarkerCharacter", true).transform;
        m_mainCamera = new GameObject("MainCamera");
        m_mainCamera.transform.SetParent(transform, false);
        m_mainCamera.AddComponent<Camera>();
    }

    private void Start()
    {
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        // The character picked last time, saved in the prefs.
        string selected = PlatformPrefs.GetString("profile");
        m_profileIndex = Math.Max(0, m_profiles.FindIndex(p => p.GetFilename() == selected));
        UpdateWorldList(true);
        if (!EulaWindow.Accepted()) m_eulaWindow.gameObject.SetActive(true);
        ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
        if (status >= ZNet.ConnectionStatus.ErrorVersion)
        {
            m_connectionFailedError.text = "Connection failed: " + status;
            m_connectionFailedPanel.SetActive(true);
            Debug.Log("FejdStartup: " + m_connectionFailedError.text);
        }
        StartCoroutine(TryPlayIntroCinematic());
    }

    /// <summary>Plays the intro, then fades the main menu in.</summary>
    private IEnumerator TryPlayIntroCinematic()
    {
        yield return new WaitForSeconds(m_introLength);
        m_menuAnimator.SetTrigger("FadeIn");
        if (!m_mainMenu.activeSelf && !m_loading.activeSelf) m_mainMenu.SetActive(true);
    }

    private void Update()
    {
        UpdateKeyboard();
        if (ZInput.IsGamepadActive()) UpdateGamepad();
        UpdateCamera(Time.deltaTime);
    }

    /// <summary>Escape backs out of the open panel.</summary>
    private bool UpdateKeyboard()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape, true)) return false;
        if (m_connectionFailedPanel.activeSelf) m_connectionFailedPanel.SetActive(false);
        else if (m_newCharacterPanel.activeSelf) OnNewCharacterCancel();
        else if (m_createWorldPanel.activeSelf) { m_createWorldPanel.SetActive(false); m_startGamePanel.SetActive(true); }
        else if (m_startGamePanel.activeSelf) { m_startGamePanel.SetActive(false); m_characterSelectScreen.SetActive(true); }
        else if (m_characterSelectScreen.activeSelf) OnSelelectCharacterBack();
        return true;
    }

    private bool UpdateGamepad()
    {
        if (!ZInput.GetButtonDown("JoyButtonB")) return false;
        if (m_newCharacterPanel.activeSelf) OnNewCharacterCancel();
        else if (m_characterSelectScreen.activeSelf) OnSelelectCharacterBack();
        return true;
    }

    private void UpdateCamera(float dt)
    {
        Transform marker = m_characterSelectScreen.activeSelf ? m_cameraMarkerCharacter : m_cameraMarkerMain;
        if (m_mainCamera == null || marker == null) return;
        // The camera jumps straight to the marker every frame; the game's start scene moves it
        // there smoothly over several frames instead.
        m_mainCamera.transform.position = marker.position;
        m_mainCamera.transform.rotation = marker.rotation;
    }

    // ---------- characters ----------

    private PlayerProfile SelectedProfile()
    {
        return m_profiles != null && m_profileIndex >= 0 && m_profileIndex < m_profiles.Count ? m_profiles[m_profileIndex] : null;
    }

    /// <summary>Main menu "Start game": the character selection.</summary>
    private void OnStartGame()
    {
        m_mainMenu.SetActive(false);
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_characterSelectScreen.SetActive(true);
        SetupCharacterPreview(SelectedProfile());
    }

    private void OnSelelectCharacterBack()
    {
        m_characterSelectScreen.SetActive(false);
        m_newCharacterPanel.SetActive(false);
        m_mainMenu.SetActive(true);
    }

    public void OnCharacterNew()
    {
        m_newCharacterPanel.SetActive(true);
        m_csNewCharacterName.text = "";
        m_csNewCharacterError.text = "";
        SetupCharacterPreview(null);
    }

    public void OnNewCharacterCancel()
    {
        m_newCharacterPanel.SetActive(false);
        SetupCharacterPreview(SelectedProfile());
    }

    /// <summary>
    /// forceLocal is ignored and the profile always goes through SavePlayerToDisk; the game uses
    /// the flag to keep the new character in local storage rather than cloud storage.
    /// </summary>
    private void OnNewCharacterDone(bool forceLocal)
    {
        string name = (m_csNewCharacterName.text ?? "").Trim();
        string filename = name.ToLowerInvariant();
        if (name.Length < 3 || name.Length > 15 || !name.All(c => char.IsLetter(c) || c == ' '))
        {
            m_csNewCharacterError.text = "A name has 3 to 15 letters.";
            return;
        }
        if (PlayerProfile.HaveProfile(filename))
        {
            m_csNewCharacterError.text = "A character with that name exists.";
            return;
        }
        var profile = new PlayerProfile(filename);
        profile.SetName(name);
        // The look made on the preview player is the new character's.
        if (GetPreviewPlayer() != null) profile.SavePlayerData(GetPreviewPlayer());
        profile.SavePlayerToDisk();
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_profileIndex = Math.Max(0, m_profiles.FindIndex(p => p.GetFilename() == filename));
        m_newCharacterPanel.SetActive(false);
        SetupCharacterPreview(SelectedProfile());
    }

    /// <summary>The chosen character goes on to the world list.</summary>
    private void OnCharacterStart()
    {
        if (SelectedProfile() == null) return;
        PlatformPrefs.SetString("profile", SelectedProfile().GetFilename());
        m_characterSelectScreen.SetActive(false);
        m_startGamePanel.SetActive(true);
        UpdateWorldList(true);
    }

    /// <summary>The character preview: a player object at the character marker wearing the profile's data (a new one, for the creator, without a profile).</summary>
    private void SetupCharacterPreview(PlayerProfile profile)
    {
        m_previewProfile = profile;
        if (m_playerInstance != null) { Destroy(m_playerInstance); m_playerInstance = null; }
        m_playerInstance = new GameObject("PlayerPreview");
        m_playerInstance.transform.SetParent(transform, false);
        m_playerInstance.transform.position = m_cameraMarkerCharacter.position + m_cameraMarkerCharacter.forward * 3f;
        // A bare object with only a Player component stands in for the preview; the game
        // instantiates its player prefab here, with its model and equipment.
        Player player = m_playerInstance.AddComponent<Player>();
        if (profile != null) profile.LoadPlayerData(player);
    }

    public Player GetPreviewPlayer() => m_playerInstance != null ? m_playerInstance.GetComponent<Player>() : null;

    // ---------- worlds ----------

    private void UpdateWorldList(bool centerSelection)
    {
        // centerSelection is ignored because no world list is on screen to scroll; the game
        // scrolls its list to bring the selected world into view.
        m_worlds = World.GetWorldList();
        RefreshWorldSelection();
    }

    private void RefreshWorldSelection()
    {
        if (m_worlds == null) m_worlds = World.GetWorldList();
        World same = m_world != null ? m_worlds.Find(w => w.m_name == m_world.m_name) : null;
        m_world = same ?? m_worlds.FirstOrDefault();
    }

    private void SetSelectedWorld(int index, bool centerSelection)
    {
        if (m_worlds == null || index < 0 || index >= m_worlds.Count) return;
        m_world = m_worlds[index];
    }

    private bool CanStartServer() => SelectedProfile() != null && m_world != null && m_world.m_dataError == World.SaveDataError.None;

    private void OnWorldRemove()
    {
        if (m_world != null) m_removeWorldDialog.SetActive(true);
    }

    private void OnButtonRemoveWorldYes()
    {
        m_removeWorldDialog.SetActive(false);
        if (m_world == null) return;
        World.RemoveWorld(m_world.m_name);
        m_world = null;
        UpdateWorldList(true);
    }

    /// <summary>
    /// forceLocal is ignored here too, so the world's metadata is saved the same way whatever the
    /// caller asks, where the game uses it to keep the new world out of cloud storage.
    /// </summary>
    private void OnNewWorldDone(bool forceLocal)
    {
        string name = (m_newWorldName.text ?? "").Trim();
        string seed = (m_newWorldSeed.text ?? "").Trim();
        if (name.Length < 5 || name.Length > 20 || World.HaveWorld(name)) return;
        if (seed.Length == 0) seed = World.GenerateSeed();
        m_world = new World(name, seed);
        m_world.m_startingGlobalKeys = m_serverOptions.GetKeys();
        m_world.SaveWorldMetaData(DateTime.Now);
        UpdateWorldList(true);
        m_createWorldPanel.SetActive(false);
    }

    /// <summary>The world options panel closed with OK: its modifiers become the world's starting keys.</summary>
    private void OnServerOptionsDone()
    {
        if (m_world == null) return;
        m_world.m_startingGlobalKeys = m_serverOptions.GetKeys();
        m_world.SaveWorldMetaData(DateTime.Now);
    }

    // ---------- play ----------

    /// <summary>Hosts the selected world with the selected character.</summary>
    private void OnWorldStart()
    {
        if (!CanStartServer()) return;
        bool open = m_openServerToggle.isOn;
        string password = m_serverPassword.text ?? "";
        if (open && m_publicServerToggle.isOn && (password.Length < 5 || m_world.m_name.Contains(password)))
        {
            m_passwordError.text = "The password needs 5 characters and must not be part of the world name.";
            m_passwordError.gameObject.SetActive(true);
            return;
        }
        m_passwordError.gameObject.SetActive(false);
        ServerPassword = password;
        ZNet.SetServer(true, open, open && m_publicServerToggle.isOn, m_world.m_name, password, m_world);
        ZPlayFabMatchmaking.JoinCode = null;
        if (open && m_crossplayServerToggle.isOn) ZPlayFabMatchmaking.RegisterServer(ZNet.m_hostPort);
        LoadMainScene();
    }

    internal void SetServerToJoin(ServerJoinData data) { m_joinServer = data; }

    private ServerJoinData GetServerToJoin() => m_joinServer;

    private bool HasServerToJoin() => m_joinServer != null && m_joinServer.IsValid();

    /// <summary>Joins the chosen server with the selected character.</summary>
    private void OnJoinStart()
    {
        if (!HasServerToJoin() || SelectedProfile() == null) return;
        ZNet.SetServer(false, false, false, "", ServerPassword ?? "", null);
        ZNet.SetServerHost(m_joinServer.m_dedicated.m_host, m_joinServer.m_dedicated.m_port);
        ServerListGui.AddToRecent(m_joinServer);
        LoadMainScene();
    }

    private void LoadMainScene()
    {
        m_loading.SetActive(true);
        if (SelectedProfile() != null) Game.SetProfile(SelectedProfile().GetFilename());
        StartCoroutine(LoadMainSceneAsync(SelectedProfile()));
    }

    /// <summary>
    /// The world scene loads from the next frame on while this scene stays up with its menu and m_loading; a client then
    /// logs in to its server under m_pleaseWait. This scene goes once the world is in: the player spawned, or the join
    /// failed or waits for its password (asked in the world scene).
    /// </summary>
    private IEnumerator LoadMainSceneAsync(PlayerProfile profile)
    {
        yield return null;
        HostLoadMainScene?.Invoke(profile);
        while (ZNet.instance != null && Player.m_localPlayer == null && ZNet.GetConnectionStatus() <= ZNet.ConnectionStatus.Connected && !ZNet.IsPasswordDialogShowing())
        {
            yield return new WaitForEndOfFrame();
            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connecting) continue;
            m_loading.SetActive(false);
            m_pleaseWait.SetActive(true);
        }
        Destroy(gameObject);
    }

    private void OnButtonSettings()
    {
        if (m_settingsPopup == null) m_settingsPopup = Settings.Create(transform);
    }

    private void OnAbort()
    {
        Application.Quit();
    }
}

/// <summary>Stand-in for the game's EULA window: shown until accepted once (the acceptance is a file in the save folder).</summary>
public partial class EulaWindow : MonoBehaviour
{
    private static string AcceptedPath => Path.Combine(World.SaveRoot, "eula_accepted");

    public static bool Accepted() => File.Exists(AcceptedPath);

    private void Awake()
    {
        var text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(transform, false);
        text.AddComponent<TextMeshProUGUI>().text =
            "End user licence agreement. By playing you agree to the terms of the game's licence; press Accept to go on or Decline to quit.";
    }

    public bool IsWindowActive() => gameObject.activeInHierarchy;

    private void AcceptButton()
    {
        Directory.CreateDirectory(World.SaveRoot);
        File.WriteAllText(AcceptedPath, DateTime.Now.ToString("o"));
        gameObject.SetActive(false);
    }

    private void DeclineButton()
    {
        Application.Quit();
    }

    private void LinkButton()
    {
        // There is no browser to open the EULA page in here.
    }
}

/// <summary>Stand-in for the game's save-file manager dialog.</summary>
public partial class ManageSavesMenu : MonoBehaviour
{
    public bool IsVisible() => gameObject.activeInHierarchy;
}

/// <summary>Stand-in for the game's generic popup; nothing here opens one.</summary>
public partial class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup m_instance;

    private void Awake() { m_instance = this; }

    public static bool IsVisible() => m_instance != null && m_instance.gameObject.activeInHierarchy;
}

/// <summary>Stand-in for the game's feedback form; nothing here opens one.</summary>
public partial class Feedback : MonoBehaviour
{
    private static Feedback m_instance;

    private void Awake() { m_instance = this; }

    public static bool IsVisible() => m_instance != null && m_instance.gameObject.activeInHierarchy;
}
