// Stand-in for the game's radial menus (Valheim.UI.RadialBase): the equipment wheel the radial button opens.
using UnityEngine;

namespace Valheim.UI
{
    /// <summary>What a radial shows (its label and its items).</summary>
    public interface IRadialConfig
    {
        string LocalizedLabel { get; }
    }

    /// <summary>The hotbar items as a radial.</summary>
    public class HotbarRadialConfig : IRadialConfig
    {
        public string LocalizedLabel => "Equipment";
    }

    public partial class RadialBase : MonoBehaviour
    {
        public static bool IsOpen { get; private set; }

        private IRadialConfig m_config;
        private IRadialConfig m_backConfig;
        private int m_openFrame;

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (IsOpen)
            {
                if (Time.frameCount != m_openFrame && (ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonUp("JoyRadial")
                    || ZInput.GetKeyDown(KeyCode.Escape, true)))
                {
                    Menu.EscapeUsed();
                    Close();
                }
                return;
            }
            if (p != null && !p.IsDead() && ZInput.IsGamepadActive() && ZInput.GetButtonDown("JoyRadial")
                && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen())
                Open(new HotbarRadialConfig(), null);
        }

        /// <summary>Opens the radial with config, going back to backConfig when closed.</summary>
        public void Open(IRadialConfig config, IRadialConfig backConfig = null)
        {
            m_config = config;
            m_backConfig = backConfig;
            m_openFrame = Time.frameCount;
            IsOpen = config != null;
        }

        public void Close()
        {
            if (m_backConfig != null) { Open(m_backConfig, null); return; }
            m_config = null;
            IsOpen = false;
        }
    }
}
