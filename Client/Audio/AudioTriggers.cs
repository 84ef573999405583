using System;
using System.Collections.Generic;
using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Client.Audio
{
    /// <summary>
    /// The feed-handler layer above the cue sink: turns sim broadcasts into cues, including
    /// those it cannot play off a single add/remove event - beam loops held while their
    /// endpoints change, and the two-half pairing for structure deaths. Pure logic over the
    /// cue sink and the audio world, so it is testable headlessly; the Unity component
    /// feeds it and stays a thin relay.
    /// </summary>
    public sealed class AudioTriggers
    {
        /// <summary>Range, in tiles, within which a pulse is matched to a non-harvester emitter.</summary>
        public const float RunnerMatchTiles = 2f;
        /// <summary>Range, in tiles, of the nearest-emitter search for a pulse that carries no enemy id.</summary>
        public const float SpiderMatchTiles = 4f;
        /// <summary>
        /// Seconds a half-paired structure death waits for its partner before the entry is
        /// recycled without a cue.
        /// </summary>
        public const float DeathJoinSeconds = 2f;
        /// <summary>Bound on pending death-pairing entries; the oldest is dropped beyond it.</summary>
        private const int MaxDeathEntries = 256;
        /// <summary>
        /// Emitters of an enemy roster that Perimeter.Sim.EnemyType does not hold: no type is
        /// one of them.
        /// </summary>
        private const int TypeProwler = -1, TypeSentinel = -1, TypeSwatter = -1, TypeHellborer = -1;

        private readonly ICueSink _sink;
        private readonly IAudioWorld _world;

        // Enemy emitters in the current view, built at most once per frame. BeginFrame
        // invalidates the cache.
        private readonly List<Mover> _movers = new List<Mover>(256);
        private bool _moversBuilt;

        /// <summary>
        /// Work-beam feeds: build, reclaim, lathe repair and unit repair. Each feed is a
        /// stream of triples whose first value is the working unit's id.
        /// </summary>
        public const int WorkBeamFeeds = 4;
        /// <summary>
        /// Indices into _workUnits, valid 0 to WorkBeamFeeds - 1.
        /// </summary>
        public const int BuildFeed = 0;
        public const int ReclaimFeed = 1;
        public const int RepairLatheFeed = 2;
        public const int RepairFeed = 3;

        /// <summary>
        /// Seconds the turret beam set survives without a fresh beam frame before it is dropped.
        /// </summary>
        private const float TurretBeamHoldSeconds = 0.5f;

        private readonly ILoopSink _loops;

        // Loop sink for held beam sounds: channel 0 carries turret beams, channel 1 work
        // beams. Each channel's full per-frame set commits as one loop update in EndFrame.
        private float _turretBeamAge;
        private const float WorkBeamStrength = 0.5f;

        /// <summary>
        /// Starts idle so the first reclaim of a match plays its cue.
        /// </summary>
        private bool _reclaimIdle = true;

        /// <summary>
        /// Last charge level per charging warden. An id is dropped when its charge ends, when
        /// the warden fires or when it leaves the view, so the next charge-up re-fires the cue.
        /// </summary>
        private readonly Dictionary<int, float> _wardenCharge = new Dictionary<int, float>();

        /// <summary>
        /// Wardens in the current view, maintained from the OnAdded/OnRemoved events so the
        /// charge scan never sweeps the whole view.
        /// </summary>
        private readonly HashSet<int> _wardens = new HashSet<int>();

        // Boss first-sight tracking: OnAdded parks boss ids in the unseen set; ScanBosses
        // graduates each through the world's sight test into the seen set, where it stays
        // until its removal event.
        private readonly HashSet<int> _bossesUnseen = new HashSet<int>();
        private readonly HashSet<int> _bossesSeen = new HashSet<int>();
        /// <summary>True while at least one boss this player has seen remains in the view.</summary>
        public bool BossSeen { get { return _bossesSeen.Count > 0; } }

        // ScanBosses/ScanWardens scratch - reused across frames so the passes allocate nothing.
        private readonly List<int> _bossScratch = new List<int>(4);
        private readonly List<int> _wardenScratch = new List<int>(16);

        // Death pairing (see TryPlayDeath): one entry per structure id with at least one half
        // buffered - the structure's removal event and its destroyed notice. Entries age per
        // frame against DeathJoinSeconds; insertion order lives in the parallel list and
        // entries are pooled.
        private sealed class DeathEntry
        {
            public bool HasNotice;
            public int NoticeType, NoticeX, NoticeY;
            public bool HasRemoval;
            public int Type, X, Y, Rot;
            public float Age;
            public bool Played;
        }

        private readonly Dictionary<int, DeathEntry> _deaths = new Dictionary<int, DeathEntry>();
        /// <summary>
        /// Invariant: every id in this list has an entry in _deaths, and the reverse also holds.
        /// DropDeath and Death keep the two in step.
        /// </summary>
        private readonly List<int> _deathOrder = new List<int>(64);
        private readonly Stack<DeathEntry> _deathPool = new Stack<DeathEntry>();

        /// <summary>
        /// The turret beam sources of the latest beam frame.
        /// </summary>
        private readonly List<BeamSource> _turretBeams = new List<BeamSource>(32);

        private readonly List<int>[] _workUnits = new List<int>[WorkBeamFeeds];

        /// <summary>
        /// The loop sink is optional; with null, EndFrame does nothing.
        /// </summary>
        public AudioTriggers(ICueSink sink, IAudioWorld world, ILoopSink loops = null)
        {
            _sink = sink;
            _world = world;
            _loops = loops;
            // Each feed list exists from construction, so OnWorkBeams and EndFrame never see a
            // null list.
            for (int i = 0; i < WorkBeamFeeds; i++) _workUnits[i] = new List<int>(16);
        }

        public void OnBeamFire(in NumberFeed feed)
        {
            // Each beam frame replaces the turret beam set; heavy lasers play a one-shot
            // fire cue instead of joining the loop.
            _turretBeams.Clear();
            _turretBeamAge = 0f;
            // Values are read in whole triples; a trailing partial triple is ignored. A count of 7
            // yields two triples, and the seventh value is never read.
            for (int i = 0; i + 2 < feed.Count; i += 3)
            {
                int id = (int)feed.Values[i];
                int type; float x, y;
                EntityKind kind;
                if (!_world.TryGet(id, out kind, out type, out x, out y)) continue;
                if (type == (int)StructureType.HeavyLaserTurret)
                {
                    _sink.Play(Cues.TurretHeavyLaserFire, x, y);
                    continue;
                }
                // The loop strength is the triple's third value; the second value is not used.
                _turretBeams.Add(new BeamSource { Id = id, Strength = (float)feed.Values[i + 2] });
            }
        }

        /// <summary>Replaces one work-beam feed's unit list with the ids of the given frame.</summary>
        public void OnWorkBeams(int feedIndex, in NumberFeed feed)
        {
            // feedIndex must be one of the four feed constants; any other value throws
            // IndexOutOfRangeException.
            List<int> list = _workUnits[feedIndex];
            list.Clear();
            for (int i = 0; i + 2 < feed.Count; i += 3) list.Add((int)feed.Values[i]);
        }

        /// <summary>Commits each frame's live beam sets as one loop update per channel.</summary>
        public void EndFrame()
        {
            // Without a loop sink the beam sets are still gathered but never committed.
            if (_loops == null) return;
            // Channel 0: turret beams, each at its source's current position.
            _loops.LoopClear(AudioLoops.TurretBeam);
            // Positions are re-read every frame so loops follow moving sources; a source no longer
            // in the view is skipped without disturbing the held set.
            for (int i = 0; i < _turretBeams.Count; i++)
            {
                float x, y; EntityKind kind; int type;
                if (_world.TryGet(_turretBeams[i].Id, out kind, out type, out x, out y))
                    _loops.LoopAdd(AudioLoops.TurretBeam, x, y, _turretBeams[i].Strength);
            }
            _loops.LoopCommit(AudioLoops.TurretBeam);
            // All four work feeds share channel 1 at one fixed strength. A unit listed in two
            // feeds adds two loop points.
            _loops.LoopClear(AudioLoops.WorkBeam);
            for (int f = 0; f < WorkBeamFeeds; f++)
            {
                List<int> list = _workUnits[f];
                for (int i = 0; i < list.Count; i++)
                {
                    float x, y; EntityKind kind; int type;
                    if (!_world.TryGet(list[i], out kind, out type, out x, out y))
                        continue;
                    // One fixed-strength channel: any construction, reclaim or repair is work.
                    _loops.LoopAdd(AudioLoops.WorkBeam, x, y, WorkBeamStrength);
                }
            }
            _loops.LoopCommit(AudioLoops.WorkBeam);
        }

        /// <summary>Match lifecycle: clears every map so stale ids do not survive into the
        /// next match; the reclaim edge returns to idle so the first reclaim re-announces.</summary>
        public void Reset()
        {
            _moversBuilt = false; _movers.Clear();
            _reclaimIdle = true;
            _wardenCharge.Clear();
            _wardens.Clear();
            _bossesUnseen.Clear();
            _bossesSeen.Clear();
            _turretBeams.Clear();
            for (int f = 0; f < WorkBeamFeeds; f++) _workUnits[f].Clear();
            // Entries go back to the pool before the map is cleared, so they are reused rather
            // than lost.
            foreach (DeathEntry d in _deaths.Values) _deathPool.Push(d);
            _deaths.Clear();
            _deathOrder.Clear();
        }

        /// <summary>Resets the per-frame mover cache, ages the turret beam set, and scavenges
        /// death entries whose partner never arrived.</summary>
        public void BeginFrame(float dt)
        {
            _moversBuilt = false;
            // A non-positive or NaN step still invalidates the mover cache but ages nothing. A NaN
            // added to Age would make the expiry test permanently false.
            if (dt <= 0f || float.IsNaN(dt)) return;
            _turretBeamAge += dt;
            // Beams persist across frames without new beam data until 0.5 s pass. After that
            // EndFrame commits an empty channel 0, silencing the loop.
            if (_turretBeamAge > TurretBeamHoldSeconds) _turretBeams.Clear();
            // Scan backwards so removals keep the remaining indices valid. An expired entry
            // is dropped without a cue.
            for (int i = _deathOrder.Count - 1; i >= 0; i--)
            {
                int id = _deathOrder[i];
                // Relies on the list/dictionary invariant; an id missing from _deaths would make
                // this indexer throw KeyNotFoundException.
                DeathEntry d = _deaths[id];
                d.Age += dt;
                if (d.Age > DeathJoinSeconds) DropDeath(i, id);
            }
        }

        public void OnAdded(in EntityEvent e)
        {
            if (e.Kind == EntityKind.Structure)
            {
                // A structure re-added under a pending id cancels the pairing, so halves from
                // before and after the re-add never combine. IndexOf scans at most 256 ids.
                int di = _deathOrder.IndexOf(e.Id);
                if (di >= 0) DropDeath(di, e.Id);
            }
            else if (e.Kind == EntityKind.Unit && e.Type == (int)UnitType.Warden)
            {
                _wardens.Add(e.Id);
            }
            else if (e.Kind == EntityKind.Enemy && TypeTables.IsBossEnemyType(e.Type))
            {
                _bossesUnseen.Add(e.Id);
            }
        }

        /// <summary>Graduates newly-visible bosses from the unseen set; run once per frame.</summary>
        public void ScanBosses()
        {
            if (_bossesUnseen.Count == 0) return;
            _bossScratch.Clear();
            // The set is copied first because graduating a boss removes it from _bossesUnseen, and
            // a HashSet cannot be changed while it is being enumerated.
            foreach (int id in _bossesUnseen) _bossScratch.Add(id);
            for (int i = 0; i < _bossScratch.Count; i++)
            {
                int id = _bossScratch[i];
                float x, y; EntityKind kind; int type;
                if (_world.TryGet(id, out kind, out type, out x, out y) && _world.Visible(x, y))
                {
                    _bossesUnseen.Remove(id);
                    _bossesSeen.Add(id);
                }
            }
        }

        /// <summary>
        /// Death cues from removal events: enemy deaths play only where the player can see,
        /// damaged operational units play their death cue, and structure removals feed the
        /// death pairing. Resync removals play nothing.
        /// </summary>
        public void OnRemoved(in EntityEvent e)
        {
            // Bookkeeping runs before the resync check, so even a resync removal forgets warden
            // and boss state. A re-added boss goes back to the unseen set and must pass the sight
            // test again.
            if (e.Kind == EntityKind.Unit) { _wardens.Remove(e.Id); _wardenCharge.Remove(e.Id); }
            else if (e.Kind == EntityKind.Enemy) { _bossesUnseen.Remove(e.Id); _bossesSeen.Remove(e.Id); }
            // A resync Remove is bookkeeping - the replayed Add re-publishes the entity.
            if (e.Resync) return;
            switch (e.Kind)
            {
                case EntityKind.Enemy:
                    // Visibility is tested at the removal event's position, not the view's.
                    if (!_world.Visible(e.X, e.Y)) return;
                    _sink.Play(TypeTables.IsBossEnemyType(e.Type) ? Cues.EnemyDeathLarge : Cues.EnemyDeathSmall, e.X, e.Y);
                    return;
                case EntityKind.Unit:
                    // The nuke commander plays its own blast; every other unit the plain death cue.
                    if (!e.Operational) return;
                    // Only damaged units play a death cue; a unit removed at full health (Hp equal
                    // to MaxHp) is silent, and a zero or negative MaxHp never plays.
                    if (e.MaxHp <= 0f || e.Hp >= e.MaxHp) return;
                    _sink.Play(e.Type == (int)UnitType.Commander ? Cues.NukeCommander : Cues.UnitDeath,
                        e.X, e.Y);
                    return;
                case EntityKind.Structure:
                    // Non-operational structures never enter the death pairing.
                    if (!e.Operational) return;
                    DeathEntry d = Death(e.Id);
                    d.HasRemoval = true;
                    d.Type = e.Type;
                    d.X = (int)e.X;
                    d.Y = (int)e.Y;
                    d.Rot = FootprintRot(e.Rot);
                    TryPlayDeath(e.Id, d);
                    return;
            }
        }

        /// <summary>
        /// Notice that a structure was destroyed - together with the structure's removal
        /// event, one of the two halves of the death cue's pair.
        /// </summary>
        public void OnStructureDestroyed(in StructureDestroyedMessageDestroyed n)
        {
            int id = (int)n.Id;
            DeathEntry d = Death(id);
            d.HasNotice = true;
            d.NoticeType = (int)n.Type;
            d.NoticeX = (int)n.X;
            d.NoticeY = (int)n.Y;
            TryPlayDeath(id, d);
        }

        /// <summary>Snaps a replicated float rotation to a cardinal; any non-integral value
        /// falls back to rotation 0.</summary>
        private static int FootprintRot(float rot)
        {
            int r = (int)rot;
            // Integral values keep their low two bits: 3.0 gives 3, 5.0 gives 1, and -1.0 gives 3
            // because the mask works on the two's-complement bits. 1.5 gives 0.
            return r == rot ? r & 3 : 0;
        }

        private DeathEntry Death(int id)
        {
            DeathEntry d;
            if (_deaths.TryGetValue(id, out d)) return d;
            // The order list is in insertion order, so index 0 is the oldest pending death. It is
            // dropped silently to stay within the 256-entry bound.
            if (_deathOrder.Count >= MaxDeathEntries) DropDeath(0, _deathOrder[0]);
            d = _deathPool.Count > 0 ? _deathPool.Pop() : new DeathEntry();
            // Only the flags and age are reset. The type and position fields of a pooled entry
            // keep old values, which is harmless because they are read only after HasNotice or
            // HasRemoval has been set again.
            d.HasNotice = false; d.HasRemoval = false; d.Played = false; d.Age = 0f;
            _deaths[id] = d;
            _deathOrder.Add(id);
            return d;
        }

        private void DropDeath(int orderIndex, int id)
        {
            _deathOrder.RemoveAt(orderIndex);
            DeathEntry d;
            if (_deaths.TryGetValue(id, out d))
            {
                _deaths.Remove(id);
                _deathPool.Push(d);
            }
        }

        /// <summary>
        /// Plays the footprint-center blast once both halves are present and matching in type
        /// and position, so a structure rebuilt in place cannot pair the old notice with the
        /// new removal. The headquarters plays a flat cue instead.
        /// </summary>
        private void TryPlayDeath(int id, DeathEntry d)
        {
            if (d.Played || !d.HasNotice || !d.HasRemoval) return;
            // Both halves are truncated to int before this test, so a removal at x 12.9 and a
            // notice at 12.0 both compare as 12. On a mismatch the entry keeps waiting, and a
            // later half of either kind overwrites its own fields and can still pair inside the
            // join window.
            if (d.NoticeType != d.Type || d.NoticeX != d.X || d.NoticeY != d.Y) return;
            d.Played = true;
            // The entry is not recycled here. It stays marked Played until it ages out or its id
            // is re-added, so a repeated half inside the window plays nothing more.
            d.HasRemoval = false;
            if (d.Type == (int)StructureType.HQ) _sink.PlayFlat(Cues.NukeHq); // command center: the strobe, not the grunt
            else
            {
                float cx, cy;
                TypeTables.FootprintCenterCell(d.Type, d.X, d.Y, d.Rot, out cx, out cy);
                // The half-cell offset turns a cell index into the cell's center: cell (10, 4)
                // plays at (10.5, 4.5).
                _sink.Play(Cues.StructureDeath, cx + 0.5f, cy + 0.5f);
            }
        }

        /// <summary>
        /// Per-frame charge-state scan over the current view's wardens; run once per frame.
        /// A warden plays its charge cue on its first charged frame - one cue per charge-up.
        /// </summary>
        public void ScanWardens()
        {
            if (_wardens.Count == 0) return;
            _wardenScratch.Clear();
            foreach (int id in _wardens) _wardenScratch.Add(id);
            for (int i = 0; i < _wardenScratch.Count; i++)
            {
                int id = _wardenScratch[i];
                float charge; int upgrade;
                if (!_world.TryGetCharge(id, out charge, out upgrade)) continue;
                // A warden without an upgrade level counts as uncharged.
                float now = upgrade > 0 ? charge : 0f;
                float was;
                if (!_wardenCharge.TryGetValue(id, out was)) was = 0f;
                float x, y; EntityKind kind; int type;
                // The cue fires on the rising edge only, when this frame is charged and the
                // previous one was not. If the position lookup fails, the charge is still stored
                // below, so this charge-up plays no cue later.
                if (now > 0f && was <= 0f && _world.TryGet(id, out kind, out type, out x, out y))
                    _sink.Play(Cues.UnitWardenCharge, x, y);
                if (now > 0f) _wardenCharge[id] = now;
                else _wardenCharge.Remove(id);
            }
        }

        public void OnCommandResult(in CommandResultMessage m)
        {
            _sink.PlayFlat(m.Ok ? Cues.BuildPlace : Cues.UiReject);
        }

        /// <summary>
        /// A placed ping plays a flat confirmation tap.
        /// </summary>
        public void OnPingPlaced(in PingPlacedMessage m)
        {
            _sink.PlayFlat(Cues.UiClick);
        }

        /// <summary>
        /// One flat cue per wave announcement message that actually carries announcements.
        /// </summary>
        public void OnWaveAnnounce(in WaveAnnounceMessage m)
        {
            // A null or empty announcement list plays no cue.
            if (m.Announcements != null && m.Announcements.Count > 0) _sink.PlayFlat(Cues.WaveAnnounce);
        }

        /// <summary>Reclaim-feed edge: the first live reclaim after an idle spell plays the
        /// reclaim-start cue.</summary>
        public void OnReclaimBeams(in NumberFeed feed)
        {
            int count = 0;
            for (int i = 0; i + 2 < feed.Count; i += 3)
            {
                EntityKind kind; int type; float x, y;
                // A triple counts only when its second value resolves to an entity in the view;
                // the first value is not consulted here.
                if (_world.TryGet((int)feed.Values[i + 1], out kind, out type, out x, out y)) count++;
            }
            // Edge example: reclaim counts of 2, 3, 0 and 1 over four frames play the cue on the
            // first and fourth frames only.
            if (count > 0 && _reclaimIdle) _sink.PlayFlat(Cues.ReclaimStart);
            _reclaimIdle = count == 0;
        }

        public void OnTurretShot(in TurretShotEventMessage s)
        {
            float x, y;
            EntityKind kind; int type;
            bool found = _world.TryGet((int)s.Turret, out kind, out type, out x, out y);
            if (!found) TargetOr((int)s.Target, (float)s.X, (float)s.Y, out x, out y); // unknown turret: play at the target, else the event's position
            // The type is meaningful only when the turret was found; otherwise the light fire cue
            // plays.
            _sink.Play(found && type == (int)StructureType.AutocannonBattery ? Cues.TurretAutocannonFire : Cues.TurretLightFire, x, y);
        }

        public void OnAutocannonShot(in AutocannonShotEventMessage s)
        {
            float x, y;
            EntityKind kind; int type;
            if (!_world.TryGet((int)s.Tower, out kind, out type, out x, out y)) TargetOr((int)s.Target, (float)s.X, (float)s.Y, out x, out y); // unknown tower: play at the target, else the event's position
            // Autocannon tower shots always play the light fire cue.
            _sink.Play(Cues.TurretLightFire, x, y);
        }

        public void OnRailgunShot(in RailgunShotEventMessage s)
        {
            float x, y;
            EntityKind kind; int type;
            if (!_world.TryGet((int)s.Railgun, out kind, out type, out x, out y)) { x = (float)s.ToX; y = (float)s.ToY; } // unknown railgun: play at the bolt's endpoint
            _sink.Play(Cues.TurretRailgunFire, x, y);
        }

        public void OnOverchargeShot(in OverchargeShotEventMessage s)
        {
            _sink.Play(Cues.TurretOverchargeFire, (float)s.X, (float)s.Y);
        }

        public void OnShieldHit(in ShieldHitEventMessage h)
        {
            _sink.Play(Cues.ShieldHit, (float)h.X, (float)h.Y);
        }

        public void OnShieldCollapse(in ShieldCollapseEventMessage c)
        {
            _sink.Play(Cues.ShieldCollapse, (float)c.X, (float)c.Y);
        }

        /// <summary>A runner's pulse impact plays only where the player can see.</summary>
        public void OnRunnerPulseImpact(in RunnerPulseImpactEventMessage p)
        {
            if (_world.Visible((float)p.X, (float)p.Y)) _sink.Play(Cues.EnemyPulseImpact, (float)p.X, (float)p.Y);
        }

        public void OnMeteorAnnounce(in MeteorAnnounceMessage m)
        {
            _sink.PlayFlat(Cues.MeteorAnnounce);
        }

        public void OnMeteorImpact(in MeteorImpactMessage m)
        {
            _sink.Play(Cues.MeteorImpact, (float)m.X, (float)m.Y);
        }

        // Launch cues play at the launcher position carried by the event, or at the
        // launcher's position in the view when only its id is carried.
        public void OnMissileTowerShot(in MissileTowerShotEventMessage s)
        {
            _sink.Play(Cues.TurretMissileFire, (float)s.FromX, (float)s.FromY);
        }

        public void OnMortarShot(in MortarShotEventMessage s)
        {
            float x, y;
            EntityKind kind; int type;
            // A mortar missing from the view plays nothing, with no fallback position.
            if (_world.TryGet((int)s.Mortar, out kind, out type, out x, out y))
                _sink.Play(Cues.TurretMortarFire, x, y);
        }

        public void OnMortarImpact(in MortarImpactEventMessage m)
        {
            _sink.Play(Cues.MortarImpact, (float)m.X, (float)m.Y);
        }

        public void OnInterceptorLaunch(in InterceptorLaunchMessage m)
        {
            float x, y;
            EntityKind kind; int type;
            if (_world.TryGet((int)m.Battery, out kind, out type, out x, out y))
                _sink.Play(Cues.TurretMissileFire, x, y);
        }

        public void OnStrategicLaunch(in StrategicLaunchEventMessage m)
        {
            _sink.Play(Cues.TurretMissileFire, (float)m.FromX, (float)m.FromY);
        }

        public void OnStrategicImpact(in StrategicImpactEventMessage m)
        {
            // A strategic impact from the nuke launcher type plays the nuke commander blast.
            bool vaporizer = (int)m.LauncherType == (int)StructureType.NuclearMissileLauncher;
            _sink.Play(vaporizer ? Cues.NukeCommander : Cues.MissileImpact, (float)m.X, (float)m.Y);
        }

        // Death blast at the structure's cell center.
        public void OnStructureDeathBlast(in StructureDeathBlastEventMessage m)
        {
            // Cell (3, 7) plays at (3.5, 7.5).
            _sink.Play(Cues.StructureDeath, (float)m.X + 0.5f, (float)m.Y + 0.5f);
        }

        public void OnUnitShot(in UnitShotEventMessage s)
        {
            int id = (int)s.Unit;
            float x, y;
            int type;
            EntityKind kind;
            if (!_world.TryGet(id, out kind, out type, out x, out y))
                return;
            if (type == (int)UnitType.Warden) _wardenCharge.Remove(id); // the burst ends the charge: next first charged frame re-cues
            int cue;
            if (type == (int)UnitType.EngineerT1) cue = Cues.TurretLightFire;
            else if (type == (int)UnitType.Dragoon) cue = Cues.UnitDragoonFire;
            else if (type == (int)UnitType.Lancer) cue = Cues.TurretMissileFire;
            else if (type == (int)UnitType.Warden) cue = Cues.UnitWardenFire;
            else cue = Cues.UnitFire;
            _sink.Play(cue, x, y);
        }
        private void TargetOr(int target, float fallbackX, float fallbackY, out float x, out float y)
        {
            EntityKind kind; int type;
            if (!_world.TryGet(target, out kind, out type, out x, out y)) { x = fallbackX; y = fallbackY; }
        }
        public void OnSpitterShell(in SpitterShellEventMessage s)
        {
            _sink.Play(Cues.EnemySpitterFire, (float)s.FromX, (float)s.FromY);
        }

        public void OnStingerMissile(in StingerMissileEventMessage s)
        {
            _sink.Play(Cues.EnemyStingerLaunch, (float)s.FromX, (float)s.FromY);
        }

        public void OnLancerMissile(in LancerMissileEventMessage s)
        {
            _sink.Play(Cues.EnemyLancerLaunch, (float)s.FromX, (float)s.FromY);
        }

        public void OnAircraftShot(in AircraftShotMessageShot s)
        {
            // Only the "gun" shot has a cue.
            if (s.Kind == "gun") _sink.Play(Cues.EnemyBruteGatling, (float)s.FromX, (float)s.FromY);
        }

        /// <summary>An enemy's charge-up, played at its position in the view. An id the view
        /// no longer holds plays nothing.</summary>
        public void OnCharge(int enemyId)
        {
            float x, y;
            EntityKind kind;
            int type;
            if (_world.TryGet(enemyId, out kind, out type, out x, out y)) _sink.Play(Cues.SpiderCharge, x, y);
        }

        /// <summary>A spider beam shot, played at the firing enemy's position in the view.
        /// An id the view no longer holds plays nothing.</summary>
        public void OnSpiderBeam(in SpiderExperimentalBeamEventMessage b)
        {
            float x, y;
            EntityKind kind;
            int type;
            if (_world.TryGet((int)b.EnemyId, out kind, out type, out x, out y)) _sink.Play(Cues.SpiderBeam, x, y);
        }

        public void OnRunnerPulse(in RunnerPulseEventMessage e)
        {
            float x = (float)e.FromX, y = (float)e.FromY;
            if (!_sink.InRange(x, y)) return;
            // Squared radius, 16, so distances compare without a square root. It is also the
            // starting best distance, so nothing at or beyond 4 tiles can match.
            const float match = SpiderMatchTiles * SpiderMatchTiles;
            int mount = e.HasMount ? (int)e.Mount : -1;
            if (e.HasEnemyId)
            {
                float ex, ey;
                EntityKind kind;
                int type;
                bool found = _world.TryGet((int)e.EnemyId, out kind, out type, out ex, out ey);
                // The carried type wins over the view's type, but an enemy missing from the view
                // still plays nothing.
                int enemyType = e.HasEnemyType ? (int)e.EnemyType : (found ? type : -1);
                if (enemyType < 0 || !found) return;
                // The cue plays at the pulse origin, not at the enemy's own position.
                _sink.Play(ShotCue(WeaponVisual(enemyType, mount)), x, y);
                return;
            }
            // No enemy id: the nearest matching emitter in the view wins.
            BuildMovers();
            // Mounted pulses match colossi only.
            if (mount >= 0)
            {
                int best = -1; float bestD = match;
                for (int i = 0; i < _movers.Count; i++)
                {
                    Mover m = _movers[i];
                    // Accepts the exact colossus type or any type in the colossus family.
                    if (m.Type != (int)EnemyType.ColossusPyre
                        && !TypeTables.IsColossusType(m.Type)) continue;
                    float ddx = m.X - x, ddy = m.Y - y;
                    float d = ddx * ddx + ddy * ddy;
                    // Keeps the winning mover's type, not its index; that type feeds WeaponVisual
                    // below.
                    if (d < bestD) { bestD = d; best = m.Type; }
                }
                if (best < 0) return;
                _sink.Play(ShotCue(WeaponVisual(best, mount)), x, y);
                return;
            }
            int bestType = -1;
            float bestDist = match;
            for (int i = 0; i < _movers.Count; i++)
            {
                Mover m = _movers[i];
                if (m.Type != (int)EnemyType.Runner && m.Type != (int)EnemyType.Brute
                    && m.Type != (int)EnemyType.SpiderExperimental
                    && m.Type != TypeProwler
                    && m.Type != TypeSentinel) continue;
                float dx = m.X - x, dy = m.Y - y;
                // Harvesters may match anywhere inside the 4-tile radius; every other emitter must
                // also lie within 2 tiles (4 is RunnerMatchTiles squared). A harvester 3 tiles
                // away (distance squared 9) can win, but a runner at that distance cannot.
                if (m.Type != (int)EnemyType.SpiderExperimental && dx * dx + dy * dy > RunnerMatchTiles * RunnerMatchTiles) continue;
                if (dx * dx + dy * dy >= bestDist) continue; // strict < keeps the earliest emitter on ties
                bestDist = dx * dx + dy * dy;
                bestType = m.Type;
            }
            if (bestType < 0) return;
            int cue;
            switch (bestType)
            {
                case (int)EnemyType.SpiderExperimental: cue = Cues.EnemySpiderHardpoint; break;
                case (int)EnemyType.Brute: cue = Cues.EnemyBruteGatling; break;
                // Runners, prowlers and sentinels all fall through to the runner pulse cue.
                default: cue = Cues.EnemyRunnerPulse; break;
            }
            _sink.Play(cue, x, y);
        }

        private void BuildMovers()
        {
            // Built at most once per frame, so positions are a snapshot taken at the first pulse
            // of that frame.
            if (_moversBuilt) return;
            _moversBuilt = true;
            _movers.Clear();
            int count = _world.Count;
            for (int i = 0; i < count; i++)
            {
                int id; EntityKind kind; int type; float x, y;
                _world.At(i, out id, out kind, out type, out x, out y);
                if (kind != EntityKind.Enemy) continue;
                _movers.Add(new Mover { Id = id, Type = type, X = x, Y = y });
            }
        }

        /// <summary>
        /// Maps an enemy type and optional mount (negative for none) to the weapon whose shot
        /// cue it plays.
        /// </summary>
        public static Weapon WeaponVisual(int type, int mount)
        {
            // Combat-type checks use t, while the swatter and sentinel checks compare the raw
            // type.
            int t = (int)TypeTables.EnemyCombatType(type);
            if (mount >= 0)
            {
                if (t == (int)EnemyType.ColossusPyre) return Weapon.Gun;
                // Hellborer mounts 0 and 1 fire lasers; mount 2 and above fire the gun.
                if (t == TypeHellborer && mount >= 2) return Weapon.Gun;
                return type == TypeSwatter ? Weapon.MediumLaser : Weapon.LightLaser;
            }
            if (t == (int)EnemyType.Brute || type == TypeSentinel) return Weapon.Gun;
            if (t == (int)EnemyType.SpiderExperimental) return Weapon.HeavyLaser;
            if (type == TypeSwatter) return Weapon.MediumLaser;
            return Weapon.LightLaser;
        }

        public static int ShotCue(Weapon weapon)
        {
            switch (weapon)
            {
                case Weapon.HeavyLaser: return Cues.EnemySpiderHardpoint;
                case Weapon.Gun: return Cues.EnemyBruteGatling;
                default: return Cues.EnemyRunnerPulse;
            }
        }



        /// <summary>
        /// Projectile impacts: the heavy shells slam with the spitter impact, the missile,
        /// rocket and bomb kinds play the missile impact.
        /// </summary>
        public void OnProjectileImpact(in ProjectileImpact p)
        {
            switch (p.Kind)
            {
                case ProjectileImpactKind.SpitterShell:
                case ProjectileImpactKind.HowitzerShell:
                    _sink.Play(Cues.EnemySpitterImpact, p.X, p.Y);
                    return;
                case ProjectileImpactKind.StingerMissile:
                case ProjectileImpactKind.LancerMissile:
                case ProjectileImpactKind.MissileTowerRocket:
                case ProjectileImpactKind.RangerRocket:
                case ProjectileImpactKind.AircraftBomb:
                    _sink.Play(Cues.MissileImpact, p.X, p.Y);
                    return;
            }
        }

        public enum Weapon { LightLaser, MediumLaser, HeavyLaser, Gun }

        /// <summary>One turret beam source and its loop strength.</summary>
        private struct BeamSource
        {
            public int Id;
            public float Strength;
        }

        /// <summary>
        /// One enemy emitter in the current view.
        /// </summary>
        private struct Mover { public int Id, Type; public float X, Y; }
    }
}
