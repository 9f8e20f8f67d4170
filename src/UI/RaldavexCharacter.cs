/*
 * Draws the character screen every frame as immediate-mode UI: a summary column on the left, a
 * tabbed middle pane, and a detail panel on the right for whatever the middle pane has selected.
 * The middle pane shows skills, realm skills, attributes, perks, quests or mastery. The plus
 * buttons only record counts in four static pending dictionaries. Spent prices those counts
 * against current ranks, and Draw subtracts that from Progression.Points to get the "left" figure
 * that every plus button checks. Nothing is charged until Confirm passes copies of all four
 * dictionaries to Progression.Spend. OnOpen should run when the screen opens so pending choices
 * and scroll position from an earlier visit don't carry over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Splatform;
using UnityEngine;
using GalbeBex;
using W = GalbeBex.UI.W;
using static GalbeBex.UI.Raldavex;

namespace GalbeBex.UI
{
  // The Character tab: a summary column, a tabbed list and a detail panel. Pending levels cost nothing
  // until Confirm.
  public static class RaldavexCharacter
  {
    /// <summary>
    /// Queued extra levels per skill type, added on top of the character's current level for
    /// previews and pricing. Draw drops keys whose skill no longer appears in the row list.
    /// </summary>
    static readonly Dictionary<Skills.SkillType, int> _pend = new Dictionary<Skills.SkillType, int>();
    /// <summary>
    /// Queued ranks per attribute id. The minus buttons remove an entry instead of storing zero, so
    /// every key here has a count of at least 1.
    /// </summary>
    static readonly Dictionary<string, int> _pendAttr = new Dictionary<string, int>();
    /// <summary>
    /// Queued ranks per perk id, kept with the same no-zero-entries rule as the attribute
    /// dictionary.
    /// </summary>
    static readonly Dictionary<string, int> _pendPerk = new Dictionary<string, int>();
    /// <summary>
    /// Queued levels per realm skill id, again removed rather than set to zero when the minus
    /// button empties it.
    /// </summary>
    static readonly Dictionary<string, int> _pendRealm = new Dictionary<string, int>();
    /// <summary>
    /// Absent ids read as 0, so callers can add the result straight onto a stored rank.
    /// </summary>
    static int PendAttr(string id) { return _pendAttr.TryGetValue(id, out var v) ? v : 0; }
    static int PendPerk(string id) { return _pendPerk.TryGetValue(id, out var v) ? v : 0; }
    static int PendRealm(string id) { return _pendRealm.TryGetValue(id, out var v) ? v : 0; }
    /// <summary>
    /// None means "pick the first row on the next Draw", which also happens when the selected skill
    /// leaves the list.
    /// </summary>
    static Skills.SkillType _sel = Skills.SkillType.None;
    /// <summary>
    /// If a selected id isn't among the visible defs, the detail panel falls back to the first
    /// visible def.
    /// </summary>
    static string _selAttr = "vitality", _selPerk = "glide", _selRealm = "breathwork";
    /// <summary>
    /// Tab codes: 0 skills, 1 attributes, 2 perks, 3 mastery, 4 realm, 5 quests. _selQuest is an
    /// index into Quests.Today, not an id.
    /// </summary>
    static int _tab = 0, _selQuest = 0;
    /// <summary>
    /// One scroll offset serves every tab's list. Switching tabs and opening the screen zero it, so
    /// a long list's offset isn't applied to a short one.
    /// </summary>
    static Vector2 _scroll;
    /// <summary>
    /// Indexed directly by a quest's Tier, so tiers must be 0 to 2.
    /// </summary>
    static readonly string[] TierNames = { "Easy", "Medium", "Hard" };
    /// <summary>
    /// Indexed directly by a quest's Kind: 0 training, 1 gathering, 2 killing, matching the three
    /// texts QuestDetail chooses between.
    /// </summary>
    static readonly string[] KindIcons = { "ph-person-simple-run", "ph-basket", "ph-sword" };
    /// <summary>
    /// Unscaled times of the first respec click and of the last respec message. -99 puts both well
    /// outside their 3-second windows, so neither state is active at start.
    /// </summary>
    static float _respecArmed = -99f, _respecMsgAt = -99f;
    static string _respecMsg;

    static string LevelWord(int lvl) { return "Level"; }

    /// <summary>
    /// Pending choices are discarded on every open, so a closed screen never keeps unconfirmed
    /// spending.
    /// </summary>
    public static void OnOpen() { ClearPending(); _scroll = Vector2.zero; }

    static void ClearPending() { _pend.Clear(); _pendAttr.Clear(); _pendPerk.Clear(); _pendRealm.Clear(); }
    static bool Pending { get { return PendingCount > 0; } }
    /// <summary>
    /// Counts changed entries, not points or levels. For example, three pending vitality ranks plus
    /// one pending glide rank gives 2.
    /// </summary>
    static int PendingCount { get { return _pend.Count + _pendAttr.Count + _pendPerk.Count + _pendRealm.Count; } }

    /// <summary>
    /// Display data for one skill. Skill is null when the character hasn't learned it; Lvl and Pct
    /// are then 0.
    /// </summary>
    class Row { public Skills.SkillDef Def; public Skills.Skill Skill; public int Lvl; public float Pct; public string Name; }

    // Every skill the game defines, with this character's level and progress where it has one.
    static List<Row> Rows(Player p)
    {
      // Returns an empty list when the character has no skills object, which leaves Draw with no
      // selection and the grid showing "No skills yet."
      var skills = p.GetSkills();
      var rows = new List<Row>();
      if (skills == null) return rows;
      // Learned skills keyed by type for lookup below. The list must not contain the same type
      // twice, or ToDictionary throws.
      var live = skills.GetSkillList().Where(s => s != null && s.m_info != null)
        .ToDictionary(s => s.m_info.m_skill, s => s);
      // Walks every defined skill rather than only the learned ones, so unlearned skills still get
      // a row at level 0.
      foreach (var d in skills.m_skills)
      {
        // None and All are never listed.
        if (d == null || d.m_skill == Skills.SkillType.None || d.m_skill == Skills.SkillType.All) continue;
        // sk stays null when the type isn't learned. The initialisers below then fall back to 0.
        live.TryGetValue(d.m_skill, out Skills.Skill sk);
        var row = new Row
        {
          Def = d, Skill = sk,
          Lvl = sk != null ? Mathf.FloorToInt(sk.m_level) : 0,
          Pct = sk != null ? Mathf.Clamp01(sk.GetLevelPercentage()) : 0
        };
        // An unknown key comes back in brackets; fall back to the enum name then.
        string nm = RaldavexInventory.Loc("$skill_" + d.m_skill.ToString().ToLowerInvariant());
        row.Name = nm.StartsWith("[") ? d.m_skill.ToString() : nm;
        rows.Add(row);
      }
      // Highest level first, then most progress, then name. For example, level 20 at 30% comes
      // before level 20 at 10%, and both come before level 5.
      return rows.OrderByDescending(r => r.Lvl).ThenByDescending(r => r.Pct).ThenBy(r => r.Name).ToList();
    }

    static int Pend(Skills.SkillType t) { return _pend.TryGetValue(t, out var v) ? v : 0; }

    // Points already spent across the pending changes, for the "left" figure.
    static int Spent(List<Row> rows)
    {
      // Sums the price of every pending choice across all four categories. Each CostOf call gets
      // the current rank and the number of queued steps, so the cost depends on where the rank
      // starts.
      int s = 0;
      // Walks the row list rather than _pend, so only skills still shown are priced.
      foreach (var r in rows) s += Progression.CostOf(r.Lvl, Pend(r.Def.m_skill));
      foreach (var kv in _pendAttr) s += Attributes.CostOf(Progression.Rank(kv.Key), kv.Value);
      foreach (var kv in _pendPerk) s += Perks.CostOf(Progression.PerkRank(kv.Key), kv.Value);
      foreach (var kv in _pendRealm) s += RealmSkills.CostOf(RealmSkills.LevelOf(kv.Key), kv.Value);
      return s;
    }

    public static void Draw(Rect area, Player p)
    {
      // When this is false, left is 0, only the Skills tab is drawn and the side column shows just
      // the name and day.
      bool on = Progression.Ready(p);
      var rows = Rows(p);
      // Drop pending change for a skill that isn't on this character any more.
      foreach (var t in _pend.Keys.ToList()) if (!rows.Any(r => r.Def.m_skill == t)) _pend.Remove(t);
      if (_sel == Skills.SkillType.None || !rows.Any(r => r.Def.m_skill == _sel))
        _sel = rows.Count > 0 ? rows[0].Def.m_skill : Skills.SkillType.None;
      // Example: 10 points with pending choices costing 4 gives left = 6. The grids and detail
      // panels use this figure for every plus button.
      int left = on ? Progression.Points - Spent(rows) : 0;

      // Three columns left to right: summary, the tabbed list, and the detail panel.
      var cols = Raldavex.W2 < 1100
        ? Columns(area, 16f, new float[] { 200, 0.75f, 0f, 1.8f, 220, 0.8f })
        : Columns(area, 16f, new float[] { 260, 0.8f, 0f, 1.6f, 280, 0.85f });
      // The summary is drawn first and reads the same left figure that the middle and right
      // columns use.
      Side(cols[0], p, rows, on, left);
      // The lists share one tabbed pane.
      var pane = cols[1];
      if (on)
      {
        // Three parallel lists: the tab code, its label and its icon. The codes are not in display
        // order, so a selected segment maps back through tabs.
        var tabs = new List<int> { 0 };
        var labs = new List<string> { "Skills" };
        var icons = new List<string> { "ph-chart-bar" };
        if (RealmSkills.Playable) { tabs.Add(4); labs.Add("Realm"); icons.Add("ph-yin-yang"); }
        tabs.Add(1); labs.Add("Attributes"); icons.Add("ph-person-simple-run");
        if (Perks.Playable) { tabs.Add(2); labs.Add("Perks"); icons.Add("ph-star-four"); }
        tabs.Add(5); labs.Add("Quests"); icons.Add("ph-scroll");
        // Mastery is offered only while combat is on and the current combat rules enable
        // abilities.
        bool killing = Combat.Combat.On && Combat.CombatRules.Current.Abilities;
        if (killing) { tabs.Add(3); labs.Add("Mastery"); icons.Add("ph-sword"); }
        // If the remembered tab is no longer offered, for example because perks stopped being
        // playable, it falls back to Skills.
        if (!tabs.Contains(_tab)) _tab = 0;
        // Seg receives the display index of the current tab and returns the clicked display index.
        // A negative result means no click.
        int seg = Raldavex.Seg(pane.x, pane.y, labs.ToArray(), tabs.IndexOf(_tab), icons.ToArray(), 32f, false);
        // Scroll is reset on a real tab change because all lists share one offset.
        if (seg >= 0 && tabs[seg] != _tab) { _tab = tabs[seg]; _scroll = Vector2.zero; }
        // Takes 42 px off the pane: 32 for the tab strip and 10 of gap.
        pane = new Rect(pane.x, pane.y + 32f + 10f, pane.width, pane.height - 42f);
      }
      else _tab = 0;
      Raldavex.Card(pane, 1);
      // The list content is inset 8 px inside the card on every side.
      pane = new Rect(pane.x + 8f, pane.y + 8f, pane.width - 16f, pane.height - 16f);
      // Each branch draws a grid and its detail panel together, so both read the same selection in
      // the same frame. Any unrecognised tab code falls through to Skills.
      if (_tab == 3) { RaldavexMastery.Grid(pane, p); RaldavexMastery.Detail(cols[2], p); }
      else if (_tab == 1) { AttrGrid(pane, left); AttrDetail(cols[2], left); }
      else if (_tab == 2) { PerkGrid(pane, left); PerkDetail(cols[2], left); }
      else if (_tab == 4) { RealmGrid(pane, left); RealmDetail(cols[2], left); }
      else if (_tab == 5) { QuestGrid(pane); QuestDetail(cols[2]); }
      else { Grid(pane, rows, on, left); Detail(cols[2], p, rows, on, left); }
    }

    // --- left ---

    // Name, level, stat points and the passive bonuses.
    static void Side(Rect r, Player p, List<Row> rows, bool on, int left)
    {
      const float pad = 16f;
      float x = r.x + pad, w = r.width - 2 * pad;

      // Only the header is measured up front; the bonus list below it fills whatever is left.
      bool pending = Pending;
      // The big level number is 6% of screen height, clamped to 36–52. For example, H2 800 gives
      // 48, and 1000 would give 60 and clamps to 52. levelLine adds 16 of padding plus 1.25 line
      // height, so 48 gives 76.
      float level = Mathf.Clamp(Raldavex.H2 * 0.06f, 36f, 52f), levelLine = pad + level * 1.25f;
      // The header height is the sum of the fixed pieces below. When on and not pending with size
      // 48, it is 16+22+18+12+76+12+46+8+28+16 = 254. Pending adds 72 for the summary line and the
      // Reset and Confirm buttons. When off, only the name and day are shown, giving 72.
      float head = on ? pad + 22f + 18f + 12f + levelLine + 12f + 46f + 8f + 28f
        + (pending ? 72 : 0) + pad : pad + 22f + 18f + pad;
      var box = new Rect(r.x, r.y, r.width, head);
      Raldavex.Card(box, 2, fill: Raldavex.Panel);
      float y = box.y + pad;
      Raldavex.Label(new Rect(x, y, w, 24), p.GetPlayerName(), 20f, Raldavex.Text, W.Medium); y += 24f;
      // A missing network or environment instance gives an empty world name and day 0. An empty
      // world drops the " · world" suffix.
      string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
      int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
      Raldavex.Label(new Rect(x, y, w, 16), "Day " + day + (string.IsNullOrEmpty(world) ? "" : " · " + world),
        13, Raldavex.N400); y += 30f;

      if (on)
      {
        // The level and the XP bar sit as one group.
        int lvlNow = Progression.Level;
        // The kicker turns accent-coloured once the player's level is in a realm above zero.
        Raldavex.Label(new Rect(x, y, w, 14), Raldavex.Kicker("Level"), 11f, Realms.Of(lvlNow) > 0 ? Raldavex.A300 : Raldavex.N500);
        string bigLvl = Progression.Level.ToString();
        // The number is measured so the XP column can start just to its right.
        float bnum = Raldavex.Measure(bigLvl, level, W.Medium, false).x;
        Raldavex.Label(new Rect(x - 2f, y + 16f, bnum + 6f, level * 1.25f),
          bigLvl, level, Raldavex.Text, W.Medium);
        // The XP column starts at least 60 px in, even for a narrow single-digit level. Its text
        // sits 44 px above the bottom of the level line, so the bar group lines up with the big
        // number.
        float mid = x + Mathf.Max(bnum + 16f, 60f), barW = x + w - mid, barY = y + levelLine - 44f;
        int myLvl = Progression.Level; long need = Progression.Need(myLvl);
        // need of zero or less means no further level exists. Capped is then used everywhere below
        // to avoid dividing by it.
        bool brk = Realms.IsBreakthrough(myLvl); bool capped = need <= 0;
        Raldavex.Label(new Rect(mid, barY, barW, 16), brk ? "Breakthrough" : "XP", 12f, brk ? Raldavex.A300 : Raldavex.N400);
        Raldavex.Label(new Rect(mid, barY, barW, 16),
          capped ? "Max" : Num(Progression.Xp) + " / " + Num(need), 12, Raldavex.Text, align: TextAnchor.MiddleRight);
        // The long values are cast to double before dividing, so the fraction isn't truncated to 0
        // by integer division. A capped level shows a full bar.
        Raldavex.Bar(new Rect(mid, barY + 20f, barW, 4f), capped ? 1f : (float)((double)Progression.Xp / need), Raldavex.Accent);
        // A breakthrough level names the next realm instead of the next level number. Both forms
        // show the XP still missing, need minus current XP.
        string hint = capped ? "Max level"
          : brk ? Num(need - Progression.Xp) + " XP to break into the " + Realms.Name(myLvl + 1)
          : Num(need - Progression.Xp) + " XP to level " + (myLvl + 1);
        Raldavex.Label(new Rect(mid, barY + 28f, barW, 14), hint, 11f, brk ? Raldavex.A300 : Raldavex.N500);
        y += levelLine + 12f;

        // Stat points left is deliberately loud: it's the thing the player can spend.
        var pb = new Rect(x, y, w, 46);
        // The box is highlighted with fill and ring only while there are points to spend.
        if (left > 0) { Raldavex.Fill(pb, Raldavex.A900, 8f); Raldavex.Ring(pb, Raldavex.A700, 8f); }
        else Raldavex.Fill(pb, Raldavex.A(Raldavex.N900, 0.7f), 8f);
        Raldavex.Label(new Rect(pb.x + 12f, pb.y, Raldavex.Measure(left.ToString(), 26f, W.Medium, false).x + 6f, pb.height), left.ToString(), 26, left > 0 ? Raldavex.Accent : Raldavex.N500, W.Medium);
        // Text starts after the measured number, but never closer than 26 px, so a single digit
        // and a wide number keep the label in the same place.
        float bx = pb.x + 12f + Mathf.Max(26f, Raldavex.Measure(left.ToString(), 26f, W.Medium, false).x) + 12f;
        // At the maximum level the next-level grant is replaced by "Max level". The skill cap is
        // always appended.
        string earned = (Progression.Level >= Realms.MaxLevel ? "Max level"
            : "Next level +" + Progression.PointsAt(Progression.Level + 1))
          + " · skill cap " + Progression.SkillCap;
        Raldavex.Label(new Rect(bx, pb.y + 6, pb.xMax - bx - 8, 18), "Stat points", 14, Raldavex.Text, W.Medium);
        Raldavex.Label(new Rect(bx, pb.y + 25, pb.xMax - bx - 8, 14), earned, 11, Raldavex.N500);
        Raldavex.Tip(pb, earned);
        y += 54f;

        // Respec needs a second click inside 3s.
        int spent = Progression.SpentPoints();
        int coins = ProgressionRules.Current.RespecCoins;
        // Respec is armed for 3 unscaled seconds after the first click, so pausing time doesn't
        // stretch or freeze the window.
        bool confirm = Time.unscaledTime - _respecArmed < 3f;
        // A result message from Respec takes over the label for 3 seconds. After that the label
        // shows the armed prompt or the normal text with the coin price, when there is one.
        string lab = Time.unscaledTime - _respecMsgAt < 3f ? _respecMsg
          : confirm ? "Click again to reset"
          : "Respec" + (coins > 0 ? " · " + coins + " coins" : "");
        // Disabled when nothing has been bought. The tint turns to danger while armed.
        if (Raldavex.Button(new Rect(x, y, w, 28), lab, Btn.Ghost, "ph-arrow-counter-clockwise",
            spent == 0, confirm ? Raldavex.Danger : Raldavex.N300, 12f, 8f))
        {
          // A first click only arms. A click outside the 3-second window arms again instead of
          // resetting.
          if (!confirm) _respecArmed = Time.unscaledTime;
          else
          {
            // Disarming first stops a third click from re-triggering. Pending choices are dropped
            // because their prices were worked out from ranks the respec resets.
            _respecArmed = -99f; ClearPending();
            _respecMsg = Progression.Respec(p, false);
            // Only a non-null result starts the 3-second message. A null result leaves the normal
            // label in place.
            if (_respecMsg != null) _respecMsgAt = Time.unscaledTime;
          }
        }
        Raldavex.Tip(new Rect(x, y, w, 28), spent == 0 ? "Nothing bought yet"
          : "Gives back all " + spent + " points in attributes, perks and bought skill levels");
        y += 28f;

        if (pending)
        {
          y += 12f;
          // Points minus left is what the pending choices cost, the same figure Spent returned.
          int selected = Progression.Points - left;
          Raldavex.Label(new Rect(x, y, w, 18), selected + " of " + Progression.Points + " point"
            + (Progression.Points != 1 ? "s" : "") + " allocated · " + PendingCount + " change" + (PendingCount != 1 ? "s" : ""),
            13, Raldavex.A300); y += 26f;
          // Despite the name this is a third of the width after the 8 px gap. Reset takes that
          // third and Confirm takes the rest.
          float half = (w - 8f) / 3f;
          if (Raldavex.Button(new Rect(x, y, half, 34), "Reset", Btn.Secondary)) ClearPending();
          if (Raldavex.Button(new Rect(x + half + 8f, y, w - half - 8f, 34), "Confirm training", Btn.Primary,
              "ph-check", false, null, 14f, 8f))
          {
            // Copies are passed, so Spend works on a snapshot. Pending choices are cleared only
            // when Spend returns true, so a refused spend keeps the player's selections on screen.
            if (Progression.Spend(p, new Dictionary<Skills.SkillType, int>(_pend),
              new Dictionary<string, int>(_pendAttr), new Dictionary<string, int>(_pendPerk),
              new Dictionary<string, int>(_pendRealm))) ClearPending();
          }
        }
      }

      // --- bonuses below, whatever space is left ---
      var lower = new Rect(r.x, box.yMax + 12f, r.width, r.yMax - box.yMax - 12f);
      // If less than 60 px remains below the header, the bonus list is skipped entirely.
      if (lower.height < 60f) return;
      Raldavex.Card(lower, 1);
      y = lower.y + 12f;
      Raldavex.Label(new Rect(x, y, w, 14), Raldavex.Kicker("Passive bonuses"), 11f, Raldavex.N500);
      // The info icon is placed just after the measured width of the kicker text.
      Raldavex.Icon(new Rect(x + Raldavex.Measure(Raldavex.Kicker("Passive bonuses"), 11f, W.Regular, false).x + 4f, y, 14f, 14f), "ph-info", 12f, Raldavex.N500);
      Raldavex.Tip(new Rect(x, y, w, 14f), "Skills level as you use them, and every skill level earns player XP. Each player level grants stat points (1, two every fifth level, on the Mortal Path; 2 in the Foundation Realm; 5 in the Divine Realm) and makes you stronger by itself. Levels bought with points don’t earn player XP.");
      y += 18f;
      // Each entry holds a label, a value and a flag. The flag "1" colours the value as pending.
      var bonuses = new List<string[]>();
      // Innate levels come first: these are yours before a single skill point is bought.
      int cl = Progression.Level;
      // Innate rows come from the player level alone. Speed is listed only when it is positive.
      bonuses.Add(new[] { LevelWord(cl) + " · health, stamina, eitr", "+" + Num((long)Realms.InnateVitals(cl)), "" });
      bonuses.Add(new[] { LevelWord(cl) + " · damage", "+" + Realms.InnateDamagePct(cl).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%", "" });
      if (Realms.InnateSpeedPct(cl) > 0) bonuses.Add(new[] { LevelWord(cl) + " · move speed", "+" + Mathf.RoundToInt(Realms.InnateSpeedPct(cl)) + "%", "" });
      foreach (var d in RealmSkills.All)
      {
        // Adding the pending levels previews the bonus as it would be after Confirm.
        int lv = RealmSkills.LevelOf(d.Id) + PendRealm(d.Id);
        // Realm skills with no level, pending included, or not yet open are left out.
        if (lv <= 0 || !RealmSkills.Open(d)) continue;
        bonuses.Add(new[] { d.Name, d.Format(RealmSkills.ValueAt(d, lv)), PendRealm(d.Id) > 0 ? "1" : "" });
      }
      foreach (var d in Attributes.All)
      {
        // The same preview rule for attributes: stored rank plus pending ranks, shown only when
        // above zero and open.
        int lv = Progression.Rank(d.Id) + PendAttr(d.Id);
        if (lv <= 0 || !Attributes.Open(d)) continue;
        bonuses.Add(new[] { d.Name, d.Format(Attributes.ValueAt(d, lv)), PendAttr(d.Id) > 0 ? "1" : "" });
      }
      // Only skills that map to a stat are listed, ordered by level including pending, highest
      // first.
      foreach (var t in rows.Select(rw => new { rw, l = rw.Lvl + Pend(rw.Def.m_skill) })
        .Where(t => t.l > 0 && Progression.StatName(t.rw.Def.m_skill) != null).OrderByDescending(t => t.l))
        bonuses.Add(new[] { t.rw.Name + " · " + Progression.StatName(t.rw.Def.m_skill).ToLowerInvariant(),
          Progression.StatValue(t.rw.Def.m_skill, t.l), Pend(t.rw.Def.m_skill) > 0 ? "1" : "" });
      // Number of 26 px rows that fit, never fewer than 3, even when the space is smaller.
      int room = Mathf.Max(3, Mathf.FloorToInt((lower.yMax - 12f - y) / 26f));
      // On overflow one slot is given up for the "+N more" line. For example, 10 bonuses with room
      // for 6 show 5 and then "+5 more".
      var shown = bonuses.Count > room ? bonuses.Take(room - 1).ToList() : bonuses;
      if (bonuses.Count == 0)
        Raldavex.Label(new Rect(x, y, w, 26), "Level a weapon, tool or your legs to see bonuses here.", 12, Raldavex.N500);
      foreach (var kv in shown)
      {
        // The value is measured first so the name label stops before the right-aligned value
        // instead of running under it.
        float twid = Raldavex.Measure(kv[1], 13f, W.Medium, false).x + 8f;
        Raldavex.Label(new Rect(x, y, w - twid, 26), kv[0], 13, Raldavex.N400);
        Raldavex.Label(new Rect(x, y, w, 26), kv[1], 13,
          kv[2] == "1" ? Raldavex.A300 : Raldavex.Text, W.Medium, align: TextAnchor.MiddleRight);
        Raldavex.Rule(x, y + 25, w);
        y += 26;
      }
      if (shown.Count < bonuses.Count)
        Raldavex.Label(new Rect(x, y, w, 22), "+" + (bonuses.Count - shown.Count) + " more · see each skill", 12, Raldavex.N500, align: TextAnchor.MiddleCenter);
    }

    // --- middle ---

    static void Grid(Rect r, List<Row> rows, bool on, int left)
    {
      // An empty list draws its own card and a message, and never opens a scroll group.
      if (rows.Count == 0) { Raldavex.Card(r, 1); Raldavex.Label(r, "No skills yet.", 14, Raldavex.N500, align: TextAnchor.MiddleCenter); return; }
      // Two columns needs real width to be readable; below that it's one list so the text doesn't smash.
      int cols = Raldavex.W2 >= 900 && r.width >= 520 ? 2 : 1;
      // Ceiling division: 15 skills in 2 columns need 8 rows.
      int rowsN = (rows.Count + cols - 1) / cols;
      // Cap the row height so only a handful of skills don't stretch the whole list into fat bars;
      // enough to scroll if there are more.
      const float maxRow = 64f, gap = 6f;
      // Rows split the pane evenly, clamped to 44–64 px. With a 600 px pane and 8 rows, (600−42)/8
      // ≈ 70 is capped to 64. With 20 rows, (600−114)/20 ≈ 24 is raised to 44, so the total of 994
      // px scrolls.
      float rowH = Mathf.Max(44f, Mathf.Min(maxRow, (r.height - (rowsN - 1) * gap) / rowsN));
      float totalH = rowsN * rowH + (rowsN - 1) * gap;
      // 8 px is reserved for the scrollbar when the list overflows.
      float cw = (r.width - (cols - 1) * gap - (totalH > r.height ? 8 : 0)) / cols;
      // The half-pixel tolerance keeps float rounding from opening a scroll group for a list that
      // fits exactly.
      bool scroll = totalH > r.height + 0.5f;
      // The returned offset is stored so scrolling persists across frames, and across tabs until a
      // tab change resets it.
      if (scroll) _scroll = Raldavex.BeginScroll(r, _scroll, totalH);
      // Inside the scroll group the list is drawn from its own origin, otherwise the rows land on top of
      // whatever sits at the same coordinates outside the pane.
      float bx = scroll ? 0f : r.x, by = scroll ? 0f : r.y;

      for (int i = 0; i < rows.Count; i++)
      {
        var row = rows[i]; var t = row.Def.m_skill;
        // Filled row by row: with 2 columns, i=3 lands in column 1, row 1.
        int cx = i % cols, cy = i / cols;
        var rct = new Rect(bx + cx * (cw + gap), by + cy * (rowH + gap), cw, rowH);
        bool sel = t == _sel, hover = Raldavex.Hover(rct);
        // All figures in the row use the level after pending levels are added.
        int pend = Pend(t), nlvl = row.Lvl + pend;

        if (sel) { Raldavex.Fill(rct, Raldavex.A900, 8f); Raldavex.Ring(rct, Raldavex.Accent, 8f, 1f); }
        else if (hover) Raldavex.Fill(rct, Raldavex.A(Raldavex.Text, 0.04f), 8f);

        float padx = 8f;
        // The 18 px icon is centred vertically in the row.
        float cy0 = rct.y + (rowH - 18f) / 2f;
        if (row.Def.m_icon != null) Raldavex.Sprite(new Rect(rct.x + 8f, cy0, 18f, 18f), row.Def.m_icon);
        // When on, 26 px is reserved at the right edge, so the level column sits in the same place
        // as the plus-button column of the other grids.
        float tagW = on ? 26f : 0f;
        const float valW = 64f;
        float nx = rct.x + padx + 18f + 10f;
        float nw = rct.xMax - 4f - tagW - 6f - valW - nx;         // level column fixed so bars line up
        // The name, bar and hint stack is about 36 px tall and is centred in the row.
        float nameY = rct.y + (rowH - 36f) / 2f;
        Raldavex.Label(new Rect(nx, nameY, nw, 16), row.Name, 14, Raldavex.Text, W.Medium);
        Raldavex.Bar(new Rect(nx, nameY + 19, nw, 3), row.Pct, Raldavex.Accent);
        // The bonus text for the effective level is preferred. When it is null, the row shows
        // progress toward the next level, or "Not learned yet" for a skill the character doesn't
        // have.
        string hints = Progression.Bonus(row.Def.m_skill, nlvl);
        if (hints == null)
          hints = row.Skill != null ? Mathf.FloorToInt(row.Pct * 100f) + "% to " + (row.Lvl + 1)
            : "Not learned yet";
        Raldavex.Label(new Rect(nx, nameY + 24, nw, 13), hints, 11, pend > 0 ? Raldavex.A300 : Raldavex.N500);

        // Level number, right-aligned in its own cell so a pending level hangs off it rather than reflowing.
        var lnum = new Rect(rct.xMax - 4f - tagW - 6 - valW, rct.y, valW, rowH);
        // Levels of 100 and above are drawn in the accent colour.
        Raldavex.Label(lnum, nlvl.ToString(), 19, nlvl >= 100 ? Raldavex.A300 : Raldavex.Text, W.Medium, align: TextAnchor.MiddleRight);
        if (pend > 0)
        {
          // The "+N" is right-aligned in the space left of the measured level number, so it sits
          // beside the number without moving it.
          float nw2 = Raldavex.Measure(nlvl.ToString(), 19f, W.Medium, false).x;
          Raldavex.Label(new Rect(lnum.x, lnum.y, lnum.width - nw2 - 4, rowH), "+" + pend, 11f, Raldavex.Accent, W.SemiBold, align: TextAnchor.MiddleRight);
        }

        // Clicking anywhere on the row selects it. The detail panel reads the selection on the
        // same frame.
        if (Raldavex.Click(rct)) _sel = t;
      }
      // EndScroll runs only when BeginScroll ran, keeping the pair balanced.
      if (scroll) Raldavex.EndScroll(r, _scroll, totalH);
    }

    // --- right ---

    static void Detail(Rect r, Player p, List<Row> rows, bool on, int left)
    {
      Raldavex.Card(r, 2, fill: Raldavex.Panel);
      // Uses the selection Draw has already validated. A null row only happens with an empty list.
      var row = rows.FirstOrDefault(x => x.Def.m_skill == _sel);
      if (row == null) { Raldavex.Label(r, "Pick a skill", 14, Raldavex.N500, align: TextAnchor.MiddleCenter); return; }
      var t = row.Def.m_skill; int pend = Pend(t), nlvl = row.Lvl + pend;
      const float pad = 16f;
      float x = r.x + pad, w = r.width - 2 * pad, y = r.y + pad;
      var ic = new Rect(x, y, 56, 56); RaldavexInventory.GlowBox(ic);
      if (row.Def.m_icon != null) Raldavex.Sprite(new Rect(ic.x + 14, ic.y + 14, 28, 28), row.Def.m_icon);
      float tx = ic.xMax + 16f; float tw = r.xMax - pad - tx;
      Raldavex.Label(new Rect(tx, y + 6, tw, 24), row.Name, 20, Raldavex.Text, W.Medium);
      // Example: level 23 with 2 pending at 40% reads "rank · level 23 → 25 · 40% to 24". At or
      // above the skill cap the tail reads "max".
      string rank = Realms.SkillRank(nlvl) + " · level " + row.Lvl + (pend > 0 ? " → " + nlvl : "") + " · "
        + (row.Lvl >= Progression.SkillCap ? "max" : Mathf.FloorToInt(row.Pct * 100f) + "% to " + (row.Lvl + 1));
      Raldavex.Label(new Rect(tx, y + 32, tw, 16), rank, 12, pend > 0 ? Raldavex.A300 : Raldavex.N400);
      y += 68f;

      // Current stat value and what it becomes.
      string stat = Progression.StatName(t);
      // The stat box is always filled. It holds the stat preview when the skill has a stat, and
      // the localised description otherwise.
      var sb = new Rect(x, y, w, 56); Raldavex.Fill(sb, Raldavex.A(Raldavex.N900, 0.7f), 8f);
      if (stat != null)
      {
        Raldavex.Label(new Rect(sb.x + 12, sb.y + 6, w - 24, 16), stat, 12, Raldavex.N500);
        // The current value uses the stored level and the next value uses the pending level. The
        // arrow and next value are drawn only when levels are pending.
        string cur = Progression.StatValue(t, row.Lvl), next = Progression.StatValue(t, nlvl);
        float curW = Raldavex.Measure(cur, 22f, W.Medium, false).x;
        Raldavex.Label(new Rect(sb.x + 12, sb.y + 22, curW + 4, 30), cur, 22, Raldavex.Text, W.Medium);
        if (pend > 0)
        {
          Raldavex.Icon(new Rect(sb.x + 12 + curW + 8, sb.y + 22, 16, 30), "ph-arrow-right", 15f, Raldavex.N500);
          Raldavex.Label(new Rect(sb.x + 12 + curW + 32, sb.y + 22, w - curW - 40, 30), next, 22, Raldavex.A300, W.Medium);
        }
      }
      else
      {
        string desc = RaldavexInventory.Loc(row.Def.m_description);
        // The description is clamped to 3 lines to fit the 48 px box. An empty description falls
        // back to a generic line.
        Raldavex.Label(new Rect(sb.x + 12, sb.y + 4, w - 24, 48),
          Raldavex.ClampLines(string.IsNullOrEmpty(desc) ? "Improves with use." : desc, 12, w - 24, 3),
          12, Raldavex.N300, wrap: true);
      }
      y += 64f;

      var rows2 = new List<KeyValuePair<string, string>>();
      rows2.Add(new KeyValuePair<string, string>("Per level", Progression.PerLevel(t)));
      rows2.Add(new KeyValuePair<string, string>("Trains by", TrainsBy(t)));
      if (on)
      {
        rows2.Add(new KeyValuePair<string, string>("Next natural level",
          row.Lvl >= Progression.SkillCap ? "—" : "+" + Progression.XpFor(row.Lvl + 1) + " player XP"));
        // The next multiple of ten strictly above the level: 23 gives 30, 30 gives 40, 0 gives 10.
        // "—" is shown when that is beyond the skill cap.
        int dot = (row.Lvl / 10 + 1) * 10;
        rows2.Add(new KeyValuePair<string, string>("Next stat point", dot > Progression.SkillCap ? "—" : "At level " + dot));
      }
      foreach (var kv in rows2)
      {
        Raldavex.Label(new Rect(x, y, w * 0.5f, 26), kv.Key, 12, Raldavex.N400);
        Raldavex.Label(new Rect(x + w * 0.4f, y, w * 0.6f, 26), kv.Value, 12, Raldavex.Text, W.Medium, align: TextAnchor.MiddleRight);
        Raldavex.Tip(new Rect(x, y, w, 26), kv.Value);
        Raldavex.Rule(x, y + 25, w);
        y += 26;
      }
      // Without stat points, the XP and stat-point rows are omitted and a notice is pinned to the
      // bottom instead of the explanation.
      if (!on)
      {
        Raldavex.Label(new Rect(x, r.yMax - pad - 40, w, 40), "Stat points are turned off (Progression · StatPoints).", 12, Raldavex.N500, wrap: true);
        return;
      }

      // The explanation pinned to the bottom.
      float th = Raldavex.WrapHeight("Skills level as you use them. Each new level earns player XP, and every 10 levels a skill reaches gives a stat point. Spend stat points on Attributes.", 12, w);
      // The text is measured first so its block sits flush against the bottom padding, whatever
      // its wrapped height.
      Raldavex.Label(new Rect(x, r.yMax - pad - th, w, th), "Skills level as you use them. Each new level earns player XP, and every 10 levels a skill reaches gives a stat point. Spend stat points on Attributes.",
        12, Raldavex.N500, align: TextAnchor.UpperLeft, wrap: true);
    }

    // --- attributes ---

    static List<AttrDef> VisibleAttrs()
    {
      // Only attributes for which Attributes.Open holds are listed, so the grid and detail panel
      // share one filter.
      return Attributes.All.Where(Attributes.Open).ToList();
    }

    static List<PerkDef> VisiblePerks()
    {
      // Perks are filtered by player level alone, unlike the other lists, which use an Open check.
      return Perks.All.Where(d => Progression.Level >= d.Level).ToList();
    }

    static List<RealmSkillDef> VisibleRealm()
    {
      return RealmSkills.All.Where(RealmSkills.Open).ToList();
    }

    // The bit that appears when there's nothing visible yet.
    static void Hidden(Rect r, string what)
    {
      // Two centred lines just above and below the vertical middle of the area.
      Raldavex.Label(new Rect(r.x, r.y + r.height / 2f - 20, r.width, 20), what, 14f, Raldavex.N400, W.Medium, align: TextAnchor.MiddleCenter);
      Raldavex.Label(new Rect(r.x, r.y + r.height / 2f + 4, r.width, 18), "They awaken as you grow stronger.", 12f, Raldavex.N500, align: TextAnchor.MiddleCenter);
    }

    static void AttrGrid(Rect r, int left)
    {
      var defs = VisibleAttrs();
      // With nothing visible, the grid shows the placeholder and the detail panel draws an empty
      // card.
      if (defs.Count == 0) { Hidden(r, "No attributes yet."); return; }

      int cols = Raldavex.W2 >= 900 && r.width >= 520 ? 2 : 1;
      int rowsN = (defs.Count + cols - 1) / cols;
      // Fixed 52 px rows. The total is n rows of 58 minus the last gap; for example, 7 attributes
      // in 2 columns make 4 rows and 226 px.
      const float rowH = 52f, gap = 6f;
      float totalH = rowsN * (rowH + gap) - gap;
      bool scroll = totalH > r.height + 0.5f;
      // Rows have a fixed height, so overflow is known before the width is worked out. The 8 px
      // scrollbar strip is then taken off the column width.
      float cw = (r.width - (cols - 1) * gap - (scroll ? 8 : 0)) / cols;
      if (scroll) _scroll = Raldavex.BeginScroll(r, _scroll, totalH);
      float bx = scroll ? 0f : r.x, by = scroll ? 0f : r.y;

      for (int i = 0; i < defs.Count; i++)
      {
        var d = defs[i];
        var rct = new Rect(bx + (i % cols) * (cw + gap), by + (i / cols) * (rowH + gap), cw, rowH);
        // nr is the rank the attribute would have after Confirm. The next cost and the max check
        // use it, so each queued rank raises the price of the next.
        int rank = Progression.Rank(d.Id), pend = PendAttr(d.Id), nr = rank + pend;
        int cost = Attributes.Cost(nr);
        // Adding needs enough points left after pending costs, and room below the attribute's max
        // rank.
        bool sel = d.Id == _selAttr, open = Attributes.Open(d), canAdd = left >= cost && nr < Attributes.MaxRank(d);
        if (sel) { Raldavex.Fill(rct, Raldavex.A900, 8f); Raldavex.Ring(rct, Raldavex.Accent, 8f, 1f); }
        else if (Raldavex.Hover(rct)) Raldavex.Fill(rct, Raldavex.A(Raldavex.Text, 0.04f), 8f);

        Raldavex.Icon(new Rect(rct.x + 8f, rct.y + 0f, 18f, rowH), open ? d.Icon : "ph-lock-simple", 17f, open ? Raldavex.A300 : Raldavex.N500);
        float nx = rct.x + 36f;
        float alvl = rct.xMax - 4f - 26f - 6f - 72f;
        float nameY = rct.y + 8f;
        Raldavex.Label(new Rect(nx, nameY, alvl - nx, 16), d.Name, 14, open ? Raldavex.Text : Raldavex.N500, W.Medium);
        // Max(1, …) keeps the fraction finite for an attribute whose max rank is 0. The bar turns
        // lighter while ranks are pending.
        Raldavex.Bar(new Rect(nx, nameY + 19, alvl - nx, 3),
          nr / (float)Mathf.Max(1, Attributes.MaxRank(d)), pend > 0 ? Raldavex.A300 : Raldavex.Accent);
        // Shows the total bonus once a rank is owned or pending. Otherwise it shows the rank-one
        // value labelled "per rank".
        Raldavex.Label(new Rect(nx, nameY + 24, alvl - nx, 13),
          open ? (nr > 0 ? d.Format(Attributes.ValueAt(d, nr)) : d.Format(Attributes.ValueAt(d, 1)) + " per rank") : Attributes.OpensAt(d),
          11, pend > 0 ? Raldavex.A300 : Raldavex.N500);

        float xl = rct.xMax - 4f - 26f - 6f - 72f;
        // For an open attribute this is rank over max. Otherwise it shows the unlock level: the
        // higher of the attribute's own level and its realm's starting level.
        Raldavex.Label(new Rect(xl, rct.y, 72, rowH), open ? nr + "/" + Attributes.MaxRank(d) : "Lv " + Mathf.Max(d.Level, d.Realm == 2 ? Realms.DivineAt : d.Realm == 1 ? Realms.FoundationAt : 0), open ? 14 : 12, nr >= Attributes.MaxRank(d) ? Raldavex.A300 : (open ? Raldavex.Text : Raldavex.N500), W.Medium, align: TextAnchor.MiddleRight);

        // The plus button is hidden entirely when the player has no points at all. With points but
        // not enough, it shows disabled with a reason.
        if (Progression.Points > 0)
        {
          // The tooltip gives the price when allowed, otherwise the first failing reason: not
          // open, then max rank, then cost.
          if (Raldavex.IconButton(new Rect(rct.xMax - 4f - 26, rct.y + 13, 26, 26), "ph-plus", !canAdd,
            canAdd ? "Spend " + cost + " point" + (cost > 1 ? "s" : "") : (!open ? Attributes.OpensAt(d) : nr >= Attributes.MaxRank(d) ? "Max rank" : "Needs " + cost + " points")))
          { _pendAttr[d.Id] = pend + 1; _selAttr = d.Id; }
        }

        // A row click only selects. The plus button above also selects the row it adds to.
        if (Raldavex.Click(rct)) _selAttr = d.Id;
      }
      if (scroll) Raldavex.EndScroll(r, _scroll, totalH);
    }

    static void AttrDetail(Rect r, int left)
    {
      Raldavex.Card(r, 2, fill: Raldavex.Panel);
      var defs = VisibleAttrs(); if (defs.Count == 0) return;
      // Falls back to the first visible attribute when the remembered id isn't shown.
      var d = defs.FirstOrDefault(a => a.Id == _selAttr) ?? defs[0];
      int rank = Progression.Rank(d.Id), pend = PendAttr(d.Id), nr = rank + pend;
      // The price of the next rank after the pending ones, the same figure the grid's plus button
      // uses.
      int cost = Attributes.Cost(nr);
      const float pad = 16f;
      float x = r.x + pad, w = r.width - 2 * pad, y = r.y + pad;
      var ic = new Rect(x, y, 56, 56); RaldavexInventory.GlowBox(ic);
      Raldavex.Icon(ic, d.Icon, 26f, Raldavex.A200);
      float tx = ic.xMax + 16f;
      Raldavex.Label(new Rect(tx, y + 6, r.xMax - pad - tx, 24), d.Name, 20, Raldavex.Text, W.Medium);
      Raldavex.Label(new Rect(tx, y + 32, r.xMax - pad - tx, 16),
        !Attributes.Open(d) ? Attributes.OpensAt(d) : "Rank " + rank + (pend > 0 ? " → " + nr : "") + " of " + Attributes.MaxRank(d),
        12, pend > 0 ? Raldavex.A300 : Raldavex.N400);
      y += 68f;

      var box = new Rect(x, y, w, 56); Raldavex.Fill(box, Raldavex.A(Raldavex.N900, 0.7f), 8f);
      Raldavex.Label(new Rect(box.x + 12f, box.y + 6, w - 24, 16), "Bonus", 12, Raldavex.N500);
      // The current bonus uses only the stored rank, so "None" shows until a rank is confirmed
      // even if some are pending.
      string cur = rank > 0 ? d.Format(Attributes.ValueAt(d, rank)) : "None";
      float curW = Raldavex.Measure(cur, 22f, W.Medium, false).x;
      Raldavex.Label(new Rect(box.x + 12f, box.y + 22, curW + 4, 30), cur, 22, Raldavex.Text, W.Medium);
      if (pend > 0)
      {
        Raldavex.Icon(new Rect(box.x + 12f + curW + 8, box.y + 22, 16, 30), "ph-arrow-right", 15f, Raldavex.N500);
        Raldavex.Label(new Rect(box.x + 12f + curW + 32, box.y + 22, w - curW - 40, 30), d.Format(Attributes.ValueAt(d, nr)), 22, Raldavex.A300, W.Medium);
      }
      y += 66f;

      float eh = Raldavex.WrapHeight(d.Desc, 13f, w);
      Raldavex.Label(new Rect(x, y, w, eh), d.Desc, 13f, Raldavex.N300, align: TextAnchor.UpperLeft, wrap: true);
      y += eh + 10f;

      // Label/value rows drawn as a small table below the description.
      var dots = new[] {
        new[] { "Per rank", d.Format(Attributes.ValueAt(d, 1)) },
        new[] { "Next rank cost", nr >= Attributes.MaxRank(d) ? "Maxed" : cost + " point" + (cost > 1 ? "s" : "") },
        new[] { "Cost", "1, then 2 · 3 · 5 points" }
      };
      foreach (var kv in dots)
      {
        Raldavex.Label(new Rect(x, y, w * 0.5f, 26), kv[0], 12, Raldavex.N400);
        Raldavex.Label(new Rect(x + w * 0.4f, y, w * 0.6f, 26), kv[1], 12, Raldavex.Text, W.Medium, align: TextAnchor.MiddleRight);
        Raldavex.Rule(x, y + 25, w);
        y += 26;
      }
      float fy = r.yMax - pad - 36;
      // The same rule as the grid: enough points left after pending costs, and below max rank.
      bool canAdd = left >= cost && nr < Attributes.MaxRank(d);
      // Disabled when nothing is pending. Dropping the last pending rank removes the key, so
      // PendingCount and the summary stay accurate.
      if (Raldavex.Button(new Rect(x, fy, 36, 36), "", Btn.Secondary, "ph-minus", pend == 0, null, 14f, 8f)) { if (pend > 1) _pendAttr[d.Id] = pend - 1; else _pendAttr.Remove(d.Id); }
      // The label falls through the reasons in order: not open, max rank, too few points, or no
      // points at all.
      string lab = canAdd ? "Spend " + cost + " point" + (cost > 1 ? "s" : "") : (!Attributes.Open(d) ? Attributes.OpensAt(d) : nr >= Attributes.MaxRank(d) ? "Max rank" : Progression.Points > 0 ? "Not enough points" : "No stat points");
      if (Raldavex.Button(new Rect(x + 44, fy, w - 44, 36), lab, Btn.Primary, "ph-plus", !canAdd, null, 14f, 8f)) _pendAttr[d.Id] = pend + 1;
    }

    // --- perks ---

    static string PerkState(PerkDef d)
    {
      // Reports the first that applies: pending ranks, owned rank, locked by level, or the unlock
      // price.
      int rank = Progression.PerkRank(d.Id), pend = PendPerk(d.Id);
      if (pend > 0) return "Rank " + (rank + pend) + " · pending";
      if (rank > 0) return "Rank " + rank + "/" + Perks.MaxRank;
      if (Progression.Level < d.Level) return "Level " + d.Level;
      return ProgressionRules.Current.PerkCost + " points";
    }

    /// <summary>
    /// Checks in order: level requirement, max rank, then points. cost is always set, and why is
    /// null only when the rank can be added.
    /// </summary>
    static bool CanRank(PerkDef d, int nr, int left, out int cost, out string why)
    {
      // Priced from nr, so with pending ranks it is the cost of the rank after them.
      cost = Perks.Cost(nr);
      if (Progression.Level < d.Level) { why = "Reach level " + d.Level; return false; }
      if (nr >= Perks.MaxRank) { why = "Max rank for your realm"; return false; }
      if (left < cost) { why = Progression.Points > 0 ? "Needs " + cost + " points" : "No stat points"; return false; }
      why = null; return true;
    }

    static void PerkGrid(Rect r, int left)
    {
      var defs = VisiblePerks();
      if (defs.Count == 0) { Hidden(r, "No perks yet."); return; }
      // Two columns whenever the pane is at least 520 px wide. There is no scroll group; rows
      // shrink to share the height, capped at 150 px.
      int cols = r.width >= 520 ? 2 : 1, rowsN = (defs.Count + cols - 1) / cols;
      float cw = (r.width - (cols - 1) * 8f) / cols;
      float rowH = Mathf.Min(150f, (r.height - (rowsN - 1) * 8f) / rowsN);
      for (int i = 0; i < defs.Count; i++)
      {
        var d = defs[i];
        var rct = new Rect(r.x + (i % cols) * (cw + 8f), r.y + (i / cols) * (rowH + 8f), cw, rowH);
        int rank = Progression.PerkRank(d.Id), pend = PendPerk(d.Id), nr = rank + pend;
        // Open here means owned (rank above 0), not unlocked. Closed is an unowned perk below its
        // level requirement.
        bool sel = d.Id == _selPerk, open = rank > 0, closed = !open && Progression.Level < d.Level;
        Raldavex.Fill(rct, sel ? Raldavex.A900 : Raldavex.A(Raldavex.N900, 0.6f), 8f);
        if (sel) { RaldavexInventory.Glow(rct, 0.15f, 8f); Raldavex.Ring(rct, Raldavex.Accent, 8f, 1f); }
        else Raldavex.Ring(rct, open ? Raldavex.A700 : Raldavex.N800);
        // Closed perks draw their icon, name and description at half alpha.
        float dim = closed ? 0.5f : 1f;
        Raldavex.Icon(new Rect(rct.x + 12f, rct.y + 10f, 24f, 26f), d.Icon, 22f, Raldavex.A(open || pend > 0 ? Raldavex.Accent : Raldavex.A300, dim));
        string state = PerkState(d);
        float wi = Raldavex.TagWidth(state, 11f);
        Raldavex.Label(new Rect(rct.x + 46f, rct.y + 10, rct.width - 46f - wi - 18f, 26), d.Name, 16, Raldavex.A(Raldavex.Text, dim), W.Medium);
        // The tag is accent when owned, outlined when only pending, and plain otherwise.
        Raldavex.Tag(rct.xMax - 12f - wi, rct.y + 12f, state, open ? TagKind.Accent : (pend > 0 ? TagKind.Outline : TagKind.Out));
        // Fraction of the perk max rank reached, counting pending ranks.
        Raldavex.Bar(new Rect(rct.x + 12f, rct.y + 42, rct.width - 24f, 3), nr / (float)Perks.MaxRank, pend > 0 ? Raldavex.A300 : Raldavex.Accent);
        Raldavex.Label(new Rect(rct.x + 12f, rct.y + 48, rct.width - 24f, 16), nr > 0 ? Perks.Effect(d.Id, nr) : "Not learned yet",
          12, pend > 0 ? Raldavex.A300 : Raldavex.N500);
        float dy = rct.y + 68f;
        // Lines allowed are the space under the effect line divided by 19 px per line, at least 1,
        // so the description never spills past the card.
        Raldavex.Label(new Rect(rct.x + 12f, dy, rct.width - 24f, rct.yMax - 6 - dy), Raldavex.ClampLines(d.Desc, 13f, rct.width - 24f,
          Mathf.Max(1, Mathf.FloorToInt((rct.yMax - 6 - dy) / 19f))), 13, Raldavex.A(Raldavex.N400, dim), align: TextAnchor.UpperLeft, wrap: true);
        if (Raldavex.Click(rct)) _selPerk = d.Id;
      }
    }

    static void PerkDetail(Rect r, int left)
    {
      Raldavex.Card(r, 2, fill: Raldavex.Panel);
      var defs = VisiblePerks(); if (defs.Count == 0) return;
      var d = defs.FirstOrDefault(a => a.Id == _selPerk) ?? defs[0];
      int rank = Progression.PerkRank(d.Id), pend = PendPerk(d.Id), nr = rank + pend;
      int cost; string why;
      // cost and why come from CanRank, so the button label and enabled state match the grid's
      // rules.
      bool canAdd = CanRank(d, nr, left, out cost, out why);

      const float pad = 16f;
      float x = r.x + pad, w = r.width - 2 * pad, y = r.y + pad;
      var ic = new Rect(x, y, 56, 56); RaldavexInventory.GlowBox(ic);
      Raldavex.Icon(ic, d.Icon, 26f, Raldavex.A200);
      float tx = ic.xMax + 16f;
      Raldavex.Label(new Rect(tx, y + 6, r.xMax - pad - tx, 24), d.Name, 20, Raldavex.Text, W.Medium);
      // An untouched perk shows its requirement and unlock price. Otherwise it shows rank, plus
      // the pending target, out of the max.
      Raldavex.Label(new Rect(tx, y + 32, r.xMax - pad - tx, 16),
        rank == 0 && pend == 0 ? "Requires level " + d.Level + " · " + ProgressionRules.Current.PerkCost + " points"
          : "Rank " + rank + (pend > 0 ? " → " + nr : "") + " of " + Perks.MaxRank,
        12, pend > 0 ? Raldavex.A300 : (rank > 0 ? Raldavex.A300 : Raldavex.N400));
      y += 68f;

      var box = new Rect(x, y, w, 56); Raldavex.Fill(box, Raldavex.A(Raldavex.N900, 0.7f), 8f);
      Raldavex.Label(new Rect(box.x + 12f, box.y + 6, w - 24, 16), "Effect", 12, Raldavex.N500);
      // Effect is asked for the stored rank even when it is 0. The pending rank is shown after the
      // arrow.
      string cur = Perks.Effect(d.Id, rank);
      float curW = Raldavex.Measure(cur, 18f, W.Medium, false).x;
      Raldavex.Label(new Rect(box.x + 12f, box.y + 22, curW + 4, 30), cur, 18, Raldavex.Text, W.Medium);
      if (pend > 0)
      {
        Raldavex.Icon(new Rect(box.x + 12f + curW + 8, box.y + 22, 16, 30), "ph-arrow-right", 15f, Raldavex.N500);
        Raldavex.Label(new Rect(box.x + 12f + curW + 32, box.y + 22, w - curW - 40, 30), Perks.Effect(d.Id, nr), 18, Raldavex.A300, W.Medium);
      }
      y += 66f;
      float eh = Raldavex.WrapHeight(d.Desc, 13f, w);
      Raldavex.Label(new Rect(x, y, w, eh), d.Desc, 13f, Raldavex.N300, align: TextAnchor.UpperLeft, wrap: true);
      y += eh + 10f;

      var extra = ProgressionRules.Current;
      var dots = new List<string[]>();
      // This perk id adds a cooldown row when owned and a row saying whether it works in PvP.
      if (d.Id == "second")
      {
        float ready = Perks.SecondLifeReadyIn();
        // Zero or less reads "Now". From 120 s up it shows minutes rounded up, so 130 s is "in 3
        // min". Below that it shows whole seconds rounded up, so 75.2 s is "in 76 s".
        if (rank > 0) dots.Add(new[] { "Ready", ready <= 0 ? "Now" : ready >= 120 ? "in " + Mathf.CeilToInt(ready / 60f) + " min" : "in " + Mathf.CeilToInt(ready) + " s" });
        dots.Add(new[] { "Against players", extra.SecondLifeInPvP ? "Yes" : "No" });
      }
      // This perk id shows whether the rules limit it to the guild's own territory.
      if (d.Id == "builder")
        dots.Add(new[] { "Where", extra.MasterBuilderOwnTerritoryOnly ? "Your guild's territory" : "Anywhere" });
      dots.Add(new[] { "Next rank cost", nr >= Perks.MaxRank ? "Maxed" : cost + " point" + (cost > 1 ? "s" : "") });
      // The level requirement is appended only while the player is below it.
      dots.Add(new[] { "Your level", Progression.Level + (Progression.Level < d.Level ? " (needs " + d.Level + ")" : "") });
      foreach (var kv in dots)
      {
        Raldavex.Label(new Rect(x, y, w * 0.5f, 26), kv[0], 12, Raldavex.N400);
        Raldavex.Label(new Rect(x + w * 0.4f, y, w * 0.6f, 26), kv[1], 12, Raldavex.Text, W.Medium, align: TextAnchor.MiddleRight);
        Raldavex.Rule(x, y + 25, w);
        y += 26;
      }
      float fy = r.yMax - pad - 36;
      // The same minus behaviour as attributes: decrement, or remove the key at the last pending
      // rank.
      if (Raldavex.Button(new Rect(x, fy, 36, 36), "", Btn.Secondary, "ph-minus", pend == 0, null, 14f, 8f)) { if (pend > 1) _pendPerk[d.Id] = pend - 1; else _pendPerk.Remove(d.Id); }
      // The first rank reads as an unlock. When adding isn't allowed, the label is CanRank's
      // reason.
      string lab = canAdd ? (rank == 0 && pend == 0 ? "Unlock · " : "Spend ") + cost + " point" + (cost > 1 ? "s" : "") : why;
      if (Raldavex.Button(new Rect(x + 44, fy, w - 44, 36), lab, Btn.Primary, rank == 0 && pend == 0 ? "ph-lock-key-open" : "ph-plus", !canAdd, null, 14f, 8f)) _pendPerk[d.Id] = pend + 1;
    }

    // --- realm skills ---

    static void RealmGrid(Rect r, int left)
    {
      // The Killing Intent card takes the top 84 px. The realm list gets the rest.
      r = IntentCard(r);
      var defs = VisibleRealm();
      if (defs.Count == 0) { Hidden(r, "No realm skills yet."); return; }
      // Uses the same rule and 52 px rows as the attribute grid, so the two lists line up.
      int cols = Raldavex.W2 >= 900 && r.width >= 520 ? 2 : 1, rowsN = (defs.Count + cols - 1) / cols;
      const float maxRow = 52f, gap = 6f;      // same rows as Attributes
      float totalH = rowsN * (maxRow + gap) - gap;
      bool scroll = totalH > r.height + 0.5f;
      float cw = (r.width - (cols - 1) * gap - (scroll ? 8 : 0)) / cols;
      if (scroll) _scroll = Raldavex.BeginScroll(r, _scroll, totalH);
      float bx2 = scroll ? 0f : r.x, by2 = scroll ? 0f : r.y;
      // Realm skill levels may not exceed this cap, which depends only on the player level.
      int levelCap = Realms.Cap(Progression.Level);
      for (int i = 0; i < defs.Count; i++)
      {
        var d = defs[i];
        var rct = new Rect(bx2 + (i % cols) * (cw + gap), by2 + (i / cols) * (maxRow + gap), cw, maxRow);
        int rank = RealmSkills.LevelOf(d.Id), pend = PendRealm(d.Id), nr = rank + pend;
        // Priced from nr, so queued levels raise the next cost.
        int cost = Progression.Cost(nr);
        // Adding needs the skill open, enough points left after pending costs, and a level below
        // the cap.
        bool open = RealmSkills.Open(d), sel = d.Id == _selRealm, canAdd = open && left >= cost && nr < levelCap;
        if (sel) { Raldavex.Fill(rct, Raldavex.A900, 8f); Raldavex.Ring(rct, Raldavex.Accent, 8f, 1f); }
        else if (Raldavex.Hover(rct)) Raldavex.Fill(rct, Raldavex.A(Raldavex.Text, 0.04f), 8f);

        Raldavex.Icon(new Rect(rct.x + 8f, rct.y + 0f, 18f, 52f), open ? d.Icon : "ph-lock-simple", 17f, open ? Raldavex.A300 : Raldavex.N500);
        float nx = rct.x + 36f;
        const float lvlW = 64f;
        float nw = rct.xMax - 4f - 26f - 6f - lvlW - nx;
        float nameY = rct.y + 8f;
        Raldavex.Label(new Rect(nx, nameY, nw, 16), d.Name, 14, open ? Raldavex.Text : Raldavex.N500, W.Medium);
        // The bar shows natural progress toward the next level, not levels bought.
        Raldavex.Bar(new Rect(nx, nameY + 19, nw, 3), open ? RealmSkills.Progress(d.Id) : 0f, Raldavex.Accent);
        // Locked skills show their opening level. Open ones show the total bonus at the pending
        // level, or the per-level value when at 0.
        string sub = !open ? "Opens at level " + d.Level
          : nr > 0 ? d.Format(RealmSkills.ValueAt(d, nr)) : d.Format(d.PerLevel) + " per level";
        Raldavex.Label(new Rect(nx, nameY + 24, nw, 13), sub, 11, pend > 0 ? Raldavex.A300 : Raldavex.N500);
        float xl = rct.xMax - 4f - 26f - 6f - lvlW;
        Raldavex.Label(new Rect(xl, rct.y, lvlW, maxRow), open ? nr.ToString() : "Lv " + d.Level, open ? 19 : 12, nr >= 100 ? Raldavex.A300 : (open ? Raldavex.Text : Raldavex.N500), W.Medium, align: TextAnchor.MiddleRight);
        if (Progression.Points > 0)
        {
          // The tooltip reason order is locked, then at cap, then too few points.
          if (Raldavex.IconButton(new Rect(rct.xMax - 4f - 26, rct.y + 13, 26, 26), "ph-plus", !canAdd,
            canAdd ? "Spend " + cost + " point" + (cost > 1 ? "s" : "") : (!open ? "Opens at level " + d.Level : nr >= levelCap ? "Max level" : "Needs " + cost + " points")))
          { _pendRealm[d.Id] = pend + 1; _selRealm = d.Id; }
        }
        if (Raldavex.Click(rct)) _selRealm = d.Id;
      }
      if (scroll) Raldavex.EndScroll(r, _scroll, totalH);
    }

    // The Killing Intent card above the realm skills; returns the space left below it.
    static Rect IntentCard(Rect r)
    {
      // Fixed 74 px card. The returned rect starts 10 px below it.
      var box = new Rect(r.x, r.y, r.width, 74);
      int lvl = KillingIntent.Level;
      bool on = KillingIntent.On;
      Raldavex.Fill(box, on ? Raldavex.A900 : Raldavex.A(Raldavex.N900, 0.6f), 8f);
      Raldavex.Ring(box, on ? Raldavex.Accent : Raldavex.N800);
      Raldavex.Icon(new Rect(box.x + 12f, box.y, 24f, 74f), "ph-skull", 22f, on ? Raldavex.Accent : Raldavex.A300);
      float tx = box.x + 48f;
      // Text width leaves 48 px for the icon column, 120 for the toggle and 24 of margin.
      float tw = box.width - 48f - 120f - 24f;
      Raldavex.Label(new Rect(tx, box.y + 10, tw, 20), "Killing Intent · " + KillingIntent.Name(lvl)
        + (lvl > 0 ? " (" + lvl + ")" : ""), 15f, Raldavex.Text, W.Medium);
      // A result of zero or less means there is no further named step, and the "at N" suffix is
      // left out.
      int next = KillingIntent.NextStep(lvl);
      // At level zero the card explains how intent is gained. Otherwise it shows presence, the
      // presence multiplier, the aura radius and the next named step.
      string sub = lvl <= 0 ? "Grows as you kill creatures, bosses and players. No stat points."
        : "Presence " + Mathf.RoundToInt(KillingIntent.Presence(Progression.Level, lvl))
          + " ((intent + level ÷ 10) × " + Realms.PresenceMult(Progression.Level).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ") · aura "
          + Mathf.RoundToInt(KillingIntent.Radius(lvl)) + " m · suppresses anyone at 2.5× less"
          + (next > 0 ? " · " + KillingIntent.Name(next) + " at " + next : "");
      // Clamped to two lines so the subtitle stays inside the fixed card height.
      Raldavex.Label(new Rect(tx, box.y + 32, tw, 32), Raldavex.ClampLines(sub, 12f, tw, 2), 12f, Raldavex.N400,
        align: TextAnchor.UpperLeft, wrap: true);
      var tb = new Rect(box.xMax - 12f - 120f, box.y + 21, 120f, 32);
      // The toggle is disabled only when there is no intent and it is off. An active aura can
      // always be switched off.
      if (Raldavex.Button(tb, on ? "On · J" : "Off · J", on ? Btn.Primary : Btn.Secondary,
        on ? "ph-eye" : "ph-eye-slash", lvl <= 0 && !on, null, 14f, 8f)) KillingIntent.Toggle();
      // The remaining area is the input minus 84 px of height, starting below the card.
      return new Rect(r.x, r.y + 74 + 10, r.width, r.height - 74 - 10);
    }

    static void RealmDetail(Rect r, int left)
    {
      Raldavex.Card(r, 2, fill: Raldavex.Panel);
      var defs = VisibleRealm(); if (defs.Count == 0) return;
      // Falls back to the first visible realm skill when the stored id isn't shown.
      var d = defs.FirstOrDefault(a => a.Id == _selRealm) ?? defs[0];
      int rank = RealmSkills.LevelOf(d.Id), pend = PendRealm(d.Id), nr = rank + pend;
      int cost = Progression.Cost(nr);
      int levelCap = Realms.Cap(Progression.Level);
      bool open = RealmSkills.Open(d);
      const float pad = 16f;
      float x = r.x + pad, w = r.width - 2 * pad, y = r.y + pad;
      var ic = new Rect(x, y, 56, 56); RaldavexInventory.GlowBox(ic);
      Raldavex.Icon(ic, d.Icon, 26f, Raldavex.A200);
      float tx = ic.xMax + 16f;
      Raldavex.Label(new Rect(tx, y + 6, r.xMax - pad - tx, 24), d.Name, 20, Raldavex.Text, W.Medium);
      // The "% to next" tail uses natural progress from the stored level. At the cap it reads
      // "max".
      string sub = open ? Realms.SkillRank(nr) + " · level " + rank + (pend > 0 ? " → " + nr : "") + " · "
        + (rank < levelCap ? Mathf.FloorToInt(RealmSkills.Progress(d.Id) * 100f) + "% to " + (rank + 1) : "max")
        : "Opens at level " + d.Level;
      Raldavex.Label(new Rect(tx, y + 32, r.xMax - pad - tx, 16), sub, 12, pend > 0 ? Raldavex.A300 : Raldavex.N400);
      y += 68f;

      var box = new Rect(x, y, w, 56); Raldavex.Fill(box, Raldavex.A(Raldavex.N900, 0.7f), 8f);
      Raldavex.Label(new Rect(box.x + 12f, box.y + 6, w - 24, 16), "Bonus", 12, Raldavex.N500);
      // Like attributes, the current bonus ignores pending levels. The arrow row previews the
      // pending value.
      string cur = rank > 0 ? d.Format(RealmSkills.ValueAt(d, rank)) : "None";
      float curW = Raldavex.Measure(cur, 22f, W.Medium, false).x;
      Raldavex.Label(new Rect(box.x + 12f, box.y + 22, curW + 4, 30), cur, 22, Raldavex.Text, W.Medium);
      if (pend > 0)
      {
        Raldavex.Icon(new Rect(box.x + 12f + curW + 8, box.y + 22, 16, 30), "ph-arrow-right", 15f, Raldavex.N500);
        Raldavex.Label(new Rect(box.x + 12f + curW + 32, box.y + 22, w - curW - 40, 30), d.Format(RealmSkills.ValueAt(d, nr)), 22, Raldavex.A300, W.Medium);
      }
      y += 66f;
      float eh = Raldavex.WrapHeight(d.Desc, 13f, w);
      Raldavex.Label(new Rect(x, y, w, eh), d.Desc, 13f, Raldavex.N300, align: TextAnchor.UpperLeft, wrap: true);
      y += eh + 10f;
      var dots = new List<string[]>();
      // The limit is appended as a whole-number percentage when it is positive.
      dots.Add(new[] { "Per level", d.Format(d.PerLevel) + (d.Limit > 0 ? " (up to " + d.Limit.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%)" : "") });
      dots.Add(new[] { "Trains by", d.TrainsBy });
      dots.Add(new[] { "Opens at", "Level " + d.Level + " · " + Realms.Name(d.Level) });
      // XP for the stored level plus one, or "—" at the level cap.
      dots.Add(new[] { "Next natural level", rank < levelCap ? "+" + Progression.XpFor(rank + 1) + " player XP" : "—" });
      // Pends until Confirm like the others; Reset above discards it.
      dots.Add(new[] { "Next point cost", nr >= levelCap ? "Maxed" : cost + " point" + (cost > 1 ? "s" : "") });
      foreach (var kv in dots)
      {
        Raldavex.Label(new Rect(x, y, w * 0.5f, 26), kv[0], 12, Raldavex.N400);
        Raldavex.Label(new Rect(x + w * 0.35f, y, w * 0.65f, 26), kv[1], 12, Raldavex.Text, W.Medium, align: TextAnchor.MiddleRight);
        Raldavex.Rule(x, y + 25, w);
        y += 26;
      }
      float fy = r.yMax - pad - 36;
      // Recomputed with the same rule as the grid so both places enable plus identically.
      bool canAdd = open && left >= cost && nr < levelCap;
      // Decrement, or remove the key at the last pending level, keeping no zero entries.
      if (Raldavex.Button(new Rect(x, fy, 36, 36), "", Btn.Secondary, "ph-minus", pend == 0, null, 14f, 8f)) { if (pend > 1) _pendRealm[d.Id] = pend - 1; else _pendRealm.Remove(d.Id); }
      string lab = canAdd ? "Spend " + cost + " point" + (cost > 1 ? "s" : "") : (!open ? "Opens at level " + d.Level : nr >= levelCap ? "Max level" : Progression.Points > 0 ? "Not enough points" : "No stat points");
      if (Raldavex.Button(new Rect(x + 44, fy, w - 44, 36), lab, Btn.Primary, "ph-plus", !canAdd, null, 14f, 8f)) _pendRealm[d.Id] = pend + 1;
    }

    // --- quests ---

    static void QuestGrid(Rect r)
    {
      // Today's list comes from Quests. An empty list shows the placeholder, and QuestDetail draws
      // an empty card.
      var qs = Quests.Today;
      if (qs.Count == 0) { Hidden(r, "No quests yet."); return; }
      var nx = Quests.UntilReset();
      // Only the hours and minutes parts of the time span are shown, so a span of a day or more
      // would drop its days.
      Raldavex.Label(new Rect(r.x + 4f, r.y, r.width - 8, 20), Raldavex.Kicker("Today's quests · new in " + nx.Hours + "h " + nx.Minutes + "m"), 11f,
        Raldavex.N400);
      float y = r.y + 28f;
      // Fixed 92 px rows with 8 px gaps, drawn without a scroll group.
      float rowH = 92f;
      for (int i = 0; i < qs.Count; i++)
      {
        var q = qs[i];
        var rct = new Rect(r.x, y, r.width, rowH);
        bool sel = i == _selQuest;
        Raldavex.Fill(rct, sel ? Raldavex.A900 : Raldavex.A(Raldavex.N900, 0.6f), 8f);
        Raldavex.Ring(rct, sel ? Raldavex.Accent : q.Done ? Raldavex.A700 : Raldavex.N800);
        // A finished quest swaps its kind icon for a check mark.
        Raldavex.Icon(new Rect(rct.x + 14f, rct.y + 12f, 22f, 24f), q.Done ? "ph-check-circle" : KindIcons[q.Kind], 20f,
          q.Done ? Raldavex.Accent : Raldavex.A300);
        string tier = TierNames[q.Tier];
        float tw = Raldavex.TagWidth(tier, 11f);
        Raldavex.Label(new Rect(rct.x + 46f, rct.y + 10, rct.width - 46f - tw - 24f, 26), q.Title, 15f,
          q.Done ? Raldavex.N400 : Raldavex.Text, W.Medium);
        // Only the Hard tier gets an accent tag.
        Raldavex.Tag(rct.xMax - 12f - tw, rct.y + 13f, tier, q.Tier == 2 ? TagKind.Accent : TagKind.Out);
        Raldavex.Bar(new Rect(rct.x + 46f, rct.y + 44f, rct.width - 46f - 90f, 4f), q.Pct, Raldavex.Accent);
        Raldavex.Label(new Rect(rct.xMax - 84f, rct.y + 36f, 72f, 20f),
          q.Done ? "Done" : Mathf.FloorToInt(q.Progress) + " / " + q.Count, 13f,
          q.Done ? Raldavex.A300 : Raldavex.Text, W.Medium, align: TextAnchor.MiddleRight);
        // The reward names a fixed skill when there is one. Kill quests without a fixed skill
        // credit the weapon used. Other quests show only XP and coins.
        Skills.SkillType rs = Quests.RewardSkill(i);
        string rew = (rs != Skills.SkillType.None ? "+" + Quests.RewardLevels(i) + " " + Quests.SkillName(rs) + " · "
          : q.Kind == 2 ? "+" + Quests.RewardLevels(i) + " levels in the weapon you use · " : "")
          + "+" + Num(Quests.RewardXp(i)) + " XP · +" + Quests.RewardCoins(i) + " coins";
        Raldavex.Label(new Rect(rct.x + 46f, rct.y + 58, rct.width - 58f, 20), rew, 12, Raldavex.N400);
        // Selection is by list position, so it follows whichever quest is at that index after the
        // daily reset.
        if (Raldavex.Click(rct)) _selQuest = i;
        y += rowH + 8f;
      }
    }

    static void QuestDetail(Rect r)
    {
      Raldavex.Card(r, 2, fill: Raldavex.Panel);
      var qs = Quests.Today; if (qs.Count == 0) return;
      // Clamping keeps a stored index valid when the list has shrunk, for example a stale 2
      // against a 1-item list gives 0.
      var q = qs[Mathf.Clamp(_selQuest, 0, qs.Count - 1)];
      const float pad = 16f;
      float x = r.x + pad, w = r.width - 2 * pad, y = r.y + pad;
      var ic = new Rect(x, y, 56, 56); RaldavexInventory.GlowBox(ic);
      Raldavex.Icon(ic, q.Done ? "ph-check-circle" : KindIcons[q.Kind], 26f, Raldavex.A200);
      float tx = ic.xMax + 16f;
      Raldavex.Label(new Rect(tx, y + 4, r.xMax - pad - tx, 44), Raldavex.ClampLines(q.Title, 16f, r.xMax - pad - tx, 2), 16f, Raldavex.Text,
        W.Medium, align: TextAnchor.UpperLeft, wrap: true);
      y += 70f;
      // The explanation depends on the quest kind: 0 is training a skill in the biome, 1 is
      // picking items up, and anything else is killing.
      string how = q.Kind == 0
        ? "Every step the game trains " + Quests.SkillName(q.Skill) + " by counts while you are in the biome: a swing, a chop, a second of running or swimming."
        : q.Kind == 1 ? "Pick it up while you are in the biome. Things you dropped yourself don't count."
        : "Kill them anywhere. The weapon skill you use most for these kills gets the skill levels.";
      float eh = Raldavex.WrapHeight(how, 13f, w);
      Raldavex.Label(new Rect(x, y, w, eh), how, 13f, Raldavex.N300, align: TextAnchor.UpperLeft, wrap: true);
      y += eh + 12f;
      // Rewards are looked up by the same index the grid uses to show them.
      Skills.SkillType rs = Quests.RewardSkill(_selQuest);
      var dots = new List<string[]>
      {
        new[] { "Progress", q.Done ? "Done" : Mathf.FloorToInt(q.Progress) + " / " + q.Count },
        new[] { "Difficulty", TierNames[q.Tier] },
        new[] { "Skill levels", "+" + Quests.RewardLevels(_selQuest) + (rs != Skills.SkillType.None ? " " + Quests.SkillName(rs)
          : q.Kind == 2 ? " (weapon you use)" : " (none)") },
        new[] { "Player XP", "+" + Num(Quests.RewardXp(_selQuest)) },
        new[] { "Coins", "+" + Quests.RewardCoins(_selQuest) }
      };
      foreach (var kv in dots)
      {
        Raldavex.Label(new Rect(x, y, w * 0.5f, 26), kv[0], 12, Raldavex.N400);
        Raldavex.Label(new Rect(x + w * 0.35f, y, w * 0.65f, 26), kv[1], 12, Raldavex.Text, W.Medium, align: TextAnchor.MiddleRight);
        Raldavex.Rule(x, y + 25, w);
        y += 26;
      }
      // The footer's top is the bottom padding minus its wrapped height, so the text sits flush
      // against the card's bottom.
      float fy = r.yMax - pad - Raldavex.WrapHeight("Three new quests every day at midnight, picked from the biomes you've visited that fit your level. Rewards are paid as soon as a quest is done.", 12, w);
        Raldavex.Label(new Rect(x, fy, w, r.yMax - pad - fy),
        "Three new quests every day at midnight, picked from the biomes you've visited that fit your level. Rewards are paid as soon as a quest is done.",
        12, Raldavex.N500, align: TextAnchor.UpperLeft, wrap: true);
    }

    /// <summary>
    /// Text for the "Trains by" row. Skills without a case, such as weapon skills, get the generic
    /// hitting line, and both magic schools share the staff line.
    /// </summary>
    static string TrainsBy(Skills.SkillType t)
    {
      switch (t)
      {
        case Skills.SkillType.WoodCutting: return "Chopping trees with an axe";
        case Skills.SkillType.Pickaxes: return "Mining rock and ore";
        case Skills.SkillType.Run: return "Sprinting";
        case Skills.SkillType.Jump: return "Jumping";
        case Skills.SkillType.Swim: return "Swimming";
        case Skills.SkillType.Sneak: return "Moving unseen while crouched";
        case Skills.SkillType.Blocking: return "Blocking hits";
        case Skills.SkillType.Dodge: return "Dodging";
        case Skills.SkillType.Fishing: return "Fishing";
        case Skills.SkillType.Cooking: return "Cooking";
        case Skills.SkillType.Farming: return "Planting and harvesting";
        case Skills.SkillType.Crafting: return "Crafting at a station";
        case Skills.SkillType.Ride: return "Riding";
        case Skills.SkillType.Unarmed: return "Fighting unarmed";
        case Skills.SkillType.ElementalMagic:
        case Skills.SkillType.BloodMagic: return "Casting with a staff";
        default: return "Hitting with the weapon";
      }
    }
  }
}
