// Stand-in for UnityEngine, the game engine. It is not the engine: it holds only the members that
// the plugin, the other stand-ins and the example call, each doing its work in plain .NET.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        public Object() { Live.Add(this); }
        public string name { get; set; }
    }

    public class ScriptableObject : Object { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            _components.Add(component);
            // As in Unity, the new component's Awake runs before AddComponent returns.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        // This stand-in has no parenting, so an object's children are the object itself.
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _components.OfType<T>().ToArray();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object { }

    public class AssetBundle : Object
    {
        private readonly string[] _assetNames;

        // Making a bundle loads it, until the end of the process.
        public AssetBundle(string name, bool isStreamedSceneAssetBundle, params string[] assetNames)
        {
            this.name = name;
            this.isStreamedSceneAssetBundle = isStreamedSceneAssetBundle;
            _assetNames = assetNames;
        }

        public bool isStreamedSceneAssetBundle { get; }
        public string[] GetAllAssetNames() => (string[])_assetNames.Clone();
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Resources.FindObjectsOfTypeAll<AssetBundle>();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        // 0 inclusive to 1 exclusive, in steps that a float holds exactly.
        public static float value => Source.Next(1 << 24) / (float)(1 << 24);
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }
}
