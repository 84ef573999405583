/*
 * Tests the HUD inspector panel the way the HUD mounts it. The test commits selection and resource
 * slices to the HudStore, calls Rebind, checks which body type the panel picked and clicks that
 * body's buttons. Each test instance attaches a Sink to GameCore, and the Sink records every
 * outgoing message's type and entityId in _sent; Dispose detaches it. A second test runs the
 * player process in HUD-gallery mode and checks its report and PNG files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Perimeter.Client;
using Perimeter.Client.Game;
using Perimeter.Client.Hud;
using Perimeter.Client.Hud.Panels;
using SelectionKind = Perimeter.Client.Hud.SelectionKind;
using Perimeter.Player;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Perimeter.Tests
{
	/// <summary>
	/// GameCore's sink is shared, so these tests must not run beside others that send through it.
	/// </summary>
	[CollectionDefinition(nameof(HudPanelsTests), DisableParallelization = true)]
	public class HudPanelsTestsCollection { }

	/// <summary>
	/// The HUD's inspector panel as the HUD mounts it, fed through its store, its buttons clicked and what the
	/// game sends read from the sink; and the HUD gallery run by the player.
	/// </summary>
	[Collection(nameof(HudPanelsTests))]
	public class HudPanelsTests : IDisposable
	{
		/// <summary>
		/// Filled by the Sink, one entry per message the game sends.
		/// </summary>
		readonly List<(string Type, double Id)> _sent = new List<(string, double)>();

		sealed class Sink : IMessageSink
		{
			readonly HudPanelsTests _t;
			public Sink(HudPanelsTests t) { _t = t; }

			/// <summary>
			/// Reads the payload as a MessagePack map and skips every value other than entityId, so
			/// the keys after it still line up. The id stays 0 when no entityId key is present.
			/// </summary>
			public void SendPacked(string type, byte[] payload, int length)
			{
				double id = 0;
				var r = new MsgPackReader(payload, 0, length);
				for (int n = r.ReadMapHeader(); n > 0; n--)
				{
					string key = r.ReadString();
					if (key == "entityId") id = r.ReadDouble();
					else r.Skip();
				}
				_t._sent.Add((type, id));
			}
		}

		public HudPanelsTests()
		{
			// Order matters: the initializers, then GameCore.Initialize, then Attach, so the
			// panel's commands reach this instance's sink.
			Program.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
			GameCore.Initialize();
			GameCore.Attach(new Sink(this));
		}

		/// <summary>
		/// Detaching keeps later tests from writing into a disposed test's list.
		/// </summary>
		public void Dispose() => GameCore.Attach(null);

		static void Click(VisualElement e)
		{
			// The pooled event goes back to the pool when disposed. Its target must be set before
			// SendEvent.
			using (var click = ClickEvent.GetPooled(Vector2.zero, 0, 0, EventModifiers.None, 1))
			{
				click.target = e;
				e.SendEvent(click);
			}
		}

		[Fact]
		public void TheInspectorPicksTheBodyForASelectedStructureAndItsButtonsSendTheirCommands()
		{
			var store = new HudStore();
			var panel = new InspectorPanel { PollGame = false };
			((IHudPanel)panel).Mount(new HudContext { Root = new VisualElement(), Store = store, Ui = new UiStore() });

			store.Selection.Commit(new SelectionSlice { Kind = SelectionKind.Entity, Id = 41, Own = true, Type = (int)StructureType.Smelter,
				State = (int)StructureState.UnderConstruction, Hp = 50, Amount = 40 });
			// The body is picked only on Rebind, so every commit below is followed by a Rebind.
			panel.Rebind();
			var site = Assert.IsType<ConstructionBody>(panel.Body);
			Click(site.Cancel.Root);
			Assert.Equal(("demolish", 41.0), Assert.Single(_sent));

			// A built Mine at level 1: the extractor body with its retrofit ladder, whose level 2 rung costs
			// 15 Iron Bars and 5 Crystalite Charge; a short rung sends nothing.
			_sent.Clear();
			store.Resources.Commit(new ResourceSlice { IronBars = 400, Charge = 2 });
			store.Selection.Commit(new SelectionSlice { Kind = SelectionKind.Entity, Id = 42, Own = true, Type = (int)StructureType.Mine,
				Hp = 200, Powered = true, PowerLevel = 100 });
			panel.Rebind();
			var mine = Assert.IsType<ExtractorBody>(panel.Body);
			Assert.True(mine.Ladder.Shown);
			Click(mine.Ladder.RungAt(1));
			// Charge 2 is short of the 5 the rung needs, so the click sends nothing.
			Assert.Empty(_sent);
			store.Resources.Commit(new ResourceSlice { IronBars = 400, Charge = 120 });
			panel.Rebind();
			Click(mine.Ladder.RungAt(1));
			// After Charge rises to 120 and the panel is rebound, the same click sends
			// upgradeStructure for entity 42.
			Assert.Equal(("upgradeStructure", 42.0), Assert.Single(_sent));

			store.Selection.Commit(new SelectionSlice { Kind = SelectionKind.Node, NodeResource = "crystal", NodeRemaining = 200, X = 4, Y = 5 });
			panel.Rebind();
			Assert.IsType<ResourceNodeBody>(panel.Body);

			// A count that grows long under the same capacity marks the slot's plate long.
			var slot = new ItemSlot();
			// Capacity stays 100 while the count grows from 5 to 12345.
			slot.Bind(1, 5, 100);
			slot.Bind(1, 12345, 100);
			Assert.True(slot.Root.Q(null, "inspector-slot-count-text").ClassListContains("long"));
		}

		[Fact]
		public void TheGalleryRunWritesItsPicturesAndReport()
		{
			string dir = Directory.CreateTempSubdirectory("perimeter-gallery").FullName;
			using Process player = PlayerProcess.Start(null, dir, "-hudGalleryOut", dir, "-hudGalleryFilter", "kit-cells",
				"-hudGalleryWidth", "320", "-hudGalleryHeight", "180");
			// Waits up to 60 seconds for the player to quit; exit code 0 means the gallery run
			// succeeded.
			PlayerProcess.Quits(player, 60);
			Assert.Equal(0, player.ExitCode);

			JObject report = JObject.Parse(File.ReadAllText(Path.Combine(dir, "report.json")));
			Assert.Equal(320, (int)report["width"]);
			var cases = (JArray)report["cases"];
			Assert.Equal(5, cases.Count);
			foreach (JToken c in cases)
			{
				Assert.Equal("kit-cells", (string)c["fixture"]);
				byte[] png = File.ReadAllBytes(Path.Combine(dir, (string)c["png"]));
				// Each picture must start with the first four bytes of the PNG signature.
				Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
			}
		}
	}
}
