/*
 * Holds the player's saved settings, reads them from JSON text, writes them back, and keeps one
 * process-wide copy in Active. Parse starts from a default instance and streams keys through
 * JsonReader. Each value passes a range or choice check, so values that are out of range or of the
 * wrong JSON type fall back to defaults or limits. ToJson writes every field back in a fixed
 * layout with the current format version. The profile-id and tutorial helpers pack small lists
 * into single string fields, so they round-trip through the same JSON. Callers edit an instance
 * and hand it to SetActive, which publishes a copy to ActiveChanged subscribers.
 */
using System;
using System.Globalization;
using System.Text;
using Perimeter.Client.Packed;

namespace Perimeter.Client
{
    // Persisted statement of what the player wants: name, colour, multiplayer host settings,
    // and display/audio options.
    //
    // Display and audio settings are applied through Active: SetActive stores a
    // copy and raises ActiveChanged.
    public sealed class Preferences
    {
        public const string DefaultServer = "wss://game-server.example";
        // Chooser entries: -1 is "Automatic" (the client sends no preference),
        // 0..9 colours a player can own.
        public const int NoSavedColor = -1;
        /// <summary>
        /// Valid colour indices run from 0 to OwnerColorCount-1; ColorIndex turns anything else
        /// into NoSavedColor.
        /// </summary>
        public const int OwnerColorCount = 10;
        /// <summary>
        /// Visibility() maps every string other than VisibilityPrivate to VisibilityPublic.
        /// </summary>
        public const string VisibilityPublic = "public";
        public const string VisibilityPrivate = "private";

        // Every key is always written, with defaults explicit, so the file is
        // self-documenting and hand-editable. Readers treat missing keys as
        // defaults; a file from an older client simply has no prefsVersion.
        // Value ranges of the display/audio fields, shared with the UI widgets.
        public const int RenderScaleMin = 50;
        /// <summary>
        /// These are inclusive bounds for ClampRenderScale, which rounds away from zero before
        /// clamping: 30 becomes 50 and 72.5 becomes 73.
        /// </summary>
        public const int RenderScaleMax = 100;
        public const int UiScaleMin = 75;
        public const int UiScaleMax = 150;
        // Windowed resolution: 0 (the default) means the display's own
        // resolution; any other width and height must lie within these limits.
        public const int ResolutionMinWidth = 640;
        public const int ResolutionMinHeight = 360;
        /// <summary>
        /// Dimension keeps only whole values from the minimum up to this bound. For example, 1920
        /// stays 1920, while a width of 600, 1920.5 or 20000 reads as 0.
        /// </summary>
        public const int ResolutionMax = 16384;
        // Frame cap choices, with 0 meaning the display's refresh rate; other
        // values are rejected.
        public static readonly int[] FrameCapChoices = { 0, 30, 60, 90, 120 };
        // String-valued display settings stay conventional strings so prefs.json
        // remains hand-editable; Parse falls back to each default.
        public static readonly string[] ShieldDomeTiers = { "fast", "high" };
        /// <summary>
        /// In Parse, OneOf matches a value against these lists case-sensitively. On a miss it uses
        /// the fallback passed at the call, not the first entry of the list.
        /// </summary>
        public static readonly string[] GroundMarkQualities = { "full", "weapons", "off" };
        public static readonly string[] DestructionQualities = { "full", "large", "off" };
        public static readonly string[] EdgePanModes = { "confined", "always", "off" };
        // Status line modes.
        public static readonly string[] StatusLineModes = { "compact", "detailed", "off" };

