/*
 * A BepInEx plugin for valuable spawning. Its Awake binds the balance settings and installs
 * Harmony hooks on REPOLib valuable registration and on the game's LevelGenerator.Start and
 * ValuableDirector.SpawnValuable, which all route into Pools. Track records which asset bundle
 * each registered prefab came from. Once REPOLib reports every bundle loaded, the pools are
 * rebuilt and only then are the "Next level overrides" menus bound, because those menus read the
 * pack names in AllByCategory. The static fields here are shared state for Pools and Track, and
 * Instance must be set before BindOverrideOptions can run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;

namespace ValuableRebalance
{
    /// <summary>
    /// The hard dependency means BepInEx loads this plugin only when REPOLib is present.
    /// </summary>
    [BepInPlugin(Guid, "Valuable Balance", "3.3.0")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// These fields are assigned in Awake and stay null until then. The NextItem* and NextTheme
        /// entries stay null until BindOverrideOptions binds them.
        /// </summary>
        internal static ManualLogSource Log = null!;
        public const string Guid = "talreza.valuablerebalance";

        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<float> ModdedChancePerSlot = null!;
        internal static ConfigEntry<float> RethemeChance = null!;
        internal static ConfigEntry<bool> Verbose = null!;
        internal static ConfigEntry<string> NextItemPack = null!;
        internal static ConfigEntry<string> NextItemInitial = null!;
        internal static ConfigEntry<string> NextItemPage = null!;
        internal static ConfigEntry<string> NextItem = null!;
        internal static ConfigEntry<string> NextTheme = null!;
        internal static ConfigEntry<float> TIBaseBoxChance = null!;
        internal static bool TIBoxPending;
        /// <summary>
        /// Set in Awake; BindOverrideOptions and BindItemDropdown use it to reach the plugin's
        /// Config.
        /// </summary>
        internal static Plugin? Instance;
        /// <summary>
        /// Set only at the end of a successful bind, so an early return with no packs lets a later
        /// call try again.
        /// </summary>
        private static bool _overridesBound;

        /// <summary>
        /// An item picked from the override menu, plus the index of the size list where it was
        /// first found.
        /// </summary>
        internal sealed class ItemChoice
        {
            public PrefabRef Prefab = null!;
            public int Size;
        }

        /// <summary>
        /// Maps a pack name, case-insensitively, to its size-indexed prefab lists.
        /// BindOverrideOptions reads its keys and BindItemDropdown walks its lists.
        /// </summary>
        internal static readonly Dictionary<string, List<PrefabRef>[]> AllByCategory = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds only the entries on the currently shown page, keyed by the exact labels the
        /// Specific item menu offers.
        /// </summary>
        internal static readonly Dictionary<string, ItemChoice> ItemChoices = new(StringComparer.OrdinalIgnoreCase);
        // Compare the exact object, not any custom equality.
        internal sealed class RefComparer : IEqualityComparer<PrefabRef>
        {
            public bool Equals(PrefabRef? a, PrefabRef? b) => ReferenceEquals(a, b);
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, so the hash agrees
            /// with the reference comparison above.
            /// </summary>
            public int GetHashCode(PrefabRef o) => RuntimeHelpers.GetHashCode(o);
        }

        /// <summary>PrefabRef -> owning bundle name (lowercased), captured at register time
        /// by the postfix on REPOLib RegisterValuable.</summary>
        internal static readonly Dictionary<PrefabRef, string> PrefabToBundle = new(new RefComparer());

        /// <summary>
        /// Each call returns seven fresh, empty lists, one per size index 0 to 6.
        /// </summary>
        internal static List<PrefabRef>[] NewPools() => new[]
        {
            new List<PrefabRef>(), new List<PrefabRef>(), new List<PrefabRef>(),
            new List<PrefabRef>(), new List<PrefabRef>(), new List<PrefabRef>(), new List<PrefabRef>()
        };

        internal static readonly HashSet<string> SprinkleCats = new();
        internal static readonly Dictionary<string, List<PrefabRef>[]> SprinkleBySize = new();

        internal static readonly Dictionary<LevelValuables, List<PrefabRef>[]> PresetNativeBySize = new();
        /// <summary>
        /// Starts as empty pools so readers never see null before pools are built.
        /// </summary>
        internal static List<PrefabRef>[] NativeNow = NewPools();
        internal static bool PoolsBuilt;
        internal static object? CurrentLevel;
        internal static bool RethemeActive;
        internal static string? RethemeCategory;
        internal static ItemChoice? ForcedItem;
        internal static bool ManualThemeActive;

        /// <summary>
        /// Instance and Log are set first because the patch handlers and the bundle-load callback
        /// use them.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Enabled = Config.Bind("Balance", "Enabled", true, "Master switch.");
            ModdedChancePerSlot = Config.Bind("Balance", "ModdedChancePerSlot", 0.06f,
                "Chance (0-1) each valuable spawn is a global modded item instead of the map's native loot. ~0.06 => roughly 1-2 modded items per map.");
            RethemeChance = Config.Bind("Balance", "RethemeChance", 0.02f,
                "Chance (0-1) an entire map is re-themed so every valuable comes from a single global pack (all-Pokemon map, etc.).");
            Verbose = Config.Bind("Balance", "Verbose", false, "Log pool sizes, sprinkle categories, and per-map re-theme rolls.");
            // Only this setting carries a config range; the chances above have no range set here.
            TIBaseBoxChance = Config.Bind("Balance", "TIBaseBoxChancePerLevel", 0.1f,
                new ConfigDescription("Chance (0-1) per level that the level's first Wide valuable spot holds the base Twilight Imperium box. It is the only Wide item in its pack, and modded items get only a few percent of spots split across every pack, so without this it almost never spawns.", new AcceptableValueRange<float>(0f, 1f)));

            // All patching is wrapped so that a failure is logged instead of escaping Awake.
            try
            {
                var harmony = new Harmony(Guid);
                // If this lookup fails, nothing is patched and nothing is logged, so
                // PrefabToBundle simply stays empty.
                var regMethod = AccessTools.Method(typeof(Valuables), "RegisterValuable", new[] { typeof(ValuableContent) });
                if (regMethod != null)
                    harmony.Patch(regMethod, postfix: new HarmonyMethod(typeof(Track).GetMethod(nameof(Track.Post))));
                var initialMethod = AccessTools.Method(typeof(Valuables), "RegisterInitialValuables");
                // Pools.OnDrain runs after REPOLib's initial registration, and again from the
                // bundle-load callback below.
                if (initialMethod != null)
                    harmony.Patch(initialMethod, postfix: new HarmonyMethod(typeof(Pools).GetMethod(nameof(Pools.OnDrain))));
                else
                    Log.LogWarning("ValuableBalance: RegisterInitialValuables not found.");
                var startMethod = AccessTools.Method(typeof(LevelGenerator), "Start");
                if (startMethod != null)
                    harmony.Patch(startMethod, prefix: new HarmonyMethod(typeof(Pools).GetMethod(nameof(Pools.OnLevelStart))));
                var spawnMethod = AccessTools.Method(typeof(ValuableDirector), "SpawnValuable");
                if (spawnMethod != null)
                    harmony.Patch(spawnMethod, prefix: new HarmonyMethod(typeof(Pools).GetMethod(nameof(Pools.OnSpawn))));
                else
                    Log.LogWarning("ValuableBalance: ValuableDirector.SpawnValuable not found; per-slot balancing disabled.");
                // OnDrain must run before BindOverrideOptions, which builds its pack list from
                // AllByCategory. Errors are caught here so they do not propagate into
                // BundleLoader's event.
                BundleLoader.OnAllBundlesLoaded += () =>
                {
                    try { Pools.OnDrain(); BindOverrideOptions(); }
                    catch (Exception x) { Log.LogError("ValuableBalance: pool rebuild (post-bundle-load) failed: " + x); }
                };
                Log.LogInfo("ValuableBalance: armed (level-aware native pools + global sprinkle + rare re-theme).");
            }
            catch (Exception e) { Log.LogError("ValuableBalance: setup failed: " + e); }
        }

        /// <summary>
        /// Binds the override menus only once. If no packs exist yet, it warns and leaves
        /// _overridesBound false.
        /// </summary>
        private static void BindOverrideOptions()
        {
            if (_overridesBound) return;
            var packs = AllByCategory.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            if (packs.Length == 0) { Log.LogWarning("ValuableBalance: no valuable packs available for overrides."); return; }
            // "None" comes first and is the default, meaning no pack is selected.
            var packChoices = new[] { "None" }.Concat(packs).ToArray();
            NextItemPack = Instance!.Config.Bind("Next level overrides", "Item pack", "None",
                new ConfigDescription("Choose a pack and item initial, save, then reopen this menu to select its item.",
                    new AcceptableValueList<string>(packChoices)));
            // Builds 37 choices: All, A to Z, then 0 to 9.
            var initialChoices = new[] { "All" }.Concat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".Select(c => c.ToString())).ToArray();
            NextItemInitial = Instance.Config.Bind("Next level overrides", "Item initial", "All",
                new ConfigDescription("Filter the item selector by its first letter. Use All for small packs.",
                    new AcceptableValueList<string>(initialChoices)));
            // Offers pages 1 to 40; at 50 items per page that covers up to 2000 items in one pack.
            NextItemPage = Instance.Config.Bind("Next level overrides", "Item page", "1",
                new ConfigDescription("Item choices are alphabetical, 50 per page. Use page 1 for small packs.",
                    new AcceptableValueList<string>(Enumerable.Range(1, 40).Select(n => n.ToString()).ToArray())));
            NextTheme = Instance.Config.Bind("Next level overrides", "Full theme", "None",
                new ConfigDescription("One-shot: all next-level valuable slots use this pack. Smaller items fill large slots when needed.",
                    new AcceptableValueList<string>(packChoices)));
            // Item choices are conditional and paginated so the bound option list stays small.
            BindItemDropdown();
            // Changing the pack, initial or page clears the chosen item, then rebuilds the menu so
            // its choices match the new filter.
            NextItemPack.SettingChanged += (_, __) => { if (NextItem != null) NextItem.Value = "None"; BindItemDropdown(); };
            NextItemInitial.SettingChanged += (_, __) => { if (NextItem != null) NextItem.Value = "None"; BindItemDropdown(); };
            NextItemPage.SettingChanged += (_, __) => { if (NextItem != null) NextItem.Value = "None"; BindItemDropdown(); };
            _overridesBound = true;
            Log.LogInfo($"ValuableBalance: next-level override selectors ready ({packs.Length} packs). Save after choosing a pack, then reopen Mods to choose its item.");
        }

        /// <summary>
        /// The entry is removed and bound again because its AcceptableValueList is fixed at bind
        /// time, so new choices need a new entry.
        /// </summary>
        private static void BindItemDropdown()
        {
            var itemDef = new ConfigDefinition("Next level overrides", "Specific item");
            if (NextItem != null) Instance!.Config.Remove(itemDef);
            ItemChoices.Clear();
            var pack = NextItemPack?.Value;
            // An empty or unknown pack leaves ItemChoices empty, so the menu offers only "None".
            if (!string.IsNullOrEmpty(pack) && AllByCategory.TryGetValue(pack, out var lists))
            {
                // Compares by reference, so a prefab listed under several sizes is added once,
                // with the lowest size index where it appears.
                var seen = new HashSet<PrefabRef>(new RefComparer());
                for (var size = 0; size < lists.Length; size++)
                foreach (var r in lists[size])
                    if (r != null && seen.Add(r))
                    {
                        var key = Pools.ReadableName(r);
                        // Items without a readable name are left out because they cannot be shown
                        // as a label.
                        if (string.IsNullOrEmpty(key)) continue;
                        var initial = NextItemInitial?.Value;
                        // The initial is a case-insensitive prefix test, so "V" matches both
                        // "Vase" and "vase". "All" or an empty value lets everything through.
                        if (string.IsNullOrEmpty(initial) || initial == "All" || key.StartsWith(initial, StringComparison.OrdinalIgnoreCase))
                        {
                            var choiceKey = key;
                            // Repeated names get numbered labels: three items named Vase become
                            // "Vase", "Vase #2" and "Vase #3".
                            var suffix = 2;
                            while (ItemChoices.ContainsKey(choiceKey))
                            {
                                choiceKey = key + " #" + suffix;
                                suffix++;
                            }
                            ItemChoices[choiceKey] = new ItemChoice { Prefab = r, Size = size };
                        }
                    }
            }
            // A value that is not a number gives page 1, and 0 or less is raised to 1. Page 3
            // skips 100 sorted items and takes the next 50; a page past the end yields no items.
            var page = int.TryParse(NextItemPage?.Value, out var p) ? Math.Max(1, p) : 1;
            var shown = ItemChoices.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Skip((page - 1) * 50).Take(50).ToArray();
            // ItemChoices is refilled with just this page, so a label chosen in the menu can be
            // looked up directly.
            ItemChoices.Clear();
            foreach (var kv in shown) ItemChoices[kv.Key] = kv.Value;
            var choices = new[] { "None" }.Concat(ItemChoices.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)).ToArray();
            // The new entry defaults to "None", with the current page's labels sorted after it.
            NextItem = Instance!.Config.Bind(itemDef, "None", new ConfigDescription("One-shot: replace the first valuable in the next level with this item.", new AcceptableValueList<string>(choices)));
        }
    }

    // --------------------------------------------------------------------
    // Track: record PrefabRef -> owning bundle at register time (Post patch
    // on REPOLib RegisterValuable).
    // --------------------------------------------------------------------
    internal static class Track
    {
        /// <summary>
        /// Harmony fills __0 with the first argument and __result with the return value. The bundle
        /// name is stored in lowercase, and registering the same prefab object again overwrites its
        /// entry. All errors are swallowed so registration itself is never interrupted.
        /// </summary>
        public static void Post(ValuableContent __0, PrefabRef? __result)
        {
            try
            {
                if (__result == null || __0 == null || __0.Bundle == null) return;
                var b = __0.Bundle.name?.ToLowerInvariant();
                if (!string.IsNullOrEmpty(b))
                    Plugin.PrefabToBundle[__result] = b!;
            }
            catch { }
        }
    }
}
