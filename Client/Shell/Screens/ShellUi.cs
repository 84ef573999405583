using System;
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens;

/// <summary>
/// Small construction helpers for shell screens.
/// </summary>
public static class ShellUi
{
    /// <summary>Root class of a top-level screen.</summary>
    public const string ScreenClass = "shell-screen";

    public const string EnterKey = "ENTER";

    /// <summary>Builds a top-level screen root: a full-screen <c>hud-root</c>, positioned by CSS.</summary>
    public static VisualElement Screen(string name, string classes)
    {
        var root = new VisualElement { name = name };
        root.AddToClassList("hud-root");
        root.AddToClassList(ScreenClass);
        AddClasses(root, classes);
        return root;
    }

    public static VisualElement El(VisualElement parent, string classes, bool pickable = false)
    {
        // Children default to ignoring the pointer so clicks reach whatever lies beneath; pass
        // pickable for hit targets.
        var e = new VisualElement { pickingMode = pickable ? PickingMode.Position : PickingMode.Ignore };
        AddClasses(e, classes);
        // A null parent is allowed, and the element is returned detached.
        parent?.Add(e);
        return e;
    }

    public static ShellText Text(VisualElement parent, string classes, string text = null, bool upper = false)
    {
        var label = new ShellText();
        AddClasses(label, classes);
        if (text != null)
        {
            if (upper) label.SetUpper(text);
            else label.Set(text);
        }
        parent?.Add(label);
        return label;
    }

    public static HudButton Button(VisualElement parent, string classes, Action onClick, string upperText = null)
    {
        var button = new HudButton(onClick);
        AddClasses(button, classes);
        if (upperText != null) button.SetUpper(upperText);
        parent?.Add(button);
        return button;
    }

    /// <summary>Floods a gradient under content, behind everything already in <paramref name="parent"/>.</summary>
    public static HudGradient Fill(VisualElement parent, string classes)
    {
        var fill = new HudGradient();
        fill.AddToClassList("shell-fill");
        AddClasses(fill, classes);
        // Inserted at index 0 so it comes before the existing children and draws beneath them.
        // Unlike the other builders, parent must not be null.
        parent.Insert(0, fill);
        return fill;
    }

    public static HudFrame Frame(VisualElement parent, string classes, bool pickable = true)
    {
        var frame = new HudFrame { pickingMode = pickable ? PickingMode.Position : PickingMode.Ignore };
        AddClasses(frame, classes);
        parent?.Add(frame);
        return frame;
    }

    /// <summary>An embedded frame's own header — the shell's one strip recipe.</summary>
    public static HudFrame FrameHeader(VisualElement frame, string title)
    {
        var header = new HudFrame { name = "header", pickingMode = PickingMode.Ignore };
        header.AddToClassList("hud-frame-header");
        El(header, "hud-frame-header__mark");
        var label = new Label
        {
            pickingMode = PickingMode.Ignore,
            displayTooltipWhenElided = false,
        };
        // Invariant casing keeps the header text the same in every locale. A null title throws
        // here.
        label.text = title.ToUpperInvariant();
        header.Add(label);
        frame.Add(header);
        return header;
    }

    public static TextField Field(VisualElement parent, string classes, int maxLength)
    {
        // Not delayed, so the value changes on every keystroke rather than on commit.
        var field = new TextField { maxLength = maxLength, isDelayed = false };
        AddClasses(field, classes);
        parent?.Add(field);
        return field;
    }

    /// <summary>
    /// Rewrites a field's text from a retained per-pump source, without disturbing the ongoing edit.
    /// A focused field is never rewritten, so edits are uninterrupted and the caret stays put.
    /// </summary>
    public static void Sync(TextField field, string value)
    {
        if (field.focusController?.focusedElement == field) return;
        // A null source is written as an empty string.
        if (field.value != value) field.SetValueWithoutNotify(value ?? "");
    }

    /// <summary>
    /// Shows or hides an element by its <c>display</c> style.
    /// </summary>
    public static void Show(VisualElement e, bool show) => HudText.SetDisplay(e, show);
    public static void SetClass(VisualElement e, string className, bool on) => HudText.SetClass(e, className, on);

    /// <summary>
    /// Sets a single-colour swatch fill, returning unchanged when it already shows <paramref name="colour"/>.
    /// </summary>
    public static void SetSwatch(VisualElement e, Color colour)
    {
        // Skips the write only when an inline colour is already set to this value. A colour that
        // comes only from CSS leaves the keyword defined, so it is always overwritten the first
        // time.
        if (e.style.backgroundColor.keyword == StyleKeyword.Undefined &&
            e.style.backgroundColor.value == colour) return;
        e.style.backgroundColor = colour;
    }

    /// <summary>
    /// Installs the hover-tooltip layer into the panel of <paramref name="inPanel"/> unless it is not
    /// attached or already has one.
    /// </summary>
    public static void EnsureTooltipLayer(VisualElement inPanel)
    {
        IPanel panel = inPanel.panel;
        // An element that is not attached has no panel, and the For check keeps each panel to a
        // single layer.
        if (panel == null || HudTooltip.For(panel) != null) return;
        HudTooltip.Install(panel.visualTree);
    }

    public static void TooltipLayerOnAttach(VisualElement root)
    {
        // Deferred until attach because the panel is null before then. This runs on every
        // re-attach, and EnsureTooltipLayer's check stops duplicates.
        root.RegisterCallback<AttachToPanelEvent>(_ => EnsureTooltipLayer(root));
    }

    private static void AddClasses(VisualElement e, string classes)
    {
        if (string.IsNullOrEmpty(classes)) return;
        // Classes are dot-separated, so "shell-error.shell-tutorial-error" adds two. Empty parts
        // from leading or doubled dots are ignored.
        foreach (string part in classes.Split('.'))
        {
            if (part.Length > 0) e.AddToClassList(part);
        }
    }
}