        /// <summary>
        /// The field initialisers are the defaults: Parse starts from them and keeps them for any
        /// key that is absent or fails its check.
        /// </summary>
        public string PlayerName = "";
        public int PlayerColor = NoSavedColor;
        public string UnitModels = "";
        public string HostVisibility = VisibilityPublic;
        public string ServerAddress = DefaultServer;
        public string LastRoomCode = "";
        public string UpdateFeed = "https://game-server.example/downloads/latest.json";
        public int MasterVolume = 80;
        public int MusicVolume = 60;
        public int EffectsVolume = 80;
        public int InterfaceVolume = 70;
        public bool MuteWhenUnfocused = true;
        public bool Fullscreen = true;
        public int RenderScale = 100;
        public int FrameCap;
        public string ShieldDomeTier = "fast";
        public string GroundMarks = "full";
        public string DestructionQuality = "large";
        public int UiScale = 100;
        public bool ConfirmOnLeave = true;
        public bool CursorLock;
        public int ResolutionWidth;
        public int ResolutionHeight;
        public bool VSync;
        public string StatusLine = "compact";
        public string EdgePan = "always";
        /// <summary>
        /// Parse stores KeyBindings as raw text and applies no check to it.
        /// </summary>
        public string KeyBindings = "";
        /// <summary>
        /// Comma-separated chapter names, kept by MarkTutorialCompleted and read by
        /// TutorialCompleted.
        /// </summary>
        public string TutorialsCompleted = "";
        // Per-server local profile ids: "<server-key>=<uuid>;<server-key>=
        // <uuid>".
        public string ProfileIds = "";
        // Preference-format version. Files without one read as 1; Parse
        // migrates their edge-pan setting.
        public const int CurrentPrefsVersion = 2;
        /// <summary>
        /// A new instance already counts as current, so defaults built in code never trigger the
        /// edge-pan migration; Parse lowers the version to 1 before reading keys.
        /// </summary>
        public int PrefsVersion = CurrentPrefsVersion;

        // The profile id a server issued for this device, if any.
        public string ProfileIdFor(string server)
        {
            // The lookup key is normalised the same way SetProfileId stores it, so differences in
            // case, surrounding spaces or trailing slashes still match.
            var key = ProfileKey(server);
            foreach (var pair in (ProfileIds ?? "").Split(';'))
            {
                // Splitting at the last '=' separates key from id, and eq > 0 skips empty pieces
                // and pieces with no key. For example, with "alpha=111;beta=222", ProfileIdFor("
                // BETA ") returns "222".
                var eq = pair.LastIndexOf('=');
                if (eq > 0 && pair.Substring(0, eq) == key)
                    return pair.Substring(eq + 1);
            }
            // A server with no entry yields the empty string, not null.
            return "";
        }

        // Records the id a server issued for this device (empty forgets it).
        public void SetProfileId(string server, string id)
        {
            // The list is rebuilt from scratch: entries for this key and entries without a key are
            // dropped, the rest keep their order, and the new pair goes last.
            var key = ProfileKey(server);
            var sb = new StringBuilder();
            foreach (var pair in (ProfileIds ?? "").Split(';'))
            {
                var eq = pair.LastIndexOf('=');
                if (eq <= 0 || pair.Substring(0, eq) == key)
                    continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(pair);
            }
            // A null or empty id leaves only the removal, which is how an id is forgotten.
            if (!string.IsNullOrEmpty(id))
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(key).Append('=').Append(id);
            }
            ProfileIds = sb.ToString();
        }

        /// <summary>
        /// Removing ';' and '=' keeps a normalised key from breaking the entry and pair separators
        /// used by ProfileIds.
        /// </summary>
        static string ProfileKey(string server) =>
            (server ?? "").Trim().TrimEnd('/').ToLowerInvariant().Replace(";", "").Replace("=", "");

        /// <summary>
        /// Matches case-sensitively against the comma-separated list; a null or empty chapter never
        /// counts as completed.
        /// </summary>
        public bool TutorialCompleted(string chapter)
        {
            if (string.IsNullOrEmpty(chapter)) return false;
            foreach (var c in (TutorialsCompleted ?? "").Split(','))
                if (c == chapter) return true;
            return false;
        }

        public void MarkTutorialCompleted(string chapter)
        {
            // Names containing a comma are refused because they would split into several entries,
            // and a chapter already listed is not added twice.
            if (string.IsNullOrEmpty(chapter) || chapter.Contains(",") || TutorialCompleted(chapter))
                return;
            TutorialsCompleted = string.IsNullOrEmpty(TutorialsCompleted)
                ? chapter : TutorialsCompleted + "," + chapter;
        }

        // Raised with the new Active preferences whenever SetActive applies them.
        public static event Action<Preferences> ActiveChanged;
        /// <summary>
        /// Active starts as a default instance, so readers never see null before the first
        /// SetActive.
        /// </summary>
        public static Preferences Active { get; private set; } = new Preferences();
        public static void SetActive(Preferences prefs)
        {
            // Storing a clone keeps later edits to the caller's instance from reaching Active
            // until SetActive is called again; null installs defaults.
            Active = prefs?.Clone() ?? new Preferences();
            ActiveChanged?.Invoke(Active);
        }

