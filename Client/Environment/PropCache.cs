using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// Persistent cache for the finished prop result, so a seed already
    /// scattered reloads from disk instead of running the pass again.
    ///
    /// Keyed on seed, player count and map type *and* on the generator
    /// artifact's own size and timestamp, so rebuilding the assets invalidates
    /// every entry without anyone having to remember a version number.
    /// </summary>
    public static class PropCache
    {
        private const string Prefix = "props-";

        /// <summary>Layouts kept on disk.</summary>
        public const int KeepFiles = 4;

        private const uint Version = 1;
        private static List<CachedFile> CachedFiles(string dir) {
            var list = new List<CachedFile>();
            foreach (var f in Directory.GetFiles(dir, Prefix + "*"))
                list.Add(new CachedFile(f, File.GetLastWriteTimeUtc(f)));
            return list;
        }
        private struct CachedFile {
            public string Path;
            public DateTime Time;
            public CachedFile(string p, DateTime t) { Path = p; Time = t; }
        }

        /// <summary>Where the cached pass for this seed and the current rules lives.</summary>
        public static string FileFor(string cacheDir, string streamingDir, int seed, int players, string mapType = "")
        {
            try
            {
                var rules = new FileInfo(Path.Combine(streamingDir, "Generated", "perimeter-props.js"));
                if (!rules.Exists) return null;
                var type = string.IsNullOrEmpty(mapType) ? "" : mapType + "-";
                return Path.Combine(cacheDir, string.Format(CultureInfo.InvariantCulture,
                    "{0}{5}{1}-{2}-{3:x}-{4:x}.bin", Prefix, seed, players, rules.Length, rules.LastWriteTimeUtc.Ticks, type));
            }
            catch (Exception)
            {
                // An unreachable rules file is already the pass's own error case.
                return null;
            }
        }

        /// <summary>
        /// A cached pass, or null when there is none or it cannot be used.
        /// Never throws: a bad entry is an ordinary cache miss.
        /// </summary>
        public static PropScatter.Result Load(string file, int seed, int players)
        {
            var total = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                byte[] raw;
                byte[] groundRaw;
                double scatterMs;
                double groundMs;
                using (var reader = new BinaryReader(File.OpenRead(file)))
                {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "PSCC" || reader.ReadUInt32() != Version)
                        throw new InvalidDataException($"not a prop cache file of version {Version}");
                    if (reader.ReadInt32() != seed || reader.ReadInt32() != players)
                        // The name already carries the key; this is a wrong or
                        // bit-flipped file under a valid name.
                        throw new InvalidDataException("other seed");
                    scatterMs = reader.ReadDouble();
                    groundMs = reader.ReadDouble();
                    raw = ReadBlock(reader);
                    groundRaw = ReadBlock(reader);
                }

                var result = new PropScatter.Result
                {
                    Seed = seed,
                    Players = players,
                    Data = PropData.Parse(raw, seed, players),
                    Ground = GroundData.Parse(groundRaw),
                    ScatterMs = scatterMs,
                    GroundMs = groundMs,
                    FromCache = true,
                };
                if (PropScatter.KeepBytes)
                {
                    result.Bytes = raw;
                    result.GroundBytes = groundRaw;
                }
                result.TotalMs = total.Elapsed.TotalMilliseconds;
                Touch(file);
                return result;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning(
                    $"Environment: prop cache {Path.GetFileName(file)} unusable, running the scatter: {e.Message}");
                try { File.Delete(file); } catch (Exception) { }
                return null;
            }
        }

        /// <summary>
        /// Writes through a temp file and a rename so the process dying
        /// mid-write cannot leave a valid-looking truncated entry behind.
        /// </summary>
        public static void Save(string file, PropScatter.Result result)
        {
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var dir = Path.GetDirectoryName(file);
                Directory.CreateDirectory(dir);
                using (var writer = new BinaryWriter(File.Create(temp)))
                {
                    writer.Write(Encoding.ASCII.GetBytes("PSCC"));
                    writer.Write(Version);
                    writer.Write(result.Seed);
                    writer.Write(result.Players);
                    writer.Write(result.ScatterMs);
                    writer.Write(result.GroundMs);
                    writer.Write(result.Bytes.Length);
                    writer.Write(result.Bytes);
                    writer.Write(result.GroundBytes.Length);
                    writer.Write(result.GroundBytes);
                }
                if (File.Exists(file)) File.Delete(file);
                File.Move(temp, file);
                Prune(dir);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"Environment: prop cache write failed: {e.Message}");
                try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
            }
        }

        private static byte[] ReadBlock(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            byte[] raw = reader.ReadBytes(length);
            if (length <= 0 || raw.Length != length)
                throw new EndOfStreamException("truncated");
            return raw;
        }

        private static void Touch(string file)
        {
            // Recency is how pruning decides what goes.
            try { File.SetLastWriteTimeUtc(file, DateTime.UtcNow); } catch (Exception) { }
        }

        private static void Prune(string dir)
        {
            var all = CachedFiles(dir);
            all.Sort(delegate(CachedFile a, CachedFile b) { return b.Time.CompareTo(a.Time); });
            var layouts = 0;
            // An hour is well past any launch that could still be racing a write.
            var settled = DateTime.UtcNow - TimeSpan.FromHours(1);
            foreach (var f in all)
            {
                if (f.Path.EndsWith(".bin", StringComparison.Ordinal) ? ++layouts > KeepFiles : f.Time < settled)
                {
                    try { File.Delete(f.Path); } catch (Exception) { }
                }
            }
        }
    }
}
