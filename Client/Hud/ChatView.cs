/*
 * Builds a chat panel in two layouts: a game variant with a fading feed of recent lines and an
 * input area that is hidden until the store is opened, and a lobby variant that is always open,
 * with a framed header and a Send button. ChatView reads the draft, lines, open flag and version
 * counters from a ChatStore. Frame must run every frame: it redraws only when the store version,
 * the member version or the open state changes, and it also fades feed rows, toggles the
 * rate-limit notice and applies deferred focus. Submit sanitises the draft, claims a send slot
 * from the store and hands the text to the send callback. ChatFeedReader converts queued chat and
 * history events into ChatEntry values for a store.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Input;
using Perimeter.Protocol;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud {
    public sealed class ChatView {
        public const string StyleSheet = "Chat";

        /// <summary>
        /// store and clock are required. send and members may be null: a null send still clears the
        /// draft on submit, and a null members makes name colours come from World.OwnerColor.
        /// </summary>
        public ChatView(VisualElement parent, ChatVariant variant, ChatStore store,
                        IHudClock clock, Action<string> send, SessionView members = null) {
            Variant = variant;
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.send = send;
            this.members = members;

            bool game = variant == ChatVariant.Game;
            Root = HudTree.Box(parent, game ? "game-chat" : "lobby-chat", PickingMode.Ignore);
            Root.name = game ? "game-chat" : "lobby-chat";
            HudPanelStyles.Apply(Root, StyleSheet);

            if (game) {
                feed = HudTree.Box(Root, "game-chat-feed", PickingMode.Ignore);
                // In the game layout only the open area takes pointer input, while the root and
                // feed ignore it, so clicks outside the open chat pass through.
                open = HudTree.Box(Root, "game-chat-open", PickingMode.Position);
                open.Add(HudFrame.Fill());
            } else {
                Root.Add(HudFrame.Fill());
                var head = new HudFrame { pickingMode = PickingMode.Ignore };
                head.AddToClassList("hud-frame-header");
                HudTree.Box(head, "hud-frame-header__mark", PickingMode.Ignore);
                HudTree.Label(head, HudTone.Muted, "lobby-chat-title").SetUpper(StyleSheet);
                Root.Add(head);
                // In the lobby layout the root is the open area, so the log, entry row and notice
                // become children of Root itself.
                open = Root;
                Root.pickingMode = PickingMode.Position;
            }

            log = new ScrollView(ScrollViewMode.Vertical) { name = "chat-log" };
            log.AddToClassList(game ? "game-chat-log" : "lobby-chat-log");
            // Each scroll recomputes stickToBottom, so new lines auto-scroll only while the view
            // is near its end.
            log.verticalScroller.valueChanged += OnScrolled;
            open.Add(log);
            // Created without a parent; Redraw puts it into the log only when there are no lines.
            empty = HudTree.Label(null, HudTone.Muted, "chat-empty");
            empty.Set(game ? "No messages yet." : "No messages yet. Press Enter to chat.");

            VisualElement entry = HudTree.Box(open, game ? "game-chat-entry" : "lobby-chat-entry",
                PickingMode.Position);
            if (game)
                HudTree.Label(entry, HudTone.Accent, "game-chat-prompt").SetUpper(StyleSheet);
            Input = new TextField { name = "chat-input", maxLength = 200 };
            Input.AddToClassList("chat-input");
            Input.textEdition.placeholder = "Type a message";
            Input.textEdition.hidePlaceholderOnFocus = false;
            // Every edit is written to the store, so the draft outlives redraws and the closing of
            // the game chat.
            Input.RegisterValueChangedCallback(e => store.SetDraft(e.newValue));
            // Trickle-down lets OnKeyDown see Enter and Escape before the field handles them, and
            // its StopPropagation keeps them from reaching other handlers.
            Input.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            Input.RegisterCallback<FocusOutEvent>(OnFocusOut);
            entry.Add(Input);
            if (!game) {
                // Focus is put back on the field after sending so the player can keep typing.
                SendButton = new HudButton(() => { Submit(); Input.Focus(); });
                SendButton.AddToClassList("lobby-chat-send");
                SendButton.SetUpper("Send");
                entry.Add(SendButton);
            }

            notice = HudTree.Label(open, HudTone.Warn, "chat-notice");
            notice.Set("Sending too fast. Wait a few seconds.");
            HudText.SetDisplay(notice, false);

            // The game chat starts closed; Redraw later shows either the open area or the feed,
            // following store.Open.
            if (game)
                HudText.SetDisplay(open, false);
        }

        public readonly ChatVariant Variant;
        public readonly VisualElement Root;
        public readonly TextField Input;
        public readonly HudButton SendButton;
        readonly ChatStore store;
        readonly IHudClock clock;
        readonly Action<string> send;
        readonly SessionView members;
        readonly VisualElement feed;
        readonly VisualElement open;
        readonly ScrollView log;
        readonly HudLabel empty;
        readonly HudLabel notice;

        bool drawnOpen;
        bool focusPending;
        /// <summary>
        /// Clock time in milliseconds until which the rate-limit notice shows; a rejected send sets
        /// it, and a successful send resets it to 0.
        /// </summary>
        double limitedUntilMs;
        bool limitedShown;
        bool watched;
        /// <summary>
        /// When set, Frame focuses the lobby input on a plain Enter press.
        /// </summary>
        public bool HotkeyFocus;

        /// <summary>
        /// Scratch list that FeedFrame refills each frame; the three feed lists below are parallel,
        /// one index per displayed feed row.
        /// </summary>
        readonly List<ChatEntry> recent = new List<ChatEntry>(6);
        readonly List<int> feedIds = new List<int>(6);
        readonly List<VisualElement> feedRows = new List<VisualElement>(6);
        readonly List<float> feedOpacity = new List<float>(6);
        /// <summary>
        /// Starting at -1 makes the first Frame redraw, since a null members reports version 0.
        /// </summary>
        int drawnStore = -1;
        int drawnMembers = -1;
        /// <summary>
        /// Starts true so the first lines scroll into view.
        /// </summary>
        bool stickToBottom = true;

        public bool Limited => clock.NowMs < limitedUntilMs;

        public bool IsOpen => Variant == ChatVariant.Lobby || store.Open;

        /// <summary>
        /// Focus is deferred: Frame applies it once the view is open and attached to a panel.
        /// </summary>
        public void OpenInput() { store.SetOpen(true); focusPending = true; }

        public void FocusInput() => focusPending = true;

        /// <summary>
        /// The lobby chat cannot close, so this does nothing there.
        /// </summary>
        public void Close() {
            if (Variant != ChatVariant.Game) return;
            store.SetOpen(false);
            if (IsFocused) Input.Blur();
        }

        bool IsFocused {
            get {
                // Walks up the parents, so focus on an inner element of the TextField counts as
                // focus on Input.
                var element = Input.focusController?.focusedElement as VisualElement;
                for (var current = element; current != null; current = current.parent)
                    if (current == Input)
                        return true;
                return false;
            }
        }

        /// <summary>Sends the draft. A limited draft keeps its text; an empty one is cleared.</summary>
        /// <returns>False when sending too fast.</returns>
        public bool Submit() {
            // A null result means nothing to send: the draft is cleared and true is returned, so
            // Enter in the game chat still closes it.
            string text = ChatRules.Sanitise(store.Draft);
            if (text == null) { SetDraft(""); return true; }
            double now = clock.NowMs;
            // On a rejected claim the draft is kept and the notice runs for 2500 ms; for example,
            // at now = 10000 the view stays limited until 12500.
            if (!store.ClaimSend(now)) { limitedUntilMs = now + 2500; return false; }
            send?.Invoke(text);
            SetDraft("");
            limitedUntilMs = 0;
            return true;
        }

        void SetDraft(string value) {
            store.SetDraft(value);
            // Shows store.Draft rather than value, so the field matches whatever the store kept;
            // the no-notify setter keeps the change callback from writing the draft back.
            Input.SetValueWithoutNotify(store.Draft);
        }

        void OnKeyDown(KeyDownEvent e) {
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) {
                e.StopPropagation();
                // The game chat closes after a sent or empty submit, but stays open with its text
                // when rate-limited.
                if (Submit() && Variant == ChatVariant.Game) Close();
            } else if (e.keyCode == KeyCode.Escape) {
                e.StopPropagation();
                // Escape throws away the game draft and closes the chat, while in the lobby it
                // only drops focus and keeps the draft.
                if (Variant == ChatVariant.Game) { SetDraft(""); Close(); }
                else Input.Blur();
            }
        }

        void OnFocusOut(FocusOutEvent e) {
            // relatedTarget is the element that gains focus; the game chat closes unless that is
            // Input or one of its children.
            if (Variant != ChatVariant.Game || !store.Open) return;
            for (var current = e.relatedTarget as VisualElement; current != null; current = current.parent)
                if (current == Input)
                    return;
            store.SetOpen(false);
        }

        void OnScrolled(float value) {
            Scroller scroller = log.verticalScroller;
            // Within 24 px of the end counts as the bottom; for example, highValue 500 and value
            // 480 leave 20, so sticking stays on.
            stickToBottom = scroller.highValue - value < 24;
        }

        public void Frame() {
            // Retried each frame until Root is attached to a panel and the gate exists, then done
            // only once.
            if (!watched && Root.panel != null && PerimeterInput.Gate != null) {
                PerimeterInput.Gate.Watch(Root.panel);
                watched = true;
            }
            int version = members?.Version ?? 0;
            bool isOpen = IsOpen;
            if (store.Version != drawnStore || version != drawnMembers || isOpen != drawnOpen) {
                // Only a store change can trigger scroll-to-bottom; member or open-state changes
                // rebuild rows without scrolling.
                bool grew = store.Version != drawnStore;
                drawnStore = store.Version;
                drawnMembers = version;
                drawnOpen = isOpen;
                Redraw(isOpen, grew);
            }
            // While the game chat is closed, the feed runs every frame so its opacity can fade.
            if (Variant == ChatVariant.Game && !isOpen)
                FeedFrame();

            bool limited = Limited;
            if (limited != limitedShown) {
                limitedShown = limited;
                HudText.SetDisplay(notice, limited);
            }
            if (focusPending && isOpen && Root.panel != null) {
                focusPending = false;
                Input.Focus();
            }

            // The lobby chat is not a modal: Enter just focuses it, so the next press sends.
            if (Variant == ChatVariant.Lobby && HotkeyFocus && EnterPressed()) {
                // Skipped when the gate reports typing or another text field has focus, so Enter
                // there is not taken over.
                if (PerimeterInput.Gate?.Typing != true && !IsTextFocused())
                    Input.Focus();
            }
        }

        static bool EnterPressed() {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return false;
            bool alt = keyboard.altKey.isPressed, ctrl = keyboard.ctrlKey.isPressed;
            // Enter with Alt or Ctrl held does not count.
            return !alt && !ctrl && (keyboard.enterKey.wasPressedThisFrame
                                     || keyboard.numpadEnterKey.wasPressedThisFrame);
        }

        bool IsTextFocused() {
            Focusable focused = Input.focusController?.focusedElement;
            return focused != null && Client.Input.InputGate.IsTextInput(focused);
        }

        void Redraw(bool isOpen, bool grew) {
            if (Variant == ChatVariant.Game) {
                HudText.SetDisplay(open, isOpen);
                HudText.SetDisplay(feed, !isOpen);
            }
            // The field is rewritten only when its text differs from the store draft.
            if (!string.Equals(Input.value, store.Draft, StringComparison.Ordinal))
                Input.SetValueWithoutNotify(store.Draft);
            // Clearing feedIds makes FeedFrame's id comparison fail, so the feed rows are rebuilt
            // when there are recent lines; the log is not rebuilt while closed.
            if (!isOpen) { feedIds.Clear(); return; }

            log.Clear();
            IReadOnlyList<ChatEntry> lines = store.Lines;
            if (lines.Count == 0) log.Add(empty);
            for (int i = 0; i < lines.Count; i++) log.Add(Row(lines[i], false));
            // The scroll is deferred through the log's scheduler instead of running in the middle
            // of the rebuild.
            if (grew && stickToBottom) log.schedule.Execute(ScrollToBottom);
        }

        void ScrollToBottom() {
            // Asks for the largest possible vertical offset so the view ends at its last row.
            log.scrollOffset = new Vector2(0, float.MaxValue);
            stickToBottom = true;
        }

        void FeedFrame() {
            double now = clock.NowMs;
            // The call is given a 10000 ms window and a limit of 6, matching the six-slot feed
            // lists.
            store.Recent(now, recent, 10000, 6);
            bool same = recent.Count == feedIds.Count;
            for (int i = 0; same && i < recent.Count; i++) same = recent[i].Id == feedIds[i];
            // Rows are rebuilt only when the sequence of ids changes; otherwise only their opacity
            // is updated.
            if (!same) {
                feed.Clear();
                feedIds.Clear(); feedRows.Clear(); feedOpacity.Clear();
                for (int i = 0; i < recent.Count; i++) {
                    VisualElement element = Row(recent[i], true);
                    feed.Add(element);
                    feedIds.Add(recent[i].Id);
                    feedRows.Add(element);
                    feedOpacity.Add(1);
                }
                HudText.SetDisplay(feed, recent.Count > 0);
            }
            for (int i = 0; i < recent.Count; i++) {
                float opacity = ChatRules.FeedOpacity(now - recent[i].ReceivedAtMs, 10000);
                // Changes of 0.01 or less skip the style write.
                if (Math.Abs(opacity - feedOpacity[i]) <= 0.01f) continue;
                feedOpacity[i] = opacity;
                feedRows[i].style.opacity = opacity;
            }
        }

        VisualElement Row(in ChatEntry entry, bool feedLine) {
            // A non-null notice marks an event line: the name is shown raw, the text is replaced
            // by the notice, and the muted tone is used.
            string notice = Copy.ChatEvent(entry.Event);
            VisualElement line = HudTree.Box(null, "chat-line" + (feedLine ? " feed" : "") + (notice != null ? " chat-line-event" : ""), PickingMode.Ignore);
            HudLabel name = HudTree.Label(line, HudTone.Text, "chat-name");
            name.Set(notice != null ? entry.Name : Copy.ChatName(entry.Name));
            // Player colour comes from the session when one is given, otherwise from the colour
            // index alone.
            name.style.color = members != null
                ? members.ColorOf(entry.PlayerId, entry.ColorIndex)
                : World.OwnerColor(entry.ColorIndex);
            HudLabel text = HudTree.Label(line, notice != null ? HudTone.Muted : HudTone.Dim, "chat-text");
            // Rich text is off, so markup in player names or messages is shown literally.
            text.enableRichText = false;
            name.enableRichText = false;
            text.Set(notice ?? entry.Text);
            return line;
        }
    }

    public static class ChatFeedReader {
        /// <summary>
        /// Converts every queued posted line, and each history message with a non-null line list,
        /// into entries for the store; the queues themselves are not cleared here.
        /// </summary>
        public static void Drain(ChatStore store, double nowMs) {
            GameEventQueue<ChatLine> posted = GameEvents.ChatPosted;
            for (int i = 0; i < posted.Count; i++) store.Receive(ToEntry(posted[i]), nowMs);
            GameEventQueue<ChatHistoryMessage> histories = GameEvents.ChatHistory;
            for (int i = 0; i < histories.Count; i++) {
                List<ChatLine> lines = histories[i].Lines;
                if (lines == null) continue;
                History.Clear();
                for (int line = 0; line < lines.Count; line++) History.Add(ToEntry(lines[line]));
                store.ReceiveHistory(History);
            }
        }

        /// <summary>
        /// Null strings become empty strings, and Id and ColorIndex are cast to int.
        /// </summary>
        static ChatEntry ToEntry(in ChatLine line) => new ChatEntry {
            Id = (int)line.Id,
            PlayerId = line.PlayerId ?? "",
            Name = line.Name ?? "",
            ColorIndex = (int)line.ColorIndex,
            Text = line.Text ?? "",
            Event = line.Event ?? "",
        };

        /// <summary>
        /// One buffer is reused for every history message, so it is cleared before each fill.
        /// </summary>
        static readonly List<ChatEntry> History = new List<ChatEntry>(50);
    }
}
