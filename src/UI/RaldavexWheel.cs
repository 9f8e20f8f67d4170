/*
 * Runs an eight-sector radial equipment picker for the local player. Tick runs once per frame: it
 * reads keyboard, mouse, gamepad and ZInput state to open the wheel, move the shared selection
 * `_sel`, and close it. Close then equips or consumes the chosen item through Find and Equip. Draw
 * renders the open wheel from the same static state and from Effective, which merges the player's
 * saved sector names with hotbar fallbacks. Sector names are cached in one static array per player
 * and saved as a '|'-joined string in the player's custom data by Assign, Clear and Toggle. Bind
 * must run before Tick, Close or Draw, because they read config values without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using static GalbeBex.UI.W;

// The radial equipment picker: eight sectors around the held item, driven by mouse aim,
// the number row, the scroll wheel or the right stick.
namespace GalbeBex.UI
{
    /// <summary>
    /// Hold commits when the key or bumper is released. Toggle sets `_sticky`, so the wheel stays
    /// open until a click, a number key, the A button or a second press of the wheel key.
    /// </summary>
    public enum WheelMode { Hold, Toggle }

    /// <summary>
    /// All state is static, so there is one wheel, and it belongs to whichever player Slots was
    /// last called with.
    /// </summary>
    public static class RaldavexWheel
    {
        public static ConfigEntry<bool> EnabledCfg;
        public static ConfigEntry<bool> QuickSwap;
        public static ConfigEntry<bool> PadOpens;     // hold the left bumper to open it on a pad
        public static ConfigEntry<Key> KeyCfg;
        public static ConfigEntry<WheelMode> Mode;
        public static ConfigEntry<int> Deadzone;
        const string K_Slots = "vo_wheel";

        static Player _slotsFor;
        static bool _sticky;
        static bool _moved;
        static bool _pad;
        static float _openedAt;
        static bool _radialUsed;
        static bool _viaRadial = false; // is the wheel open on the gamepad radial button?
        static Vector2 _aim;               // mouse delta accumulates here, capped at 60
        static string _prevEquip;
        static float _quietUntil;
        public static string SwapText;

        static Texture2D _wedge;           // sector highlight masks
        static Texture2D _wedgeThin;

        /// <summary>
        /// Every entry goes into the same config section. Tick, Close and Draw read QuickSwap,
        /// PadOpens, Mode and Deadzone directly, so they depend on this having run first.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            EnabledCfg = c.Bind("UI - Equipment wheel", "Enabled", true,
                "Equipment wheel: hold the wheel key, aim, release to equip. Replaces the game's own keyboard radial menu on the same key.");
            KeyCfg = c.Bind("UI - Equipment wheel", "Key", Key.G,
                "Key that opens the wheel.");
            Mode = c.Bind("UI - Equipment wheel", "WheelMode", WheelMode.Hold,
                "Hold: aim and release to equip. Toggle: press, then click.");
            QuickSwap = c.Bind("UI - Equipment wheel", "QuickSwapOnTap", true,
                "Tap the wheel key to swap back to your previous item.");
            PadOpens = c.Bind("UI - Equipment wheel", "GamepadOpensWheel", false,
                "Hold the left bumper to open the wheel on a gamepad and aim with the right stick. Off by default: the bumper also blocks in vanilla.");
            Deadzone = c.Bind("UI - Equipment wheel", "StickDeadzone", 35,
                new ConfigDescription("Right stick deadzone in percent.", new AcceptableValueRange<int>(10, 80)));
        }

        /// <summary>
        /// Before Bind runs, the wheel counts as enabled and uses G, so these two properties work
        /// even without config.
        /// </summary>
        public static bool Enabled => EnabledCfg == null || EnabledCfg.Value;
        public static Key WheelKey => KeyCfg == null ? Key.G : KeyCfg.Value;

        public static string KeyName
        {
            get
            {
                var k = WheelKey;
                // Strips the "Digit" prefix for display, so Digit5 shows as "5"; Key.None shows as
                // a dash.
                return k != Key.None ? k.ToString().Replace("Digit", "") : "—";
            }
        }

        /// <summary>
        /// Returns the shared `_slots` array itself, not a copy, so Assign, Clear and Toggle edit
        /// the cache in place and then persist it. A null player skips the reload and returns
        /// whatever is cached.
        /// </summary>
        public static string[] Slots(Player p)
        {
            // Loaded once per player; switching characters re-reads.
            if (p != null && p != _slotsFor)
            {
                _slotsFor = p;
                // Cleared before parsing, so a player with no saved blob, or a blob with fewer
                // than eight parts, gets null for the missing sectors instead of the previous
                // player's names.
                Array.Clear(_slots, 0, 8);
                if (p.m_customData != null && p.m_customData.TryGetValue(K_Slots, out string blob))
                {
                    var parts = blob.Split('|');
                    // Empty parts mark unassigned sectors; for example "A||B" gives A in sector 0,
                    // null in 1, B in 2, and null for sectors 3 through 7. Parts beyond the eighth
                    // are ignored.
                    for (int i = 0; i < 8 && i < parts.Length; i++) _slots[i] = parts[i].Length > 0 ? parts[i] : null;
                }
            }
            return _slots;
        }

        /// <summary>
        /// Writes into the shared `_eff` buffer and returns it, so each call overwrites what the
        /// previous caller received. Sector i falls back to the hotbar cell at grid position (i,
        /// 0).
        /// </summary>
        public static string[] Effective(Player p)
        {
            var own = Slots(p);
            var inv = p != null ? p.GetInventory() : null;
            for (int i = 0; i < 8; i++)
            {
                _eff[i] = own[i];
                // an unassigned slot falls back to the matching hotbar position, so the wheel is
                // never emptier than what you can already reach.
                if (_eff[i] == null && inv != null)
                {
                    var hot = inv.GetItemAt(i, 0);
                    if (hot != null && Wheelable(hot)) _eff[i] = hot.m_shared.m_name;
                }
            }
            return _eff;
        }

        static void SaveSlots(Player p)
        {
            if (p == null || p.m_customData == null) return;
            // Nulls become empty strings, which keeps the positions so Slots can parse them back
            // into the same sectors.
            p.m_customData[K_Slots] = string.Join("|", _slots.Select(x => x ?? "").ToArray());
        }

        public static bool Wheelable(ItemDrop.ItemData it)
        {
            if (it == null) return false;
            var t = it.m_shared.m_itemType;
            // Anything equipable, plus consumables, which Equip eats or drinks instead of
            // equipping.
            return it.IsEquipable() || t == ItemDrop.ItemData.ItemType.Consumable;
        }

        public static bool Contains(Player p, ItemDrop.ItemData it)
        {
            return it != null && Slots(p).Contains(it.m_shared.m_name);
        }

        /// <summary>
        /// Assigning a name that already sits in another sector swaps the two. For example, slots
        /// [A, B] with B assigned to 0 gives index 1 the old A and index 0 B, so the result is [B,
        /// A]. An index outside 0 to 7 or a null argument changes nothing.
        /// </summary>
        public static void Assign(Player p, int i, ItemDrop.ItemData it)
        {
            if (p == null || it == null || i < 0 || i > 7) return;
            var s = Slots(p);
            var at = Array.IndexOf(s, it.m_shared.m_name);
            if (at >= 0) s[at] = s[i];
            s[i] = it.m_shared.m_name;
            SaveSlots(p);
        }

        public static void Clear(Player p, int i)
        {
            var s = Slots(p);
            if (i >= 0 && i < 8) { s[i] = null; SaveSlots(p); }
        }

        // Removes the item if it already has a sector, otherwise puts it in the first free one.
        public static string Toggle(Player p, ItemDrop.ItemData it)
        {
            var s = Slots(p);
            var at = Array.IndexOf(s, it.m_shared.m_name);
            if (at >= 0) { s[at] = null; SaveSlots(p); return null; }
            // Finds the first sector that is not assigned, looking only at saved names; hotbar
            // fallbacks from Effective do not count as occupied.
            var free = Array.IndexOf(s, null);
            if (free < 0) return "Wheel full — drag onto a slot to replace";
            Assign(p, free, it);
            return null;
        }

        // The item equipped wins, then hotbar before backpack, then the highest quality.
        public static ItemDrop.ItemData Find(Player p, string name)
        {
            if (p == null || string.IsNullOrEmpty(name)) return null;
            // Sorting on `m_equipped` descending puts true first. Mapping hotbar row 0 to 0 and
            // every other row to 1 puts the hotbar ahead of the backpack. Row and column then
            // break remaining ties so the pick stays the same from call to call.
            return p.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name)
                .OrderByDescending(i => i.m_equipped).ThenBy(i => i.m_gridPos.y != 0 ? 1 : 0)
                .ThenByDescending(i => i.m_quality).ThenBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .FirstOrDefault();
        }

        /// <summary>
        /// Finds an icon for a name that is not in the inventory by scanning the prototypes in
        /// ObjectDB. Draw uses it to show greyed-out icons for missing items.
        /// </summary>
        public static Sprite IconFor(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!_proto.TryGetValue(name, out var it))
            {
                it = null;
                try
                {
                    if (ObjectDB.instance != null)
                        foreach (var go in ObjectDB.instance.m_items)
                        {
                            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                            if (drop != null && drop.m_itemData.m_shared.m_name == name) { it = drop.m_itemData; break; }
                        }
                }
                catch { }
                // Misses are cached as null too, including when the scan threw, so a name that is
                // not found is never scanned again.
                _proto[name] = it;
            }
            return it != null ? it.GetIcon() : null;
        }

        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Returns a short reason why the wheel may not open, or null when it may. Callers write
        /// the reason to the log.
        /// </summary>
        static string Blocked(Player p)
        {
            if (!Enabled) return "turned off";
            if (p == null || p.IsDead()) return "no living player";
            if (p.IsTeleporting()) return "teleporting";
            if (InventoryGui.IsVisible()) return "inventory open";
            if (Menu.IsVisible()) return "menu open";
            if (Minimap.IsOpen()) return "map open";
            if (StoreGui.IsVisible()) return "trader open";
            if (TextInput.IsVisible()) return "text input open";
            if (Hud.IsPieceSelectionVisible()) return "build menu open";
            if (Console.IsVisible()) return "console open";
            if (Chat.instance != null && Chat.instance.HasFocus()) return "typing in chat";
            if (GalbeBex.Guilds.GuildWindow.Visible) return "guild screen open";
            return null;
        }

        public static void OpenFromPad()
        {
            var why = Blocked(Player.m_localPlayer);
            if (why != null)
            {
                Plugin.Log.LogInfo("Wheel: not opened (" + why + ").");
                return;
            }
            Open(false, true);
            // Set after Open because Open resets `_viaRadial` to false. This flag makes the radial
            // button's release commit and keeps a tap on it from quick-swapping.
            _viaRadial = true;
        }

        /// <summary>
        /// Resets every bit of per-session state. It also snapshots the camera distance that Tick
        /// restores each frame, using -1 to mean the camera could not be read.
        /// </summary>
        static void Open(bool sticky, bool pad)
        {
            if (!pad) Plugin.Log.LogInfo("Wheel: opened.");
            IsOpen = true;
            _viaRadial = false;
            _sticky = sticky;
            _pad = pad;
            _moved = false;
            _sel = -1;
            _aim = Vector2.zero;
            _openedAt = Time.unscaledTime;
            try
            {
                if (GameCamera.instance != null) _camDist = F_camDist(GameCamera.instance);
            }
            catch { _camDist = -1f; }
        }

        /// <summary>
        /// Stays true for 0.3 seconds after closing, set through `_quietUntil` in Close, so the
        /// click or release that closed the wheel can still be treated as belonging to it.
        /// </summary>
        public static bool HoldsMouse => IsOpen || Time.unscaledTime < _quietUntil;
        /// <summary>
        /// True only while the wheel is open and a sector is selected.
        /// </summary>
        public static bool Choosing => IsOpen && _sel >= 0;

        public static void Close(bool commit)
        {
            if (!IsOpen) return;
            IsOpen = false;
            _quietUntil = Time.unscaledTime + 0.3f;
            var p = Player.m_localPlayer;
            // A cancel, or a missing player, closes the wheel without equipping anything.
            if (!commit || p == null) return;

            // A tap is a close within 0.2 seconds of opening, with no aiming and no selection; for
            // example, pressing and releasing G in 0.15 seconds without moving the mouse. A tap
            // swaps back to `_prevEquip` when QuickSwap is on, and does nothing when the wheel was
            // opened with the radial button.
            bool tap = Time.unscaledTime - _openedAt < 0.2f && !_moved && _sel < 0;
            if (tap)
            {
                if (_viaRadial) return;
                if (QuickSwap.Value && !string.IsNullOrEmpty(_prevEquip)) Equip(p, _prevEquip);
                return;
            }

            var eff = Effective(p);
            // A selected sector that has no saved name and no hotbar fallback closes the wheel
            // without any action.
            if (_sel >= 0 && !string.IsNullOrEmpty(eff[_sel])) Equip(p, eff[_sel]);
        }

        static string Held(Player p)
        {
            // Reads the private hand fields, right hand first, so a one-handed weapon wins over a
            // shield held in the left hand.
            var it = F_right(p) ?? F_left(p);
            return it != null ? it.m_shared.m_name : null;
        }

        static void Swap(string t)
        {
            SwapText = t;
            SwapAt = Time.time;
        }

        /// <summary>
        /// Every branch that returns after Find succeeds leaves a message in SwapText with a
        /// timestamp in SwapAt for display. A failed EquipItem call leaves both untouched.
        /// </summary>
        static void Equip(Player p, string name)
        {
            var it = Find(p, name);
            var shown = RaldavexInventory.Loc(name);
            if (it == null) { Swap(shown + " isn’t in your inventory"); return; }

            if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                // Anything that restores health or stamina is "Ate"; every other consumable is
                // "Drank".
                bool food = it.m_shared.m_food > 0f || it.m_shared.m_foodStamina > 0f;
                p.UseItem(p.GetInventory(), it, true);
                Swap((food ? "Ate " : "Drank ") + shown);
                return;
            }

            if (p.IsItemEquiped(it)) { Swap("Already holding " + shown); return; }

            var before = Held(p);
            if (p.EquipItem(it, true))
            {
                // `_prevEquip` only changes on a successful equip and never records the item just
                // equipped, so a tap keeps toggling between the last two held items.
                if (before != null && before != name) _prevEquip = before;
                Swap("Equipped " + shown);
            }
        }

        // Sector 0 points up, counting clockwise.
        static int SegAt(Vector2 d, float dead)
        {
            if (d.magnitude < dead) return -1;
            // Adding 90 degrees turns the angle so that straight up in screen space, which is
            // negative y, is 0. The double modulo keeps negative angles inside 0 to 360, and the
            // rounding centres each 45-degree sector on its direction. For example, (0, -60) gives
            // -90 + 90 = 0, which is sector 0 (N); (60, 0) gives 90 / 45 = 2, which is sector 2
            // (E); and (-60, 0) gives 270 / 45 = 6 (W).
            return Mathf.RoundToInt(((Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg + 90f) % 360f + 360f) % 360f / 45f) % 8;
        }

        public static void Tick()
        {
            var p = Player.m_localPlayer;
            // Closes without committing if the player dies or a blocking screen opens while the
            // wheel is up.
            if (IsOpen && (p == null || p.IsDead() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || !Enabled))
            {
                Close(false);
                return;
            }

            var kb = Keyboard.current;
            var key = WheelKey;
            bool keyDown = false, keyUp = false;
            if (kb != null && key != Key.None)
            {
                var kc = kb[key];
                keyDown = kc.wasPressedThisFrame;
                keyUp = kc.wasReleasedThisFrame;
            }

            var pad = Gamepad.current;
            // The bumper edges count only when GamepadOpensWheel is on; otherwise the bumper keeps
            // its normal use.
            bool padDown = PadOpens.Value && pad != null && pad.leftShoulder.wasPressedThisFrame;
            bool padUp = PadOpens.Value && pad != null && pad.leftShoulder.wasReleasedThisFrame;

            bool radial = false;
            try { radial = ZInput.IsGamepadActive() && !ZInput.GetButton("JoyAltKeys") && ZInput.GetButton("JoyRadial"); } catch { }
            // `_radialUsed` latches on each press, so holding the radial button after the wheel
            // closes does not reopen it; the button has to be released first.
            if (!radial) _radialUsed = false;
            if (!IsOpen && radial && !_radialUsed && p != null)
            {
                _radialUsed = true;
                OpenFromPad();
                if (IsOpen) return;
            }

            if (!IsOpen)
            {
                if (keyDown || padDown)
                {
                    var why = Blocked(p);
                    if (why == null)
                    {
                        // Opening from the bumper marks the session as pad-driven, which decides
                        // later which release closes it and which hints are drawn.
                        Open(Mode.Value == WheelMode.Toggle, padDown);
                        return;
                    }
                    Plugin.Log.LogInfo("Wheel: not opened (" + why + ").");
                }
                return;
            }

            // In Toggle mode, a second press of the wheel key commits the current selection.
            if (keyDown && _sticky) { Close(true); return; }

            bool radialHeld = false;
            try { radialHeld = ZInput.GetButton("JoyRadial"); } catch { }
            if (_viaRadial && !radialHeld) { Close(true); return; }

            // In Hold mode, the keyboard release closes a keyboard session and the bumper release
            // closes a pad session. Once the session has switched to pad, releasing the keyboard
            // key no longer commits.
            if ((keyUp && !_sticky && !_pad) || (padUp && _pad && !_sticky)) { Close(true); return; }

            var mouse = Mouse.current;
            if (mouse != null)
            {
                var delta = mouse.delta.ReadValue();
                if (delta.sqrMagnitude > 0.01f)
                {
                    // Screen delta y points up, so it is negated to match SegAt's y-down
                    // convention. The 1.5 gain and the cap of 60 mean a reversal crosses the
                    // centre quickly; for example, an aim at (60, 0) needs only 120 units of
                    // leftward movement to reach (-60, 0). Aim shorter than 12 units does not
                    // change the selection.
                    _aim += new Vector2(delta.x, -delta.y) * 1.5f;
                    if (_aim.magnitude > 60f) _aim = _aim.normalized * 60f;
                    int seg = SegAt(_aim, 12f);
                    if (seg >= 0 && seg != _sel)
                    {
                        _sel = seg;
                        _moved = true;
                        // Any mouse aim switches the session back to mouse handling, so the key
                        // release closes it and the mouse hints are shown.
                        _pad = false;
                    }
                }

                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                {
                    // Scrolling down with nothing selected starts at sector 0 and then steps
                    // clockwise. Scrolling up starts at sector 7 and steps counter-clockwise,
                    // since adding 7 mod 8 is subtracting 1.
                    int from = _sel < 0 ? (scroll < 0f ? -1 : 0) : _sel;
                    _sel = (from + (scroll < 0f ? 1 : 7)) % 8;
                    _moved = true;
                }

                // In Hold mode a left click commits only when a sector is selected. In Toggle mode
                // a click always closes, and with no selection nothing is equipped.
                if (mouse.leftButton.wasPressedThisFrame && (_sticky || _sel >= 0)) { Close(true); return; }
                if (mouse.rightButton.wasPressedThisFrame) { Close(false); return; }
            }

            if (kb != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    // Digit1 through Digit8 follow each other in the Key enum, so adding i maps
                    // the number row onto sectors 0 through 7. In Hold mode this only selects; the
                    // release then commits.
                    if (kb[Key.Digit1 + i].wasPressedThisFrame)
                    {
                        _sel = i;
                        _moved = true;
                        if (_sticky) { Close(true); return; }
                    }
                }
            }

            if (pad != null)
            {
                var stick = pad.rightStick.ReadValue();
                try
                {
                    var zs = ZInput.GetJoyRightStick();
                    // Uses whichever source reports the larger deflection, so aim still works when
                    // one input path reads zero.
                    if (zs.sqrMagnitude > stick.sqrMagnitude) stick = zs;
                }
                catch { }
                // A setting of 35 gives a threshold of 0.35. SegAt then receives a deadzone of 0
                // because the magnitude has already been checked here.
                float dead = Mathf.Clamp(Deadzone.Value, 10, 80) / 100f;
                if (stick.magnitude > dead)
                {
                    // Stick up is positive y, so y is negated into SegAt's y-down convention,
                    // which makes up select sector 0.
                    int seg = SegAt(new Vector2(stick.x, -stick.y), 0f);
                    if (seg != _sel)
                    {
                        _sel = seg;
                        _moved = true;
                    }
                    // Aiming with the stick moves the session to pad handling only when
                    // GamepadOpensWheel is on.
                    _pad = _pad || PadOpens.Value;
                }
                // A sessions opened with the radial button ignore the A button, because they
                // commit when that button is released.
                if (pad.buttonSouth.wasPressedThisFrame && !_viaRadial) { Close(true); return; }
                if (pad.buttonEast.wasPressedThisFrame) { Close(false); return; }
            }

            // hold the camera zoom where it was when the wheel opened, so scrolling doesn't zoom
            try
            {
                // Writes the opening distance back every frame through the private field
                // reference. `_camDist` stays at -1 when the camera could not be read, which
                // switches this off.
                if (_camDist > 0f && GameCamera.instance != null) F_camDist(GameCamera.instance) = _camDist;
            }
            catch { }
        }

        /// <summary>
        /// Builds a 192-pixel alpha mask of one 45-degree annular sector centred on the texture's
        /// +y axis. Radii are normalised so the edge of the texture is 1. Each edge fades over
        /// roughly one pixel of radius and half a degree of angle, which gives anti-aliased
        /// borders.
        /// </summary>
        static Texture2D Wedge(float inner, float outer)
        {
            var tex = new Texture2D(192, 192, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            float half = 95.5f;
            for (int y = 0; y < 192; y++)
            {
                for (int x = 0; x < 192; x++)
                {
                    float dx = (x - half) / half;
                    float dy = (y - half) / half;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Taking the absolute angle from +y mirrors the two sides, so the wedge covers
                    // -22.5 to +22.5 degrees.
                    float ang = Mathf.Abs(Mathf.Atan2(dx, dy) * Mathf.Rad2Deg);
                    float alpha = Mathf.Clamp01((r - inner) * half) * Mathf.Clamp01((outer - r) * half) * Mathf.Clamp01((22.5f - ang) * 2f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();
            return tex;
        }

        static void DrawWedge(Texture2D tex, Vector2 c, float R, float angle, Color col)
        {
            // Drawing only on Repaint keeps the GUI matrix rotation out of layout and input
            // events. The matrix and colour are restored afterwards so later controls are not
            // rotated.
            if (Event.current.type != EventType.Repaint) return;
            var m = GUI.matrix;
            var old = GUI.color;
            GUIUtility.RotateAroundPivot(angle, c * Raldavex.S);
            GUI.color = Raldavex.C(col);
            GUI.DrawTexture(Raldavex.P(new Rect(c.x - R, c.y - R, 2f * R, 2f * R)), tex, ScaleMode.StretchToFill, true);
            GUI.color = old;
            GUI.matrix = m;
        }

        public static void Draw(Player p, float W, float H)
        {
            if (!IsOpen) return;
            if (_wedge == null)
            {
                // Built on the first Draw and kept afterwards; HideAndDontSave keeps them alive
                // across scene changes. The thin mask is a narrow band at the inner edge of the
                // wide one.
                _wedge = Wedge(0.4f, 0.99f);
                _wedgeThin = Wedge(0.396f, 0.4455f);
            }

            // On a 1080-pixel-tall screen, 1080 × 0.24 = 259.2 is clamped to 240, giving a radius
            // of 120 and item cells of 40.8 pixels. At 720 pixels the wheel is 172.8 pixels
            // across.
            float size = Mathf.Clamp(Mathf.Min(W, H) * 0.24f, 170f, 240f);
            float R = size / 2f;
            var c = new Vector2(W / 2f, H / 2f);
            var disc = new Rect(c.x - R, c.y - R, size, size);
            Raldavex.Ring(disc, Raldavex.A(Raldavex.Bg, 0.66f), R, R * 0.6f);
            Raldavex.Ring(disc, Raldavex.A(Raldavex.Text, 0.1f), R, 1f);

            var centre = new Rect(c.x - R * 0.41f, c.y - R * 0.41f, R * 0.82f, R * 0.82f);
            RaldavexInventory.Glow(centre, 0.2f, centre.width / 2f);
            Raldavex.Ring(centre, Raldavex.A400, R * 0.41f, 2f);

            if (_sel >= 0)
            {
                DrawWedge(_wedge, c, R, _sel * 45f, Raldavex.A(Raldavex.A300, 0.62f));
                DrawWedge(_wedgeThin, c, R, _sel * 45f, Raldavex.A200);
            }

            var eff = Effective(p);
            var held = Held(p);
            float cell = size * 0.17f;

            for (int i = 0; i < 8; i++)
            {
                // Subtracting 90 degrees puts slot 0 straight up in y-down GUI space, matching
                // SegAt's numbering and the wedge rotation of _sel × 45 degrees.
                float rad = (i * 45f - 90f) * Mathf.Deg2Rad;
                var at = new Vector2(c.x + R * 0.7f * Mathf.Cos(rad), c.y + R * 0.7f * Mathf.Sin(rad));
                bool sel = _sel == i;
                float w = cell * (sel ? 1.08f : 1f);
                var box = new Rect(at.x - w / 2f, at.y - w / 2f, w, w);
                var name = eff[i];
                // Find runs for every slot on every GUI pass, so each frame reflects the current
                // inventory.
                var it = Find(p, name);

                Raldavex.Fill(box, Raldavex.A(Raldavex.N900, sel ? 0.55f : 0.78f), 4f);
                // The selected slot gets the brightest outline, and the item currently held gets a
                // secondary one.
                Raldavex.Ring(box, sel ? Raldavex.A200 : (it != null && name == held ? Raldavex.A500 : Raldavex.A(Raldavex.Text, 0.14f)), 4f, 1f);
                Raldavex.Label(new Rect(box.x + 2f, box.y, 10f, 9f), (i + 1).ToString(), 7f, Raldavex.N400, SemiBold, TextAnchor.MiddleLeft, false, false);

                // A named slot whose item is not in the inventory is drawn at 45% opacity, using
                // the prototype icon from IconFor.
                float alpha = name != null && it == null ? 0.45f : 1f;
                var icon = it != null ? it.GetIcon() : IconFor(name);
                if (icon != null)
                    Raldavex.Sprite(new Rect(box.x + w * 0.2f, box.y + w * 0.18f, w * 0.6f, w * 0.6f), icon, alpha);

                if (it != null && it.m_shared.m_useDurability)
                {
                    float max = it.GetMaxDurability();
                    // Durability takes priority over a stack count. A maximum of zero draws an
                    // empty bar instead of dividing by zero.
                    Raldavex.Bar(new Rect(box.x + w * 0.1f, box.yMax + 2f, w * 0.8f, 2f), max > 0f ? it.m_durability / max : 0f, Raldavex.Text, Raldavex.A(Raldavex.Text, 0.18f));
                }
                else if (it != null && it.m_shared.m_maxStackSize > 1)
                {
                    int count = p.GetInventory().CountItems(name, -1, true);
                    Raldavex.Label(new Rect(box.x - 6f, box.yMax, w + 12f, 10f), count.ToString(), 8f, Raldavex.N200, SemiBold, TextAnchor.MiddleCenter, false, false);
                }
            }

            string title, sub;
            Color subCol = Raldavex.A300;
            if (_sel < 0)
            {
                title = held != null ? RaldavexInventory.Loc(held) : "Unarmed";
                sub = _prevEquip != null && QuickSwap.Value ? "Tap to swap back to " + RaldavexInventory.Loc(_prevEquip) : "Aim to choose";
                subCol = Raldavex.N500;
            }
            else if (eff[_sel] == null)
            {
                title = "Empty slot";
                sub = Dirs[_sel] + " · assign items in your Pack";
                subCol = Raldavex.N500;
            }
            else
            {
                var it = Find(p, eff[_sel]);
                title = RaldavexInventory.Loc(eff[_sel]);
                if (it == null) { sub = "Not in inventory"; subCol = Raldavex.Danger; }
                else if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) sub = "Release to consume";
                else if (p.IsItemEquiped(it)) sub = "Already held";
                else sub = it.m_gridPos.y != 0 ? "From pack" : "Hotbar " + (it.m_gridPos.x + 1);
            }

            float ty = c.y + R + 10f;
            SL(new Rect(0f, ty, W, 18f), title, 13f, Raldavex.Text, Medium, TextAnchor.MiddleCenter);
            SL(new Rect(0f, ty + 18f, W, 15f), sub, 11f, subCol, Regular, TextAnchor.MiddleCenter);

            // Pad hints appear only when the session is pad-driven. Release names the radial
            // button's glyph or LB depending on how the wheel was opened.
            string[][] hints = _pad
                ? new[]
                {
                    new[] { "Right stick", "Aim" },
                    new[] { _sticky ? "A" : "Release " + (_viaRadial ? RaldavexPad.Glyph("JoyRadial") : "LB"), "Equip" },
                    new[] { "B", "Cancel" },
                }
                : new[]
                {
                    new[] { "Mouse", "Aim" },
                    new[] { "1–8", "Pick" },
                    new[] { _sticky ? "Click" : "Release " + KeyName, "Equip" },
                    new[] { "RMB / Esc", "Cancel" },
                };
            // Each hint is key text plus 12 pixels of padding, a 6-pixel gap, and the label, with
            // 14 pixels between hints. The loop below advances by the same amounts, which centres
            // the row.
            float total = hints.Sum(hint => Raldavex.Measure(hint[0], 11f, SemiBold, false).x + 12f + 6f + Raldavex.Measure(hint[1], 11f, Regular, false).x)
                          + 14 * (hints.Length - 1);
            float hx = (W - total) / 2f;
            float hy = ty + 18f + 15f + 12f;
            foreach (var hint in hints)
            {
                float kw = Raldavex.Measure(hint[0], 11f, SemiBold, false).x + 12f;
                var kr = new Rect(hx, hy, kw, 16f);
                Raldavex.Fill(kr, Raldavex.A(Raldavex.Bg, 0.6f), 3f);
                Raldavex.Ring(kr, Raldavex.N700, 3f, 1f);
                Raldavex.Label(kr, hint[0], 11f, Raldavex.N300, SemiBold, TextAnchor.MiddleCenter, false, false);
                float lw = Raldavex.Measure(hint[1], 11f, Regular, false).x;
                SL(new Rect(kr.xMax + 6f, hy, lw + 4f, 16f), hint[1], 11f, Raldavex.N300, Regular, TextAnchor.MiddleLeft);
                hx = kr.xMax + 6f + lw + 14f;
            }
        }

        // Label with a drop shadow.
        static void SL(Rect r, string t, float size, Color c, W w, TextAnchor a = TextAnchor.MiddleCenter)
        {
            // The shadow is offset by one pixel, and its alpha follows the text's, so faded labels
            // get faded shadows.
            Raldavex.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), t, size, new Color(0f, 0f, 0f, 0.7f * c.a), w, a, false, false);
            Raldavex.Label(r, t, size, c, w, a, false, false);
        }

        internal static bool Single()
        {
            // True only when this process is the server and has no peer connections.
            return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() == 0;
        }

        static readonly string[] _slots = new string[8];
        static readonly string[] _eff = new string[8];
        static readonly Dictionary<string, ItemDrop.ItemData> _proto = new Dictionary<string, ItemDrop.ItemData>();
        /// <summary>
        /// -1 means no sector is selected; otherwise the value is 0 through 7.
        /// </summary>
        static int _sel = -1;
        static float _camDist = -1f;
        public static float SwapAt = -99f;
        /// <summary>
        /// Field references to private game fields, looked up by name once when the class
        /// initialises.
        /// </summary>
        static readonly AccessTools.FieldRef<GameCamera, float> F_camDist = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> F_right = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> F_left = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        /// <summary>
        /// Compass labels indexed by sector, in the same clockwise order that starts at the top, as
        /// SegAt.
        /// </summary>
        static readonly string[] Dirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
    }
}
