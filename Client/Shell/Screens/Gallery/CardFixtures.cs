/*
 * Registers two gallery fixtures for card screens and card widgets, and supplies the profile and
 * lobby data they bind. CardScreensFixture mounts the home screen for collection states and the
 * lobby screen for all other states. It then drives the deck, pick and rewards panels into the
 * named state. HudCardsFixture lays bare HudCard widgets in a wrapping row. Both set
 * HudCard.InstantMotion to true before building and reset it to false in the stage Cleanup. Lobby
 * builds on ShellFixtures.Lobby and attaches Profile(2, false), which the pick and rewards states
 * later replace.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Hud;

namespace Perimeter.Client.Shell.Screens.Gallery
{
    using Perimeter.Client.Hud.Gallery;

    // The three Perimeter screens of this tranche reach every card state. The lives are fixed, so
    // the same battery passes in either language.
    public static class CardFixtures
    {
        /// <summary>
        /// Unity calls this at subsystem registration, before the first scene loads. Each key maps
        /// to a factory, so every call of a factory yields a fresh fixture object.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            GalleryFixtures.Register("shell-cards", () => new CardScreensFixture());
            GalleryFixtures.Register("hud-cards", () => new HudCardsFixture());
        }

        // One loadout string per bench member; the lobby bar reads these.
        public const string CommanderLoadout = "light-laser-turret,missile-tower,gun-turret,mortar,auto-laser-turret,picket,dragoon,ranger,warden";
        /// <summary>
        /// Splits into five builder entries; Lobby also gives it to member 1, and the deck-builder
        /// state uses it for member 0.
        /// </summary>
        public const string BuilderLoadout = "belt-mk2,efficient-extraction,expanded-depots,supply-drones,deep-extraction";

        /// <summary>
        /// Collects every catalog card whose Source is "start", then four fixed ids, then the tier
        /// rewards. The tier checks use &gt;=, so rewards accumulate: tierWon 2 adds super-mortar
        /// and railgun, 1 adds only super-mortar, and 0 or below adds neither. With offers true the
        /// profile carries two commander offers of three cards each; with false, an empty array. A
        /// null lastGained becomes an empty array, so that field is never null.
        /// </summary>
        public static Perimeter.Client.ProfileData Profile(int tierWon, bool offers, string[] lastGained = null)
        {
            var ids = new List<string>();
            foreach (var c in CardCatalog.All)
                if (c.Source == "start") ids.Add(c.Id);
            ids.Add("auto-laser-turret"); ids.Add("warden"); ids.Add("overcharge-projector");
            ids.Add("deep-extraction");
            if (tierWon >= 1) ids.Add("super-mortar");
            if (tierWon >= 2) ids.Add("railgun");

            return new Perimeter.Client.ProfileData {
                id = "0123456789abcdef0123456789abcdef",
                recoveryCode = "K7QM-2XWT-9HDP",
                unlocked = ids.ToArray(),
                tierWon = tierWon,
                loadouts = new Perimeter.Client.ProfileLoadouts {
                    commander = CommanderLoadout.Split(','),
                    builder = BuilderLoadout.Split(',')
                },
                offers = offers
                    ? new[] {
                        new Perimeter.Client.ProfileOffer { id = "o1", role = "commander",
                            cards = new[] { "beam-turret", "skyguard", "rapid-cannon" } },
                        new Perimeter.Client.ProfileOffer { id = "o2", role = "commander",
                            cards = new[] { "plasma-turrets", "lancer", "shield-bubble" } } }
                    : new Perimeter.Client.ProfileOffer[0],
                lastGained = lastGained ?? new string[0]
            };
        }

        /// <summary>
        /// Overwrites members 0 to 2 of the three-member lobby from ShellFixtures.Lobby, so that
        /// lobby must keep at least three members. Member 0 takes the given role and loadout with
        /// TierWon 2, and the threat tier is set to 2 of a maximum of 3.
        /// </summary>
        public static Perimeter.Client.Shell.AppState Lobby(int role, string loadout)
        {
            var app = ShellFixtures.Lobby(true);
            app.Members[0].Role = role;
            app.Members[0].Loadout = loadout;
            app.Members[0].TierWon = 2;
            // A builder picked itself five cards on the way here.
            app.Members[1].Loadout = BuilderLoadout;
            app.Members[1].TierWon = 0;
            // A remote client has no banked tier to say for it.
            app.Members[2].Loadout = "";
            app.Members[2].TierWon = -1;
            app.ThreatTier = 2;
            app.ThreatTierMax = 3;
            app.Profile = Profile(2, false);
            return app;
        }
    }

    /// <summary>
    /// Renders ten states: the collection pair on the home screen, and deck, pick and rewards
    /// variants on the lobby screen.
    /// </summary>
    internal sealed class CardScreensFixture : GalleryFixture
    {
        public override string Name { get { return "shell-cards"; } }
        public override string[] States
        {
            get { return new[] { "lobby", "deck-commander", "deck-builder", "deck-offline", "pick", "pick-chosen", "pick-kept",
                "rewards", "collection", "collection-builder" }; }
        }

        public override void Build(GalleryStage stage, string state)
        {
            HudCard.InstantMotion = true;

            // Both collection states take this branch and bind identical data: a profile at tier 2
            // with offers.
            if (state.StartsWith("collection", StringComparison.Ordinal))
            {
                var home = ShellFixtures.Mount(stage, new HomeScreen());
                var app = new Perimeter.Client.Shell.AppState { PlayerName = "Ada",
                    Profile = CardFixtures.Profile(2, true) };
                home.Bind(app, new ShellData());
                home.Collection.Open();
                // Closes the collection before clearing InstantMotion, so the next case starts
                // with motion back on.
                stage.Cleanup = delegate { home.Collection.Close(); HudCard.InstantMotion = false; };
                return;
            }

            var screen = ShellFixtures.Mount(stage, new LobbyScreen());
            Perimeter.Client.Shell.AppState lobbyState;
            // Only deck-builder and deck-offline differ. Every other state, including lobby, the
            // pick states and rewards, gets the commander loadout. deck-offline passes "*" as its
            // loadout, then drops the profile and marks it offline.
            switch (state)
            {
                case "deck-builder": lobbyState = CardFixtures.Lobby((int)Perimeter.Sim.Role.Builder, CardFixtures.BuilderLoadout); break;
                case "deck-offline":
                    lobbyState = CardFixtures.Lobby((int)Perimeter.Sim.Role.Commander, "*");
                    lobbyState.Profile = null;
                    lobbyState.ProfileOffline = true;
                    break;
                default: lobbyState = CardFixtures.Lobby((int)Perimeter.Sim.Role.Commander, CardFixtures.CommanderLoadout); break;
            }
            // These profile swaps must come before Bind. pick states gain offers, and rewards also
            // lists super-mortar and railgun as last gained, the two tier-2 rewards.
            if (state.StartsWith("pick", StringComparison.Ordinal)) lobbyState.Profile = CardFixtures.Profile(2, true);
            if (state == "rewards")
                lobbyState.Profile = CardFixtures.Profile(2, true, new[] { "super-mortar", "railgun" });

            screen.Bind(lobbyState, new ShellData());

            // The steps stack: pick-chosen opens the picks and then chooses 1, and pick-kept also
            // calls GalleryKept on top of that choice.
            if (state.StartsWith("deck", StringComparison.Ordinal)) screen.Deck.Open();
            if (state.StartsWith("pick", StringComparison.Ordinal) || state == "rewards") screen.Pick.OpenPicks();
            if (state == "pick-chosen" || state == "pick-kept") screen.Pick.GalleryChoose(1);
            if (state == "pick-kept") screen.Pick.GalleryKept();

            // Closes both panels whichever one the state opened.
            stage.Cleanup = delegate { screen.Deck.Close(); screen.Pick.Close(); HudCard.InstantMotion = false; };
        }
    }

    /// <summary>
    /// "sizes" shows four owned cards. Three carry a size class and the fourth carries none.
    /// "states" shows a selected card, a slotted card, a card with its back shown and two unowned
    /// cards.
    /// </summary>
    internal sealed class HudCardsFixture : GalleryFixture
    {
        public override string Name { get { return "hud-cards"; } }
        public override string[] States { get { return new[] { "sizes", "states" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            HudCard.InstantMotion = true;
            // Wrap lets cards flow onto new lines instead of overflowing the stage; the padding
            // offsets the row from the stage's top-left corner.
            var row = new UnityEngine.UIElements.VisualElement();
            row.style.flexDirection = UnityEngine.UIElements.FlexDirection.Row;
            row.style.flexWrap = UnityEngine.UIElements.Wrap.Wrap;
            row.style.paddingLeft = 40; row.style.paddingTop = 60;
            stage.Root.Add(row);

            if (state == "sizes")
            {
                Add(row, "railgun", true, "large", c => { });
                Add(row, "auto-laser-turret", true, "", c => { });
                Add(row, "deep-extraction", true, "small", c => { });
                Add(row, "warden", true, "medium", c => { });
            }
            else
            {
                Add(row, "beam-turret", true, "", c => c.Select());
                Add(row, "skyguard", true, "", c => c.SetSlotted(true));
                Add(row, "bastion", false, "", c => { });
                Add(row, "shield-bubble", true, "", c => c.ShowBack());
                Add(row, "excavation-robotics", false, "", c => { });
            }
            stage.Cleanup = delegate { HudCard.InstantMotion = false; };
        }

        /// <summary>
        /// An empty size adds no class, so the card keeps its default styling. The card is bound
        /// and parented before the then callback runs, so state calls such as Select act on a live,
        /// bound card. The 40-unit right and bottom margins space the cards within the wrapping
        /// row.
        /// </summary>
        static void Add(UnityEngine.UIElements.VisualElement row, string id, bool owned, string size,
            Action<HudCard> then)
        {
            var card = new HudCard();
            if (size.Length > 0) card.AddToClassList(size);
            card.style.marginRight = 40; card.style.marginBottom = 40;
            card.Bind(CardCatalog.Get(id), owned);
            row.Add(card);
            then(card);
        }
    }
}
