/*
 * Registers as the "inspector" HUD panel. Each tick it compares the store's selection and local
 * versions, plus the resources version when the body reads it, with the last ones seen, and runs
 * Bind only when one has moved. Bind picks a body by resolved name and subject key and remounts it
 * when either changes. It then refreshes title, stats, chips, portrait, alert, settings, unit bar
 * and command card in one pass. Between rebuilds, Tick keeps the unit bar and card current and
 * drives the frame's per-frame leaves.
 */
using System;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>The merged Selector panel: one live view from the store's slots, one body per subject family, and the
    /// command card that follows the same selection.</summary>
    public sealed class InspectorPanel : IHudPanel
    {
        /// <summary>
        /// The sort order passed to HudPanels.Register next to the factory.
        /// </summary>
        public const int PanelOrder = 400;

        /// <summary>
        /// Runs at Unity's SubsystemRegistration stage, before any scene loads, so the factory is
        /// registered before panels are built.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            HudPanels.Register("inspector", PanelOrder, () => new InspectorPanel());
        }

        public InspectorUnitSource Units { get; } = new InspectorUnitSource();
        /// <summary>
        /// When false, Tick does not poll units or pass hotkeys to the card.
        /// </summary>
        public bool PollGame = true;

        HudContext context;
        public InspectorFrame Frame { get; private set; }
        public InspectorSettings Settings { get; private set; } // This panel's drawing switches.
        public UnitCommandBar UnitBar { get; private set; }
        public CommandCard Card { get; private set; }
        public InspectorBody Body { get; private set; }

        readonly InspectorView view = new InspectorView();
        readonly InspectorFacts facts = new InspectorFacts();
        /// <summary>
        /// InspectorHead.ChipsFor writes at most three chips, Mass, Power and Integrity, so three
        /// slots are enough.
        /// </summary>
        readonly ChipSpec[] chips = new ChipSpec[3];
        readonly InspectorFacts shellFacts = new InspectorFacts();
        string bodyName;
        /// <summary>
        /// int.MinValue means no body is mounted.
        /// </summary>
        int bodyKey = int.MinValue;
        bool shown;
        /// <summary>
        /// -1 marks a version as not yet seen. Rebind resets selectionVersion to it to force a
        /// rebuild.
        /// </summary>
        int selectionVersion = -1;
        int localVersion = -1;
        int resourcesVersion = -1;
        /// <summary>
        /// The type and kind shellFacts was built for. The facts are rebuilt only when these
        /// change.
        /// </summary>
        int shellFactsType = int.MinValue;
        int shellFactsKind = -1;
        /// <summary>
        /// NaN means there is no previous frame, so the next frame time comes from dt.
        /// </summary>
        double lastFrameMs = double.NaN;

        public int Rebuilds { get; private set; }

        public void Mount(HudContext ctx)
        {
            context = ctx;
            // The frame has to exist first, because the settings, unit bar and card are built on
            // its zones.
            Frame = new InspectorFrame(ctx.Root, ctx);
            Settings = new InspectorSettings(Frame);
            UnitBar = new UnitCommandBar(Frame.UnitBarZone);
            Card = new CommandCard(Frame.SideShell, ctx);
            // Stays hidden until Bind sees a selection.
            Frame.SetShown(false);
            if (ctx.Bridge != null)
            {
                // The bridge reads machine status and need through this panel.
                ctx.Bridge.MachineStatus = MachineStatusOf;
                ctx.Bridge.MachineNeed = MachineNeedOf;
            }
        }

        void IHudPanel.Frame(float deltaSeconds) => Tick(deltaSeconds);

        public void Tick(float dt)
        {
            // Before Mount there is nothing to draw.
            if (Frame == null)
            {
                return;
            }

            if (PollGame)
            {
                Units.Poll(context.Game);
                // Command keys are owned only by the world view; menus and reserved fields receive the character.
                var controller = context.Controller;
                // A null controller counts as blocked, so keys reach the card only when a
                // controller says they are not blocked.
                Card.TakeKeys(InputEvents.Hotkeys, controller is null || controller.CommandKeysBlocked());
            }

            var store = context.Store;
            // Resources count only while the body reads them. All three versions are still
            // recorded, so a later body starts from current values.
            var changed = store.Selection.Version != selectionVersion || store.Local.Version != localVersion
                || Body != null && Body.ReadsResources && store.Resources.Version != resourcesVersion;
            if (changed)
            {
                selectionVersion = store.Selection.Version;
                localVersion = store.Local.Version;
                resourcesVersion = store.Resources.Version;
                Bind();
                Rebuilds++;
            }

            // While hidden, the unit bar, card and leaves are not updated.
            if (!shown)
            {
                return;
            }

            // When the bar reports a change, the card is fully rebound and the zones are
            // re-checked. Otherwise the card only refreshes.
            if (UnitBar.Bind(Units, force: false))
            {
                Card.Bind(Units, store.Selection.Value, store.Local.Value);
                Frame.UpdateZones();
            }
            else
            {
                Card.Refresh();
            }

            var nowMs = context.Clock != null ? context.Clock.NowMs : Time.realtimeSinceStartupAsDouble * 1000.0;
            // The first frame after showing uses dt in milliseconds, so dt 0.016 gives 16. Later
            // frames use the clock difference.
            var frameMs = double.IsNaN(lastFrameMs) ? dt * 1000f : (float)(nowMs - lastFrameMs);
            lastFrameMs = nowMs;
            // Without a bridge the leaves get a NaN tick.
            var nowTick = context.Bridge != null ? context.Bridge.TickClock.EstimatedTick(nowMs) : double.NaN;
            Frame.Frame(nowTick, frameMs, nowMs);
        }

        public void Rebind()
        {
            // Invalidating the selection version forces this tick to rebuild.
            selectionVersion = -1;
            // Runs a full Tick with dt 0, so a first frame after the rebuild measures 0 ms.
            Tick(0f);
        }

        void Bind()
        {
            var store = context.Store;
            var selection = store.Selection.Value;
            // With nothing selected, the card is still bound so it can clear. The panel then
            // hides, the body unmounts and any menus close.
            if (selection.Kind == SelectionKind.None)
            {
                Card.Bind(Units, selection, store.Local.Value);
                SetShown(false);
                Unmount();
                Settings.CloseMenus();
                return;
            }

            SetShown(true);
            view.Refresh(context, selection, store.Resources.Value, store.Local.Value);
            var nextName = InspectorBodies.Resolve(view, out var factory);
            var nextKey = SubjectKey(selection);
            // The body remounts when the resolved body changes or the subject changes, for example
            // a different entity id of the same type.
            if (nextName != bodyName || nextKey != bodyKey)
            {
                Unmount();
                Settings.CloseMenus();
                bodyName = nextName;
                bodyKey = nextKey;
                // With no factory there is no body, and the title falls back to DefaultName.
                if (factory != null)
                {
                    Body = factory();
                    Body.Frame = Frame;
                    Body.Mount();
                }
            }

            Frame.SetTitle(Body?.NameFor(view) ?? DefaultName(view));
            // The facts are refilled on each Bind: the body's facts come first, then the shell
            // facts.
            facts.Clear();
            Body?.CollectFacts(view, facts);
            AppendShellFacts(view);
            var benchMass = Body?.BenchMassPerS(view) ?? 0.0;
            var benchEnergy = Body?.BenchEnergyPerS(view) ?? 0.0;
            var count = InspectorHead.ChipsFor(selection, benchMass, benchEnergy, chips);
            Frame.SetStats(facts, chips, count);

            var isEntity = selection.Kind == SelectionKind.Entity;
            // Corpses and non-entities get a max of 0, which hides the portrait's integrity
            // readout.
            var maxHp = isEntity && !Perimeter.Sim.TypeTables.IsCorpseType(selection.Type)
                ? InspectorRules.MaxHpFor(selection.Type, selection.Hp, selection.Mark)
                : 0;
            Frame.SetPortrait(
                isEntity ? Icons.ForType(selection.Type) : null,
                InspectorRules.DisplayHp(selection.Hp),
                InspectorRules.DisplayHp(maxHp));
            // Only entities show an alert: a tile or a patch has nothing to report.
            Frame.SetAlert(view.Kind == SelectionKind.Entity ? InspectorRules.AlertFor(selection) : null, bad: false);
            Settings.Bind(view);
            Body?.Bind(view);
            // The bar is bound here with force true. The per-frame pass in Tick binds
            // it with false.
            UnitBar.Bind(Units, force: true);
            // The card is bound after the bar, then the zones are re-checked, so cards emptied by
            // either bind are hidden.
            Card.Bind(Units, selection, store.Local.Value);
            Frame.UpdateZones();
        }

        void SetShown(bool value)
        {
            if (shown == value)
            {
                return;
            }

            shown = value;
            Frame.SetShown(value);
            // Clears the last frame time, so the first frame after showing or hiding does not span
            // the hidden time.
            lastFrameMs = double.NaN;
        }

        void Unmount()
        {
            if (Body != null)
            {
                // An exception from the body is logged rather than thrown, so the fields below are
                // still reset and ClearBody still runs.
                try
                {
                    Body.Unmount();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            Body = null;
            bodyName = null;
            bodyKey = int.MinValue;
            Frame.ClearBody();
        }

        /// <summary>
        /// Entities key by id and fields by -1 - FieldId, so field 3 gives -4. Other kinds subtract
        /// kind, X and Y, shifted to separate bit ranges, from 0xC0000000.
        /// </summary>
        static int SubjectKey(SelectionSlice s) => s.Kind switch
        {
            SelectionKind.Entity => s.Id,
            SelectionKind.Field => -1 - s.FieldId,
            _ => unchecked((int)0xC0000000) - ((int)s.Kind << 24) - (s.X << 12) - s.Y,
        };

        /// <summary>
        /// The fallback title, used when there is no body or the body's NameFor returns null.
        /// </summary>
        static string DefaultName(InspectorView v)
        {
            var s = v.Selection;
            return v.Kind switch
            {
                SelectionKind.Node when !string.IsNullOrEmpty(s.NodeResource) => Copy.NodeName(s.NodeResource),
                SelectionKind.Node => "Resource node",
                SelectionKind.Field => "Isotope Pool",
                SelectionKind.Coal => "Geothermal Vent",
                _ => InspectorRules.NameFor(s.Type, s.Mark),
            };
        }

        void AppendShellFacts(InspectorView v)
        {
            if (v.Kind != SelectionKind.Entity)
            {
                return;
            }

            // The kind is always Entity here, so in practice only a change of type rebuilds the
            // cached list.
            if (shellFactsType != v.Type || shellFactsKind != (int)v.Kind)
            {
                shellFactsType = v.Type;
                shellFactsKind = (int)v.Kind;
                shellFacts.Clear();
                if (TypeTables.IsUnitType(v.Type))
                {
                    var speed = TypeTables.UnitSpeedTilesPerS(v.Type);
                    if (speed > 0)
                    {
                        var text = HudFormat.Trim(speed);
                        // The unit's travel rate.
                        shellFacts.AddGlyph("glyph-move", text, Copy.SpeedTip(text));
                    }
                }

                if (TypeTables.IsKnownStructureType(v.Type))
                {
                    var coverage = TypeTables.StructurePowerCoverage(v.Type);
                    if (coverage > 0)
                    {
                        var text = HudFormat.Trim(coverage);
                        shellFacts.AddGlyph("glyph-range", text, Copy.CoverageTip(text));
                    }

                    var energyStorage = TypeTables.StructureEnergyStorage(v.Type);
                    if (energyStorage > 0)
                    {
                        var text = HudFormat.Trim(energyStorage);
                        // The energy storage this structure adds.
                        shellFacts.AddGlyph("glyph-battery", "+" + text, Copy.EnergyBankTip(text));
                    }

                    var massStorage = TypeTables.StructureMassStorage(v.Type);
                    if (massStorage > 0)
                    {
                        var text = HudFormat.Trim(massStorage);
                        shellFacts.AddHudIcon("mass", "+" + text, Copy.MassBankTip(text));
                    }
                }
            }

            // Unbuilt subjects keep the cache but show none of its facts.
            if (v.Unbuilt)
            {
                return;
            }

            // Copies each cached fact after the body's facts, keeping its HUD-icon or glyph form.
            for (var i = 0; i < shellFacts.Count; i++)
            {
                var fact = shellFacts[i];
                if (fact.HudIcon != null)
                {
                    facts.AddHudIcon(fact.HudIcon, fact.Text, fact.Tip);
                }
                else
                {
                    facts.AddGlyph(fact.Glyph, fact.Text, fact.Tip);
                }
            }
        }

        /// <summary>The bridge's machine status reader: the sim's status code as its label.</summary>
        static string MachineStatusOf(int id, EntityState row, double nowMs) =>
            InspectorRules.StatusText(RulesSession.StatusOf(id));

        /// <summary>The bridge's reason-line reader: the sim's Need fact for the machine.</summary>
        static void MachineNeedOf(int id, out int need, out int item, out int severity)
        {
            // A machine with no state reports need, item and severity as 0.
            if (RulesSession.TryMachineState(id, out var state))
            {
                need = (int)state.Need;
                item = state.NeedItem;
                severity = (int)state.Severity;
            }
            else
            {
                need = 0;
                item = 0;
                severity = 0;
            }
        }
    }
}
