/*
 * These tests check each job of the plugin against the single host that PluginFixture loads.
 * HostTest's constructor resets the options and clears the captured console before each test. Each
 * test then starts levels through Host.StartLevel and calls Spawn with a game pick, reading back
 * which valuable actually spawned. They assert on that name, on the log text, on the saved config,
 * and on the plugin's pools and option values. A test that changes shared state, such as a preset
 * list or a prefab, restores it in a finally block because later tests reuse it.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using ValuableRebalance;
using Xunit;

// One test a job of ../shared/JOBS.md.
public class JobTests : HostTest
{
    public JobTests(PluginFixture host) : base(host) { }

    [Fact]
    public void Job1_LoadAndArm_BindsTheOptionsPatchesTheHooksAndArms()
    {
        // ConfigAfterLoad is read straight after the plugin loads. The stub writes bools through
        // Convert.ToString, which gives "True".
        Assert.Contains("[Balance]\nEnabled = True\nModdedChancePerSlot = 0.06\nRethemeChance = 0.02\nVerbose = False\nTIBaseBoxChancePerLevel = 0.1\n",
            _host.ConfigAfterLoad.Replace("\r", ""));
        Assert.Contains("ValuableBalance: armed", _host.LogAfterLoad);
        // The clamp keeps the value within the option's range, so 3 reads back as 1.
        Plugin.TIBaseBoxChance.Value = 3;
        Assert.Equal(1f, Plugin.TIBaseBoxChance.Value);
        // Each tuple gives the patched type and method, the plugin's hook name, and whether the
        // hook must be a prefix rather than a postfix.
        foreach (var (type, method, hook, prefix) in new[]
                 {
                     (typeof(Valuables), "RegisterValuable", "Post", false), (typeof(Valuables), "RegisterInitialValuables", "OnDrain", false),
                     (typeof(LevelGenerator), "Start", "OnLevelStart", true), (typeof(ValuableDirector), "SpawnValuable", "OnSpawn", true)
                 })
        {
            var patches = Harmony.GetPatchInfo(AccessTools.Method(type, method));
            Assert.Contains(prefix ? patches.Prefixes : patches.Postfixes, p => p.owner == Plugin.Guid && p.PatchMethod.Name == hook);
        }
        // Called with no valuables, LoadBundles still raises OnAllBundlesLoaded. The log was
        // cleared in the constructor, so "pools built" can only come from this call.
        BundleLoader.LoadBundles();
        Assert.Contains("pools built", Log);
    }

    [Fact]
    public void Job2_PackPools_FilesEachValuableUnderItsPackAndKeepsGlobalPacksOutOfNativePools()
    {
        // The 7 items are the 5 + 2 valuables of the two bundles registered to "Valuables -
        // Generic". The four presets are Generic, Wizard, Manor and the fixture's Paging.
        Assert.Contains("pools built - 2 global sprinkle pack(s) (7 items), 4 map preset(s) kept native.", _host.LogAfterLoad);
        Assert.Equal(new[] { "shinyjunkvaluables", "twilightimperiumvaluables" }, Plugin.SprinkleCats.OrderBy(c => c));
        Assert.Equal(new[] { "Bottle Cap", "Cardboard Box", "Coat Rack", "Lava Lamp", "Rubber Duck" },
            Names(Plugin.AllByCategory["shinyjunkvaluables"].SelectMany(pool => pool)));
        Assert.Equal(new[] { "Obelisk", "Rune Stone" }, Names(Plugin.AllByCategory["arcanecuriosvaluables"].SelectMany(pool => pool)));
        // The 13 vanilla refs are 7 from Generic, 3 from Wizard and 3 from Manor.
        Assert.Equal(13, Plugin.AllByCategory["Vanilla"].Sum(pool => pool.Count));
        var all = Plugin.AllByCategory.Values.SelectMany(pools => pools.SelectMany(pool => pool)).ToList();
        // No PrefabRef is filed under two categories.
        Assert.Equal(all.Count, all.Distinct().Count());
        var native = Host.Wizard.ValuablePresets.Select(p => Names(Plugin.PresetNativeBySize[p].SelectMany(pool => pool))).ToArray();
        // Generic's lists also hold the global packs' items, but its native view leaves them out.
        // Wizard's native view keeps arcanecurios, which is filed only under Wizard.
        Assert.Equal(new[] { "Clock", "Goblet", "Lamp", "Painting", "Ring", "Statue", "Vase" }, native[0]);
        Assert.Equal(new[] { "Obelisk", "Rune Stone", "Spellbook", "Staff", "Wand" }, native[1]);
    }

    [Fact]
    public void Job3_PerSlot_TakesTheLevelsNativeStockOrAGlobalPackItemOfTheSlotsSize()
    {
        Host.StartLevel(Host.Manor);
        // With the modded chance at 0, the game's pick is replaced from native stock. Manor's only
        // native Tiny item is Generic's Ring.
        Assert.Equal("Ring", Spawn(Ref("Bottle Cap"), ValuableVolume.Type.Tiny));
        Assert.Equal(new[] { "Statue" }, Names(Plugin.NativeNow[6]));
        Host.StartLevel(Host.Wizard);
        Assert.Contains(Spawn(Ref("Coat Rack"), ValuableVolume.Type.VeryTall), new[] { "Obelisk", "Statue" });
        Assert.Equal(new[] { "Obelisk", "Statue" }, Names(Plugin.NativeNow[6]));
        // This level lists Generic twice, yet the native VeryTall pool still holds a single
        // Statue.
        Host.StartLevel(new Level { ValuablePresets = { Host.Manor.ValuablePresets[0], Host.Manor.ValuablePresets[0] } });
        Assert.Equal("Ring", Spawn(Ref("Bottle Cap"), ValuableVolume.Type.Tiny));
        Assert.Equal(new[] { "Statue" }, Names(Plugin.NativeNow[6]));
        // At chance 1, every slot takes a global item of its size. Bottle Cap is the only global
        // Tiny item and Base Box the only global Wide one.
        Plugin.ModdedChancePerSlot.Value = 1;
        Assert.Equal("Bottle Cap", Spawn(Ref("Ring"), ValuableVolume.Type.Tiny));
        Assert.Equal("Base Box", Spawn(Ref("Painting"), ValuableVolume.Type.Wide));
    }

    [Fact]
    public void Job4_RandomRetheme_FillsEachSlotFromOneGlobalPackElseNativeStock()
    {
        Plugin.RethemeChance.Value = 1;
        Plugin.ModdedChancePerSlot.Value = 1;
        Host.StartLevel(Host.Manor);
        var theme = Plugin.RethemeCategory!;
        Assert.Contains($"THEMED MAP - all valuables from '{theme}'", Log);
        Assert.Contains(theme, Plugin.SprinkleCats);
        for (var size = 0; size < 7; size++)
        {
            var themed = Names(Plugin.SprinkleBySize[theme][size]);
            // twilightimperiumvaluables has no Tiny item, for example, so a theme drawn from it
            // fills that slot from native stock.
            Assert.Contains(Spawn(Ref("Bottle Cap"), (ValuableVolume.Type)size), themed.Length > 0 ? themed : Names(Plugin.NativeNow[size]));
        }
    }

    [Fact]
    public void Job5_BaseBox_FillsTheLevelsFirstWideSlotOnce()
    {
        Plugin.TIBaseBoxChance.Value = 1;
        var wide = Host.Manor.ValuablePresets[0].wide;
        var box = Ref("Base Box");
        // The level starts while Generic's wide list lacks Base Box. Re-running
        // RegisterInitialValuables drains an empty queue here, so it only runs the plugin's
        // postfix on that method.
        wide.Remove(box);
        try { Valuables.RegisterInitialValuables(); Host.StartLevel(Host.Manor); }
        finally { wide.Add(box); Valuables.RegisterInitialValuables(); }
        Assert.DoesNotContain("[TI-BOX]", Log);
        Host.StartLevel(Host.Manor);
        Assert.Contains("[TI-BOX]", Log);
        Assert.Equal("Ring", Spawn(Ref("Ring"), ValuableVolume.Type.Tiny));
        // The first Wide slot takes Base Box; the next one falls back to native Painting or Sofa.
        Assert.Equal("Base Box", Spawn(Ref("Sofa"), ValuableVolume.Type.Wide));
        Assert.Contains(Spawn(Ref("Sofa"), ValuableVolume.Type.Wide), new[] { "Painting", "Sofa" });
    }

    [Fact]
    public void Job6_OverrideOptions_ListTheChosenPacksItemsAndResetTheItemWhenThePackOrFilterChanges()
    {
        Assert.Contains("next-level override selectors ready (5 packs)", _host.LogAfterLoad);
        var saved = File.ReadAllText(PluginFixture.ConfigPath);
        foreach (var key in new[] { "[Next level overrides]", "Item pack = ", "Item initial = ", "Item page = ", "Full theme = ", "Specific item = " })
            Assert.Contains(key, saved);
        Plugin.NextItemPack.Value = "arcanecuriosvaluables";
        Assert.Equal(new[] { "Obelisk", "Rune Stone" }, Plugin.ItemChoices.Keys.OrderBy(k => k));
        Plugin.NextItem.Value = "Obelisk";
        Assert.Equal("Obelisk", Plugin.NextItem.Value);
        Plugin.NextItemInitial.Value = "R";
        // Changing the initial resets the chosen item to "None". Obelisk is then outside the
        // filtered choices, so setting it reads back as "None" too.
        Assert.Equal("None", Plugin.NextItem.Value);
        Assert.Equal(new[] { "Rune Stone" }, Plugin.ItemChoices.Keys);
        Plugin.NextItem.Value = "Obelisk";
        Assert.Equal("None", Plugin.NextItem.Value);
    }

    [Fact]
    public void Job7_ChosenItem_FillsTheNextLevelsFirstSlotOnceAndAnUnloadableOneIsRefused()
    {
        Plugin.NextItemPack.Value = "twilightimperiumvaluables";
        Plugin.NextItem.Value = "Base Box";
        Host.StartLevel(Host.Wizard);
        Assert.Contains("next level will contain 'Base Box'", Log);
        // Base Box is Wide (size 4) but fills the first slot spawned, a Tiny one. The option is
        // cleared afterwards, so later Tiny slots give Wizard's native Ring or Wand.
        Assert.Equal("Base Box", Spawn(Ref("Ring"), ValuableVolume.Type.Tiny));
        Assert.Contains("forced item uses size 4 in first available size 0 slot", Log);
        Assert.Equal("None", Plugin.NextItem.Value);
        Assert.Contains(Spawn(Ref("Ring"), ValuableVolume.Type.Tiny), new[] { "Ring", "Wand" });

        var token = Ref("Command Token");
        var prefab = token.Prefab;
        Plugin.NextItem.Value = "Command Token";
        // A null prefab makes Command Token unloadable; the finally block restores it for later
        // tests.
        token.Prefab = null;
        try { Host.StartLevel(Host.Wizard); }
        finally { token.Prefab = prefab; }
        Assert.Contains("selected item 'Command Token' has no spawnable prefab; override cleared.", Log);
        Assert.Equal("None", Plugin.NextItem.Value);
    }

    [Fact]
    public void Job8_ChosenTheme_FillsEverySlotOfTheNextLevelFromThePack()
    {
        Plugin.NextTheme.Value = "Vanilla";
        Host.StartLevel(Host.Wizard);
        Assert.Contains("next level forced to 'Vanilla' loot", Log);
        for (var size = 0; size < 7; size++)
        {
            Assert.Contains(Spawn(Ref("Bottle Cap"), (ValuableVolume.Type)size), Names(Plugin.AllByCategory["Vanilla"][size]));
            // The theme option is already back to "None" after the level starts, while every slot
            // of that level still comes from Vanilla.
            Assert.Equal("None", Plugin.NextTheme.Value);
        }
    }

    [Fact]
    public void Job9_HealthCheck_ListsGlobalPacksAndNamesPlaceholderValuablesOnce()
    {
        // This resets the health check's flag, so the next level start runs the check again.
        NewSession();
        Host.StartLevel(Host.Wizard);
        Assert.Contains("[global pack] shinyjunkvaluables: 5 valuable(s)", Log);
        Assert.Contains("[global pack] twilightimperiumvaluables: 2 valuable(s)", Log);
        // Cardboard Box is the one valuable that Host.Pack builds without a Renderer.
        Assert.Contains("1 valuable(s) render as a PLACEHOLDER box", Log);
        Assert.Contains("[broken-render] 'Valuable Cardboard Box' (shinyjunkvaluables)", Log);
        _host.Log.GetStringBuilder().Clear();
        Host.StartLevel(Host.Wizard);
        // The log was cleared, so no "HEALTH CHECK" text means the second start did not repeat the
        // check.
        Assert.DoesNotContain("HEALTH CHECK", Log);
    }
}