        /// <summary>
        /// A shallow copy is enough here because every instance field is a value type or an
        /// immutable string.
        /// </summary>
        public Preferences Clone() => (Preferences)MemberwiseClone();

        public static Preferences Parse(string json)
        {
            var p = new Preferences();
            // Blank input returns pure defaults, whose PrefsVersion is already current.
            if (string.IsNullOrWhiteSpace(json)) return p;
            // Streaming, one field at a time, into this default instance.
            var r = new JsonReader();
            r.Reset(json);
            // A document whose top level is not an object is ignored as a whole.
            if (r.Peek() != JsonKind.Object || !r.BeginObject()) return new Preferences();
            p.PrefsVersion = 1;            // absent key = pre-pan file
            while (r.NextKey())
            {
                // Each branch reads through Str, Num or Flag, which skip a value of the wrong JSON
                // kind and return the given fallback, then applies the field's own check. Unknown
                // keys are skipped by the final else.
                if (r.KeyIs("playerName")) p.PlayerName = Str(r, p.PlayerName);
                else if (r.KeyIs("playerColor")) p.PlayerColor = ColorIndex(Num(r, NoSavedColor));
                else if (r.KeyIs("unitModels")) p.UnitModels = Str(r, p.UnitModels);
                else if (r.KeyIs("hostVisibility")) p.HostVisibility = Visibility(Str(r, p.HostVisibility));
                else if (r.KeyIs("serverAddress")) p.ServerAddress = Server(Str(r, p.ServerAddress));
                else if (r.KeyIs("lastRoomCode")) p.LastRoomCode = GameSession.NormaliseRoomCode(Str(r, ""));
                else if (r.KeyIs("updateFeed")) p.UpdateFeed = Releases.Feed(Str(r, p.UpdateFeed));
                else if (r.KeyIs("masterVolume")) p.MasterVolume = Level(r, p.MasterVolume);
                else if (r.KeyIs("musicVolume")) p.MusicVolume = Level(r, p.MusicVolume);
                else if (r.KeyIs("effectsVolume")) p.EffectsVolume = Level(r, p.EffectsVolume);
                else if (r.KeyIs("interfaceVolume")) p.InterfaceVolume = Level(r, p.InterfaceVolume);
                else if (r.KeyIs("muteWhenUnfocused")) p.MuteWhenUnfocused = Flag(r, p.MuteWhenUnfocused);
                else if (r.KeyIs("fullscreen")) p.Fullscreen = Flag(r, p.Fullscreen);
                else if (r.KeyIs("renderScale")) p.RenderScale = ClampRenderScale(Num(r, double.NaN));
                else if (r.KeyIs("frameCap")) p.FrameCap = ClampFrameCap(Num(r, 0d));
                else if (r.KeyIs("shieldDomeTier")) p.ShieldDomeTier = OneOf(Str(r, ""), ShieldDomeTiers, "fast");
                else if (r.KeyIs("groundMarks")) p.GroundMarks = OneOf(Str(r, ""), GroundMarkQualities, "full");
                else if (r.KeyIs("destructionQuality")) p.DestructionQuality = OneOf(Str(r, ""), DestructionQualities, "large");
                else if (r.KeyIs("uiScale")) p.UiScale = ClampUiScale(Num(r, double.NaN));
                else if (r.KeyIs("confirmOnLeave")) p.ConfirmOnLeave = Flag(r, p.ConfirmOnLeave);
                else if (r.KeyIs("cursorLock")) p.CursorLock = Flag(r, p.CursorLock);
                else if (r.KeyIs("resolutionWidth")) p.ResolutionWidth = Dimension(Num(r, 0d), ResolutionMinWidth);
                else if (r.KeyIs("resolutionHeight")) p.ResolutionHeight = Dimension(Num(r, 0d), ResolutionMinHeight);
                else if (r.KeyIs("vSync")) p.VSync = Flag(r, p.VSync);
                else if (r.KeyIs("statusLine")) p.StatusLine = OneOf(Str(r, ""), StatusLineModes, "compact");
                else if (r.KeyIs("keyBindings")) p.KeyBindings = Str(r, "");
                else if (r.KeyIs("tutorialsCompleted")) p.TutorialsCompleted = Str(r, "");
                else if (r.KeyIs("profileIds")) p.ProfileIds = Str(r, "");
                else if (r.KeyIs("edgePan")) p.EdgePan = OneOf(Str(r, ""), EdgePanModes, "always");
                else if (r.KeyIs("prefsVersion")) p.PrefsVersion = (int)Num(r, 1d);
                else r.Skip();                  // unknown key or value shape
                if (r.Failed) return p;         // malformed file: defaults/clamps hold
            }
            // Resolution is one atomic preference: a half-set width+height pair
            // resets the full pair together.
            if (p.ResolutionWidth == 0 || p.ResolutionHeight == 0)
                p.ResolutionWidth = p.ResolutionHeight = 0;
            // Migration runs after all keys are read, so edgePan and prefsVersion are judged
            // together whatever their order. For example, edgePan "confined" with no prefsVersion
            // ends as "always" with version 2.
            MigrateEdgePan(p);
            return p;
        }

