/*
 * Starts the host as its own process inside a throwaway Velopack-style install, feeds it typed
 * commands on standard input, and checks its exit code, output and the files it leaves behind.
 * RunHost is the shared launcher, Install builds the folder layout, and Asset writes feed entries
 * whose hash and size come from the bytes served. J1 checks that hook arguments end the process
 * before any screen appears. J2 serves a release feed through BackendServer and covers a full
 * download, the delta path, and an install that is already current.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Backend;
using Xunit;

namespace Game.Tests
{
    /// <summary>The updater only runs in a Velopack layout, so these start the host as its own process.</summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Walks up from the test output folder through each parent until the relative path exists
        /// there, and throws FileNotFoundException once no ancestor holds it.
        /// </summary>
        private static string RepoFile(string path)
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, path))) return Path.Combine(d.FullName, path);
            throw new FileNotFoundException(path);
        }

        /// <summary>Runs the host with these arguments and typed commands; returns its exit code and output.</summary>
        private static (int code, string output) RunHost(string exe, string args, string input, string dataDir)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // Each run gets the data folder passed in; J2 passes the install folder itself.
            psi.Environment["GAME_DATA_DIR"] = dataDir;
            using Process p = Process.Start(psi);
            // Input is written and closed first, so the host reaches end of input after the last
            // command.
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            // Standard error is drained in the background while standard output is read to the
            // end, so neither pipe can fill up and stall the other.
            var stderr = p.StandardError.ReadToEndAsync();
            string stdout = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            return (p.ExitCode, stdout + stderr.Result);
        }

        /// <summary>A Velopack install: the app in DIR/app with sq.version, Update.exe in DIR.</summary>
        private static string Install(string version)
        {
            string dir = Directory.CreateTempSubdirectory("velopack").FullName;
            string app = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory))
            {
                string n = Path.GetFileName(f);
                // Copies only files starting with Host plus the four named assemblies into the app
                // folder.
                if (n.StartsWith("Host") || n is "Game.dll" or "UnityEngine.dll" or "Fusion.dll" or "LiveKit.dll")
                    File.Copy(f, Path.Combine(app, n));
            }
            // This manifest sets the installed version; J2 installs 1.0.0 to get an update and
            // 1.1.0 to get none.
            File.WriteAllText(Path.Combine(app, "sq.version"), "<package><metadata><version>" + version + "</version></metadata></package>");
            File.Copy(RepoFile("stubs/Velopack/Update.exe"), Path.Combine(dir, "Update.exe"));
            return dir;
        }

        private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b));

        /// <summary>
        /// One feed entry whose SHA256 and Size are computed from the same bytes written to the
        /// feed, so they always match the served file.
        /// </summary>
        private static string Asset(string type, string version, string file, byte[] b)
            => "{\"PackageId\":\"Game\",\"Version\":\"" + version + "\",\"Type\":\"" + type + "\",\"FileName\":\"" + file
               + "\",\"SHA256\":\"" + Sha(b) + "\",\"Size\":" + b.Length + "}";

        [Fact]
        public void J1_VelopackHookArguments_ExitAtOnce_BeforeAnyWindow()
        {
            string host = Path.Combine(AppContext.BaseDirectory, "Host");
            // A hook argument must give exit code 0 without the sign-in panel, while a plain run
            // in a fresh data folder does show it.
            var (code, output) = RunHost(host, "--veloapp-install", "show\n", Path.GetTempPath());
            Assert.Equal(0, code);
            Assert.DoesNotContain("authPanel", output);
            Assert.Contains("authPanel", RunHost(host, "", "show\n", Directory.CreateTempSubdirectory().FullName).output);
            // The hook check looks past the first argument and ignores case, but a bare --veloapp
            // is not a hook.
            Assert.True(AppUpdater.ShouldExitForHook(new[] { "x", "--VELOAPP-UPDATED" }));
            Assert.False(AppUpdater.ShouldExitForHook(new[] { "--veloapp" }));
        }

        [Fact]
        public void J2_AutoUpdate_FullPackage_DeltaChain_AndCurrentVersion()
        {
            var full = new byte[200000];
            for (int i = 0; i < full.Length; i++) full[i] = (byte)(i % 7);
            string feed = Directory.CreateTempSubdirectory("feed").FullName;
            File.WriteAllBytes(Path.Combine(feed, "Game-1.1.0-full.nupkg"), full);
            using (var gz = new GZipStream(File.Create(Path.Combine(feed, "Game-1.1.0-delta.nupkg")), CompressionLevel.Optimal))
                gz.Write(full);
            byte[] delta = File.ReadAllBytes(Path.Combine(feed, "Game-1.1.0-delta.nupkg"));
            File.WriteAllText(Path.Combine(feed, "releases.win.json"), "{\"Assets\":[" + Asset("Full", "1.1.0", "Game-1.1.0-full.nupkg", full)
                + "," + Asset("Delta", "1.1.0", "Game-1.1.0-delta.nupkg", delta) + "]}");
            using var server = BackendServer.Start(0, feed, TextWriter.Null);

            string dir = Install("1.0.0");
            // 120 rounds of a 0.02 s wait and a show sample the screen while the update starts,
            // then a 10 s wait lets it finish.
            var (code, output) = RunHost(Path.Combine(dir, "app", "Host"), "--api " + server.SeriesUrl, string.Concat(System.Linq.Enumerable.Repeat("wait 0.02\nshow\n", 120)) + "wait 10\nshow\n", dir);
            Assert.Equal(0, code);
            Assert.Contains("Oyun güncelleniyor (v1.1.0)", output);
            Assert.DoesNotContain("authPanel", output);
            string package = Path.Combine(dir, "packages", "Game-1.1.0-full.nupkg");
            Assert.Equal(Sha(full), Sha(File.ReadAllBytes(package)));
            // The log must hold exactly one apply line naming a waited process id and the
            // downloaded full package.
            Assert.Matches("^apply --waitPid \\d+ -p " + package + " -s\n$", File.ReadAllText(Path.Combine(dir, "update.log")));

            dir = Install("1.0.0");
            Directory.CreateDirectory(Path.Combine(dir, "packages"));
            // A 10-byte earlier full package sends the update down the delta path; the rebuilt
            // 1.1.0 package must still hash like the original bytes.
            File.WriteAllBytes(Path.Combine(dir, "packages", "Game-1.0.0-full.nupkg"), new byte[10]);
            Assert.Equal(0, RunHost(Path.Combine(dir, "app", "Host"), "--api " + server.SeriesUrl, "wait 10\n", dir).code);
            Assert.True(File.Exists(Path.Combine(dir, "packages", "Game-1.1.0-delta.nupkg")));
            Assert.Equal(Sha(full), Sha(File.ReadAllBytes(Path.Combine(dir, "packages", "Game-1.1.0-full.nupkg"))));
            Assert.Contains("apply --waitPid", File.ReadAllText(Path.Combine(dir, "update.log")));

            // An install already at 1.1.0 reaches the sign-in form and writes no update.log.
            dir = Install("1.1.0");
            output = RunHost(Path.Combine(dir, "app", "Host"), "--api " + server.SeriesUrl, "wait 2\nshow\n", dir).output;
            Assert.Contains("authLoginButton", output);
            Assert.False(File.Exists(Path.Combine(dir, "update.log")));
        }
    }
}
