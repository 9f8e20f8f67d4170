// Stand-in host program (plays the player at the keyboard): world actions as host lines, each through the game's own methods.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Host
{
    public partial class HostApp
    {
        static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static string P(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

        /// <summary>The nearest live object by name: a player by player name, else an instance of that prefab (a live creature before a dead one).</summary>
        GameObject Find(string name)
        {
            Player me = Player.m_localPlayer;
            Vector3 from = me != null ? me.transform.position : Vector3.zero;
            Player pl = Player.GetAllPlayers().Where(p => p != null && p != me && Is(p.GetPlayerName(), name))
                .OrderBy(p => Vector3.Distance(p.transform.position, from)).FirstOrDefault();
            if (pl != null) return pl.gameObject;
            return UnityEngine.Object.FindObjectsOfType<ZNetView>()
                .Select(nv => nv.gameObject)
                .Where(go => go != null && (me == null || go != me.gameObject) && Is(Utils.GetPrefabName(go), name))
                .OrderBy(go => go.GetComponent<Character>() != null && go.GetComponent<Character>().IsDead() ? 1 : 0)
                .ThenBy(go => Vector3.Distance(go.transform.position, from)).FirstOrDefault();
        }

        /// <summary>An item in the player's inventory by prefab name, $token or shown name.</summary>
        static ItemDrop.ItemData FindItem(Inventory inv, string name)
        {
            return inv.GetAllItems().FirstOrDefault(i => (i.m_dropPrefab != null && Is(i.m_dropPrefab.name, name)) || Is(i.m_shared.m_name, name)
                || (Localization.instance != null && Is(Localization.instance.Localize(i.m_shared.m_name), name)));
        }

        /// <summary>A blow from the local player: the equipped weapon's damage, tool tier and skill, or DAMAGE of every kind a blow can carry.</summary>
        static HitData Blow(Player me, Vector3 at, float damage)
        {
            ItemDrop.ItemData weapon = me.GetCurrentWeapon();
            var hit = new HitData();
            if (weapon != null)
            {
                hit.m_damage = weapon.GetDamage();
                hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
                hit.m_skill = weapon.m_shared.m_skillType;
            }
            if (damage > 0f) { hit.m_damage.m_slash = damage; hit.m_damage.m_chop = damage; hit.m_damage.m_pickaxe = damage; }
            Vector3 dir = at - me.transform.position; dir.y = 0f;
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : me.transform.forward;
            hit.m_point = at + Vector3.up;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(me);
            return hit;
        }

        static void Face(Player me, GameObject go)
        {
            Vector3 d = go.transform.position - me.transform.position; d.y = 0f;
            if (d.sqrMagnitude <= 0.0001f) return;
            // Turned as the mouse turns it, so the next frame's mouse look keeps the new heading.
            me.SetMouseLook(Vector2.zero);
            Vector3 f = me.GetLookDir();
            me.SetMouseLook(new Vector2((Mathf.Atan2(d.x, d.z) - Mathf.Atan2(f.x, f.z)) * Mathf.Rad2Deg, 0f));
        }

        string Describe(GameObject go)
        {
            if (go == null) return "gone";
            Character c = go.GetComponent<Character>();
            string name = c is Player p ? p.GetPlayerName() : Utils.GetPrefabName(go);
            if (c != null && c.GetLevel() > 1) name += " (" + (c.GetLevel() - 1) + (c.GetLevel() == 2 ? " star)" : " stars)");
            if (c == null) return name + " at " + P(go.transform.position);
            return name + (c.IsDead() ? " dead" : string.Format(CultureInfo.InvariantCulture, " health {0:0.#}/{1:0.#}", c.GetHealth(), c.GetMaxHealth())) + " at " + P(go.transform.position);
        }

        /// <summary>The player's look: body (model index + 1), hair and beard items, skin and hair colour.</summary>
        static string Look(Player p)
        {
            string Rgb(string field) { Vector3 c = HarmonyLib.Traverse.Create(p).Field(field).GetValue<Vector3>(); return "#" + ColorUtility.ToHtmlStringRGB(new Color(c.x, c.y, c.z)); }
            return "body " + (p.GetPlayerModel() + 1) + ", hair " + p.GetHair() + " " + Rgb("m_hairColor") + ", beard " + p.GetBeard() + ", skin " + Rgb("m_skinColor");
        }

        /// <summary>The name plate the game's EnemyHud shows over c: its text as seen (rich-text tags left out) and
        /// whether an emblem image is on it (shown with its sprite, or hidden); null when c has none.</summary>
        static string Nameplate(Character c)
        {
            if (c == null || EnemyHud.instance == null) return null;
            var huds = HarmonyLib.Traverse.Create(EnemyHud.instance).Field("m_huds").GetValue() as System.Collections.IDictionary;
            if (huds == null || !huds.Contains(c)) return null;
            var data = HarmonyLib.Traverse.Create(huds[c]);
            TMPro.TMP_Text name = data.Field("m_name").GetValue<TMPro.TMP_Text>();
            GameObject gui = data.Field("m_gui").GetValue<GameObject>();
            UnityEngine.UI.Image[] images = gui != null ? gui.GetComponentsInChildren<UnityEngine.UI.Image>() : new UnityEngine.UI.Image[0];
            UnityEngine.UI.Image emblem = images.FirstOrDefault(i => i.enabled && i.sprite != null);
            string text = System.Text.RegularExpressions.Regex.Replace(name != null ? name.text : "", "<[^>]*>", "").Replace("\n", "\\n");
            return "nameplate \"" + text + "\"" + (emblem != null ? ", emblem " + emblem.sprite.name : images.Length > 0 ? ", emblem hidden (no sprite)" : ", no emblem");
        }

        /// <summary>World actions (host lines that act in the world); false when the line is none of them.</summary>
        bool WorldLine(string[] a)
        {
            string cmd = a[0].ToLowerInvariant();
            string arg(int i) => a.Length > i ? a[i] : null;
            float num(int i, float def) => a.Length > i && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : def;
            switch (cmd)
            {
                case "save":
                    if (ZNet.instance == null) { Out("[host] no world"); return true; }
                    if (Game.instance != null) Game.instance.SavePlayerProfile(false);
                    ZNet.instance.Save(true);
                    Out("[host] saved");
                    return true;
                case "pause":
                    if (Menu.instance == null) { Out("[host] no pause menu in this scene"); return true; }
                    Menu.instance.Show();
                    Frames(1);
                    return true;
                case "logout":
                    if (Game.instance == null) { Out("[host] no world"); return true; }
                    Game.instance.Logout();
                    Frames(2);
                    return true;
                case "spawn": case "attack": case "hit": case "chop": case "mine": case "kill": case "hurt": case "die": case "pick": case "pickup":
                case "drop": case "give": case "use": case "equip": case "open": case "interact": case "place": case "remove": case "tp": case "face":
                case "skill": case "power": case "near": case "me":
                    break;
                default:
                    return false;
            }

            Player me = Player.m_localPlayer;
            if (me == null) { Out("[host] no local player"); return true; }
            Inventory inv = me.GetInventory();
            GameObject target = null;
            bool needsTarget = cmd == "attack" ? a.Length > 1 && !Is(a[1], "alt")
                : cmd is "hit" or "chop" or "mine" or "kill" or "pick" or "pickup" or "open" or "interact" or "remove" or "face";
            if (needsTarget)
            {
                if (arg(1) == null) { Out("[host] :" + cmd + " needs a name"); return true; }
                target = Find(a[1]);
                if (target == null) { Out("[host] nothing called " + a[1] + " here"); return true; }
            }

            switch (cmd)
            {
                case "spawn":
                {
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(arg(1) ?? "") : null;
                    if (prefab == null) { Out("[host] no prefab called " + arg(1)); return true; }
                    Vector3 fwd = me.transform.forward; fwd.y = 0f;
                    if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
                    Vector3 pos = me.transform.position + fwd.normalized * num(2, 3f);
                    if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                    GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                    if (a.Length > 3 && go.GetComponent<Character>() != null) go.GetComponent<Character>().SetLevel((int)num(3, 1f));
                    Frames(1);
                    Out("[host] spawned " + Describe(go));
                    break;
                }
                case "attack":
                {
                    bool secondary = Is(a[a.Length - 1], "alt");
                    if (target != null) Face(me, target);
                    if (!me.StartAttack(null, secondary)) { Out("[host] the attack didn't start"); break; }
                    for (int i = 0; i < 120 && me.InAttack(); i++) Frames(1);
                    Out("[host] attacked" + (target != null ? ": " + Describe(target) : ""));
                    break;
                }
                case "hit": case "chop": case "mine": case "kill":
                {
                    // The blow goes straight into Damage, so no attack animation plays and no
                    // stamina or weapon durability is used. In the game, a swing the player makes
                    // does all of these. The :attack line is the one that goes through
                    // StartAttack.
                    HitData hit = Blow(me, target.transform.position, cmd == "kill" ? 1e7f : num(2, 0f));
                    if (cmd == "kill") hit.m_damage.m_damage = 1e7f;
                    Character c = target.GetComponent<Character>();
                    IDestructible d = target.GetComponents<Component>().OfType<IDestructible>().FirstOrDefault();
                    if (c != null) c.Damage(hit);
                    else if (d != null) d.Damage(hit);
                    else { Out("[host] " + a[1] + " can't be hit"); break; }
                    Frames(1);
                    Out("[host] hit: " + Describe(target));
                    break;
                }
                case "hurt":
                {
                    // :hurt [ATTACKER] DAMAGE — the local player takes a blow, from the nearest creature or the player of that name.
                    Character attacker = null;
                    if (a.Length > 1 && !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    {
                        GameObject from = Find(a[1]);
                        attacker = from != null ? from.GetComponent<Character>() : null;
                        if (attacker == null) { Out("[host] nothing called " + a[1] + " here"); break; }
                    }
                    // From a creature, the blow carries its attack's damage types (DAMAGE, if given, is their total).
                    var hit = new HitData();
                    float damage = num(attacker != null ? 2 : 1, 10f);
                    ItemDrop.ItemData weapon = attacker is Humanoid h && !attacker.IsPlayer() ? h.GetCurrentWeapon() : null;
                    if (weapon != null && weapon.GetDamage().GetTotalDamage() > 0f)
                    {
                        hit.m_damage = weapon.GetDamage();
                        hit.m_damage.Modify(a.Length > 2 ? damage / hit.m_damage.GetTotalDamage() : 1f + (attacker.GetLevel() - 1) * 0.5f);
                    }
                    else hit.m_damage.m_slash = damage;
                    Vector3 dir = attacker != null ? me.transform.position - attacker.transform.position : -me.transform.forward;
                    dir.y = 0f;
                    hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : -me.transform.forward;
                    hit.m_point = me.GetCenterPoint();
                    hit.m_hitType = attacker == null ? HitData.HitType.Undefined : attacker.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
                    hit.SetAttacker(attacker);
                    me.Damage(hit);
                    Frames(1);
                    Out("[host] " + Describe(me.gameObject));
                    break;
                }
                case "die":
                {
                    var hit = new HitData();
                    hit.m_damage.m_damage = 1e7f;
                    hit.m_point = me.GetCenterPoint();
                    me.Damage(hit);
                    Frames(1);
                    Out("[host] " + Describe(me.gameObject));
                    break;
                }
                case "pick": case "pickup": case "open": case "interact":
                {
                    // The E key on the object (Shift+E with "alt", held with "hold"), as the player's Interact does it.
                    bool hold = a.Skip(2).Any(s => Is(s, "hold")), alt = a.Skip(2).Any(s => Is(s, "alt"));
                    Face(me, target);
                    me.SetHoverObject(target);
                    bool done = me.Interact(target, hold, alt);
                    Frames(1);
                    Out("[host] " + cmd + " " + Utils.GetPrefabName(target) + (done ? ": done" : ": nothing happened"));
                    break;
                }
                case "give":
                {
                    if (arg(1) == null) { Out("[host] :give ITEM [COUNT] [QUALITY]"); break; }
                    int count = (int)num(2, 1f), quality = (int)num(3, 1f), given = 0;
                    while (given < count)
                    {
                        ItemDrop.ItemData item = inv.AddItem(a[1], count - given, quality, 0, 0L, "");
                        if (item == null) break;
                        given += item.m_stack;
                    }
                    Out(given > 0 ? "[host] gave " + given + " " + a[1] : "[host] no item " + a[1] + " (or no room)");
                    break;
                }
                case "drop": case "use": case "equip":
                {
                    ItemDrop.ItemData item = arg(1) != null ? FindItem(inv, a[1]) : null;
                    if (item == null) { Out("[host] no " + arg(1) + " in the inventory"); break; }
                    bool ok = true;
                    if (cmd == "drop") ok = me.DropItem(inv, item, (int)num(2, item.m_stack));
                    else if (cmd == "use") me.UseItem(inv, item, true);
                    else ok = me.EquipItem(item);
                    Frames(1);
                    Out("[host] " + cmd + " " + a[1] + (ok ? "" : ": refused") + (cmd != "drop" ? (me.IsItemEquiped(item) ? " (equipped)" : "") : ""));
                    break;
                }
                case "place":
                {
                    // With the building tool that has the piece (Hammer, Cultivator) in hand: select the piece in its table and place it where the ghost stands (2 m ahead).
                    bool Has(PieceTable t) => t != null && t.m_pieces.Any(g => g != null && Is(g.name, arg(1) ?? ""));
                    if (!Has(me.GetBuildTool()))
                    {
                        ItemDrop.ItemData tool = inv.GetAllItems().FirstOrDefault(i => Has(i.m_shared.m_buildPieces)) ?? inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null);
                        if (tool == null) { Out("[host] no building tool in the inventory (:give Hammer)"); break; }
                        if (!me.IsItemEquiped(tool)) me.UseItem(inv, tool, false);
                        Frames(1);
                    }
                    PieceTable table = me.GetBuildTool();
                    Piece piece = table != null ? table.m_pieces.Where(g => g != null && Is(g.name, arg(1) ?? "")).Select(g => g.GetComponent<Piece>()).FirstOrDefault() : null;
                    if (piece == null) { Out("[host] no piece " + arg(1) + " in the build table"); break; }
                    me.SetSelectedPiece(piece);
                    bool ok = me.TryPlacePiece(piece);
                    Frames(1);
                    Out("[host] place " + a[1] + (ok ? ": placed" : ": not placed"));
                    break;
                }
                case "remove":
                {
                    me.SetHoverObject(target);
                    bool ok = me.RemovePiece();
                    Frames(1);
                    Out("[host] remove " + a[1] + (ok ? ": removed" : ": not removed"));
                    break;
                }
                case "tp":
                {
                    // :tp X Z | :tp X Y Z | :tp NAME (2 m from it)
                    Vector3 pos;
                    if (a.Length >= 3 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x))
                    {
                        pos = a.Length >= 4 ? new Vector3(x, num(2, 0f), num(3, 0f)) : new Vector3(x, 0f, num(2, 0f));
                        if (a.Length < 4 && ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                    }
                    else
                    {
                        GameObject to = arg(1) != null ? Find(a[1]) : null;
                        if (to == null) { Out("[host] :tp X Z, :tp X Y Z or :tp NAME"); break; }
                        Vector3 d = me.transform.position - to.transform.position; d.y = 0f;
                        pos = to.transform.position + (d.sqrMagnitude > 0.001f ? d.normalized : Vector3.back) * 2f;
                    }
                    me.TeleportTo(pos, me.transform.rotation, true);
                    Frames(1);
                    Out(me.IsTeleporting() ? "[host] travelling to " + P(pos) : "[host] at " + P(me.transform.position));
                    break;
                }
                case "face":
                    Face(me, target);
                    Out("[host] facing " + Describe(target));
                    break;
                case "skill":
                {
                    if (arg(1) == null || !Enum.TryParse(a[1], true, out Skills.SkillType skill)) { Out("[host] :skill NAME [AMOUNT] (" + string.Join(", ", Enum.GetNames(typeof(Skills.SkillType))) + ")"); break; }
                    me.RaiseSkill(skill, num(2, 1f));
                    Frames(1);
                    Out(string.Format(CultureInfo.InvariantCulture, "[host] {0} level {1:0.##}", skill, me.GetSkills().GetSkillLevel(skill)));
                    break;
                }
                case "power":
                    // The boss's stone: there the player takes its guardian power.
                    if (arg(1) == null || ObjectDB.instance.GetStatusEffect(a[1].GetStableHashCode()) == null) { Out("[host] :power NAME (a guardian power, e.g. GP_Eikthyr)"); break; }
                    // The power is set straight away. The game's boss stone gives it only after
                    // the boss trophy has been placed on the stone and the player then interacts
                    // with it.
                    me.SetGuardianPower(a[1]);
                    Out("[host] guardian power " + a[1]);
                    break;
                case "me":
                    Out("[host] " + Describe(me.gameObject) + ", " + Look(me) + ", carrying " + string.Join(", ", inv.GetAllItems().Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + " x" + i.m_stack + (me.IsItemEquiped(i) ? " (equipped)" : ""))));
                    break;
                case "near":
                {
                    float r = num(1, 20f);
                    foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<ZNetView>().Select(nv => nv.gameObject)
                        .Where(go => go != me.gameObject && Vector3.Distance(go.transform.position, me.transform.position) <= r)
                        .OrderBy(go => Vector3.Distance(go.transform.position, me.transform.position)))
                    {
                        string plate = Nameplate(go.GetComponent<Character>());
                        Out(string.Format(CultureInfo.InvariantCulture, "[host] {0:0.0} m: {1}", Vector3.Distance(go.transform.position, me.transform.position), Describe(go))
                            + (plate != null ? "; " + plate : ""));
                    }
                    break;
                }
            }
            return true;
        }
    }
}
