/*
 * Registers four progression gallery fixtures and the helpers they share. ProgressionFixtures
 * supplies hooks that report a fixed local player id and research-open flag. It also commits local
 * and research slices into the HUD store and marks text lying under a visible tooltip as covered.
 * Each fixture builds its panels and fills the store in Build, reruns frames and opens tooltips in
 * AfterLayout, then reads the tree in Check and records failures on the report. The spend and
 * research fixtures put a SpendGroupView into the topbar's spend slot, while the upgrades and
 * refit fixtures place their views on the stage root.
 */
using Perimeter.Client.Hud.Panels;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery;

// The research and module ids the progression states name.
public static class UpgradeIds {
	public const string EfficientExtraction = "efficient-extraction";
	public const string DeepExtraction = "deep-extraction";
	public const string BeltMk2 = "belt-mk2";
	public const string ExpandedDepots = "expanded-depots";
	public const string SupplyDrones = "supply-drones";
	public const string RepairLathe = "repair-lathe";
}

public static class ProgressionFixtures {
	/// <summary>
	/// Local is the id LocalPlayerId returns. Mate is the only id NameOf turns into a name; any
	/// other id gets an empty string.
	/// </summary>
	public const string Local = "gallery";
	public const string Mate = "mate";

	[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
	static void Register() {
		GalleryFixtures.Register("progression-spend", () => new SpendFixture());
		GalleryFixtures.Register("progression-research", () => new ResearchGroupFixture());
		GalleryFixtures.Register("progression-upgrades", () => new UpgradesFixture());
		GalleryFixtures.Register("progression-refit", () => new RefitFixture());
	}

	/// <summary>
	/// The open flag feeds ResearchOpen and defaults to true. SpendFixture passes true only in its
	/// "open" state, and the research fixture always passes false.
	/// </summary>
	internal static ProgressionHooks Hooks(bool open = true) {
		return new ProgressionHooks {
			ResearchOpen = () => open,
			LocalPlayerId = () => Local,
			NameOf = id => id == Mate ? "Ada" : "",
		};
	}

	// The tooltip draws above the whole menu, so a card that slides under it would still be hit for
	// clicks. Covering whatever the tooltip overlaps keeps the fixture true.
	internal static void MarkCoveredByTooltip(GalleryStage stage) {
		// If there is no tooltip or label, or the tooltip is hidden, nothing is marked.
		var tip = stage.Context.Tooltip?.Label;
		if (tip is null || !stage.Context.Tooltip!.Visible) {
			return;
		}
		var area = tip.worldBound;
		// This walks every TextElement under the stage root. Any element whose world rectangle
		// overlaps the tooltip label is marked covered; the label itself is skipped.
		stage.Root.Query<TextElement>().ForEach(t => {
			if (t != tip && t.worldBound.Overlaps(area)) {
				HudCovered.Set(t, true);
			}
		});
	}

	/// <summary>
	/// Each call commits a new LocalSlice built only from these arguments, so fields left out take
	/// their defaults (cards "*", no modules or fitting, zero progress). IsCommander is derived
	/// from role, so the two cannot disagree.
	/// </summary>
	internal static void SetLocal(HudStore store, int role, string unlocks, string modules = "", string fitting = "", double progress = 0, int engineerCap = 0, string cards = "*") {
		store.Local.Commit(new LocalSlice {
			EngineerRatingCap = engineerCap,
			Role = role,
			IsCommander = role == (int)Role.Commander,
			Unlocks = unlocks,
			Cards = cards,
			RefitModules = modules,
			RefitFitting = fitting,
			RefitProgress = progress,
		});
	}

	/// <summary>
	/// fresh: 0 of 60 cores delivered, only tier-2 queued, and all four upgrades listed as
	/// available. Not fresh: 24 delivered, efficient-extraction owned by the team and dropped from
	/// the available list, belt-mk2 and deep-extraction queued behind tier-2, and progress 7 on
	/// belt-mk2 and 24 on tier-2.
	/// </summary>
	internal static void Research(HudStore store, bool fresh, int techTier = 1) {
		var r = new ResourceSlice { TechTier = techTier };
		r.ResearchActive = "tier-2";
		r.ResearchItems.Add(new ResearchItemRow {
			Item = (int)ItemType.ResearchCoreI,
			Required = 60,
			Delivered = fresh ? 0 : 24,
		});
		if (fresh) {
			r.ResearchQueue = "tier-2";
			r.ResearchAvailable = "tier-2:60," + UpgradeIds.EfficientExtraction + ":20," + UpgradeIds.BeltMk2 + ":20," + UpgradeIds.SupplyDrones + ":20," + UpgradeIds.DeepExtraction + ":20";
		} else {
			r.TeamUnlocks = UpgradeIds.EfficientExtraction;
			r.ResearchQueue = "tier-2," + UpgradeIds.BeltMk2 + "," + UpgradeIds.DeepExtraction;
			r.ResearchAvailable = "tier-2:60," + UpgradeIds.BeltMk2 + ":20," + UpgradeIds.SupplyDrones + ":20," + UpgradeIds.DeepExtraction + ":20";
			r.ResearchProgress = UpgradeIds.BeltMk2 + ":7,tier-2:24";
		}
		// Both cases commit the same four titanium field values, one of which is 0.
		r.TitaniumFieldsRemaining.Add(1200);
		r.TitaniumFieldsRemaining.Add(940);
		r.TitaniumFieldsRemaining.Add(0);
		r.TitaniumFieldsRemaining.Add(310);
		store.Resources.Commit(r);
	}
}

internal sealed class SpendFixture : GalleryFixture {
	TopbarPanel topbar = null!;
	SpendGroupView view = null!;
	public override string Name => "progression-spend";
	public override string[] States => new[] { "builder", "commander", "open", "hover", "unassigned" };
	public override bool Translucent => true;

