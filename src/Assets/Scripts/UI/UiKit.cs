/*
 * Builds uGUI widgets entirely from code. Rect creates a UI-layer RectTransform under a parent,
 * and the other builders put Image, Text, Button and InputField components on it; Stretch, Place,
 * Size and the stack helpers set the layout. Generated rounded-corner sprites and loaded art
 * sprites are kept in static dictionaries for the life of the process. PressBounce scales a
 * control through Tween on pointer, keyboard-selection and submit events. ModalGuard turns off
 * sibling CanvasGroups while a modal exists, restores them when it is destroyed, and gives Focus
 * its stacking Order.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlsaTor
{
    //  Everything we draw is made in code — no hand-built widget assets.
    //  This keeps the UI simple to restyle and easy to keep consistent.
    public static class Ui
    {
        /// <summary>
        /// Rounded is keyed by corner radius, and Sprites by name plus pixels-per-unit, so the same
        /// art at two scales gets two separate sprites.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Sprite> Rounded = new System.Collections.Generic.Dictionary<int, Sprite>();
        private static readonly System.Collections.Generic.Dictionary<string, Sprite> Sprites = new System.Collections.Generic.Dictionary<string, Sprite>();

        private static Font _font;
        public static Font Font
        {
            get
            {
                if (_font != null) return _font;
                // Loads once and falls back to the built-in legacy runtime font when the resource
                // is absent.
                _font = Resources.Load<Font>("Fonts/Fredoka") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return _font;
            }
        }

        public static Text Label(Transform parent, string text, int size, Color color, TextAnchor align = TextAnchor.MiddleCenter)
        {
            var t = Rect(parent, "Label").gameObject.AddComponent<Text>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            // Text wraps to the rect's width but may spill below its height. Turning off raycasts
            // stops labels from catching taps meant for the button under them.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.supportRichText = true;
            return t;
        }

        /// <summary>Any art asset, cached. Pixel-perfect fixed world-unit scale so
        /// every creature renders identically regardless of file size.</summary>
        public static Sprite Art(string name, float ppu = 100f)
        {
            // For example, "fish" at the default scale is cached under "fish@100".
            string key = name + "@" + ppu;
            if (Sprites.TryGetValue(key, out Sprite cached)) return cached;
            var tex = Resources.Load<Texture2D>("Art/" + name);
            // A missing texture is not cached, so each later call loads again, logs again and
            // returns null.
            if (tex == null) { Debug.LogWarning("Missing art " + name); return null; }
            // Uses the full texture with a centered pivot. At ppu 100, a 200-pixel-wide texture is
            // 2 world units wide, whatever the file size.
            var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
            Sprites[key] = s;
            return s;
        }

        public static Sprite RoundedSprite(int radius)
        {
            if (Rounded.TryGetValue(radius, out Sprite cached)) return cached;
            // The radius plus a 2-pixel margin on each side; radius 36 gives a 76x76 texture.
            int size = radius * 2 + 4;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // dx and dy measure how far the pixel center lies outside an inner square of
                    // half-side c - radius, and are zero inside it. d is then the distance to that
                    // square, so the opaque shape is a rounded square with corners of the given
                    // radius.
                    float dx = Mathf.Max(Mathf.Abs(x + 0.5f - c) - (c - radius), 0);
                    float dy = Mathf.Max(Mathf.Abs(y + 0.5f - c) - (c - radius), 0);
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha falls over a one-pixel band: fully opaque at d <= radius - 0.5 and
                    // clear at d >= radius + 0.5. With radius 36 and d 36, Clamp01(0.5) * 255
                    // gives 127.
                    byte a = (byte)(Mathf.Clamp01(radius - d + 0.5f) * 255);
                    px[y * size + x] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(px);
            tex.Apply();
            // A border of radius + 1 on every side marks the corners for 9-slicing, so a sliced
            // Image stretches only the middle and keeps the curves at a fixed pixel size.
            var s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(radius + 1, radius + 1, radius + 1, radius + 1));
            Rounded[radius] = s;
            return s;
        }

        public static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = LayerMask.NameToLayer("UI");
            var rt = (RectTransform)go.transform;
            // Passing false keeps local values, so the new element starts at the parent's local
            // origin instead of keeping a world position.
            rt.SetParent(parent, false);
            return rt;
        }

        public static RectTransform Stretch(this RectTransform rt, float l = 0, float t = 0, float r = 0, float b = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Anchors fill the parent, and l, t, r, b are insets. offsetMax is negated so that
            // positive insets pull the top and right edges inward. Stretch(24, 8, 24, 8) leaves 24
            // at the sides and 8 at the top and bottom.
            rt.offsetMin = new Vector2(l, b);
            rt.offsetMax = new Vector2(-r, -t);
            return rt;
        }

        public static RectTransform Place(this RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            // The pivot defaults to the anchor, so pos is measured from the same point on both
            // rects. Anchor (1,1) with pos (-20,-20) puts the element's top-right corner 20 in
            // from the parent's top-right.
            rt.pivot = pivot ?? anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        public static Image Panel(Transform parent, string name, Color color, int radius = 36)
        {
            var img = Rect(parent, name).gameObject.AddComponent<Image>();
            img.color = color;
            // A radius of 0 or less leaves a plain rectangle with no sprite.
            if (radius > 0) { img.sprite = RoundedSprite(radius); img.type = Image.Type.Sliced; }
            return img;
        }

        /// <summary>General "show me an image" helper. Keeps the art's aspect
        /// and centers it — robust regardless of the art's own aspect.</summary>
        public static Image Picture(Transform parent, string art, Color? tint = null)
        {
            var img = Rect(parent, art).gameObject.AddComponent<Image>();
            img.sprite = Art(art);
            // The sprite is fitted inside the rect without distortion; raycasts are off, so
            // pictures never block taps.
            img.preserveAspect = true;
            img.raycastTarget = false;
            if (tint.HasValue) img.color = tint.Value;
            return img;
        }

        public static Button Button(Transform parent, string text, Color bg, Color fg, System.Action onClick, string icon = null, int fontSize = 40, int radius = 40)
        {
            var img = Panel(parent, "Button " + text, bg, radius);
            // A soft shadow offset 6 units straight down.
            var shadow = img.gameObject.AddComponent<Shadow>(); shadow.effectColor = new Color(0, 0, 0, 0.22f); shadow.effectDistance = new Vector2(0, -6);
            var btn = img.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.ColorTint;
            var colors = btn.colors;
            // ColorTint multiplies the image color, so pure white on hover leaves bg unchanged,
            // while pressed darkens it to 85%.
            colors.highlightedColor = new Color(1f, 1f, 1f, 1f);
            colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            colors.disabledColor = new Color(0.7f, 0.7f, 0.7f, 0.6f);
            btn.colors = colors;
            img.gameObject.AddComponent<PressBounce>();
            // A null onClick adds no listener at all.
            if (onClick != null) btn.onClick.AddListener(() => onClick());

            var content = Rect(img.transform, "Content").Stretch(24, 8, 24, 8);
            var h = content.gameObject.AddComponent<HorizontalLayoutGroup>();
            h.childAlignment = TextAnchor.MiddleCenter; h.spacing = 16;
            // Children are sized to their preferred sizes without being stretched, so the icon and
            // label sit centered together as one row inside the 24/8 insets.
            h.childControlWidth = h.childControlHeight = true; h.childForceExpandWidth = h.childForceExpandHeight = false;

            if (icon != null)
            {
                var i = Picture(content, icon, fg).gameObject.AddComponent<LayoutElement>();
                // The icon is a square 1.1 times the font size: 40 gives 44.
                i.preferredWidth = i.preferredHeight = fontSize * 1.1f;
            }
            // The label may overflow sideways, so a long caption stays on one line instead of
            // wrapping in the tight row.
            if (!string.IsNullOrEmpty(text)) Label(content, text, fontSize, fg).horizontalOverflow = HorizontalWrapMode.Overflow;
            return btn;
        }

        public static Button IconButton(Transform parent, string icon, Color bg, Color fg, System.Action onClick, float size = 110)
        {
            // A corner radius of half the size makes a circle: size 110 gives radius 55, truncated
            // to int for odd values.
            var img = Panel(parent, "Icon " + icon, bg, (int)(size / 2f));
            ((RectTransform)img.transform).sizeDelta = new Vector2(size, size);
            var btn = img.gameObject.AddComponent<Button>();
            img.gameObject.AddComponent<PressBounce>();
            btn.onClick.AddListener(() => onClick());
            // The icon is inset 24% on each side: for size 110 that is 26.4 per side, leaving
            // about 57 for the art.
            Picture(img.transform, icon, fg).transform.GetComponent<RectTransform>().Stretch(size * 0.24f, size * 0.24f, size * 0.24f, size * 0.24f);
            return btn;
        }

        public static InputField Input(Transform parent, string placeholder, int fontSize = 40, InputField.ContentType type = InputField.ContentType.Standard)
        {
            var img = Panel(parent, "Input", Palette.White, 28);
            var input = img.gameObject.AddComponent<InputField>();
            // Text and placeholder use identical 32/8 insets and alignment, so the placeholder
            // sits exactly where typed text will appear.
            var text = Rect(img.transform, "Text").Stretch(32, 8, 32, 8).gameObject.AddComponent<Text>();
            text.font = Font; text.fontSize = fontSize; text.color = Palette.Ink; text.alignment = TextAnchor.MiddleLeft;
            // Rich text is off so typed angle brackets show as written rather than being read as
            // markup.
            text.supportRichText = false;
            var ph = Rect(img.transform, "Placeholder").Stretch(32, 8, 32, 8).gameObject.AddComponent<Text>();
            ph.font = Font; ph.fontSize = fontSize; ph.color = Palette.A(Palette.Ink, 0.35f); ph.alignment = TextAnchor.MiddleLeft;
            ph.text = placeholder;
            input.textComponent = text; input.placeholder = ph; input.contentType = type;
            // customCaretColor must be set for caretColor to take effect.
            input.caretColor = Palette.Grape; input.caretWidth = 4; input.customCaretColor = true;
            input.selectionColor = Palette.A(Palette.Sky, 0.4f);
            return input;
        }

        /// <summary>
        /// A negative argument leaves that field as it is; 0 or more overwrites it. An existing
        /// LayoutElement is reused rather than duplicated.
        /// </summary>
        public static LayoutElement Size(this Component c, float w = -1, float h = -1, float flexW = -1)
        {
            var le = c.gameObject.GetOrAdd<LayoutElement>();
            if (w >= 0) le.preferredWidth = w;
            if (h >= 0) le.preferredHeight = h;
            if (flexW >= 0) le.flexibleWidth = flexW;
            return le;
        }
        /// <summary>
        /// Children fill the full width and take their preferred heights, with equal padding on all
        /// four sides.
        /// </summary>
        public static VerticalLayoutGroup VStack(RectTransform rt, float spacing, TextAnchor align = TextAnchor.UpperCenter, int pad = 0)
        {
            var g = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            g.spacing = spacing; g.childAlignment = align; g.padding = new RectOffset(pad, pad, pad, pad);
            g.childControlWidth = g.childControlHeight = true; g.childForceExpandWidth = true; g.childForceExpandHeight = false;
            return g;
        }
        /// <summary>
        /// Children keep their preferred widths and heights; neither axis is force-expanded.
        /// </summary>
        public static HorizontalLayoutGroup HStack(RectTransform rt, float spacing, TextAnchor align = TextAnchor.MiddleCenter)
        {
            var g = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            g.spacing = spacing; g.childAlignment = align;
            g.childControlWidth = g.childControlHeight = true; g.childForceExpandWidth = false; g.childForceExpandHeight = false;
            return g;
        }
        public static CanvasGroup Group(Component c) { return c.gameObject.GetOrAdd<CanvasGroup>(); }
        public static T GetOrAdd<T>(this GameObject go) where T : Component { var c = go.GetComponent<T>(); return c != null ? c : go.AddComponent<T>(); }
        /// <summary>
        /// Object.Destroy takes effect at the end of the frame, so the children remain in
        /// childCount for the rest of this frame.
        /// </summary>
        public static void Clear(Transform t) { for (int i = t.childCount - 1; i >= 0; i--) Object.Destroy(t.GetChild(i).gameObject); }

        //  Overshoot-settle entrance: grow from small while fading in.
        public static void PopIn(Transform t, float delay = 0)
        {
            // Scale and alpha are set at once, so the element stays hidden and small through the
            // delay. OutBack pushes scale past 1 before it settles. Alpha reaches full at k = 0.5,
            // halfway through the 0.45 s run.
            t.localScale = Vector3.one * 0.6f;
            var g = Group(t.GetComponent<RectTransform>());
            g.alpha = 0;
            Tween.Delay(delay, () => Tween.Run(0.45f, k =>
            {
                // Stops updating if the transform was destroyed mid-animation.
                if (!t) return;
                t.localScale = Vector3.one * Mathf.LerpUnclamped(0.6f, 1f, k);
                g.alpha = Mathf.Clamp01(k * 2);
            }, Ease.OutBack, null, t), null);
        }
    }

    //  Every interactive control gets tactile feedback for free.
    //  Press = squish down; release = spring back to 1 with overshoot, like a sticker.
    public class PressBounce : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler, ISubmitHandler
    {
        /// <summary>
        /// _c is the running scale tween, stopped before each new one starts. _ring is an outline
        /// created on first keyboard focus and then only toggled. _focused chooses the scale a
        /// release returns to.
        /// </summary>
        Coroutine _c;
        Outline _ring;
        bool _focused;

        public void OnPointerDown(PointerEventData e) { Animate(Press, 0.08f); }
        /// <summary>
        /// Releasing returns to the focused scale of 1.08 if keyboard focus is held, otherwise to
        /// 1.
        /// </summary>
        public void OnPointerUp(PointerEventData e) { Animate(_focused ? FocusScale : 1f, 0.35f); }
        public void OnSelect(BaseEventData e)
        {
            // Focus.First selects with a plain BaseEventData, so its selections pass this test and
            // show the ring.
            if (e is PointerEventData) return; //  mouse hover isn't keyboard focus
            _focused = true;
            if (_ring == null)
            {
                _ring = gameObject.AddComponent<Outline>();
                _ring.effectColor = Palette.Sun; _ring.effectDistance = new Vector2(8, -8); _ring.useGraphicAlpha = false;
            }
            _ring.enabled = true;
            Animate(FocusScale, 0.25f);
        }
        public void OnDeselect(BaseEventData e) { _focused = false; if (_ring != null) _ring.enabled = false; Animate(1f, 0.2f); }
        /// <summary>
        /// A quick squish, then after 0.08 s a spring back. The check skips the spring if the
        /// component was destroyed in between.
        /// </summary>
        public void OnSubmit(BaseEventData e) { Animate(Press, 0.06f); Tween.Delay(0.08f, () => { if (this) Animate(_focused ? FocusScale : 1f, 0.3f); }, this); }
        const float Press = 0.92f, FocusScale = 1.08f;

        void Animate(float to, float dur)
        {
            Tween.Stop(_c);
            // Starting from the current x scale lets an interrupted animation continue from where
            // it stopped. Shrinking (to < 1) eases without overshoot. Growing or returning to 1
            // uses OutBack, so a release from 0.92 briefly passes 1.
            float from = transform.localScale.x;
            _c = Tween.Run(dur, k => { if (this) transform.localScale = Vector3.one * Mathf.LerpUnclamped(from, to, k); }, to < 1 ? Ease.OutCubic : Ease.OutBack, null, this);
        }
    }

    //  Modal discipline for a screen-based UI: while a modal is open, everything behind
    //  it is non-interactive, so taps can't fall through to the world underneath.
    //  Add to every modal's root panel.
    public class ModalGuard : MonoBehaviour
    {
        /// <summary>
        /// Order comes from a static counter that only increases, so each guard's order is unique
        /// and a later-awoken guard outranks earlier ones.
        /// </summary>
        public int Order { get; private set; }   //  used for stacked modals
        static int _count;

        /// <summary>
        /// Order is set in Awake so it already exists when Start, or another object's Start, asks
        /// Focus for the top modal.
        /// </summary>
        void Awake() { Order = ++_count; }
        void Start()
        {
            // Every sibling under the same parent is made non-interactable, adding a CanvasGroup
            // when there is none. Each change is recorded with whether this guard created the
            // group.
            var parent = transform.parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                var sib = parent.GetChild(i);
                if (sib == transform) continue;
                var group = sib.GetComponent<CanvasGroup>();
                bool created = group == null;
                if (created) group = sib.gameObject.AddComponent<CanvasGroup>();
                // Groups that were already non-interactable, for instance from an earlier modal,
                // are not recorded, so this guard never re-enables them.
                if (group.interactable) { group.interactable = false; _blocked.Add((group, created)); }
            }
            // On devices without touch, keyboard focus moves into the modal straight away.
            if (!Input.touchSupported) Focus.First(transform);
        }
        readonly System.Collections.Generic.List<(CanvasGroup g, bool transient)> _blocked = new System.Collections.Generic.List<(CanvasGroup, bool)>();
        void OnDestroy()
        {
            // Groups this guard added are destroyed, and groups that already existed are made
            // interactable again; null entries from destroyed siblings are skipped. The selection
            // is then cleared, so the next navigation key lets Focus.Tick pick the top remaining
            // modal.
            foreach (var (g, transient) in _blocked)
                if (g != null) { if (transient) Object.Destroy(g); else g.interactable = true; }
            Focus.Clear();
        }
    }
}
