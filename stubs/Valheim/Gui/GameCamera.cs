// Stand-in for the game's GameCamera: a third-person camera behind the local player, mouse-wheel zoom and cursor capture.
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;
    public static GameCamera instance => m_instance;

    public float m_zoomSens = 10f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_height = 1.8f;

    private float m_distance = 4f;

    private void Awake()
    {
        m_instance = this;
        ZInput.Initialize();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        UpdateMouseCapture();
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
    }

    private void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        if (!InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen())
            m_distance -= ZInput.GetMouseScrollWheel() * m_zoomSens;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        Vector3 eye = p.transform.position + Vector3.up * m_height;
        transform.rotation = p.transform.rotation;
        // The camera sits straight behind the player at its exact rotation, with none of the
        // game's smoothing or checks that pull it in front of walls.
        transform.position = eye - transform.forward * m_distance;
    }

    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
            || Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
            || Player.m_localPlayer == null;
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }

}