	public override void Build(GalleryStage stage, string state) {
		var bridge = stage.Context.Bridge;
		// Only "commander" uses the Commander role. "unassigned" builds the economy as a Builder
		// and changes only the local slice's role.
		var role = state == "commander" ? (int)Role.Commander : (int)Role.Builder;
		EconomyFixtures.Economy(bridge, role);
		var ctx = EconomyFixtures.On(stage);
		topbar = new TopbarPanel();
		topbar.Mount(ctx);
		var slot = TopbarSlots.Get(stage.Root, TopbarSlot.Spend);
		view = new SpendGroupView(slot, ProgressionFixtures.Hooks(open: state == "open"), stage.Context.Store);
		// "unassigned" is the only state in which Check expects the spend group to be hidden.
		ProgressionFixtures.SetLocal(stage.Context.Store, state == "unassigned" ? (int)Role.Unassigned : role, "");
		topbar.Frame(0);
		// Bind's open flag and the hooks' ResearchOpen come from the same test, so they are true
		// together only in "open".
		view.Bind(state == "open");
		view.Button.ForceHover = state == "hover";
	}

	public override void AfterLayout(GalleryStage stage, string state) {
		topbar.Frame(0);
		if (state == "hover") {
			view.Button.Tooltip.ShowNow();
		}
	}

	public override void Check(GalleryStage stage, string state, GalleryCaseReport report) {
		ProgressionFixtures.MarkCoveredByTooltip(stage);
		var shown = view.Root.resolvedStyle.display == DisplayStyle.Flex;
		// The group must be shown in every state except "unassigned". For example, "builder" shown
		// gives true == false, so no failure; "unassigned" shown gives true == true, which fails.
		if (shown == (state == "unassigned")) {
			report.Fail("spend group shown for the wrong role");
		}
		// The parent check runs only when the group is shown.
		if (shown && view.Root.parent != TopbarSlots.Get(stage.Root, TopbarSlot.Spend)) {
			report.Fail("spend group is not in the topbar spend slot");
		}
	}
}

internal sealed class ResearchGroupFixture : GalleryFixture {
	TopbarPanel topbar = null!;
	WaveGroupPanel wave = null!;
	SpendGroupView view = null!;
	public override string Name => "progression-research";
	public override string[] States => new[] { "builder", "commander", "idle", "research-tip", "upgrades-tip", "hover", "scale-150" };

