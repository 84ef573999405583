using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Perimeter.Client.Game;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// Everything a HUD panel needs to mount: its slot, the shared
    /// stores, and the live game core. Panels read here, they never
    /// find or construct the game themselves.
    /// </summary>
    public sealed class HudContext
    {
        public VisualElement Root;
        public HudStore Store;
        public HudBridge Bridge;
        public UiStore Ui;
        public ChatStore Chat;
        /// <summary>The full-root hover tooltip (HudTooltip); panels
        /// with explained atoms (top bar, state readers, strips) use it,
        /// others may reference it directly.</summary>
        public HudTooltip Tooltip;
        /// <summary>The host's HUD clock; panels read HUD time through
        /// it so the whole HUD stays on one clock.</summary>
        public IHudClock Clock;

        /// <summary>The observed/UI state the panels render. Read-only
        /// by construction.</summary>
        public GameUiState Game => GameCore.State;
        /// <summary>
        /// These read GameCore on every access, so a panel always sees the current game rather than
        /// the one present when it mounted.
        /// </summary>
        public GameController Controller => GameCore.Controller;
        public GameCommands Commands => GameCore.Commands;
    }

    /// <summary>
    /// Build the HUD's panels from a factory instead of a centralized
    /// switch: each panel registers itself here with an explicit order,
    /// so a future panel joins by registering rather than editing a
    /// list in HudHost. Registration order is deterministic (explicit
    /// order, then name), so the HUD's frame order cannot churn between
    /// runs.
    /// </summary>
    public static class HudPanels
    {
        /// <summary>
        /// Register a panel `factory` (the panel type's `Create` static,
        /// so the host stays `System.Type`-free); `order` sorts panels
        /// (ascending), `name` disambiguates. Registering an
        /// already-registered name replaces that panel's factory
        /// (idempotent per name).
        /// </summary>
        public static void Register(string name, int order, Func<IHudPanel> factory)
        {
            // Dropping an existing entry of the same name first means each name appears at most
            // once.
            for (int i = 0; i < Entries.Count; i++)
            {
                if (Entries[i].Name == name)
                {
                    Entries.RemoveAt(i);
                    break;
                }
            }
            Entries.Add(new Entry { Order = order, Name = name, Factory = factory });
            // List.Sort is not stable, so ties on Order need the ordinal name comparison to keep
            // one order from run to run.
            Entries.Sort((a, b) => a.Order != b.Order
                ? a.Order.CompareTo(b.Order)
                : string.CompareOrdinal(a.Name, b.Name));
        }

        /// <summary>How many panels are registered — what `Create`ing
        /// every one of them produces.</summary>
        public static int Count { get { return Entries.Count; } }

        /// <summary>Build the registered panel at `index` (registration
        /// order); writes its name. A fresh instance each call.
        /// </summary>
        internal static IHudPanel Create(int index, out string name)
        {
            // `index` must be below Count, and each call runs the factory again.
            name = Entries[index].Name;
            return Entries[index].Factory();
        }

        /// <summary>
        /// This registry is static, so every host builds from the same registrations.
        /// </summary>
        static readonly List<Entry> Entries = new List<Entry>();

        struct Entry
        {
            public int Order;
            public string Name;
            public Func<IHudPanel> Factory;
        }
    }

    /// <summary>
    /// Owns the HUD document: builds the shared stores, mounts the
    /// registered panels and pumps them once per frame.
    /// </summary>
    [UnityEngine.RequireComponent(typeof(UIDocument))]
    public sealed class HudHost : MonoBehaviour
    {
        /// <summary>Where the HUD reads the game state. Set by whoever
        /// owns a GameClient instance.</summary>
        public Func<Perimeter.Protocol.GameState> StateSource;

        /// <summary>Which identity the local player is, by string — the
        /// "you" marker's single definition. Default: the session the
        /// game attached to.</summary>
        public Func<string> LocalPlayerId = () => World.SessionId ?? "";

        /// <summary>HUD UI scale, 0.75-1.5: lets laptop-class hardware
        /// keep a usable viewport.</summary>
        [Range(0.75f, 1.5f)] public float uiScale = 1f;

        /// <summary>Mount the panels. Off in captures that bring their
        /// own overlay.</summary>
        public bool mountPanels = true;

        RealtimeClock clock;
        FrameTimer timer;
        HudStateFeed feed;
        HudGameFeed gameFeed;
        readonly List<IHudPanel> panels = new List<IHudPanel>();
        readonly List<string> panelNames = new List<string>();
        readonly HudFrameSystem system = new HudFrameSystem();
        /// <summary>
        /// Update pumps only when the stage last ran two or more frames ago. The value −10 makes
        /// that true from the first frame, before the runner has called Frame.
        /// </summary>
        int lastSystemFrame = -10;
        const float HoverAnchorSize = 24f;

        UIDocument document;

        public HudStore Store { get; private set; }
        public HudBridge Bridge { get; private set; }
        public UiStore Ui { get; private set; }
        public ChatStore Chat { get; private set; }
        public HudTooltip Tooltip { get; private set; }
        public HudContext Context { get; private set; }

        /// <summary>The document this host owns — lets player-side UI
        /// check whether its own surface actually rendered, without
        /// reaching for a private getter.</summary>
        public UIDocument Document { get { return document; } }

        /// <summary>The mounted panels. Read-only — tooling reads what
        /// this HUD actually built.</summary>
        public IReadOnlyList<IHudPanel> Panels { get { return panels; } }

        void Awake()
        {
            document = GetComponent<UIDocument>();
            clock = new RealtimeClock();
            timer = new FrameTimer(clock);
            Store = new HudStore();
            Ui = new UiStore();
            Chat = new ChatStore();
            // The lambda reads LocalPlayerId at call time, so a later reassignment, or null, takes
            // effect without rebuilding the bridge.
            Bridge = new HudBridge(Store, clock, timer, () =>
                LocalPlayerId != null ? LocalPlayerId() : "", null);
            feed = new HudStateFeed(Bridge);
            gameFeed = new HudGameFeed(Bridge, Ui, Chat, clock);
            // Host is set before registering, so the runner's first Frame call already has a host
            // to pump.
            system.Host = this;
            // Registered for its whole lifetime (not per frame): the
            // stage runner needs this stage in its sequence before the
            // document mounts panels.
            FrameSystems.Register(system);
        }

        void Start()
        {
            var root = document.rootVisualElement;
            // An ignoring root lets pointer events pass through the HUD's empty areas to the game.
            root.pickingMode = PickingMode.Ignore;
            root.AddToClassList("hud-root");
            HudFonts.InstallOsFallbacks(document.panelSettings);
            if (document.panelSettings != null)
                HudScale.Apply(document.panelSettings, uiScale);
            Context = new HudContext
            {
                Root = root,
                Store = Store,
                Bridge = Bridge,
                Ui = Ui,
                Chat = Chat,
                Clock = clock,
            };
            // With mountPanels off the list stays empty, and only the tooltip is installed.
            if (mountPanels && panels.Count == 0)
            {
                // No panels added yet: the factory seam builds the
                // registered defaults.
                for (int i = 0; i < HudPanels.Count; i++)
                {
                    string name;
                    IHudPanel panel = HudPanels.Create(i, out name);
                    panels.Add(panel);
                    panelNames.Add(name);
                }
            }
            // Installed whether the panels mount or not.
            Tooltip = HudTooltip.Install(root);
            Context.Tooltip = Tooltip;
            for (int i = 0; i < panels.Count; i++)
                panels[i].Mount(Context);
            // Panels may add elements to the root while mounting; raising the tooltip afterwards
            // keeps it above them.
            Tooltip.BringToFront();
        }

        void Update()
        {
            // When the frame scheduler already ran this frame's HUD
            // stage, Update skips rather than double-pumping panels;
            // lastSystemFrame is the frame the stage last ran. RunFrame
            // is also the test seam (it takes dt explicitly).
            if (lastSystemFrame < Time.frameCount - 1)
                RunFrame(Time.unscaledDeltaTime);
        }

        internal void RunFrame(float dt)
        {
            // Live-adjustable from the controls panel.
            if (document.panelSettings != null)
                HudScale.Apply(document.panelSettings, uiScale);
            // The timer runs first and the feeds before the panels, so panels render this frame's
            // state.
            timer.Pump();
            if (StateSource != null)
            {
                var state = StateSource();
                feed.Poll(state, clock.NowMs);
                gameFeed.Frame(GameCore.State, state);
            }
            else
                gameFeed.Frame(GameCore.State, null);
            HoverTooltip();
            for (int i = 0; i < panels.Count; i++)
                panels[i].Frame(dt);
        }

        /// <summary>
        /// The one hover atom source (HudHost owns it): the client's
        /// cursor-adjacent hover text, shown in full-viewport panel
        /// pixels, hidden when there is none.
        /// </summary>
        void HoverTooltip()
        {
            if (Tooltip == null) return;
            var text = GameCore.State?.HoverText;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (string.IsNullOrEmpty(text) || mouse == null
                || document.rootVisualElement.panel == null)
            {
                Tooltip.HideWorld();
                return;
            }
            var cursor = mouse.position.ReadValue();
            // Input System positions start at the bottom-left and panel positions at the top-left.
            // On a 1080-pixel screen, a cursor y of 100 becomes 980.
            var point = RuntimePanelUtils.ScreenToPanel(
                document.rootVisualElement.panel,
                new Vector2(cursor.x, Screen.height - cursor.y));
            Tooltip.ShowAt(text, point, HoverAnchorSize);
        }

        void OnDestroy()
        {
            if (Bridge != null) Bridge.Dispose();
            // With Host cleared, any Frame call that still arrives does nothing.
            system.Host = null;
            FrameSystems.Unregister(system);
        }

        /// <summary>Start a fresh observation session (reconnect).</summary>
        public void ResetFeed() => feed.Reset();

        /// <summary>
        /// The HUD's frame system, registered on the shared runner for
        /// its whole lifetime: the host's hud-stage pump. Update stays,
        /// frame-guarded, so the stage never runs twice in one frame.
        /// </summary>
        sealed class HudFrameSystem : IFrameSystem
        {
            public HudHost Host;
            public int Order => 1000;
            public string Stage => "hud";
            public void Init() { }
            public void Shutdown() { }

            public void Frame(float dt)
            {
                if (Host == null) return;
                // The frame is recorded before pumping, so Update in the same frame sees that the
                // stage ran.
                Host.lastSystemFrame = Time.frameCount;
                Host.RunFrame(dt);
            }
        }
    }

    /// <summary>
    /// The chat session's UI state: an authoritative-order history
    /// (id-deduped, oldest-first), the panel's open/closed state, an
    /// unsent draft, and a local send-rate clock. Live broadcasts
    /// arrive through Receive, history snapshots through
    /// ReceiveHistory.
    /// </summary>
    public sealed class ChatStore
    {
        public const int HistorySize = 50;
        public const int RateLimit = 5;
        public const double RateWindowMs = 5000;
        public const int MaxLength = 200;
        public const double FeedVisibleMs = 10000;
        public const int FeedMaxLines = 6;

        /// <summary>
        /// Receive appends before trimming, so the list briefly holds HistorySize + 1 entries.
        /// </summary>
        readonly List<ChatEntry> lines = new List<ChatEntry>(HistorySize + 1);
        readonly List<double> sentAt = new List<double>(RateLimit + 1);
        bool open;
        string draft = "";

        public int Version { get; private set; }
        public IReadOnlyList<ChatEntry> Lines { get { return lines; } }
        public bool Open { get { return open; } }
        public string Draft { get { return draft; } }

        /// <summary>
        /// Ingest one live-stream broadcast: appended once (id-deduped)
        /// at local receive time. Same id ⇒ same entry, no version
        /// bump. Broadcasts only — the open-time snapshot arrives
        /// through ReceiveHistory.
        /// </summary>
        public void Receive(ChatEntry line, double nowMs)
        {
            // A duplicate id returns before any change, including Version.
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].Id == line.Id) return;
            line.ReceivedAtMs = nowMs;
            lines.Add(line);
            // Receive appends without sorting, so trimming from the front drops the oldest
            // arrivals.
            if (lines.Count > HistorySize)
                lines.RemoveRange(0, lines.Count - HistorySize);
            Version++;
        }

        /// <summary>
        /// Ingest one chat history source — the client's local chat
        /// file and the open-time gateway snapshot, identical policy:
        /// id-deduped merge (a known id keeps its local receive time),
        /// sorted by the authoritative id, tail truncated to the newest
        /// <see cref="HistorySize"/>. Snapshot entries are not fresh,
        /// so nothing starts a clock, and no Receive can ever replay
        /// as new. Version bumps on every call.
        /// </summary>
        public void ReceiveHistory(IReadOnlyList<ChatEntry> history)
        {
            for (int i = 0; i < history.Count; i++)
            {
                ChatEntry entry = history[i];
                int known = -1;
                for (int j = 0; j < lines.Count; j++)
                    if (lines[j].Id == entry.Id) { known = j; break; }
                if (known >= 0)
                {
                    // Keeping the receive time means a line already shown live keeps its place in
                    // the fading window.
                    entry.ReceivedAtMs = lines[known].ReceivedAtMs;
                    lines[known] = entry;
                }
                else
                {
                    // A zero receive time marks the line as history, and Recent skips it.
                    entry.ReceivedAtMs = 0;
                    lines.Add(entry);
                }
            }
            // Sorting by id before truncating means the lowest ids are dropped. An empty history
            // still bumps Version.
            lines.Sort((a, b) => a.Id.CompareTo(b.Id));
            if (lines.Count > HistorySize)
                lines.RemoveRange(0, lines.Count - HistorySize);
            Version++;
        }

        /// <summary>
        /// The log's fading window: lines received within `windowMs` of
        /// `nowMs` (oldest first, capped to `max` — the panel's rows),
        /// into the caller's reusable buffer (the panel's per-frame
        /// discipline). History-seeded lines carry no receive time and
        /// never appear.
        /// </summary>
        public void Recent(double nowMs, List<ChatEntry> into, double windowMs = FeedVisibleMs,
            int max = FeedMaxLines)
        {
            into.Clear();
            for (int i = 0; i < lines.Count; i++)
            {
                ChatEntry line = lines[i];
                // The window is strict: a line exactly windowMs old is gone.
                if (line.ReceivedAtMs > 0 && nowMs - line.ReceivedAtMs < windowMs)
                    into.Add(line);
            }
            // Dropping from the front keeps the newest `max` lines.
            if (into.Count > max)
                into.RemoveRange(0, into.Count - max);
        }

        /// <summary>
        /// The local rate gate: at most RateLimit claims in the
        /// trailing RateWindowMs. Claiming a slot changes nothing the
        /// panel shows, so no version bump.
        /// </summary>
        public bool ClaimSend(double nowMs)
        {
            for (int i = sentAt.Count - 1; i >= 0; i--)
                if (nowMs - sentAt[i] > RateWindowMs) sentAt.RemoveAt(i);
            // A refused claim is not recorded, so retrying does not extend the wait.
            if (sentAt.Count >= RateLimit) return false;
            sentAt.Add(nowMs);
            return true;
        }

        public void SetOpen(bool value)
        {
            if (open == value) return;
            open = value;
            Version++;
        }

        public void SetDraft(string value)
        {
            // Null becomes "", and longer text keeps its first MaxLength characters. An unchanged
            // draft does not bump Version.
            value = value ?? "";
            if (value.Length > MaxLength)
                value = value.Substring(0, MaxLength);
            if (string.Equals(draft, value, StringComparison.Ordinal)) return;
            draft = value;
            Version++;
        }

        /// <summary>
        /// End the chat surface for a run that is torn down without a
        /// new one: history, send allowance, open state and draft all
        /// clear. Bumps Version because clearing is an effect.
        /// </summary>
        public void Reset()
        {
            lines.Clear();
            sentAt.Clear();
            open = false;
            draft = "";
            Version++;
        }
    }
}
