/*
 * Checks the rules a valuable-rebalancing plugin follows: which pack each valuable belongs to, the
 * order in which one-shot item and theme picks override a spawn, how a theme falls back across
 * volume sizes, how the item picker pages and filters, and how placeholder-looking prefabs are
 * found. Each test sets config entries on Plugin and then registers valuables, starts a level or
 * spawns. It then reads the spawned name, Plugin state or Log. Plugin and Valuables state is
 * static and shared across tests, so a test that renames or fills a preset restores it in finally
 * and registers again.
 */
using System.Linq;
using System.Reflection;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using ValuableRebalance;
using Xunit;

// The rules that the jobs rest on.
public class RuleTests : HostTest
{
    public RuleTests(PluginFixture host) : base(host) { }

    [Fact]
    public void PackIsTheBundleThenTheRegistrationThenTheFirstLoadedBundleWithTheLeafThenVanilla()
    {
        // Both registered valuables and the two tiny refs are filed under this preset, so every
        // pack rule below is checked on one registration pass.
        var preset = new LevelValuables { name = "Valuables - Resolve" };
        new AssetBundle("scenes", true, "assets/s/valuable sconce.prefab");
        new AssetBundle("firstleaf", false, "assets/a/valuable sconce.prefab", "assets/a/valuable urn.prefab", "assets/a/valuable jar.prefab");
        new AssetBundle("secondleaf", false, "assets/b/valuable sconce.prefab");
        var recorded = new AssetBundle("RecordBundle", false);
        var own = Valuables.RegisterValuable(new ValuableContent { Prefab = Host.Prefab("Jar"), ValuablePresets = new() { "Valuables - Resolve" }, Bundle = recorded });
        own.Bundle = new AssetBundle("OwnBundle", false);
        var registered = Valuables.RegisterValuable(new ValuableContent { Prefab = Host.Prefab("Urn"), ValuablePresets = new() { "Valuables - Resolve" }, Bundle = recorded });
        var leaf = new PrefabRef { PrefabName = "Valuable Sconce" };
        var unknown = new PrefabRef { PrefabName = "Valuable Nothing" };
        preset.tiny.AddRange(new[] { leaf, unknown });
        var generic = Host.Wizard.ValuablePresets[0];
        try
        {
            Valuables.RegisterInitialValuables();
            Assert.Contains(own, Plugin.AllByCategory["ownbundle"][0]);
            Assert.Contains(registered, Plugin.AllByCategory["recordbundle"][0]);
            Assert.Contains(leaf, Plugin.AllByCategory["firstleaf"][0]);
            Assert.Contains(unknown, Plugin.AllByCategory["Vanilla"][0]);
            Assert.DoesNotContain("no 'Generic' preset found", Log);

            generic.name = "Valuables - Base";
            Valuables.RegisterInitialValuables();
            Assert.Contains("no 'Generic' preset found; treating all mod categories as global", Log);
            Assert.Equal(new[] { "arcanecuriosvaluables", "firstleaf", "ownbundle", "pagingpack", "recordbundle", "shinyjunkvaluables", "twilightimperiumvaluables" },
                Plugin.SprinkleCats.OrderBy(c => c));
        }
        finally
        {
            // The name is restored, the refs cleared and registration rerun so later tests see the
            // fixture's original pools.
            generic.name = "Valuables - Generic";
            preset.tiny.Clear();
            Valuables.RegisterInitialValuables();
        }
    }

    [Fact]
    public void ChosenItemGoesBeforeChosenThemeBeforeBaseBoxBeforeRandomTheme()
    {
        Plugin.NextItemPack.Value = "shinyjunkvaluables";
        Plugin.NextItem.Value = "Rubber Duck";
        Plugin.NextTheme.Value = "arcanecuriosvaluables";
        // With both chances at 1, the first Wide spawn gives the chosen item and the second the
        // chosen theme. A base box is then left pending, and the next level rethemes and emits it
        // first.
        Plugin.TIBaseBoxChance.Value = 1;
        Plugin.RethemeChance.Value = 1;
        Host.StartLevel(Host.Manor);
        Assert.Equal("Rubber Duck", Spawn(Ref("Sofa"), ValuableVolume.Type.Wide));
        Assert.Equal("Rune Stone", Spawn(Ref("Sofa"), ValuableVolume.Type.Wide));
        Assert.True(Plugin.TIBoxPending);
        Host.StartLevel(Host.Manor);
        Assert.True(Plugin.RethemeActive);
        Assert.Equal("Base Box", Spawn(Ref("Sofa"), ValuableVolume.Type.Wide));
    }