	/// <summary>
	/// "scale-150" renders at 1.5, and Check skips the overflow test for that state.
	/// </summary>
	public override float UiScale(string state) => state == "scale-150" ? 1.5f : 1;

	public override void Build(GalleryStage stage, string state) {
		var store = stage.Context.Store;
		// Only "builder" and "upgrades-tip" use the Builder role. Every other state, including
		// "idle", "hover" and "scale-150", uses Commander.
		var role = state == "builder" || state == "upgrades-tip" ? (int)Role.Builder : (int)Role.Commander;
		var bridge = stage.Context.Bridge;
		EconomyFixtures.Economy(bridge, role);
		WaveFixtures.BuildState(stage, "between");
		var ctx = EconomyFixtures.On(stage);
		topbar = new TopbarPanel();
		topbar.Mount(ctx);
		wave = new WaveGroupPanel();
		wave.Mount(ctx);
		var idle = state == "idle";
		bridge.OnTechTier(1);
		// "idle" zeroes the ResearchCoreI counts and clears the active, queue and progress strings
		// but keeps the available list. Check expects the readout "No research" for this state.
		bridge.OnResearchItemChange((int)ItemType.ResearchCoreI, idle ? 0 : 60, idle ? 0 : 24);
		bridge.OnResearch(idle ? "" : "tier-2", idle ? "" : "tier-2," + UpgradeIds.BeltMk2, "tier-2:60," + UpgradeIds.BeltMk2 + ":20", idle ? "" : "tier-2:24");
		bridge.Flush();
		// The engineer rating cap is 20 for a Commander and 0 otherwise.
		ProgressionFixtures.SetLocal(store, role, "", engineerCap: role == (int)Role.Commander ? 20 : 0);
		StandIn(stage, TopbarSlot.Menu, 44);
		StandIn(stage, TopbarSlot.Supply, 58);
		view = new SpendGroupView(TopbarSlots.Get(stage.Root, TopbarSlot.Spend), ProgressionFixtures.Hooks(open: false), store);
		topbar.Frame(0);
		wave.Frame(0);
		view.Bind(open: false);
		view.Research.ForceHover = state == "hover" || state == "research-tip";
		// Cleanup hides any open tooltip and flushes empty research values through the bridge,
		// clearing the research state this Build pushed there.
		stage.Cleanup = () => {
			TooltipTarget.Current?.HideNow();
			bridge.OnResearchItemChange((int)ItemType.ResearchCoreI, 0, 0);
			bridge.OnResearch("", "", "", "");
			bridge.Flush();
		};
	}

	static void StandIn(GalleryStage stage, TopbarSlot slot, float width) {
		var box = new VisualElement { name = "stand-in", pickingMode = PickingMode.Ignore };
		box.style.width = width;
		TopbarSlots.Get(stage.Root, slot).Add(box);
	}

	public override void AfterLayout(GalleryStage stage, string state) {
		topbar.Frame(0);
		wave.Frame(0);
		if (state == "research-tip") {
			view.Research.Tooltip.ShowNow();
		} else if (state == "upgrades-tip") {
			view.Button.Tooltip.ShowNow();
		}
	}

