using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Perimeter.Client.Packed;
using UnityEngine;

namespace Perimeter.Client
{
    // The release stamp: which build a session is running, as written by the release packer into release.json
    // beside the executable. Build 0 means an unpacked build, where the file is absent or invalid and the
    // packed-only checks and the updater stay quiet.
    public readonly struct ReleaseStamp
    {
        public readonly int Build;
        public readonly string Commit;

        public ReleaseStamp(int build, string commit)
        {
            Build = build > 0 ? build : 0;
            Commit = Build > 0 ? (commit ?? "") : "";
        }

        public bool IsDev { get { return Build <= 0; } }
        public static ReleaseStamp Dev { get { return new ReleaseStamp(0, ""); } }
    }

    // One published build for one platform, as the live feed lists it.
    public sealed class ReleaseEntry
    {
        public int Build;
        public long Size;
        public string Platform = "";
        public string Commit = "";
        public string File = "";
        public string Url = "";
        public string Sha256 = "";
        public string Published = "";
    }

    // What the update helper needs to swap the install for a new build and relaunch it. Executable is the
    // build's executable path within an install folder.
    public sealed class UpdatePlan
    {
        public int PlayerPid;
        public string Install = "";
        public string NewInstall = "";
        public string OldInstall = "";
        public string Executable = "Perimeter.exe";
        public string Log = "";
        public string RelaunchArgs = "";
    }

    // The update checker's pure half: feed reading, validation, and the helper script for each platform, with
    // no I/O.
    public static class Releases
    {
        // The feed, under the site's public downloads path.
        public const string DefaultFeed = "https://game-site.example/downloads/latest.json";

        public const string DownloadPage = "https://game-site.example/";

        // How often a running player re-reads the feed.
        public const double CheckIntervalMs = 30 * 60 * 1000.0;

        public const string PlatformWindows = "windows";
        public const string PlatformMac = "mac";

        // The stamp the release packer writes at the root of every packed install.
        public const string StampFile = "release.json";

        public static string FormatStamp(int build, string commit)
        {
            var sb = new StringBuilder(64);
            sb.Append("{\"build\": ").Append(build.ToString(CultureInfo.InvariantCulture));
            sb.Append(", \"commit\": ");
            Preferences.AppendString(sb, commit ?? "");
            sb.Append("}\n");
            return sb.ToString();
        }

        // A stamp that does not read as a packed build reads as a dev run.
        public static ReleaseStamp ParseStamp(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return ReleaseStamp.Dev;
            }
            var r = new JsonReader();
            r.Reset(json);
            if (r.Peek() != JsonKind.Object || !r.BeginObject())
            {
                return ReleaseStamp.Dev;
            }
            int build = 0;
            string commit = "";
            while (r.NextKey())
            {
                if (r.KeyIs("build")) build = wholeNumber(r);
                else if (r.KeyIs("commit")) commit = text(r);
                else r.Skip();
                if (r.Failed) return ReleaseStamp.Dev;
            }
            return new ReleaseStamp(build, commit);
        }

        // Build numbers count up; a feed entry is newer when it is a different, higher build.
        public static bool IsNewer(int feedBuild, ReleaseStamp running)
        {
            return !running.IsDev && feedBuild > running.Build;
        }

