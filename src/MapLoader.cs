using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

/// <summary>
/// Haritalar Addressables'ta harita koduyla (park-1 …) adreslenen prefab'lardır. Tek seferde tek
/// harita yüklü durur; yenisi eskisini kaldırır.
/// </summary>
public class MapLoader : MonoBehaviour
{
    public GameObject LoadedRoot { get; private set; }
    public Action<string> OnStatus;

    private static Task _catalogTask;
    private int _loadGen;

    /// <summary>
    /// Addressables is initialized once; every later call awaits the same task.
    /// </summary>
    public static Task PrepareCatalog()
    {
        if (_catalogTask == null || _catalogTask.IsFaulted)
            _catalogTask = Addressables.InitializeAsync().Task;
        return _catalogTask;
    }

    /// <summary>
    /// Checks the catalogs, updates the changed ones and downloads the content of every key. False
    /// on any failure, so the caller can retry.
    /// </summary>
    public static async Task<bool> UpdateAllContent(Action<string> onStatus)
    {
        try
        {
            onStatus?.Invoke("İçerik kontrol ediliyor...");
            await PrepareCatalog();
            var check = Addressables.CheckForCatalogUpdates(false);
            List<string> catalogs = await check.Task;
            bool checkOk = check.Status == AsyncOperationStatus.Succeeded;
            Addressables.Release(check);
            if (!checkOk) return false;
            if (catalogs != null && catalogs.Count > 0)
            {
                onStatus?.Invoke("İçerik kataloğu güncelleniyor...");
                var update = Addressables.UpdateCatalogs(catalogs, false);
                await update.Task;
                bool updateOk = update.Status == AsyncOperationStatus.Succeeded;
                Addressables.Release(update);
                if (!updateOk) return false;
            }

            var keys = new List<object>();
            foreach (IResourceLocator locator in Addressables.ResourceLocators)
                keys.AddRange(locator.Keys);
            var sizeOp = Addressables.GetDownloadSizeAsync((IEnumerable<object>)keys);
            long size = await sizeOp.Task;
            bool sizeOk = sizeOp.Status == AsyncOperationStatus.Succeeded;
            Addressables.Release(sizeOp);
            if (!sizeOk) return false;
            if (size > 0)
            {
                var download = Addressables.DownloadDependenciesAsync((IEnumerable<object>)keys, Addressables.MergeMode.Union, false);
                while (!download.IsDone)
                {
                    int pct = Mathf.RoundToInt(download.PercentComplete * 100f);
                    onStatus?.Invoke("İçerik indiriliyor... %" + pct + " (" + (size / (1024f * 1024f)).ToString("0.0") + " MB)");
                    await Task.Yield();
                }
                bool downloadOk = download.Status == AsyncOperationStatus.Succeeded;
                Addressables.Release(download);
                if (!downloadOk) return false;
            }
            onStatus?.Invoke("İçerik hazır.");
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("MapLoader: içerik güncellenemedi: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// True when the catalog has a location for the key (a map id or "sshot/" + map id).
    /// </summary>
    public static async Task<bool> Exists(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        await PrepareCatalog();
        var loc = Addressables.LoadResourceLocationsAsync(key);
        IList<IResourceLocation> list = await loc.Task;
        bool found = loc.Status == AsyncOperationStatus.Succeeded && list != null && list.Count > 0;
        Addressables.Release(loc);
        return found;
    }

    /// <summary>
    /// Replaces the loaded map with the prefab of this map id. A missing map, or a newer Load or
    /// Clear during the load, leaves LoadedRoot null.
    /// </summary>
    public async Task Load(string mapId)
    {
        Clear();
        int gen = _loadGen;
        Status("Harita yükleniyor: " + mapId);
        if (!await Exists(mapId))
        {
            Status("Harita yok: " + mapId);
            return;
        }
        if (this == null || gen != _loadGen) return;
        var handle = Addressables.InstantiateAsync(mapId);
        while (!handle.IsDone)
        {
            Status("Harita yükleniyor: %" + Mathf.RoundToInt(handle.PercentComplete * 100f));
            await Task.Yield();
        }
        GameObject root = handle.Status == AsyncOperationStatus.Succeeded ? handle.Result : null;
        if (this == null || gen != _loadGen || root == null)
        {
            if (root != null) Addressables.ReleaseInstance(root);
            else if (handle.IsValid()) Addressables.Release(handle);
            return;
        }
        LoadedRoot = root;
        Status("");
    }

    /// <summary>
    /// Destroys and releases the loaded map and cancels a load in progress.
    /// </summary>
    public void Clear()
    {
        _loadGen++;
        if (LoadedRoot != null) Addressables.ReleaseInstance(LoadedRoot);
        LoadedRoot = null;
    }

    private void OnDestroy()
    {
        Clear();
    }

    private void Status(string text)
    {
        OnStatus?.Invoke(text);
    }
}
