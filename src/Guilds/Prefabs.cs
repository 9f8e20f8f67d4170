using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GalbeBex.Guilds
{
    // Builds the guild's modded prefabs (the banner, cloned from a vanilla
    // banner, and the terrain ops) and registers them with ZNetScene,
    // ObjectDB and the hammer's build pieces.
    public static class Prefabs
    {
        // Every prefab built here is parented under this inactive,
        // persistent holder.
        private static GameObject _holder;
        // Every prefab built here, by name.
        private static readonly Dictionary<string, GameObject> _clones = new Dictionary<string, GameObject>();

        /// <summary>
        /// The holder is inactive, so clones parented under it stay inactive and their components
        /// do not run. DontDestroyOnLoad keeps them across scene loads.
        /// </summary>
        private static GameObject Holder
        {
            get
            {
                if (_holder == null)
                {
                    _holder = new GameObject("GalbeBex_Prefabs");
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }

                return _holder;
            }
        }

        public const string BannerName = "VO_GuildBanner";
        public const string LevelOpName = "VO_LevelOp";
        public const string SlopeOpName = "VO_SlopeOp";

        // Whether ZNetScene knows a prefab of this name.
        public static bool Exists(string name)
        {
            return !string.IsNullOrEmpty(name) && ZNetScene.instance != null
                && ZNetScene.instance.GetPrefab(name) != null;
        }

        // One of our own prefabs if it was built here, otherwise the one
        // ZNetScene knows.
        public static GameObject Get(string name)
        {
            GameObject own;
            // The Unity null check also rejects a stored prefab that has since been destroyed.
            if (_clones.TryGetValue(name, out own) && own != null)
            {
                return own;
            }

            return ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);
        }

        public static void RegisterInZNetScene(ZNetScene zs)
        {
            if (!GuildConfig.Enabled)
            {
                return;
            }

            // This is ZNetScene's private name-hash-to-prefab map. Prefabs must be added here as
            // well as to m_prefabs to be found by name.
            Dictionary<int, GameObject> map = Traverse.Create(zs).Field("m_namedPrefabs")
                .GetValue<Dictionary<int, GameObject>>();

            try
            {
                // The banner is built only once; later ZNetScene instances reuse the same clone.
                if (!_clones.ContainsKey(BannerName))
                {
                    CreateBanner(zs);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Creating guild prefabs failed: " + ex);
            }

            foreach (KeyValuePair<string, GameObject> pair in _clones)
            {
                // The terrain ops have no ZNetView and are skipped; only networked prefabs are
                // registered.
                if (pair.Value == null || pair.Value.GetComponent<ZNetView>() == null)
                {
                    continue;
                }

                // The Contains check keeps repeated registrations from adding duplicates.
                if (!zs.m_prefabs.Contains(pair.Value))
                {
                    zs.m_prefabs.Add(pair.Value);
                }

                // The key is the stable hash of the name, matching how the map is looked up.
                map[pair.Key.GetStableHashCode()] = pair.Value;
            }

            // This is also called from RegisterInObjectDB, since either database may be ready
            // second and AddToHammer needs both.
            AddToHammer();
        }

        // Adds the terrain ops to ObjectDB, refreshes its registers and
        // reapplies the banner recipe.
        public static void RegisterInObjectDB(ObjectDB db)
        {
            // Returns early until ObjectDB has its items loaded.
            if (!GuildConfig.Enabled || db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return;
            }

            try
            {
                EnsureTerrainOp(db, LevelOpName, 2f);
                EnsureTerrainOp(db, SlopeOpName, 1f);
                // UpdateRegisters is private and is invoked by reflection to refresh ObjectDB
                // after the additions.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Registering terrain ops failed: " + ex);
            }

            if (_clones.Count > 0)
            {
                // The banner recipe is re-resolved now that item prefabs exist. If it was built
                // before ObjectDB, its requirements may be empty.
                ApplyRules(GuildClient.Rules);
            }

            AddToHammer();
        }

        private static void EnsureTerrainOp(ObjectDB db, string name, float radius)
        {
            GameObject obj;
            // The operator object is built once and reused across ObjectDB instances; only the
            // list reference is added each time.
            if (!_clones.TryGetValue(name, out obj) || obj == null)
            {
                obj = new GameObject(name);
                obj.transform.SetParent(Holder.transform, false);

                TerrainOp op = obj.AddComponent<TerrainOp>();
                op.m_settings = new TerrainOp.Settings
                {
                    m_level = true,
                    m_levelRadius = radius,
                    m_square = true,
                    m_levelOffset = 0f,
                    m_raise = false,
                    m_smooth = false,
                    m_paintCleared = false
                };
                op.m_onPlacedEffect = new EffectList();
                _clones[name] = obj;
            }

            TerrainOp component = obj.GetComponent<TerrainOp>();
            // The Contains check keeps a reload from adding the operator twice.
            if (!db.m_terrainOps.Contains(component))
            {
                db.m_terrainOps.Add(component);
            }
        }

        // Adds the banner to the hammer's build pieces once both ObjectDB
        // and ZNetScene exist.
        public static void AddToHammer()
        {
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return;
            }

            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            if (hammer == null)
            {
                return;
            }

            PieceTable table = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (table == null)
            {
                return;
            }

            List<GameObject> added = new List<GameObject>();
            GameObject banner;
            if (_clones.TryGetValue(BannerName, out banner) && banner != null)
            {
                added.Add(banner);
                // LevelOp/SlopeOp are invisible terrain operators: they are
                // never added to the build menu.
            }

            foreach (GameObject piece in added)
            {
                if (!table.m_pieces.Contains(piece))
                {
                    table.m_pieces.Add(piece);
                }
            }
        }

        private static GameObject CloneOf(ZNetScene zs, string src, string name)
        {
            GameObject original = zs.GetPrefab(src);
            if (original == null)
            {
                Plugin.Log.LogWarning("Vanilla prefab '" + src + "' not found; " + name + " skipped.");
                return null;
            }

            // Instantiating under the inactive holder keeps the clone inactive. It keeps all of
            // the vanilla banner's components.
            GameObject clone = UnityEngine.Object.Instantiate(original, Holder.transform, false);
            clone.name = name;
            _clones[name] = clone;
            return clone;
        }

        private static void CreateBanner(ZNetScene zs)
        {
            // piece_banner02 is the fallback when piece_banner01 is not registered.
            string src = Exists("piece_banner01") ? "piece_banner01" : "piece_banner02";
            GameObject clone = CloneOf(zs, src, BannerName);
            if (clone == null)
            {
                return;
            }

            Piece p = clone.GetComponent<Piece>();
            p.m_name = "Guild banner";
            p.m_description = "Claims a territory for your guild. One banner per guild. "
                + "Press E on it to buy upgrades.";
            p.m_category = Piece.PieceCategory.Misc;
            p.m_craftingStation = null;
            p.m_canBeRemoved = true;
            // This resolves against ObjectDB.instance. If that is null, every item is skipped and
            // the banner has no requirements until ApplyRules runs.
            p.m_resources = Requirements(GuildClient.Rules.BannerRecipe);

            clone.AddComponent<GuildBanner>();
        }

        // An active, visual-only copy of a registered prefab.
        public static GameObject VisualOf(string name)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }

            GameObject clone = VisualCopy(ZNetScene.instance.GetPrefab(name));
            if (clone != null)
            {
                // The copy's own active flag comes from the prefab, so it is set explicitly once
                // stripping is done.
                clone.SetActive(true);
            }

            return clone;
        }

        // A copy that keeps only transforms, meshes and LOD groups; every
        // other component is destroyed.
        private static GameObject VisualCopy(GameObject prefab)
        {
            if (prefab == null)
            {
                return null;
            }

            // Instantiated under an inactive parent, so no component of the
            // copy wakes up before it is stripped.
            GameObject tmp = new GameObject("vo_tmp");
            tmp.SetActive(false);
            // The parent is inactive, so the copy's Awake/OnEnable never run before stripping.
            GameObject copy = UnityEngine.Object.Instantiate(prefab, tmp.transform, false);
            copy.name = "vo_part_" + prefab.name;

            // Pass 1, in reverse order: a component that others require
            // usually comes before them, so dependents go first.
            foreach (Component c in copy.GetComponentsInChildren<Component>(true).Reverse())
            {
                // A component already destroyed earlier in the snapshot compares equal to null and
                // is skipped.
                if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer || c is LODGroup)
                {
                    continue;
                }

                try
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
                catch { }
            }

            // Pass 2: whatever pass 1 could not destroy.
            foreach (Component c in copy.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer || c is LODGroup)
                {
                    continue;
                }

                try
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
                catch { }
            }

            // Detach from the temporary parent and drop it.
            copy.transform.SetParent(null, false);
            // Destroy is deferred to the end of the frame; the copy is already detached and so
            // survives.
            UnityEngine.Object.Destroy(tmp);
            return copy;
        }

        // Recipe items are resolved from the live ObjectDB; an unknown item
        // is skipped and logged.
        public static Piece.Requirement[] Requirements(string recipe)
        {
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            // Banner crafting recipe: the first level's item list.
            foreach (LevelCost level in LevelCost.ParseLevels(recipe).Take(1))
            {
                foreach (KeyValuePair<string, int> item in level.Items)
                {
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item.Key) : null;
                    // A name with no item prefab, or any name while ObjectDB is missing, is left
                    // out of the result.
                    if (prefab == null)
                    {
                        Plugin.Log.LogWarning("Unknown item in recipe: " + item.Key);
                        continue;
                    }

                    // The banner's cost is recovered when it is removed.
                    reqs.Add(new Piece.Requirement
                    {
                        m_resItem = prefab.GetComponent<ItemDrop>(),
                        m_amount = item.Value,
                        m_recover = true
                    });
                }
            }

            return reqs.ToArray();
        }

        // Applied when rules are (re)synced from the server.
        public static void ApplyRules(Rules r)
        {
            GameObject banner;
            if (_clones.TryGetValue(BannerName, out banner) && banner != null)
            {
                Piece.Requirement[] req = Requirements(r.BannerRecipe);
                // If no recipe item resolves, the banner keeps its previous requirements instead
                // of becoming free.
                if (req.Length > 0)
                {
                    banner.GetComponent<Piece>().m_resources = req;
                }
            }
        }
    }
}
