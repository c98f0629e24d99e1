// Plays the host's part: the game makes its content and loads the plugin as BepInEx does,
// REPOLib registers the valuables and loads three mod packs, then three levels are played.
using System;
using System.Collections.Generic;
using System.Linq;
using REPOLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using ValuableRebalance;

// MakeGame must run first: it creates the presets, levels and volumes, plus the LevelGenerator
// whose Awake sets Instance, and the later steps look all of these up.
Host.MakeGame();
Host.LoadPlugin();
// This runs before LoadBundles, so the stub's _initialRegistered is already true and each bundle
// valuable is filed into its presets at once instead of being queued.
Valuables.RegisterInitialValuables();
BundleLoader.LoadBundles(Host.ModPacks());
foreach (var level in new[] { Host.Wizard, Host.Manor, Host.Wizard })
{
    Host.PlayLevel(level);
    // Each level start clears Spawned, so a line lists only that level's spawns. A ref whose
    // prefab is null spawns nothing, so a line can hold fewer than fourteen names.
    Console.WriteLine($"{level.name}: {string.Join(", ", ValuableDirector.Spawned.Select(v => v.name.Substring("Valuable ".Length)))}");
}

public static class Host
{
    public static Level Wizard = null!, Manor = null!;

    // Two spawn volumes of each size, smallest first.
    public static readonly List<ValuableVolume> Volumes = new();

    /// <summary>
    /// With renders false no Renderer is added; Pack uses this to give "Cardboard Box" nothing to
    /// draw.
    /// </summary>
    public static GameObject Prefab(string name, bool renders = true)
    {
        var prefab = new GameObject("Valuable " + name);
        if (renders)
            prefab.AddComponent<Renderer>().sharedMaterials = new[] { new Material { name = name, shader = new Shader { name = "Standard" } } };
        return prefab;
    }

    // A preset's lists, indexed by size.
    public static List<PrefabRef>[] Lists(LevelValuables preset) =>
        new[] { preset.tiny, preset.small, preset.medium, preset.big, preset.wide, preset.tall, preset.veryTall };

    public static LevelValuables Preset(string name, params (ValuableVolume.Type size, string name)[] valuables)
    {
        // REPOLib's stub matches this "Valuables - " name against each ValuableContent's
        // ValuablePresets when it files a valuable.
        var preset = new LevelValuables { name = "Valuables - " + name };
        // Lists returns the seven lists in ValuableVolume.Type order, so the enum value indexes
        // them. For the wand this gives the path "Valuables/Wizard/Valuable Wand".
        foreach (var (size, valuable) in valuables)
            Lists(preset)[(int)size].Add(new PrefabRef { PrefabName = "Valuable " + valuable, ResourcePath = $"Valuables/{name}/Valuable {valuable}", Prefab = Prefab(valuable) });
        return preset;
    }

    public static void MakeGame()
    {
        var generic = Preset("Generic", (ValuableVolume.Type.Tiny, "Ring"), (ValuableVolume.Type.Small, "Goblet"), (ValuableVolume.Type.Medium, "Vase"),
            (ValuableVolume.Type.Big, "Clock"), (ValuableVolume.Type.Wide, "Painting"), (ValuableVolume.Type.Tall, "Lamp"), (ValuableVolume.Type.VeryTall, "Statue"));
        var wizard = Preset("Wizard", (ValuableVolume.Type.Tiny, "Wand"), (ValuableVolume.Type.Medium, "Spellbook"), (ValuableVolume.Type.Tall, "Staff"));
        var manor = Preset("Manor", (ValuableVolume.Type.Small, "Teapot"), (ValuableVolume.Type.Big, "Chandelier"), (ValuableVolume.Type.Wide, "Sofa"));
        // Both levels hold the same generic preset object, so anything added to it appears in
        // both.
        Wizard = new Level { name = "Level - Wizard", ValuablePresets = { generic, wizard } };
        Manor = new Level { name = "Level - Manor", ValuablePresets = { generic, manor } };
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        // There are fourteen volumes, two per size: i / 2 maps 0 and 1 to Tiny, up to 12 and 13 to
        // VeryTall, and each sits at x = i.
        for (var i = 0; i < 14; i++)
        {
            var volume = new GameObject("Volume " + i).AddComponent<ValuableVolume>();
            volume.VolumeType = (ValuableVolume.Type)(i / 2);
            volume.transform.position = new Vector3(i, 0, 0);
            Volumes.Add(volume);
        }
    }

    /// <summary>
    /// AddComponent runs the plugin's Awake before it returns.
    /// </summary>
    public static void LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    // One bundle, its valuables registered to the given presets; a name without a renderer breaks.
    public static IEnumerable<ValuableContent> Pack(string bundle, string[] presets, params (ValuableVolume.Type size, string name)[] valuables)
    {
        // Asset names are lower-cased paths such as "assets/shinyjunkvaluables/valuable bottle
        // cap.prefab".
        var assetBundle = new AssetBundle(bundle, false, valuables.Select(v => $"assets/{bundle}/valuable {v.name.ToLowerInvariant()}.prefab").ToArray());
        // Select is lazy and makes fresh prefabs on every pass; ModPacks enumerates it once with
        // ToArray.
        return valuables.Select(v => new ValuableContent
        {
            Prefab = Prefab(v.name, renders: v.name != "Cardboard Box"), Size = v.size, ValuablePresets = presets.ToList(), Bundle = assetBundle
        });
    }

    /// <summary>
    /// Seven valuables in two bundles go to the generic preset, and two in a third bundle go to the
    /// Wizard preset.
    /// </summary>
    public static ValuableContent[] ModPacks() =>
        Pack("shinyjunkvaluables", new[] { "Valuables - Generic" }, (ValuableVolume.Type.Tiny, "Bottle Cap"), (ValuableVolume.Type.Medium, "Rubber Duck"),
                (ValuableVolume.Type.Big, "Lava Lamp"), (ValuableVolume.Type.Tall, "Cardboard Box"), (ValuableVolume.Type.VeryTall, "Coat Rack"))
            .Concat(Pack("twilightimperiumvaluables", new[] { "Valuables - Generic" }, (ValuableVolume.Type.Wide, "Base Box"), (ValuableVolume.Type.Small, "Command Token")))
            .Concat(Pack("arcanecuriosvaluables", new[] { "Valuables - Wizard" }, (ValuableVolume.Type.Small, "Rune Stone"), (ValuableVolume.Type.VeryTall, "Obelisk")))
            .ToArray();

    public static void StartLevel(Level level)
    {
        LevelGenerator.Instance.Level = level;
        LevelGenerator.Instance.Start();
    }

    // Starts the level, then fills each volume as the game does: a random valuable of its size
    // from the level's presets.
    public static void PlayLevel(Level level)
    {
        StartLevel(level);
        foreach (var volume in Volumes)
        {
            // This gathers every prefab of the volume's size from all of the level's presets, so a
            // preset listed twice counts twice. The generic preset has one item of each size, so
            // the list is never empty here.
            var ofSize = level.ValuablePresets.SelectMany(p => Lists(p)[(int)volume.VolumeType]).ToList();
            var pick = ofSize[UnityEngine.Random.Range(0, ofSize.Count)];
            ValuableDirector.SpawnValuable(pick, volume, pick.ResourcePath);
        }
    }
}
