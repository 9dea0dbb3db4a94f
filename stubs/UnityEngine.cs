// Stand-in for the Unity engine, not the engine: only the members the plugin and the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject
    {
        private readonly List<Component> _components = new List<Component>();
        public string name;

        public GameObject(string name) { this.name = name; }

        // As the engine does, the new component's Awake runs at once.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // True on the host; the host sets it.
        public static bool active;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The installed content, address to asset; the host fills it.
        public static readonly Dictionary<string, object> Catalogue = new Dictionary<string, object>();

        /// <summary>
        /// Nothing is looked up until WaitForCompletion is called, unlike Addressables, which
        /// starts loading at once and can finish on its own.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => new AsyncOperationHandle<T>(key);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>
    /// This is a class in this stub, whereas Unity's AsyncOperationHandle&lt;T&gt; is a struct.
    /// </summary>
    public sealed class AsyncOperationHandle<T>
    {
        private readonly object _key;

        public AsyncOperationStatus Status { get; private set; }
        public T Result { get; private set; }
        public Exception OperationException { get; private set; }

        internal AsyncOperationHandle(object key) { _key = key; }

        public void WaitForCompletion()
        {
            if (Status != AsyncOperationStatus.None) return;
            if (AddressableAssets.Addressables.Catalogue.TryGetValue(_key.ToString(), out var asset) && asset is T result)
            {
                Result = result;
                Status = AsyncOperationStatus.Succeeded;
            }
            else
            {
                OperationException = new KeyNotFoundException($"No asset of type {typeof(T).Name} at '{_key}'.");
                Status = AsyncOperationStatus.Failed;
            }
        }
    }
}
