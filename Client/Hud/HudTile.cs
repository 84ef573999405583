using System;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>The common square tile: a HudButton with an art well, a
    /// gradient glow, a corner keycap, a lock glyph, the name, and a
    /// two-part cost footer (mass in the good tone, energy in the caution
    /// tone). Armed and locked are class toggles, no re-render.</summary>
    [UxmlElement]
    public partial class HudTile : HudButton
    {
        public const string TileClass = "hud-tile";
        public const string LockedClass = "locked";

        private readonly VisualElement art;
        private readonly HudGradient glow;
        private readonly HudKeycap keycap;
        private readonly VisualElement lockMark;
        private readonly HudLabel title;
        private readonly HudLabel mass;
        private readonly HudLabel energy;

        public HudTile()
        {
            AddToClassList(TileClass);
            // Children draw in add order: art at the bottom, then glow, keycap, lock glyph and
            // title, with the cost footer on top.
            art = new VisualElement { name = "art", pickingMode = PickingMode.Ignore };
            art.AddToClassList("hud-tile__art");
            Add(art);
            glow = new HudGradient { name = "glow" };
            glow.AddToClassList("hud-tile__glow");
            Add(glow);
            keycap = new HudKeycap { name = "keycap" };
            keycap.AddToClassList("hud-tile__keycap");
            // An empty literal hides the corner keycap until Bind or a non-empty SetLiteral.
            keycap.SetLiteral("");
            Add(keycap);
            lockMark = new VisualElement { name = "lock", pickingMode = PickingMode.Ignore };
            lockMark.AddToClassList("glyph");
            lockMark.AddToClassList("glyph-lock");
            lockMark.AddToClassList("hud-tile__lock");
            Add(lockMark);
            title = new HudLabel(HudTone.Text) { name = "title" };
            title.AddToClassList("hud-tile__title");
            Add(title);
            // Cost: mass then energy. No labels; the text tone tells the
            // two apart.
            var cost = new VisualElement { name = "cost", pickingMode = PickingMode.Ignore };
            cost.AddToClassList("hud-tile__cost");
            // The tones carry the meaning: mass is good and energy is caution, since the footer
            // has no captions.
            mass = new HudLabel(HudTone.Good) { name = "mass" };
            mass.AddToClassList("hud-tile__mass");
            cost.Add(mass);
            energy = new HudLabel(HudTone.Caution) { name = "energy" };
            energy.AddToClassList("hud-tile__energy");
            cost.Add(energy);
            Add(cost);
        }

        /// <summary>
        /// The handler is added to clicked; it is never removed here.
        /// </summary>
        public HudTile(Action onClick) : this() { clicked += onClick; }

        /// <summary>The art well; icon classes and background layers go
        /// on this element.</summary>
        public VisualElement Art { get { return art; } }

        /// <summary>The corner keycap chip.</summary>
        public HudKeycap Keycap { get { return keycap; } }

        /// <summary>Armed paint is the button's selected state: one class
        /// toggle, every property riding <see cref="HudButton"/>'s Selected
        /// rules.</summary>
        public bool Armed
        {
            get { return Selected; }
            // Armed and Selected are the same state; setting one changes the other.
            set { Selected = value; }
        }

        public bool Locked
        {
            get { return ClassListContains(LockedClass); }
            // Only a class toggle here; the lock glyph and any locked look come from the
            // stylesheet.
            set { HudText.SetClass(this, LockedClass, value); }
        }

        /// <summary>Faux-caps via <see cref="HudText.SetUpper"/>, so callers
        /// may pass the natural name and rely on the tile's caps styling.
        /// </summary>
        public void SetTitle(string value) { title.SetUpper(value); }

        public void SetCost(string massText, string energyText)
        {
            // Each Set also clears that label's cached number.
            mass.Set(massText);
            energy.Set(energyText);
        }

        [Serializable]
        public new class UxmlSerializedData : HudButton.UxmlSerializedData
        {
            public override object CreateInstance() { return new HudTile(); }
        }
    }
}
