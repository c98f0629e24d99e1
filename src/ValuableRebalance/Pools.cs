using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValuableRebalance
{
    /// <summary>
    /// Builds per-size valuable pools once per session and replaces the valuable chosen for each
    /// spawn slot. Every pool array holds seven lists indexed by the volume type, 0 to 6, in the
    /// order tiny, small, medium, big, wide, tall, veryTall.
    /// </summary>
    internal static class Pools
    {
        // Environment health check (once per session). Lists every registered "global" sprinkle pack.
        // If an installed loot mod is MISSING from that list, it registered nothing this build and is
        // dead weight.
        private static bool _healthDone;

        // Which mod "pack" (its source AssetBundle) a valuable comes from. The loot pack is the
        // authority and is almost always its own AssetBundle; vanilla items are in the game's
        // internal bundle, so that (and everything else we can't place) lands in "Vanilla".
        private static string Category(PrefabRef pr, Dictionary<string, string> index)
        {
            // Reading the bundle can throw for some refs. Any failure falls through to the
            // resource map and then the bundle index, so one bad ref never aborts discovery.
            try
            {
                AssetBundle b = pr.Bundle;
                if (b != null)
                {
                    string n = b.name?.ToLowerInvariant();
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch { }

            // Null from both lookups means "unplaced". Callers file that under "Vanilla" in
            // AllByCategory and never treat it as a sprinkle pack.
            if (Plugin.PrefabToBundle.TryGetValue(pr, out string fromResources)) return fromResources;
            return SourceFromBundleIndex(pr, index);
        }

        // ------------------------------------------------------------------
        // Discovery (runs once the game data is ready)
        // ------------------------------------------------------------------
        public static void OnDrain()
        {
            // With the mod disabled, PoolsBuilt is never set, so OnLevelStart and OnSpawn stay
            // inert too.
            if (!Plugin.Enabled.Value) return;
            try
            {
                // Clearing first lets a repeat drain rebuild from scratch instead of appending
                // duplicates to the old pools.
                Plugin.SprinkleCats.Clear();
                Plugin.SprinkleBySize.Clear();
                Plugin.PresetNativeBySize.Clear();
                Plugin.AllByCategory.Clear();

                // Resource-leaf -> AssetBundle-name index. PrefabRef.Bundle returns NULL for everything
                // that is a real prefabPath, even though PrefabName holds the full path INCLUDING the
                // bundle folder ("assets/secretunlockersui/prefabs/valuable_something.prefab"). One
                // up-front bundle scan lets us assign every valuable to the bundle that really shipped
                // it, instead of dumping everything into "vanilla".
                var byLeaf = BuildAssetBundleIndex();

                // Presets are enumerated from loaded objects, so only presets already in memory at
                // drain time get a native pool.
                var lvs = Resources.FindObjectsOfTypeAll<LevelValuables>().Where(lv => lv != null).ToList();

                // theme scoping: a loot mod's valuable presets = the presets in the installed theme
                // packs (the Generic preset is the universal baseline, not a map theme)
                foreach (var lv in lvs)
                {
                    // Only presets whose name contains "Generic" (any case) decide which packs
                    // count as global. A pack that appears only in themed presets stays native to
                    // those maps.
                    if (lv.name == null || lv.name.IndexOf("Generic", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    foreach (var list in Lists(lv))
                    {
                        if (list == null) continue;
                        foreach (var pr in list)
                        {
                            if (pr == null) continue;
                            string cat = Category(pr, byLeaf);
                            if (!string.IsNullOrEmpty(cat)) Plugin.SprinkleCats.Add(cat);
                        }
                    }
                }
                // No Generic preset found? then don't gate anything — any non-vanilla pack is global.
                if (Plugin.SprinkleCats.Count == 0)
                {
                    foreach (var lv in lvs)
                        foreach (var list in Lists(lv))
                        {
                            if (list == null) continue;
                            foreach (var pr in list)
                            {
                                if (pr == null) continue;
                                string cat = Category(pr, byLeaf);
                                if (!string.IsNullOrEmpty(cat)) Plugin.SprinkleCats.Add(cat);
                            }
                        }
                    if (Plugin.SprinkleCats.Count > 0)
                        Plugin.Log.LogWarning("ValuableBalance: no 'Generic' preset found; treating all mod categories as global (theme-scoping disabled).");
                }

                // These sets compare refs with RefComparer, so one item listed in several presets
                // lands in each category or global pool once. The first preset and size
                // encountered wins.
                var globalSeen = new HashSet<PrefabRef>(new Plugin.RefComparer());
                var categorySeen = new HashSet<PrefabRef>(new Plugin.RefComparer());

                // Every preset still gets its own native pool, even when all of its items went
                // global, so EnsureNative can find each preset by key.
                foreach (var lv in lvs)
                {
                    var native = Plugin.NewPools();
                    Plugin.PresetNativeBySize[lv] = native;

                    var lists = Lists(lv);
                    // The seven sizes line up with Lists() and with the 0..6 VolumeType range
                    // checked in OnSpawn.
                    for (int s = 0; s < lists.Length; s++)
                    {
                        if (lists[s] == null) continue;
                        foreach (var pr in lists[s])
                        {
                            if (pr == null) continue;
                            string cat = Category(pr, byLeaf);

                            // AllByCategory holds every item exactly once, global or not. Manual
                            // themes and the TI box fallback read from it.
                            if (categorySeen.Add(pr))
                            {
                                string categoryKey = string.IsNullOrEmpty(cat) ? "Vanilla" : cat;
                                if (!Plugin.AllByCategory.TryGetValue(categoryKey, out var categoryPools))
                                {
                                    categoryPools = Plugin.NewPools();
                                    Plugin.AllByCategory[categoryKey] = categoryPools;
                                }
                                categoryPools[s].Add(pr);
                            }

                            // An item is either global sprinkle or native, never both. Global
                            // items are left out of every map's native pool.
                            if (!string.IsNullOrEmpty(cat) && Plugin.SprinkleCats.Contains(cat))
                            {
                                // visitor loot -> course-wide global pool for its pack
                                if (globalSeen.Add(pr))
                                {
                                    if (!Plugin.SprinkleBySize.TryGetValue(cat, out var gp))
                                    {
                                        gp = Plugin.NewPools();
                                        Plugin.SprinkleBySize[cat] = gp;
                                    }
                                    gp[s].Add(pr);
                                }
                            }
                            else
                            {
                                // map stock (or vanilla) -> kept native to its original spot
                                native[s].Add(pr);
                            }
                        }
                    }
                }

                // Set only after every pool is filled. If an exception occurs earlier, it stays
                // false and spawning is left to the game.
                Plugin.PoolsBuilt = true;

                int totalGlobal = Plugin.SprinkleBySize.Values.Sum(p => p.Sum(l => l.Count));
                Plugin.Log.LogInfo($"ValuableBalance: pools built - {Plugin.SprinkleCats.Count} global sprinkle pack(s) ({totalGlobal} items), {Plugin.PresetNativeBySize.Count} map preset(s) kept native.");
                foreach (var cat in Plugin.SprinkleCats.OrderBy(x => x))
                {
                    int tot = Plugin.SprinkleBySize.TryGetValue(cat, out var p) ? p.Sum(l => l.Count) : 0;
                    Plugin.Log.LogInfo($"ValuableBalance:   [sprinkle] '{cat}': {tot} item(s)");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("ValuableBalance: pool build failed: " + e);
            }
        }

        // ------------------------------------------------------------------
        // Per-level theme decision
        // ------------------------------------------------------------------
        public static void OnLevelStart()
        {
            // Per-level state is reset before the enabled check, so a level started while disabled
            // carries no leftover theme or forced item.
            Plugin.RethemeActive = false;
            Plugin.RethemeCategory = null;
            Plugin.ManualThemeActive = false;
            Plugin.ForcedItem = null;
            // Nulling CurrentLevel makes the next EnsureNative rebuild even when the new level
            // reuses the same Level object.
            Plugin.CurrentLevel = null;                 // force the map preset to be re-snapshotted
            Plugin.TIBoxPending = false;                // one-shot base-TI box, cleared each level

            if (!Plugin.Enabled.Value || !Plugin.PoolsBuilt) return;

            // [TI-BOX] rolled on every level, independent of the one-time health check below.
            try
            {
                // Only the host rolls, because clients never replace spawns. The roll happens only
                // when the pack supplies a Wide item.
                if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel()
                    && TIBaseBox() != null && UnityEngine.Random.value < Plugin.TIBaseBoxChance.Value)
                {
                    Plugin.TIBoxPending = true;
                    Plugin.Log.LogInfo("ValuableBalance: [TI-BOX] this level's first Wide valuable spot will hold the base Twilight Imperium box.");
                }
            }
            catch { }

            // The flag is set before the call, so a throwing health check is never retried this
            // session.
            if (!_healthDone)
            {
                _healthDone = true;
                try { HealthCheck(); }
                catch (Exception e) { Plugin.Log.LogWarning("ValuableBalance: health check failed: " + e.Message); }
            }

            try
            {
                // A forced item is accepted only if its prefab loads and it has a resource path.
                // Otherwise the host's choice is reset to "None" so it doesn't fail again next
                // level.
                if (SemiFunc.IsMasterClientOrSingleplayer() && Plugin.NextItem != null
                    && Plugin.ItemChoices.TryGetValue(Plugin.NextItem.Value, out var choice))
                {
                    GameObject prefab = null;
                    try { prefab = choice.Prefab.Prefab; } catch { }
                    if (prefab != null && !string.IsNullOrEmpty(choice.Prefab.ResourcePath))
                    {
                        Plugin.ForcedItem = choice;
                        Plugin.Log.LogInfo($"ValuableBalance: next level will contain '{Plugin.NextItem.Value}'.");
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"ValuableBalance: selected item '{Plugin.NextItem.Value}' has no spawnable prefab; override cleared.");
                        Plugin.NextItem.Value = "None";
                    }
                }

                // A manual theme is an explicit promise from the host. Use it even if that
                // theme has placeholder support valuables, because Level.ValuableSpawn can
                // intentionally leave vanilla remnants alone for semantically absent sizes.
                if (SemiFunc.IsMasterClientOrSingleplayer() && Plugin.NextTheme != null
                    && Plugin.AllByCategory.TryGetValue(Plugin.NextTheme.Value, out var themePools)
                    && themePools.Any(pool => pool.Count > 0))
                {
                    // A manual theme needs only one non-empty size. Empty sizes are covered by
                    // RandomFromTheme's cross-size fallback.
                    Plugin.RethemeCategory = Plugin.NextTheme.Value;
                    Plugin.RethemeActive = true;
                    Plugin.ManualThemeActive = true;
                    Plugin.Log.LogInfo($"ValuableBalance: next level forced to '{Plugin.RethemeCategory}' loot.");
                }
                else if (Plugin.SprinkleCats.Count > 0 && UnityEngine.Random.value < Plugin.RethemeChance.Value)
                {
                    // The random theme is picked only from sprinkle packs. Vanilla and map-native
                    // categories are never chosen here.
                    var cats = Plugin.SprinkleCats.ToList();           // global packs only; never vanilla
                    Plugin.RethemeCategory = cats[UnityEngine.Random.Range(0, cats.Count)];
                    Plugin.RethemeActive = true;
                    Plugin.Log.LogInfo($"ValuableBalance: THEMED MAP - all valuables from '{Plugin.RethemeCategory}'.");
                }
            }
            catch { }
        }

        // Snapshot the spawn maps' NATIVE spawn lists on first use, (re)built whenever the current level
        // preset changes. Used for map stock + the "unregistered custom item" fallback. Items that went
        // into a global pack pool are EXCLUDED, so they aren't counted as map stock.
        private static void EnsureNative(Level lvl)
        {
            // The reference comparison skips Unity's overloaded ==, so a destroyed Level is still
            // recognised as the same object and no rebuild happens.
            if ((object)lvl == Plugin.CurrentLevel) return;
            Plugin.CurrentLevel = lvl;

            var native = Plugin.NewPools();
            try
            {
                if (lvl != null && lvl.ValuablePresets != null)
                {
                    // This deduplicates across all of the level's presets. With presets A and B
                    // sharing an item, it appears once in NativeNow, keeping the odds uniform per
                    // distinct item.
                    var seen = new HashSet<PrefabRef>(new Plugin.RefComparer());
                    foreach (var lv in lvl.ValuablePresets)
                    {
                        if (lv == null) continue;
                        if (!Plugin.PresetNativeBySize.TryGetValue(lv, out var pools)) continue;
                        for (int s = 0; s < pools.Length; s++)
                            foreach (var pr in pools[s])
                                if (pr != null && seen.Add(pr)) native[s].Add(pr);
                    }
                }
            }
            catch { }
            // NativeNow is replaced even when the build throws. It may then be empty or partial,
            // but it is never null.
            Plugin.NativeNow = native;
        }

        // ------------------------------------------------------------------
        // Spawn interception
        // ------------------------------------------------------------------
        public static void OnSpawn(ref PrefabRef _valuable, ValuableVolume _volume, string _path)
        {
            try
            {
                if (!Plugin.Enabled.Value || !Plugin.PoolsBuilt) return;
                if (_volume == null) return;
                // Only the host edits the chosen prefab. Clients keep the game's pick and receive
                // the host's spawn.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;   // host decides; MP syncs

                int size = (int)_volume.VolumeType;
                // A volume type outside 0..6 has no pool, so the game's own choice is kept.
                if (size < 0 || size > 6) return;

                Level curLevel = null;
                try { curLevel = LevelGenerator.Instance != null ? LevelGenerator.Instance.Level : null; } catch { }
                EnsureNative(curLevel);

                PrefabRef pick = null;
                // Priority order: forced item, then manual theme, then TI box, then random theme,
                // then per-slot sprinkle, then native. Each slot takes the first branch that
                // applies.
                bool guaranteed = Plugin.ForcedItem != null;
                bool tiBoxPlaced = false;

                if (guaranteed)
                {
                    // The forced item goes into the first slot reached regardless of size. The
                    // warning only reports a mismatch.
                    pick = Plugin.ForcedItem.Prefab;
                    if (size != Plugin.ForcedItem.Size)
                        Plugin.Log.LogWarning($"ValuableBalance: forced item uses size {Plugin.ForcedItem.Size} in first available size {size} slot.");
                }
                else if (Plugin.ManualThemeActive
                         && Plugin.RethemeCategory != null
                         && Plugin.AllByCategory.TryGetValue(Plugin.RethemeCategory, out var themeForced))
                {
                    pick = RandomFromTheme(themeForced, size);
                }
                else if (Plugin.TIBoxPending && size == 4
                         && TIBaseBox() is PrefabRef tiBox)
                {
                    pick = tiBox;
                    tiBoxPlaced = true;
                }
                else if (Plugin.RethemeActive && Plugin.RethemeCategory != null
                         && Plugin.SprinkleBySize.TryGetValue(Plugin.RethemeCategory, out var themed))
                {
                    // Sprinkle pools, not AllByCategory, back random themes. A size the pack lacks
                    // falls back to map stock in that same size.
                    pick = RandomFrom(themed[size]) ?? RandomFrom(Plugin.NativeNow[size]);
                }
                else if (UnityEngine.Random.value < Plugin.ModdedChancePerSlot.Value && Plugin.SprinkleCats.Count > 0)
                {
                    // Only packs with items of this size take part. Each usable pack then gets an
                    // equal chance whatever its item count, so a 2-item pack is as likely as a
                    // 50-item one.
                    var usable = Plugin.SprinkleCats.Where(c => Plugin.SprinkleBySize.TryGetValue(c, out var bp) && bp[size].Count > 0).ToList();
                    if (usable.Count > 0)
                        pick = RandomFrom(Plugin.SprinkleBySize[usable[UnityEngine.Random.Range(0, usable.Count)]][size]);
                    else
                        pick = RandomFrom(Plugin.NativeNow[size]);
                }
                else
                {
                    pick = RandomFrom(Plugin.NativeNow[size]);
                }

                // If the pick is null or its prefab won't load, _valuable is left as the game
                // chose, and one-shot flags stay pending for a later slot.
                if (pick != null)
                {
                    GameObject go = null;
                    try { go = pick.Prefab; } catch { }
                    if (go != null)
                    {
                        _valuable = pick;
                        if (guaranteed)
                        {
                            Plugin.Log.LogInfo($"ValuableBalance: guaranteed '{Plugin.NextItem.Value}' at {_volume.transform.position}.");
                            Plugin.ForcedItem = null;
                            Plugin.NextItem.Value = "None";
                        }
                        if (tiBoxPlaced)
                        {
                            Plugin.TIBoxPending = false;
                            Plugin.Log.LogInfo($"ValuableBalance: [TI-BOX] placed the base Twilight Imperium box in a Wide spot at {_volume.transform.position}.");
                        }
                    }
                }
                // The manual theme choice is consumed on the first spawn, so the host setting
                // applies to one level only. ManualThemeActive keeps the theme for the rest of
                // this level.
                if (Plugin.ManualThemeActive && Plugin.NextTheme != null && Plugin.NextTheme.Value != "None")
                    Plugin.NextTheme.Value = "None";
            }
            catch { }
        }

        // ---- Environment health check -------------------------------------
        // Count every loot pack, how many of its items register, and detect BROKEN ones. "X packs loaded"
        // is not enough to know a pack is working: a loot mod can load a broken addon (missing model /
        // material) that the game spawns as a generic placeholder box — so it "registers" but does
        // nothing. Every global pack pool and every map preset's native pool is scanned for such items.
        private static void HealthCheck()
        {
            // The health check runs once, on the first level after pools are built, so counts
            // reflect that drain.
            int totalNative = Plugin.PresetNativeBySize.Values.Sum(p => p.Sum(l => l.Count));

            Plugin.Log.LogInfo($"===== ValuableBalance HEALTH CHECK: {Plugin.SprinkleCats.Count} global loot pack(s), {Plugin.PresetNativeBySize.Count} map preset(s), {totalNative} native items =====");
            foreach (var cat in Plugin.SprinkleCats.OrderBy(x => x))
            {
                int n = Plugin.SprinkleBySize.TryGetValue(cat, out var p) ? p.Sum(l => l.Count) : 0;
                Plugin.Log.LogInfo($"  [global pack] {cat}: {n} valuable(s)");
            }
            Plugin.Log.LogInfo("  (If a global loot mod you installed is NOT listed above, it registered nothing = broken.)");

            var seen = new HashSet<PrefabRef>(new Plugin.RefComparer());
            int checkedCount = 0, unresolved = 0;
            var broken = new List<string>();

            void Scan(List<PrefabRef>[] pools, string tag)
            {
                for (int s = 0; s < pools.Length; s++)
                    foreach (var pr in pools[s])
                    {
                        // Refs are shared with the set across both scans. An item in a global pool
                        // is then not scanned again under a native tag.
                        if (pr == null || !seen.Add(pr)) continue;
                        GameObject go = null;
                        try { go = pr.Prefab; } catch { }
                        // Refs whose prefab fails to load are counted as unresolved, not broken.
                        if (go == null) { unresolved++; continue; }
                        checkedCount++;
                        if (RendersAsPlaceholder(go)) broken.Add("'" + go.name + "' (" + tag + ")");
                    }
            }

            foreach (var kv in Plugin.SprinkleBySize) Scan(kv.Value, kv.Key);   // global packs
            foreach (var kv in Plugin.PresetNativeBySize) Scan(kv.Value, "native:" + kv.Key.name);

            if (broken.Count > 0)
            {
                Plugin.Log.LogWarning($"ValuableBalance: {broken.Count} valuable(s) render as a PLACEHOLDER box (missing model/material) - likely broken:");
                foreach (var b in broken) Plugin.Log.LogWarning("  [broken-render] " + b);
            }
            else
            {
                Plugin.Log.LogInfo($"ValuableBalance: no placeholder-render valuables among {checkedCount} checked ({unresolved} unresolved).");
            }
        }

        // True when the valuable can't render its own MODEL: it has no renderer at all, or every material
        // on its renderers is missing, a built-in default one, or on the error shader. A single own
        // material with any other shader counts as rendering correctly; a null shader (e.g. a sprite whose
        // shader was stripped) is accepted as well, so sprite-only parts aren't flagged.
        private static bool RendersAsPlaceholder(GameObject go)
        {
            var rends = go.GetComponentsInChildren<Renderer>(true);
            // Renderers are taken with includeInactive true, so a model whose parts start disabled
            // still counts as renderable.
            if (rends == null || rends.Length == 0) return true;   // no renderable part at all -> placeholder
            foreach (var r in rends)
            {
                if (r == null) continue;
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    string mn = m.name ?? "";
                    if (mn.StartsWith("Default-") || mn.StartsWith("Sprites-Default")) continue;
                    // One material that isn't a default and isn't on the error shader is enough to
                    // pass the whole object.
                    if (m.shader == null || m.shader.name != "Hidden/InternalErrorShader") return false;  // own material that renders
                }
            }
            return true;   // only missing, default or error-shader materials -> placeholder
        }

        // The first Twilight Imperium valuable of the Wide size (index 4), taken from its global pack
        // pool or else from its full category. Null when that pack isn't installed.
        internal static PrefabRef TIBaseBox()
        {
            // Index 4 is lv.wide in Lists(), the Wide size OnSpawn checks.
            const int WideValuableType = 4;
            if (Plugin.SprinkleBySize.TryGetValue("twilightimperiumvaluables", out var sprinkle)
                && sprinkle[WideValuableType].Count > 0)
                return sprinkle[WideValuableType][0];

            if (Plugin.AllByCategory.TryGetValue("twilightimperiumvaluables", out var all)
                && all[WideValuableType].Count > 0)
                return all[WideValuableType][0];

            return null;
        }

        private static List<PrefabRef>[] Lists(LevelValuables lv) =>
            new[] { lv.tiny, lv.small, lv.medium, lv.big, lv.wide, lv.tall, lv.veryTall };

        private static PrefabRef RandomFrom(List<PrefabRef> list)
        {
            if (list == null || list.Count == 0) return null;
            // Range(int, int) excludes the upper bound, so every index 0..Count-1 is reachable.
            return list[UnityEngine.Random.Range(0, list.Count)];
        }

        // Resource path (".../Valuables/Valuable whatever") -> plain item name ("whatever").
        internal static string ReadableName(PrefabRef pr)
        {
            try
            {
                string pn = pr.PrefabName;
                if (string.IsNullOrEmpty(pn)) return "";
                int slash = pn.LastIndexOfAny(new[] { '/', '\\' });
                string leaf = (slash >= 0 ? pn.Substring(slash + 1) : pn).Trim();
                // The prefix is stripped only when something follows it. "Valuable - Vase" gives
                // "Vase", while a bare "Valuable" is kept.
                if (leaf.StartsWith("Valuable", StringComparison.OrdinalIgnoreCase) && leaf.Length > 8)
                    leaf = leaf.Substring(8).Trim(' ', '-', '_');
                return leaf;
            }
            catch { return ""; }
        }

        // Map every bundle-loaded prefab by its lowercase leaf filename -> the AssetBundle that shipped it.
        // Streamed scene bundles are skipped (they hold levels, not valuables). Used to resolve the loot
        // pack for pools whose PrefabRef.Bundle is null (see Category()).
        private static Dictionary<string, string> BuildAssetBundleIndex()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ab in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (ab == null) continue;
                string key = ab.name?.ToLowerInvariant();
                if (string.IsNullOrEmpty(key)) continue;
                string[] names;
                try
                {
                    // The scene bundle check sits inside the try because querying an unloaded
                    // bundle can throw. Such bundles are skipped.
                    if (ab.isStreamedSceneAssetBundle) continue;
                    names = ab.GetAllAssetNames();
                }
                catch { continue; }

                foreach (var n in names)
                {
                    if (n == null || !n.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
                    string leaf = LeafName(n);
                    // When two bundles ship the same leaf name, whichever GetAllLoadedAssetBundles
                    // lists first owns it. Later bundles can't reclaim it.
                    if (leaf.Length == 0 || map.ContainsKey(leaf)) continue;   // first bundle to claim a name wins
                    map[leaf] = key;
                }
            }
            return map;
        }

        // Resolve a valuable to its source bundle via its resource-path leaf (PrefabName carries the
        // folder, e.g. "assets/x/prefabs/valuable_y.prefab"; PrefabRef.Bundle is null for it).
        private static string SourceFromBundleIndex(PrefabRef pr, Dictionary<string, string> index)
        {
            try
            {
                string leaf = LeafName(pr.PrefabName);
                if (leaf.Length > 0 && index.TryGetValue(leaf, out var src)) return src;
            }
            catch { }
            return null;
        }

        // "assets/secretunlockersui/prefabs/valuable_secretunlockerui.prefab" -> "valuable_secretunlockerui".
        // Collapses "Valuables/valuable_x" and "valuable_x" onto the same key.
        private static string LeafName(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            int slash = path.LastIndexOfAny(new[] { '/', '\\' });
            if (slash >= 0) path = path.Substring(slash + 1);
            // 7 is the length of ".prefab".
            if (path.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) path = path.Substring(0, path.Length - 7);
            return path.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Empty sizes are searched downward first, then upward. For preferred size 3, the order is
        /// 3, 2, 1, 0, 4, 5, 6. Null only if every size is empty.
        /// </summary>
        private static PrefabRef RandomFromTheme(List<PrefabRef>[] pools, int preferredSize)
        {
            var preferred = RandomFrom(pools[preferredSize]);
            if (preferred != null) return preferred;

            // Another mod/theme may define this size. It is an intentional cross-size fallback.
            for (int s = preferredSize - 1; s >= 0; s--)
            {
                var pick = RandomFrom(pools[s]);
                if (pick != null) return pick;
            }
            for (int s = preferredSize + 1; s < pools.Length; s++)
            {
                var pick = RandomFrom(pools[s]);
                if (pick != null) return pick;
            }
            return null;
        }
    }
}
