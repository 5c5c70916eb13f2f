/*
 * Tests `UpdaterService` against `FakeServer`, which answers only the URLs a test registers and
 * returns 404 for every other one, so no test touches the network. xUnit creates a new class
 * instance for each test. Each instance therefore gets its own temporary game root, created in the
 * constructor and deleted with its contents in `Dispose`. File tests write real files under that
 * root and check both the results and the progress reports collected in order by `Reports<T>`.
 * Served bodies are UTF-8 text, except for one random byte array.
 */
using EvviMex.Models;
using EvviMex.Services;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EvviMex.Tests
{
    /// <summary>
    /// xUnit calls `Dispose` after each test, which removes that test's folder.
    /// </summary>
    public class UpdaterServiceTests : IDisposable
    {
        private readonly FakeServer _server = new();
        private readonly UpdaterService _updater;
        /// <summary>
        /// The GUID in "N" form gives each instance a folder name no other instance uses.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "EvviMexTests_" + Guid.NewGuid().ToString("N"));

        public UpdaterServiceTests()
        {
            _updater = new UpdaterService(new HttpClient(_server));
            Directory.CreateDirectory(_root);
        }

        public void Dispose() => Directory.Delete(_root, true);

        private string Local(string path) => Path.Combine(_root, path);

        /// <summary>
        /// `Convert.ToHexString` gives uppercase hex of the UTF-8 bytes; this is the form these
        /// tests put into `PatchFile.Md5`.
        /// </summary>
        private static string Md5Hex(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));

        // ---------------------------------------------------------------- server info

        [Fact]
        public async Task ServerInfo_ReadsServedJson()
        {
            // `Serve` returns the server, so registrations chain. The second news item has only a
            // title, which checks that missing fields still parse.
            _server.Serve(Config.StatusApiUrl, "{\"online\":true,\"players\":42}")
                   .Serve(Config.NewsApiUrl, "[{\"title\":\"A\",\"date\":\"2026-01-01\",\"excerpt\":\"a\",\"url\":\"https://n/a\"},{\"title\":\"B\"}]")
                   .Serve(Config.RatesApiUrl, "{\"xp\":10,\"sp\":11,\"adena\":3,\"drop\":7}");

            var status = await _updater.FetchStatusAsync();
            Assert.True(status!.Online);
            Assert.Equal(42, status.Players);

            var news = await _updater.FetchNewsAsync();
            Assert.Equal(2, news.Count);
            // The lowercase JSON names map onto the model's properties, field by field.
            Assert.Equal(("A", "2026-01-01", "a", "https://n/a"), (news[0].Title, news[0].Date, news[0].Excerpt, news[0].Url));
            Assert.Equal("B", news[1].Title);

            var rates = await _updater.FetchRatesAsync();
            Assert.Equal((10, 11, 3, 7), (rates!.Xp, rates.Sp, rates.Adena, rates.Drop));
        }

        [Fact]
        public async Task ServerInfo_WhenServerAnswers404_GivesNullOrEmpty()
        {
            // Nothing is served here, so every request gets 404; status and rates come back null
            // and news comes back as an empty list, with no exception.
            Assert.Null(await _updater.FetchStatusAsync());
            Assert.Empty(await _updater.FetchNewsAsync());
            Assert.Null(await _updater.FetchRatesAsync());
        }

        // ---------------------------------------------------------------- game-file check

        [Fact]
        public async Task FetchManifestAsync_ReadsVersionsAndBothLists()
        {
            // The client entry carries an empty url, and the patch entries carry nothing but a
            // path.
            _server.Serve(Config.ManifestUrl,
                "{\"client_version\":\"2.1\",\"patch_version\":\"2.1.5\"," +
                "\"client\":[{\"path\":\"system_en/l2.exe\",\"size\":5,\"md5\":\"ab\",\"url\":\"\"}]," +
                "\"patch\":[{\"path\":\"p1\"},{\"path\":\"p2\"}]}");

            var m = await _updater.FetchManifestAsync();

            Assert.Equal(("2.1", "2.1.5"), (m!.ClientVersion, m.PatchVersion));
            Assert.Equal(("system_en/l2.exe", 5L, "ab"), (m.Client[0].Path, m.Client[0].Size, m.Client[0].Md5));
            Assert.Equal(2, m.Patch.Count);
        }

        [Fact]
        public void GetOutdated_ReturnsMissingAndChangedFiles_SkipsPathsOutsideTheFolder()
        {
            // The setup gives one case per outcome: the file is absent, its content differs from
            // the hash, it matches, or the path leaves the root.
            Directory.CreateDirectory(Local("sub"));
            File.WriteAllText(Local("sub/changed.dat"), "old");
            File.WriteAllText(Local("same.dat"), "same");
            var files = new[]
            {
                new PatchFile { Path = "missing.dat", Md5 = Md5Hex("x") },
                new PatchFile { Path = "sub/changed.dat", Md5 = Md5Hex("new") },
                new PatchFile { Path = "same.dat", Md5 = Md5Hex("same") },
                new PatchFile { Path = "../x", Md5 = Md5Hex("x") },
            };
            var progress = new Reports<(int done, int total, string name)>();

            var outdated = _updater.GetOutdated(files, _root, progress);

            // Only the missing and changed files are returned; the matching file and the path
            // leading out of the root are left out.
            Assert.Equal(new[] { files[0], files[1] }, outdated);
            // Progress counts every entry from 1 to 4, including the one that was skipped.
            Assert.Equal(new[] { (1, 4, "missing.dat"), (2, 4, "sub/changed.dat"), (3, 4, "same.dat"), (4, 4, "../x") }, progress);
        }

        // ---------------------------------------------------------------- game-file download

        [Fact]
        public async Task DownloadFileAsync_WithoutUrl_FetchesPatchBaseUrlIntoANewFolder_ThenReplacesTheFile()
        {
            // With no `Url`, the file is fetched from `PatchBaseUrl` plus its relative path, and
            // the "sub" folder does not exist yet.
            var file = new PatchFile { Path = "sub/a.dat", Md5 = Md5Hex("old") };
            var progress = new Reports<(long bytesDone, long bytesTotal, string fileName)>();
            _server.Serve(Config.PatchBaseUrl + "sub/a.dat", "old");
            await _updater.DownloadFileAsync(file, _root, progress, CancellationToken.None);
            Assert.Equal("old", File.ReadAllText(Local("sub/a.dat")));

            _server.Serve(Config.PatchBaseUrl + "sub/a.dat", "new content");
            file.Md5 = Md5Hex("new content");
            // The second download replaces an existing file, once the served content and the
            // expected hash have both changed.
            await _updater.DownloadFileAsync(file, _root, progress, CancellationToken.None);

            Assert.Equal("new content", File.ReadAllText(Local("sub/a.dat")));
            // Only "a.dat" remains in the folder, so the download leaves no temporary file behind.
            Assert.Equal(new[] { "a.dat" }, Directory.GetFiles(Local("sub")).Select(Path.GetFileName));
            // "new content" is 11 bytes, so the last report has done equal to total; it names the
            // file by its name alone, without the folder.
            Assert.Equal((11L, 11L, "a.dat"), progress[^1]);
        }

        [Fact]
        public async Task DownloadFileAsync_WithUrl_FetchesThatUrl()
        {
            // `PatchBaseUrl` is not served in this test, so the download succeeds only if the
            // entry's own `Url` is used.
            _server.Serve("https://mirror.example/b.dat", "mirror");

            await _updater.DownloadFileAsync(new PatchFile { Path = "b.dat", Url = "https://mirror.example/b.dat", Md5 = Md5Hex("mirror") },
                _root, new Reports<(long, long, string)>(), CancellationToken.None);

            Assert.Equal("mirror", File.ReadAllText(Local("b.dat")));
        }

        [Fact]
        public async Task DownloadFileAsync_Errors_ThrowAndKeepTheOldFile()
        {
            File.WriteAllText(Local("c.dat"), "old");
            var sink = new Reports<(long, long, string)>();

            // No URL is served for c.dat, so the 404 surfaces as `HttpRequestException` and the
            // existing file keeps "old".
            await Assert.ThrowsAsync<HttpRequestException>(() =>
                _updater.DownloadFileAsync(new PatchFile { Path = "c.dat" }, _root, sink, CancellationToken.None));
            Assert.Equal("old", File.ReadAllText(Local("c.dat")));

            _server.Serve(Config.PatchBaseUrl + "c.dat", "altered");
            // The served bytes do not match the expected hash, so the download throws
            // `InvalidDataException`. The root still holds a single file, with "old" in it.
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                _updater.DownloadFileAsync(new PatchFile { Path = "c.dat", Md5 = Md5Hex("new") }, _root, sink, CancellationToken.None));
            Assert.Equal(new[] { "old" }, Directory.GetFiles(_root).Select(File.ReadAllText));

            // A path that leads out of the root is rejected with `InvalidDataException`.
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                _updater.DownloadFileAsync(new PatchFile { Path = "../c.dat" }, _root, sink, CancellationToken.None));
        }

        // ---------------------------------------------------------------- launcher self-update

        [Fact]
        public async Task FetchLauncherManifestAsync_ReadsAllFields()
        {
            _server.Serve(Config.LauncherManifestUrl,
                "{\"version\":\"1.3.0\",\"download_url\":\"https://d/EvviMex.exe\",\"size\":123,\"release_notes\":\"Fixes\"}");

            var m = await _updater.FetchLauncherManifestAsync();

            Assert.Equal(("1.3.0", "https://d/EvviMex.exe", 123L, "Fixes"), (m!.Version, m.DownloadUrl, m.Size, m.ReleaseNotes));
        }

        [Fact]
        public void CompareVersions_OrdersVersionsAndPadsMissingParts()
        {
            // The result is -1, 0 or 1, and missing trailing parts compare as zero.
            Assert.Equal(-1, UpdaterService.CompareVersions("1.0.0", "1.0.1"));
            Assert.Equal(0, UpdaterService.CompareVersions("1.2", "1.2.0"));
            Assert.Equal(1, UpdaterService.CompareVersions("2.0.0", "1.9.9"));
            Assert.Equal(0, UpdaterService.CompareVersions("1.0.0", ""));
        }

        [Fact]
        public async Task DownloadLauncherAsync_WritesServedBytesAndReportsProgress()
        {
            // Seed 1 makes the 200,000 random bytes the same on every run.
            var bytes = new byte[200_000];
            new Random(1).NextBytes(bytes);
            _server.Serve("https://d/EvviMex.exe", bytes);
            var progress = new Reports<(long bytesDone, long bytesTotal)>();

            await _updater.DownloadLauncherAsync("https://d/EvviMex.exe", Local("new.exe"), progress, CancellationToken.None);

            Assert.Equal(bytes, File.ReadAllBytes(Local("new.exe")));
            // Every report carries the full size as its total, and the last one shows all bytes
            // done.
            Assert.All(progress, p => Assert.Equal(200_000L, p.bytesTotal));
            Assert.Equal((200_000L, 200_000L), progress[^1]);
        }
    }
}
