// Stand-in for REPOLib, the library that registers mod packs' valuables with the game. It is not
// REPOLib: it holds only the members that the plugin and the example call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class ValuableContent
    {
        public GameObject Prefab;
        public ValuableVolume.Type Size;
        public List<string> ValuablePresets = new List<string> { "Valuables - Generic" };
        // The AssetBundle that the valuable shipped in.
        public AssetBundle Bundle;
    }
}

namespace REPOLib.Modules
{
    public static class Valuables
    {
        private static readonly List<(PrefabRef, ValuableContent)> Queued = new List<(PrefabRef, ValuableContent)>();
        private static bool _initialRegistered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PrefabRef RegisterValuable(ValuableContent valuable)
        {
            var prefabRef = new PrefabRef
            {
                PrefabName = valuable.Prefab.name,
                ResourcePath = "Valuables/" + valuable.Prefab.name,
                Prefab = valuable.Prefab
            };
            if (_initialRegistered) AddToPresets(prefabRef, valuable);
            else Queued.Add((prefabRef, valuable));
            return prefabRef;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterInitialValuables()
        {
            foreach (var (prefabRef, valuable) in Queued) AddToPresets(prefabRef, valuable);
            Queued.Clear();
            _initialRegistered = true;
        }

        private static void AddToPresets(PrefabRef prefabRef, ValuableContent valuable)
        {
            foreach (var preset in Resources.FindObjectsOfTypeAll<LevelValuables>())
                if (valuable.ValuablePresets.Contains(preset.name))
                    new[] { preset.tiny, preset.small, preset.medium, preset.big, preset.wide, preset.tall, preset.veryTall }
                        [(int)valuable.Size].Add(prefabRef);
        }
    }
}

namespace REPOLib
{
    public static class BundleLoader
    {
        public static event Action OnAllBundlesLoaded;

        // Registers the valuables that the loaded bundles ship, then tells that all are loaded.
        public static void LoadBundles(params ValuableContent[] valuables)
        {
            foreach (var valuable in valuables) Valuables.RegisterValuable(valuable);
            OnAllBundlesLoaded?.Invoke();
        }
    }
}
