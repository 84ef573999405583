using System.Collections.Generic;
using Perimeter.Protocol;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// Lays a blast and a scorch where each meteor strikes.
    /// </summary>
    /// <remarks>
    /// <see cref="GameEvents.MeteorImpacts"/> carries exactly where each impact was, and
    /// <c>gameState.meteorFields</c> carries every one still burning, which is what a client that
    /// joined mid-fall has to work from. Both are marked through one set of ids, so announcing an impact
    /// never leaves the same ground under a second scorch.
    /// </remarks>
    public sealed class MeteorScorch
    {
        const float PollSeconds = 2f;

        readonly HashSet<int> marked = new HashSet<int>();
        float poll;

        public void Clear()
        {
            marked.Clear();
            poll = 0f;
        }

        public void Update(EffectsContext fx, float dt)
        {
            GameEventQueue<MeteorImpactMessage> messages = GameEvents.MeteorImpacts;
            for (int i = 0; i < messages.Count; i++)
            {
                ref MeteorImpactMessage impact = ref messages[i];
                // The blast fires only for an impact whose id is not yet marked, so an id already
                // scorched by the poll gets no second blast.
                if (!marked.Contains((int)impact.MeteorId))
                {
                    Blasts.Fire(fx, BlastKind.MeteorImpact,
                        CoreBridge.AboveGround((float)impact.X + 0.5f, (float)impact.Y + 0.5f, 0.05f), 1f);
                }
                // This runs even when the blast was skipped. Marking the id here stops the field
                // poll below from scorching the same ground again.
                Mark(fx, (int)impact.MeteorId, (int)impact.X, (int)impact.Y);
            }

            // The field state is re-read every PollSeconds. Since poll starts at zero, the first
            // call and the first call after Clear read it at once.
            poll -= dt;
            if (poll > 0f) return;
            poll = PollSeconds;

            GameState state = GameSession.Current?.State;
            if (state?.meteorFields == null) return;
            foreach (System.Collections.DictionaryEntry entry in state.meteorFields.items)
            {
                MeteorFieldState field = entry.Value as MeteorFieldState;
                // Field keys are parsed with the invariant culture. An entry whose key is not an
                // integer, or whose value is not a MeteorFieldState, is skipped.
                if (field != null && int.TryParse(entry.Key as string,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int id))
                {
                    Mark(fx, id, (int)field.x, (int)field.y);
                }
            }
        }

        void Mark(EffectsContext fx, int id, int x, int y)
        {
            if (!marked.Add(id)) return;
            // The half-tile offset centres the scorch on the struck cell.
            fx.MarkPools.Scorch(x + 0.5f, y + 0.5f, DeathPaths.MeteorScorchRadius);
        }
    }
}
