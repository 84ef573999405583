using System;
using Colyseus.Schema;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client
{
    // Binds the Colyseus schema decoder to the entity mirror.
    public sealed class SchemaMirror
    {
        private readonly EntityMirror _mirror;
        private EntityRow _row;

        // Roster changes: a member joining or leaving, or a member's colour changing.
        public event Action MembersChanged;

        public SchemaMirror(EntityMirror mirror) { _mirror = mirror; }

        public EntityMirror Mirror { get { return _mirror; } }

        public void Bind(Decoder<GameState> decoder)
        {
            StateCallbackStrategy<GameState> callbacks = Callbacks.Get(decoder);

            callbacks.OnAdd(s => s.entities, (string key, EntityState e) =>
            {
                Fill(ref _row, e);
                _mirror.Add(in _row, e, Clock.NowMs);
            }, true);
            callbacks.OnRemove(s => s.entities, (string key, EntityState e) =>
            {
                _mirror.Remove((int)e.id);
            });

            callbacks.OnAdd(s => s.members, (string key, MemberState m) =>
            {
                MembersChanged?.Invoke();
                // The trailing true fires once for the current colour as well, so one join raises
                // MembersChanged twice.
                callbacks.Listen(m, x => x.colorIndex, (double v, double p) => MembersChanged?.Invoke(), true);
            }, true);
            callbacks.OnRemove(s => s.members, (string key, MemberState m) => MembersChanged?.Invoke());
        }

        // Once per frame. Every live decoded entity refreshes its row in place, unconditionally.
        public void Update(double nowMs, double lastPatchMs)
        {
            // The renderer samples this far behind the wall clock.
            double frameNowMs = nowMs - EntityMirror.InterpolationDelayMs;
            EntityTable items = World.Entities;
            for (int i = 0; i < items.Count; i++)
            {
                EntityState e = items.Items[i].Raw;
                // Rows with no decoded state are left untouched.
                if (e == null) continue;
                Fill(ref _row, e);
                // i is the slot in World.Entities that Raw was read from.
                _mirror.Apply(i, in _row, lastPatchMs);
            }
            _mirror.FinishFrame(frameNowMs);
        }

        // The wire schema is doubles; the mirror and its components are float.
        public static void Fill(ref EntityRow row, EntityState e)
        {
            // Every field is written, so the shared _row carries nothing over from the previous
            // entity. Integer fields truncate toward zero.
            row.Id = (int)e.id;
            row.Type = (int)e.type;
            row.Owner = e.owner;
            row.X = (float)e.x;
            row.Y = (float)e.y;
            row.Rot = (float)e.rot;
            row.BaseRot = (float)e.baseRot;
            row.Hp = (float)e.hp;
            row.State = (int)e.state;
            row.Powered = e.powered;
            row.Charge = (float)e.charge;
            row.WeaponTarget = (int)e.weaponTarget;
            row.Amount = (float)e.amount;
            row.Mark = (float)e.mark;
        }
    }
}
