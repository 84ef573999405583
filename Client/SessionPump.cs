using UnityEngine;

namespace Perimeter.Client
{
    // Drives the game session once per frame and clears the frame's events
    // on frames where FrameLoop did not run.
    [DefaultExecutionOrder(32000)]                          // after every scene renderer
    sealed class SessionPump : MonoBehaviour
    {
        GameSession _session;
        int _loopFrame = -1;                       // render frame FrameLoop last ran

        public static SessionPump Create(GameSession session)
        {
            // Hidden and kept across scene loads, so the session keeps ticking when scenes change.
            var go = new GameObject("PerimeterSession") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            var pump = go.AddComponent<SessionPump>();
            pump._session = session;
            return pump;
        }

        void OnEnable()
        {
            // Unsubscribed in OnDisable, so the static event never keeps a disabled or destroyed
            // pump subscribed.
            FrameLoop.EndOfFrame += OnEndOfFrame;
            Application.quitting += OnQuitting;
        }

        void OnDisable()
        {
            FrameLoop.EndOfFrame -= OnEndOfFrame;
            Application.quitting -= OnQuitting;
        }

        void OnEndOfFrame(double prepMs, double[] stageMs, double hudMs)
        {
            // Only the frame number is recorded; the timings are not used here.
            _loopFrame = Time.frameCount;
        }

        /// <summary>
        /// A pump not made through Create has no session, so it does nothing.
        /// </summary>
        void Update() => _session?.Tick();

        // When FrameLoop did not run in this render frame, the frame's
        // events are cleared here instead.
        void LateUpdate()
        {
            if (_loopFrame != Time.frameCount)
                GameEvents.ClearFrame();
        }

        void OnQuitting() => _session?.Seat.OnQuit(SeatStore.NowMs);
    }
}