	public override void Check(GalleryStage stage, string state, GalleryCaseReport report) {
		ProgressionFixtures.MarkCoveredByTooltip(stage);
		if (view.Root.parent != TopbarSlots.Get(stage.Root, TopbarSlot.Spend)) {
			report.Fail("research group is not in the topbar spend slot");
		}
		var shown = view.Research.Q<HudLabel>(null, "topbar-research-tiers").text;
		// Both sides are upper-cased with the invariant culture: "NO RESEARCH" when idle,
		// Copy.TierProject(2) upper-cased otherwise.
		var expected = (state == "idle" ? "No research" : Copy.TierProject(2)).ToUpperInvariant();
		if (shown != expected) {
			report.Fail($"research readout shows {shown}");
		}
		if (state == "research-tip" || state == "upgrades-tip") {
			if (!stage.Context.Tooltip.Visible) {
				report.Fail("tooltip did not open");
			}
		}
		// Here the question is whether the group still lands inside the bar.
		var bar = topbar.Root.Q("topbar").worldBound;
		var group = view.Root.worldBound;
		// The spacer width goes only into the notes; no check uses it.
		var space = topbar.Root.Q(null, "topbar-spacer").layout.width;
		report.Notes.Add($"research group {group.xMin:0}..{group.xMax:0} of bar {bar.xMax:0}, wave group " +
			$"{wave.Group.worldBound.width:0} px, spare {space:0} px");
		// There is a 0.5 px tolerance: a group ending at 1280.4 on a bar ending at 1280 passes,
		// while 1280.6 fails.
		if (state != "scale-150" && group.xMax > bar.xMax + 0.5f) {
			report.Fail($"research group runs off the topbar: {group.xMax} > {bar.xMax}");
		}
	}
}

internal sealed class UpgradesFixture : GalleryFixture {
	UpgradesView view = null!;
	public override string Name => "progression-upgrades";
	public override string[] States => new[] { "start", "queue", "tip-queued", "tip-locked", "tip-available", "commander", "no-role" };

	public override void Build(GalleryStage stage, string state) {
		var store = stage.Context.Store;
		// "no-role" maps to Unassigned and "commander" to Commander; every other state is Builder.
		var role = state == "no-role" ? (int)Role.Unassigned : state == "commander" ? (int)Role.Commander : (int)Role.Builder;
		ProgressionFixtures.SetLocal(store, role, "");
		// Only "start" and "no-role" get fresh research. The other states get the progressed
		// queue, which the Expect calls in Check rely on.
		ProgressionFixtures.Research(store, fresh: state == "start" || state == "no-role");
		view = new UpgradesView(stage.Root, ProgressionFixtures.Hooks());
		view.Bind(store, isOpen: true);
	}

	public override void AfterLayout(GalleryStage stage, string state) {
		// Each tooltip state targets one node. expanded-depots appears in neither research list,
		// which matches the Locked kind Check expects for it.
		var id = state == "tip-queued" ? UpgradeIds.BeltMk2 : state == "tip-locked" ? UpgradeIds.ExpandedDepots : state == "tip-available" ? UpgradeIds.SupplyDrones : null;
		if (id is not null) {
			// If the node is not found, no tooltip opens, and this step records no failure.
			view.Tree.Node(id)?.Button.Tooltip.ShowNow();
		}
	}

	public override void Check(GalleryStage stage, string state, GalleryCaseReport report) {
		ProgressionFixtures.MarkCoveredByTooltip(stage);
		var empty = view.Dialog.Q<HudLabel>(null, "upgrades-empty");
		// The empty note must show exactly when the state is "no-role". A label that is not found
		// counts as not shown.
		if ((empty is not null && empty.resolvedStyle.display == DisplayStyle.Flex) != (state == "no-role")) {
			report.Fail("the no-role note is shown for the wrong role");
		}
		if (state == "queue" || state == "commander") {
			Expect(report, UpgradeIds.BeltMk2, TreeNodeKind.Queued);
			Expect(report, UpgradeIds.EfficientExtraction, TreeNodeKind.Owned);
			Expect(report, UpgradeIds.SupplyDrones, TreeNodeKind.Available);
			Expect(report, UpgradeIds.ExpandedDepots, TreeNodeKind.Locked);
			// belt-mk2 is the second queue entry after tier-2 in the progressed research, so its
			// "first-" button is the one that moves it up.
			if (view.Dialog.Q<HudButton>("first-" + UpgradeIds.BeltMk2) is null) {
				report.Fail("the second queue row has no First button");
			}
		}
		var height = view.Dialog.worldBound.height;
		// The dialog may be at most 1 px taller than the stage root.
		if (height > stage.Root.worldBound.height + 1) {
			report.Fail("research dialog taller than the screen");
		}
	}

