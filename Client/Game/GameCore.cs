using Perimeter.Client.Input;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// The game assembly's composition root. GameFrameSystem calls Initialize()/Frame() at
    /// frame order 50.
    ///
    /// Message sink note: GameController only stores the sink reference, so GameCore holds a
    /// stable forwarding sink whose Target is swapped through Attach.
    /// </summary>
    public static class GameCore
    {
        /// <summary>
        /// Stable sink identity handed to GameController. SendPacked with no target drops
        /// silently and warns once.
        /// </summary>
        static readonly ForwardingSink Sink = new ForwardingSink();

        /// <summary>
        /// Queued command results; Frame hands each one to the controller.
        /// </summary>
        public static GameEventQueue<CommandResultMessage> CommandResults;

        public static GameController Controller { get; private set; }
        public static GameUiState State => Controller?.State;
        public static GameCommands Commands => Controller?.Commands;

        /// <summary>
        /// Points the stable sink at the given target.
        /// </summary>
        public static void Attach(IMessageSink sink)
        {
            // Only the forwarding target changes; GameController keeps the same sink object, so
            // sends after this call reach the new target without rebuilding the controller.
            Sink.Target = sink;
        }

        /// <summary>
        /// Builds the controller once, over the stable sink.
        /// </summary>
        /// <returns>The (existing) controller instance.</returns>
        public static GameController Initialize(IEntityLookup lookup = null)
        {
            // Idempotent: after the first call the lookup argument is ignored and the existing
            // controller is returned.
            if (Controller == null)
            {
                Controller = new GameController(Sink, lookup ?? new WorldEntityLookup());
            }

            return Controller;
        }

        /// <summary>
        /// Teardown: drops the controller and detaches the sink.
        /// </summary>
        public static void Shutdown()
        {
            // CommandResults is left as it is here; only ResetForPlay clears it.
            Controller = null;
            Sink.Target = null;
        }

        /// <summary>
        /// The GameFrameSystem frame step. GameController holds no reference to World or
        /// Sessions (host concerns), so this reads the per-frame event queues here and hands
        /// GameController the primitives it needs: SessionId to SetLocalPlayerId,
        /// EntityRemoved ids to OnEntityRemoved, pumped CommandResults to
        /// HandleCommandResult.
        /// </summary>
        public static void Frame(float dt)
        {
            // Read once into a local so the whole frame works on one controller even if Shutdown
            // runs from a callback.
            var controller = Controller;
            if (controller == null)
            {
                return;
            }

            // Track the local session id each frame.
            controller.SetLocalPlayerId(World.SessionId);

            // Let the controller drop state that refers to entities removed this frame.
            var removed = WorldEvents.EntityRemoved;
            for (int i = 0; i < removed.Count; i++)
            {
                controller.OnEntityRemoved(removed[i].Id);
            }

            // Hand every pumped command result to the controller.
            var results = CommandResults;
            if (results != null)
            {
                for (int i = 0; i < results.Count; i++)
                {
                    controller.HandleCommandResult(results[i]);
                }
            }

            // Unconsumed hotkeys go to the controller; a handled one is consumed.
            var hotkeys = InputEvents.Hotkeys;
            for (int i = 0; i < hotkeys.Count; i++)
            {
                // By ref, so setting Consumed writes into the queued event and later readers of
                // the same queue see it.
                ref var ev = ref hotkeys[i];
                if (ev.Consumed)
                {
                    continue;
                }

                if (controller.HandleHotkey(ev))
                {
                    ev.Consumed = true;
                }
            }

            // Ping gesture: Alt+left-down starts a ping at the picked ground cell; the
            // matching release ends it, a cancel aborts it.
            var pointerEvents = InputEvents.WorldPointer;
            // Reused across events; PickCell fills it only when it returns true.
            Vector2Int cell = default;
            for (int i = 0; i < pointerEvents.Count; i++)
            {
                ref var ev = ref pointerEvents[i];
                if (ev.Consumed || ev.Button != PointerButton.Left)
                {
                    continue;
                }

                if (ev.Phase == WorldPointerPhase.Down && ev.Alt)
                {
                    var rig = CameraRig.Active;
                    if (rig != null && Perimeter.Client.Input.GroundPicker.PickCell(rig, ev.Screen, out cell))
                    {
                        controller.BeginPing(cell.x, cell.y, ev.Screen.x, ev.Screen.y, false);
                    }

                    // Consumed even when no camera rig exists or the pick misses, so an
                    // Alt+left-down never falls through to other pointer handlers.
                    ev.Consumed = true;
                }
                else if (ev.Phase == WorldPointerPhase.Up && controller.State.Ping.Active)
                {
                    controller.EndPing(false);
                    ev.Consumed = true;
                }
                else if (ev.Phase == WorldPointerPhase.Cancel && controller.State.Ping.Active)
                {
                    controller.EndPing(true);
                    ev.Consumed = true;
                }
            }

            // Belt-and-braces for a gesture left armed by a missed event: off-game release
            // or lost focus means the mouse-up may never reach the pointer context, and the
            // wheel would otherwise stay up forever.
            if (controller.State.Ping.Active)
            {
                var pointer = PerimeterInput.Pointer;
                // Unfocused and no pointer that assumes focus: the release may never arrive, so
                // the gesture is cancelled and nothing is sent.
                if (!Application.isFocused && (pointer == null || !pointer.AssumeFocus))
                {
                    controller.EndPing(true);
                }
                else if (pointer != null)
                {
                    // Button already up without a matching Up event: end normally, so the ping may
                    // still be sent.
                    if (!pointer.IsHeld(PointerButton.Left))
                    {
                        controller.EndPing(false);
                    }
                    else
                    {
                        // Refreshed every frame, even without pointer motion, so a still hold can
                        // pass the hold-time threshold and open the wheel.
                        controller.RefreshPing(pointer.Position.x, pointer.Position.y);
                    }
                }
            }
        }

        /// <summary>
        /// Play-mode restart: clears the controller, the result queue and the sink target.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay()
        {
            // SubsystemRegistration runs at play-mode start before any scene loads, so statics
            // left from a previous play session do not carry over when domain reload is off.
            Controller = null;
            CommandResults = null;
            Sink.Target = null;
        }

        /// <summary>
        /// Stable IMessageSink for GameController. Target is the session sink; SendPacked with
        /// no target drops silently after a single warning.
        /// </summary>
        sealed class ForwardingSink : IMessageSink
        {
            public IMessageSink Target;
            bool _warned;

            public void SendPacked(string type, byte[] payload, int length)
            {
                if (Target != null)
                {
                    Target.SendPacked(type, payload, length);
                    return;
                }

                // _warned never resets and Sink is a single static instance, so this warns at most
                // once per process, even across ResetForPlay.
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning($"[game] no message sink attached; dropped {type} and later sends");
                }
            }
        }
    }
}
