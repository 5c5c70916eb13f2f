/*
 * Runs the launcher window on top of `UpdaterService`. On load it shows server status, rates and
 * news, then checks for a newer launcher build; if one exists it downloads it beside the running
 * executable and passes both paths to `UpdaterService.ApplyUpdateAndRestart`. Play fetches the
 * game manifest and compares local client and patch files off the UI thread. It downloads the
 * outdated ones with a cap on parallel transfers, then starts the game executable for the chosen
 * language. One cancellation source, cancelled on close, covers the downloads, and the settings
 * are loaded once and saved on each language change.
 */
using EvviMex.Models;
using EvviMex.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace EvviMex.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One updater, with one `HttpClient`, serves every status, news, manifest and download
        /// call in this window.
        /// </summary>
        private readonly UpdaterService _updater = new(new HttpClient());
        /// <summary>
        /// Settings are read during field initialisation, which runs before the constructor, so the
        /// saved language is ready when `LanguageBox` is filled.
        /// </summary>
        private readonly LauncherSettings _settings = UpdaterService.LoadSettings();
        /// <summary>
        /// Its token is passed to the launcher download, to each game-file download and to the wait
        /// on the download gate.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        public MainWindow()
        {
            InitializeComponent();
            Title = Config.ServerName;

            LanguageBox.ItemsSource = Config.Languages;
            LanguageBox.SelectedValue = _settings.Language;
            // The handler is attached after the saved value is selected, so that initial selection
            // does not trigger a save.
            LanguageBox.SelectionChanged += (_, _) =>
            {
                _settings.Language = (GameLanguage)LanguageBox.SelectedValue;
                UpdaterService.SaveSettings(_settings);
            };

            // A `DispatcherTimer` raises `Tick` on the UI thread, so `RefreshStatusAsync` can set
            // the status text directly.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Config.StatusRefreshSec) };
            timer.Tick += async (_, _) => await RefreshStatusAsync();
            timer.Start();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The self-update runs last, so status, rates and news are already shown before a
            // possible shutdown.
            await RefreshStatusAsync();

            var r = await _updater.FetchRatesAsync();
            // A null result leaves the rates label as it was.
            if (r != null) RatesText.Text = $"XP x{r.Xp}   SP x{r.Sp}   Adena x{r.Adena}   Drop x{r.Drop}";

            NewsList.ItemsSource = await _updater.FetchNewsAsync();

            await SelfUpdateAsync();
        }

        private void Window_Closed(object? sender, EventArgs e) => _cts.Cancel();

        // ----------------------------------------------------- status / news / links

        private async Task RefreshStatusAsync()
        {
            var s = await _updater.FetchStatusAsync();
            // Both a null result and `Online == false` show "Offline", so an unreachable server
            // reads the same as a stopped one.
            ServerStatusText.Text = s?.Online == true ? $"Online: {s.Players} players" : "Offline";
        }

        private void News_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked element sits inside the item template and inherits the `NewsItem` as its
            // `DataContext`; items without a URL do nothing.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is NewsItem n && !string.IsNullOrEmpty(n.Url))
                Open(n.Url);
        }

        private void Website_Click(object sender, RoutedEventArgs e) => Open(Config.WebsiteUrl);

        private void Discord_Click(object sender, RoutedEventArgs e) => Open(Config.DiscordUrl);

        /// <summary>
        /// `UseShellExecute` lets the shell open the URL in the default browser.
        /// </summary>
        private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        // ------------------------------------------------------ self-update

        private async Task SelfUpdateAsync()
        {
            var m = await _updater.FetchLauncherManifestAsync();
            // `ToString(3)` gives major.minor.build, such as "1.2.0"; `CompareVersions` pads
            // missing parts, so "1.2" compares equal to it.
            string own = typeof(App).Assembly.GetName().Version!.ToString(3);
            // Own version 1.2.0 against manifest 1.3.0 gives -1, so the update goes ahead; an
            // equal or newer own version returns here.
            if (m == null || UpdaterService.CompareVersions(own, m.Version) >= 0) return;

            string exe = Environment.ProcessPath!, newExe = exe + ".new";
            StatusText.Text = $"Updating the launcher to {m.Version}\n{m.ReleaseNotes}";
            try
            {
                // The `Progress` is created on the UI thread, so its callbacks run there and may
                // touch the bar.
                var progress = new Progress<(long bytesDone, long bytesTotal)>(p => { Bar.Maximum = p.bytesTotal; Bar.Value = p.bytesDone; });
                await _updater.DownloadLauncherAsync(m.DownloadUrl, newExe, progress, _cts.Token);
                UpdaterService.ApplyUpdateAndRestart(exe, newExe);
                // Shutdown only follows a successful download and hand-off; any exception before
                // it keeps the current launcher running and shows the message.
                Application.Current.Shutdown();
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }

        // ------------------------------------------------------ check, download, play

        private async void Play_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole check, download and start, and is re-enabled
            // in `finally`, so runs cannot overlap.
            PlayButton.IsEnabled = false;
            try
            {
                var manifest = await _updater.FetchManifestAsync();
                if (manifest == null)
                {
                    StatusText.Text = "The update server can't be reached.";
                    return;
                }

                string root = Config.LauncherDirectory;
                var check = new Progress<(int done, int total, string name)>(p =>
                {
                    Bar.Maximum = p.total;
                    Bar.Value = p.done;
                    StatusText.Text = $"Checking {p.name} ({p.done}/{p.total})";
                });
                // Client entries come before patch entries in the one list; `Task.Run` keeps the
                // file checks off the UI thread while `check` posts back to it.
                var outdated = await Task.Run(() => _updater.GetOutdated(manifest.Client.Concat(manifest.Patch), root, check));

                // If any download throws, the catch shows its message and the game is not started.
                await DownloadAllAsync(outdated, root);
                VersionText.Text = $"Client {manifest.ClientVersion}, patch {manifest.PatchVersion}";

                var lang = Config.Languages[_settings.Language];
                // The working directory is the language's system folder, joined to the launcher
                // directory like the executable path.
                Process.Start(new ProcessStartInfo(Path.Combine(root, lang.GameExe), lang.GameArgs)
                {
                    WorkingDirectory = Path.Combine(root, lang.SystemDir)
                });
                StatusText.Text = "The game is starting.";
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            finally { PlayButton.IsEnabled = true; }
        }

        private async Task DownloadAllAsync(List<PatchFile> files, string root)
        {
            // The total comes from the manifest sizes; `done` is shared by every file's progress
            // callback.
            long all = files.Sum(f => f.Size), done = 0;
            // `Math.Max` keeps the maximum at least 1 when there are no files or all sizes are
            // zero.
            Bar.Maximum = Math.Max(all, 1);
            Bar.Value = 0;

            // Every file's task starts at once, but only `ParallelDownloads` of them pass the gate
            // together.
            using var gate = new SemaphoreSlim(_settings.ParallelDownloads);
            await Task.WhenAll(files.Select(async f =>
            {
                await gate.WaitAsync(_cts.Token);
                try
                {
                    // one sink per file, made on the UI thread, so its byte counts are its own
                    long mine = 0;
                    var progress = new Progress<(long bytesDone, long bytesTotal, string fileName)>(p =>
                    {
                        // Only the growth since this file's last report is added: reports of 4096
                        // and then 10000 add 4096 and then 5904.
                        done += p.bytesDone - mine;
                        mine = p.bytesDone;
                        Bar.Value = done;
                        StatusText.Text = $"Downloading {p.fileName}";
                    });
                    await _updater.DownloadFileAsync(f, root, progress, _cts.Token);
                }
                finally { gate.Release(); }
            }));
        }
    }
}
