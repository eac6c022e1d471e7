/*
 * Checks a release feed at startup and, when a newer full release exists, prepares its package
 * under the install root and hands it to Update.exe before quitting. CheckAndApplyAsync drives the
 * flow: it locates the install, reads the running version, fetches and parses the feed, then picks
 * the highest full release and compares versions. The package is taken from an existing verified
 * file, else from a delta chain patched onto the current full package, else from a fresh download,
 * and it must pass a hash check first. Each failure returns false so the game keeps its installed
 * version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Velopack ile kurulmuş Windows kurulumlarında oyunu yerinde güncelleyen otomatik güncelleyici.
///
/// Akış uygulama açılışında, bağlantı denemelerinden ÖNCE çalışır:
///   1) Sürüm deposundaki releases.win.json okunur.
///   2) Manifestteki en yüksek tam sürüm, kurulu sürümle (uygulama dizinindeki sq.version) karşılaştırılır.
///   3) Yeni ise paket kök/packages klasöründe önce delta zinciriyle, olmazsa tam paket indirilerek hazırlanır,
///      SHA özetiyle doğrulanır; ardından Update.exe "apply" komutu başlatılır ve oyun kapanır.
///
/// Hata olursa sessizce mevcut sürümle devam eder.
/// </summary>
public static class AppUpdater
{
    /// <summary>
    /// Fallback feed base used when CheckAndApplyAsync gets an empty URL or ReleasesUrlFromApi
    /// cannot parse its input.
    /// </summary>
    public const string DefaultReleasesUrl = "https://www.game-portal.example/releases";

    /// <summary>
    /// Both timeouts are in seconds and go to UnityWebRequest.timeout: the short one for the small
    /// feed, the long one for each package download.
    /// </summary>
    const int FeedTimeoutSeconds = 12;
    const int DownloadTimeoutSeconds = 600;
    /// <summary>
    /// Upper bound on the number of deltas in a chain; FindDeltaChain returns an empty chain above
    /// it, which forces a full download.
    /// </summary>
    const int MaxDeltaHops = 8;

    /// <summary>
    /// Velopack kurulum/güncelleme/kaldırma hook'u olarak başlatılan süreçte
    /// oyunun açılmasına izin vermez.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void HandleVelopackHooksOnBoot()
    {
        // Runs at SubsystemRegistration, which is before any scene loads, so a hook launch ends
        // before game code starts; any exception while reading arguments is swallowed and startup
        // continues.
        try
        {
            if (ShouldExitForHook(Environment.GetCommandLineArgs()))
                Environment.Exit(0);
        }
        catch { }
    }

    /// <summary>
    /// Bilinen Velopack hook bayrakları varsa true (oyun açılışına izin verilmemeli).
    /// </summary>
    public static bool ShouldExitForHook(string[] args)
    {
        // Null arrays and empty entries are ignored; matching is exact apart from case, so a flag
        // with an attached value or prefix does not match.
        if (args == null) return false;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (string.IsNullOrEmpty(a)) continue;
            if (string.Equals(a, "--veloapp-install", StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, "--veloapp-updated", StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, "--veloapp-obsolete", StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, "--veloapp-uninstall", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>http://127.0.0.1:19876/api/v3/activate/... -> http://127.0.0.1:19876/releases</summary>
    public static string ReleasesUrlFromApi(string apiUrl)
    {
        // GetLeftPart(Authority) keeps scheme, host and port and drops path and query; a null,
        // empty or relative input falls back to the default feed.
        Uri u;
        if (!string.IsNullOrEmpty(apiUrl) && Uri.TryCreate(apiUrl, UriKind.Absolute, out u))
            return u.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/releases";
        return DefaultReleasesUrl;
    }

    /// <summary>Oyun Velopack ile kuruluysa (üst dizinde Update.exe mevcut).</summary>
    public static bool IsVelopackManaged()
    {
        string appDir, rootDir, updateExe;
        return TryGetVelopackPaths(out appDir, out rootDir, out updateExe);
    }

    /// <summary>
    /// Velopack yolları: uygulama dizini (çalışan exe'nin klasörü), kök (bir üst dizin)
    /// ve kökteki Update.exe.
    /// </summary>
    static bool TryGetVelopackPaths(out string appDir, out string rootDir, out string updateExe)
    {
        // Outputs start empty so callers see defined values on every false return.
        appDir = "";
        rootDir = "";
        updateExe = "";
        try
        {
            // MainModule can be null, and BaseDirectory is used only when no executable path is
            // available.
            string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            appDir = !string.IsNullOrEmpty(exePath)
                ? Path.GetDirectoryName(exePath)
                : AppDomain.CurrentDomain.BaseDirectory;
            if (string.IsNullOrEmpty(appDir)) return false;

            // Trailing separators are trimmed because GetParent of a path ending in a separator
            // returns that same folder rather than the one above it.
            var parent = Directory.GetParent(appDir.TrimEnd('\\', '/'));
            if (parent == null) return false;

            rootDir = parent.FullName;
            updateExe = Path.Combine(rootDir, "Update.exe");
            // The result rests only on Update.exe existing in the parent folder; the out paths are
            // still filled when it is absent.
            return File.Exists(updateExe);
        }
        catch { return false; }
    }

    /// <summary>Çalışan sürüm: app klasöründeki sq.version (yerinde güncellemede application.version eskir).</summary>
    public static string GetInstalledVersion(string appDir)
    {
        // Any read or parse error is swallowed and falls through to the build's own version
        // string.
        try
        {
            if (!string.IsNullOrEmpty(appDir))
            {
                string vFile = Path.Combine(appDir, "sq.version");
                if (File.Exists(vFile))
                {
                    // A file that exists but has no usable version element also falls back to
                    // Application.version.
                    string v = ParseSqVersion(File.ReadAllText(vFile));
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
        }
        catch { }
        return Application.version;
    }

    public static string ParseSqVersion(string xml)
    {
        if (string.IsNullOrEmpty(xml)) return "";
        // Captures the first non-blank run inside the first version element, so surrounding
        // whitespace is dropped; for example a version element holding " 1.2.0 " yields "1.2.0".
        var m = Regex.Match(xml, @"<version>\s*([^<\s]+)\s*</version>", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    /// <summary>
    /// Bağlantı denemelerinden ÖNCE çağrılır. Yeni sürüm uygulanmaya başlarsa true döner
    /// (Update.exe oyunu yeniden başlatacak; çağıran sessizce çıkmalı).
    /// </summary>
    public static async Task<bool> CheckAndApplyAsync(string releasesUrl, Action<string> onStatus = null)
    {
        string appDir, rootDir, updateExe;
        // Without the install layout nothing is downloaded and false is returned immediately.
        if (!TryGetVelopackPaths(out appDir, out rootDir, out updateExe)) return false;

        string baseUrl = string.IsNullOrEmpty(releasesUrl) ? DefaultReleasesUrl : releasesUrl.TrimEnd('/');
        string currentVersion = GetInstalledVersion(appDir);

        onStatus?.Invoke("Oyun sürümü kontrol ediliyor...");

        // The seconds timestamp in the query makes each request URL different, so caches cannot
        // hand back an older feed.
        string feedText = await FetchTextAsync(baseUrl + "/releases.win.json?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), FeedTimeoutSeconds);
        if (string.IsNullOrEmpty(feedText))
        {
            Debug.LogWarning("AppUpdater: releases.win.json okunamadı, mevcut sürümle devam ediliyor.");
            return false;
        }

        VelopackFeed feed;
        try { feed = JsonUtility.FromJson<VelopackFeed>(feedText); }
        catch (Exception e)
        {
            Debug.LogWarning("AppUpdater: feed JSON parse hatası: " + e.Message);
            return false;
        }

        // latest can only be non-null when feed is non-null, which is why feed.Assets is used
        // without a null check further down.
        VelopackAsset latest = FindLatestFull(feed != null ? feed.Assets : null);
        if (latest == null || string.IsNullOrEmpty(latest.Version) || string.IsNullOrEmpty(latest.FileName))
            return false;
        // The file name is later joined into a local path and into quoted Update.exe arguments, so
        // names with path or quote characters are refused.
        if (!IsSafeFileName(latest.FileName))
            return false;

        // Equal or lower feed versions stop here; a pre-release feed entry against an installed
        // stable release of the same number also compares lower.
        if (CompareVersions(latest.Version, currentVersion) <= 0)
        {
            Debug.Log("AppUpdater: sürüm güncel (" + currentVersion + ").");
            return false;
        }

        Debug.Log("AppUpdater: yeni sürüm bulundu " + currentVersion + " -> " + latest.Version);

        string packagesDir = Path.Combine(rootDir, "packages");
        try { Directory.CreateDirectory(packagesDir); }
        catch (Exception e)
        {
            Debug.LogWarning("AppUpdater: packages klasörü oluşturulamadı: " + e.Message);
            return false;
        }

        // Every route ends with the verified package at this path, which is what the apply command
        // receives.
        string targetFullPath = Path.Combine(packagesDir, latest.FileName);

        // Önce packages klasöründeki hazır paket, sonra delta zinciri denenir
        bool applied = File.Exists(targetFullPath) && await VerifyHashAsync(targetFullPath, latest.SHA256, latest.SHA1);
        if (!applied)
        {
            // Patching needs the full package of the running version in the packages folder, named
            // PackageId-version-full.nupkg; without it the delta route is skipped.
            string basePath = FindBaseFullPackage(packagesDir, latest.PackageId, currentVersion);
            if (!string.IsNullOrEmpty(basePath))
            {
                // An empty chain means no usable delta route, so the full download below runs.
                var chain = FindDeltaChain(feed.Assets, currentVersion, latest.Version, latest.Size);
                if (chain.Count > 0)
                    applied = await TryApplyDeltaChainAsync(baseUrl, updateExe, rootDir, packagesDir, basePath, chain, latest, targetFullPath, onStatus);
            }
        }

        if (!applied)
        {
            string fileUrl = baseUrl + "/" + Uri.EscapeDataString(latest.FileName);
            // Downloading to a .part file keeps an unverified file from ever sitting at the target
            // path; it is renamed only after the hash check passes.
            string tempPath = targetFullPath + ".part";

            if (!await DownloadFileAsync(fileUrl, tempPath, latest.Size, latest.Version, onStatus))
            {
                TryDeleteFile(tempPath);
                Debug.LogWarning("AppUpdater: tam paket indirilemedi, mevcut sürümle devam ediliyor.");
                return false;
            }
            if (!await VerifyHashAsync(tempPath, latest.SHA256, latest.SHA1))
            {
                TryDeleteFile(tempPath);
                Debug.LogWarning("AppUpdater: indirilen paketin özeti (SHA) uyuşmadı.");
                return false;
            }
            if (!MoveReplace(tempPath, targetFullPath))
                return false;
        }

        onStatus?.Invoke("Güncelleme uygulanıyor (v" + latest.Version + ")...\nOyun yeniden başlatılacak.");
        await Task.Delay(250);

        // Update.exe bu PID'nin kapanmasını bekler.
        try
        {
            // The PID goes to Update.exe as --waitPid, and -p gives the prepared package path.
            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = updateExe,
                Arguments = string.Format("apply --waitPid {0} -p \"{1}\" -s", pid, targetFullPath),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = rootDir
            };
            System.Diagnostics.Process.Start(psi);
            // Application.Quit lets the process exit so the waiting updater can proceed; true
            // tells the caller not to continue startup.
            Application.Quit();
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError("AppUpdater: Update.exe başlatılamadı: " + e.Message);
            return false;
        }
    }

    /// <summary>Velopack feed (releases.win.json) kökü.</summary>
    [Serializable]
    public class VelopackFeed
    {
        /// <summary>
        /// JsonUtility maps by field name, so these field names must match the feed's JSON keys
        /// exactly; keys that are missing leave null or zero.
        /// </summary>
        public VelopackAsset[] Assets;
    }

    /// <summary>Velopack asset girdisi.</summary>
    [Serializable]
    public class VelopackAsset
    {
        public string PackageId;
        public string Version;
        /// <summary>"Full" veya "Delta".</summary>
        public string Type;
        public string FileName;
        public string SHA1;
        public string SHA256;
        /// <summary>
        /// Size in bytes; zero or less disables the size comparison in FindDeltaChain and the MB
        /// figures in the progress text.
        /// </summary>
        public long Size;
    }

    static bool IsSafeFileName(string name)
    {
        // Path.GetInvalidFileNameChars includes directory separators, so a name that passes cannot
        // point outside the packages folder; the quote is checked separately.
        return !string.IsNullOrEmpty(name)
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && name.IndexOf('"') < 0
            && name != "." && name != "..";
    }

    static string FindBaseFullPackage(string packagesDir, string packageId, string currentVersion)
    {
        if (string.IsNullOrEmpty(packagesDir) || string.IsNullOrEmpty(currentVersion)) return "";
        // For example package id App and version 1.2.0 give App-1.2.0-full.nupkg; an empty string
        // means no base package was found.
        string name = packageId + "-" + currentVersion + "-full.nupkg";
        if (!IsSafeFileName(name)) return "";
        string path = Path.Combine(packagesDir, name);
        return File.Exists(path) ? path : "";
    }

    /// <summary>Delta zincirini sırayla uygular; başarısız olursa false (çağıran tam pakete düşer).</summary>
    static async Task<bool> TryApplyDeltaChainAsync(string baseUrl, string updateExe, string rootDir, string packagesDir, string baseFullPath, List<VelopackAsset> deltas, VelopackAsset latest, string targetFullPath, Action<string> onStatus)
    {
        // Collects every patch output so the finally block can delete intermediates on success,
        // failure or exception.
        var tempFiles = new List<string>();
        try
        {
            string currentBase = baseFullPath;

            for (int i = 0; i < deltas.Count; i++)
            {
                VelopackAsset d = deltas[i];
                if (!IsSafeFileName(d.FileName)) return false;
                string deltaPath = Path.Combine(packagesDir, d.FileName);

                // A delta already in the folder is reused only if its hash matches; otherwise it
                // is downloaded again through a .part file.
                if (!File.Exists(deltaPath) || !await VerifyHashAsync(deltaPath, d.SHA256, d.SHA1))
                {
                    string partPath = deltaPath + ".part";
                    if (!await DownloadFileAsync(baseUrl + "/" + Uri.EscapeDataString(d.FileName), partPath, d.Size, latest.Version, onStatus)
                        || !await VerifyHashAsync(partPath, d.SHA256, d.SHA1))
                    {
                        TryDeleteFile(partPath);
                        return false;
                    }
                    if (!MoveReplace(partPath, deltaPath)) return false;
                }

                onStatus?.Invoke("Güncelleme hazırlanıyor (v" + latest.Version + ")...");

                bool isLast = i == deltas.Count - 1;
                // Intermediate outputs get the step index plus a GUID so they never collide; the
                // last step writes next to the target with a .patched suffix.
                string outPath = isLast
                    ? targetFullPath + ".patched"
                    : Path.Combine(packagesDir, string.Format(".tmp-patch-{0}-{1:N}.nupkg", i, Guid.NewGuid()));
                tempFiles.Add(outPath);

                // Each step patches the previous output, so the chain must be in ascending version
                // order; the first step starts from the installed full package.
                int exit = await RunProcessAsync(updateExe,
                    "patch --old \"" + currentBase + "\" --delta \"" + deltaPath + "\" --output \"" + outPath + "\" -s",
                    rootDir);

                // A nonzero exit code or a missing output aborts the chain; the caller then falls
                // back to the full download.
                if (exit != 0 || !File.Exists(outPath))
                {
                    Debug.LogWarning(string.Format("AppUpdater: delta yama başarısız (exit={0}), tam pakete düşülecek.", exit));
                    return false;
                }

                currentBase = outPath;
            }

            // The final patched file must match the full package's hash from the feed, not any
            // delta's hash.
            if (!await VerifyHashAsync(currentBase, latest.SHA256, latest.SHA1))
            {
                Debug.LogWarning("AppUpdater: delta sonrası paket özeti uyuşmadı, tam pakete düşülecek.");
                return false;
            }
            if (!MoveReplace(currentBase, targetFullPath)) return false;

            // The final output now lives at the target path and is taken off the cleanup list;
            // downloaded delta files are never deleted here and remain for reuse.
            tempFiles.Remove(currentBase);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("AppUpdater: delta hatası: " + e.Message);
            return false;
        }
        finally
        {
            for (int i = 0; i < tempFiles.Count; i++)
                TryDeleteFile(tempFiles[i]);
        }
    }

    static Task<int> RunProcessAsync(string exe, string args, string workingDir)
    {
        // Runs on a pool thread so the blocking WaitForExit does not stall the caller; a Start
        // exception faults the task and is caught by the delta code.
        return Task.Run(() =>
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDir
            };

            using (var proc = System.Diagnostics.Process.Start(psi))
            {
                // Process.Start can return null, which is reported as exit code -1 so callers
                // treat it as failure.
                if (proc == null) return -1;
                proc.WaitForExit();
                return proc.ExitCode;
            }
        });
    }

    static async Task<string> FetchTextAsync(string url, int timeoutSeconds)
    {
        using (var req = UnityWebRequest.Get(url))
        {
            req.timeout = timeoutSeconds;
            var op = req.SendWebRequest();
            while (!op.isDone) await Task.Yield();
            return req.result == UnityWebRequest.Result.Success ? req.downloadHandler?.text : null;
        }
    }

    static async Task<bool> DownloadFileAsync(string url, string destPath, long expectedSize, string targetVersion, Action<string> onStatus)
    {
        // Clears any leftover file from an earlier attempt before the handler writes to this path.
        TryDeleteFile(destPath);

        using (var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET))
        {
            req.timeout = DownloadTimeoutSeconds;
            // DownloadHandlerFile writes straight to disk, and removeFileOnAbort drops the partial
            // file if the request is aborted.
            req.downloadHandler = new DownloadHandlerFile(destPath) { removeFileOnAbort = true };
            var op = req.SendWebRequest();

            // Starting at -1 makes the first loop pass report at once.
            float lastReport = -1f;
            while (!op.isDone)
            {
                // İlerleme bildirimi en fazla ~8/sn
                float now = Time.realtimeSinceStartup;
                if (now - lastReport >= 0.12f)
                {
                    lastReport = now;
                    // For example progress 0.456 shows 46 percent, and 52428800 downloaded bytes
                    // show as 50.0 MB.
                    int pct = Mathf.RoundToInt(Mathf.Clamp01(req.downloadProgress) * 100f);
                    if (expectedSize > 0)
                    {
                        double got = req.downloadedBytes / (1024.0 * 1024.0);
                        double total = expectedSize / (1024.0 * 1024.0);
                        onStatus?.Invoke(string.Format("Oyun güncelleniyor (v{0})...\n%{1} ({2:0.0} / {3:0.0} MB)", targetVersion, pct, got, total));
                    }
                    else
                    {
                        onStatus?.Invoke(string.Format("Oyun güncelleniyor (v{0})...\n%{1}", targetVersion, pct));
                    }
                }
                await Task.Yield();
            }

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning(string.Format("AppUpdater: indirme hatası ({0}): {1}", req.responseCode, req.error));
                return false;
            }

            // A successful request still counts as failure if the file did not appear on disk.
            return File.Exists(destPath);
        }
    }

    static Task<bool> VerifyHashAsync(string filePath, string expectedSha256, string expectedSha1)
    {
        return Task.Run(() =>
        {
            try
            {
                if (!File.Exists(filePath)) return false;

                // SHA256 takes precedence: when it is given, SHA1 is never checked, even if
                // present.
                if (!string.IsNullOrEmpty(expectedSha256))
                {
                    using (var sha = SHA256.Create())
                    using (var fs = File.OpenRead(filePath))
                    {
                        // BitConverter gives uppercase hex with dashes; after removing them the
                        // comparison ignores case and trims the expected value.
                        string hex = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                        return string.Equals(hex, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
                    }
                }
                if (!string.IsNullOrEmpty(expectedSha1))
                {
                    using (var sha = SHA1.Create())
                    using (var fs = File.OpenRead(filePath))
                    {
                        string hex = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                        return string.Equals(hex, expectedSha1.Trim(), StringComparison.OrdinalIgnoreCase);
                    }
                }
                return true; // manifest özet içermiyorsa atla
            }
            catch { return false; }
        });
    }

    /// <summary>
    /// The destination is deleted first because File.Move throws when the target already exists.
    /// </summary>
    static bool MoveReplace(string sourcePath, string destPath)
    {
        try
        {
            TryDeleteFile(destPath);
            File.Move(sourcePath, destPath);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("AppUpdater: dosya taşınamadı: " + e.Message);
            return false;
        }
    }

    static void TryDeleteFile(string path)
    {
        // Errors are swallowed, so a locked or missing file leaves the caller unaffected.
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>Manifestteki tam paketlerden en yükseği (sürüm sırası).</summary>
    public static VelopackAsset FindLatestFull(VelopackAsset[] assets)
    {
        // Returns null for a null or empty list, or when no usable Full entry exists.
        if (assets == null || assets.Length == 0) return null;

        VelopackAsset best = null;
        for (int i = 0; i < assets.Length; i++)
        {
            VelopackAsset a = assets[i];
            if (a == null || string.IsNullOrEmpty(a.Version)) continue;
            if (!string.Equals(a.Type, "Full", StringComparison.OrdinalIgnoreCase)) continue; // delta paketi doğrudan kurulamaz
            // Only a strictly higher version replaces the current best, so of two equal versions
            // the earlier entry wins.
            if (best == null || CompareVersions(a.Version, best.Version) > 0)
                best = a;
        }
        return best;
    }

    /// <summary>
    /// (currentVersion, targetVersion] aralığındaki Delta paketlerini sürüme göre sıralı döndürür.
    /// Zincir boşsa, MaxDeltaHops adımı aşıyorsa ya da hedef sürümde bitmiyorsa boş döner (tam pakete düş).
    /// fullSize &gt; 0 ise, delta paketlerinin toplamı tam paketten küçük olmalı
    /// (değilse tam paket indirilir).
    /// </summary>
    public static List<VelopackAsset> FindDeltaChain(VelopackAsset[] assets, string currentVersion, string targetVersion, long fullSize)
    {
        // The same empty list is returned in every rejection case, and callers only check Count.
        var chain = new List<VelopackAsset>();
        if (assets == null || assets.Length == 0) return chain;

        for (int i = 0; i < assets.Length; i++)
        {
            VelopackAsset a = assets[i];
            if (a == null || string.IsNullOrEmpty(a.Version)) continue;
            if (!string.Equals(a.Type, "Delta", StringComparison.OrdinalIgnoreCase)) continue;
            if (CompareVersions(a.Version, currentVersion) <= 0) continue; // zaten kurulu
            if (CompareVersions(a.Version, targetVersion) > 0) continue;   // hedef ötesi (ileride çıkan)
            chain.Add(a);
        }

        // Sorting is needed because feed order is not relied on, and patches must apply from
        // oldest to newest.
        chain.Sort((x, y) => CompareVersions(x.Version, y.Version));

        if (chain.Count == 0 || chain.Count > MaxDeltaHops)
        {
            chain.Clear();
            return chain;
        }

        // Zincir hedef sürümde bitmeli
        if (CompareVersions(chain[chain.Count - 1].Version, targetVersion) != 0)
        {
            chain.Clear();
            return chain;
        }

        if (fullSize > 0)
        {
            // Example: deltas of 10, 10 and 10 bytes against a 50-byte full package keep the chain
            // (30 < 50); against a 30-byte full package the chain is cleared. Negative sizes count
            // as zero.
            long total = 0;
            for (int i = 0; i < chain.Count; i++)
                total += Math.Max(0, chain[i].Size);
            if (total >= fullSize) chain.Clear(); // delta toplamı tam paketten büyük/eşitse tam paket daha ucuz
        }

        return chain;
    }

    /// <summary>
    /// Sürüm karşılaştırması (major.minor.patch + ön sürüm etiketi; etiketin noktalı parçaları sırayla,
    /// sayı olanlar sayı olarak, diğerleri metin olarak karşılaştırılır).
    /// Örnek: 1.0.0-alpha.45 &gt; 1.0.0-alpha.44, 1.0.0-alpha.10 &gt; 1.0.0-alpha.9, 1.0.0 &gt; 1.0.0-rc1
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        // Returns a CompareTo value, so callers must test only its sign.
        int maj1, min1, pat1; string pre1;
        int maj2, min2, pat2; string pre2;
        ParseSemVer(a, out maj1, out min1, out pat1, out pre1);
        ParseSemVer(b, out maj2, out min2, out pat2, out pre2);

        if (maj1 != maj2) return maj1.CompareTo(maj2);
        if (min1 != min2) return min1.CompareTo(min2);
        if (pat1 != pat2) return pat1.CompareTo(pat2);

        bool hasPre1 = !string.IsNullOrEmpty(pre1);
        bool hasPre2 = !string.IsNullOrEmpty(pre2);
        if (!hasPre1 && !hasPre2) return 0;
        if (!hasPre1 && hasPre2) return 1;  // kararlı sürüm > ön sürüm
        if (hasPre1 && !hasPre2) return -1;
        // Pre-release tags are compared part by part on dots, and the first part that differs
        // decides the result.
        string[] ids1 = pre1.Split('.');
        string[] ids2 = pre2.Split('.');
        for (int i = 0; i < ids1.Length && i < ids2.Length; i++)
        {
            // NumberStyles.None accepts plain digits only, so parts like -1 or 01a are compared as
            // text.
            bool num1 = int.TryParse(ids1[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n1);
            bool num2 = int.TryParse(ids2[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n2);
            // Example: alpha.10 against alpha.9 compares "alpha" as text (equal), then 10 against
            // 9 as numbers, giving positive.
            int c = num1 && num2 ? n1.CompareTo(n2) : string.Compare(ids1[i], ids2[i], StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
        }
        // When all shared parts are equal, the tag with more parts is higher, so alpha.1 ranks
        // above alpha.
        return ids1.Length.CompareTo(ids2.Length);
    }

    static void ParseSemVer(string v, out int major, out int minor, out int patch, out string pre)
    {
        // Every output has a value on each path, so missing or unparsable numbers compare as zero.
        major = minor = patch = 0;
        pre = "";
        if (string.IsNullOrWhiteSpace(v)) return;

        string s = v.Trim();
        // Example: v1.2.3-rc.1+build loses the leading v, then the build part, leaving prerelease
        // rc.1 and numbers 1, 2 and 3.
        if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);

        int plus = s.IndexOf('+');
        if (plus >= 0) s = s.Substring(0, plus);

        int dash = s.IndexOf('-');
        if (dash >= 0)
        {
            pre = s.Substring(dash + 1);
            s = s.Substring(0, dash);
        }

        string[] parts = s.Split('.');
        if (parts.Length > 0) int.TryParse(parts[0], out major);
        if (parts.Length > 1) int.TryParse(parts[1], out minor);
        if (parts.Length > 2) int.TryParse(parts[2], out patch);
    }
}
