/*
 * Renders one game card as a UI Toolkit element tree and animates it. Bind fills the labels, chip,
 * artwork and stat rows from a CardInfo and toggles the USS classes that style the card. The
 * motion methods (Deal, Reveal, Hide, Select, Pulse, Dismiss, Restore and hover) only set targets
 * or start times and then call Kick. Kick starts or resumes a 16 ms scheduled Step. Step eases the
 * current values toward their targets, advances the timed deal, flip, ring and sheen phases,
 * writes the result through Apply, and pauses itself once nothing is still moving. With
 * InstantMotion set, Kick and the motion methods snap straight to their end values.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// A single card rendered as a VisualElement tree, with its deal, flip, ring and sheen motion
    /// driven by card state changes.
    /// </summary>
    public class HudCard : VisualElement
    {
        public const string ClassName = "hud-card";
        public const string StyleSheet = "Cards";

        /// <summary>
        /// When set, the deal/flip/ring/sheen motion and the hover lift snap instead of animating.
        /// </summary>
        public static bool InstantMotion;

        /// <summary>
        /// Raised by the click callback, and only while Interactive is true and the card has not
        /// been dismissed.
        /// </summary>
        public event Action<HudCard> Clicked;

        public CardInfo Card { get; private set; }
        public bool Owned { get; private set; }
        public bool FaceUp { get; private set; } = true;

        public object Tag;

        /// <summary>
        /// Durations, in seconds, of the timed phases, measured against realtimeSinceStartup.
        /// </summary>
        private const float FlipSeconds = 0.42f;
        private const float DealSeconds = 0.46f;
        private const float RingSeconds = 0.7f;
        private const float SheenSeconds = 0.9f;
        private const float Follow = 14f; // per-second ease rate for the hover/grow targets
        /// <summary>
        /// Labelled stat rows at or past this index get the "extra" class; with 1, every labelled
        /// row after the first is extra.
        /// </summary>
        private const int MediumStatRows = 1;

        private readonly HudFrame aura;
        private readonly VisualElement body;
        private readonly VisualElement back;
        private readonly VisualElement front;
        private readonly HudChip kind;
        private readonly Label source;
        private readonly VisualElement art;
        private readonly VisualElement sheen;
        private readonly Label title;
        private readonly Label tagLine;
        private readonly Label effect;
        private readonly VisualElement stats;
        private readonly Label foot;
        private readonly VisualElement lockBox;
        private readonly Label lockHint;
        private readonly HudFrame ring;

        /// <summary>
        /// Created on the first animated Kick, then paused and resumed rather than recreated.
        /// </summary>
        private IVisualElementScheduledItem ticker;
        /// <summary>
        /// Time of the previous Step, or of the Kick that resumed it, used to work out each frame's
        /// dt.
        /// </summary>
        private float last;

        private bool interactive;
        private bool hovered;
        private bool selected;
        private bool dismissed;

        // Current and target values of the card's outward motion; stepped toward their targets per
        // frame and applied as CSS transform + opacity.
        private float lift;
        private float liftTarget;
        private float grow = 1, growTarget = 1;
        private float glow, glowTarget;
        private float fade = 1, fadeTarget = 1;
        private float drop, dropTarget;

        /// <summary>
        /// Start times in realtimeSinceStartup seconds, which may lie in the future to apply a
        /// delay; -1 means the phase is idle.
        /// </summary>
        private float dealAt = -1f;
        private float flipAt = -1f;
        /// <summary>
        /// Direction of the pending flip; flipSwapped records that the midpoint face change has
        /// already happened, so it happens only once per flip.
        /// </summary>
        private bool flipToFront;
        private bool flipSwapped;
        private float ringAt = -1f;
        private float sheenAt = -1f;
        /// <summary>
        /// Halo flash strength, set to 1 and decayed by Step at 1.6 per second, which takes about
        /// 0.63 s to reach zero.
        /// </summary>
        private float burst;

        public HudCard()
        {
            AddToClassList(ClassName);
            HudPanelStyles.Apply(this, StyleSheet);
            // Position picking lets the card's own rect receive pointer enter, leave and click,
            // while the labels created here use Ignore so they never take those events.
            pickingMode = PickingMode.Position;

            // The aura and ring are siblings of the body rather than its children, so Apply copies
            // the body's translate and scale onto them to keep them aligned.
            aura = HudFrame.Fill();
            aura.AddToClassList("hud-card__aura");
            Add(aura);

            // The body holds both faces and is the element that carries the motion transform.
            body = HudTree.Box(this, "hud-card__body");

            // Back of the card, shown only while the card is face down.
            back = HudTree.Box(body, "hud-card__back");
            HudFrame backFrame = HudFrame.Fill();
            backFrame.AddToClassList("hud-card__back-frame");
            back.Add(backFrame);
            HudStripes backStripes = new HudStripes { pickingMode = PickingMode.Ignore };
            backStripes.AddToClassList("hud-card__back-stripes");
            back.Add(backStripes);
            HudTree.Box(HudTree.Box(back, "hud-card__emblem"), "hud-card__emblem-inner");
            // Every face-down card says the game, regardless of its kind.
            Label backText = new Label("Perimeter".ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
            backText.AddToClassList("hud-card__back-text");
            back.Add(backText);

            front = HudTree.Box(body, "hud-card__front");
            HudFrame frame = HudFrame.Fill();
            frame.AddToClassList("hud-card__frame");
            front.Add(frame);

            VisualElement top = HudTree.Box(front, "hud-card__top");
            kind = new HudChip();
            kind.AddToClassList("hud-card__kind");
            top.Add(kind);
            HudTree.Box(top, "hud-card__spacer");
            source = new Label { pickingMode = PickingMode.Ignore };
            source.AddToClassList("hud-card__source");
            top.Add(source);

            VisualElement well = HudTree.Box(front, "hud-card__well");
            HudTree.Box(well, "hud-card__well-glow");
            art = HudTree.Box(well, "hud-card__art");
            sheen = HudTree.Box(well, "hud-card__sheen");

            title = new Label { pickingMode = PickingMode.Ignore };
            title.AddToClassList("hud-card__name");
            front.Add(title);
            tagLine = new Label { pickingMode = PickingMode.Ignore };
            tagLine.AddToClassList("hud-card__tag");
            front.Add(tagLine);
            effect = new Label { pickingMode = PickingMode.Ignore };
            effect.AddToClassList("hud-card__effect");
            front.Add(effect);
            stats = HudTree.Box(front, "hud-card__stats");
            foot = new Label { pickingMode = PickingMode.Ignore };
            foot.AddToClassList("hud-card__foot");
            front.Add(foot);

            lockBox = HudTree.Box(front, "hud-card__lock");
            VisualElement lockMark = HudTree.Box(lockBox, "glyph");
            lockMark.AddToClassList("glyph-lock");
            lockMark.AddToClassList("hud-card__lock-mark");
            lockHint = new Label { pickingMode = PickingMode.Ignore };
            lockHint.AddToClassList("hud-card__lock-hint");
            lockBox.Add(lockHint);

            ring = HudFrame.Fill();
            ring.AddToClassList("hud-card__ring");
            Add(ring);

            RegisterCallback<PointerEnterEvent>(_ => SetHover(true));
            RegisterCallback<PointerLeaveEvent>(_ => SetHover(false));
            RegisterCallback<ClickEvent>(_ =>
            {
                if (interactive && !dismissed)
                {
                    Clicked?.Invoke(this);
                }
            });
            // Pausing on detach stops Step from running for a card that is no longer in a panel;
            // the next Kick resumes it.
            RegisterCallback<DetachFromPanelEvent>(_ => ticker?.Pause());
            // Writes the resting pose from the default field values, so a new card is visible and
            // unscaled before any motion starts.
            Apply();
        }

        public bool Interactive
        {
            get => interactive;
            set
            {
                interactive = value;
                HudText.SetClass(this, "interactive", value);
                // Turning interaction off drops any hover lift, because SetHover only lifts
                // interactive cards.
                if (!value)
                {
                    SetHover(false);
                }
            }
        }

        /// <summary>
        /// A null card clears every text and class, leaving an empty card. The owned flag only
        /// feeds the "locked" class, which marks a non-null card that is not owned.
        /// </summary>
        public void Bind(CardInfo card, bool owned)
        {
            Card = card;
            Owned = owned;

            HudText.SetClass(this, "commander", card != null && card.IsCommander);
            HudText.SetClass(this, "builder", card != null && !card.IsCommander);

            HudText.SetClass(this, "challenge", card?.Source == "challenge");
            HudText.SetClass(this, "pick", card?.Source == "pick");

            HudText.SetClass(this, "locked", card != null && !owned);
            kind.SetUpper(card == null ? "" : Copy.CardKind(card.Kind));
            kind.Tone = card == null ? HudKitTone.Neutral : card.IsCommander ? HudKitTone.Accent : HudKitTone.Good;
            source.text = Copy.CardSource(card).ToUpperInvariant();
            title.text = (card == null ? "" : card.Name).ToUpperInvariant();
            tagLine.text = (card?.Tag ?? "").ToUpperInvariant();
            // The detail line wins over the effect line when the card has one.
            effect.text = (card?.Detail != null ? card.Detail : card?.Effect) ?? "";
            BindStats(card);
            lockHint.text = card == null ? "" : Copy.CardUnlockHint(card);
            Icons.ApplyIcon(art, CardCatalog.Art(card));
            // Cards of kind "arm" get a fixed foot line, and every other kind shows its role text;
            // SetFoot upper-cases either one.
            SetFoot(card == null ? "" : card.Kind == "arm" ? "Always in play" : Copy.CardRole(card.Role));
        }

        private void BindStats(CardInfo card)
        {
            // Clearing first means a rebind replaces the previous stats instead of appending to
            // them.
            stats.Clear();
            // Only towers and units wear the stat-card styling.
            bool statCard = card != null && (card.Kind == "tower" || card.Kind == "unit");
            HudText.SetClass(this, "stat-card", statCard);

            // Stats with a glyph go into one shared facts row; the rest become labelled rows.
            VisualElement factRow = null;
            int rows = 0;
            foreach (CardStat stat in Copy.CardStats(card))
            {
                if (stat.Glyph != null)
                {
                    // The facts row is created on the first glyph stat, at that point in the stats
                    // box, and every later glyph stat is added to it.
                    factRow ??= HudTree.Box(stats, "hud-card__facts");
                    VisualElement chip = HudTree.Box(factRow, "hud-card__fact");
                    VisualElement statGlyph = HudTree.Box(chip, "glyph");
                    statGlyph.AddToClassList(stat.Glyph);
                    statGlyph.AddToClassList("hud-card__fact-glyph");
                    Label value = new Label(stat.Value) { pickingMode = PickingMode.Ignore };
                    value.AddToClassList("hud-card__fact-value");
                    chip.Add(value);
                    continue;
                }

                VisualElement row = HudTree.Box(stats, "hud-card__stat");
                // Rows past the first MediumStatRows are marked as extra.
                if (rows >= MediumStatRows)
                {
                    row.AddToClassList("extra");
                }

                // "first" marks the opening labelled row only when no glyph stat came before it.
                // For [glyph, labelled, labelled], the first labelled row gets no "first" and the
                // second gets "extra". For [labelled, glyph], the labelled row is "first" and the
                // facts row is placed after it.
                if (rows == 0 && factRow == null)
                {
                    row.AddToClassList("first");
                }

                rows++;
                Label label = new Label(stat.Label.ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("hud-card__stat-label");
                row.Add(label);
                Label value2 = new Label(stat.Value) { pickingMode = PickingMode.Ignore };
                value2.AddToClassList("hud-card__stat-value");
                row.Add(value2);
            }
        }

        public void SetFoot(string text) => foot.text = (text ?? "").ToUpperInvariant();

        /// <summary>
        /// The armory's equipped-copy cue.
        /// </summary>
        public void SetSlotted(bool slotted)
        {
            HudText.SetClass(this, "slotted", slotted);
            glowTarget = slotted ? 0.55f : hovered && interactive ? 0.6f : 0f;
            Kick();
        }

        /// <summary>Shows the back immediately, without a flip.</summary>
        public void ShowBack()
        {
            FaceUp = false;
            // Clearing flipAt cancels any pending or running flip, so Step will not swap the face
            // again at a midpoint.
            flipAt = -1f;
            Faces(false);
        }

        public void ShowFront()
        {
            FaceUp = true;
            flipAt = -1f;
            Faces(true);
        }

        /// <summary>The deal choreography: a card rises from under the table and settles.</summary>
        public void Deal(float delaySeconds)
        {
            // Dealing also resets selection and dismissal, so a reused card comes back clickable.
            dismissed = false;
            selected = false;
            HudText.SetClass(this, "selected", false);
            if (InstantMotion)
            {
                fade = fadeTarget = 1f;
                drop = dropTarget = 0f;
                Apply();
                return;
            }

            // Start pose: invisible, 90 px below rest and at 86% size. While dealAt is active,
            // fade and drop stay frozen and Apply interpolates from them by the deal's progress.
            fade = 0f;
            drop = 90f;
            grow = 0.86f;
            fadeTarget = 1f;
            dropTarget = 0f;
            growTarget = 1f;
            // The delay pushes dealAt into the future, and Step holds the deal's progress at 0
            // until that time.
            dealAt = Now() + delaySeconds;
            Kick();
        }

        public void Reveal(float delaySeconds)
        {
            if (InstantMotion)
            {
                ShowFront();
                return;
            }
            // The face actually changes, and FaceUp becomes true, only when Step reaches the
            // flip's midpoint.
            flipToFront = true;
            flipSwapped = false;
            flipAt = Now() + delaySeconds;
            Kick();
        }

        public void Hide(float delaySeconds)
        {
            if (InstantMotion)
            {
                ShowBack();
                return;
            }
            flipToFront = false;
            flipSwapped = false;
            flipAt = Now() + delaySeconds;
            Kick();
        }

        /// <summary>Chosen choice: the card is lifted, grown and highlighted.</summary>
        public void Select()
        {
            selected = true;
            HudText.SetClass(this, "selected", true);
            // A negative translate moves the card up. This -26 px lift is higher than the -12 px
            // hover lift, and SetHover leaves these targets alone while the card is selected.
            liftTarget = -26f;
            growTarget = 1.1f;
            glowTarget = 1f;
            if (!InstantMotion)
            {
                ringAt = Now();
                sheenAt = Now();
                burst = 1f;
            }
            Kick();
        }

        /// <summary>
        /// Re-arms the attention ring and plate sweep on a settled card.
        /// </summary>
        public void Pulse()
        {
            if (InstantMotion)
            {
                return;
            }
            ringAt = Now();
            sheenAt = Now();
            burst = 1f;
            Kick();
        }

        /// <summary>The rejected sibling: recedes and fades rather than disappearing.</summary>
        public void Dismiss()
        {
            // The dismissed flag blocks clicks and hover motion until Restore or Deal clears it.
            dismissed = true;
            HudText.SetClass(this, "dismissed", true);
            // A dismissed card sinks 60 px, shrinks to 90% and fades out, but keeps its place in
            // the layout.
            dropTarget = 60f;
            growTarget = 0.9f;
            fadeTarget = 0f;
            glowTarget = 0f;
            liftTarget = 0f;
            Kick();
        }

        /// <summary>Back to a resting, clickable card.</summary>
        public void Restore()
        {
            dismissed = false;
            selected = false;
            HudText.SetClass(this, "dismissed", false);
            HudText.SetClass(this, "selected", false);
            dropTarget = 0f;
            growTarget = 1f;
            fadeTarget = 1f;
            liftTarget = 0f;
            glowTarget = 0f;
            Kick();
        }

        private void SetHover(bool on)
        {
            hovered = on;
            HudText.SetClass(this, "is-hover", on && interactive);
            // The hovered flag and its class still update while the card is selected or dismissed,
            // but the motion targets stay as Select or Dismiss set them.
            if (selected || dismissed)
            {
                return;
            }
            bool lift = on && interactive;
            liftTarget = lift ? -12f : 0f;
            growTarget = lift ? 1.04f : 1f;
            // When hover ends, a slotted card falls back to its 0.55 slotted glow rather than to
            // none.
            glowTarget = lift ? 0.6f : ClassListContains("slotted") ? 0.55f : 0f;
            // The plate's catch sweeps as the player picks the card up, not on every card at rest.
            if (lift && FaceUp && !InstantMotion)
            {
                sheenAt = Now();
            }
            Kick();
        }

        private void Faces(bool up)
        {
            // Only one face is ever laid out, so a hidden face can never steal a tap from a
            // revealed one.
            front.style.display = up ? DisplayStyle.Flex : DisplayStyle.None;
            back.style.display = up ? DisplayStyle.None : DisplayStyle.Flex;
            HudText.SetClass(this, "face-down", !up);
        }

        /// <summary>
        /// realtimeSinceStartup ignores Time.timeScale, so card motion keeps running while the game
        /// is paused or slowed.
        /// </summary>
        private static float Now() => Time.realtimeSinceStartup;

        private void Kick()
        {
            if (InstantMotion)
            {
                lift = liftTarget;
                grow = growTarget;
                glow = glowTarget;
                fade = fadeTarget;
                drop = dropTarget;
                Apply();
                return;
            }

            // Resetting last here stops the first Step after an idle pause from treating the whole
            // idle gap as its dt.
            last = Now();
            if (ticker == null)
            {
                // A 16 ms interval gives roughly a 60 Hz tick.
                ticker = schedule.Execute(Step).Every(16);
            }
            else
            {
                ticker.Resume();
            }
        }

        private void Step()
        {
            float now = Now();
            // dt is capped at 0.05 s, so a frame hitch cannot move the values most of the way in
            // one step.
            float dt = Mathf.Clamp(now - last, 0f, 0.05f);
            last = now;
            // Frame-rate-independent ease factor: each Step closes fraction t of the remaining
            // gap. At dt = 0.016, t = 1 - exp(-0.224), about 0.20; at the 0.05 cap, t is about
            // 0.50.
            float t = 1f - Mathf.Exp(-Follow * dt);
            bool busy = false;

            // These defaults mean no deal in progress, no flip squeeze, and ring and sheen hidden
            // (-1).
            float dealT = 1f, flipScale = 1f, ringT = -1f, sheenT = -1f;

            if (dealAt >= 0f)
            {
                dealT = Mathf.Clamp01((now - dealAt) / DealSeconds);
                if (now < dealAt)
                {
                    dealT = 0f;
                }
                busy |= dealT < 1f;
                // When the deal completes, fade and drop are set to their resting values, so
                // normal easing continues from there.
                if (dealT >= 1f)
                {
                    dealAt = -1f;
                    fade = 1f;
                    drop = 0f;
                }
            }

            // While a deal runs, fade and drop stay frozen, and Apply derives opacity and offset
            // from dealT instead.
            if (dealAt < 0f)
            {
                fade = Approach(fade, fadeTarget, t, ref busy, 0.002f);
                drop = Approach(drop, dropTarget, t, ref busy, 0.1f);
            }
            lift = Approach(lift, liftTarget, t, ref busy, 0.1f);
            grow = Approach(grow, growTarget, t, ref busy, 0.001f);
            // Glow eases at 80% of the normal rate.
            glow = Approach(glow, glowTarget, t * 0.8f, ref busy, 0.003f);

            if (flipAt >= 0f)
            {
                // busy is forced for a scheduled flip, even during its delay, so the ticker keeps
                // running until the flip starts and ends.
                busy = true;
                float p = Mathf.Clamp01((now - flipAt) / FlipSeconds);
                if (now < flipAt)
                {
                    p = 0f;
                }

                // The face changes at the edge-on midpoint, so the artwork never shows a mirrored
                // back. Scale collapses to nothing and back.
                if (p >= 0.5f && !flipSwapped)
                {
                    flipSwapped = true;
                    FaceUp = flipToFront;
                    Faces(flipToFront);
                    if (flipToFront)
                    {
                        burst = 1f;     // the burst ring pairs with the reveal beat
                        sheenAt = now;  // and the plate's catch with the new artwork settling
                    }
                }
                // |cos(p·π)| is 1 at p = 0, 0 at p = 0.5 and 1 again at p = 1, which gives the
                // horizontal squeeze; p = 0.25 gives about 0.71.
                flipScale = Mathf.Abs(Mathf.Cos(p * Mathf.PI));
                if (p >= 1f)
                {
                    flipAt = -1f;
                    flipScale = 1f;
                }
            }

            if (burst > 0f)
            {
                burst = Mathf.Max(0f, burst - dt * 1.6f);
                busy = true;
            }

            if (ringAt >= 0f)
            {
                // Ring and sheen progress reaches Apply only while running; the -1 default tells
                // Apply to hide them.
                ringT = Mathf.Clamp01((now - ringAt) / RingSeconds);
                busy = true;
                if (ringT >= 1f)
                {
                    ringAt = -1f;
                }
            }

            if (sheenAt >= 0f)
            {
                sheenT = Mathf.Clamp01((now - sheenAt) / SheenSeconds);
                busy = true;
                if (sheenT >= 1f)
                {
                    sheenAt = -1f;
                }
            }

            Apply(dealT, flipScale, ringT, sheenT);

            if (!busy)
            {
                // Once every value has settled and no phase is active, the tick pauses so a
                // resting card costs nothing; any later motion call runs Kick to resume it.
                ticker?.Pause();
            }
        }

        private static float Approach(float value, float target, float k, ref bool busy, float epsilon)
        {
            // Snapping within epsilon ends the otherwise endless lerp, so busy can become false.
            // Each property has its own epsilon, such as 0.1 px for offsets and 0.001 for scale.
            if (Mathf.Abs(value - target) <= epsilon)
            {
                return target;
            }
            busy = true;
            return Mathf.Lerp(value, target, k);
        }

        private void Apply(float dealT = 1f, float flipScale = 1f, float ringT = -1f, float sheenT = -1f)
        {
            // A card dealt from the deck lands on a spring rather than easing flat: it overshoots
            // the resting pose and settles. `flipScale` carries the flip's edge-on squeeze; it
            // defaults to 1 so non-flip calls stay as they were.
            float landed = dealT >= 1f ? 1f : BackOut(dealT);
            // During a deal the drop offset is interpolated toward 0 by landed, and LerpUnclamped
            // lets the overshoot carry past 0. At dealT = 0.8, landed is about 1.047, so the 90 px
            // drop becomes about -4.2 px, slightly above rest.
            float lifted = lift + (dealAt >= 0f ? Mathf.LerpUnclamped(drop, 0f, landed) : drop);
            float rise = grow * (dealAt >= 0f ? Mathf.LerpUnclamped(0.86f, 1f, landed) : 1f);

            // One transform on the whole motion body, with the edge-on flip squeeze included.
            body.style.translate = new Translate(0, lifted);
            // X scale is floored at 0.02, so the flip's edge-on moment never produces a zero-width
            // scale.
            body.style.scale = new Scale(new Vector3(rise * Mathf.Max(0.02f, flipScale), rise, 1));

            // Deal opacity reaches 1 at dealT of about 0.45, roughly 0.21 s into the 0.46 s deal,
            // well before the card lands.
            style.opacity = dealAt >= 0f ? Mathf.Clamp01(dealT * 2.2f) : fade;

            // The hover/selection halo moves and scales with the card.
            float haloOpacity = Mathf.Clamp01(Mathf.Max(glow, burst));
            aura.style.opacity = haloOpacity;
            aura.style.translate = new Translate(0, lifted);
            aura.style.scale = new Scale(new Vector3(rise * Mathf.Max(0.02f, flipScale), rise, 1));

            if (ringT >= 0f && ringT < 1f)
            {
                // The burst ring expands and fades, moving with the card.
                float ease = 1f - Mathf.Pow(1f - ringT, 3f);
                ring.style.display = DisplayStyle.Flex;
                ring.style.opacity = 1f - ringT;
                ring.style.scale = new Scale(new Vector3(1f + 0.32f * ease, 1f + 0.22f * ease, 1));
                ring.style.translate = new Translate(0, lifted);
            }
            else
            {
                ring.style.display = DisplayStyle.None;
            }

            if (sheenT >= 0f && sheenT < 1f)
            {
                sheen.style.display = DisplayStyle.Flex;
                // The sheen slides from -60% to 130% of its parent's width, so it starts and ends
                // fully off the plate; its opacity follows sin(π·sheenT) and peaks at the
                // midpoint.
                sheen.style.left = Length.Percent(Mathf.Lerp(-60f, 130f, sheenT));
                sheen.style.opacity = Mathf.Sin(sheenT * Mathf.PI);
            }
            else
            {
                sheen.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Back-out easing returns 0 at t = 0 and 1 at t = 1, but goes above 1 in between, so the
        /// card overshoots; for example, t = 0.8 gives about 1.047.
        /// </summary>
        private static float BackOut(float t)
        {
            const float s = 1.70158f;
            float u = t - 1f;
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }
    }
}
