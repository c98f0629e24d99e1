// Stand-in for the game's own types (global namespace). It is not the game: it holds only the
// members that the plugin and the example call. The example plays the game's part with them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PrefabRef
{
    public string PrefabName { get; set; }
    public string ResourcePath { get; set; }
    // What loading the prefab gives: null when it does not load.
    public GameObject Prefab { get; set; }
    // Null for a prefab that lives at a resource path.
    public AssetBundle Bundle { get; set; }
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(),
        big = new List<PrefabRef>(), wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();
}

public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;

    private void Awake() => Instance = this;

    // A new level starts with nothing spawned; the host then spawns its valuables.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => ValuableDirector.Spawned.Clear();
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }

    public Type VolumeType;
}

public static class ValuableDirector
{
    public static readonly List<GameObject> Spawned = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnValuable(PrefabRef _valuable, ValuableVolume _volume, string _path)
    {
        var prefab = _valuable.Prefab;
        if (prefab == null) return;
        var spawned = new GameObject(prefab.name);
        spawned.transform.position = _volume.transform.position;
        Spawned.Add(spawned);
    }
}

public static class SemiFunc
{
    public static bool IsMasterClient = true;
    public static bool InLevel = true;

    public static bool IsMasterClientOrSingleplayer() => IsMasterClient;
    public static bool RunIsLevel() => InLevel;
}
