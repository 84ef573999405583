/*
 * Registers two gallery fixtures that render the logistics inspector bodies in named states and
 * check what each body reports. Each fixture fills a selection slice for one structure, with one
 * field or JSON value changed per state. The shared base registers the logistics bodies and then
 * runs the inspector-bodies-A build. BodyCheck gets the body through BodyAs, returns early when
 * that gives null, and compares the body's status or state line with the value that state was set
 * up to produce.
 */
using Perimeter.Client.Hud.Panels;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Hud.Gallery;

public static class LogisticsFixtures {
	/// <summary>
	/// SubsystemRegistration is the earliest Unity start-up callback, so both names are registered
	/// before any scene loads.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void Register() {
		GalleryFixtures.Register("logistics-refinery", () => new LogisticsRefineryFixture());
		GalleryFixtures.Register("logistics-substrate", () => new LogisticsSubstrateFixture());
	}
}

// The inspector-bodies-A harness with the logistics bodies registered over it.
abstract class LogisticsFixture : BodiesAFixture {
	public override void Build(GalleryStage stage, string state) {
		// Registration runs before base.Build, so the logistics bodies are already registered when
		// the base harness builds.
		LogisticsBodies.Register();
		base.Build(stage, state);
	}
}

internal sealed class LogisticsRefineryFixture : LogisticsFixture {
	public override string Name => "logistics-refinery";
	public override string[] States => new[] { "ready", "unpowered", "blocked", "disabled" };

	/// <summary>
	/// Every state starts from a TitaniumRefinery with Output 4, so each expected status can differ
	/// from Ready for only one reason.
	/// </summary>
	protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local) {
		// Each state changes one field from this baseline; "ready" keeps it unchanged and is
		// expected to read Ready.
		Structure(s, StructureType.TitaniumRefinery);
		s.Output = 4;
		switch (state) {
			case "unpowered":
				s.Powered = false;
				break;
			case "blocked":
				// Only "blocked" raises Output from 4 to 10, and only that state is expected to
				// read Blocked.
				s.Output = 10;
				break;
			case "disabled":
				s.MachineEnabled = false;
				break;
		}
	}

	protected override void BodyCheck(string state, GalleryCaseReport report) {
		var body = BodyAs<LogisticsRefineryBody>(report);
		if (body is null) {
			return;
		}
		// Any state name not listed here, "ready" included, expects Ready.
		var expected = state == "unpowered" ? RefineryStatus.NoPower : state == "blocked" ? RefineryStatus.Blocked : state == "disabled" ? RefineryStatus.Paused : RefineryStatus.Ready;
		// The check covers only Status; the other body fields are not compared.
		if (body.Status != expected) {
			report.Fail($"the refinery reads {body.Status}, expected {expected}");
		}
	}
}

internal sealed class LogisticsSubstrateFixture : LogisticsFixture {
	public override string Name => "logistics-substrate";
	public override string[] States => new[] { "collector", "upgrading", "paused", "substation-waiting" };

	protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local) {
		// The substation state returns early. Its record is a branch at progress 3 of length 10
		// with status "waiting", and it has none of the collector's excavation, connection or
		// income fields.
		if (state == "substation-waiting") {
			Structure(s, StructureType.SubstrateSubstation);
			s.SubstrateState = "{\"site\":2,\"branch\":1,\"parent\":0,\"progress\":3,\"length\":10,\"readyTick\":0,\"status\":\"waiting\",\"investedMass\":0,\"investedEnergy\":0,\"energyWant\":0,\"energyScale\":1,\"level\":1,\"upgrade\":0,\"upgradeWork\":0,\"income\":0}";
			return;
		}
		Structure(s, StructureType.SubstrateCollector);
		// Any state other than "upgrading" and "paused", including "collector", writes status
		// "active".
		var status = state == "upgrading" ? "upgrading" : state == "paused" ? "paused" : "active";
		// Between states, the collector JSON changes in only three places: the status word,
		// "upgrade" set to 2 when upgrading and 0 otherwise, and "pauseReason":"power" appended
		// only when paused.
		s.SubstrateState = "{\"site\":2,\"branch\":-1,\"parent\":0,\"progress\":0,\"length\":0,\"readyTick\":0,\"status\":\"" + status + "\",\"investedMass\":0,\"investedEnergy\":0,\"energyWant\":0,\"energyScale\":1,\"level\":1,\"upgrade\":" + (state == "upgrading" ? 2 : 0) + ",\"upgradeWork\":12,\"income\":2.5,\"excavation\":[1,0.4,0],\"excavatingBranch\":1,\"excavationRemaining\":18.2,\"connected\":1,\"capacity\":3,\"substationIncome\":1.5,\"totalIncome\":4,\"waiting\":1,\"connectionProgress\":0.6" + (state == "paused" ? ",\"pauseReason\":\"power\"" : "") + "}";
	}

	protected override void BodyCheck(string state, GalleryCaseReport report) {
		var body = BodyAs<LogisticsSubstrateBody>(report);
		if (body is null) {
			return;
		}
		// A hidden panel records one failure and skips the text comparison.
		if (!body.Shown) {
			report.Fail("the substrate panel does not show");
			return;
		}
		// Each expected line matches the state Fill wrote. "paused" carries pauseReason "power",
		// "upgrading" carries upgrade 2 (hence Copy.SubstrateUpgrading(2)), and "collector" falls
		// through to "Active".
		var expected = state == "paused" ? "No power · production paused" : state == "substation-waiting" ? "Waiting for connection" : state == "upgrading" ? Copy.SubstrateUpgrading(2) : "Active";
		if (body.StatusText != expected) {
			report.Fail($"the state line reads {body.StatusText}, expected {expected}");
		}
	}
}
