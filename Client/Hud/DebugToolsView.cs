/*
 * Builds the sandbox debug tools box: a meteor button, then a row of unit chips and a row of enemy
 * chips with one chip per value of the enemy enum. Clicks go straight to the actions object passed
 * in. The owner then calls Bind with the sandbox flag and the armed chip code, and Bind moves the
 * 'armed' class to the chip that matches. Units use the codes -1 (cargo drone) and -2 (harvester);
 * enemies use their enum number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Perimeter.Sim;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The Debug tools section: spawn a meteor, or arm a unit or enemy to spawn
    /// where the player clicks. Hidden while sandbox mode is off.
    /// </summary>
    public sealed class DebugToolsView
    {
        /// <summary>Every enemy type's number, in ascending order.</summary>
        public static int[] EnemyTypes()
        {
            // Each enum value is converted to int and the array is sorted as signed ints, so chip
            // order follows the numbers rather than the order of declaration.
            Array all = Enum.GetValues(typeof(EnemyType));
            int[] types = new int[all.Length];
            for (int i = 0; i < types.Length; i++)
                types[i] = Convert.ToInt32(all.GetValue(i), CultureInfo.InvariantCulture);
            Array.Sort(types);
            return types;
        }

        public readonly VisualElement Root;
        public readonly HudButton Meteor;
        public readonly HudButton Drone;
        public readonly HudButton Harvester;
        public readonly List<HudButton> Enemies = new List<HudButton>();

        private readonly List<int> enemyTypes = new List<int>();
        /// <summary>
        /// int.MinValue means nothing is armed. Because it is also the start value, the
        /// constructor's Bind with hasArmed false returns before touching any chip.
        /// </summary>
        private int armed = int.MinValue;

        public DebugToolsView(VisualElement parent, IDebugToolsActions actions)
        {
            Root = HudTree.Box(parent, "sandbox-tools", PickingMode.Position);
            Root.name = "sandbox-tools";
            HudPanelStyles.Apply(Root, "DebugTools");

            VisualElement title = HudTree.Box(Root, "sandbox-tools-header", PickingMode.Ignore);
            HudTree.Label(title, HudTone.Text, "sandbox-tools-title").SetUpper("Debug tools");
            HudTree.Label(title, HudTone.Muted, "sandbox-tools-tag").Set("Sandbox");

            Meteor = new HudButton(actions.SpawnMeteor);
            Meteor.AddToClassList("sandbox-tool-action");
            HudTree.Label(Meteor, HudTone.Text, "sandbox-tool-label").Set("Spawn meteor");
            HudTree.Label(Meteor, HudTone.Muted, "sandbox-tool-note").Set("impact in 3s");
            Root.Add(Meteor);

            Subhead("Spawn unit");
            VisualElement units = HudTree.Box(Root, "sandbox-tool-row", PickingMode.Ignore);
            Drone = Chip(units, "Cargo Drone", actions.ArmCargoDrone, first: true);
            Harvester = Chip(units, "Spawn Harvester", actions.ArmHarvester, first: false);

            Subhead("Spawn enemy");
            VisualElement kinds = HudTree.Box(Root, "sandbox-tool-row", PickingMode.Ignore);
            foreach (int type in EnemyTypes())
            {
                int enemyType = type;
                // first is true only for the first enemy chip, since Enemies is still empty then.
                // enemyTypes is filled in the same order, so index i in both lists names the same
                // chip.
                Enemies.Add(Chip(kinds, SessionLabels.Type(enemyType), () => actions.ArmEnemy(enemyType),
                    first: Enemies.Count == 0));
                enemyTypes.Add(enemyType);
            }

            // Starts hidden until the owner binds the sandbox state.
            Bind(false, false, 0);
        }

        private void Subhead(string text)
        {
            VisualElement head = HudTree.Box(Root, "sandbox-tools-subhead", PickingMode.Ignore);
            HudTree.Label(head, HudTone.Text, "sandbox-tools-subtitle").SetUpper(text);
            HudTree.Label(head, HudTone.Muted, "sandbox-tools-tag").Set("click the map, ESC to stop");
        }

        private static HudButton Chip(VisualElement row, string text, Action onClick, bool first)
        {
            HudButton button = new HudButton(onClick);
            button.AddToClassList("sandbox-tool-chip");
            if (first) button.AddToClassList("first");
            button.SetText(text);
            row.Add(button);
            return button;
        }

        public void Bind(bool active, bool hasArmed, int armedChip)
        {
            // Visibility is set on every call, while chip classes change only when the armed code
            // differs from the last one applied.
            HudText.SetDisplay(Root, active);

            // Example: hasArmed true with chip -2 marks only the harvester; hasArmed false maps to
            // int.MinValue and clears the class from every chip.
            int updated = hasArmed ? armedChip : int.MinValue;
            if (updated == armed) return;
            armed = updated;
            HudText.SetClass(Drone, "armed", armed == -1);
            HudText.SetClass(Harvester, "armed", armed == -2);
            for (int i = 0; i < Enemies.Count; i++)
                HudText.SetClass(Enemies[i], "armed", armed == enemyTypes[i]);
        }
    }
}
