// Stand-in for the game's dialog API (PopupDialog, MultiOptionDialog, DialogGUI*), the editor's
// part list, the R&D building, KSP.Localization and the engine's UnityEngine.UI and EventSystems,
// written for this project from what src/ calls; not the game's or engine's code. Dialogs build
// their objects and hold their texts; nothing is drawn. Click presses a button as a player would.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class DialogGUIBase
{
    public string name = "";
    public string text = "";
    public readonly List<DialogGUIBase> children = new List<DialogGUIBase>();
    public GameObject uiItem;
    protected DialogGUIBase(params DialogGUIBase[] kids) { if (kids != null) children.AddRange(kids.Where(k => k != null)); }

    internal virtual void Build(Transform parent)
    {
        uiItem = new GameObject(GetType().Name);
        uiItem.transform.SetParent(parent, false);
        foreach (DialogGUIBase c in children) c.Build(uiItem.transform);
    }

    /// <summary>Every element under this one, depth first.</summary>
    public IEnumerable<DialogGUIBase> All() => new[] { this }.Concat(children.SelectMany(c => c.All()));
}

public class DialogGUILabel : DialogGUIBase
{
    public DialogGUILabel(string message, bool expandW = false, bool expandH = false) { text = message; }
    public DialogGUILabel(string message, float width, float height) { text = message; }
}

public class DialogGUIButton : DialogGUIBase
{
    readonly Callback onSelected;
    readonly bool dismissOnSelect;
    public DialogGUIButton(string label, Callback onSelected, bool dismissOnSelect) { text = label; this.onSelected = onSelected; this.dismissOnSelect = dismissOnSelect; }
    public DialogGUIButton(string label, Callback onSelected, float w, float h, bool dismissOnSelect) : this(label, onSelected, dismissOnSelect) { }
    internal bool Press() { onSelected?.Invoke(); return dismissOnSelect; }
}

public delegate void Callback();

public class DialogGUIImage : DialogGUIBase
{
    public Texture image;
    public DialogGUIImage(Vector2 size, Vector2 position, Color tint, Texture image) { this.image = image; }
}

public class DialogGUIHorizontalLayout : DialogGUIBase { public DialogGUIHorizontalLayout(params DialogGUIBase[] kids) : base(kids) { } }

public class DialogGUIVerticalLayout : DialogGUIBase
{
    public DialogGUIVerticalLayout(params DialogGUIBase[] kids) : base(kids) { }
    public DialogGUIVerticalLayout(float minW, float minH, float spacing, RectOffset pad, TextAnchor anchor, params DialogGUIBase[] kids) : base(kids) { }
}

public class DialogGUIGridLayout : DialogGUIBase
{
    public DialogGUIGridLayout(RectOffset pad, Vector2 cell, Vector2 spacing, GridLayoutGroup.Corner corner, GridLayoutGroup.Axis axis, TextAnchor anchor,
        GridLayoutGroup.Constraint constraint, int count, params DialogGUIBase[] kids) : base(kids) { }
}

public class DialogGUIContentSizer : DialogGUIBase
{
    public DialogGUIContentSizer(ContentSizeFitter.FitMode h, ContentSizeFitter.FitMode v, bool useParent) { }
}

public class DialogGUIScrollList : DialogGUIBase
{
    public DialogGUIScrollList(Vector2 size, bool hScroll, bool vScroll, DialogGUIBase content) : base(content) { }
    /// <summary>
    /// This stub builds the list's child elements under the scroll object itself and leaves the new
    /// content object empty, while the game places the list's elements inside the scroll view's
    /// content.
    /// </summary>
    internal override void Build(Transform parent)
    {
        base.Build(parent);
        ScrollRect sr = uiItem.AddComponent<ScrollRect>();
        sr.content = (RectTransform)new GameObject("content", typeof(RectTransform)).transform;
        sr.content.SetParent(uiItem.transform, false);
    }
}

public class MultiOptionDialog
{
    public string name, title, message;
    public DialogGUIBase[] Options;
    public MultiOptionDialog(string name, string message, string title, GUISkin skin, Rect rect, params DialogGUIBase[] options)
    { this.name = name; this.message = message; this.title = title; Options = options; }
}

