/*
 * Defines the look of the guild screens and the settings that drive the guild module. Theme builds
 * its GUIStyles once, in Init, from the stock skin. It uses 8x8 framed textures for edges and a
 * cache of 1x1 flat textures for fills. Its drawing helpers reserve space through GUILayout and
 * paint into it. Theme.Scale reads GuildConfig.UiScale but falls back to 1 while that entry is
 * unbound. The rest of GuildConfig needs Bind to run before Enabled or BuildRules are used,
 * because every entry stays null until bound. BuildRules copies the bound values into a new Rules
 * object.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalbeBex.Guilds
{
    // Central look of the Guild screens: carved wood and gold frames, the game
    // serif, gold accents. Every style starts from the stock GUI skin.
    public static class Theme
    {
        /// <summary>
        /// These styles stay null until Init has run, so any drawing code must call Init first in
        /// the same OnGUI pass.
        /// </summary>
        public static GUIStyle Window, Panel, Row, Title, Label, Small, Center;
        public static GUIStyle Button, BigButton, Tab, Field, Check, Link;
        public static GUIStyle Slot, SlotSelected, Swatch, HudBox;

        // Cache of 1x1 flat-color textures.
        private static readonly Dictionary<Color, Texture2D> _tex =
            new Dictionary<Color, Texture2D>();

        // Palette pieces, so the UI matches the game's.
        private static readonly Color Wood = new Color(0.105f, 0.082f, 0.063f, 0.97f);
        private static readonly Color WoodLight = new Color(0.16f, 0.125f, 0.09f, 1f);
        private static readonly Color Gold = new Color(0.91f, 0.79f, 0.35f);
        private static readonly Color Parchment = new Color(0.91f, 0.86f, 0.75f);

        // Scales with the screen height, on top of that with the UiScale
        // setting (fallback: 1).
        public static float Scale
        {
            get
            {
                // A missing entry, or a value of 0.1 or less, counts as 1. For example, a UiScale
                // of 0 or -2 gives a factor of 1, while 0.7 is used as it is.
                float extra = GuildConfig.UiScale != null && GuildConfig.UiScale.Value > 0.1f
                    ? GuildConfig.UiScale.Value : 1f;
                // The screen part never shrinks below 1 or grows above 2.5. A 720-pixel screen
                // gives 1, 1440 gives about 1.33 and 2160 gives 2.0. With UiScale 1.2 on a
                // 2160-pixel screen the result is 2.4.
                return Mathf.Clamp(Screen.height / 1080f, 1f, 2.5f) * extra;
            }
        }

        /// <summary>
        /// Returns one shared texture per exact Color value. Colors that differ only slightly in
        /// their floats get separate textures and separate cache entries.
        /// </summary>
        public static Texture2D Tex(Color c)
        {
            Texture2D t;
            // The null check also catches a cached texture that Unity has since destroyed, because
            // such objects compare equal to null. In that case the texture is rebuilt and the
            // entry is overwritten.
            if (_tex.TryGetValue(c, out t) && t != null) return t;
            // HideAndDontSave keeps the texture out of the hierarchy and out of saves. It also
            // keeps it from being unloaded as an unused asset, which the cache relies on.
            t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            // Apply uploads the pixel to the GPU; without it the texture would not show the
            // colour.
            t.Apply();
            _tex[c] = t;
            return t;
        }

        // 8x8 frame: one pixel of border, flat fill inside.
        private static Texture2D Framed(Color fill, Color border)
        {
            // A new texture is made on every call, with no caching. Point filtering keeps the
            // one-pixel edge sharp. The style border offsets of 1 or 2 keep that edge from being
            // stretched.
            var t = new Texture2D(8, 8)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point
            };
            // Pixels with x or y equal to 0 or 7 form the edge, which gives 28 border pixels
            // around a 6x6 fill of 36 pixels.
            for (int x = 0; x < 8; x++)
            for (int y = 0; y < 8; y++)
                t.SetPixel(x, y, x == 0 || y == 0 || x == 7 || y == 7 ? border : fill);
            t.Apply();
            return t;
        }

        // The game's own serif, found among the loaded fonts; null if none.
        private static Font FindGameFont()
        {
            // Any exception from the font search is swallowed and the method returns null, so the
            // styles keep the skin's font.
            try
            {
                // The outer loop walks the wanted names in order, so an earlier name wins even if
                // a font matching a later name comes first in the list. The match is a
                // case-insensitive substring test, so "Averia" accepts any font whose name
                // contains it.
                var all = Resources.FindObjectsOfTypeAll<Font>();
                // Averia first, Norse as the last choice
                foreach (var want in new[] { "AveriaSerifLibre-Bold", "AveriaSerifLibre", "Averia", "Norse" })
                    foreach (var f in all)
                        if (f != null && f.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                            return f;
            }
            catch { /* fall back to the GUI default */ }
            return null;
        }

        // Built lazily on first use: GUI.skin is only available inside OnGUI.
        private static bool _ok;
        /// <summary>
        /// Must be called from inside OnGUI, because it reads GUI.skin. After the first call, later
        /// calls return at once.
        /// </summary>
        public static void Init()
        {
            if (_ok) return;
            _ok = true;
            // The font is searched only here, so a matching font loaded after the first Init is
            // not picked up.
            _font = FindGameFont();
            // The base label style: all of the screen's text uses the game serif
            var baseLabel = new GUIStyle(GUI.skin.label)
            {
                richText = true, wordWrap = true, fontSize = 14
            };
            baseLabel.normal.textColor = Parchment;
            if (_font != null) baseLabel.font = _font;

            Window = new GUIStyle(GUI.skin.window)
            {
                padding = new RectOffset(14, 14, 10, 10),
                border = new RectOffset(2, 2, 2, 2)
            };
            // The focused state of GUI.Window uses onNormal, so both states get the same frame and
            // the window does not change look when it gains focus.
            Window.normal.background = Window.onNormal.background =
                Framed(Wood, new Color(0.42f, 0.33f, 0.19f));

            Panel = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(10, 10, 8, 8),
                border = new RectOffset(2, 2, 2, 2)
            };
            Panel.normal.background = Framed(new Color(0.075f, 0.058f, 0.045f, 0.95f),
                new Color(0.30f, 0.23f, 0.14f));

            Row = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(0, 0, 1, 1),
                border = new RectOffset(1, 1, 1, 1)
            };
            Row.normal.background = Framed(new Color(0.13f, 0.10f, 0.075f, 0.9f),
                new Color(0.20f, 0.155f, 0.10f));

            // Label is the base style object itself, not a copy.
            Label = baseLabel;

            Small = new GUIStyle(baseLabel) { fontSize = 12 };
            Small.normal.textColor = new Color(0.80f, 0.74f, 0.62f);

            // Word wrap is off so a title stays on one line.
            Title = new GUIStyle(baseLabel)
            {
                fontSize = 22, alignment = TextAnchor.MiddleLeft, wordWrap = false
            };
            Title.normal.textColor = Gold;

            Center = new GUIStyle(baseLabel) { alignment = TextAnchor.MiddleCenter, fontSize = 15 };

            // Buttons start from the skin's button rather than the base label, so the game font
            // has to be set on them separately.
            Button = new GUIStyle(GUI.skin.button)
            {
                richText = true, fontSize = 13,
                border = new RectOffset(2, 2, 2, 2), padding = new RectOffset(8, 8, 4, 4)
            };
            if (_font != null) Button.font = _font;
            Button.normal.background = Framed(WoodLight, new Color(0.45f, 0.35f, 0.20f));
            Button.hover.background = Framed(new Color(0.26f, 0.20f, 0.13f), Gold);
            Button.active.background = Framed(new Color(0.34f, 0.26f, 0.15f), Gold);
            Button.normal.textColor = Parchment;
            Button.hover.textColor = Gold;
            Button.active.textColor = Color.white;

            // The copy carries over Button's framed backgrounds, font and text colours, and only
            // enlarges and bolds the text.
            BigButton = new GUIStyle(Button) { fontSize = 15, fontStyle = FontStyle.Bold };

            Tab = new GUIStyle(Button) { fontSize = 13 };
            // The on states are used while a tab is the selected one, so the chosen tab keeps its
            // gold frame with or without hover.
            Tab.onNormal.background = Tab.onHover.background =
                Framed(new Color(0.30f, 0.22f, 0.12f), Gold);
            Tab.onNormal.textColor = Tab.onHover.textColor = Gold;

            // Link inherits Small's size 12 and font. Word wrap is off so a link stays on one
            // line.
            Link = new GUIStyle(Small) { wordWrap = false };
            Link.normal.textColor = Gold;
            Link.hover.textColor = Color.white;

            Field = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 14, border = new RectOffset(2, 2, 2, 2),
                padding = new RectOffset(6, 6, 4, 4)
            };
            if (_font != null) Field.font = _font;
            Field.normal.background = Framed(new Color(0.05f, 0.04f, 0.03f),
                new Color(0.35f, 0.27f, 0.16f));
            // Only the focused state gets the gold edge, which marks the field being typed into.
            Field.focused.background = Framed(new Color(0.07f, 0.055f, 0.04f), Gold);
            Field.normal.textColor = Field.focused.textColor = Parchment;

            // The stock checkbox images stay; only the text colours change, for both the unchecked
            // and checked states.
            Check = new GUIStyle(GUI.skin.toggle) { fontSize = 13, richText = true };
            if (_font != null) Check.font = _font;
            Check.normal.textColor = Check.onNormal.textColor = Parchment;
            Check.hover.textColor = Check.onHover.textColor = Gold;

            Slot = new GUIStyle(GUI.skin.button) { border = new RectOffset(1, 1, 1, 1) };
            Slot.normal.background = Framed(new Color(0.09f, 0.07f, 0.05f),
                new Color(0.25f, 0.19f, 0.12f));
            Slot.hover.background = Framed(new Color(0.15f, 0.12f, 0.08f), Gold);

            // SlotSelected gives hover the same background as normal, so a selected slot does not
            // change when the pointer is over it.
            SlotSelected = new GUIStyle(Slot);
            SlotSelected.normal.background = SlotSelected.hover.background =
                Framed(new Color(0.25f, 0.19f, 0.10f), Gold);

            Swatch = new GUIStyle(GUI.skin.button) { border = new RectOffset(1, 1, 1, 1) };
            // The fill is white with a grey edge, and the hover state reuses it, so the swatch
            // looks the same with the pointer over it.
            Swatch.normal.background = Swatch.hover.background =
                Framed(Color.white, new Color(0.2f, 0.2f, 0.2f));

            HudBox = new GUIStyle(GUI.skin.box) { border = new RectOffset(1, 1, 1, 1) };
            // The fill alpha of 0.82 lets the scene show faintly through the bar.
            HudBox.normal.background = Framed(new Color(0.08f, 0.06f, 0.045f, 0.82f),
                new Color(0.36f, 0.28f, 0.16f));
        }

        // A sprite drawn undistorted (from its own texture rectangle).
        public static void DrawSprite(Rect r, Sprite s)
        {
            // A missing sprite or texture draws nothing. The caller's rect still stays reserved.
            if (s == null || s.texture == null) return;
            var tx = s.texture;
            var rr = s.textureRect;
            // textureRect is in pixels, so dividing by the texture size gives the 0-to-1
            // coordinates the draw call expects. For example, a 32x32 sprite at (64,128) in a
            // 256x256 atlas becomes (0.25, 0.5, 0.125, 0.125).
            GUI.DrawTextureWithTexCoords(r, tx,
                new Rect(rr.x / tx.width, rr.y / tx.height, rr.width / tx.width, rr.height / tx.height));
        }

        public static void Sprite(Sprite s, float size)
        {
            // Reserves a size-by-size square in the current layout before drawing, so a null
            // sprite still leaves an empty gap of that size.
            DrawSprite(GUILayoutUtility.GetRect(size, size,
                GUILayout.Width(size), GUILayout.Height(size)), s);
        }

        // The prefab's own icon
        public static void Emblem(string prefab, float size)
        {
            // Passes the prefab name to Util.Icon and draws whatever sprite it returns in a square
            // of the given size.
            Sprite(Util.Icon(prefab), size);
        }

        public static void Bar(float pct, Color c)
        {
            // Takes the full available width at a fixed height of 10 pixels.
            var r = GUILayoutUtility.GetRect(100, 10, GUILayout.ExpandWidth(true), GUILayout.Height(10));
            GUI.DrawTexture(r, Tex(new Color(0.05f, 0.04f, 0.03f)));
            // The fill width is the bar width times pct clamped to 0 to 1. On a 300-pixel bar, pct
            // 0.4 fills 120 pixels, a negative value fills nothing and 1.5 fills the whole bar.
            // Each distinct colour c adds one texture to the cache.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(pct), r.height), Tex(c));
        }

        // The game's serif, or null when none was found.
        private static Font _font;
    }

    // Config entries of the guild module; the server entries feed the Rules.
    public static class GuildConfig
    {
        /// <summary>
        /// Every entry is null until Bind runs. Hotkey and the client display entries are public,
        /// so other code reads their values directly.
        /// </summary>
        public static ConfigEntry<KeyCode> Hotkey;
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// Reading this before Bind throws, because the backing entry is still null.
        /// </summary>
        public static bool Enabled { get { return enabled.Value; } }
        private static ConfigEntry<int> createCost, maxMembers, maxRanks, vaultSlots, inviteExpire, rejoinCooldown;
        private static ConfigEntry<bool> allowApplications, guildWards, guildChat;
        private static ConfigEntry<string> blocked, emblems;
        private static ConfigEntry<int> xpBase, maxLevel, pointsPerLevel, startPoints;
        private static ConfigEntry<int> xpBossFirst, xpBoss, xpBronze, xpSilver, xpGold, donation;
        private static ConfigEntry<float> xpGrowth, activityMult;
        private static ConfigEntry<string> bossNames;
        private static ConfigEntry<bool> claim, barrier, alliesEnter, levelling, upgradeAtBanner;
        private static ConfigEntry<float> baseSize, sizePerUpgrade, gap;
        private static ConfigEntry<int> vaultPerUpgrade, membersPerUpgrade;
        private static ConfigEntry<string> bannerRecipe;
        private static ConfigEntry<bool> sharePositions;
        private static ConfigEntry<int> maxPins;
        public static ConfigEntry<bool> ShowNameplateEmblems, ShowChatTags, ShowGuildmatesOnMap, ShowGuildHud;
        public static ConfigEntry<float> GuildHudOffsetY;
        // Multiplier on Theme.Scale for the guild menus and bar, e.g. 1.2 for a
        // larger interface.
        public static ConfigEntry<float> UiScale;
        private static ConfigEntry<int> gearSlots;
        private static ConfigEntry<bool> intruderAlerts;
        private static ConfigEntry<bool> warPvp;
        private static ConfigEntry<bool> noFriendlyFire;

        public static void Bind(ConfigFile c)
        {
            enabled = c.Bind("Guilds - 0 General", "Enabled", true, "Turn the whole guild system on or off (server and every client must match).");
            Hotkey = c.Bind("Guilds - 1 Client", "Hotkey", KeyCode.F9, "Opens the guild window.");
            ShowNameplateEmblems = c.Bind("Guilds - 1 Client", "ShowNameplateEmblems", true, "Guild name, emblem and tag above players' heads.");
            ShowChatTags = c.Bind("Guilds - 1 Client", "ShowChatTags", true, "[TAG] before names in chat.");
            ShowGuildmatesOnMap = c.Bind("Guilds - 1 Client", "ShowGuildmatesOnMap", true, "Show online guild members on your map.");
            ShowGuildHud = c.Bind("Guilds - 1 Client", "ShowGuildHud", true, "Guild bar at the bottom of the screen.");
            GuildHudOffsetY = c.Bind("Guilds - 1 Client", "GuildHudOffsetY", 4f, "Guild bar distance from the bottom edge (pixels).");
            // Theme.Scale ignores values of 0.1 or less and uses 1 in their place.
            UiScale = c.Bind("Guilds - 1 Client", "UiScale", 1f, "Size of the guild screen and bar on top of the automatic fit to your resolution: 1 = 100 %, 0.7–1.5.");
            SelfTest.Bind(c);
            createCost = c.Bind("Guilds - 2 Server", "CreateCost", 1000, "Coins to found a guild (taken from the inventory; they leave the economy).");
            maxMembers = c.Bind("Guilds - 2 Server", "MaxMembers", 15, "Members of a new guild (raised by the Members upgrade).");
            maxRanks = c.Bind("Guilds - 2 Server", "MaxRanks", 8, "Ranks per guild, leader included.");
            vaultSlots = c.Bind("Guilds - 2 Server", "VaultSlots", 40, "Material stacks in the guild vault (raised by the Vault upgrade).");
            gearSlots = c.Bind("Guilds - 2 Server", "GearSlots", 40, "Equipment stacks in the guild vault (raised by the Vault upgrade).");
            inviteExpire = c.Bind("Guilds - 2 Server", "InviteExpireHours", 48, "Unanswered invitations and applications disappear after this time.");
            rejoinCooldown = c.Bind("Guilds - 2 Server", "RejoinCooldownHours", 12, "After leaving or being kicked, no joining or founding for this long.");
            allowApplications = c.Bind("Guilds - 2 Server", "AllowApplications", true, "Players can apply from the guild list.");
            guildWards = c.Bind("Guilds - 2 Server", "GuildWards", true, "Wards can be bound to a guild (Shift+E).");
            guildChat = c.Bind("Guilds - 2 Server", "GuildChat", true, "/g guild chat.");
            // Holds a single comma-separated string, e.g. DragonEgg,Wishbone; this method does not
            // parse it.
            blocked = c.Bind("Guilds - 2 Server", "BlockedVaultItems", "", "Prefabs that cannot go in a vault, e.g. DragonEgg,Wishbone.");
            emblems = c.Bind("Guilds - 2 Server", "Emblems", "TrophyEikthyr,TrophyTheElder,TrophyBonemass,TrophyDragonQueen,TrophyGoblinKing,TrophySeekerQueen,TrophyFader,TrophyDeer,TrophyBoar,TrophyNeck,TrophyGreydwarf,TrophyGreydwarfBrute,TrophyGreydwarfShaman,TrophyTroll,TrophySkeleton,TrophyDraugr,TrophyDraugrElite,TrophyBlob,TrophyWraith,TrophyLeech,TrophyWolf,TrophyFenring,TrophyHatchling,TrophySGolem,TrophyGoblin,TrophyGoblinBrute,TrophyGoblinShaman,TrophyLox,TrophyDeathsquito,TrophyGrowth,TrophySeeker,TrophySeekerBrute,TrophyTick,TrophyGjall,TrophyDvergr,TrophyHare,TrophySerpent,TrophyAbomination,TrophyCultist,TrophyUlv,TrophyBjorn,TrophyAsksvin,TrophyCharredMelee,TrophyMorgen,TrophyFallenValkyrie", "Item prefabs whose icons can be guild emblems.");
            xpBase = c.Bind("Guilds - 3 Progression", "LevelXpBase", 1000, "XP for level 2.");
            xpGrowth = c.Bind("Guilds - 3 Progression", "LevelXpGrowth", 1.25f, "XP growth per level.");
            maxLevel = c.Bind("Guilds - 3 Progression", "MaxLevel", 30, "Highest guild level.");
            pointsPerLevel = c.Bind("Guilds - 3 Progression", "PointsPerLevel", 1, "Guild points per level.");
            startPoints = c.Bind("Guilds - 3 Progression", "StartingPoints", 1, "Guild points of a new guild.");
            activityMult = c.Bind("Guilds - 3 Progression", "ActivityXpMultiplier", 1f, "Multiplier for XP from member activity.");
            xpBossFirst = c.Bind("Guilds - 3 Progression", "XpBossFirstKill", 1500, "XP for the guild's first kill of a boss.");
            xpBoss = c.Bind("Guilds - 3 Progression", "XpBossKill", 150, "XP for every boss kill.");
            xpBronze = c.Bind("Guilds - 3 Progression", "XpAchievementBronze", 300, "XP for a bronze achievement tier.");
            xpSilver = c.Bind("Guilds - 3 Progression", "XpAchievementSilver", 1000, "XP for a silver achievement tier.");
            xpGold = c.Bind("Guilds - 3 Progression", "XpAchievementGold", 3000, "XP for a gold achievement tier.");
            donation = c.Bind("Guilds - 3 Progression", "DonationCoinsPerXp", 10, "Treasury coins per 1 XP when donating (0 = off).");
            bossNames = c.Bind("Guilds - 3 Progression", "BossNames", "Eikthyr,gd_king,Bonemass,Dragon,GoblinKing,SeekerQueen,Fader", "Creature prefabs that count as bosses.");
            claim = c.Bind("Guilds - 4 Territory", "TerritoryClaim", true, "Outsiders cannot build or use things in a territory.");
            barrier = c.Bind("Guilds - 4 Territory", "TerritoryBarrier", true, "Outsiders cannot walk into a territory.");
            alliesEnter = c.Bind("Guilds - 4 Territory", "AlliesCanEnter", true, "Allied guilds may pass the barrier (guilds at war always can).");
            levelling = c.Bind("Guilds - 4 Territory", "TerritoryLevelling", true, "Level the territory ground to the banner's height.");
            upgradeAtBanner = c.Bind("Guilds - 4 Territory", "UpgradeOnlyAtBanner", true, "Upgrades can only be bought at the guild banner.");
            baseSize = c.Bind("Guilds - 4 Territory", "TerritoryBaseSize", 70f, "Side of the territory square at the start (m).");
            sizePerUpgrade = c.Bind("Guilds - 4 Territory", "TerritorySizePerUpgrade", 10f, "Extra side length per Territory upgrade (m).");
            gap = c.Bind("Guilds - 4 Territory", "TerritoryGap", 20f, "Minimum gap between territories (m).");
            vaultPerUpgrade = c.Bind("Guilds - 4 Territory", "VaultSlotsPerUpgrade", 10, "Vault stacks per Vault upgrade (added to both sections).");
            membersPerUpgrade = c.Bind("Guilds - 4 Territory", "MembersPerUpgrade", 5, "Members per Members upgrade.");
            bannerRecipe = c.Bind("Guilds - 4 Territory", "BannerRecipe", "Wood:20,LeatherScraps:8,DeerHide:4,Resin:4", "Build cost of the guild banner.");
            warPvp = c.Bind("Guilds - 4 Territory", "WarEnablesPvP", true, "Members of guilds at war can always damage each other, regardless of the PvP toggle.");
            noFriendlyFire = c.Bind("Guilds - 4 Territory", "NoFriendlyFire", true, "Members of the same guild (and allies) cannot damage each other.");
            // Binds one cost entry per upgrade definition, keyed by its Id, and stores it on the
            // definition itself. BuildRules reads these entries back, so it depends on this loop
            // having run.
            foreach (var d in Defs.Upgrades)
                d.CostEntry = c.Bind("Guilds - 5 Upgrades", d.Id, d.DefaultCost, "Cost per level: P points, C coins, L minimum guild level, Prefab:amount items; levels separated by ';'.");
            sharePositions = c.Bind("Guilds - 6 Map", "ShareMemberPositions", true, "Online guild members see each other on the map.");
            maxPins = c.Bind("Guilds - 6 Map", "MaxGuildPins", 100, "Shared map pins per guild.");
            // Bound last in the code but placed in the Territory section, so it appears there in
            // the config file.
            intruderAlerts = c.Bind("Guilds - 4 Territory", "IntruderAlerts", true, "Warn the guild when an outsider enters its territory.");
        }

        public static Rules BuildRules()
        {
            // Takes a snapshot: later changes to the config entries do not reach a Rules object
            // already built.
            var r = new Rules {
                CreateCost = createCost.Value, MaxMembers = maxMembers.Value,
                MaxRanks = Mathf.Clamp(maxRanks.Value, 2, 20), VaultSlots = vaultSlots.Value,
                InviteExpireHours = inviteExpire.Value, RejoinCooldownHours = rejoinCooldown.Value,
                AllowApplications = allowApplications.Value, GuildWards = guildWards.Value,
                GuildChat = guildChat.Value, BlockedVaultItems = blocked.Value, Emblems = emblems.Value,
                LevelXpBase = xpBase.Value, LevelXpGrowth = xpGrowth.Value, MaxLevel = maxLevel.Value,
                PointsPerLevel = pointsPerLevel.Value, StartingPoints = startPoints.Value,
                ActivityXpMultiplier = activityMult.Value, XpBossFirstKill = xpBossFirst.Value,
                XpBossKill = xpBoss.Value, XpBronze = xpBronze.Value, XpSilver = xpSilver.Value,
                XpGold = xpGold.Value, DonationCoinsPerXp = donation.Value, BossNames = bossNames.Value,
                TerritoryClaim = claim.Value, TerritoryBarrier = barrier.Value, AlliesCanEnter = alliesEnter.Value,
                TerritoryLevelling = levelling.Value, UpgradeOnlyAtBanner = upgradeAtBanner.Value,
                TerritoryBaseSize = baseSize.Value, TerritorySizePerUpgrade = sizePerUpgrade.Value,
                TerritoryGap = gap.Value, VaultSlotsPerUpgrade = vaultPerUpgrade.Value,
                MembersPerUpgrade = membersPerUpgrade.Value, BannerRecipe = bannerRecipe.Value,
                ShareMemberPositions = sharePositions.Value, MaxGuildPins = maxPins.Value,
                GearSlots = gearSlots.Value, IntruderAlerts = intruderAlerts.Value,
                WarEnablesPvP = warPvp.Value, NoFriendlyFire = noFriendlyFire.Value
            };
            // Writes by Id with the indexer, so if two definitions share an Id, the later one's
            // cost replaces the earlier one.
            foreach (var d in Defs.Upgrades) r.UpgradeCosts[d.Id] = d.CostEntry.Value;
            return r;
        }
    }
}
