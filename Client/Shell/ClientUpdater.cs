/*
 * Checks a release feed for a newer build of this platform and, when asked, installs it. Check
 * spaces out the reads by the check interval and starts CheckAsync without awaiting it, and a
 * newer entry is kept in _entry and shown as Available. Install takes that entry through the write
 * checks, the download to the temp folder, a SHA-256 comparison and the unpack beside the install
 * into a ".new" folder, then starts the platform helper script and quits. Each step reports
 * through Show, which replaces View, and Fail clears the busy flag so Install can run again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Perimeter.Client.Hud;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Perimeter.Client.Shell
{
    /// <summary>Where the updater stands; None draws nothing.</summary>
    public enum UpdatePhase
    {
        /// <summary>
        /// None is the default of a new UpdateView, so a screen bound before any check offers
        /// nothing.
        /// </summary>
        None,
        Available,
        Downloading,
        Installing,
        Failed,
    }

    /// <summary>
    /// The update checker's I/O half over <see cref="Releases"/>: it reads the feed on the check
    /// interval and, when the player asks, downloads the newer build, checks it, unpacks it beside
    /// the install, leaves the swap to the helper script and quits. A dev run (no release stamp)
    /// never checks.
    /// </summary>
    public sealed class ClientUpdater
    {
        /// <summary>The build this player runs, from the stamp at the install's root.</summary>
        public static readonly ReleaseStamp Running = ReadStamp();

        /// <summary>
        /// One client serves every feed read and download in the process.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// The feed delegate is called again at install time, so the download URL follows its
        /// current value rather than the one at check time.
        /// </summary>
        readonly Func<string> _feed;
        readonly Action _quit;
        ReleaseEntry _entry;
        /// <summary>
        /// Starting at negative infinity makes the first Check read the feed at once.
        /// </summary>
        double _lastCheckMs = double.NegativeInfinity;
        /// <summary>
        /// Install sets this flag and only Fail clears it. While it holds, Check skips reads and a
        /// check that finishes does not replace the offer.
        /// </summary>
        bool _busy;

        /// <summary>The arguments the new build is started with.</summary>
        public string RelaunchArgs = "";

        /// <summary>
        /// Show replaces the whole view, so a screen comparing its fields sees each change.
        /// Download alone writes Progress into the current instance.
        /// </summary>
        public UpdateView View { get; private set; } = new UpdateView();

        public ClientUpdater(Func<string> feed, Action quit)
        {
            _feed = feed;
            _quit = quit;
        }

        /// <summary>The folder swapped by an update: the one holding the executable, or the app bundle.</summary>
        static string InstallFolder => Path.GetDirectoryName(Path.GetFullPath(Application.dataPath));

        /// <summary>
        /// Every platform other than the Mac player is treated as Windows.
        /// </summary>
        static string Platform => Application.platform == RuntimePlatform.OSXPlayer ? Releases.PlatformMac : Releases.PlatformWindows;

        static ReleaseStamp ReadStamp()
        {
            // Any failure to read or parse the stamp falls back to the dev stamp, which turns
            // checking off.
            try
            {
                var file = Path.Combine(InstallFolder, Releases.StampFile);
                return File.Exists(file) ? Releases.ParseStamp(File.ReadAllText(file)) : ReleaseStamp.Dev;
            }
            catch (Exception) { return ReleaseStamp.Dev; }
        }

        /// <summary>Reads the feed when the check interval has passed since the last read.</summary>
        public void Check(double nowMs)
        {
            if (Running.IsDev || _busy || nowMs - _lastCheckMs < Releases.CheckIntervalMs) return;
            // The time is stamped before the read starts, so a failed or slow read still waits a
            // full interval before the next one.
            _lastCheckMs = nowMs;
            // The task is discarded because CheckAsync catches and logs its own errors.
            _ = CheckAsync();
        }

        async Task CheckAsync()
        {
            try
            {
                var feed = Releases.Feed(_feed());
                var entry = Releases.ParseLatest(await Http.GetStringAsync(feed), Platform);
                if (_busy || entry == null || !Releases.IsNewer(entry.Build, Running)) return;
                _entry = entry;
                Show(UpdatePhase.Available, 0f, "");
            }
            catch (Exception e) { Debug.LogWarning("[update] feed: " + e.Message); }
        }

        /// <summary>Downloads and installs the offered build; a failure can be tried again.</summary>
        public async void Install()
        {
            // Only one install runs at a time, and only after a check has offered an entry.
            if (_entry == null || _busy) return;
            _busy = true;
            // A local copy keeps the build being installed fixed even if a later check replaces
            // _entry.
            var entry = _entry;
            var install = InstallFolder;
            try
            {
                // On Windows the install folder's entry names must pass Releases.IsPlayerFolder
                // before anything is written or swapped.
                if (Platform == Releases.PlatformWindows &&
                    !Releases.IsPlayerFolder(Directory.EnumerateFileSystemEntries(install).Select(Path.GetFileName)))
                {
                    Fail(Copy.UpdateFailedFolder);
                    return;
                }
                // If the install folder can't be written, the download page is opened for a manual
                // update instead.
                if (!CanWrite(install))
                {
                    Application.OpenURL(Releases.DownloadPage);
                    Fail(Copy.UpdateOpenedPage);
                    return;
                }
                var zip = Path.Combine(Path.GetTempPath(), entry.File);
                Show(UpdatePhase.Downloading, 0f, "");
                // entry.Size is used only as the progress total when the response carries no
                // length.
                if (!await Download(Releases.DownloadUrl(Releases.Feed(_feed()), entry), zip, entry.Size))
                {
                    Fail(Copy.UpdateFailedDownload);
                    return;
                }
                string hash;
                // The whole zip is hashed and compared as text with the feed's Sha256, in the
                // format Releases.Hex produces.
                using (var stream = File.OpenRead(zip)) hash = Releases.Hex(SHA256.HashData(stream));
                if (hash != entry.Sha256)
                {
                    Fail(Copy.UpdateFailedChecksum);
                    return;
                }
                Show(UpdatePhase.Installing, 1f, "");
                var plan = new UpdatePlan
                {
                    PlayerPid = System.Environment.ProcessId,
                    Install = install,
                    NewInstall = install + ".new",
                    OldInstall = install + ".old",
                    Log = Path.Combine(Application.persistentDataPath, "update.log"),
                    RelaunchArgs = RelaunchArgs,
                };
                try
                {
                    // A ".new" folder left by an earlier attempt is removed first, because
                    // extraction throws on files that already exist.
                    if (Directory.Exists(plan.NewInstall)) Directory.Delete(plan.NewInstall, true);
                    ZipFile.ExtractToDirectory(zip, plan.NewInstall);
                    File.Delete(zip);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[update] unpack: " + e.Message);
                    Fail(Copy.UpdateFailedInstall);
                    return;
                }
                // The swap is left to the helper, which is given this process id in the plan, and
                // the app quits straight after starting it.
                StartHelper(plan);
                Debug.Log("[update] installing build " + entry.Build + ", quitting for the swap");
                _quit();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[update] " + e.Message);
                Fail(Copy.UpdateFailedInstall);
            }
        }

        async Task<bool> Download(string url, string file, long size)
        {
            // A null URL from Releases.DownloadUrl counts as a failed download.
            if (url == null) return false;
            try
            {
                using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? size;
                using var source = await response.Content.ReadAsStreamAsync();
                using var target = File.Create(file);
                var buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await target.WriteAsync(buffer, 0, n);
                    done += n;
                    // For example, 4 MB done of an 8 MB total sets Progress to 0.5. With a total
                    // of zero or less, progress stays where it was.
                    if (total > 0) View.Progress = (float)done / total;
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[update] download: " + e.Message);
                return false;
            }
        }

        static bool CanWrite(string folder)
        {
            // The process id in the probe name keeps two running players from sharing one probe
            // file.
            var probe = Path.Combine(folder, ".perimeter-write-check-" + System.Environment.ProcessId);
            try
            {
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }

        static void StartHelper(UpdatePlan plan)
        {
            bool windows = Platform == Releases.PlatformWindows;
            var script = Path.Combine(Path.GetTempPath(), windows ? "perimeter-update.ps1" : "perimeter-update.sh");
            // The script is written to the temp folder on each install, replacing any earlier
            // copy.
            File.WriteAllText(script, windows ? Releases.WindowsHelper(plan) : Releases.MacHelper(plan));
            var start = windows
                ? new ProcessStartInfo("powershell", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"")
                : new ProcessStartInfo("/bin/sh", "\"" + script + "\"");
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            Process.Start(start);
        }

        void Fail(string error)
        {
            _busy = false;
            Show(UpdatePhase.Failed, 0f, error);
        }

        void Show(UpdatePhase phase, float progress, string error)
        {
            // Build is 0 until an entry has been offered, and a null error becomes empty.
            View = new UpdateView { Phase = phase, Build = _entry?.Build ?? 0, Progress = progress, Error = error ?? "" };
        }
    }
}