	void Expect(GalleryCaseReport report, string id, TreeNodeKind kind) {
		var node = view.Tree.Node(id);
		// A missing node is reported as "missing" instead of a kind.
		if (node is null || node.State.Kind != kind) {
			report.Fail($"{id} is {node?.State.Kind.ToString() ?? "missing"}, expected {kind}");
		}
	}
}

internal sealed class RefitFixture : GalleryFixture {
	Panels.InspectorPanel inspector = null!;
	RefitModal modal = null!;
	RefitView view = null!;
	public override string Name => "progression-refit";
	public override string[] States => new[] { "closed", "all-options", "fitting", "none-in-loadout", "row-tip", "tier-locked" };

	public override void Build(GalleryStage stage, string state) {
		var store = stage.Context.Store;
		var ctx = EconomyFixtures.On(stage);
		// RefitAllOptions is false only in "closed" and "none-in-loadout". The modal is opened in
		// every state, including "closed".
		var ui = new UiStore { RefitAllOptions = state != "closed" && state != "none-in-loadout" };
		ctx.Ui = ui;
		inspector = new Panels.InspectorPanel { PollGame = false };
		inspector.Mount(ctx);
		const int id = 7;
		// The selection is an owned Commander entity with id 7, the unit the refit modal works on.
		var slice = new SelectionSlice { Kind = SelectionKind.Entity, Id = id, Own = true, Type = (int)UnitType.Commander, Hp = 1000, Mark = 1, Count = 1 };
		store.Selection.Commit(slice);
		// Tech tier is 1 only in "tier-locked" and 2 in every other state.
		store.Resources.Commit(new ResourceSlice { TechTier = state == "tier-locked" ? 1 : 2 });
		// "none-in-loadout" has no modules and only "light-turret" as a card. "fitting" adds
		// repair-lathe at progress 42. All other states share the default module list.
		switch (state) {
			case "none-in-loadout":
				ProgressionFixtures.SetLocal(store, (int)Role.Commander, "", modules: "", fitting: "", cards: "light-turret");
				break;
			case "fitting":
				ProgressionFixtures.SetLocal(store, (int)Role.Commander, "", modules: "engineering-suite,*heavy-cannon", fitting: "repair-lathe", progress: 42);
				break;
			default:
				ProgressionFixtures.SetLocal(store, (int)Role.Commander, "", modules: "engineering-suite,*heavy-cannon");
				break;
		}
		// Rebind runs after the selection, resource and local slices are committed.
		inspector.Rebind();
		// The close callback only clears ui.RefitOpen. Setting it to true and then calling Tick
		// opens the modal for the check.
		modal = new RefitModal(stage.Root, ProgressionFixtures.Hooks(), ui, () => ui.RefitOpen = false);
		view = modal.View;
		ui.RefitOpen = true;
		RefitPanel.Tick(ctx, modal);
	}

	public override void AfterLayout(GalleryStage stage, string state) {
		if (state == "row-tip") {
			view.Root.Q<HudButton>("refit-" + UpgradeIds.RepairLathe)?.Tooltip?.ShowNow();
		}
	}

	public override void Check(GalleryStage stage, string state, GalleryCaseReport report) {
		ProgressionFixtures.MarkCoveredByTooltip(stage);
		// Because every state opens the modal, a hidden view or closed modal fails in every state.
		if (!view.Shown || !modal.Open) {
			report.Fail("refit modal hidden for the local Commander");
		}
		var height = modal.Dialog.worldBound.height;
		if (height > stage.Root.worldBound.height + 1) {
			report.Fail("refit modal taller than the screen");
		}
		// The fitting row is found by the same "refit-" name that "row-tip" uses to open its
		// tooltip.
		if (state == "fitting" && view.Root.Q<HudButton>("refit-" + UpgradeIds.RepairLathe) is null) {
			report.Fail("the fitting row has no ABORT button");
		}
	}
}
