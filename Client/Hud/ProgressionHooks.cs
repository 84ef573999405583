/*
 * Connects the research meter and the upgrades button in the top bar to the game through a set of
 * replaceable delegates. ProgressionHooks holds those delegates with no-op defaults. ForGame wires
 * them to the HUD context, controller, command sink and session roster, resolving each one when it
 * is called. SpendGroupView builds the meter and button. On each Bind it compares the key-binding
 * version, the local and resource slice versions and the open flag with what it last drew, and it
 * refreshes only the parts that changed. Research progress is the total delivered over the total
 * required across all research items.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// Where the upgrades screen gets its facts and reports into the game that owns it.
    public sealed class ProgressionHooks
    {
        /// <summary>
        /// The defaults are no-ops or empty results, so a view can run with hooks that are only
        /// partly set.
        /// </summary>
        public Func<bool> ResearchOpen = () => false;
        public Action<bool> SetResearchOpen = _ => { };
        public Action OpenTechTree = () => { };
        public Func<string> LocalPlayerId = () => "";
        public Func<string, string> NameOf = _ => "";
        public Action<string, int> SetResearch = (_, _) => { };
        public Action<string> FitModule = _ => { };

        public const string StyleSheet = "Progression";

        public static ProgressionHooks ForGame(HudContext ctx)
        {
            // Each lambda reads ctx when invoked, so a Game, Controller or Commands set later is
            // picked up. While one of them is null, the call does nothing or returns false.
            return new ProgressionHooks
            {
                ResearchOpen = () => ctx.Game != null && ctx.Game.ResearchOpen,
                SetResearchOpen = open => ctx.Controller?.SetResearchOpen(open),
                OpenTechTree = () => SessionMenuHooks.OpenTechTree?.Invoke(),
                LocalPlayerId = () =>
                {
                    string id = ctx.Game?.LocalPlayerId;
                    // A null or empty game id falls back to the world's session id, and then to an
                    // empty string.
                    return !string.IsNullOrEmpty(id) ? id : (World.SessionId ?? "");
                },
                NameOf = NameFromRoster,
                SetResearch = (id, i) => ctx.Commands?.SetResearch(id, i),
                FitModule = id => ctx.Commands?.FitModule(id)
            };
        }

        private static string NameFromRoster(string playerId)
        {
            // A linear scan of the current session roster; an id that is not listed gives an empty
            // name.
            IReadOnlyList<SessionMember> members = HudSession.View.Members;
            for (int i = 0; i < members.Count; i++)
                if (members[i].Id == playerId) return members[i].Name;
            return "";
        }
    }

    /// The research meter and the upgrades button in their card.
    public sealed class SpendGroupView
    {
        public readonly VisualElement Root;
        public readonly HudButton Research, Button;

        private readonly HudStore store;
        private readonly ProgressionHooks hooks;
        private readonly HudGradient fill;
        private readonly HudLabel tiers, percent;
        private readonly HudLabel upgradesKey;

        private bool drawnOpen;
        /// <summary>
        /// Starts null, while BindResearch never passes null, so its first call always writes the
        /// tier label.
        /// </summary>
        private string lastActive;
        private int upgradesKeyVersion = -1;
        /// <summary>
        /// -1 marks "nothing drawn yet", so the first Bind with real slice versions redraws, and
        /// the first percent is always written.
        /// </summary>
        private int drawnLocal = -1, drawnResources = -1, lastPercent = -1;

        public SpendGroupView(VisualElement parent, ProgressionHooks hooks, HudStore store)
        {
            this.hooks = hooks;
            this.store = store;
            Root = PgTree.Box(parent, "topbar-spend", PickingMode.Ignore);
            Root.name = "topbar-spend";
            HudPanelStyles.Apply(Root, ProgressionHooks.StyleSheet);

            Research = new HudButton(() => this.hooks.OpenTechTree()) { name = "topbar-research" };
            Research.AddToClassList("topbar-research");

            VisualElement meter = PgTree.Box(Research, "topbar-research-meter", PickingMode.Ignore);
            VisualElement head = PgTree.Box(meter, "topbar-research-head", PickingMode.Ignore);
            PgTree.Label(head, HudTone.Muted, "topbar-research-tag.font-mono").SetUpper("Research");
            percent = PgTree.Label(head, HudTone.Dim, "topbar-research-percent.font-mono");
            tiers = PgTree.Label(meter, HudTone.Accent, "topbar-research-tiers.font-mono");

            VisualElement track = PgTree.Box(meter, "topbar-research-track", PickingMode.Ignore);
            fill = new HudGradient { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("hud-meter-fill");
            fill.AddToClassList("topbar-research-fill");
            track.Add(fill);

            Research.SetTooltip(ResearchTipText);
            Root.Add(Research);

            VisualElement bank = PgTree.Box(Root, "topbar-spend-bank", PickingMode.Ignore);
            // Toggles by reading the current open state through the hooks and writing its
            // negation.
            Button = new HudButton(() => this.hooks.SetResearchOpen(!this.hooks.ResearchOpen()))
            {
                name = "open-upgrades"
            };
            Button.AddToClassList("research-open-upgrades");
            PgTree.Label(Button, HudTone.Muted, "research-open-name.font-display").SetUpper("Research");
            upgradesKey = PgTree.Label(Button, HudTone.Dim, "research-open-key.font-mono");
            Button.SetTooltip(UpgradesTipText);
            bank.Add(Button);

            HudText.SetDisplay(Root, false);
        }

        public void Bind(bool open)
        {
            // The key label has its own version check before the slice early-out, so a rebinding
            // shows even when nothing else changed.
            if (upgradesKeyVersion != KeyBindings.Version)
            {
                upgradesKeyVersion = KeyBindings.Version;
                upgradesKey.Set(KeyBindings.Label("Hotkeys/Upgrades"));
            }

            HudSlice<LocalSlice> localSlice = store.Local;
            HudSlice<ResourceSlice> resourcesSlice = store.Resources;
            if (localSlice.Version == drawnLocal && resourcesSlice.Version == drawnResources
                && open == drawnOpen) return;

            // Which slice ticked is worked out before the drawn versions are overwritten, so only
            // the meter and tooltip tied to that slice are refreshed.
            bool localTick = localSlice.Version != drawnLocal;
            bool resourceTick = resourcesSlice.Version != drawnResources;
            drawnLocal = localSlice.Version;
            drawnResources = resourcesSlice.Version;
            drawnOpen = open;

            // Hidden while the local player's role is Unassigned.
            HudText.SetDisplay(Root, localSlice.Value.Role != (int)Perimeter.Sim.Role.Unassigned);
            Button.Selected = open;

            if (resourceTick)
            {
                BindResearch(resourcesSlice.Value);
                Research.Tooltip?.Refresh();
            }
            if (localTick) Button.Tooltip?.Refresh();
        }

        private void BindResearch(ResourceSlice r)
        {
            Quota(r, out double delivered, out double required);
            string active = r.ResearchActive ?? "";
            // Research is idle when none is active or the items require nothing. Idle gives a 0%
            // fill and hides the percent text.
            bool idle = active == "" || required <= 0;
            int pct = idle ? 0 : Percent(delivered, required);

            if (active != lastActive)
            {
                lastActive = active;
                tiers.SetUpper(idle ? "No research" : ResearchMath.Name(active));
                // A change of active research resets lastPercent, so the percent is rewritten even
                // when it equals the previous value.
                lastPercent = -1;
            }
            if (pct != lastPercent)
            {
                lastPercent = pct;
                fill.style.width = UnityEngine.UIElements.Length.Percent(pct);
                percent.Set(idle ? "" : Copy.ResearchPercent(pct));
                HudText.SetDisplay(percent, !idle);
            }
        }

        private static int Percent(double delivered, double required)
        {
            // Progress is capped at 100% and then rounded. For example, 45 of 60 gives 75, and 70
            // of 60 gives 100. It is only called when required is above zero.
            float p = (float)System.Math.Min(1, delivered / required) * 100f;
            return UnityEngine.Mathf.RoundToInt(p);
        }

        private static void Quota(ResourceSlice r, out double delivered, out double required)
        {
            delivered = 0;
            required = 0;
            List<ResearchItemRow> items = r.ResearchItems;
            for (int i = 0; i < items.Count; i++)
            {
                required += items[i].Required;
                delivered += items[i].Delivered;
            }
        }

        public string ResearchTipText()
        {
            ResourceSlice r = store.Resources.Value;
            Quota(r, out double delivered, out double required);

            var sb = new System.Text.StringBuilder();
            sb.Append(Copy.TeamTierLine(r.TechTier));
            string active = r.ResearchActive ?? "";
            // Uses the same idle test as BindResearch, so the tooltip and the meter agree.
            if (active == "" || required <= 0)
                sb.Append('\n').Append("Nothing is being researched. Queue an upgrade or a tier.");
            else
            {
                List<ResearchItemRow> items = r.ResearchItems;
                // Names the first item's material when there is at least one item.
                string item = items.Count > 0 ? Copy.ItemLabel(items[0].Item) : "";
                sb.Append('\n').Append(
                    Copy.ResearchTipActive(ResearchMath.Name(active), delivered, required, item));
            }
            sb.Append('\n').Append("Click to open the tech tree.");
            return sb.ToString();
        }

        public string UpgradesTipText()
        {
            return "Opens the research screen. Queue upgrades and tier projects here.";
        }
    }
}
