using System;
using System.IO;
using UnityEngine;

namespace Perimeter.Client
{
    // Player preferences on disk as one small JSON file under the application's persistent data path.
    public sealed class PreferencesStore
    {
        readonly string _path;

        public PreferencesStore(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        // The default location: prefs.json under the application's persistent data path.
        public static string DefaultPath()
        {
            return Path.Combine(Application.persistentDataPath, "prefs.json");
        }

        public string FilePath { get { return _path; } }

        // The saved file, or fresh ones when there is none yet or it cannot be read. A damaged file must never
        // keep the game from starting, so a read failure is logged and treated like an absent one.
        public Preferences Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return new Preferences();
                }
                return Preferences.Parse(File.ReadAllText(_path));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[perimeter] prefs: unreadable " + _path + ": " + e.Message);
                return new Preferences();
            }
        }

        // Writes the current preferences atomically: a new file beside the old one, then a replace (or a move
        // when there is no old one). A failed write is reported and left alone, because preferences are a
        // convenience.
        public void Save(Preferences prefs)
        {
            try
            {
                // Write the normalized document.
                string text = Preferences.Parse(prefs.ToJson()).ToJson();
                string folder = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, text);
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
                Debug.LogWarning("[perimeter] prefs: could not write " + _path + ": " + e.Message);
            }
        }
    }
}
