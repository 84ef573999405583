using System;
using UnityEngine;

namespace Perimeter.Client
{
    // Remembers which seat a machine holds so that a dropped connection rejoins rather than
    // restarting the game.
    //
    // A leave with code 4003 while the seat is held releases the stored seat and raises
    // SeatReleased.
    public sealed class SeatKeeper
    {
        private readonly GameSession _session;
        private readonly SeatStore _store;
        private string _lastPhase;
        private long _lastBeatMs;
        private bool _removed;

        public SeatKeeper(GameSession session, SeatStore store)
        {
            _session = session;
            _store = store;
        }

        public SeatStore Store { get { return _store; } }

        // This machine holds a seat in a room whose game has started.
        public bool Holding { get; private set; }

        // The held seat was released by a 4003 leave.
        public event Action SeatReleased;

        // Claims the seat when the game starts playing and re-stamps it every two seconds while
        // connected.
        internal void Tick(long nowMs)
        {
            // With no store the keeper never claims, so Holding stays false.
            if (_store == null) return;

            string phase = _session.Room != null
                ? _session.State?.session?.phase
                : null;

            // Acts only on a change of phase. A null phase, from no room or no state, leaves
            // _lastPhase as it was, so coming back to "playing" after a reconnect does not claim
            // again.
            if (phase != null && phase != _lastPhase)
            {
                if (phase == "playing")
                {
                    _store.Claim(_session.ReconnectToken, nowMs);
                    Holding = true;
                    _lastBeatMs = nowMs;
                }
                else if (phase == "lobby" && _lastPhase == "playing")
                {
                    // Back in the lobby: the game ended, so the seat is no longer held.
                    ClearSeat();
                }
                _lastPhase = phase;
            }

            // Saves only while connected, at most every 2000 ms: after a claim at 4100, a tick at
            // 6000 skips and one at 6100 saves.
            if (Holding && _session.Connected && nowMs - _lastBeatMs >= SeatStore.HeartbeatMs)
            {
                _store.Save(_session.ReconnectToken, nowMs);
                _lastBeatMs = nowMs;
            }
        }

        // Re-stamps a held seat after a reconnect.
        internal void OnReconnected()
        {
            if (_store == null || !Holding) return;
            long nowMs = SeatStore.NowMs;
            _store.Save(_session.ReconnectToken, nowMs);
            _lastBeatMs = nowMs;
        }

        internal void OnRemoved()
        {
            _removed = true;
            ClearSeat();
        }

        internal void OnLeave(int code)
        {
            if (_store == null) return;
            // A removal is handled once: the next leave, whatever its code, clears the seat and
            // resets the flag.
            if (_removed)
            {
                _removed = false;
                ClearSeat();
                return;
            }
            bool wasHolding = Holding;
            // Any leave drops Holding, but only a 4003 leave while holding releases the stored
            // seat; other codes leave it stored for a rejoin.
            Holding = false;
            if (wasHolding && code == 4003)
            {
                _store.Release();
                SeatReleased?.Invoke();
            }
        }

        internal void OnQuit(long nowMs)
        {
            if (_store == null || !Holding) return;
            // The final stamp is written only while connected; the seat is released either way.
            if (_session.Connected) _store.Save(_session.ReconnectToken, nowMs);
            _store.Release();
        }

        public void ClearSeat()
        {
            Holding = false;
            _store?.Clear();
        }
    }
}
