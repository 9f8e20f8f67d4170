// Stand-in for the game's F5 developer console (global type Console; it shadows System.Console for code in the global namespace's using scope).
using UnityEngine;

public partial class Console : Terminal
{
    private static Console m_instance;
    public static Console instance => m_instance;

    /// <summary>On with -console, or when SetConsoleEnabledForThisSession was called.</summary>
    private static bool m_consoleEnabled;
    private bool m_visible;

    protected override void Awake()
    {
        base.Awake();
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    public bool IsConsoleEnabled() => m_consoleEnabled;

    public void SetConsoleEnabledForThisSession()
    {
        m_consoleEnabled = true;
        AddString("Console enabled for this session.");
    }

    private void Update()
    {
        if (m_consoleEnabled && ZInput.GetKeyDown(KeyCode.F5, true)) SetVisible(!m_visible);
    }

    public void SetVisible(bool visible)
    {
        m_visible = visible && m_consoleEnabled;
        if (m_chatWindow != null) m_chatWindow.gameObject.SetActive(m_visible);
    }

    /// <summary>
    /// Host entry: the player opens the console with F5, types a line and presses Enter.
    /// False (and a reply saying why) when the console is not enabled for this session.
    /// </summary>
    public bool HostTypeLine(string line)
    {
        if (!m_consoleEnabled)
        {
            HostOut?.Invoke("(the F5 console is off: start with -console or set EnableDevConsole)");
            return false;
        }
        SetVisible(true);
        if (m_input != null) m_input.text = line;
        TryRunCommand(line);
        if (m_input != null) m_input.text = "";
        return true;
    }
}
