using System.Collections.Generic;
using Perimeter.Client.Game;

namespace Perimeter.Client.Hud.Panels
{
    //  What the command bar holds, re-read only when something it depends
    //  on changed
    //
    //  It owns `Types`/`Ids` in place - no per-frame allocation
    public sealed class InspectorUnitSource
    {
        public readonly List<int> Types = new List<int>(32);
        public readonly List<int> Ids = new List<int>(32);
        public ArmedUnitCommand Armed;
        public bool Holding;
        public int ActiveType = -1;
        public int FactoryId = -1;

        //  What a well's click asks of the controller; replaceable per instance
        public System.Action<int> SelectGroup = t => GameCore.Controller?.SelectUnitGroup(t);
        public System.Action<int> ActivateGroup = t => GameCore.Controller?.SetActiveGroup(t);

        public bool RallyArmed;
        public bool LaunchArmed;
        private int selectionVersion = -1;
        private int contextVersion = -1;
        private int modeVersion = -1;
        private GameUiState bound;

        //  Bumps whenever anything the bar draws was re-read or cleared
        public int Version { get; private set; }

        public void Poll(GameUiState state)
        {
            //  No state: clear once, then stay quiet while nothing is held
            if (state == null)
            {
                // Repeated polls with no state return here, so `Version` bumps only on the first
                // clear.
                if (bound == null && Types.Count == 0) return;
                bound = null;
                Types.Clear();
                Ids.Clear();
                Armed = ArmedUnitCommand.None;
                Holding = false;
                ActiveType = -1;
                RallyArmed = false;
                LaunchArmed = false;
                FactoryId = -1;
                Version++;
                return;
            }
            // A different state object always forces a re-read, even if its three version numbers
            // happen to match the stored ones.
            if (ReferenceEquals(state, bound)
                && state.Selection.Version == selectionVersion
                && state.BuildContextVersion == contextVersion
                && state.ModeVersion == modeVersion) return;

            // The versions are stored before re-reading, so the next poll compares against what is
            // about to be drawn.
            bound = state;
            selectionVersion = state.Selection.Version;
            contextVersion = state.BuildContextVersion;
            modeVersion = state.ModeVersion;

            // `Types` and `Ids` stay parallel: index i of each describes the same unit.
            Types.Clear();
            Ids.Clear();
            IReadOnlyList<SelectedUnit> units = state.OwnUnits;
            for (int i = 0; i < units.Count; i++)
            {
                Types.Add(units[i].Type);
                Ids.Add(units[i].Id);
            }
            Armed = state.ArmedUnitCommand;
            Holding = state.HoldPositionEngaged;
            ActiveType = state.ActiveUnitType;
            RallyArmed = state.Mode.Kind == ModeKind.Rally;
            LaunchArmed = state.Mode.Kind == ModeKind.Launch;
            FactoryId = state.FactoryId;
            Version++;
        }

        //  For hosts that have no controller at all - the drawing board.
        //  Every id is 0. `active` defaults to the lowest type given
        public void SetByHand(IReadOnlyList<int> types, int armed, bool holding,
            int active = -1, int factoryId = -1, bool rallyArmed = false)
        {
            Types.Clear();
            Ids.Clear();
            int first = -1;
            for (int i = 0; i < types.Count; i++)
            {
                Types.Add(types[i]);
                Ids.Add(0);
                // `first` ends as the lowest type, or -1 when `types` is empty, which leaves
                // `ActiveType` at -1.
                if (first < 0 || types[i] < first) first = types[i];
            }
            Armed = (ArmedUnitCommand)armed;
            Holding = holding;
            ActiveType = active >= 0 ? active : first;
            FactoryId = factoryId;
            RallyArmed = rallyArmed;
            // Hand-set data never arms launch.
            LaunchArmed = false;
            Version++;
        }
    }
}
