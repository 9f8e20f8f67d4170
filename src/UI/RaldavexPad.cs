/*
 * Reads the gamepad once a frame, right after the game's input update. It records single-frame
 * button presses and one D-pad or left-stick direction with auto-repeat. While a Raldavex screen
 * was up the previous frame, it takes the buttons it owns away from the game. Screens call
 * BeginGui, then Register each control's rect during Repaint, then query Focused, Activated or
 * SliderStep, wrap scroll areas in BeginScroll/EndScroll, and finish with EndGui. BeginGui swaps
 * the registration lists, so navigation always runs over last frame's controls, with focus kept as
 * a screen-space rect and matched again each frame. Outside screens, B drives crouch and roll, the
 * game's JoyDodge is hidden, and Steam's gamepad keyboard is opened and its text collected by id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GalbeBex.UI
{
    /// <summary>
    /// Only Slider changes how Navigate treats a direction; the other kinds are stored and logged
    /// as they are.
    /// </summary>
    public enum PadKind { Button, Slider, Field }

    /// <summary>
    /// Controller support for Raldavex's screens. The pad is read once a frame. A focus ring moves
    /// between the controls each screen registers, and the right stick scrolls the view under
    /// focus. B goes back or closes the game's own panel.
    ///
    /// Outside those screens B toggles crouch, and a quick double tap with a weapon equipped rolls.
    /// </summary>
    [HarmonyPatch]
    public static class RaldavexPad
    {
        // ---------- buttons ----------------

        static bool _a, _b, _x, _y, _lb, _rb, _lt, _rt;
        /// <summary>
        /// Set only on a fresh press or an auto-repeat tick, and set back to 0 as soon as Navigate
        /// uses it.
        /// </summary>
        static int _dir;            // JoyDPad: 1 up 2 down 3 left 4 right
        /// <summary>
        /// Direction the current hold began with; repeats fire only while the held direction still
        /// matches it, and it resets to 0 on release or when the pad goes inactive.
        /// </summary>
        static int _heldDir;
        /// <summary>
        /// Unscaled times, so repeat timing keeps working when timeScale is 0.
        /// </summary>
        static float _heldSince, _lastRepeat;
        /// <summary>
        /// Latched in BeginGui from the previous frame: whether a screen registered controls or
        /// passed input while the pad was on, and whether any screen polled tabs or sub-tabs, which
        /// decides if LB/RB and the triggers are taken from the game.
        /// </summary>
        static bool _activeLast, _tabsLast, _subTabsLast;
        /// <summary>
        /// Collected during the current frame; _backUsed is set when a screen consumes B, so EndGui
        /// leaves the game's panel alone.
        /// </summary>
        static bool _tabsNow, _subTabsNow, _backUsed;
        /// <summary>
        /// _passNow is set by LetGameHandle during a frame, and _passLast is its value from the
        /// previous frame, which stops SnapshotInner from taking the owned buttons.
        /// </summary>
        static bool _passNow, _passLast;

        /// <summary>
        /// Refreshed in every snapshot from ZInput.IsGamepadActive; most public queries answer
        /// false or nothing while it is off.
        /// </summary>
        public static bool On { get; private set; }

        /// <summary>
        /// Zeroed at each snapshot and read only while the pad is active.
        /// </summary>
        public static Vector2 RightStick { get; private set; }


        /// <summary>
        /// An exception from ZInput reads as not pressed rather than escaping into the GUI code.
        /// </summary>
        static bool Down(string b) { try { return ZInput.GetButtonDown(b); } catch { return false; } }
        static bool Held(string b) { try { return ZInput.GetButton(b); } catch { return false; } }

        // Clears the button for the rest of the frame, so the game does not act on a press that
        // a Raldavex screen has taken.
        static void Take(string b) { try { ZInput.ResetButtonStatus(b); } catch { } }
        /// <summary>
        /// Taken from the game on every frame after one in which a screen was up; B, LB/RB and the
        /// triggers are taken only under the conditions in SnapshotInner.
        /// </summary>
        static readonly string[] Owned = { "JoyButtonA", "JoyButtonX", "JoyButtonY", "JoyDPadUp", "JoyDPadDown",
                                           "JoyDPadLeft", "JoyDPadRight", "JoyLStickUp", "JoyLStickDown", "JoyLStickLeft", "JoyLStickRight" };

        // Runs right after the game's own input update.
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.Update)), HarmonyPostfix]
        static void AfterZInput()
        {
            // Snapshot runs first so that On is current when BTick checks it; BTick failures are
            // swallowed without a log.
            try { Snapshot(); } catch (Exception e) { Plugin.Log.LogWarning("Pad: " + e.Message); }
            try { BTick(); } catch { }
        }

        // True while this class reads the pad for its own snapshot.
        public static bool Reading { get; private set; }

        /// <summary>
        /// True when the previous frame had registered controls or a pass request while the pad was
        /// on.
        /// </summary>
        public static bool ScreenUp => _activeLast;


        /// <summary>
        /// These game members are looked up once; BTick runs inside a try in AfterZInput, so a
        /// failed call through them only skips the rest of that frame's B handling.
        /// </summary>
        static readonly MethodInfo M_SetCrouch = AccessTools.Method(typeof(Player), "SetCrouch");
        static readonly MethodInfo M_Dodge = AccessTools.Method(typeof(Player), "Dodge");
        static readonly FieldInfo F_crouchToggled = AccessTools.Field(typeof(Player), "m_crouchToggled");
        static readonly FieldInfo F_moveDir = AccessTools.Field(typeof(Character), "m_moveDir");
        static readonly FieldInfo F_lookDir = AccessTools.Field(typeof(Character), "m_lookDir");
        /// <summary>
        /// Read directly to decide whether either hand holds an item.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> F_rightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> F_leftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        /// <summary>
        /// Calls the private SetCrouch with a boxed bool argument.
        /// </summary>
        static void SetCrouch(Player p, bool on) => M_SetCrouch.Invoke(p, new object[] { on });


        // ---------- B as crouch and roll ----------

        static float _lastTap = -9f, _standAt = -1f;
        /// <summary>
        /// Frame guard for BTick; _lastTap starts at -9 so the first tap can never count as a
        /// second tap.
        /// </summary>
        static int _bFrame = -1;

        /// <summary>
        /// First applies a delayed stand-up whose time has come, then handles a fresh B press when
        /// no screen, panel, menu, chat or alt modifier holds input. An armed second tap within
        /// DoubleTap rolls; an armed crouched tap schedules a stand-up; a tap with a stand-up
        /// pending stands up at once; otherwise crouch toggles. Example: armed and crouched, a tap
        /// at 10.00 sets _standAt to 10.28, a tap at 10.20 is within 0.28 and rolls, and with no
        /// second tap the player stands at 10.28.
        /// </summary>
        static void BTick()
        {
            // ZInput.Update can run more than once a frame, and B must be handled only once.
            if (_bFrame == Time.frameCount) return;
            _bFrame = Time.frameCount;
            Player p = Player.m_localPlayer;
            float now = Time.unscaledTime;
            // A value above 0 means a stand-up is pending and -1 means none. It is checked before
            // the press so that an expired window acts on frames without B, and it stands up only
            // a living player who is still crouch-toggled.
            if (_standAt > 0f && now >= _standAt)
            {
                _standAt = -1f;
                if (p != null && !p.IsDead() && (bool)F_crouchToggled.GetValue(p)) SetCrouch(p, false);
            }
            // B is read from the Input System's Gamepad.current as buttonEast, not through ZInput.
            var gp = Gamepad.current;
            if (gp == null || !On || !gp.buttonEast.wasPressedThisFrame) return;
            // Any open screen, panel, radial, text entry, chat focus or held alt modifier leaves B
            // to the game.
            if (p == null || p.InPlaceMode() || _activeLast || RaldavexWheel.IsOpen || InventoryGui.IsVisible()
                || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible()
                || Hud.InRadial() || Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                || ZInput.GetButton("JoyAltKeys")) return;
            if (p.IsDead() || p.IsAttached() || p.InEmote()) return;
            // Armed means an item in either hand.
            bool armed = F_rightItem.Invoke(p) != null || F_leftItem.Invoke(p) != null;
            bool crouched = (bool)F_crouchToggled.GetValue(p);

            // The previous tap must not have rolled, so a third quick tap falls through to the
            // other branches instead of rolling again.
            if (armed && !_lastWasRoll && now - _lastTap < DoubleTap)
            {
                // Second tap while armed: stand up if needed, then roll the way the player moves,
                // or the way they look when standing still.
                bool waiting = _standAt > 0f;
                // Cancelling the pending stand-up keeps it from firing after the roll.
                _standAt = -1f;
                if (waiting) SetCrouch(p, false);
                else if (crouched) SetCrouch(p, false);
                // Movement direction first; under 0.1 magnitude, the look direction is flattened
                // to the horizontal and normalized instead.
                Vector3 d = (Vector3)F_moveDir.GetValue(p);
                if (d.magnitude < 0.1f) { d = (Vector3)F_lookDir.GetValue(p); d.y = 0f; d.Normalize(); }
                M_Dodge.Invoke(p, new object[] { d });
                _lastWasRoll = true;
            }
            else if (crouched && armed)
            {
                // Stand up only once the double-tap window has passed, so a second tap can still roll.
                _standAt = now + DoubleTap;
                // A scheduled stand-up is not a roll, so the next quick tap may still roll.
                _lastWasRoll = false;
            }
            else if (_standAt > 0f) { _standAt = -1f; SetCrouch(p, false); _lastWasRoll = false; }
            else { SetCrouch(p, !crouched); _lastWasRoll = false; }
            // Every handled press, including a roll, starts a new double-tap window.
            _lastTap = now;
        }

        // B handles crouch and roll itself, so the game's own dodge is suppressed unless the alt
        // modifier is held.
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new Type[] { typeof(string) }), HarmonyPostfix]
        static void BRoll(string __0, ref bool __result)
        {
            // Every other button, and every false result, passes through unchanged.
            if (!__result || __0 != "JoyDodge") return;
            // While the pad is on and alt is not held, JoyDodge reads as not pressed; if ZInput
            // throws here, the result is left as it was.
            try { if (On && !ZInput.GetButton("JoyAltKeys")) __result = false; } catch { }
        }

        /// <summary>
        /// Reading is true only for the length of the read, and finally clears it even if
        /// SnapshotInner throws.
        /// </summary>
        static void Snapshot()
        {
            Reading = true;
            try { SnapshotInner(); }
            finally { Reading = false; }
        }

        /// <summary>
        /// Called from both AfterZInput and BeginGui; _snapFrame makes whichever comes first in a
        /// frame do the read.
        /// </summary>
        static void SnapshotInner()
        {
            if (Time.frameCount == _snapFrame) return;
            _snapFrame = Time.frameCount;
            // Press flags live for one frame at most, and a consumer may clear one earlier so a
            // later caller does not see it.
            _a = _b = _x = _y = _lb = _rb = _lt = _rt = false;
            _dir = 0;
            RightStick = Vector2.zero;
            bool active = false;
            try { active = ZInput.IsGamepadActive(); } catch { }
            // Logs only on a change of state, and only with pad debugging enabled.
            if (active != On && PadDebug.Enabled != null && PadDebug.Enabled.Value)
                Plugin.Log.LogInfo("Pad: gamepad " + (active ? "active" : "inactive") + " (frame " + Time.frameCount + ")");
            On = active;
            // Dropping the held direction keeps an old hold from resuming its repeat when the pad
            // comes back.
            if (!active) { _heldDir = 0; return; }

            _a = Down("JoyButtonA");
            _b = Down("JoyButtonB");
            _x = Down("JoyButtonX");
            _y = Down("JoyButtonY");
            _lb = Down("JoyTabLeft");
            _rb = Down("JoyTabRight");
            _lt = Down("JoyLTrigger");
            _rt = Down("JoyRTrigger");

            // The D-pad and left stick are merged, and the first match in the order up, down,
            // left, right wins, so a diagonal press counts as vertical.
            int pressed = Down("JoyDPadUp") || Down("JoyLStickUp") ? 1
                : Down("JoyDPadDown") || Down("JoyLStickDown") ? 2
                : Down("JoyDPadLeft") || Down("JoyLStickLeft") ? 3
                : Down("JoyDPadRight") || Down("JoyLStickRight") ? 4 : 0;
            int held = Held("JoyDPadUp") || Held("JoyLStickUp") ? 1
                : Held("JoyDPadDown") || Held("JoyLStickDown") ? 2
                : Held("JoyDPadLeft") || Held("JoyLStickLeft") ? 3
                : Held("JoyDPadRight") || Held("JoyLStickRight") ? 4 : 0;
            float now = Time.unscaledTime;
            // A fresh press restarts repeat timing. A hold then repeats once it is older than 0.4
            // s and 0.11 s have passed since the last step: pressed at 0, repeats land near 0.41,
            // 0.52, 0.63 as frames allow.
            if (pressed != 0)
            {
                _dir = pressed;
                _heldDir = pressed;
                _heldSince = now;
                _lastRepeat = now;
            }
            else if (held != 0 && held == _heldDir && now - _heldSince > 0.4f && now - _lastRepeat > 0.11f)
            {
                // Held direction repeats after a short delay.
                _dir = held;
                _lastRepeat = now;
            }
            else if (held == 0) _heldDir = 0;

            // A failed read leaves the stick at zero from the reset above.
            try { RightStick = ZInput.GetJoyRightStick(); } catch { }

            // Uses flags latched at the previous BeginGui, so on the first frame a screen appears
            // the game still sees presses. B is taken only when pressed, and tabs and triggers
            // only if a screen polled them last frame.
            if (_activeLast && !_passLast)
            {
                foreach (string s in Owned) Take(s);
                if (_b) Take("JoyButtonB");
                if (_tabsLast) { Take("JoyTabLeft"); Take("JoyTabRight"); }
                if (_subTabsLast) { Take("JoyLTrigger"); Take("JoyRTrigger"); }
            }
        }

        /// <summary>
        /// Clears _b so only the first caller gets true, and marks B as used so EndGui does not
        /// also close a game panel.
        /// </summary>
        public static bool Back() { if (!On || !_b || !_activeLast) return false; _b = false; _backUsed = true; return true; }
        /// <summary>
        /// Records that a screen polls tabs even when it returns false, so LB/RB are taken from the
        /// game next frame.
        /// </summary>
        public static bool TabLeft() { _tabsNow = true; if (!On || !_lb || !_activeLast) return false; _lb = false; return true; }
        public static bool TabRight() { _tabsNow = true; if (!On || !_rb || !_activeLast) return false; _rb = false; return true; }

        // Triggers move between a screen's sub views, the way LB and RB move between its tabs.
        public static bool SubLeft() { _subTabsNow = true; if (!On || !_lt || !_activeLast) return false; _lt = false; return true; }
        public static bool SubRight() { _subTabsNow = true; if (!On || !_rt || !_activeLast) return false; _rt = false; return true; }
        /// <summary>
        /// Y, consumed by the first caller that gets true.
        /// </summary>
        public static bool Secondary() { if (!On || !_y || !_activeLast) return false; _y = false; return true; }

        // ---------- coordinates -------------

        // Offset of the current GUI origin from the one measured at BeginGui, in Raldavex units.
        static Vector2 Origin() => (GUIUtility.GUIToScreenPoint(Vector2.zero) - _topOrigin) / Raldavex.S;

        // ---------- collection ----------

        static List<Item> _cur = new List<Item>();
        /// <summary>
        /// _cur gathers this frame's registrations and _last holds the previous frame's, which
        /// Navigate and Default read; the two lists are swapped rather than reallocated.
        /// </summary>
        static List<Item> _last = new List<Item>();
        /// <summary>
        /// Makes the once-per-frame part of BeginGui run only on the first GUI event of a frame.
        /// </summary>
        static int _frame = -1;

        /// <summary>
        /// The GUI origin is measured on each Layout and Repaint call. The rest runs once a frame:
        /// swap lists, latch the flags collected last frame, snapshot (a no-op if already done) and
        /// navigate.
        /// </summary>
        public static void BeginGui()
        {
            // Register and Focused later convert rects relative to this origin, so it must be
            // measured before any control registers.
            if (Event.current.type == EventType.Layout || Event.current.type == EventType.Repaint)
                _topOrigin = GUIUtility.GUIToScreenPoint(Vector2.zero);
            if (Time.frameCount == _frame) return;
            _frame = Time.frameCount;
            (_last, _cur) = (_cur, _last);
            _cur.Clear();
            // Uses last frame's registration count, so screens always answer with one frame of
            // delay.
            _activeLast = On && (_last.Count > 0 || _passNow);
            _tabsLast = _tabsNow;
            _subTabsLast = _subTabsNow;
            _tabsNow = _subTabsNow = false;
            // -1 means no screen called ContentTop last frame.
            _contentTopLast = _contentTopNow;
            _contentTopNow = -1f;
            _passLast = _passNow;
            _passNow = false;
            // While the game handles input, LB and RB are still taken from it when pressed.
            if (_passLast && On)
            {
                if (_lb || _rb) { Take("JoyTabLeft"); Take("JoyTabRight"); }
            }
            // -1 until the focused rect is registered again this frame, which keeps DrawRing quiet
            // until then.
            _backUsed = false;
            _focusSpan = -1;
            Snapshot();
            Navigate();
        }

        // B is Back. When no screen used it this frame, it closes the game's own panel.
        public static void EndGui()
        {
            // Runs only on Repaint so B closes a panel at most once per frame.
            if (Event.current.type != EventType.Repaint) return;
            if (On && _b && _activeLast && !_backUsed)
            {
                _b = false;
                try
                {
                    // Closes the first open panel in this order; the map shrinks to its small mode
                    // rather than hiding.
                    if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                    else if (Menu.IsVisible()) Menu.instance.Hide();
                    else if (StoreGui.IsVisible()) StoreGui.instance.Hide();
                    else if (Minimap.IsOpen()) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                }
                catch { }
            }
            // A or X not used during this Repaint does not carry into later GUI events.
            _aPending = _xPending = false;
            _sliderStep = 0;
        }

        // ---------- navigation -------------

        static Rect _focus;
        /// <summary>
        /// False at start and after ResetFocus; Navigate then falls back to Default.
        /// </summary>
        static bool _hasFocus;
        static Item _focusItem;
        static bool _aPending, _xPending;
        static int _sliderStep;
        static int _focusSpan = -1;   // the span the focused rect was registered in, for the ring
        static readonly Dictionary<string, float> _scrollReq = new Dictionary<string, float>();   // view key -> pixels to scroll
        /// <summary>
        /// Register tags each item with the innermost open view; BeginScroll pushes and EndScroll
        /// pops.
        /// </summary>
        static readonly Stack<KeyValuePair<string, Rect>> _views = new Stack<KeyValuePair<string, Rect>>();

        /// <summary>
        /// Runs once a frame from BeginGui over _last, that is, over the previous frame's controls.
        /// </summary>
        static void Navigate()
        {
            // One-shot: logs every control once and clears the flag.
            if (DumpNext && _last.Count > 0)
            {
                DumpNext = false;
                var sb = new StringBuilder("Pad: " + _last.Count + " focusable, focus " + _focus + "\n");
                foreach (Item h in _last)
                    sb.Append("  ").Append(h.Kind).Append(' ').Append(h.R)
                      .Append(h.Scroll == null ? "" : " in " + h.Scroll + " view " + h.View).Append('\n');
                Plugin.Log.LogInfo(sb.ToString());
            }
            _aPending = _xPending = false;
            _sliderStep = 0;
            Moved = false;
            // With no controls, focus keeps its old rect for when controls return.
            if (!On || _last.Count == 0) return;

            // Find last frame's focus among this frame's controls: best overlap, smaller rect on a tie.
            int cur = -1;
            // Intersection over union against the stored focus. An exact match scores 1, and
            // within 0.001 the smaller control wins, so a control nested inside a larger one keeps
            // focus.
            float best = 0f;
            if (_hasFocus)
            {
                for (int i = 0; i < _last.Count; i++)
                {
                    float ov = Overlap(_last[i].R, _focus);
                    if (ov > best + 0.001f
                        || (ov >= best - 0.001f && ov > 0f && cur >= 0
                            && _last[i].R.width * _last[i].R.height < _last[cur].R.width * _last[cur].R.height))
                    {
                        best = ov;
                        cur = i;
                    }
                }
            }
            // Below 0.35 overlap the old focus counts as lost.
            if (cur < 0 || best < 0.35f)
            {
                // Otherwise the nearest control within 60 pixels, else the default.
                cur = -1;
                float near = float.MaxValue;
                if (_hasFocus)
                {
                    for (int i = 0; i < _last.Count; i++)
                    {
                        float dist = (_last[i].R.center - _focus.center).sqrMagnitude;
                        // 3600 is 60 squared, compared against squared distance between centres.
                        if (dist < near && dist < 3600f) { near = dist; cur = i; }
                    }
                }
                if (cur < 0) cur = Default();
            }
            // Default gives -1 when nothing qualifies.
            if (cur < 0) return;

            Item item = _last[cur];
            // Left and right on a slider become a step of -1 or +1 and do not move focus.
            if (item.Kind == PadKind.Slider && (_dir == 3 || _dir == 4))
            {
                _sliderStep = _dir == 3 ? -1 : 1;
                _dir = 0;
            }
            if (_dir != 0)
            {
                int next = Step(cur, _dir);
                if (PadDebug.Enabled != null && PadDebug.Enabled.Value)
                    Plugin.Log.LogInfo("Pad: move " + _dir + " frame " + Time.frameCount
                        + " had " + (_hasFocus ? _focus.ToString() : "none")
                        + " matched " + _last[cur].R + " (" + best.ToString("0.00") + ") -> "
                        + (next < 0 ? "nothing" : _last[next].R.ToString())
                        + ", " + _last.Count + " items");
                // With nothing in that direction, focus stays where it is.
                if (next >= 0) { item = _last[next]; Moved = true; }
                _dir = 0;
            }
            // Focus takes the matched control's current rect, so it follows a control that shifts
            // slightly between frames.
            _focus = item.R;
            _focusItem = item;
            _hasFocus = true;
            // Set only for the focused control; Activated and ActivatedX clear them on first use.
            _aPending = _a;
            _xPending = _x;
            // Example: view yMin 100 and item yMin 90 give q = 90 - 100 - 8 = -18. The view is
            // asked to scroll by -18, and the focus rect moves to y 108, where the item will sit
            // after scrolling.
            if (item.Scroll != null)
            {
                // Scroll the focused control back into its view.
                float q = 0f;
                if (item.R.yMin < item.View.yMin) q = item.R.yMin - item.View.yMin - 8f;
                else if (item.R.yMax > item.View.yMax) q = item.R.yMax - item.View.yMax + 8f;
                // Offsets of half a pixel or less are ignored.
                if (Mathf.Abs(q) > 0.5f)
                {
                    _scrollReq[item.Scroll] = q;
                    _focus.y -= q;
                }
            }
        }

        /// <summary>
        /// Keeps the largest value given this frame; BeginGui latches it for the next frame.
        /// </summary>
        public static void ContentTop(float y) => _contentTopNow = Mathf.Max(_contentTopNow, y);

        public static void ResetFocus() => _hasFocus = false;

        /// <summary>
        /// True when a direction moved focus to another control this frame.
        /// </summary>
        public static bool Moved { get; private set; }

        public static void LetGameHandle() => _passNow = true;

        /// <summary>
        /// Returns the index of the control to focus when there is no usable previous focus, or -1
        /// when none qualifies.
        /// </summary>
        static int Default()
        {
            int best = -1;
            // Content first only where the caller asked for it with ContentTop.
            bool top = false;
            // Content-first ordering applies only if some control actually lies at or below the
            // content top.
            if (_contentTopLast > 0f)
                foreach (Item it in _last) if (it.R.y >= _contentTopLast) { top = true; break; }
            for (int i = 0; i < _last.Count; i++)
            {
                // Controls scrolled out of their view are never a default.
                if (_last[i].Scroll != null && !_last[i].View.Overlaps(_last[i].R)) continue;
                if (top && _last[i].R.y < _contentTopLast) continue;
                if (top)
                {
                    // Highest priority, then nearest to the middle of the content area.
                    Vector2 ctr = new Vector2(Raldavex.W2 / 2f, (_contentTopLast + Raldavex.H2) / 2f);
                    if (best < 0 || _last[i].Prio > _last[best].Prio
                        || (_last[i].Prio == _last[best].Prio
                            && (_last[i].R.center - ctr).sqrMagnitude < (_last[best].R.center - ctr).sqrMagnitude))
                        best = i;
                }
                else if (best < 0 || _last[i].Prio > _last[best].Prio) best = i;
            }
            return best;
        }

        /// <summary>
        /// Any value outside 1-4 yields 3.
        /// </summary>
        static int Opposite(int d)
        {
            switch (d) { case 1: return 2; case 2: return 1; case 3: return 4; case 4: return 3; }
            return 3;
        }

        // Stepping straight back returns to the control focus came from, even where the spatial
        // search would pick another.
        static Rect _cameFrom, _cameTo;
        /// <summary>
        /// Direction of the last successful move, checked by Step for an exact reversal.
        /// </summary>
        static int _cameDir;
        static bool _hasCameFrom;

        /// <summary>
        /// Spatial search first, overridden when reversing the last move from the control it
        /// reached. Example: a right move from A to B, then left from B, returns to A even if
        /// another control scores better.
        /// </summary>
        static int Step(int from, int dir)
        {
            int spa = StepSpatial(from, dir);
            Rect rect = _last[from].R;
            if (_hasCameFrom && dir == Opposite(_cameDir) && Same(_cameTo, rect))
                for (int j = 0; j < _last.Count; j++)
                    if (j != from && Same(_last[j].R, _cameFrom)) { spa = j; break; }
            // Every successful move is recorded, replacing the previous one.
            if (spa >= 0) { _cameFrom = rect; _cameTo = _last[spa].R; _cameDir = dir; _hasCameFrom = true; }
            return spa;
        }

        /// <summary>
        /// A candidate must lie wholly past the centre line in that direction, with its own centre
        /// more than 4 px beyond. Score is the forward gap clamped at 0 plus 4 times the sideways
        /// gap. Moving right from x 0-100, y 0-30, a control at x 120, y 0-30 scores 20, beating
        /// one at x 105, y 50-80 scoring 5 + 80 = 85.
        /// </summary>
        static int StepSpatial(int from, int dir)
        {
            Rect r = _last[from].R;
            Vector2 c = r.center;
            int best = -1;
            float score = float.MaxValue;
            // When focus is inside the content area, left and right never leave it, and up and
            // down skip candidates more than 500 px to the side.
            bool head = _contentTopLast > 0f && r.y >= _contentTopLast;
            for (int i = 0; i < _last.Count; i++)
            {
                if (i == from) continue;
                Rect o = _last[i].R;
                Vector2 oc = o.center;
                if (head && (dir == 3 || dir == 4) && o.y < _contentTopLast) continue;
                // Controls overlapping the current one by more than 0.6 are treated as the same
                // place and skipped.
                if (Overlap(o, r) > 0.6f) continue;
                float along, across;
                switch (dir)
                {
                    case 1:
                        if (!(o.yMax <= c.y && oc.y < c.y - 4f)) continue;
                        along = r.yMin - o.yMax; across = Gap(r.xMin, r.xMax, o.xMin, o.xMax); break;
                    case 2:
                        if (!(o.yMin >= c.y && oc.y > c.y + 4f)) continue;
                        along = o.yMin - r.yMax; across = Gap(r.xMin, r.xMax, o.xMin, o.xMax); break;
                    case 3:
                        if (!(o.xMax <= c.x && oc.x < c.x - 4f)) continue;
                        along = r.xMin - o.xMax; across = Gap(r.yMin, r.yMax, o.yMin, o.yMax); break;
                    default:
                        if (!(o.xMin >= c.x && oc.x > c.x + 4f)) continue;
                        along = o.xMin - r.xMax; across = Gap(r.yMin, r.yMax, o.yMin, o.yMax); break;
                }
                if (head && (dir == 1 || dir == 2) && across > 500f) continue;
                float s = Mathf.Max(0f, along) + across * 4f;
                // Controls outside their scroll view still count but lose to visible ones up to 40
                // points.
                if (_last[i].Scroll != null && !_last[i].View.Overlaps(o)) s += 40f;
                if (s < score) { score = s; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Distance between two intervals, 0 when they touch or overlap; (0,100) and (120,200) give
        /// 20.
        /// </summary>
        static float Gap(float a0, float a1, float b0, float b1)
        {
            if (b1 < a0) return a0 - b1;
            if (b0 > a1) return b0 - a1;
            return 0f;
        }

        /// <summary>
        /// Touching edges give 0. Two 10 by 10 rects offset by 5 in x share 50 of a union of 150,
        /// which gives 0.33.
        /// </summary>
        static float Overlap(Rect a, Rect b)
        {
            // Intersection over union.
            float w = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float h = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            if (w <= 0f || h <= 0f) return 0f;
            float inter = w * h;
            return inter / (a.width * a.height + b.width * b.height - inter);
        }

        /// <summary>
        /// Rects match when position and size each differ by under 1.5 px.
        /// </summary>
        static bool Same(Rect a, Rect b) =>
            Mathf.Abs(a.x - b.x) < 1.5f && Mathf.Abs(a.y - b.y) < 1.5f
            && Mathf.Abs(a.width - b.width) < 1.5f && Mathf.Abs(a.height - b.height) < 1.5f;

        // ---------- public use ----------

        static int _span;

        /// <summary>
        /// Each call starts a new span; the ring draws only if the focused rect was registered
        /// during the current span.
        /// </summary>
        public static void BeginFrame() => _span++;

        /// <summary>
        /// Accepts only Repaint events while the pad is on, input is not passed, GUI is enabled and
        /// Raldavex.Blocked is false; the rect is stored in screen space.
        /// </summary>
        public static void Register(Rect r, PadKind kind = PadKind.Button, int prio = 0, string id = null)
        {
            if (!On || _passNow || Raldavex.Blocked || !GUI.enabled || Event.current.type != EventType.Repaint) return;
            Rect s = Screen(r);
            // The same rect registered again just now only raises its priority.
            for (int i = _cur.Count - 1; i >= 0 && i >= _cur.Count - 3; i--)
            {
                // Only the last three registrations are searched for a duplicate.
                if (!Same(_cur[i].R, s)) continue;
                // Item is a struct, so the copy is changed and written back.
                if (prio > _cur[i].Prio) { Item d = _cur[i]; d.Prio = prio; _cur[i] = d; }
                return;
            }
            Item it = new Item { R = s, Kind = kind, Prio = prio, Id = id };
            if (_views.Count > 0)
            {
                KeyValuePair<string, Rect> v = _views.Peek();
                it.Scroll = v.Key;
                it.View = v.Value;
            }
            _cur.Add(it);
            // Marks the span in which the focused control was drawn, for DrawRing.
            if (_hasFocus && Same(s, _focus)) _focusSpan = _span;
        }

        /// <summary>
        /// Moves a rect from current GUI coordinates into the space measured at BeginGui.
        /// </summary>
        static Rect Screen(Rect r)
        {
            Vector2 o = Origin();
            return new Rect(r.x + o.x, r.y + o.y, r.width, r.height);
        }

        public static bool Focused(Rect r) => On && _hasFocus && !Raldavex.Blocked && Same(Screen(r), _focus);

        /// <summary>
        /// True for at most one rect per press, since the first match clears the pending flag.
        /// </summary>
        public static bool Activated(Rect r)
        {
            if (!_aPending || Event.current.type != EventType.Repaint || !Focused(r)) return false;
            _aPending = false;
            return true;
        }

        public static bool ActivatedX(Rect r)
        {
            if (!_xPending || Event.current.type != EventType.Repaint || !Focused(r)) return false;
            _xPending = false;
            return true;
        }

        /// <summary>
        /// Returns -1, 0 or +1; only the first focused slider to ask gets the step.
        /// </summary>
        public static int SliderStep(Rect r)
        {
            if (_sliderStep == 0 || Event.current.type != EventType.Repaint || !Focused(r)) return 0;
            int step = _sliderStep;
            _sliderStep = 0;
            return step;
        }

        /// <summary>
        /// Null when the pad is off or nothing has focus.
        /// </summary>
        public static Vector2? Point => !On || !_hasFocus ? (Vector2?)null : _focus.center;

        /// <summary>
        /// Focus centre in current GUI coordinates, not gated by On or _hasFocus.
        /// </summary>
        public static Vector2 LocalPoint => _focus.center - Origin();

        /// <summary>
        /// The view is pushed even when the pad is off, so every call needs a matching EndScroll.
        /// The key comes from rounded screen x, y and width, so two views with those equal share
        /// pending scroll requests.
        /// </summary>
        public static Vector2 BeginScroll(Rect view, Vector2 scroll, float contentH)
        {
            Rect s = Screen(view);
            string key = Mathf.RoundToInt(s.x) + ":" + Mathf.RoundToInt(s.y) + ":" + Mathf.RoundToInt(s.width);
            _views.Push(new KeyValuePair<string, Rect>(key, s));
            if (!On) return scroll;
            // A request is applied once and removed.
            if (_scrollReq.TryGetValue(key, out float req))
            {
                // Requests are in Raldavex units, and the scroll position is scaled by Raldavex.S.
                scroll.y += req * Raldavex.S;
                _scrollReq.Remove(key);
            }
            // The right stick scrolls the view holding the focus, once a frame.
            if (Event.current.type == EventType.Layout
                && (!_rsFrame.TryGetValue(key, out int f) || f != Time.frameCount)
                && Mathf.Abs(RightStick.y) > 0.2f && _hasFocus && s.Overlaps(_focus))
            {
                // Recorded per view, so the stick scrolls each view at most once a frame, and only
                // on Layout.
                _rsFrame[key] = Time.frameCount;
                // Example: a stick y of 1 at 60 fps moves scroll.y by about 900 × 0.0167 ≈ 15,
                // times Raldavex.S.
                scroll.y -= RightStick.y * 900f * Time.unscaledDeltaTime * Raldavex.S;
            }
            return scroll;
        }

        public static void EndScroll()
        {
            // Popping an empty stack is skipped.
            if (_views.Count > 0) _views.Pop();
        }

        /// <summary>
        /// Draws two outlines around the focus, 3 px and 4 px out, the outer one fainter.
        /// </summary>
        public static void DrawRing()
        {
            if (!On || !_hasFocus || _focusSpan != _span || Event.current.type != EventType.Repaint) return;
            Rect r = new Rect(_focus.x - 3f, _focus.y - 3f, _focus.width + 6f, _focus.height + 6f);
            Raldavex.Ring(r, Raldavex.A(Raldavex.Accent, 0.95f), 10f, 1f);
            Raldavex.Ring(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), Raldavex.A(Raldavex.Accent, 0.35f), 11f, 1f);
        }

        // ---------- Steam on-screen keyboard ----------

        static string _kbId, _kbResult;
        /// <summary>
        /// _kbSubmitted tells TakeKeyboard whether the text was confirmed.
        /// </summary>
        static bool _kbDone, _kbSubmitted;
        /// <summary>
        /// Stored statically so the dismiss callback is created once and stays referenced.
        /// </summary>
        static Callback<GamepadTextInputDismissed_t> _kbCb;

        /// <summary>
        /// True from a successful open until Steam reports the keyboard dismissed.
        /// </summary>
        public static bool KeyboardOpen => _kbId != null && !_kbDone;


        /// <summary>
        /// Returns false, with a log line, when Steam throws. The length limit is at least 1, and a
        /// successful open binds the result to id and clears any old text.
        /// </summary>
        public static bool OpenKeyboard(string id, string value, int max, bool multi)
        {
            try
            {
                if (_kbCb == null)
                    _kbCb = Callback<GamepadTextInputDismissed_t>.Create((Callback<GamepadTextInputDismissed_t>.DispatchDelegate)OnKeyboard);
                bool ok = SteamUtils.ShowGamepadTextInput(EGamepadTextInputMode.k_EGamepadTextInputModeNormal,
                    multi ? EGamepadTextInputLineMode.k_EGamepadTextInputLineModeMultipleLines
                          : EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine,
                    "", (uint)Mathf.Max(1, max), value ?? "");
                if (ok) { _kbId = id; _kbDone = false; _kbResult = null; }
                return ok;
            }
            catch (Exception e) { Plugin.Log.LogInfo("Pad: Steam keyboard unavailable (" + e.Message + ")"); return false; }
        }

        /// <summary>
        /// A cancel clears the id, so TakeKeyboard returns null with submitted false. A submit
        /// reads the text with room for the reported length plus one, at least 1.
        /// </summary>
        static void OnKeyboard(GamepadTextInputDismissed_t r)
        {
            _kbDone = true;
            _kbSubmitted = r.m_bSubmitted;
            if (!r.m_bSubmitted) { _kbId = null; return; }
            string s;
            _kbResult = SteamUtils.GetEnteredGamepadTextInput(out s, Math.Max(1u, r.m_unSubmittedText + 1u)) ? s : null;
        }

        /// <summary>
        /// One-shot: returns the text only to the id that opened it, after dismissal, then forgets
        /// it.
        /// </summary>
        public static string TakeKeyboard(string id, out bool submitted)
        {
            submitted = false;
            if (_kbId != id || !_kbDone) return null;
            submitted = _kbSubmitted;
            _kbId = null;
            return _kbResult;
        }

        /// <summary>
        /// Frame in which each scroll view key last scrolled by stick.
        /// </summary>
        static readonly Dictionary<string, int> _rsFrame = new Dictionary<string, int>();
        /// <summary>
        /// Largest ContentTop of the current frame and the latched value of the previous one, -1
        /// for none.
        /// </summary>
        static float _contentTopNow = -1f, _contentTopLast = -1f;

        // ---------- buttons for help text ----------

        public static string Glyph(string action)
        {
            // Maps the action's first binding path to a pad button name, or "?" when there is none
            // or the lookup throws.
            try
            {
                var d = ZInput.instance?.GetButtonDef(action);
                string path = (d != null && d.ButtonAction != null && d.ButtonAction.bindings.Count > 0)
                    ? (d.ButtonAction.bindings[0].effectivePath ?? "") : "";
                string p = path.ToLowerInvariant();
                if (p.Contains("buttonsouth")) return "A";
                if (p.Contains("buttoneast")) return "B";
                if (p.Contains("buttonwest")) return "X";
                if (p.Contains("buttonnorth")) return "Y";
                if (p.Contains("leftshoulder")) return "LB";
                if (p.Contains("rightshoulder")) return "RB";
                if (p.Contains("lefttrigger")) return "LT";
                if (p.Contains("righttrigger")) return "RT";
                if (p.Contains("leftstickpress")) return "LS";
                if (p.Contains("rightstickpress")) return "RS";
                if (p.Contains("dpad/up")) return "D-pad up";
                if (p.Contains("dpad/down")) return "D-pad down";
                if (p.Contains("dpad/left")) return "D-pad left";
                if (p.Contains("dpad/right")) return "D-pad right";
                // Start and select are checked last, after every more specific name.
                if (p.Contains("start")) return "Menu";
                if (p.Contains("select")) return "View";
            }
            catch { }
            return "?";
        }

        /// <summary>
        /// GUI origin at the last BeginGui on Layout or Repaint, the base for Origin.
        /// </summary>
        static Vector2 _topOrigin = Vector2.zero;

        // ---------- diagnostics ----------

        public static bool DumpNext;

        static int _snapFrame = -1;
        /// <summary>
        /// Seconds allowed between B taps for a roll, and the delay before an armed crouched player
        /// stands.
        /// </summary>
        const float DoubleTap = 0.28f;
        /// <summary>
        /// Keeps a third quick tap from rolling twice in a row.
        /// </summary>
        static bool _lastWasRoll;
        /// <summary>
        /// A value type, so Register copies, changes and writes back an entry to raise its
        /// priority.
        /// </summary>
        struct Item
        {
            public Rect R;
            public PadKind Kind;
            public int Prio;
            public string Scroll;   // scroll view this item sits in, or null
            public Rect View;       // that view's rect, for pulling a focus that has come off the screen
            public string Id;
        }
    }
}
