/*
 * Does the launcher's network and disk work: it fetches the game manifest, server status, news,
 * rates and the launcher manifest as JSON, checks local files against manifest MD5 hashes,
 * downloads and swaps game files, and replaces the running launcher through a batch script. The
 * injected HttpClient is the only instance state; all other members are static or use locals. Game
 * files can take this path: FetchManifestAsync yields PatchFile lists, GetOutdated keeps those
 * whose local copy is missing or differs, and DownloadFileAsync writes each one to a .tmp file,
 * checks it with ComputeMd5 and moves it over the old copy. A launcher update runs through
 * FetchLauncherManifestAsync, CompareVersions, DownloadLauncherAsync and finally
 * ApplyUpdateAndRestart.
 */
using EvviMex.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace EvviMex.Services
{
    public class UpdaterService
    {
        /// <summary>
        /// The caller supplies this client and this class never disposes it, so one client can
        /// serve all concurrent downloads and fetches.
        /// </summary>
        private readonly HttpClient _http;

        public UpdaterService(HttpClient http) => _http = http;

        // ---------------------------------------------------------------- fetch

        public async Task<FullManifest?> FetchManifestAsync()
        {
            // Any network failure, non-success HTTP status or JSON error yields null, so callers
            // must read null as "manifest unavailable" and not as an empty manifest.
            try
            {
                string json = await _http.GetStringAsync(Config.ManifestUrl);
                return JsonConvert.DeserializeObject<FullManifest>(json);
            }
            catch { return null; }
        }

        // -------------------------------------------------------- outdated

        /// <summary>
        /// Returns files that are missing locally or whose MD5 doesn't match the manifest entry.
        /// </summary>
        public List<PatchFile> GetOutdated(
            IEnumerable<PatchFile> files,
            string gameRoot,
            IProgress<(int done, int total, string name)>? progress = null)
        {
            // The input is materialised once, so the total is known up front and the source
            // enumerable is walked only once.
            var fileList = files.ToList();
            int total = fileList.Count;
            var outdated = new List<PatchFile>();

            for (int i = 0; i < fileList.Count; i++)
            {
                var f = fileList[i];
                var localPath = ResolveLocalPath(gameRoot, f.Path);
                // Progress is reported before the check and for every entry, including entries
                // skipped below, so done reaches total even when paths are rejected.
                progress?.Report((i + 1, total, f.Path));

                // An entry whose path resolves outside the game root is neither checked nor
                // returned, so it is never downloaded through this list.
                if (localPath == null) continue;

                // A missing file skips hashing. Otherwise the hashes are compared
                // case-insensitively, and the "error" that ComputeMd5 returns on a read failure
                // cannot equal a hex digest, so an unreadable file also counts as outdated.
                if (!File.Exists(localPath) ||
                    !string.Equals(ComputeMd5(localPath), f.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    outdated.Add(f);
                }
            }
            return outdated;
        }

        /// <summary>
        /// Maps a manifest path to an absolute local path, or returns null if the path escapes the
        /// game root. GetFullPath collapses ".." segments before the prefix test, and an absolute
        /// relativePath replaces root in Path.Combine and fails the same way. Example: root C:\Game
        /// with "system_en/l2.ini" gives C:\Game\system_en\l2.ini, while "../x.dll" gives C:\x.dll,
        /// which lacks the prefix C:\Game\ and returns null.
        /// </summary>
        private static string? ResolveLocalPath(string gameRoot, string relativePath)
        {
            // An empty gameRoot means the current working directory.
            var root   = Path.GetFullPath(string.IsNullOrEmpty(gameRoot) ? "." : gameRoot);
            var full   = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            // Adding the separator stops a sibling folder such as C:\GameOld from passing as being
            // inside C:\Game.
            var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        // --------------------------------------------------- streaming download

        /// <summary>
        /// Stream-downloads one file with byte-level progress into a temp file,
        /// closes it, checks its MD5 against the manifest and then swaps it in place of the old one. Each parallel call MUST get a distinct
        /// <paramref name="progress"/> sink so byte counts don't interleave.
        /// </summary>
        public async Task DownloadFileAsync(
            PatchFile file,
            string gameRoot,
            IProgress<(long bytesDone, long bytesTotal, string fileName)> progress,
            CancellationToken ct)
        {
            // Example: the path system_en\l2.ini becomes the patch base URL plus system_en/l2.ini.
            string url = string.IsNullOrWhiteSpace(file.Url)
                ? Config.PatchBaseUrl + file.Path.Replace('\\', '/')
                : file.Url;

            // A rejected path throws here instead of being skipped as in GetOutdated, so the
            // download fails before anything is written.
            string local    = ResolveLocalPath(gameRoot, file.Path)
                              ?? throw new InvalidDataException("File path is outside the game folder: " + file.Path);
            // The local path always lies below the root, so it always has a parent directory to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);

            // The new bytes go to a sibling .tmp file, so the existing copy stays intact until the
            // download is verified.
            string tmp      = local + ".tmp";
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // instead of being buffered in memory.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            // Without a Content-Length header, the manifest size is used as the progress total.
            long    total  = resp.Content.Headers.ContentLength ?? file.Size;
            long    done   = 0;
            var     buf    = new byte[81920];
            string  name   = Path.GetFileName(file.Path);

            await using var src  = await resp.Content.ReadAsStreamAsync(ct);
            // FileShare.None keeps other handles off the temp file while it is being written.
            await using (var dest = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                int read;
                while ((read = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dest.WriteAsync(buf.AsMemory(0, read), ct);
                    done += read;
                    // done is not clamped to total, which comes from either the header or the
                    // manifest size.
                    progress.Report((done, total, name));
                }
            }

            // the tmp file is fully flushed & closed here, before we touch anything else
            if (!string.Equals(ComputeMd5(tmp), file.Md5, StringComparison.OrdinalIgnoreCase))
            {
                // Deleting the bad download leaves no .tmp behind, and the existing file stays
                // untouched.
                File.Delete(tmp);
                throw new InvalidDataException("MD5 mismatch with the manifest: " + file.Path);
            }

            // ---- atomic rename with rollback on failure ----
            string backup = local + ".bak";
            // File.Move refuses to overwrite, so any stale .bak is deleted first, and the old file
            // is moved aside before tmp takes its name.
            try
            {
                if (File.Exists(local))
                {
                    if (File.Exists(backup)) File.Delete(backup);
                    File.Move(local, backup);
                }
                File.Move(tmp, local);
                // The backup exists only while the swap is in progress.
                if (File.Exists(backup)) File.Delete(backup);
            }
            catch
            {
                // If the failure left no file at the target, the old copy is moved back; if tmp
                // was already moved in, the new file stays. Either way the exception is rethrown.
                if (!File.Exists(local) && File.Exists(backup)) File.Move(backup, local);
                throw;
            }
        }

        // ----------------------------------------------------- status / news / rates

        public async Task<ServerStatus?> FetchStatusAsync()
        {
            // Returns null on any failure, including a non-success status, which GetStringAsync
            // raises as an exception.
            try
            {
                string json = await _http.GetStringAsync(Config.StatusApiUrl);
                return JsonConvert.DeserializeObject<ServerStatus>(json);
            }
            catch { return null; }
        }

        public async Task<List<NewsItem>> FetchNewsAsync()
        {
            // Failures, and a JSON null literal, return an empty list instead of null.
            try
            {
                string json = await _http.GetStringAsync(Config.NewsApiUrl);
                return JsonConvert.DeserializeObject<List<NewsItem>>(json) ?? new List<NewsItem>();
            }
            catch { return new List<NewsItem>(); }
        }

        public async Task<ServerRates?> FetchRatesAsync()
        {
            // Returns null on any failure.
            try
            {
                string json = await _http.GetStringAsync(Config.RatesApiUrl);
                return JsonConvert.DeserializeObject<ServerRates>(json);
            }
            catch { return null; }
        }

        // ------------------------------------------------------ self-update

        public async Task<LauncherManifest?> FetchLauncherManifestAsync()
        {
            // Returns null on any failure, just like the other fetch methods.
            try
            {
                string json = await _http.GetStringAsync(Config.LauncherManifestUrl);
                return JsonConvert.DeserializeObject<LauncherManifest>(json);
            }
            catch { return null; }
        }

        /// <summary>Returns -1 if local is older, 0 if equal, 1 if local is newer than remote.</summary>
        public static int CompareVersions(string local, string remote)
        {
            // An empty remote version counts as equal, and an empty local version counts as newer.
            if (string.IsNullOrWhiteSpace(remote)) return 0;
            if (string.IsNullOrWhiteSpace(local))  return 1;
            try
            {
                // An unparseable string, such as one containing letters, falls back to 0.0.0
                // instead of throwing. Example: local "1.2" normalises to 1.2.0, and Version
                // compares its parts as numbers, so against remote "1.10.0" the result is -1
                // because 2 < 10.
                var localV  = Version.TryParse(NormalizeVersion(local),  out var lv) ? lv : new Version(0, 0, 0);
                var remoteV = Version.TryParse(NormalizeVersion(remote), out var rv) ? rv : new Version(0, 0, 0);
                return localV.CompareTo(remoteV);
            }
            catch { return 0; }
        }

        private static string NormalizeVersion(string v)
        {
            // Pad to at least three components with .0
            v = v.Trim();
            var parts = v.Split('.');
            // Example: "2" becomes "2.0.0" and "1.4" becomes "1.4.0"; a string with three or more
            // parts passes through unchanged.
            if (parts.Length < 3) v = string.Join(".", parts.Concat(Enumerable.Repeat("0", 3 - parts.Length)));
            return v;
        }

        /// <summary>Download the new exe to <paramref name="targetPath"/> with progress.</summary>
        public async Task DownloadLauncherAsync(
            string downloadUrl,
            string targetPath,
            IProgress<(long bytesDone, long bytesTotal)> progress,
            CancellationToken ct)
        {
            // This writes directly to targetPath with no temp file, and FileMode.Create truncates
            // any file already there.
            using var resp = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            long total = resp.Content.Headers.ContentLength ?? 0;
            long done  = 0;
            var   buf  = new byte[81920];

            await using var src  = await resp.Content.ReadAsStreamAsync(ct);
            await using var dest = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);

            int r;
            while ((r = await src.ReadAsync(buf, ct)) > 0)
            {
                await dest.WriteAsync(buf.AsMemory(0, r), ct);
                done += r;
                // With no Content-Length, total is 0 and the received count is reported as the
                // total, so consumers never see a zero total.
                progress.Report((done, total > 0 ? total : done));
            }
        }

        /// <summary>
        /// Windows can't overwrite a running exe, so we write a tiny batch script that waits
        /// ~2s for this process to exit, swaps the files, relaunches the new exe, then deletes itself.
        /// </summary>
        public static void ApplyUpdateAndRestart(string currentExePath, string newExePath)
        {
            // After the script changes into dir it moves the new exe by file name only, so
            // newExePath must lie in the same folder as the current exe.
            var dir     = Path.GetDirectoryName(currentExePath) ?? ".";
            var exe     = Path.GetFileName(currentExePath);
            var newName = Path.GetFileName(newExePath);
            var oldName = exe + ".old";
            // A fresh GUID in the name keeps concurrent or leftover scripts in the temp folder
            // from colliding.
            var script  = Path.Combine(Path.GetTempPath(), "EvviMex_Update_" + Guid.NewGuid().ToString("N") + ".bat");

            // The script runs these steps in order: wait two seconds, change into the exe folder,
            // rename the current exe to .old, give the new file the current name, start it, then
            // delete the .old file and the script itself. Double quotes in dir are doubled for
            // cmd.
            var body = $"@echo off\n" +
                       $"timeout /t 2 /nobreak > nul\n" +
                       $"cd /d \"{dir.Replace("\"", "\"\"")}\"\n" +
                       $"move /y \"{exe}\" \"{oldName}\"\n" +
                       $"move /y \"{newName}\" \"{exe}\"\n" +
                       $"start \"\" \"{exe}\"\n" +
                       $"del \"{oldName}\"\n" +
                       $"del \"{script}\"\n";

            File.WriteAllText(script, body);

            // cmd /c runs the script hidden, and this method returns at once. The renames only
            // succeed if this process has exited before the two-second wait ends.
            Process.Start(new ProcessStartInfo
            {
                FileName        = "cmd.exe",
                Arguments       = $"/c \"\"{script}\"\"",
                UseShellExecute = false,
                CreateNoWindow  = true
            });
        }

        // ---------------------------------------------- persisted settings

        public static LauncherSettings LoadSettings()
        {
            try
            {
                // A missing file, a read failure, invalid JSON or a JSON null all yield default
                // settings.
                var path = Path.Combine(Config.LauncherDirectory, Config.SettingsFile);
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<LauncherSettings>(File.ReadAllText(path)) ?? new LauncherSettings();
            }
            catch { }
            return new LauncherSettings();
        }

        public static void SaveSettings(LauncherSettings settings)
        {
            // Write failures are swallowed, so the settings can silently stay unsaved.
            try
            {
                var path = Path.Combine(Config.LauncherDirectory, Config.SettingsFile);
                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(path, json);
            }
            catch { }
        }

        // ---------------------------------------------- utilities

        public static string ComputeMd5(string filePath)
        {
            // Any open or read error returns the literal "error" instead of throwing. No hex
            // digest equals it, so callers comparing it with a manifest hash see a mismatch.
            try
            {
                using var md5 = MD5.Create();
                // FileShare.ReadWrite lets the hash be taken while another handle has the file
                // open for writing.
                using var fs  = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
                byte[] hash   = md5.ComputeHash(fs);
                // The digest is returned as lowercase hex, while callers compare manifest hashes
                // case-insensitively anyway.
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
            catch { return "error"; }
        }
    }
}