    [Fact]
    public void ClientDisabledOrUnloadablePickKeepsTheGamesChoiceAndTheOneShotsPending()
    {
        Plugin.NextItemPack.Value = "shinyjunkvaluables";
        Plugin.NextItem.Value = "Rubber Duck";
        Plugin.TIBaseBoxChance.Value = 1;
        Host.StartLevel(Host.Manor);
        var cap = Ref("Bottle Cap");
        // A non-master client and, below, a disabled plugin both keep the game's pick; disabled
        // registration also builds no pools.
        SemiFunc.IsMasterClient = false;
        Assert.Equal("Bottle Cap", Spawn(cap, ValuableVolume.Type.Wide));
        SemiFunc.IsMasterClient = true;
        Plugin.Enabled.Value = false;
        Assert.Equal("Bottle Cap", Spawn(cap, ValuableVolume.Type.Wide));
        Valuables.RegisterInitialValuables();
        Assert.DoesNotContain("pools built", Log);
        Plugin.Enabled.Value = true;
        var duck = Ref("Rubber Duck");
        var prefab = duck.Prefab;
        // A null prefab makes the chosen item unloadable: the spawn keeps the game's pick and
        // NextItem stays set, so after the restore the duck and then the base box still come
        // through.
        duck.Prefab = null;
        try { Assert.Equal("Bottle Cap", Spawn(cap, ValuableVolume.Type.Wide)); }
        finally { duck.Prefab = prefab; }
        Assert.Equal("Rubber Duck", Plugin.NextItem.Value);
        Assert.Equal("Rubber Duck", Spawn(cap, ValuableVolume.Type.Wide));
        Assert.Equal("Base Box", Spawn(cap, ValuableVolume.Type.Wide));
    }

    [Fact]
    public void ChosenThemeFallsBackToSmallerSizesThenLarger()
    {
        Plugin.NextTheme.Value = "arcanecuriosvaluables";
        Host.StartLevel(Host.Wizard);
        // Tall drops to a smaller size for Rune Stone; Tiny has nothing smaller, so it climbs to a
        // larger one.
        Assert.Equal("Rune Stone", Spawn(Ref("Staff"), ValuableVolume.Type.Tall));
        Assert.Equal("Rune Stone", Spawn(Ref("Wand"), ValuableVolume.Type.Tiny));
        Assert.Equal("Obelisk", Spawn(Ref("Statue"), ValuableVolume.Type.VeryTall));
    }

    [Fact]
    public void ItemListFiltersByInitialShowsFiftyAPageAndNumbersEqualNames()
    {
        Plugin.NextItemPack.Value = "pagingpack";
        // Page 1 holds 50 of pagingpack's items, page 2 the remaining six and page 3 none. An
        // initial of B leaves the three Bell entries, and 7 leaves only "7 Seas".
        Assert.Equal(50, Plugin.ItemChoices.Count);
        Assert.Contains("7 Seas", Plugin.ItemChoices.Keys);
        Plugin.NextItemPage.Value = "2";
        Assert.Equal(new[] { "A49", "A50", "A51", "Bell", "Bell #2", "Bell #3" }, Plugin.ItemChoices.Keys.OrderBy(k => k));
        Plugin.NextItemPage.Value = "3";
        Assert.Empty(Plugin.ItemChoices);
        Plugin.NextItemPage.Value = "1";
        Plugin.NextItemInitial.Value = "B";
        Assert.Equal(new[] { "Bell", "Bell #2", "Bell #3" }, Plugin.ItemChoices.Keys.OrderBy(k => k));
        Plugin.NextItemInitial.Value = "7";
        Assert.Equal(new[] { "7 Seas" }, Plugin.ItemChoices.Keys);
    }

    [Fact]
    public void PlaceholderIsNoRendererOrOnlyMissingDefaultOrErrorMaterialsAndUnloadableRefsAreCounted()
    {
        // The rule is private and static, so it is reached by reflection. The helper below adds no
        // Renderer when given null.
        var rule = typeof(Pools).GetMethod("RendersAsPlaceholder", BindingFlags.NonPublic | BindingFlags.Static)!;
        Material Material(string name, string? shader) => new() { name = name, shader = shader == null ? null! : new Shader { name = shader } };
        bool Placeholder(params Material?[]? materials)
        {
            var prefab = new GameObject("Valuable");
            if (materials != null) prefab.AddComponent<Renderer>().sharedMaterials = materials!;
            return (bool)rule.Invoke(null, new object[] { prefab })!;
        }
        Assert.True(Placeholder(null));
        // A null slot, default materials and an error-shader material all count as placeholder, so
        // the prefab does too.
        Assert.True(Placeholder(null, Material("Default-Material", "Standard"), Material("Sprites-Default", "Sprites/Default"), Material("Own", "Hidden/InternalErrorShader")));
        Assert.False(Placeholder(Material("Default-Material", "Standard"), Material("Own", "Standard")));
        // A material with no shader is not treated as placeholder.
        Assert.False(Placeholder(Material("Stripped", null)));

        var box = Ref("Cardboard Box");
        var prefab = box.Prefab;
        // Nulling the box prefab in a new session must show up in the log as one unresolved ref
        // rather than as a failure.
        box.Prefab = null;
        NewSession();
        try { Host.StartLevel(Host.Wizard); }
        finally { box.Prefab = prefab; }
        Assert.Matches(@"no placeholder-render valuables among \d+ checked \(1 unresolved\)", Log);
    }
}