        // An older-version "confined" edge pan moves to "always". A
        // current-version "confined" is an explicit choice and is left untouched.
        public static void MigrateEdgePan(Preferences p)
        {
            if (p.PrefsVersion < CurrentPrefsVersion && p.EdgePan == "confined")
                p.EdgePan = "always";
            // The version is raised unconditionally, so a second call on the same instance changes
            // nothing.
            p.PrefsVersion = CurrentPrefsVersion;
        }

        /// <summary>
        /// Key order and the two-space indent are fixed, one field per line; only the last field
        /// omits the trailing comma.
        /// </summary>
        public string ToJson()
        {
            var sb = new StringBuilder(512);
            sb.Append("{\n");
            Field(sb, "playerName", PlayerName);
            Field(sb, "playerColor", PlayerColor);
            Field(sb, "unitModels", UnitModels);
            Field(sb, "hostVisibility", HostVisibility);
            Field(sb, "serverAddress", ServerAddress);
            Field(sb, "lastRoomCode", LastRoomCode);
            Field(sb, "updateFeed", UpdateFeed);
            Field(sb, "masterVolume", MasterVolume);
            Field(sb, "musicVolume", MusicVolume);
            Field(sb, "effectsVolume", EffectsVolume);
            Field(sb, "interfaceVolume", InterfaceVolume);
            Field(sb, "muteWhenUnfocused", MuteWhenUnfocused);
            Field(sb, "fullscreen", Fullscreen);
            Field(sb, "renderScale", RenderScale);
            Field(sb, "frameCap", FrameCap);
            Field(sb, "shieldDomeTier", ShieldDomeTier);
            Field(sb, "groundMarks", GroundMarks);
            Field(sb, "destructionQuality", DestructionQuality);
            Field(sb, "uiScale", UiScale);
            Field(sb, "confirmOnLeave", ConfirmOnLeave);
            Field(sb, "resolutionWidth", ResolutionWidth);
            Field(sb, "resolutionHeight", ResolutionHeight);
            Field(sb, "vSync", VSync);
            Field(sb, "statusLine", StatusLine);
            Field(sb, "cursorLock", CursorLock);
            Field(sb, "edgePan", EdgePan);
            Field(sb, "keyBindings", KeyBindings);
            Field(sb, "tutorialsCompleted", TutorialsCompleted);
            Field(sb, "profileIds", ProfileIds);
            // Writes the constant rather than the PrefsVersion field, so a saved file reads back
            // as current and is not migrated again.
            Field(sb, "prefsVersion", CurrentPrefsVersion, last: true);
            sb.Append("}\n");
            return sb.ToString();
        }

