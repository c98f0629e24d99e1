using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using ValuableRebalance;
using Xunit;

// The host as the example plays it, loaded once for the run: the plugin's session lives in
// statics and its Harmony patches last for the process. Beside the example's mod packs it loads
// "pagingpack", 56 items for the item list's pages, in a preset that no level uses.
public sealed class PluginFixture
{
    public static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
    public readonly StringWriter Log = new();
    public readonly string ConfigAfterLoad, LogAfterLoad;

    public PluginFixture()
    {
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        System.Console.SetOut(Log);
        Host.MakeGame();
        new LevelValuables { name = "Valuables - Paging" };
        Host.LoadPlugin();
        ConfigAfterLoad = File.ReadAllText(ConfigPath);
        Valuables.RegisterInitialValuables();
        var paging = Enumerable.Range(0, 52).Select(i => $"A{i:00}").Concat(new[] { "Bell", "Bell", "Bell", "7 Seas" })
            .Select(name => (ValuableVolume.Type.Small, name)).ToArray();
        BundleLoader.LoadBundles(Host.ModPacks().Concat(Host.Pack("pagingpack", new[] { "Valuables - Paging" }, paging)).ToArray());
        LogAfterLoad = Log.ToString();
    }
}

[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<PluginFixture> { }

// Tests run one at a time on the plugin that the fixture loaded. Each starts from the options
// set here; chances of 0 or 1 keep it certain.
[Collection("plugin")]
public abstract class HostTest
{
    protected readonly PluginFixture _host;

    protected HostTest(PluginFixture host)
    {
        _host = host;
        Plugin.Enabled.Value = true;
        Plugin.ModdedChancePerSlot.Value = 0;
        Plugin.RethemeChance.Value = 0;
        Plugin.TIBaseBoxChance.Value = 0;
        Plugin.NextItemPage.Value = "1";
        Plugin.NextItemInitial.Value = "All";
        Plugin.NextItemPack.Value = "None";
        Plugin.NextTheme.Value = "None";
        SemiFunc.IsMasterClient = true;
        host.Log.GetStringBuilder().Clear();
    }

    protected string Log => _host.Log.ToString();

    protected static PrefabRef Ref(string name) =>
        Plugin.AllByCategory.Values.SelectMany(pools => pools.SelectMany(pool => pool)).First(r => r.PrefabName == "Valuable " + name);

    protected static string[] Names(IEnumerable<PrefabRef> refs) =>
        refs.Select(r => r.PrefabName.Substring("Valuable ".Length)).OrderBy(n => n).ToArray();

    // Makes the next level the session's first, for the health check.
    protected static void NewSession() =>
        typeof(Pools).GetField("_healthDone", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);

    // The game spawns its pick in a volume of the size; returns what spawned.
    protected static string Spawn(PrefabRef gamePick, ValuableVolume.Type size)
    {
        ValuableDirector.SpawnValuable(gamePick, Host.Volumes.First(v => v.VolumeType == size), gamePick.ResourcePath);
        return ValuableDirector.Spawned[^1].name.Substring("Valuable ".Length);
    }
}
