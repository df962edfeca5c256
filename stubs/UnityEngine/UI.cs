// Stand-in for the Unity engine's UI, EventSystems and Events (not Unity's code): the components
// hold their values, a plain layout pass places the children of layout groups (text is not measured),
// and buttons and fields answer the player's input lines, the arrow keys and Return.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => _calls.Add(a);
        public void RemoveListener(UnityAction a) => _calls.Remove(a);
        public void Invoke() { foreach (var a in _calls.ToList()) a(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => _calls.Add(a);
        public void RemoveListener(UnityAction<T0> a) => _calls.Remove(a);
        public void Invoke(T0 v) { foreach (var a in _calls.ToList()) a(v); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { public BaseEventData(EventSystem es) { } }
    public class PointerEventData : BaseEventData { public PointerEventData(EventSystem es) : base(es) { } }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData e); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData e); }
    public interface ISelectHandler { void OnSelect(BaseEventData e); }
    public interface IDeselectHandler { void OnDeselect(BaseEventData e); }
    public interface ISubmitHandler { void OnSubmit(BaseEventData e); }

    public class UIBehaviour : MonoBehaviour { }
    /// <summary>Arrows move the selection to the nearest usable Selectable that way; Return, KeypadEnter or
    /// JoystickButton0 (a TV remote's OK) submit it.</summary>
    public class StandaloneInputModule : UIBehaviour
    {
        static readonly (KeyCode key, Vector2 way)[] Moves =
            { (KeyCode.UpArrow, new Vector2(0, 1)), (KeyCode.DownArrow, new Vector2(0, -1)), (KeyCode.LeftArrow, new Vector2(-1, 0)), (KeyCode.RightArrow, new Vector2(1, 0)) };

        /// <summary>
        /// Only the frame in which a key goes down moves or submits here, so a held arrow never
        /// repeats. The keys are also read directly. Unity's module instead reads the input
        /// manager's Horizontal, Vertical and Submit entries and repeats moves after its repeat
        /// delay.
        /// </summary>
        internal void Process(EventSystem es)
        {
            var selected = es.currentSelectedGameObject;
            if (!selected) return;
            var data = new BaseEventData(es);
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.JoystickButton0))
                foreach (var h in selected.GetComponents<ISubmitHandler>()) h.OnSubmit(data);
            else foreach (var (key, way) in Moves)
                if (Input.GetKeyDown(key))
                {
                    var next = Nearest(selected, way);
                    if (next != null) es.SetSelectedGameObject(next.gameObject, data);
                    return;
                }
        }

        /// <summary>The usable Selectable that lies that way with the least distance, sideways distance counting double.
        /// "That way" means by more than half a pixel: rounding can put a control beside it a hair off.</summary>
        static UI.Selectable Nearest(GameObject from, Vector2 way)
        {
            var at = Centre(from.transform);
            UI.Selectable best = null;
            float bestScore = float.MaxValue;
            foreach (var s in UI.Selectable.allSelectablesArray)
            {
                if (s.gameObject == from || !s.IsInteractable()) continue;
                var d = Centre(s.transform) - at;
                float along = d.x * way.x + d.y * way.y, score = along + 2 * Math.Abs(d.x * way.y - d.y * way.x);
                if (along > 0.5f && score < bestScore) { bestScore = score; best = s; }
            }
            return best;
        }

        static Vector2 Centre(Transform t) => t is RectTransform r ? r.WorldRect().center : (Vector2)t.position;
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem _current;
        public static EventSystem current => _current ? _current : null;
        public GameObject currentSelectedGameObject { get; private set; }
        void OnEnable() => _current = this;

        /// <summary>The input module's turn, first in the frame's Update as in Unity.</summary>
        internal void Process() { var m = GetComponent<StandaloneInputModule>(); if (m != null && m.enabled) m.Process(this); }

        public void SetSelectedGameObject(GameObject go, BaseEventData data = null)
        {
            if (go == currentSelectedGameObject) return;
            data ??= new BaseEventData(this);
            var old = currentSelectedGameObject;
            currentSelectedGameObject = go;
            if (old) foreach (var h in old.GetComponents<IDeselectHandler>()) h.OnDeselect(data);
            if (go) foreach (var h in go.GetComponents<ISelectHandler>()) h.OnSelect(data);
        }

        /// <summary>True when the mouse is over an active raycast target of the UI.</summary>
        public bool IsPointerOverGameObject(int pointerId = -1) => IsOverUi(Input.mousePosition);

        /// <summary>
        /// IsPointerOverGameObject ignores its pointer id and always tests the mouse, unlike Unity,
        /// which asks about the pointer with that id. Here any enabled raycast-target Graphic under
        /// a Canvas counts by its rectangle alone, with no GraphicRaycaster or camera involved.
        /// Unity counts only what its raycasters hit.
        /// </summary>
        public static bool IsOverUi(Vector2 p) => Object.FindObjectsByType<UI.Graphic>(FindObjectsSortMode.None).Any(g =>
                g.raycastTarget && g.enabled && g.GetComponentInParent<Canvas>() != null &&
                g.GetComponentsInParent<CanvasGroup>().All(c => c.blocksRaycasts) &&
                g.transform is RectTransform rt && rt.WorldRect().Contains(p));
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
    }

    public struct ColorBlock { public Color highlightedColor, pressedColor, disabledColor; }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; }
        public static Selectable[] allSelectablesArray => Object.FindObjectsByType<Selectable>(FindObjectsSortMode.None).Where(s => s.enabled).ToArray();

        /// <summary>Interactable unless a parent CanvasGroup says no (up to one that ignores its parents).</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            foreach (var g in GetComponentsInParent<CanvasGroup>())
            {
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }
    }

    public class Button : Selectable, ISubmitHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public void OnSubmit(BaseEventData e) { if (isActiveAndEnabled && IsInteractable()) onClick.Invoke(); }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : Events.UnityEvent<string> { }
        public class SubmitEvent : Events.UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public Color caretColor { get; set; }
        public int caretWidth { get; set; }
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; }

        string _text = "";
        /// <summary>Keeps only what the content type allows, up to the limit, then tells onValueChanged.</summary>
        public string text
        {
            get => _text;
            set
            {
                var v = value ?? "";
                if (contentType == ContentType.Alphanumeric) v = new string(v.Where(char.IsLetterOrDigit).ToArray());
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == _text) return;
                _text = v;
                if (textComponent != null) textComponent.text = v;
                if (placeholder != null) placeholder.enabled = v.Length == 0;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }
    public class Outline : Shadow { }
    public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public class RectMask2D : UIBehaviour { }
    public class GraphicRaycaster : UIBehaviour { }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
    }

    public class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        /// <summary>The layout pass's turn: places the active children inside the padding.</summary>
        internal virtual void Place() { }

        protected List<RectTransform> Children => transform.children.OfType<RectTransform>().Where(c => c.gameObject.activeSelf).ToList();
        protected Vector2 Inner { get { var r = ((RectTransform)transform).rect; return new Vector2(r.width - padding.left - padding.right, r.height - padding.top - padding.bottom); } }
        //  How far along the spare room the children sit: 0 left or top, 0.5 centre, 1 right or bottom.
        protected float AlignX => (int)childAlignment % 3 * 0.5f;
        protected float AlignY => (int)childAlignment / 3 * 0.5f;

        /// <summary>Puts a child at x, y measured from the group's top left corner inside the padding.</summary>
        protected void Set(RectTransform c, float x, float y, Vector2 size)
        {
            c.anchorMin = c.anchorMax = new Vector2(0, 1);
            c.sizeDelta = size;
            c.anchoredPosition = new Vector2(padding.left + x + size.x * c.pivot.x, -(padding.top + y + size.y * (1 - c.pivot.y)));
        }
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;

        /// <summary>One after another along the axis; a child's size is its LayoutElement's preferred one, else its own,
        /// stretched across the axis where the group forces expansion.</summary>
        internal override void Place()
        {
            // childControlWidth, childControlHeight and flexibleWidth are never read here, and
            // force-expand stretches a child across the axis whatever the control flags say. Unity
            // resizes a child only when the control flag for that axis is set, sizing it from
            // preferred sizes (text included). Unity also uses force-expand along the axis to
            // share out spare room, which this pass leaves empty.
            bool vertical = this is VerticalLayoutGroup;
            var children = Children;
            var inner = Inner;
            var sizes = children.Select(c =>
            {
                var le = c.GetComponent<LayoutElement>();
                var size = c.rect.size;
                if (le != null && le.enabled)
                {
                    if (le.preferredWidth >= 0) size.x = le.preferredWidth;
                    if (le.preferredHeight >= 0) size.y = le.preferredHeight;
                }
                if (vertical && childForceExpandWidth) size.x = inner.x;
                if (!vertical && childForceExpandHeight) size.y = inner.y;
                return size;
            }).ToList();
            float length = sizes.Sum(s => vertical ? s.y : s.x) + spacing * (children.Count - 1);
            float at = vertical ? (inner.y - length) * AlignY : (inner.x - length) * AlignX;
            for (int i = 0; i < children.Count; i++)
            {
                var s = sizes[i];
                if (vertical) { Set(children[i], (inner.x - s.x) * AlignX, at, s); at += s.y + spacing; }
                else { Set(children[i], at, (inner.y - s.y) * AlignY, s); at += s.x + spacing; }
            }
        }
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }

        /// <summary>Cells row by row, as many to a row as the width holds.</summary>
        internal override void Place()
        {
            var children = Children;
            if (children.Count == 0) return;
            var inner = Inner;
            int columns = Math.Clamp((int)((inner.x + spacing.x) / (cellSize.x + spacing.x)), 1, children.Count);
            int rows = (children.Count + columns - 1) / columns;
            float x0 = (inner.x - columns * cellSize.x - (columns - 1) * spacing.x) * AlignX;
            float y0 = (inner.y - rows * cellSize.y - (rows - 1) * spacing.y) * AlignY;
            for (int i = 0; i < children.Count; i++)
                Set(children[i], x0 + i % columns * (cellSize.x + spacing.x), y0 + i / columns * (cellSize.y + spacing.y), cellSize);
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }

        /// <summary>
        /// Only MatchWidthOrHeight is computed here, so Expand and Shrink behave like it and
        /// ConstantPhysicalSize gives 1. Unity takes the smaller of the two screen-to-reference
        /// ratios for Expand, the larger for Shrink, and scales physical size by the screen's dpi.
        /// </summary>
        internal float Factor => uiScaleMode != ScaleMode.ScaleWithScreenSize ? 1 : MathF.Pow(2, Mathf.Lerp(
            MathF.Log2(Screen.width / referenceResolution.x), MathF.Log2(Screen.height / referenceResolution.y), matchWidthOrHeight));
    }
}
