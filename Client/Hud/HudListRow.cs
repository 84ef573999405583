/*
 * Builds a clickable list row on HudButton with three children in order: a title label in the text
 * tone, a note label in the muted tone, and an empty trail container that callers fill through
 * Trail.
 */
using System;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>The common list-menu row: a HudButton with a title over a
    /// muted note and a trailing marker slot.</summary>
    [UxmlElement]
    public partial class HudListRow : HudButton
    {
        public const string RowClass = "hud-list-row";

        private readonly HudLabel title;
        private readonly HudLabel note;
        private readonly VisualElement trail;

        public HudListRow()
        {
            AddToClassList(RowClass);
            title = new HudLabel(HudTone.Text) { name = "title" };
            title.AddToClassList("hud-list-row__title");
            Add(title);
            note = new HudLabel(HudTone.Muted) { name = "note" };
            note.AddToClassList("hud-list-row__note");
            Add(note);
            // The trail ignores picking, so pointer events over the bare container reach the row;
            // elements added to it keep their own picking mode.
            trail = new VisualElement { name = "trail", pickingMode = PickingMode.Ignore };
            trail.AddToClassList("hud-list-row__trail");
            Add(trail);
        }

        public HudListRow(Action onClick) : this() { clicked += onClick; }

        /// <summary>The trailing marker slot.</summary>
        public VisualElement Trail { get { return trail; } }

        /// <summary>
        /// HudLabel.Set also clears the label's cached number, so a later SetNumber on the same
        /// label always reformats.
        /// </summary>
        public void SetTitle(string value) { title.Set(value); }

        public void SetNote(string value) { note.Set(value); }

        [Serializable]
        public new class UxmlSerializedData : HudButton.UxmlSerializedData
        {
            public override object CreateInstance() { return new HudListRow(); }
        }
    }
}