        // Render scale clamp: NaN/inf read as the maximum. Used by Parse and by
        // the in-game slider.
        public static int ClampRenderScale(double percent) =>
            double.IsNaN(percent) || double.IsInfinity(percent) ? RenderScaleMax
                : (int)Math.Min(RenderScaleMax, Math.Max(RenderScaleMin, Math.Round(percent, MidpointRounding.AwayFromZero)));
        // UI scale clamp.
        public static int ClampUiScale(double percent) =>
            double.IsNaN(percent) || double.IsInfinity(percent) ? RenderScaleMax
                : (int)Math.Min(UiScaleMax, Math.Max(UiScaleMin, Math.Round(percent, MidpointRounding.AwayFromZero)));
        // Range-checks a resolution dimension; out of range or fractional reads as 0.
        public static int Dimension(double px, int min) =>
            px >= min && px <= ResolutionMax && px == Math.Floor(px) ? (int)px : 0;
        // Frame cap: only a listed whole rate passes; anything else reads as 0.
        public static int ClampFrameCap(double hz) =>
            Array.IndexOf(FrameCapChoices, (int)hz) < 0 || hz != Math.Floor(hz) ? 0 : (int)hz;
        /// <summary>
        /// Whole numbers from 0 to OwnerColorCount-1 keep their index; for example 3 stays 3, while
        /// 10, -2 or 2.5 become NoSavedColor.
        /// </summary>
        public static int ColorIndex(double index) =>
            index >= 0 && index < OwnerColorCount && index == Math.Floor(index) ? (int)index : NoSavedColor;
        /// <summary>
        /// Only the exact lowercase "private" survives; any other text, null included, becomes
        /// public.
        /// </summary>
        public static string Visibility(string value) =>
            value == VisibilityPrivate ? VisibilityPrivate : VisibilityPublic;
        // Only ws:// and wss:// addresses are kept; anything else falls back
        // to the default server.
        public static string Server(string value)
        {
            // Trailing slashes are trimmed before both the check and storage. The scheme test
            // ignores case, but the text is kept as typed.
            var s = (value ?? "").Trim().TrimEnd('/');
            return s.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) ||
                   s.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)
                ? s : DefaultServer;
        }

        /// <summary>
        /// Uses an exact, case-sensitive match; a value not in the list, null included, yields the
        /// caller's fallback.
        /// </summary>
        static string OneOf(string value, string[] choices, string fallback) =>
            Array.IndexOf(choices, value) >= 0 ? value : fallback;
        /// <summary>
        /// Shared by the four volume fields. A non-number keeps the current value; a number rounds
        /// away from zero and clamps to 0..100, so 49.5 becomes 50 and 140 becomes 100.
        /// </summary>
        static int Level(JsonReader r, int fallback)
        {
            double v = Num(r, double.NaN);
            return double.IsNaN(v) || double.IsInfinity(v)
                ? fallback
                : (int)Math.Min(100, Math.Max(0, Math.Round(v, MidpointRounding.AwayFromZero)));
        }
        /// <summary>
        /// For renderScale and uiScale the fallback is NaN, so a non-number reaches the clamp as
        /// NaN.
        /// </summary>
        static double Num(JsonReader r, double fallback) =>
            r.Peek() == JsonKind.Number ? r.ReadNumber() : Fail(r, fallback);
        static bool Flag(JsonReader r, bool fallback)
        {
            var k = r.Peek();
            return k == JsonKind.True || k == JsonKind.False ? r.ReadBool() : Fail(r, fallback);
        }
        /// <summary>
        /// A null string from ReadString also falls back.
        /// </summary>
        static string Str(JsonReader r, string fallback) =>
            r.Peek() == JsonKind.String ? r.ReadString() ?? fallback : Fail(r, fallback);
        /// <summary>
        /// Skipping the unread value, rather than leaving it, keeps NextKey aligned on the
        /// following key.
        /// </summary>
        static T Fail<T>(JsonReader r, T fallback) { r.Skip(); return fallback; }

        static void Field(StringBuilder sb, string key, string value, bool last = false)
        {
            sb.Append("  \"").Append(key).Append("\": ");
            // Null is written as an empty string, so the file never holds a JSON null, which Str
            // would replace with a default.
            AppendString(sb, value ?? "");
            sb.Append(last ? "\n" : ",\n");
        }
        static void Field(StringBuilder sb, string key, int value, bool last = false)
        {
            // The invariant culture keeps locale-specific signs and separators out of the number.
            sb.Append("  \"").Append(key).Append("\": ")
              .Append(value.ToString(CultureInfo.InvariantCulture));
            sb.Append(last ? "\n" : ",\n");
        }
        static void Field(StringBuilder sb, string key, bool value, bool last = false)
        {
            sb.Append("  \"").Append(key).Append("\": ")
              .Append(value ? "true" : "false");
            sb.Append(last ? "\n" : ",\n");
        }

        // Writes s as a quoted, escaped JSON string.
        public static void AppendString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ' || c == '\u2028' || c == '\u2029')
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