        static readonly Regex ZipPattern =
            new Regex(@"^Perimeter-(windows|mac)-([0-9]{1,9})-([0-9a-f]{7,12})\.zip$", RegexOptions.CultureInvariant);
        static readonly Regex HexPattern = new Regex(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        static readonly Regex CommitPattern = new Regex(@"^[0-9a-f]{7,12}$", RegexOptions.CultureInvariant);

        // The artefact name the packer writes and the feed links: only the zip name carries build and commit.
        public static string ZipName(string platform, int build, string commit)
        {
            return "Perimeter-" + platform + "-"
                + build.ToString(CultureInfo.InvariantCulture) + "-" + commit + ".zip";
        }

        public static bool TryParseZipName(string name, out string platform, out int build, out string commit)
        {
            platform = "";
            build = 0;
            commit = "";
            if (name == null)
            {
                return false;
            }
            Match m = ZipPattern.Match(name);
            if (!m.Success)
            {
                return false;
            }
            if (!int.TryParse(m.Groups[2].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out build) || build < 1)
            {
                build = 0;
                return false;
            }
            platform = m.Groups[1].Value;
            commit = m.Groups[3].Value;
            return true;
        }

        // One platform's entry out of a feed, or null when the feed has none or it fails validation. A feed
        // whose file name and build or platform disagree is refused, the commit must parse as hex, and an
        // absent url defaults to /downloads/<file>.
        public static ReleaseEntry ParseLatest(string json, string platform)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrEmpty(platform))
            {
                return null;
            }
            var r = new JsonReader();
            r.Reset(json);
            if (r.Peek() != JsonKind.Object || !r.BeginObject())
            {
                return null;
            }
            ReleaseEntry entry = null;
            while (r.NextKey())
            {
                if (r.KeyIs(platform) && r.Peek() == JsonKind.Object)
                {
                    entry = entryObject(r, platform);
                }
                else
                {
                    r.Skip();
                }
                if (r.Failed) return null;
            }
            if (entry == null || !valid(entry))
            {
                return null;
            }
            return entry;
        }

        static ReleaseEntry entryObject(JsonReader r, string platform)
        {
            var entry = new ReleaseEntry { Platform = platform };
            if (!r.BeginObject())
            {
                return null;
            }
            while (r.NextKey())
            {
                if (r.KeyIs("build")) entry.Build = wholeNumber(r);
                else if (r.KeyIs("commit")) entry.Commit = text(r);
                else if (r.KeyIs("file")) entry.File = text(r);
                else if (r.KeyIs("url")) entry.Url = text(r);
                else if (r.KeyIs("size")) entry.Size = size(r);
                else if (r.KeyIs("sha256")) entry.Sha256 = text(r).ToLowerInvariant();
                else if (r.KeyIs("published")) entry.Published = text(r);
                else r.Skip();
                if (r.Failed) return null;
            }
            return entry;
        }

        static bool valid(ReleaseEntry e)
        {
            if (e.Build < 1 || !HexPattern.IsMatch(e.Sha256))
            {
                return false;
            }
            string platform;
            int build;
            string commit;
            if (!TryParseZipName(e.File, out platform, out build, out commit)
                || platform != e.Platform || build != e.Build)
            {
                return false;
            }
            if (e.Commit == "")
            {
                e.Commit = commit;
            }
            if (!CommitPattern.IsMatch(e.Commit))
            {
                return false;
            }
            if (e.Url == "")
            {
                e.Url = "/downloads/" + e.File;
            }
            return true;
        }

        // The address to fetch: the entry's url resolved against the feed's origin, or null when either is not
        // HTTP(S).
        public static string DownloadUrl(string feedUrl, ReleaseEntry entry)
        {
            if (entry == null)
            {
                return null;
            }
            Uri origin;
            if (!Uri.TryCreate(feedUrl ?? "", UriKind.Absolute, out origin) || !isHttp(origin))
            {
                return null;
            }
            Uri joined;
            if (!Uri.TryCreate(origin, entry.Url, out joined) || !isHttp(joined))
            {
                return null;
            }
            return joined.AbsoluteUri;
        }

        // The feed URL the player uses: trimmed, or the default when empty or not HTTP(S).
        public static string Feed(string value)
        {
            string t = (value ?? "").Trim();
            Uri u;
            if (!Uri.TryCreate(t, UriKind.Absolute, out u) || !isHttp(u))
            {
                return DefaultFeed;
            }
            return t;
        }

        static bool isHttp(Uri u)
        {
            return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps;
        }

        // True when the top-level entry names are all the player engine's own (or its private scratch),
        // so a fresh download may replace the folder.
        public static bool IsPlayerFolder(IEnumerable<string> topLevelNames)
        {
            foreach (string name in topLevelNames)
            {
                string n = (name ?? "").ToLowerInvariant();
                bool own = n.EndsWith(".exe", StringComparison.Ordinal) || n.EndsWith(".dll", StringComparison.Ordinal)
                    || n.EndsWith("_data", StringComparison.Ordinal)
                    || n == "d3d12" || n == "monobleedingedge" || n == "install.txt" || n == StampFile
                    || n.StartsWith(".perimeter-write-check-", StringComparison.Ordinal);
                if (!own)
                {
                    return false;
                }
            }
            return true;
        }

        // A hash's bytes as lower-case hex digits.
        public static string Hex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        static int wholeNumber(JsonReader r)
        {
            if (r.Peek() != JsonKind.Number)
            {
                r.Skip();
                return 0;
            }
            double d = r.ReadNumber();
            return d >= 1 && d <= int.MaxValue && d == Math.Floor(d) ? (int)d : 0;
        }

        static long size(JsonReader r)
        {
            if (r.Peek() != JsonKind.Number)
            {
                r.Skip();
                return 0;
            }
            double d = r.ReadNumber();
            return d >= 0 && d <= 9e15 && d == Math.Floor(d) ? (long)d : 0;
        }

        static string text(JsonReader r)
        {
            if (r.Peek() == JsonKind.String)
            {
                return r.ReadString() ?? "";
            }
            r.Skip();
            return string.Empty;
        }

        // The replacement helper, run detached after the player quits. It waits for the player process
        // and then swaps the two folders; if anything goes wrong after the old install was moved aside it
        // rolls back, so the player always has a working build. Every step retries twice a second for 20
        // seconds, because Windows antivirus and indexers briefly hold fresh files. It relaunches the
        // executable through Win32_Process.Create, falling back to Start-Process.
        public static string WindowsHelper(UpdatePlan p)
        {
            var sb = new StringBuilder(2048);
            void L(string line) { sb.Append(line).Append('\n'); }
            L("# Perimeter update helper, written by the player. Swaps the install for the new build after the player exits.");
            L("$ErrorActionPreference = 'Stop'");
            L("$playerId = " + p.PlayerPid.ToString(CultureInfo.InvariantCulture));
            L("$install = " + PsQuote(p.Install));
            L("$new = " + PsQuote(p.NewInstall));
            L("$old = " + PsQuote(p.OldInstall));
            L("$exe = " + PsQuote(p.Executable));
            L("$relaunch = " + PsQuote(p.RelaunchArgs));
            L("$log = " + PsQuote(p.Log));
            L("function Log([string]$m) { try { Add-Content -LiteralPath $log -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $m) } catch {} }");
            L("function Retry([scriptblock]$step) {");
            L("  for ($i = 1; ; $i++) {");
            L("    try { & $step; return } catch { if ($i -ge 40) { throw }; Start-Sleep -Milliseconds 500 }");
            L("  }");
            L("}");
            L("function Launch([string]$dir) {");
            L("  $path = Join-Path $dir $exe");
            L("  $line = '\"' + $path + '\"'");
            L("  if ($relaunch -ne '') { $line = $line + ' ' + $relaunch }");
            L("  try {");
            L("    $r = Invoke-CimMethod -ClassName Win32_Process -MethodName Create -Arguments @{ CommandLine = $line; CurrentDirectory = $dir }");
            L("    if ($r.ReturnValue -eq 0) { return }");
            L("    Log \"Win32_Process.Create returned $($r.ReturnValue)\"");
            L("  } catch { Log \"Win32_Process.Create failed: $_\" }");
            L("  if ($relaunch -ne '') { Start-Process -FilePath $path -WorkingDirectory $dir -ArgumentList $relaunch }");
            L("  else { Start-Process -FilePath $path -WorkingDirectory $dir }");
            L("}");
            L("Log \"waiting for player $playerId\"");
            L("$deadline = (Get-Date).AddSeconds(120)");
            L("while (Get-Process -Id $playerId -ErrorAction SilentlyContinue) {");
            L("  if ((Get-Date) -gt $deadline) { Log 'the player did not exit, update cancelled'; exit 1 }");
            L("  Start-Sleep -Milliseconds 250");
            L("}");
            L("try {");
            L("  if (Test-Path -LiteralPath $old) { Retry { Remove-Item -LiteralPath $old -Recurse -Force } }");
            L("  Retry { Move-Item -LiteralPath $install -Destination $old }");
            L("} catch {");
            L("  Log \"could not move the install aside: $_\"");
            L("  if (Test-Path -LiteralPath $install) { Launch $install }");
            L("  exit 1");
            L("}");
            L("try {");
            L("  Retry { Move-Item -LiteralPath $new -Destination $install }");
            L("  Launch $install");
            L("  Log 'started the new build'");
            L("} catch {");
            L("  Log \"update failed, rolling back: $_\"");
            L("  try {");
            L("    if (Test-Path -LiteralPath $install) { Retry { Move-Item -LiteralPath $install -Destination $new } }");
            L("    Retry { Move-Item -LiteralPath $old -Destination $install }");
            L("    Launch $install");
            L("    Log 'started the old build'");
            L("  } catch { Log \"rollback failed: $_\" }");
            L("  exit 1");
            L("}");
            L("try { Retry { Remove-Item -LiteralPath $old -Recurse -Force } } catch { Log \"could not delete the old build: $_\" }");
            L("Log 'done'");
            L("exit 0");
            return sb.ToString();
        }

        public static string MacHelper(UpdatePlan p)
        {
            var sb = new StringBuilder(2048);
            void L(string line) { sb.Append(line).Append('\n'); }
            L("#!/bin/sh");
            L("# Perimeter update helper, written by the player. Swaps the app for the new build after the player exits.");
            L("PLAYER_PID=" + p.PlayerPid.ToString(CultureInfo.InvariantCulture));
            L("APP=" + ShQuote(p.Install));
            L("NEW=" + ShQuote(p.NewInstall));
            L("OLD=" + ShQuote(p.OldInstall));
            L("RELAUNCH=" + ShQuote(p.RelaunchArgs));
            L("LOG=" + ShQuote(p.Log));
            L("log() { echo \"$(date '+%Y-%m-%d %H:%M:%S') $*\" >> \"$LOG\"; }");
            L("launch() {");
            L("  if [ -n \"$RELAUNCH\" ]; then open -n \"$1\" --args $RELAUNCH; else open -n \"$1\"; fi");
            L("}");
            L("prepare() {");
            L("  chmod +x \"$1/Contents/MacOS/\"* 2>/dev/null");
            L("  xattr -dr com.apple.quarantine \"$1\" 2>/dev/null");
            L("  find \"$1/Contents\" -type f \\( -name \"*.dylib\" -o -name \"*.so\" \\) -exec codesign --force -s - {} \\; >/dev/null 2>&1");
            L("  find \"$1/Contents\" -type d -name \"*.bundle\" -exec codesign --force -s - {} \\; >/dev/null 2>&1");
            L("  codesign --force --deep -s - \"$1\" >/dev/null 2>&1");
            L("}");
            L("log \"waiting for player $PLAYER_PID\"");
            L("n=0");
            L("while kill -0 \"$PLAYER_PID\" 2>/dev/null; do");
            L("  n=$((n+1))");
            L("  if [ \"$n\" -gt 480 ]; then log \"the player did not exit, update cancelled\"; exit 1; fi");
            L("  sleep 0.25");
            L("done");
            L("");
            L("if ! mv \"$APP\" \"$OLD\"; then");
            L("  log \"could not move the install aside\"");
            L("  if [ -d \"$APP\" ]; then launch \"$APP\"; fi");
            L("  exit 1");
            L("fi");
            L("if mv \"$NEW\" \"$APP\" && prepare \"$APP\" && launch \"$APP\"; then");
            L("  log \"started the new build\"");
            L("  rm -rf \"$OLD\" || log \"could not delete the old build\"");
            L("  log \"done\"");
            L("  exit 0");
            L("fi");
            L("log \"update failed, rolling back\"");
            L("if [ -d \"$APP\" ]; then rm -rf \"$NEW\"; mv \"$APP\" \"$NEW\"; fi");
            L("if mv \"$OLD\" \"$APP\" && launch \"$APP\"; then log \"started the old build\"; else log \"rollback failed\"; fi");
            L("exit 1");
            return sb.ToString();
        }

        public static string PsQuote(string s)
        {
            return "'" + (s ?? "").Replace("'", "''") + "'";
        }

        public static string ShQuote(string s)
        {
            return "'" + (s ?? "").Replace("'", "'\\''") + "'";
        }
    }
}
