using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    // The shared stylesheet holds the tone rules; these are the dynamic
    // class swaps that stay in C#. Every class string below mirrors those
    // rules.

    /// <summary>The style-guide color key as C#. Each member maps 1:1 to a
    /// <c>.kit-*</c> rule; swap members with <see cref="HudKit.SwapTone"/>
    /// and read back the class with <see cref="HudKit.ToneClass"/>, never by
    /// hardcoding a class string.</summary>
    public enum HudKitTone
    {
        /// <summary>
        /// Ordinals index ToneClasses in HudKit. Reordering or inserting a member needs the same
        /// edit in that array, or the wrong class gets applied.
        /// </summary>
        Neutral,
        Accent,
        Good,
        Caution,
        Warn,
        Bad,
    }

    /// <summary>Class-string vocabulary of the style-guide components.</summary>
    public static class HudKit
    {
        public const string Primary = "primary";
        public const string Secondary = "secondary";
        public const string Ghost = "ghost";
        public const string Danger = "danger";

        // Array index must equal the HudKitTone ordinal; pinned by hand.
        private static readonly string[] ToneClasses =
        {
            "kit-neutral", "kit-accent", "kit-good", "kit-caution",
            "kit-warn", "kit-bad",
        };

        /// <summary>The CSS class pinning <paramref name="tone"/>, callable
        /// by screens that dress plain Labels.</summary>
        public static string ToneClass(HudKitTone tone) { return ToneClasses[(int)tone]; }

        /// <summary>Repaint <paramref name="element"/>'s tone from
        /// <paramref name="from"/> to <paramref name="to"/> -- the zero-garbage
        /// idiom for status color swaps: exactly two class entries change,
        /// nothing string-allocates. A no-op when equal.</summary>
        public static void SwapTone(VisualElement element, HudKitTone from, HudKitTone to)
        {
            // The caller must pass the tone currently applied; a wrong from leaves its class on
            // the element next to the new one.
            if (from == to) return;
            // A value outside the enum range throws IndexOutOfRangeException here.
            element.RemoveFromClassList(ToneClasses[(int)from]);
            element.AddToClassList(ToneClasses[(int)to]);
        }
    }

    /// <summary>Text element carrying one of the kit's tone-* classes,
    /// swapped through <see cref="Tone"/>. <see cref="SetNumber"/> skips
    /// unchanged values unless <see cref="HudText.Naive"/> is set.</summary>
    [UxmlElement]
    public class HudLabel : Label
    {
        public const string ClassName = "hud-label";

        // Array index must equal the HudTone ordinal; pinned by hand.
        private static readonly string[] ToneClasses =
        {
            "tone-body", "tone-hi", "tone-text", "tone-muted",
            "tone-dim", "tone-accent", "tone-warn", "tone-caution", "tone-good",
        };

        private HudTone tone;
        private string lastUpperSource;
        /// <summary>
        /// NaN means no number shown yet, so the first SetNumber with a real value always formats.
        /// </summary>
        private double lastNumber = double.NaN;

        public HudLabel()
        {
            AddToClassList(ClassName);
            // The tone field defaults to ordinal 0, matching this class. The tone constructor then
            // swaps through the setter, which skips a default tone.
            AddToClassList(ToneClasses[0]);
            pickingMode = PickingMode.Ignore;
            displayTooltipWhenElided = false;
        }

        public HudLabel(HudTone tone) : this() { Tone = tone; }

        [Serializable]
        public new class UxmlSerializedData : Label.UxmlSerializedData
        {
            [SerializeField]
            private HudTone Tone;

            [SerializeField]
            [UxmlIgnore]
            [HideInInspector]
            private UxmlAttributeFlags Tone_UxmlAttributeFlags;

            [RegisterUxmlCache]
            [System.Diagnostics.Conditional("UNITY_EDITOR")]
            public static void Register()
            {
                // Registers the "tone" UXML attribute name; the Conditional attribute drops this
                // call outside the editor.
                UxmlDescriptionCache.RegisterType(typeof(UxmlSerializedData),
                    new[] { new UxmlAttributeNames("Tone", "tone", null, Array.Empty<string>()) }, false);
            }

            public override object CreateInstance() { return new HudLabel(); }

            public override void Deserialize(object obj)
            {
                base.Deserialize(obj);
                var label = (HudLabel)obj;
                // Tone is written only when the UXML sets the attribute; otherwise the
                // constructor's tone-body stays.
                if (ShouldWriteAttributeValue(Tone_UxmlAttributeFlags))
                    label.Tone = Tone;
            }
        }

        [UxmlAttribute]
        public HudTone Tone
        {
            get { return tone; }
            set
            {
                if (tone == value) return;
                RemoveFromClassList(ToneClasses[(int)tone]);
                tone = value;
                AddToClassList(ToneClasses[(int)tone]);
            }
        }

        public void Set(string value)
        {
            // Set writes arbitrary text, so forgetting the number makes the next SetNumber rewrite
            // even a repeated value.
            lastNumber = double.NaN;
            HudText.Set(this, value);
        }

        public void SetUpper(string value) { HudText.SetUpper(this, value, ref lastUpperSource); }

        /// <summary>Formats and shows <paramref name="value"/>; an unchanged
        /// value skips the format call unless HudText.Naive is set.</summary>
        public void SetNumber(double value, Func<double, string> format)
        {
            // Naive forces the format call every time.
            if (!HudText.Naive && value.Equals(lastNumber)) return;
            lastNumber = value;
            text = format(value);
        }
    }
}
