using System;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>The wide HUD rectangle: a HudButton holding a full-size
    /// <see cref="HudFrame"/>, a body column (title over an optional note),
    /// an inset action keycap and a chevron glyph shown by the
    /// <see cref="Chevron"/> class toggle. Tint it with <see cref="Tone"/>.</summary>
    [UxmlElement]
    public partial class HudPlate : HudButton
    {
        public const string PlateClass = "hud-plate";
        public const string ChevronClass = "chevron";

        private readonly HudFrame frame;
        private readonly Label title;
        private readonly Label note;
        private readonly HudKeycap keycap;
        private string lastTitle;
        /// <summary>
        /// Accent is added in the constructor so the first SwapTone has a matching class to remove.
        /// </summary>
        private HudKitTone tone = HudKitTone.Accent;

        public HudPlate()
        {
            AddToClassList(PlateClass);
            AddToClassList(HudKit.ToneClass(tone));
            // Children draw in add order, so the frame goes first and sits behind the body, keycap
            // and chevron.
            frame = HudFrame.Fill();
            frame.name = "frame";
            Add(frame);
            var body = new VisualElement { name = "body", pickingMode = PickingMode.Ignore };
            body.AddToClassList("hud-plate__body");
            Add(body);
            title = new Label { name = "title", pickingMode = PickingMode.Ignore, displayTooltipWhenElided = false };
            title.AddToClassList("hud-plate__title");
            body.Add(title);
            note = new Label { name = "note", pickingMode = PickingMode.Ignore, displayTooltipWhenElided = false };
            note.AddToClassList("hud-plate__note");
            // Hidden until SetNote receives non-empty text.
            HudText.SetDisplay(note, false);
            body.Add(note);
            keycap = new HudKeycap { name = "keycap" };
            keycap.AddToClassList("hud-plate__keycap");
            // An empty literal hides the keycap and leaves it unbound until Bind or a non-empty
            // SetLiteral.
            keycap.SetLiteral("");
            Add(keycap);
            // Directional affordance: the chevron glyph, drawn as a CSS
            // background and shown by the chevron class.
            var caret = new VisualElement { name = ChevronClass, pickingMode = PickingMode.Ignore };
            caret.AddToClassList("glyph");
            caret.AddToClassList("glyph-chevron");
            caret.AddToClassList("hud-plate__chevron");
            Add(caret);
        }

        /// <summary>Class-toggle for the primary-CTA chevron. The CSS rule
        /// owns all visuals.</summary>
        public bool Chevron
        {
            get { return ClassListContains(ChevronClass); }
            set { HudText.SetClass(this, ChevronClass, value); }
        }

        /// <summary>
        /// The handler is added to clicked; it is never removed here.
        /// </summary>
        public HudPlate(Action onClick) : this() { clicked += onClick; }

        /// <summary>The rectangle itself.</summary>
        public HudFrame Frame { get { return frame; } }

        /// <summary>The inset action keycap.</summary>
        public HudKeycap Keycap { get { return keycap; } }

        public HudKitTone Tone
        {
            get { return tone; }
            set
            {
                HudKit.SwapTone(this, tone, value);
                tone = value;
            }
        }

        /// <summary>
        /// lastTitle is the SetUpper state for the title label alone.
        /// </summary>
        public void SetTitle(string value) { HudText.SetUpper(title, value, ref lastTitle); }

        /// <summary>Blank (or null) also vanishes the row.</summary>
        public void SetNote(string value)
        {
            HudText.Set(note, value);
            // Only null and "" hide the row; whitespace-only text stays visible.
            HudText.SetDisplay(note, !string.IsNullOrEmpty(value));
        }

        [Serializable]
        public new class UxmlSerializedData : HudButton.UxmlSerializedData
        {
            public override object CreateInstance() { return new HudPlate(); }
        }
    }
}
