/*
 * Runs the right-click menu for one inventory item. Show records the item, its inventory, a use
 * callback and the mouse position. Draw runs on every GUI event and hands off to the menu list,
 * the split dialog or the give dialog, according to the current mode. A split moves part of the
 * stack into an empty slot in the same inventory. A give puts the chosen amount in a temporary
 * one-slot inventory, serialises it, and sends it over a routed RPC to the peer that owns the
 * target player. Receive, installed by Register, adds the item on that side or drops it at the
 * player's feet. All state is static, so only one menu exists at a time, and clearing the item
 * ends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.UI
{
    public static class RaldavexItemMenu
    {
        /// <summary>
        /// Distance in world units used both to filter give targets and in the labels shown to the
        /// player.
        /// </summary>
        public const float GiveRange = 10f;
        private const string R_Give = "VO_Give";
        /// <summary>
        /// Reflected lookup of the inventory's free-slot search; Split calls it with false and
        /// treats a negative x as "no slot".
        /// </summary>
        private static readonly MethodInfo M_findEmpty = AccessTools.Method(typeof(Inventory), "FindEmptySlot", null, null);
        /// <summary>
        /// Accessor for a character's m_nview field, which Send uses to find the peer that owns the
        /// target player.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> F_nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        private enum Mode { Menu, Split, Give }
        private static Mode _mode;
        private static ItemDrop.ItemData _it;
        private static Inventory _inv;
        private static Vector2 _at;
        private static int _amount;
        /// <summary>
        /// Player id of the chosen give target; 0 means nobody is selected.
        /// </summary>
        private static long _to;
        private static Action _use;
        /// <summary>
        /// Rectangle of the panel drawn this pass, used to close the menu when the user clicks
        /// outside it.
        /// </summary>
        private static Rect _box;

        public static bool Open => _it != null;
        public static void Close() { _it = null; _inv = null; }

        public static void Show(ItemDrop.ItemData it, Inventory inv, Action use)
        {
            // Clears _to so a target chosen for an earlier item isn't carried over.
            _it = it; _inv = inv; _use = use; _mode = Mode.Menu; _at = Raldavex.Mouse; _to = 0;
        }

        /// <summary>
        /// Lists other living players within GiveRange, sorted by name so the list keeps a stable
        /// order from frame to frame.
        /// </summary>
        private static List<Player> Nearby(Player me) =>
            Player.GetAllPlayers().Where(o => o != null && o != me && !o.IsDead()
                && Vector3.Distance(o.transform.position, me.transform.position) <= GiveRange).OrderBy(o => o.GetPlayerName()).ToList();

        public static void Draw(Player p)
        {
            if (_it == null) return;
            // Closes on its own once the item has left the inventory, for example after it is used
            // up or moved.
            if (_inv == null || !_inv.ContainsItem(_it)) { Close(); return; }

            Event ev = Event.current;
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) { ev.Use(); Close(); return; }
            // The gamepad back check runs only on repaint, so it is tested once per frame.
            if (ev.type == EventType.Repaint && RaldavexPad.Back()) { Close(); return; }
            Raldavex.Blocked = false;

            switch (_mode)
            {
                case Mode.Menu:  Menu(p); break;
                case Mode.Split: Amount(p, "Split stack", "Split", () => Split(p)); break;
                case Mode.Give:  Give(p); break;
            }

            // Checks _it again because the panel drawn above may already have closed the menu. An
            // outside click closes it and consumes the event.
            if (_it != null && ev.type == EventType.MouseDown && !Raldavex.P(_box).Contains(ev.mousePosition)) { ev.Use(); Close(); }
        }

        private static Rect Place(float w, float h)
        {
            // Keeps the panel inside the screen with an 8-pixel margin. With the mouse at x 1900
            // on a 1920-wide screen and a 220-wide panel, x becomes min(1904, 1692) = 1692. The
            // Max calls keep it off the left and top edges.
            float x = Mathf.Min(_at.x + 4f, Raldavex.W2 - w - 8f);
            float y = Mathf.Min(_at.y + 4f, Raldavex.H2 - h - 8f);
            _box = new Rect(Mathf.Max(8f, x), Mathf.Max(8f, y), w, h);
            Raldavex.Card(_box, 3, 8f, Raldavex.Mix(Raldavex.Surface, Raldavex.Bg, 0.6f));
            return _box;
        }

        private static bool Row(Rect r, string icon, string label, bool disabled = false, string tip = null)
        {
            // Disabled rows never highlight and never report a click, but they still show their
            // tooltip.
            bool hot = !disabled && Raldavex.Hover(r);
            if (hot) Raldavex.Fill(r, Raldavex.A(Raldavex.Accent, 0.14f), 4f);
            Color c = disabled ? Raldavex.N600 : (hot ? Raldavex.A100 : Raldavex.N200);
            Raldavex.Icon(new Rect(r.x + 10f, r.y, 18f, r.height), icon, 15f, c);
            Raldavex.Label(new Rect(r.x + 36f, r.y, r.width - 42f, r.height), label, 14f, c, W.Regular, TextAnchor.MiddleLeft);
            if (tip != null) Raldavex.Tip(r, tip);
            return !disabled && Raldavex.Click(r);
        }

        private static string UseLabel(Player p)
        {
            // Equippable items offer Equip or Unequip, and consumables offer Eat. Anything else
            // returns null, so no use row is drawn.
            if (_it.IsEquipable()) return p.IsItemEquiped(_it) ? "Unequip" : "Equip";
            if (_it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return "Eat";
            return null;
        }

        private static void Menu(Player p)
        {
            string use = UseLabel(p);
            bool split = _it.m_stack > 1;
            bool own = _inv == p.GetInventory();
            List<Player> near = own ? Nearby(p) : new List<Player>();

            // The own-inventory flag counts twice because it adds both a Give row and a Drop row.
            // A stack of 5 food in the player's pack has 4 rows, so the height is 40 + 4×34 + 8 =
            // 184.
            int rows = (use != null ? 1 : 0) + (split ? 1 : 0) + (own ? 1 : 0) + (own ? 1 : 0);
            Rect b = Place(220f, 40 + rows * 34 + 8);
            Raldavex.Label(new Rect(b.x + 12f, b.y + 8f, b.width - 24f, 24f),
                Raldavex.ClampLines(RaldavexInventory.Loc(_it.m_shared.m_name) + (_it.m_stack > 1 ? " ×" + _it.m_stack : ""), 13f, b.width - 24f, 1), 13f, Raldavex.N400, W.Medium);

            float y = b.y + 40f;
            if (use != null)
            {
                Rect r = new Rect(b.x + 4f, y, b.width - 8f, 32f);
                // The menu closes before the callback runs, so a callback that calls Show again
                // keeps its new menu.
                if (Row(r, "ph-hand-grabbing", use)) { Action go = _use; Close(); go?.Invoke(); return; }
                y += 34f;
            }
            if (split)
            {
                Rect r = new Rect(b.x + 4f, y, b.width - 8f, 32f);
                // Disabled, with a tooltip, when the inventory has no empty slot. The dialog opens
                // at half the stack, so a stack of 7 starts at 3.
                if (Row(r, "ph-arrows-split", "Split stack", !_inv.HaveEmptySlot(), _inv.HaveEmptySlot() ? null : "No free slot"))
                { _mode = Mode.Split; _amount = Mathf.Max(1, _it.m_stack / 2); }
                y += 34f;
            }
            if (own)
            {
                string none = near.Count == 0 ? "No one within " + GiveRange + " m" : null;
                Rect giveRow = new Rect(b.x + 4f, y, b.width - 8f, 32f);
                // Disabled when nobody is near or the item is a quest item. The dialog starts at
                // the whole stack and preselects the only nearby player when there is exactly one.
                if (Row(giveRow, "ph-hand-heart", "Give to…", near.Count == 0 || _it.m_shared.m_questItem, none))
                { _mode = Mode.Give; _amount = _it.m_stack; _to = near.Count == 1 ? near[0].GetPlayerID() : 0; }
                y += 34f;
                Rect dropRow = new Rect(b.x + 4f, y, b.width - 8f, 32f);
                if (Row(dropRow, "ph-arrow-line-down", "Drop", _it.m_shared.m_questItem))
                {
                    // The item is kept in a local first because Close sets _it to null.
                    ItemDrop.ItemData gone = _it; Close();
                    p.DropItem(p.GetInventory(), gone, gone.m_stack);
                }
            }
        }

        private static float AmountRow(Rect b, float y)
        {
            // A split may take at most stack − 1, so at least one item stays behind, while a give
            // may send the whole stack. With only one possible amount the slider is skipped.
            int stack = _it.m_stack, max = _mode == Mode.Split ? stack - 1 : stack;
            Rect sr = new Rect(b.x + 16f, y, b.width - 32f - 70f, 28f);
            if (max > 1) _amount = Mathf.Clamp(Mathf.RoundToInt(Raldavex.Slider(sr, _amount, 1f, max)), 1, max);
            Rect pill = new Rect(b.xMax - 16f - 60f, y, 60f, 28f);
            Raldavex.Fill(pill, Raldavex.A(Raldavex.Bg, .7f), 14f); Raldavex.Ring(pill, Raldavex.A(Raldavex.N700, .6f), 14f);
            Raldavex.Label(pill, _amount + " / " + stack, 12f, Raldavex.Text, W.SemiBold, TextAnchor.MiddleCenter);
            y += 36f;

            // Preset buttons are filtered to the allowed range and have duplicates removed.
            // Splitting a stack of 10 gives presets 1, 2, 5 and 9, giving a stack of 10 gives 1,
            // 2, 5 and 10, and splitting a stack of 2 leaves only 1.
            int[] vals = new int[] { 1, Mathf.Max(1, stack / 4), Mathf.Max(1, stack / 2), max }.Where(v => v >= 1 && v <= max).Distinct().ToArray();
            // The width left after 6-pixel gaps is shared equally among the buttons.
            float bw = (b.width - 32f - (vals.Length - 1) * 6) / vals.Length;
            for (int i = 0; i < vals.Length; i++)
            {
                Rect br = new Rect(b.x + 16f + i * (bw + 6f), y, bw, 26f);
                // A value equal to the stack is labelled "All" and one equal to half the stack is
                // labelled "Half", so giving a stack of 2 shows "Half" and "All".
                string lab = vals[i] == stack ? "All" : vals[i] == stack / 2 ? "Half" : vals[i].ToString();
                if (Raldavex.Button(br, lab, _amount == vals[i] ? Btn.Primary : Btn.Soft, null, false, null, 12f, 13f)) _amount = vals[i];
            }
            return y + 34f;
        }

        private static void Amount(Player p, string title, string verb, Action go)
        {
            Rect b = Place(300f, 168f);
            Raldavex.Label(new Rect(b.x + 16f, b.y + 10f, b.width - 32f, 24f), title, 15f, Raldavex.Text, W.Medium);
            Raldavex.Label(new Rect(b.x + 16f, b.y + 30f, b.width - 32f, 18f), RaldavexInventory.Loc(_it.m_shared.m_name), 12f, Raldavex.N400, W.Regular);
            float y = AmountRow(b, b.y + 56f);
            // Because && binds tighter than ||, the button is always enabled outside split mode,
            // and in split mode only while the amount lies between 1 and stack − 1.
            Buttons(b, y, verb, _amount >= 1 && _amount < _it.m_stack || _mode != Mode.Split, go);
        }

        private static void Buttons(Rect b, float y, string verb, bool ok, Action go)
        {
            float w = (b.width - 32f - 8f) / 2f;
            // Back returns to the item list and stops there, so the action button isn't handled in
            // the same event.
            if (Raldavex.Button(new Rect(b.x + 16f, y, w, 32f), "Back", Btn.Ghost, null, false, null, 13f, 8f)) { _mode = Mode.Menu; return; }
            if (Raldavex.Button(new Rect(b.x + 16f + w + 8f, y, w, 32f), verb, Btn.Primary, null, !ok, null, 13f, 8f)) go();
        }

        private static void Give(Player p)
        {
            List<Player> near = Nearby(p);
            // Forgets the selected target once that player leaves range or dies.
            if (_to != 0 && !near.Any(o => o.GetPlayerID() == _to)) _to = 0;

            // Reserves at least one row, so there is space for the "no one" message.
            float listH = Mathf.Max(1, near.Count) * 38;
            Rect b = Place(300f, 56f + listH + 8f + 70f + 44f);
            Raldavex.Label(new Rect(b.x + 16f, b.y + 10f, b.width - 32f, 24f), "Give " + RaldavexInventory.Loc(_it.m_shared.m_name), 15f, Raldavex.Text, W.Medium);
            Raldavex.Label(new Rect(b.x + 16f, b.y + 30f, b.width - 32f, 18f), "Players within " + GiveRange + " m", 12f, Raldavex.N400, W.Regular);

            float y = b.y + 56f;
            if (near.Count == 0)
            {
                Raldavex.Label(new Rect(b.x + 16f, y, b.width - 32f, 34f), "No one is close enough.", 13f, Raldavex.N500, W.Regular);
                y += 38f;
            }
            foreach (Player o in near)
            {
                Rect r = new Rect(b.x + 8f, y, b.width - 16f, 34f);
                bool me = o.GetPlayerID() == _to;
                if (me) { Raldavex.Fill(r, Raldavex.A900, 4f); Raldavex.Ring(r, Raldavex.A700, 4f); }
                else if (Raldavex.Hover(r)) Raldavex.Fill(r, Raldavex.N900, 4f);
                Raldavex.Icon(new Rect(r.x + 10f, r.y, 18f, r.height), me ? "ph-check-circle" : "ph-user", 15f, me ? Raldavex.Accent : Raldavex.N400);
                Raldavex.Label(new Rect(r.x + 36f, r.y, r.width - 100f, r.height), o.GetPlayerName(), 14f, me ? Raldavex.A100 : Raldavex.N200, W.Medium);
                Raldavex.Label(new Rect(r.x, r.y, r.width - 10f, r.height),
                    Mathf.RoundToInt(Vector3.Distance(o.transform.position, p.transform.position)) + " m", 12f, Raldavex.N500, W.Regular, TextAnchor.MiddleRight);
                if (Raldavex.Click(r)) _to = o.GetPlayerID();
                y += 38f;
            }
            y += 4f;
            // The amount picker appears only for stacks; a single item is given whole.
            if (_it.m_stack > 1) y = AmountRow(b, y);
            else y += 4f;

            Player target = near.FirstOrDefault(o => o.GetPlayerID() == _to);
            // Enabled only while the selected player is still in range; the action uses the target
            // found in this pass.
            Buttons(b, y, "Give", target != null, () => Send(p, target));
        }

        private static void Split(Player p)
        {
            // Clamps again because the stack may have changed since the slider was last moved.
            int n = Mathf.Clamp(_amount, 1, _it.m_stack - 1);
            Vector2i free = (Vector2i)M_findEmpty.Invoke(_inv, new object[] { false });
            if (free.x < 0) { p.Message(MessageHud.MessageType.Center, "No free slot"); return; }
            // Moves n items from the stack into the empty slot inside the same inventory.
            _inv.MoveItemToThis(_inv, _it, n, free.x, free.y);
            Close();
        }

        private static void Send(Player p, Player to)
        {
            if (to == null || ZRoutedRpc.instance == null) return;
            ZNetView nv = F_nview(to);
            if (nv == null || !nv.IsValid()) return;
            // The RPC is routed to the peer that owns the target player's network object.
            long owner = nv.GetZDO().GetOwner();

            int n = Mathf.Clamp(_amount, 1, _it.m_stack);
            ItemDrop.ItemData it = _it;
            // An equipped item is unequipped before it is moved away.
            if (p.IsItemEquiped(it)) p.UnequipItem(it, false);

            Inventory box = new Inventory("vo_give", null, 1, 1);
            box.MoveItemToThis(_inv, it, n, 0, 0);
            // If nothing reached the temporary inventory, the give stops before anything is sent.
            if (box.NrOfItems() == 0) { p.Message(MessageHud.MessageType.Center, "Couldn't give that"); return; }

            ZPackage pkg = new ZPackage();
            box.Save(pkg);
            // Sends the giver's name, the intended player id and the serialised one-slot
            // inventory.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, R_Give, p.GetPlayerName(), to.GetPlayerID(), pkg);

            string desc = n + "× " + RaldavexInventory.Loc(it.m_shared.m_name);
            RaldavexHud.AddFeed("Gave " + desc + " to " + to.GetPlayerName(), it.GetIcon());
            Plugin.Log.LogInfo("Give: " + desc + " to " + to.GetPlayerName() + ".");
            Close();
        }

        internal static void Register(ZRoutedRpc rpc)
        {
            // Errors while receiving are caught and logged, so a bad package doesn't escape the
            // RPC handler.
            rpc.Register<string, long, ZPackage>(R_Give, (sender, from, toPid, pkg) =>
            {
                try { Receive(from, toPid, pkg); }
                catch (Exception ex) { Plugin.Log.LogWarning("Give: receive failed: " + ex.Message); }
            });
        }

        private static void Receive(string from, long toPid, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            Inventory box = new Inventory("vo_give", null, 1, 1);
            box.Load(pkg);
            foreach (ItemDrop.ItemData it in box.GetAllItems().ToList())
            {
                string desc = it.m_stack + "× " + RaldavexInventory.Loc(it.m_shared.m_name);
                // The item is kept only when the local player's id matches the intended id and the
                // inventory can take it. Otherwise it is dropped one unit in front of the player
                // and one unit up.
                bool got = me.GetPlayerID() == toPid && me.GetInventory().CanAddItem(it) && me.GetInventory().AddItem(it);
                if (!got)
                {
                    ItemDrop.DropItem(it, it.m_stack, me.transform.position + me.transform.forward + Vector3.up, Quaternion.identity);
                    RaldavexHud.AddFeed(from + " gave you " + desc + " · pack full, it's at your feet", it.GetIcon());
                }
                else RaldavexHud.AddFeed(from + " gave you " + desc, it.GetIcon());
                // The centre message appears whether the item was added or dropped.
                me.Message(MessageHud.MessageType.Center, from + " gave you " + desc);
                Plugin.Log.LogInfo("Give: received " + desc + " from " + from + (got ? "." : " (dropped: pack full)."));
            }
        }
    }
}
