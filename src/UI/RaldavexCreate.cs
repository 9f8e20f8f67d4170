/*
 * Runs a five-step character creation flow (identity, features, origin, world, review) drawn with
 * immediate-mode GUI on top of the game's stock new-character panel. That panel stays open
 * underneath and holds the profile, the name field and the preview model. Open starts the stock
 * panel by reflection and resets all static state, and Draw runs on each GUI event and edits that
 * state. AfterUpdate, called every frame, pushes the chosen name and look onto the stock panel and
 * its preview player, while BeforeCamera and AfterCamera swap the camera marker around the camera
 * update so the preview player is framed inside the preview rect. Begin hands the choices to
 * RaldavexMain.BeginJourney, and Created followed by InGame carries the chosen origin skill into
 * the loaded game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using GalbeBex;

namespace GalbeBex.UI
{
    public static partial class RaldavexCreate
    {
        /// <summary>
        /// Skill level granted by the chosen origin. It is shown on the origin cards and the
        /// review, and InGame applies it through Progression.ApplyOrigin.
        /// </summary>
        private const int OriginLevel = 5;

        /// <summary>
        /// Does nothing without a stock startup instance. It invokes the private OnStartGame by
        /// reflection and then OnCharacterNew so that the stock new-character panel and its preview
        /// exist. If either call throws, the message is logged and Active stays false, so the flow
        /// never opens half-way. Only after both succeed is every field reset to its default.
        /// </summary>
        public static void Open()
        {
            if (F == null)
                return;

            try
            {
                // MethodInfo.Invoke wraps thrown exceptions in a TargetInvocationException, which
                // is why the catch logs the inner exception when there is one.
                HarmonyLib.AccessTools.Method(typeof(FejdStartup), "OnStartGame").Invoke(F, null);
                F.OnCharacterNew();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Create: open: " + (ex.InnerException ?? ex).Message);
                return;
            }

            Active = true;
            // AfterUpdate measures from this time, so the stock panel has one second to become
            // active before the flow treats it as closed.
            _openedAt = Time.unscaledTime;
            _step = _maxStep = 0;
            _name = "";
            _body = 0;
            // Defaults are the third of seven skin swatches and the fifth of eight hair colours.
            // Hair and beard at -1 tell AfterUpdate to adopt the model's own indices on its first
            // pass.
            _skin = 2;
            _hc = 4;
            _hair = -1;
            _beard = -1;
            _origin = 0;
            _rot = 0;
            _face = false;
            _worldNew = true;
            _mods = false;
            _worldPrepared = false;
            _worldIdx = 0;
            _err = null;
            _scroll = Vector2.zero;
            // Clearing the applied key and setting the applied body to -1 forces AfterUpdate to
            // set the body model and reapply the whole look on the next frames.
            _applied = null;
            _appliedBody = -1;
            RaldavexMain.ResetNewWorld();
            Plugin.Log.LogInfo("Create: opened the character flow.");
        }

        /// <summary>
        /// Active is cleared first, so AfterUpdate and the camera hooks stop even if the stock
        /// calls below throw. It then cancels the stock new-character panel and invokes the private
        /// back handler by reflection to return to character select. Failures are only logged.
        /// </summary>
        public static void Exit()
        {
            Active = false;
            try
            {
                if (F != null)
                {
                    F.OnNewCharacterCancel();
                    HarmonyLib.AccessTools.Method(typeof(FejdStartup), "OnSelelectCharacterBack").Invoke(F, null);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Create: exit: " + (ex.InnerException ?? ex).Message);
            }
        }

        /// <summary>
        /// Ends the flow without touching the stock panel, unlike Exit.
        /// </summary>
        internal static void Done() { Active = false; }

        public static bool Active { get; private set; }

        // the stock panel, which still holds the profile the character is created into and the name field
        private static FejdStartup F { get { return FejdStartup.instance; } }

        /// <summary>
        /// Searches the stock new-character panel for the customization component, including
        /// inactive children because of the true argument. Returns null when the startup instance
        /// or the panel is missing.
        /// </summary>
        private static PlayerCustomizaton PC
        {
            get
            {
                GameObject np = F != null ? F_newPanel.GetValue(F) as GameObject : null;
                if (np == null) return null;
                return np.GetComponentInChildren<PlayerCustomizaton>(true);
            }
        }

        /// <summary>
        /// Calls the private GetPreviewPlayer by reflection. Any exception is swallowed and
        /// returned as null, so callers treat a failed lookup exactly like a missing preview.
        /// </summary>
        private static Player Preview
        {
            get
            {
                try { return F != null ? M_preview.Invoke(F, null) as Player : null; }
                catch { return null; }
            }
        }

        /// <summary>
        /// Reads the component's private hair list. A missing component or list gives a fresh empty
        /// list rather than null, so callers can use Count directly.
        /// </summary>
        private static List<ItemDrop> Hairs(PlayerCustomizaton pc)
        {
            if (pc == null) return new List<ItemDrop>();
            return F_hairs.GetValue(pc) as List<ItemDrop> ?? new List<ItemDrop>();
        }

        /// <summary>
        /// Same as Hairs, but for the private beard list.
        /// </summary>
        private static List<ItemDrop> Beards(PlayerCustomizaton pc)
        {
            if (pc == null) return new List<ItemDrop>();
            return F_beards.GetValue(pc) as List<ItemDrop> ?? new List<ItemDrop>();
        }

        /// <summary>
        /// Reflection handles resolved once when the type loads. The strings must match the game's
        /// private member names exactly as spelled there.
        /// </summary>
        private static readonly FieldInfo F_newPanel = HarmonyLib.AccessTools.Field(typeof(FejdStartup), "m_newCharacterPanel");
        private static readonly FieldInfo F_name = HarmonyLib.AccessTools.Field(typeof(FejdStartup), "m_csNewCharacterName");
        private static readonly FieldInfo F_marker = HarmonyLib.AccessTools.Field(typeof(FejdStartup), "m_cameraMarkerCharacter");
        private static readonly FieldInfo F_camera = HarmonyLib.AccessTools.Field(typeof(FejdStartup), "m_mainCamera");
        private static readonly FieldInfo F_hairs = HarmonyLib.AccessTools.Field(typeof(PlayerCustomizaton), "m_hairs");
        private static readonly FieldInfo F_beards = HarmonyLib.AccessTools.Field(typeof(PlayerCustomizaton), "m_beards");
        private static readonly MethodInfo M_preview = HarmonyLib.AccessTools.Method(typeof(FejdStartup), "GetPreviewPlayer");
        /// <summary>
        /// The explicit parameter array selects the SetHair overload that takes an int. SetBeard
        /// below is resolved the same way.
        /// </summary>
        private static readonly MethodInfo M_setHair = HarmonyLib.AccessTools.Method(typeof(PlayerCustomizaton), "SetHair", new Type[] { typeof(int) });
        private static readonly MethodInfo M_setBeard = HarmonyLib.AccessTools.Method(typeof(PlayerCustomizaton), "SetBeard", new Type[] { typeof(int) });
        private static readonly MethodInfo M_hairIdx = HarmonyLib.AccessTools.Method(typeof(PlayerCustomizaton), "GetHairIndex");
        private static readonly MethodInfo M_beardIdx = HarmonyLib.AccessTools.Method(typeof(PlayerCustomizaton), "GetBeardIndex");

        // ---- the flow ----
        private static readonly string[] Steps = { "Identity", "Features", "Origin", "World", "Begin" };
        /// <summary>
        /// Primary-button label for each step, indexed by _step in Footer. It has one entry per
        /// entry of Steps, so the last label belongs to the review step.
        /// </summary>
        private static readonly string[] Next = { "Next: Features", "Next: Origin", "Next: World", "Review", "Begin journey" };

        /// <summary>
        /// One selectable background. Skill is the skill raised to OriginLevel once the character
        /// is in the game, and Icon names the icon drawn on its card.
        /// </summary>
        class Origin
        {
            public string Name, Icon, Desc;
            public Skills.SkillType Skill;
        }

        /// <summary>
        /// Pairs of name and hex. When a customization component exists, the drawn swatch and the
        /// slider value come from the index alone: value = index / (count - 1). For example, index
        /// 2 gives 2/6 ≈ 0.333. The hex is only used when there is no component.
        /// </summary>
        static readonly string[][] Skins = {
            new[]{"Pale","#f1d3bf"}, new[]{"Fair","#e5b998"}, new[]{"Light","#d6a07c"}, new[]{"Tan","#b98060"},
            new[]{"Olive","#a27552"}, new[]{"Brown","#7c5238"}, new[]{"Deep","#553624"},
        };
        /// <summary>
        /// Pairs of name and hex. The hex is the target colour that HairToneLevel searches the
        /// game's tone and level range for, and it is also the fallback swatch colour without a
        /// component.
        /// </summary>
        static readonly string[][] HairColors = {
            new[]{"Flaxen","#e3cf9c"}, new[]{"Gold","#c9a052"}, new[]{"Copper","#b0592f"},
            new[]{"Auburn","#7d3a26"}, new[]{"Chestnut","#5a3a26"}, new[]{"Raven","#26211f"},
            new[]{"Ash","#8e8a84"}, new[]{"Snow","#e6e3dc"},
        };
        /// <summary>
        /// Positions matter: _origin, and the origin index passed to Created, refer to entries of
        /// this array by index.
        /// </summary>
        static readonly Origin[] Origins =
        {
            new Origin{Name="Woodsman", Icon="ph-tree",         Skill=Skills.SkillType.WoodCutting, Desc="Grew up felling birch on the fjord edge."},
            new Origin{Name="Hunter",   Icon="ph-crosshair",    Skill=Skills.SkillType.Bows,        Desc="Tracked deer before you could walk."},
            new Origin{Name="Miner",    Icon="ph-diamond",      Skill=Skills.SkillType.Pickaxes,    Desc="Knows the sound of good copper."},
            new Origin{Name="Wanderer", Icon="ph-footprints",   Skill=Skills.SkillType.Run,         Desc="Never stayed anywhere long."},
            new Origin{Name="Brawler",  Icon="ph-hand-fist",    Skill=Skills.SkillType.Unarmed,     Desc="Settled every argument the old way."},
            new Origin{Name="Shield-bearer", Icon="ph-shield",  Skill=Skills.SkillType.Blocking,    Desc="Stood in the front of every wall."},
        };

        static string _name = "";
        static int _skin = 2;
        static int _hc = 4;
        static int _hair = -1, _beard = -1;  // -1 until the model's own index is known
        static bool _worldNew = true, _mods = false, _worldPrepared;
        static int _step, _maxStep, _body, _origin, _rot;
        static bool _face;
        static int _worldIdx;
        static string _err;
        static Vector2 _scroll;
        static float _openedAt;
        /// <summary>
        /// Set by Created and consumed once by InGame. A non-null profile name means an origin
        /// bonus is still waiting to be granted.
        /// </summary>
        static string _pendingProfile;
        static Skills.SkillType _pendingSkill;
        static string _arrWorld; static bool _arrNew;
        /// <summary>
        /// The look key last pushed to the model, paired with the preview player it was pushed to.
        /// A change in either one makes AfterUpdate reapply.
        /// </summary>
        static string _applied;
        static Player _appliedTo;
        /// <summary>
        /// The preview player whose rotation was captured and that captured rotation. _rot is
        /// applied relative to it, so turning never accumulates.
        /// </summary>
        static Player _turnFor;
        static Quaternion _baseRot;
        /// <summary>
        /// The preview rect in screen pixels, computed in Draw and read by BeforeCamera to aim the
        /// camera.
        /// </summary>
        static Rect _previewPx;
        static bool _previewOn;
        /// <summary>
        /// _marker is the persistent substitute camera marker. _realMarker holds the stock marker
        /// while the two are swapped and is non-null only between BeforeCamera and AfterCamera.
        /// </summary>
        static Transform _marker;
        static Transform _realMarker;
        static int _appliedBody = -1;
        /// <summary>
        /// Caches the tone and level pair found for each hair-colour index, so the 441-sample
        /// search runs once per index.
        /// </summary>
        static readonly Dictionary<int, Vector2> _tl = new Dictionary<int, Vector2>();

        /// <summary>
        /// Runs each frame. If the stock panel is gone it ends the flow after the one-second grace.
        /// Otherwise it mirrors the trimmed name into the stock field and builds a key from body,
        /// skin, hair colour, hair and beard. For example, body 0, skin 2, colour 4, hair 3 and
        /// beard 1 give "0|2|4|3|1". If that key was already applied to the same preview player,
        /// only the turn is refreshed.
        /// </summary>
        internal static void AfterUpdate()
        {
            if (!Active) return;
            FejdStartup f = F;
            PlayerCustomizaton pc = PC;
            GameObject np = f == null ? null : F_newPanel.GetValue(f) as GameObject;
            if (f == null || np == null || !np.activeInHierarchy)
            {
                if (Time.unscaledTime - _openedAt > 1f)
                {
                    Active = false; // the stock panel was closed from under us
                    Plugin.Log.LogInfo("Create: the vanilla creator closed.");
                }
                return;
            }
            // Without the customization component there is nothing to apply yet, so the frame is
            // skipped without ending the flow.
            if (pc == null) return;

            TMPro.TMP_InputField nm = F_name.GetValue(f) as TMPro.TMP_InputField;
            // The field is written only when it differs, so it is not reassigned every frame.
            if (nm != null && nm.text != _name.Trim()) nm.text = _name.Trim();

            Player pv = Preview;
            string key = _body + "|" + _skin + "|" + _hc + "|" + _hair + "|" + _beard;
            // The cast to object makes this a plain reference comparison, which bypasses Unity's
            // overloaded equality on objects.
            if (key == _applied && (object)pv == _appliedTo)
            {
                Turn(pv);
                return;
            }

            try
            {
                // A body change sets the model and returns before any colouring. Clearing the
                // applied player makes the next frame fail the key check, so colours and hair are
                // then applied to the fresh model.
                if (_appliedBody != _body)
                {
                    pc.SetPlayerModel(_body);
                    _appliedBody = _body;
                    _appliedTo = null;
                    return;                     // give the model its first turn before any colouring
                }

                // Maps the skin index onto the slider's 0–1 range. With seven swatches, index 6
                // gives 1 and index 0 gives 0.
                if (pc.m_skinHue != null) pc.m_skinHue.value = (float)_skin / (Skins.Length - 1);
                Vector2 tl = HairToneLevel(pc, _hc);
                if (pc.m_hairTone != null) pc.m_hairTone.value = tl.x;
                if (pc.m_hairLevel != null) pc.m_hairLevel.value = tl.y;

                // On the first pass the model's current hair and beard become the selection. A
                // negative index from the game becomes 0.
                if (_hair < 0) _hair = Mathf.Max(0, (int)M_hairIdx.Invoke(pc, null));
                if (_beard < 0) _beard = Mathf.Max(0, (int)M_beardIdx.Invoke(pc, null));

                // Only the value sent to the model is clamped. _hair itself keeps the chosen
                // index.
                M_setHair.Invoke(pc, new object[] { Mathf.Clamp(_hair, 0, Mathf.Max(0, Hairs(pc).Count - 1)) });   // a different body can have fewer hairs
                // Beards are applied only for body 0. The Features step likewise lists beards only
                // for that body.
                if (_body == 0)
                    M_setBeard.Invoke(pc, new object[] { Mathf.Clamp(_beard, 0, Mathf.Max(0, Beards(pc).Count - 1)) });

                // The key is rebuilt instead of reusing key, because _hair and _beard may have
                // just been read from the model and changed.
                _applied = _body + "|" + _skin + "|" + _hc + "|" + _hair + "|" + _beard;
                _appliedTo = pv;
            }
            catch (Exception ex)
            {
                // never loop on an error
                Plugin.Log.LogWarning("Create: apply: " + (ex.InnerException ?? ex).Message);
                // Recording the attempted key with this preview player stops the same selection
                // from being retried every frame. Any later change of a value tries again.
                _applied = key;
                _appliedTo = pv;
            }
            Turn(pv);
        }

        /// <summary>
        /// Captures the player's rotation the first time it sees a given preview player. From then
        /// on it sets the rotation to that base times a yaw of _rot degrees, so repeated calls set
        /// the rotation rather than compound it.
        /// </summary>
        static void Turn(Player pl)
        {
            if (pl == null) return;
            if ((object)pl != _turnFor)
            {
                _turnFor = pl;
                _baseRot = pl.transform.rotation;
            }
            pl.transform.rotation = _baseRot * Quaternion.Euler(0f, _rot, 0f);
        }

        // the tone/level pair on the game's own sliders whose colour comes closest to the named swatch
        static Vector2 HairToneLevel(PlayerCustomizaton pc, int i)
        {
            Vector2 best;
            if (_tl.TryGetValue(i, out best)) return best;
            Color target = Raldavex.Hex(HairColors[i][1], 1f);
            float bestDist = float.MaxValue;
            for (int t = 0; t <= 20; t++)
            {
                for (int l = 0; l <= 20; l++)
                {
                    // Dividing by 20 turns the loop counters into slider values, so t = 7 means
                    // tone 0.35.
                    Color c = HairColor(pc, t / 20f, l / 20f);
                    float dist = Sq(c.r - target.r) + Sq(c.g - target.g) + Sq(c.b - target.b);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = new Vector2(t / 20f, l / 20f);
                    }
                }
            }
            _tl[i] = best;
            return best;
        }

        static float Sq(float v) { return v * v; }

        /// <summary>
        /// Mirrors the game's two hair sliders: tone blends between the two hair colours, and level
        /// scales that blend between the minimum and maximum level. Multiplying a Color by a float
        /// scales alpha too, so alpha is reset to 1.
        /// </summary>
        static Color HairColor(PlayerCustomizaton pc, float tone, float level)
        {
            Color c = Color.Lerp(pc.m_hairColor0, pc.m_hairColor1, tone) * Mathf.Lerp(pc.m_hairMinLevel, pc.m_hairMaxLevel, level);
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// With a component, blends the game's two skin colours at index / (count - 1), the same
        /// value AfterUpdate writes to the skin slider. This makes the swatch match the real tone.
        /// Without a component it uses the hex from Skins.
        /// </summary>
        static Color SkinColor(PlayerCustomizaton pc, int i)
        {
            if (pc == null) return Raldavex.Hex(Skins[i][1], 1f);
            Color c = Color.Lerp(pc.m_skinColor0, pc.m_skinColor1, (float)i / (Skins.Length - 1));
            c.a = 1f;
            return c;
        }

        // swaps in a camera marker that frames the preview player inside the preview rect
        internal static void BeforeCamera(FejdStartup f)
        {
            if (!Active || !_previewOn) return;
            try
            {
                Transform real = F_marker.GetValue(f) as Transform;
                // Returns when the field already holds the substitute marker, so the substitute is
                // never recorded as the real one.
                if (real == null || real == _marker) return;
                GameObject camObj = F_camera.GetValue(f) as GameObject;
                Camera cam = camObj != null ? camObj.GetComponent<Camera>() : null;
                Player pv = Preview;
                if (cam == null || pv == null) return;

                if (_marker == null)
                {
                    _marker = new GameObject("VO_CreatorCamera").transform;
                    UnityEngine.Object.DontDestroyOnLoad(_marker.gameObject);
                }
                // The face view aims at 1.62 m above the feet and fits 0.55 m of height. The full
                // view aims at 0.95 m and fits 2.15 m.
                float lookHeight = _face ? 1.62f : 0.95f;
                float span = _face ? 0.55f : 2.15f;
                Vector3 target = pv.transform.position + Vector3.up * lookHeight;
                Vector3 local = real.InverseTransformPoint(target);
                // Pinhole focal length in pixels from the vertical field of view. For a 1080 px
                // screen and a 60° field of view: 540 / tan 30° ≈ 935 px.
                float focal = Screen.height * 0.5f / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                // The distance at which span metres fill 82% of the preview height is dist = focal
                // × span / pixels. For example, 935 × 2.15 / (600 × 0.82 = 492) ≈ 4.09 m. The 60
                // px floor caps the distance for tiny rects, and 0.4 m is the nearest the camera
                // goes.
                float dist = Mathf.Max(0.4f, focal * span / Mathf.Max(60f, _previewPx.height * 0.82f));
                // Offset of the preview centre from the screen centre in pixels. Y is flipped
                // because GUI y grows downward while screen y grows upward.
                float offX = _previewPx.center.x - Screen.width / 2f;
                float offY = Screen.height - _previewPx.center.y - Screen.height / 2f;
                // In the marker's local frame, the camera moves opposite to the pixel offset by
                // offset × dist / focal metres, so the target projects at the preview centre
                // rather than the screen centre. It then backs off by dist along local -z.
                Vector3 pos = new Vector3(local.x - offX * dist / focal, local.y - offY * dist / focal, local.z - dist);
                _marker.position = real.TransformPoint(pos);
                _marker.rotation = real.rotation;
                _realMarker = real;
                // From here until AfterCamera, the stock camera code reads the substitute marker.
                // Any exception in the block leaves the stock marker in place.
                F_marker.SetValue(f, _marker);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores the stock marker captured by BeforeCamera. _realMarker is cleared even if the
        /// restore throws, so a restore is never attempted twice.
        /// </summary>
        internal static void AfterCamera(FejdStartup f)
        {
            if (_realMarker != null)
            {
                try { F_marker.SetValue(f, _realMarker); }
                catch { }
                _realMarker = null;
            }
        }

        /// <summary>
        /// Records what InGame needs once the world has loaded. The origin index is clamped, so any
        /// int picks a valid origin: 9 gives the last origin and -1 gives the first.
        /// </summary>
        internal static void Created(string profile, int origin, string world, bool isNew)
        {
            _pendingProfile = profile;
            _pendingSkill = Origins[Mathf.Clamp(origin, 0, Origins.Length - 1)].Skill;
            _arrWorld = world;
            _arrNew = isNew;
        }

        /// <summary>
        /// Once the newly created character is in the world: grants the origin's head start and shows
        /// the arrival banner. Nothing when nothing is pending.
        /// </summary>
        internal static void InGame()
        {
            // With nothing pending this returns at once, so it can be called freely.
            if (_pendingProfile == null) return;
            Player pl = Player.m_localPlayer;
            // Waits without clearing while the local player or the game isn't ready, so repeated
            // calls keep trying until the character has spawned.
            if (pl == null || Game.instance == null) return;

            PlayerProfile prof = Game.instance.GetPlayerProfile();
            // If the loaded profile's name differs, ignoring case, the pending bonus is dropped
            // rather than applied to another character.
            if (prof == null || !string.Equals(prof.GetName(), _pendingProfile, StringComparison.OrdinalIgnoreCase))
            { _pendingProfile = null; return; }

            Progression.ApplyOrigin(pl, _pendingSkill, OriginLevel);
            RaldavexHud.ShowArrival(_arrNew ? "Day 1 · A new world" : "Returning", _arrWorld ?? "",
                pl.GetPlayerName() + " wakes in the Meadows");
            Plugin.Log.LogInfo("Create: " + pl.GetPlayerName() + " starts with " + _pendingSkill + " " + OriginLevel + ".");
            // Cleared after applying, so the bonus is granted once.
            _pendingProfile = null;
        }

        // ---- validation ----
        static string NameError()
        {
            // Validates the trimmed name in order: empty, shorter than 3 characters, anything
            // other than letters and spaces, or a case-insensitive match with an existing profile
            // name. For example, " Ivar " becomes "Ivar" and passes unless a profile "ivar"
            // exists. Null means the name is valid.
            string n = (_name ?? "").Trim();
            if (n.Length == 0) return "Name your character.";
            if (n.Length < 3) return "At least 3 letters.";
            if (!n.All(c => char.IsLetter(c) || c == ' ')) return "Letters and spaces only.";
            if (RaldavexMain.ProfileNames().Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
                return "You already have a character with that name.";
            return null;
        }

        /// <summary>
        /// Only steps 0 and 3 can fail. For an existing world at least one world must exist; for a
        /// new world RaldavexMain reports any error.
        /// </summary>
        static string StepError(int s)
        {
            if (s == 0) return NameError();
            if (s == 3)
            {
                if (!_worldNew) return RaldavexMain.WorldNames().Count > 0 ? null : "No worlds yet — make a new one.";
                return RaldavexMain.NewWorldError();
            }
            return null;
        }

        // ---- actions ----
        static void Go(int s)
        {
            // Jumps only to steps already reached, as tab clicks and the review's Edit buttons do.
            // It does nothing for the current step.
            if (s > _maxStep || s == _step) return;
            _step = s;
            _scroll = Vector2.zero;
            OnStep();
        }

        static void OnStep()
        {
            // Drops keyboard focus so a text field from the previous step stops taking input.
            // World options are prepared once per Open, the first time step 3 is reached, because
            // Open resets the flag.
            GUI.FocusControl(null);
            if (_step == 3 && !_worldPrepared)
            {
                RaldavexMain.PrepareWorldOptions();
                _worldPrepared = true;
            }
        }

        static void NextStep()
        {
            // Blocked while the current step has an error. From the last step it calls Begin
            // instead of advancing. _maxStep only grows, so tabs can later jump forward again.
            if (StepError(_step) != null) return;
            if (_step < Steps.Length - 1) { _step++; _maxStep = Mathf.Max(_maxStep, _step); _scroll = Vector2.zero; OnStep(); }
            else Begin();
        }

        static void Back()
        {
            // Going back from the first step leaves the flow entirely.
            if (_step == 0) { Exit(); return; }
            _step--; _scroll = Vector2.zero; OnStep();
        }

        static void Begin()
        {
            // Steps 0 to 3 are checked again because tabs allow skipping around. The first failing
            // step becomes current, so the footer then shows its error.
            for (int s = 0; s < 4; s++)
            {
                if (StepError(s) != null) { _step = s; return; }
            }
            List<string> worlds = RaldavexMain.WorldNames();
            // The existing-world index is clamped; for example, index 5 with three worlds picks
            // the third world.
            string world = _worldNew ? RaldavexMain.NewWorldName : worlds.Count > 0 ? worlds[Mathf.Clamp(_worldIdx, 0, worlds.Count - 1)] : "";
            RaldavexMain.BeginJourney(_name.Trim(), _origin, _worldNew, world);
        }

        /// <summary>
        /// Fills in a name only when the field is empty, and picks a random body, skin, hair colour
        /// and origin. Hair and beard indices are drawn over the current component's lists. With an
        /// empty or missing list, Max(1, …) keeps the bound at 1, so index 0 is chosen.
        /// </summary>
        static void Randomize()
        {
            System.Random rng = new System.Random();
            string[] names = { "Astrid", "Bjorn", "Eira", "Gunnar", "Hilda", "Ivar", "Freya", "Leif", "Solveig", "Torvald" };
            if (string.IsNullOrEmpty(_name.Trim())) _name = names[rng.Next(names.Length)];
            _body = rng.Next(2);
            _skin = rng.Next(Skins.Length);
            _hc = rng.Next(HairColors.Length);
            _origin = rng.Next(Origins.Length);
            PlayerCustomizaton pc = PC;
            _hair = rng.Next(Mathf.Max(1, Hairs(pc).Count));
            _beard = rng.Next(Mathf.Max(1, Beards(pc).Count));
        }

        // ---- drawing ----
        public static void Draw()
        {
            // Called for every GUI event. Input is handled first, and the layout is computed the
            // same way on every event so clicks land on the rects drawn at repaint.
            float w = Raldavex.W2;
            float h = Raldavex.H2;
            Event ev = Event.current;
            // The pad's back button is read only on Repaint, which runs once per frame, rather
            // than on every event.
            if (ev.type == EventType.Repaint && RaldavexPad.Back()) { Exit(); return; }
            if (ev.type == EventType.KeyDown)
            {
                if (ev.keyCode == KeyCode.Escape)
                {
                    ev.Use();
                    GUI.FocusControl(null);
                    Exit();
                    return;
                }
                // Enter acts like the primary button, including Begin on the last step.
                if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                {
                    ev.Use();
                    NextStep();
                }
            }

            // Padding is 3% of width clamped to 16–44 px, and the gap is 2% of height clamped to
            // 10–18 px.
            float pad = Mathf.Clamp(w * 0.03f, 16f, 44f);
            float gap = Mathf.Clamp(h * 0.02f, 10f, 18f);
            float x = pad;
            float width = w - 2f * pad;
            float y = pad;
            float barH = 32f;
            float footH = 40f;
            // The body area starts below the top bar, a gap, the 2 px progress line and another
            // gap, and ends above the footer and its gap.
            Rect body = new Rect(x, y + barH + gap + 2f + gap, width, h - pad - footH - gap - (y + barH + gap + 2f + gap));
            // The preview appears only on the first two steps and when the width is at least 820.
            // It takes 36% of the body width clamped to 220–520 px, so a body 1000 px wide gives a
            // 360 px preview, and 44 px below it are left for the view toggle.
            _previewOn = w >= 820f && _step < 2;
            Rect preview = default(Rect);
            Rect content = body;
            if (_previewOn)
            {
                float pw = Mathf.Clamp(body.width * 0.36f, 220f, 520f);
                preview = new Rect(body.x, body.y, pw, body.height - 44f);
                content = new Rect(body.x + pw + pad, body.y, body.width - pw - pad, body.height);
                _previewPx = Raldavex.P(preview);
            }

            if (ev.type == EventType.Repaint)
            {
                if (_previewOn)
                {
                    // everything but the preview window is covered, so the live scene shows only there
                    Color bg = Raldavex.Bg;
                    Raldavex.Fill(new Rect(0f, 0f, w, preview.y), bg, 0f);
                    Raldavex.Fill(new Rect(0f, preview.yMax, w, h - preview.yMax), bg, 0f);
                    Raldavex.Fill(new Rect(0f, preview.y, preview.x, preview.height), bg, 0f);
                    Raldavex.Fill(new Rect(preview.xMax, preview.y, w - preview.xMax, preview.height), bg, 0f);
                }
                else
                {
                    // Without a preview, a full backdrop plus a 60% scrim hides the live scene.
                    Raldavex.Backdrop(1f);
                    Raldavex.Fill(new Rect(0f, 0f, w, h), Raldavex.A(Raldavex.Scrim, 0.6f), 0f);
                }
            }

            TopBar(new Rect(x, y, width, barH));
            y += barH + gap;
            Raldavex.Fill(new Rect(x, y, width, 2f), Raldavex.N900, 1f);
            // The progress line fills (step + 1) / 5 of the width: step 0 fills 20% and step 4
            // fills all of it.
            Raldavex.Fill(new Rect(x, y, width * (_step + 1) / 5f, 2f), Raldavex.Accent, 1f);
            if (_previewOn) PreviewFrame(preview);

            switch (_step)
            {
                case 0: Identity(content); break;
                case 1: Features(content); break;
                case 2: OriginStep(content); break;
                case 3: World(content); break;
                case 4: Review(content); break;
            }
            Footer(new Rect(x, h - pad - footH, width, footH));
        }

        /// <summary>
        /// Lays out left to right: the title, a divider, then five tabs each sized to its label.
        /// Past steps show a check, the current step is filled, and reached steps highlight on
        /// hover. Exit is right-aligned, with Randomize to its left on the first two steps.
        /// </summary>
        static void TopBar(Rect r)
        {
            float x = r.x;
            Raldavex.Label(new Rect(x, r.y, 120f, r.height), "V A L H E I M", 13f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false, false);
            x += Raldavex.Measure("V A L H E I M", 13f, W.Medium, false).x + 18f;
            Raldavex.Fill(new Rect(x, r.y + 8f, 1f, 16f), Raldavex.N700, 0f);
            x += 18f;

            for (int i = 0; i < Steps.Length; i++)
            {
                bool done = i < _step;
                bool current = i == _step;
                bool reached = i <= _maxStep;
                float textW = Raldavex.Measure(Steps[i], 13f, W.Medium, false).x;
                Rect tab = new Rect(x, r.y, 36f + textW + 10f, r.height);
                if (current) Raldavex.Fill(tab, Raldavex.A900, 8f);
                else if (reached && Raldavex.Hover(tab)) Raldavex.Fill(tab, Raldavex.A(Raldavex.Text, 0.05f), 8f);

                Rect dot = new Rect(tab.x + 6f, r.y + (r.height - 22f) / 2f, 22f, 22f);
                if (done)
                {
                    Raldavex.Fill(dot, Raldavex.Accent, 11f);
                    Raldavex.Icon(dot, "ph-check", 12f, Raldavex.Bg);
                }
                else
                {
                    Raldavex.Ring(dot, current ? Raldavex.Accent : Raldavex.N700, 11f, 1f);
                    Raldavex.Label(dot, (i + 1).ToString(), 11f, current ? Raldavex.Accent : Raldavex.N500, W.SemiBold, TextAnchor.MiddleCenter, false, false);
                }
                Raldavex.Label(new Rect(dot.xMax + 8f, r.y, textW + 4f, r.height), Steps[i], 13f, current ? Raldavex.Text : reached ? Raldavex.N300 : Raldavex.N600, W.Medium, TextAnchor.MiddleLeft, false, false);
                // A tab is clickable only when its step has been reached and is not current.
                if (reached && !current && Raldavex.Click(tab)) Go(i);

                x = tab.xMax + 6f;
                if (i < Steps.Length - 1)
                {
                    // The connector after a tab turns to the accent colour once the step before it
                    // is done.
                    Raldavex.Fill(new Rect(x, r.y + r.height / 2f, 18f, 1f), i < _step ? Raldavex.Accent : Raldavex.N800, 0f);
                    x += 24f;
                }
            }

            float right = r.xMax;
            float exitW = Raldavex.ButtonWidth("Exit", "ph-x", Btn.Ghost, 14f) + 8f;
            if (Raldavex.Button(new Rect(right - exitW, r.y, exitW, r.height), "Exit", Btn.Ghost, "ph-x", false, null, 14f, 8f))
            {
                Exit();
                return;
            }
            right -= exitW + 4f;
            if (_step < 2)
            {
                float randW = Raldavex.ButtonWidth("Randomize", "ph-shuffle", Btn.Ghost, 14f) + 8f;
                // The Randomize button is skipped when it would overlap the tabs.
                if (right - randW > x && Raldavex.Button(new Rect(right - randW, r.y, randW, r.height), "Randomize", Btn.Ghost, "ph-shuffle", false, null, 14f, 8f))
                    Randomize();
            }
        }

        /// <summary>
        /// Draws the frame outline and a legend of the current skin and hair colours, computed the
        /// same way they are applied to the model. It also draws rotate buttons in 45° steps and
        /// the Full/Face toggle below the frame, whose value BeforeCamera reads.
        /// </summary>
        static void PreviewFrame(Rect r)
        {
            Raldavex.Ring(r, Raldavex.N700, 14f, 1f);
            PlayerCustomizaton pc = PC;

            Rect legend = new Rect(r.x + 12f, r.y + 12f, 140f, 18f);
            Raldavex.Fill(new Rect(legend.x, legend.y + 2f, 14f, 14f), SkinColor(pc, _skin), 7f);
            Raldavex.Ring(new Rect(legend.x, legend.y + 2f, 14f, 14f), Raldavex.A(Raldavex.Text, 0.2f), 7f, 1f);
            SL(new Rect(legend.x + 22f, legend.y, 120f, 18f), "Skin", 12f, Raldavex.N300);
            // Uses the same tone and level pair as the applied sliders, so the legend dot matches
            // the model.
            Color hair = pc != null ? HairColor(pc, HairToneLevel(pc, _hc).x, HairToneLevel(pc, _hc).y) : Raldavex.Hex(HairColors[_hc][1], 1f);
            Raldavex.Fill(new Rect(legend.x, legend.y + 26f, 14f, 14f), hair, 7f);
            Raldavex.Ring(new Rect(legend.x, legend.y + 26f, 14f, 14f), Raldavex.A(Raldavex.Text, 0.2f), 7f, 1f);
            SL(new Rect(legend.x + 22f, legend.y + 24f, 140f, 18f), HairColors[_hc][0] + " hair", 12f, Raldavex.N300);

            Rect bar = new Rect(r.center.x - 60f, r.yMax - 12f - 36f, 120f, 36f);
            Raldavex.Fill(bar, Raldavex.A(Raldavex.Bg, 0.8f), 8f);
            Raldavex.Ring(bar, Raldavex.N800, 8f, 1f);
            if (Raldavex.IconButton(new Rect(bar.x + 4f, bar.y + 4f, 28f, 28f), "ph-arrow-counter-clockwise", false, "Rotate left", null, 16f))
                _rot = (_rot + 315) % 360;
            Raldavex.Label(new Rect(bar.x + 32f, bar.y, 56f, 36f), _rot + "°", 12f, Raldavex.N400, W.Regular, TextAnchor.MiddleCenter, false, false);
            if (Raldavex.IconButton(new Rect(bar.xMax - 32f, bar.y + 4f, 28f, 28f), "ph-arrow-clockwise", false, "Rotate right", null, 16f))
                _rot = (_rot + 45) % 360;

            string[] views = { "Full", "Face" };
            float segW = views.Sum(v => Raldavex.Measure(v, 13f, W.Regular, false).x + 24f);
            // Only a non-negative result changes the view.
            int picked = Raldavex.Seg(r.center.x - segW / 2f, r.yMax + 10f, views, _face ? 1 : 0, null, 32f, false);
            if (picked >= 0) _face = picked == 1;
        }

        /// <summary>
        /// Draws a "Step n of 5" kicker, a title sized by the smaller of 3.4% of width and 5.4% of
        /// height clamped to 24–44, and a wrapped description at most 560 px wide. It returns the
        /// height used, which callers add to r.y.
        /// </summary>
        static float Heading(Rect r, int n, string title, string text)
        {
            float y = r.y;
            Raldavex.Label(new Rect(r.x, y, r.width, 16f), Raldavex.Kicker("Step " + n + " of 5"), 12f, Raldavex.A300, W.Regular, TextAnchor.MiddleLeft, false, false);
            y += 22f;
            float size = Mathf.Clamp(Mathf.Min(Raldavex.W2 * 0.034f, Raldavex.H2 * 0.054f), 24f, 44f);
            Raldavex.Label(new Rect(r.x, y, r.width, size * 1.2f), title, size, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false, false);
            y += size * 1.2f + 4f;
            float textH = Raldavex.WrapHeight(text, 15f, Mathf.Min(r.width, 560f), W.Regular, 1.5f);
            Raldavex.Label(new Rect(r.x, y, Mathf.Min(r.width, 560f), textH), text, 15f, Raldavex.N400, W.Regular, TextAnchor.UpperLeft, true, false);
            return y + textH + Mathf.Clamp(Raldavex.H2 * 0.024f, 12f, 22f) - r.y;
        }

        /// <summary>
        /// The name field takes at most 15 characters. Everything except letters and spaces is
        /// removed from the typed text on every event. The two body cards set _body, and
        /// AfterUpdate applies it.
        /// </summary>
        static void Identity(Rect r)
        {
            float y = r.y + Heading(r, 1, "Who are you?", "Every saga starts with a name. Choose yours, and the body you’ll carry into the tenth world.");
            float width = Mathf.Min(520f, r.width);
            // The counter shows the untrimmed length, including spaces.
            Raldavex.FieldLabel(new Rect(r.x, y, width, 18f), "Name · " + (_name ?? "").Length + "/15");
            y += 22f;
            string typed = Raldavex.Field(new Rect(r.x, y, width, 46f), "vo_cc_name", _name, 15, "e.g. Sigrid", false, false, false, false) ?? "";
            _name = new string(typed.Where(ch => char.IsLetter(ch) || ch == ' ').ToArray());
            y += 66f;

            Raldavex.Label(new Rect(r.x, y, width, 16f), "Body", 12f, Raldavex.N400, W.Regular, TextAnchor.MiddleLeft, false, false);
            y += 22f;
            float cardW = (width - 10f) / 2f;
            float cardH = Mathf.Clamp(Raldavex.H2 * 0.16f, 90f, 150f);
            for (int i = 0; i < 2; i++)
            {
                Rect card = new Rect(r.x + i * (cardW + 10f), y, cardW, cardH);
                bool sel = _body == i;
                Raldavex.Fill(card, Raldavex.Surface, 14f);
                if (sel)
                {
                    RaldavexInventory.Glow(card, 0.18f, 8f);
                    Raldavex.Ring(card, Raldavex.Accent, 14f, 1f);
                }
                else Raldavex.Ring(card, Raldavex.N800, 14f, 1f);

                Color col = sel ? Raldavex.Accent : Raldavex.N400;
                Raldavex.Icon(new Rect(card.x, card.y + cardH * 0.15f, cardW, cardH * 0.5f), i == 0 ? "ph-person" : "ph-person-simple", Mathf.Clamp(cardH * 0.38f, 28f, 56f), col);
                Raldavex.Label(new Rect(card.x, card.y + cardH * 0.68f, cardW, 22f), "Body " + (i + 1), 15f, col, W.Medium, TextAnchor.MiddleCenter, false, false);
                if (Raldavex.Click(card)) _body = i;
            }
        }

        /// <summary>
        /// Draws a row of 26 px circles spaced 34 px apart, with a ring around the selected one.
        /// The callbacks supply each colour and tooltip, and a click passes the index to pick.
        /// </summary>
        static void Swatches(float x, float y, int count, Func<int, Color> color, Func<int, string> name, int sel, Action<int> pick)
        {
            for (int i = 0; i < count; i++)
            {
                Rect sw = new Rect(x + i * 34, y, 26f, 26f);
                if (i == sel) Raldavex.Ring(new Rect(sw.x - 4f, sw.y - 4f, 34f, 34f), Raldavex.Accent, 17f, 2f);
                Raldavex.Fill(sw, color(i), 13f);
                Raldavex.Ring(sw, Raldavex.A(Raldavex.Text, 0.15f), 13f, 1f);
                Raldavex.Tip(sw, name(i));
                if (Raldavex.Click(sw)) pick(i);
            }
        }

        /// <summary>
        /// Wraps 44 px tiles on a 50 px grid with columns = floor((width + 6) / 50), so 400 px
        /// gives 8 columns. The label adds the selected item's localized name when the index is in
        /// range. A tile without an icon shows its 1-based number.
        /// </summary>
        static float Tiles(Rect r, float y, string label, List<ItemDrop> items, int sel, Action<int> pick)
        {
            string selName = sel >= 0 && sel < items.Count ? RaldavexInventory.Loc(items[sel].m_itemData.m_shared.m_name) : "";
            Raldavex.FieldLabel(new Rect(r.x, y, r.width, 18f), label + (selName.Length > 0 ? " · " + selName : ""));
            y += 22f;
            int cols = Mathf.Max(1, Mathf.FloorToInt((r.width + 6f) / 50f));
            for (int i = 0; i < items.Count; i++)
            {
                Rect tile = new Rect(r.x + i % cols * 50f, y + i / cols * 50f, 44f, 44f);
                bool on = i == sel;
                Raldavex.Fill(tile, on ? Raldavex.A900 : Raldavex.A(Raldavex.N900, 0.6f), 8f);
                Raldavex.Ring(tile, on ? Raldavex.Accent : Raldavex.Hover(tile) ? Raldavex.N600 : Raldavex.N800, 8f, 1f);
                Sprite icon = items[i] != null ? items[i].m_itemData.GetIcon() : null;
                if (icon != null) Raldavex.Sprite(new Rect(tile.x + 8f, tile.y + 8f, 28f, 28f), icon, 1f);
                else Raldavex.Label(tile, (i + 1).ToString(), 12f, on ? Raldavex.Accent : Raldavex.N400, W.Medium, TextAnchor.MiddleCenter, false, false);
                Raldavex.Tip(tile, items[i] != null ? RaldavexInventory.Loc(items[i].m_itemData.m_shared.m_name) : null);
                if (Raldavex.Click(tile)) pick(i);
            }
            // Returns the y below the last row plus 10 px. For example, 17 items in 8 columns take
            // 3 rows, which is 150 px.
            return y + Mathf.CeilToInt((float)items.Count / cols) * 50f + 10f;
        }

        /// <summary>
        /// Computes the scroll content height before drawing, using the same column rule as Tiles
        /// on the width less 8 px. A fixed 130 px covers the labels and swatch rows, and the beard
        /// block is counted only for body 0.
        /// </summary>
        static void Features(Rect r)
        {
            float top = r.y + Heading(r, 2, "Your look", "Skin, hair and beard. You can change any of it later at a mirror.");
            Rect view = new Rect(r.x, top, r.width, r.yMax - top);
            PlayerCustomizaton pc = PC;
            List<ItemDrop> hairs = Hairs(pc);
            List<ItemDrop> beards = Beards(pc);
            int cols = Mathf.Max(1, Mathf.FloorToInt((r.width - 8f + 6f) / 50f));
            float contentH = 130f + Mathf.CeilToInt((float)hairs.Count / cols) * 50f + 10f
                + (_body == 0 ? 40f + Mathf.CeilToInt((float)beards.Count / cols) * 50f + 10f : 0f);
            _scroll = Raldavex.BeginScroll(view, _scroll, contentH);

            float y = 0f;
            float width = view.width - 8f;
            Raldavex.FieldLabel(new Rect(0f, y, 260f, 18f), "Skin tone");
            Raldavex.FieldLabel(new Rect(Mathf.Min(290f, width * 0.5f), y, 260f, 18f), "Hair color");
            y += 22f;
            Swatches(4f, y + 4f, Skins.Length, i => SkinColor(pc, i), i => Skins[i][0], _skin, i => { _skin = i; });
            float hairX = Mathf.Min(290f, width * 0.5f);
            // When the hair column would start before the end of the skin row (7 × 34 + 20 = 258
            // px), the hair swatches move onto their own row.
            if (hairX < Skins.Length * 34 + 20)
            {
                y += 40f;
                hairX = 0f;
            }
            Swatches(hairX + 4f, y + 4f, HairColors.Length,
                i => pc != null ? HairColor(pc, HairToneLevel(pc, i).x, HairToneLevel(pc, i).y) : Raldavex.Hex(HairColors[i][1], 1f),
                i => HairColors[i][0], _hc, i => { _hc = i; });
            y += 50f;

            // Coordinates inside the scroll view start at 0, so the tile area begins at the left
            // edge.
            Rect area = new Rect(0f, 0f, width, 0f);
            y = Tiles(area, y, "Hair", hairs, _hair, i => { _hair = i; });
            if (_body == 0)
                y = Tiles(area, y + 6f, "Beard", beards, _beard, i => { _beard = i; });
            Raldavex.EndScroll(view, _scroll, contentH);
        }

        /// <summary>
        /// Lays out a grid of cards with columns = floor((width + 8) / 248); 760 px gives 3 columns
        /// and 2 rows. Card height splits the remaining height between rows, clamped to 76–110 px.
        /// The "Starts at" line appears only when a card is taller than 80 px.
        /// </summary>
        static void OriginStep(Rect r)
        {
            float y = r.y + Heading(r, 3, "Where do you come from?", "Your origin is a head start in one skill. Every skill still levels with use, and each skill level feeds your player level.");
            int cols = Mathf.Max(1, Mathf.FloorToInt((r.width + 8f) / 248f));
            float cardW = (r.width - (cols - 1) * 8) / cols;
            float cardH = Mathf.Clamp((r.yMax - y - 16f) / Mathf.Ceil((float)Origins.Length / cols), 76f, 110f);
            for (int i = 0; i < Origins.Length; i++)
            {
                Origin o = Origins[i];
                Rect card = new Rect(r.x + i % cols * (cardW + 8f), y + i / cols * (cardH + 8f), cardW, cardH);
                bool sel = _origin == i;
                Raldavex.Fill(card, sel ? Raldavex.A900 : Raldavex.A(Raldavex.N900, 0.6f), 8f);
                if (sel)
                {
                    RaldavexInventory.Glow(card, 0.18f, 8f);
                    Raldavex.Ring(card, Raldavex.Accent, 8f, 1f);
                }
                else Raldavex.Ring(card, Raldavex.N800, 8f, 1f);

                Raldavex.Icon(new Rect(card.x + 12f, card.y + 10f, 22f, 24f), o.Icon, 21f, Raldavex.A300);
                string skill = SkillLabel(o.Skill);
                string tag = "+" + OriginLevel + " " + skill;
                float tagW = Raldavex.TagWidth(tag, 11f);
                // The title's width leaves room for the level tag on the right.
                Raldavex.Label(new Rect(card.x + 44f, card.y + 10f, card.width - 44f - tagW - 18f, 24f), o.Name, 16f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false, false);
                Raldavex.Tag(card.xMax - 12f - tagW, card.y + 11f, tag, TagKind.Accent, null, null, null, 22f);
                Raldavex.Label(new Rect(card.x + 12f, card.y + 38f, card.width - 24f, 34f), Raldavex.ClampLines(o.Desc, 13f, card.width - 24f, 2, W.Regular), 13f, Raldavex.N400, W.Regular, TextAnchor.UpperLeft, true, false);
                string bonus = Progression.Bonus(o.Skill, OriginLevel);
                // When Progression.Bonus returns null, only the skill and level are shown.
                string starts = "Starts at " + skill + " " + OriginLevel + (bonus != null ? " · " + bonus : "");
                if (card.height > 80f)
                    Raldavex.Label(new Rect(card.x + 12f, card.yMax - 22f, card.width - 24f, 16f), starts, 12f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
                if (Raldavex.Click(card)) _origin = i;
            }
        }

        /// <summary>
        /// Localizes "$skill_" plus the lower-cased enum name. A result beginning with "[" falls
        /// back to the enum name.
        /// </summary>
        static string SkillLabel(Skills.SkillType t)
        {
            string loc = RaldavexInventory.Loc("$skill_" + t.ToString().ToLowerInvariant());
            return !loc.StartsWith("[") ? loc : t.ToString();
        }

        /// <summary>
        /// Shows a segmented toggle between a new and an existing world. For a new world it stores
        /// a name (20 characters) and a seed (10 characters) straight into RaldavexMain, and
        /// RaldavexMain draws the presets or modifiers inside a scroll view. For an existing world
        /// it lists the entries from WorldInfos in 66 px rows.
        /// </summary>
        static void World(Rect r)
        {
            float y = r.y + Heading(r, 4, "Your world", "Begin in a new world, or bring your character into one you already have.");
            string[] kinds = { "New world", "Existing world" };
            int picked = Raldavex.Seg(r.x, y, kinds, _worldNew ? 0 : 1, null, 32f, false);
            if (picked >= 0) _worldNew = picked == 0;
            y += 46f;

            if (_worldNew)
            {
                float width = Mathf.Min(520f, r.width);
                // The name field takes 60% of the remaining width: at 520 px that is 306 px for
                // the name and 204 px for the seed.
                float nameW = (width - 10f) * 0.6f, seedW = width - 10f - nameW;
                Raldavex.FieldLabel(new Rect(r.x, y, nameW, 18f), "World name");
                Raldavex.FieldLabel(new Rect(r.x + nameW + 10f, y, seedW, 18f), "Seed");
                y += 22f;
                RaldavexMain.NewWorldName = Raldavex.Field(new Rect(r.x, y, nameW, 46f), "vo_cc_world", RaldavexMain.NewWorldName, 20, "e.g. Midgard", false, false, false, false);
                RaldavexMain.NewWorldSeed = Raldavex.Field(new Rect(r.x + nameW + 10f, y, seedW, 46f), "vo_cc_seed", RaldavexMain.NewWorldSeed, 10, null, false, false, false, false);
                y += 66f;

                string[] views = { "Presets", "Modifiers" };
                int shown = Raldavex.Seg(r.x, y, views, _mods ? 1 : 0, null, 32f, false);
                if (shown >= 0) _mods = shown == 1;
                y += 46f;
                Rect view = new Rect(r.x, y, r.width, r.yMax - y);
                float ow = view.width - 8f;
                float contentH = RaldavexMain.WorldOptionsHeight(ow, _mods);
                _scroll = Raldavex.BeginScroll(view, _scroll, contentH);
                RaldavexMain.DrawWorldOptions(0f, 0f, ow, _mods);
                Raldavex.EndScroll(view, _scroll, contentH);
                return;
            }

            // {name, summary, tag} per world
            List<string[]> worlds = RaldavexMain.WorldInfos();
            if (worlds.Count == 0)
            {
                Raldavex.Label(new Rect(r.x, y, r.width, 40f), "No worlds yet.", 14f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
                return;
            }
            Rect list = new Rect(r.x, y, r.width, r.yMax - y);
            // _worldIdx indexes this list here, while Begin and Review use it on WorldNames, so
            // the two lists are relied on to share their order.
            float listH = worlds.Count * 66f;
            _scroll = Raldavex.BeginScroll(list, _scroll, listH);
            for (int i = 0; i < worlds.Count; i++)
            {
                Rect row = new Rect(0f, i * 66f, list.width - 6f, 62f);
                bool sel = i == _worldIdx;
                if (sel)
                {
                    Raldavex.Fill(row, Raldavex.A900, 8f);
                    Raldavex.Ring(row, Raldavex.Accent, 8f, 1f);
                }
                else
                {
                    Raldavex.Fill(row, Raldavex.A(Raldavex.N900, 0.6f), 8f);
                    Raldavex.Ring(row, Raldavex.Hover(row) ? Raldavex.N600 : Raldavex.N800, 8f, 1f);
                }
                Raldavex.Icon(new Rect(row.x + 14f, row.y, 24f, row.height), "ph-globe-hemisphere-west", 22f, sel ? Raldavex.Accent : Raldavex.N500);
                float tagW = Raldavex.TagWidth(worlds[i][2], 11f) + 14f;
                Raldavex.Label(new Rect(row.x + 52f, row.y + 10f, row.width - 66f - tagW, 22f), worlds[i][0], 16f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false, false);
                Raldavex.Label(new Rect(row.x + 52f, row.y + 33f, row.width - 66f - tagW, 18f), Raldavex.ClampLines(worlds[i][1], 13f, row.width - 66f - tagW, 1, W.Regular), 13f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
                Raldavex.Tag(row.xMax - tagW, row.y + 20f, worlds[i][2], TagKind.Neutral, null, null, null, 22f);
                if (Raldavex.Click(row)) _worldIdx = i;
            }
            Raldavex.EndScroll(list, _scroll, listH);
        }

        /// <summary>
        /// Shows two summary cards, side by side when the width is at least 520 and stacked
        /// otherwise. Their Edit buttons go to step 0 or step 3 through Go, which works because
        /// both steps were reached. A closing note builds one sentence from the name, origin and
        /// world.
        /// </summary>
        static void Review(Rect r)
        {
            float y = r.y + Heading(r, 5, "Ready to set out", "Check your saga before the ravens carry you down.");
            Origin o = Origins[_origin];
            List<string> worlds = RaldavexMain.WorldNames();
            string worldName = _worldNew ? (RaldavexMain.NewWorldName ?? "").Trim() + " (new)"
                : worlds.Count > 0 ? worlds[Mathf.Clamp(_worldIdx, 0, worlds.Count - 1)] : "—";
            string look = "Body " + (_body + 1) + " · " + Skins[_skin][0] + " skin · " + HairColors[_hc][0] + " hair";
            int cols = r.width >= 520f ? 2 : 1;
            float cardW = (r.width - (cols - 1) * 12) / cols;
            float cardH = 158f;
            Rect who = new Rect(r.x, y, cardW, cardH);
            Rect where = cols == 2 ? new Rect(r.x + cardW + 12f, y, cardW, cardH) : new Rect(r.x, y + cardH + 12f, cardW, cardH);

            Card(who, "Character", new[] {
                new[] { "Name", _name.Trim() },
                new[] { "Look", look },
                new[] { "Origin", o.Name + " · +" + OriginLevel + " " + SkillLabel(o.Skill) },
            }, () => Go(0));
            Card(where, "World", new[] {
                new[] { "Name", worldName },
                new[] { "Seed", _worldNew ? RaldavexMain.NewWorldSeed : "—" },
                new[] { "Rules", _worldNew ? RaldavexMain.RulesSummary() : RaldavexMain.WorldInfos().Count > _worldIdx ? RaldavexMain.WorldInfos()[_worldIdx][1] : "" },
            }, () => Go(3));

            y = Mathf.Max(who.yMax, where.yMax) + 14f;
            Rect note = new Rect(r.x, y, r.width, 54f);
            Raldavex.Fill(note, Raldavex.A900, 8f);
            Raldavex.Ring(note, Raldavex.A700, 8f, 1f);
            Raldavex.Icon(new Rect(note.x + 14f, note.y, 28f, note.height), "ph-bird", 24f, Raldavex.Accent);
            string place = _worldNew ? (RaldavexMain.NewWorldName ?? "").Trim()
                : worlds.Count > 0 ? worlds[Mathf.Clamp(_worldIdx, 0, worlds.Count - 1)] : "";
            Raldavex.Label(new Rect(note.x + 54f, note.y, note.width - 66f, note.height),
                _name.Trim() + " the " + o.Name.ToLowerInvariant() + " will wake in the Meadows of " + place + ". Odin’s raven will be waiting by the stones.",
                14f, Raldavex.N200, W.Regular, TextAnchor.MiddleLeft, true, false);
        }

        /// <summary>
        /// Draws a title kicker with an Edit button, followed by 38 px label and value rows with a
        /// rule between rows but not after the last.
        /// </summary>
        static void Card(Rect r, string title, string[][] rows, Action edit)
        {
            Raldavex.Fill(r, Raldavex.A(Raldavex.N900, 0.6f), 8f);
            float x = r.x + 16f;
            float width = r.width - 32f;
            float y = r.y + 4f;
            Raldavex.Label(new Rect(x, y, width, 30f), Raldavex.Kicker(title), 12f, Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
            float editW = Raldavex.ButtonWidth("Edit", "ph-pencil-simple", Btn.Ghost, 12f) + 6f;
            if (Raldavex.Button(new Rect(x + width - editW, y + 2f, editW, 26f), "Edit", Btn.Ghost, "ph-pencil-simple", false, null, 12f, 8f))
                edit();
            y += 30f;
            for (int i = 0; i < rows.Length; i++)
            {
                Raldavex.Label(new Rect(x, y, 90f, 38f), rows[i][0], 14f, Raldavex.N400, W.Regular, TextAnchor.MiddleLeft, false, false);
                Raldavex.Label(new Rect(x + 90f, y, width - 90f, 38f), rows[i][1], 14f, Raldavex.Text, W.Medium, TextAnchor.MiddleLeft, false, false);
                if (i < rows.Length - 1) Raldavex.Rule(x, y + 37f, width, null);
                y += 38f;
            }
        }

        /// <summary>
        /// The left text shows, in order of preference, the current step's validation error, then
        /// _err, then the step's hint. On the right come the key reminder, Back (labelled Cancel on
        /// step 0) and the primary button. NextStep also refuses to advance while StepError reports
        /// a problem.
        /// </summary>
        static void Footer(Rect r)
        {
            Raldavex.Rule(r.x, r.y - 8f, r.width, null);
            string error = StepError(_step) ?? _err;
            string[] hints = {
                "3–15 letters. Body shapes your silhouette, not your stats.",
                "Click any option — the preview updates as you go.",
                "You can train any skill later — this is a head start.",
                _worldNew ? "Seed " + RaldavexMain.NewWorldSeed + " · " + RaldavexMain.RulesSummary() : "Entering an existing world",
                "Everything looks good.",
            };
            float nextW = Raldavex.ButtonWidth(Next[_step], _step == 4 ? "ph-sword" : "ph-arrow-right", Btn.Primary, 14f) + 24f;
            string backText = _step == 0 ? "Cancel" : "Back";
            float backW = Raldavex.ButtonWidth(backText, "ph-arrow-left", Btn.Secondary, 14f) + 12f;
            string keys = "Enter · next  ·  Esc · exit";
            float keysW = Raldavex.Measure(keys, 12f, W.Regular, false).x;
            // The hint gets whatever width remains after the two buttons, the key reminder and 40
            // px of spacing.
            float hintW = r.width - nextW - backW - keysW - 40f;

            Raldavex.Label(new Rect(r.x, r.y, hintW, r.height), error ?? hints[_step], 13f, error != null ? Raldavex.Danger : Raldavex.N500, W.Regular, TextAnchor.MiddleLeft, false, false);
            Raldavex.Label(new Rect(r.xMax - nextW - backW - 24f - keysW, r.y, keysW + 2f, r.height), keys, 12f, Raldavex.N600, W.Regular, TextAnchor.MiddleLeft, false, false);
            if (Raldavex.Button(new Rect(r.xMax - nextW - 10f - backW, r.y + 2f, backW, 36f), backText, Btn.Secondary, "ph-arrow-left", false, null, 14f, 8f))
                Back();
            if (Raldavex.Button(new Rect(r.xMax - nextW, r.y, nextW, 40f), Next[_step], Btn.Primary, _step == 4 ? "ph-sword" : "ph-arrow-right", error != null, null, 14f, 8f))
                NextStep();
        }

        // label with a drop shadow, readable over the live preview
        static void SL(Rect r, string t, float size, Color c)
        {
            // The shadow is drawn first, offset by 1 px in 70% black, so the text is drawn over
            // it.
            Raldavex.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), t, size, new Color(0f, 0f, 0f, 0.7f), W.Regular, TextAnchor.MiddleLeft, false, false);
            Raldavex.Label(r, t, size, c, W.Regular, TextAnchor.MiddleLeft, false, false);
        }

        /// <summary>
        /// The footer shows _err only when the current step has no validation error. Open clears
        /// it.
        /// </summary>
        internal static void SetError(string e) { _err = e; }
    }
}
