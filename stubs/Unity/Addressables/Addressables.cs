// Stand-in for Unity Addressables (UnityEngine.AddressableAssets and its locator/location types):
// written from this project's callers, not Unity's code. The content is a registry of address ->
// asset that the host fills with Add; all of it is local, so nothing is ever downloaded or newer.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }

    internal sealed class ContentLocation : IResourceLocation
    {
        public string PrimaryKey { get; }
        public Type ResourceType { get; }

        internal ContentLocation(string key, Type type)
        {
            PrimaryKey = key;
            ResourceType = type;
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }

    internal sealed class ContentLocator : IResourceLocator
    {
        public IEnumerable<object> Keys => new List<object>(Addressables.Content.Keys);
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public enum MergeMode { None, UseFirst, Union, Intersection }

        internal static readonly Dictionary<string, Object> Content = new Dictionary<string, Object>();
        private static readonly Dictionary<GameObject, ResourceOperation> s_instances = new Dictionary<GameObject, ResourceOperation>(ReferenceEqualityComparer.Instance);
        private static readonly IResourceLocator s_locator = new ContentLocator();

        /// <summary>Host: registers an asset (a prefab, clip, sprite…) under an address.</summary>
        public static void Add(string address, Object asset) => Content[address] = asset;

        /// <summary>Host: forgets every registered asset and instance (between games).</summary>
        public static void ClearContent()
        {
            Content.Clear();
            s_instances.Clear();
        }

        public static IEnumerable<IResourceLocator> ResourceLocators => new[] { s_locator };

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync()
            => new AsyncOperationHandle<IResourceLocator>(ResourceOperation<IResourceLocator>.Start(_ => s_locator));

        public static AsyncOperationHandle<List<string>> CheckForCatalogUpdates(bool autoReleaseHandle = true)
            => new AsyncOperationHandle<List<string>>(ResourceOperation<List<string>>.Start(_ => new List<string>(), autoReleaseHandle));

        public static AsyncOperationHandle<List<IResourceLocator>> UpdateCatalogs(IEnumerable<string> catalogs, bool autoReleaseHandle = true)
            => new AsyncOperationHandle<List<IResourceLocator>>(ResourceOperation<List<IResourceLocator>>.Start(_ => new List<IResourceLocator>(), autoReleaseHandle));

        public static AsyncOperationHandle<long> GetDownloadSizeAsync(IEnumerable<object> keys)
            => new AsyncOperationHandle<long>(ResourceOperation<long>.Start(_ => 0L));

        public static AsyncOperationHandle DownloadDependenciesAsync(IEnumerable<object> keys, MergeMode mode, bool autoReleaseHandle = false)
            => new AsyncOperationHandle(ResourceOperation<object>.Start(_ => null, autoReleaseHandle));

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            return new AsyncOperationHandle<IList<IResourceLocation>>(ResourceOperation<IList<IResourceLocation>>.Start(_ =>
            {
                var list = new List<IResourceLocation>();
                if (Find(key, out string address, out Object asset) && (type == null || type.IsInstanceOfType(asset)))
                    list.Add(new ContentLocation(address, asset.GetType()));
                return list;
            }));
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            return new AsyncOperationHandle<TObject>(ResourceOperation<TObject>.Start(op =>
            {
                if (Find(key, out _, out Object asset) && asset is TObject t) return t;
                op.Error = new Exception("InvalidKeyException: No Location found for Key=" + key + ", Type=" + typeof(TObject));
                return default;
            }));
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null)
        {
            return new AsyncOperationHandle<GameObject>(ResourceOperation<GameObject>.Start(op =>
            {
                if (op.Released) return null;
                if (!Find(key, out _, out Object asset) || !(asset is GameObject prefab))
                {
                    op.Error = new Exception("InvalidKeyException: No Location found for Key=" + key + ", Type=" + typeof(GameObject));
                    return null;
                }
                GameObject instance = Object.Instantiate(prefab, parent);
                s_instances[instance] = op;
                return instance;
            }));
        }

        /// <summary>Destroys an instance made by InstantiateAsync and releases its handle; false for any other object.</summary>
        public static bool ReleaseInstance(GameObject instance)
        {
            if (ReferenceEquals(instance, null) || !s_instances.TryGetValue(instance, out ResourceOperation op)) return false;
            s_instances.Remove(instance);
            op.Released = true;
            Object.Destroy(instance);
            return true;
        }

        public static void Release(AsyncOperationHandle handle)
        {
            if (handle.IsValid()) handle._op.Released = true;
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release((AsyncOperationHandle)handle);

        private static bool Find(object key, out string address, out Object asset)
        {
            address = key as string;
            asset = null;
            return address != null && Content.TryGetValue(address, out asset) && asset != null;
        }
    }
}
