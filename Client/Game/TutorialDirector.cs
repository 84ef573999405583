namespace Perimeter.Client.Game
{
    using System;
    using Perimeter.Client.Input;
    using Perimeter.Client.Packed;
    using Perimeter.Protocol;
    using UnityEngine;

    /// Owns tutorial focus and ack pressure in game. The feed and overlay stay below;
    /// this lives upstairs with the other systems that know cameras and build flows.
    public sealed class TutorialDirector : IFrameSystem
    {
        public const float FocusViewHeight = 44f;
        public const float FlySeconds = 1.1f;

        /// <summary>
        /// -1 means no step seen yet. The first active frame whose StepVersion differs flies the
        /// camera.
        /// </summary>
        int _stepVersion = -1;

        /// Bridge injects this: the tutorial shares one game bundle with the rest of the
        /// campaign, so start alone is not proof you are in this room.
        public static System.Func<bool> InGame = () => true;

        public int Order { get { return 52; } }
        public string Stage { get { return "game"; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Batchmode tutorial runs must not fight the shot driver for the camera.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-bench") >= 0) return;
            FrameSystems.Register(new TutorialDirector());
        }

        public void Init()
        {
            _stepVersion = -1;
        }

        public void Frame(float dt)
        {
            // Poll runs before the checks below because Active and View are read after it.
            TutorialFeed.Poll();
            TutorialView view = TutorialFeed.View;
            if (!TutorialFeed.Active || view == null || view.Complete) return;
            if (!InGame()) return;

            // The camera flies only when the step changes, so the player's own camera moves are
            // not overridden every frame.
            if (TutorialFeed.StepVersion != _stepVersion)
            {
                _stepVersion = TutorialFeed.StepVersion;
                ShowFocus();
            }

            // Direct gestures report here too: the tracker stays table-lookup pure.
            CameraControls cam = PerimeterInput.Camera;
            if (cam != null)
            {
                // These fire on every gesture frame. Ack sends only while TutorialFeed.NeedsAck
                // holds.
                if (cam.PannedThisFrame) Ack("pan");
                if (cam.ZoomedThisFrame) Ack("zoom");
                if (cam.RotatedThisFrame) Ack("rotate");
            }

            GameUiState state = GameCore.State;
            if (state != null && state.PowerOverlayVisible) Ack("powerOverlay");

            GameEventQueue<PingPlacedMessage> pings = GameEvents.PingsPlaced;
            // With no session id, no ping counts as the local player's, so no ping acks are sent.
            string local = World.SessionId ?? "";
            for (int i = 0; i < pings.Count; i++)
            {
                ref PingPlacedMessage ping = ref pings[i];
                if (local != "" && ping.PlayerId == local) Ack("ping");
            }
        }

        public void Shutdown()
        {
            _stepVersion = -1;
            TutorialFeed.Reset();
        }

        /// `true` tells the caller the ack went out; an ack that is not needed or was
        /// already sent returns `false`.
        public static bool Ack(string ackEvent)
        {
            GameCommands cmd = GameCore.Commands;
            // With no commands object nothing is marked sent, so the ack stays pending for a later
            // frame.
            if (cmd == null || !TutorialFeed.NeedsAck(ackEvent)) return false;
            TutorialFeed.MarkSent(ackEvent);
            cmd.TutorialAck(ackEvent);
            return true;
        }

        /// <summary>
        /// Frame records the step version before calling this, so if there is no focus or no active
        /// rig the fly is skipped for the rest of that step.
        /// </summary>
        public static bool ShowFocus()
        {
            TutorialView view = TutorialFeed.View;
            CameraRig rig = CameraRig.Active;
            if (view == null || !view.HasFocus || rig == null) return false;

            // The +0.5 aims at the cell centre. Focus (10,4) flies to (10.5,4.5) at height 44 over
            // 1.1 s.
            rig.FlyTo((float)view.FocusX + 0.5f, (float)view.FocusY + 0.5f, FocusViewHeight, FlySeconds);
            return true;
        }

    }
}
