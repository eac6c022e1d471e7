/*
 * Plays menu and per-map music on two looping sources that crossfade, and plays one-shot effects
 * on a third source. Clips are loaded through Addressables by key and kept in a dictionary cache.
 * Music keys are "music/" plus a map id, which ayniMuzik rows can remap. Effect lookups try "sfx/"
 * plus the id, then the bare id. Only one fade coroutine is tracked in _fadeCo: starting a fade
 * stops the previous one, and each routine clears the field when it ends. The music on/off choice
 * persists in PlayerPrefs and scales the active source's volume.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

public class GameAudio : MonoBehaviour
{
    /// <summary>
    /// Returns Instance if set. Otherwise it looks for a GameAudio on parent or its children, or
    /// anywhere in the scene when parent is null. Failing that, it adds one to parent. With a null
    /// parent and nothing found, it returns null.
    /// </summary>
    public static GameAudio Ensure(Transform parent)
    {
        if (Instance != null)
            return Instance;

        var existing = parent != null
            ? parent.GetComponent<GameAudio>() ?? parent.GetComponentInChildren<GameAudio>()
            : FindFirstObjectByType<GameAudio>();
        if (existing != null)
        {
            Instance = existing;
            return existing;
        }

        if (parent != null)
        {
            // If the GameObject is active, AddComponent runs Awake at once, which already sets
            // Instance to this same component.
            var created = parent.gameObject.AddComponent<GameAudio>();
            Instance = created;
            return created;
        }

        return null;
    }

    [Tooltip("Boş bırakırsan harita kendi adındaki müziği çalar (park-1 → park-1.ogg). Aynı müziği birkaç haritada kullanmak için satır ekle.")]
    public MapMusicShare[] ayniMuzik;

    [Tooltip("Oyun tipi harita bitince çalan efekt. Harita kodu + Sounds klasöründeki dosya (uzantısız, örn. alkis). Satır yoksa o haritada efekt yok.")]
    public MapSfxShare[] bitisEfekti;

    [Tooltip("Menü müziği kapanırken fade (sn). Başlat’a basınca.")]
    [Min(0.05f)] public float menuFadeOutSn = 0.4f;
    [Tooltip("Harita müziği açılırken fade (sn). Geri sayım başınca.")]
    [Min(0.05f)] public float mapFadeInSn = 1.2f;

    [Range(0f, 1f)] public float musicVolume = 0.65f;
    [Range(0f, 1f)] public float sfxVolume = 1f;

    private const string MusicPrefKey = "pp_music_on";
    private bool _musicOn = true;
    /// <summary>
    /// Set by Awake or Ensure; a second instance reaching Awake destroys its own GameObject.
    /// </summary>
    public static GameAudio Instance { get; private set; }

    public void ToggleMusic()
    {
        MusicOn = !MusicOn;
    }

    public bool MusicOn
    {
        get => _musicOn;
        // Saves immediately, so the choice survives a crash, then applies the new volume.
        set
        {
            _musicOn = value;
            PlayerPrefs.SetInt(MusicPrefKey, value ? 1 : 0);
            PlayerPrefs.Save();
            ApplyMusicVolume();
        }
    }

    /// <summary>
    /// Zero when music is off, so fades keep running but stay silent.
    /// </summary>
    private float MusicGain => _musicOn ? musicVolume : 0f;

    private AudioSource _musicA;
    private AudioSource _musicB;
    private AudioSource _sfx;
    /// <summary>
    /// Points at _musicA or _musicB; the other one becomes the incoming source of the next
    /// crossfade.
    /// </summary>
    private AudioSource _activeMusic;
    /// <summary>
    /// Key of the music that last finished fading in; null after a fade-out or a failed load.
    /// </summary>
    private string _playingKey;
    private Coroutine _fadeCo;
    /// <summary>
    /// Filled only by LoadClip on a successful load and never emptied.
    /// </summary>
    private readonly Dictionary<string, AudioClip> _cache = new Dictionary<string, AudioClip>();


    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // Music is on unless a 0 was stored.
        _musicOn = PlayerPrefs.GetInt(MusicPrefKey, 1) != 0;
        // Music sources start silent and are raised by the fade routines.
        _musicA = MakeSource("MusicA",true, 0f);
        _musicB = MakeSource("MusicB",true, 0f);
        _sfx = MakeSource("Sfx",false, 1f);
        _activeMusic = _musicA;
    }

    private void ApplyMusicVolume()
    {
        // While a fade runs, that routine sets volumes from MusicGain every frame, so a toggle
        // still takes effect on the next frame.
        if (_fadeCo != null)
            return;
        if (_activeMusic != null)
            _activeMusic.volume = MusicGain;
    }

    private void Start()
    {
        PlayMenu();
    }

    private AudioSource MakeSource(string name, bool loop, float volume)
    {
        var src = gameObject.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.loop = loop;
        src.spatialBlend = 0f;
        src.volume = volume;
        return src;
    }

    public void PlayMenu()
    {
        FadeTo("music/menu", 0.6f, loop: true);
    }


    /// <summary>
    /// Fades whichever music is active. Clearing _playingKey keeps a later PlayMenu from being
    /// skipped as already playing.
    /// </summary>
    public void FadeOutMenu()
    {
        if (_fadeCo != null)
            StopCoroutine(_fadeCo);
        _fadeCo = StartCoroutine(FadeOutRoutine(menuFadeOutSn));
        _playingKey = null;
    }

    public void PlayMap(string mapId)
    {
        if (string.IsNullOrEmpty(mapId)) return;
        // For example, a row with haritaKodu "park-2" and muzikDosyasi "orman" gives
        // "music/orman"; with no matching row the key is "music/park-2".
        FadeTo("music/" + ResolveMusicId(mapId), mapFadeInSn, loop: true);
    }


    /// <summary>
    /// Starts the load without waiting, so a later PlayMap can find the clip already cached.
    /// </summary>
    public void PreloadMap(string mapId)
    {
        if (string.IsNullOrEmpty(mapId)) return;
        LoadClip("music/" + ResolveMusicId(mapId));
    }

    /// <summary>
    /// Matching ignores case. The first matching row with a non-empty file wins, and that file name
    /// is trimmed. Matching rows with an empty file are passed over.
    /// </summary>
    private string ResolveMusicId(string mapId)
    {
        if (ayniMuzik == null)
            return mapId;
        for (int i = 0; i < ayniMuzik.Length; i++)
        {
            var row = ayniMuzik[i];
            if (row == null) continue;
            if (!string.Equals(row.haritaKodu, mapId, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrEmpty(row.muzikDosyasi))
                return row.muzikDosyasi.Trim();
        }
        return mapId;
    }

    public void PreloadMapEndSfx(string mapId)
    {
        var id = ResolveEndSfx(mapId);
        if (!string.IsNullOrEmpty(id))
            PreloadSfx(id);
    }


    /// <summary>
    /// Returns false when the map has no effect row or the clip could not be found in the cache.
    /// </summary>
    public bool PlayMapEndSfx(string mapId)
    {
        var id = ResolveEndSfx(mapId);
        if (string.IsNullOrEmpty(id))
            return false;
        return PlaySfx(id);
    }

    public string ResolveEndSfx(string mapId)
    {
        if (bitisEfekti == null || string.IsNullOrEmpty(mapId))
            return null;
        for (int i = 0; i < bitisEfekti.Length; i++)
        {
            var row = bitisEfekti[i];
            if (row == null) continue;
            if (!string.Equals(row.haritaKodu, mapId, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrEmpty(row.efektDosyasi))
                return row.efektDosyasi.Trim();
        }

        return null;
    }

    /// <summary>
    /// Requests both keys, because the clip may exist under either address.
    /// </summary>
    public void PreloadSfx(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        TryLoadSync("sfx/" + id);
        TryLoadSync(id);
        LoadClip("sfx/" + id);
        LoadClip(id);
    }


    /// <summary>
    /// On a cache miss the loads run asynchronously. The recheck finds the clip only if a load
    /// completed during this call; otherwise the method returns false and a later call may succeed.
    /// </summary>
    public bool PlaySfx(string id)
    {
        var clip = GetCached("sfx/" + id) ?? GetCached(id);
        if (clip == null)
        {
            TryLoadSync("sfx/" + id);
            TryLoadSync(id);
            LoadClip("sfx/" + id);
            LoadClip(id);
            clip = GetCached("sfx/" + id) ?? GetCached(id);
        }

        if (clip == null) return false;
        // PlayOneShot lets several effects overlap on the single source.
        _sfx.PlayOneShot(clip, sfxVolume);
        return true;
    }


    /// <summary>
    /// Skips a request for the track that is already playing. Otherwise it stops any running fade,
    /// leaving source volumes where they were, and starts a new one.
    /// </summary>
    private void FadeTo(string key, float fadeIn, bool loop)
    {
        if (_playingKey == key && _activeMusic != null && _activeMusic.isPlaying)
            return;
        if (_fadeCo != null)
            StopCoroutine(_fadeCo);
        _fadeCo = StartCoroutine(FadeToRoutine(key, fadeIn, loop));
    }

    private IEnumerator FadeToRoutine(string key, float fadeIn, bool loop)
    {
        TryLoadSync(key);
        LoadClip(key);
        float wait = 0f;
        // Polls the cache each frame for up to 2 seconds of unscaled time.
        while (GetCached(key) == null && wait < 2f)
        {
            wait += Time.unscaledDeltaTime;
            yield return null;
        }

        var clip = GetCached(key);

        var incoming = _activeMusic == _musicA ? _musicB : _musicA;
        var outgoing = _activeMusic;

        // If no clip arrived, the outgoing music still fades out and stops, leaving silence.
        if (clip != null)
        {
            incoming.clip = clip;
            incoming.loop = loop;
            incoming.volume = 0f;
            incoming.Play();
        }

        float t = 0f;
        // Fading from the current volume lets an interrupted fade continue smoothly. For example,
        // with dur 1.2 at t 0.6, a is 0.5: outgoing is at half its start volume and incoming is at
        // 0.65 × 0.5 = 0.325.
        float outStart = outgoing != null ? outgoing.volume : 0f;
        float dur = Mathf.Max(0.05f, fadeIn);
        while (t < dur)
        {
            t += Time.unscaledDeltaTime;
            float a = Mathf.Clamp01(t / dur);
            if (outgoing != null && outgoing != incoming)
                outgoing.volume = outStart * (1f - a);
            if (clip != null)
                incoming.volume = MusicGain * a;
            yield return null;
        }

        if (outgoing != null && outgoing != incoming)
        {
            outgoing.Stop();
            outgoing.volume = 0f;
        }

        // The active source switches only on success; after a failure it stays on the now-stopped
        // outgoing source.
        if (clip != null)
        {
            incoming.volume = MusicGain;
            _activeMusic = incoming;
            _playingKey = key;
        }
        else
        {
            _playingKey = null;
        }

        _fadeCo = null;
    }

    private IEnumerator FadeOutRoutine(float dur)
    {
        // _activeMusic is not changed, so the next FadeTo brings the other source in.
        var src = _activeMusic;
        if (src == null || !src.isPlaying)
        {
            // One yield first, so FadeOutMenu has stored this routine before it clears _fadeCo.
            yield return null;
            _fadeCo = null;
            yield break;
        }

        float start = src.volume;
        float t = 0f;
        dur = Mathf.Max(0.05f, dur);
        while (t < dur)
        {
            t += Time.unscaledDeltaTime;
            src.volume = start * (1f - Mathf.Clamp01(t / dur));
            yield return null;
        }

        src.Stop();
        src.volume = 0f;
        _fadeCo = null;
    }

    private AudioClip GetCached(string key)
        => _cache.TryGetValue(key, out var c) ? c : null;

    private void TryLoadSync(string key)
    {
        if (string.IsNullOrEmpty(key))
            return;
        if (_cache.ContainsKey(key))
            return;
    }

    /// <summary>
    /// Because the method is async void, callers cannot await it; they poll the cache instead. The
    /// address check lets missing keys return quietly, and the ContainsKey test on completion keeps
    /// the first of two concurrent loads.
    /// </summary>
    private async void LoadClip(string key)
    {
        if (string.IsNullOrEmpty(key))
            return;
        if (_cache.ContainsKey(key))
            return;

        TryLoadSync(key);
        if (_cache.ContainsKey(key))
            return;

        if (!await AddressExists(key))
            return;

        var handle = Addressables.LoadAssetAsync<AudioClip>(key);
        var clip = await handle.Task;
        if (handle.Status == AsyncOperationStatus.Succeeded && clip != null && !_cache.ContainsKey(key))
        {
            _cache[key] = clip;
        }
        else if (handle.IsValid())
        {
            // Failed loads, and a second load of a key already cached, are released. The handle
            // behind the cached clip stays held.
            Addressables.Release(handle);
        }
    }

    /// <summary>
    /// True only when the lookup succeeds with at least one AudioClip location; an exception gives
    /// false. The default handle is invalid, so Release is skipped if the call threw before
    /// assignment.
    /// </summary>
    private static async Task<bool> AddressExists(string key)
    {
        AsyncOperationHandle<IList<IResourceLocation>> loc = default;
        try
        {
            loc = Addressables.LoadResourceLocationsAsync(key, typeof(AudioClip));
            var locations = await loc.Task;
            return loc.Status == AsyncOperationStatus.Succeeded &&
                   locations != null &&
                   locations.Count > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (loc.IsValid())
                Addressables.Release(loc);
        }
    }
}

/// <summary>
/// Inspector row that maps a map id to a music file name for ResolveMusicId.
/// </summary>
[Serializable]
public class MapMusicShare
{
    [Tooltip("Paneldeki map_id, örn. park-2")]
    public string haritaKodu;
    [Tooltip("Musics klasöründeki dosya adı, uzantısız, örn. orman")]
    public string muzikDosyasi;
}

/// <summary>
/// Inspector row that maps a map id to an end-of-map effect name for ResolveEndSfx.
/// </summary>
[Serializable]
public class MapSfxShare
{
    [Tooltip("Paneldeki map_id, örn. park-1")]
    public string haritaKodu;
    [Tooltip("Sounds klasöründeki dosya adı, uzantısız, örn. alkis")]
    public string efektDosyasi;
}
