using System;
using System.IO;
using System.Text;
using UnityEngine;
namespace Perimeter.Client
{
    // The single-seat handoff for headed clients: the player's session token and a heartbeat timestamp, kept in a
    // per-player file under the persistent data path so a later run can claim the same seat back.
    public sealed class SeatStore
    {
        // A record whose heartbeat is younger than this is still held by a running instance.
        public const long AliveMs = 6000;
        public const long HeartbeatMs = 2000;

        readonly string _path;

        public SeatStore(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        // A per-player filename under the app persistent data path, keyed by the player's name so two players
        // do not overwrite each other's seat.
        public static string DefaultPath(string name)
        {
            return Path.Combine(Application.persistentDataPath, FileName(name));
        }

        public static string FileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "seat.json";
            }
            var sb = new StringBuilder(name.Length);
            string t = name.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                sb.Append(char.IsLetterOrDigit(ch) && ch < 128 || ch == '-' || ch == '_' ? ch : '_');
            }
            return "seat-" + sb + ".json";
        }

        public string FilePath { get { return _path; } }

        // True once Clear relinquished the seat; Claim resets it.
        public bool Forfeited { get; private set; }

        // Wall-clock ms.
        public static long NowMs
        {
            get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        }

        // The remembered token, or "" when there is none or another running instance kept the record alive
        // within AliveMs. A released or stale record hands its token back.
        public string Load(long nowMs)
        {
            Seat s = Read();
            if (s == null)
            {
                return "";
            }
            if (s.aliveAt != 0 && nowMs - s.aliveAt < AliveMs)
            {
                return "";
            }
            return s.token;
        }

        // The stored token (null when there is none) and its last heartbeat, with no staleness rule.
        public string Peek(out long aliveAt)
        {
            Seat s = Read();
            aliveAt = s != null ? s.aliveAt : 0;
            return s != null ? s.token : null;
        }

        // Writes the player's session token and the play session's proof of life, unless the seat was
        // relinquished. Best effort: after an I/O failure the next heartbeat retries.
        public void Save(string token, long nowMs)
        {
            string t = token?.Trim() ?? "";
            if (t.Length == 0 || Forfeited)
            {
                return;
            }
            Write(new Seat { token = t, aliveAt = nowMs });
        }

        // Stores the token and clears the relinquish so later heartbeats are persisted again.
        public void Claim(string token, long nowMs)
        {
            Forfeited = false;
            Save(token, nowMs);
        }

        // Marks the record released (no heartbeat) while keeping its token, so the next launch can claim it.
        public void Release()
        {
            Seat s = Read();
            if (s == null)
            {
                return;
            }
            s.aliveAt = 0;
            Write(s);
        }

        // Forgets the stored seat and stops further saves until the next Claim.
        public void Clear()
        {
            Forfeited = true;
            try
            {
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[perimeter] seat: could not delete " + _path + ": " + e.Message);
            }
        }

        Seat Read()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return null;
                }
                string text = File.ReadAllText(_path);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }
                Seat s = JsonUtility.FromJson<Seat>(text);
                if (s == null || string.IsNullOrEmpty(s.token))
                {
                    return null;
                }
                return s;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[perimeter] seat: unreadable " + _path + ": " + e.Message);
                return null;
            }
        }

        void Write(Seat seat)
        {
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Atomic swap: write tmp, then File.Replace the target in one step, only moving when absent.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(seat));
                if (File.Exists(_path))
                {
                    File.Replace(tmp, _path, null);
                }
                else
                {
                    File.Move(tmp, _path);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[perimeter] seat: could not write " + _path + ": " + e.Message);
            }
        }

        [Serializable]
        sealed class Seat
        {
            public string token;
            public long aliveAt;
        }
    }
}
