/*
 * Holds the session read that HUD panels share and the feed that fills it. SessionFeed.Poll runs
 * at most once per 200 ms. It copies pause fields, the reconnecting flag and the members from a
 * GameState into SessionView, whose setters bump Version only when a value differs. Readers
 * compare Version with the one they last drew. HudSession exposes one SessionView and replaces it
 * when Play starts.
 */
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Hud
{
    /// One other member as the session panels need it: who they are, their color, and whether
    /// their client is connected and has loaded.
    public struct SessionMember
    {
        public string Id;
        public string Name;
        public int ColorIndex;
        public bool Connected;
        public bool Loaded;
        public int LoadPercent;

        /// <summary>
        /// Every field is compared, so even a load percent change counts as a change.
        /// </summary>
        public bool SameAs(in SessionMember o) =>
            Id == o.Id && Name == o.Name && ColorIndex == o.ColorIndex && Connected == o.Connected &&
            Loaded == o.Loaded && LoadPercent == o.LoadPercent;
    }

    /// The one shape every session surface reads: members, pause state and reconnecting. Version
    /// rises on every change, so readers redraw only when something moved.
    public sealed class SessionView
    {
        readonly System.Collections.Generic.List<SessionMember> members =
            new System.Collections.Generic.List<SessionMember>(8);
        string pauseReason = "";
        string pausedBy = "";
        int resumeCountdown;
        bool reconnecting;

        public int Version { get; private set; }

        public System.Collections.Generic.IReadOnlyList<SessionMember> Members => members;
        public string PauseReason => pauseReason;
        public string PausedBy => pausedBy;
        public int ResumeCountdown => resumeCountdown;
        public bool Reconnecting => reconnecting;

        /// <summary>
        /// Either half is enough: no reason but a countdown of 3 still reads as paused.
        /// </summary>
        public bool Paused => pauseReason != "" || resumeCountdown > 0;
        /// <summary>
        /// An empty member list also counts as solo.
        /// </summary>
        public bool Solo => members.Count <= 1;

        /// The member's own color index, or the fallback when the member is unknown.
        public int ColorIndexOf(string playerId, int fallback)
        {
            // Linear search by Id: the first match wins if ids repeat, and an unknown id yields
            // the fallback.
            for (int i = 0; i < members.Count; i++)
                if (members[i].Id == playerId) return members[i].ColorIndex;
            return fallback;
        }

        public Color ColorOf(string playerId, int fallbackIndex) => World.OwnerColor(ColorIndexOf(playerId, fallbackIndex));

        public void SetPause(string reason, string by, int countdown)
        {
            // Nulls become "", so null and empty compare equal and never bump Version on their
            // own.
            reason = reason ?? ""; by = by ?? "";
            if (reason == pauseReason && by == pausedBy && countdown == resumeCountdown) return;
            pauseReason = reason; pausedBy = by; resumeCountdown = countdown; Version++;
        }

        public void SetReconnecting(bool value)
        {
            if (reconnecting == value) return;
            reconnecting = value;
            Version++;
        }

        public void SetMembers(System.Collections.Generic.IReadOnlyList<SessionMember> next)
        {
            bool same = next.Count == members.Count;
            // Compared in order, so the same members in a new order count as a change.
            for (int i = 0; same && i < next.Count; i++) same = members[i].SameAs(next[i]);
            if (same) return;
            members.Clear();
            // Copied into the view's own list, so the caller can reuse the list it passed in, as
            // the feed does with scratch.
            for (int i = 0; i < next.Count; i++) members.Add(next[i]);
            Version++;
        }

        public void Clear()
        {
            // Nothing changes when everything is already empty, so polling with no state keeps
            // Version steady.
            if (members.Count == 0 && pauseReason == "" && pausedBy == "" && resumeCountdown == 0 && !reconnecting) return;
            members.Clear();
            pauseReason = ""; pausedBy = ""; resumeCountdown = 0; reconnecting = false;
            Version++;
        }
    }

    /// Reads the replicated game state and projects it into a SessionView. Polled at most every
    /// 200 ms: membership and pause are low-rate facts.
    public sealed class SessionFeed
    {
        const double PollIntervalMs = 200.0;
        readonly SessionView view;
        readonly System.Action<string, MemberState> onMember;
        readonly System.Collections.Generic.List<SessionMember> scratch =
            new System.Collections.Generic.List<SessionMember>(8);
        /// <summary>
        /// Negative infinity makes the first Poll run whatever nowMs is.
        /// </summary>
        double nextPollMs = double.NegativeInfinity;

        public SessionFeed(SessionView view)
        {
            this.view = view;
            // Bound once, so each poll passes the same delegate to ForEach.
            onMember = OnMember;
        }

        public SessionView View => view;

        public void Poll(GameState state, bool reconnecting, double nowMs)
        {
            if (nowMs < nextPollMs) return;
            // Example: a poll at 1000 ms sets the next to 1200, so a call at 1100 returns and one
            // at 1200 runs.
            nextPollMs = nowMs + PollIntervalMs;
            // The reconnecting flag is applied after the clear, so it can show while there is no
            // state.
            if (state == null) { view.Clear(); view.SetReconnecting(reconnecting); return; }

            var session = state.session;
            // With no session object, the last pause read is kept. The countdown cast to int drops
            // any fraction.
            if (session != null) view.SetPause(session.pauseReason, session.pausedBy, (int)session.resumeCountdown);
            view.SetReconnecting(reconnecting);

            scratch.Clear();
            // A null member map leaves scratch empty, so SetMembers empties the view's list.
            state.members?.ForEach(onMember);
            view.SetMembers(scratch);
        }

        void OnMember(string id, MemberState m)
        {
            // Null entries are skipped, and a null name becomes "".
            if (m == null) return;
            scratch.Add(new SessionMember { Id = id, Name = m.name ?? "", ColorIndex = (int)m.colorIndex, Connected = m.connected, Loaded = m.loaded, LoadPercent = (int)m.loadPercent });
        }
    }

    /// The shared SessionView the HUD panels read.
    public static class HudSession
    {
        public static SessionView View { get; private set; } = new SessionView();

        /// <summary>
        /// Replacing rather than clearing means a reader or feed still holding the old instance
        /// keeps reading that one.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay() => View = new SessionView();
    }
}
