/*
 * Declares the HUD density and colour-fix options and binds them, along with the two switches and
 * the HUD scale, into a BepInEx ConfigFile. The static entries stay null until Bind runs. Bind
 * then passes the same file on to other systems so they can bind their own entries.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace GalbeBex.UI
{
    public enum HudDensity { Minimal, Balanced }
    public enum ColorFix { Auto, Off, On }

    /// <summary>The Raldavex master switch and look, taken from the client config.</summary>
    public static class UiConfig
    {
        public static ConfigEntry<bool> NocturneHud;
        public static ConfigEntry<HudDensity> Density;
        public static ConfigEntry<float> HudScale;
        public static ConfigEntry<bool> NocturneScreens;
        public static ConfigEntry<ColorFix> ColorFix;

        /// <summary>
        /// The section and key strings are what get stored in the config file, so renaming one
        /// means a value saved under the old key is no longer read.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            NocturneHud = c.Bind("UI - HUD", "NocturneHud", true,
                "Use the redesigned HUD (compass, health/stamina, hotbar, event feed). Off = vanilla HUD.");
            Density = c.Bind("UI - HUD", "HudDensity", HudDensity.Minimal,
                "Minimal hides the minimap; Balanced keeps it (and shows the eitr bar even when empty).");
            HudScale = c.Bind("UI - HUD", "HudScale", 1f,
                "Size of the HUD on top of the automatic fit to your resolution (0.7–1.5).");

            NocturneScreens = c.Bind("UI - Screens", "NocturneScreens", true,
                "Use the redesigned full-screen game screens (inventory so far). Off = vanilla screens.");
            // UI.ColorFix names the enum because the field called ColorFix hides the type name
            // inside this class.
            ColorFix = c.Bind("UI - Screens", "ColorCorrection", UI.ColorFix.Auto,
                "Cancels the extra brightening of the UI colours on macOS (Metal). Auto = on for macOS, Off = colours as on Windows.");
            RaldavexWheel.Bind(c);
            RaldavexBuildPicker.Bind(c);
            Progression.Bind(c);
            ProgressionRules.Bind(c);
            Perks.Bind(c);
            KillingIntent.Bind(c);
        }
    }
}