public class PopupDialog : MonoBehaviour
{
    public MultiOptionDialog dialogToDisplay;

    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, MultiOptionDialog dialog, bool persist, GUISkin skin, bool isModal = true, string titleExtra = "")
    {
        var go = new GameObject(dialog.name);
        PopupDialog p = go.AddComponent<PopupDialog>();
        p.dialogToDisplay = dialog;
        foreach (DialogGUIBase o in dialog.Options) o.Build(go.transform);
        return p;
    }

    public void Dismiss() { if (this != null) Destroy(gameObject); }

    /// <summary>Every element of the dialog, depth first.</summary>
    public IEnumerable<DialogGUIBase> Elements => dialogToDisplay.Options.SelectMany(o => o.All());

    /// <summary>Presses the button with this text, as a player's click would.</summary>
    public bool Click(string label)
    {
        DialogGUIButton b = Elements.OfType<DialogGUIButton>().FirstOrDefault(x => x.text == label);
        if (b == null) return false;
        if (b.Press()) Dismiss();
        return true;
    }
}

/// <summary>The R&amp;D building at the space centre: clicking it opens the R&amp;D complex.</summary>
public class RnDBuilding : MonoBehaviour
{
    void OnClicked() => GameEvents.onGUIRnDComplexSpawn.Fire();
}

public static class LocalizationExtensions
{
    /// <summary>Drops the game's gender suffix ("^N") from a display name.</summary>
    public static string LocalizeRemoveGender(this string s) { int i = s.IndexOf('^'); return i >= 0 ? s.Substring(0, i) : s; }
}

namespace KSP.UI
{
    public class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance { get; set; }
        public Camera uiCamera;
    }
}

namespace KSP.UI.Screens
{
    public class EditorPartListFilter<T>
    {
        public string filterName;
        public Func<T, bool> criteria;
        public EditorPartListFilter(string name, Func<T, bool> criteria, string title = "") { filterName = name; this.criteria = criteria; }
    }

    public class EditorPartListFilterList<T>
    {
        public readonly List<EditorPartListFilter<T>> filters = new List<EditorPartListFilter<T>>();
        public void AddFilter(EditorPartListFilter<T> f) => filters.Add(f);
        public bool Pass(T item) => filters.All(f => f.criteria(item));
    }

    /// <summary>The editor's part list: Refresh lists the loaded parts that pass every exclude filter.</summary>
    public class EditorPartList : MonoBehaviour
    {
        public static EditorPartList Instance { get; set; }
        public readonly EditorPartListFilterList<AvailablePart> ExcludeFilters = new EditorPartListFilterList<AvailablePart>();
        public List<AvailablePart> Shown = new List<AvailablePart>();
        public void Refresh() => Shown = (PartLoader.Instance?.loadedParts ?? new List<AvailablePart>()).Where(ExcludeFilters.Pass).ToList();
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        /// <summary>
        /// This stub always answers false, while Unity reports whether the pointer is over an
        /// object that a UI raycaster hits.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { public Color color { get; set; } = Color.white; public bool raycastTarget { get; set; } = true; }
    public class Image : Graphic { }
    public class LayoutElement : Behaviour { public bool ignoreLayout { get; set; } }
    public class ContentSizeFitter : Behaviour { public enum FitMode { Unconstrained, MinSize, PreferredSize } }
    public class GridLayoutGroup : Behaviour
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
    }
    public class ScrollRect : Behaviour
    {
        public RectTransform content { get; set; }
        public float verticalNormalizedPosition { get; set; } = 1f;
    }
}

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// This stub takes the size from the offsets alone and always puts the rectangle at the
        /// origin. Unity also adds the parent's size scaled by the anchor spread, and places the
        /// rectangle relative to the pivot.
        /// </summary>
        public Rect rect => new Rect(0, 0, offsetMax.x - offsetMin.x, offsetMax.y - offsetMin.y);
    }
}

namespace KSP.Localization
{
    /// <summary>The game's text lookup: here every tag stands for itself.</summary>
    public static class Localizer { public static string Format(string tag) => tag; }
}
