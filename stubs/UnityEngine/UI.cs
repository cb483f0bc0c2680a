// Stand-in for UnityEngine.UI and Canvas: graphics, selectables with their events, scrolling and layout as plain
// data; LayoutRebuilder sizes and places rects the way layout groups and size fitters do. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Canvas rootCanvas => GetComponentsInParent<Canvas>().LastOrDefault() ?? this;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Null unless set in this stub; Unity's getter falls back to the default UI material.
        /// </summary>
        public Material material { get; set; }
        /// <summary>A UI object's transform is a RectTransform; a plain one is replaced on first use.</summary>
        public RectTransform rectTransform => transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform));
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RectMask2D : UIBehaviour { }
    public class GraphicRaycaster : UIBehaviour { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public struct SpriteState { public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite; }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public virtual bool IsInteractable() => interactable;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>
        /// The event data is not read, so any click counts; Unity's Button ignores all but the left
        /// mouse button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        private bool _isOn;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => _isOn; set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
        /// <summary>
        /// The event data is not read here either; Unity's Toggle reacts only to the left mouse
        /// button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        private float _value;
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        /// <summary>
        /// Only clamps and stores the value in this stub; Unity also raises the scrollbar's
        /// onValueChanged and moves the handle.
        /// </summary>
        public float value { get => _value; set => _value = Mathf.Clamp01(value); }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        private float _vertical = 1f;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        /// <summary>1 shows the top of the content, 0 its bottom; moves the content and the scrollbar.</summary>
        public float verticalNormalizedPosition
        {
            // Returns the last value set, not one read back from where the content sits, as Unity
            // does.
            get => _vertical;
            set
            {
                _vertical = Mathf.Clamp01(value);
                if (verticalScrollbar != null) verticalScrollbar.value = _vertical;
                if (content == null || viewport == null) return;
                var p = content.anchoredPosition;
                p.y = (1f - _vertical) * Mathf.Max(0f, content.rect.height - viewport.rect.height);
                content.anchoredPosition = p;
            }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Lays out the rect and all under it, widths first, then heights (text wraps to its width):
        /// size fitters take the preferred size, layout groups size and place their children.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Rebuild(layoutRoot, 0);
            Rebuild(layoutRoot, 1);
        }

        private static T Get<T>(RectTransform rt) where T : Behaviour { var c = rt.GetComponent<T>(); return c != null && c.enabled ? c : null; }
        private static float Size(RectTransform rt, int axis) => axis == 0 ? rt.rect.width : rt.rect.height;
        private static IEnumerable<RectTransform> Children(RectTransform rt) =>
            rt.Cast<Transform>().OfType<RectTransform>().Where(c => c.gameObject.activeSelf);

        private static void Rebuild(RectTransform rt, int axis)
        {
            var fit = Get<ContentSizeFitter>(rt);
            // MinSize is treated like Unconstrained here; Unity sizes the rect to its minimum size
            // in that mode.
            if (fit != null && (axis == 0 ? fit.horizontalFit : fit.verticalFit) == ContentSizeFitter.FitMode.PreferredSize)
                rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, Preferred(rt, axis));
            var g = Get<HorizontalOrVerticalLayoutGroup>(rt);
            if (g != null) Arrange(rt, g, axis);
            foreach (var c in Children(rt).ToList()) Rebuild(c, axis);
        }

        private static float Flexible(RectTransform rt, int axis)
        {
            var le = Get<LayoutElement>(rt);
            return le == null ? 0f : Mathf.Max(0f, axis == 0 ? le.flexibleWidth : le.flexibleHeight);
        }

        internal static float Preferred(RectTransform rt, int axis)
        {
            var le = Get<LayoutElement>(rt);
            float p = le == null ? -1f : axis == 0 ? le.preferredWidth : le.preferredHeight;
            if (p >= 0f) return axis == 0 ? Mathf.Max(p, le.minWidth) : p;
            var g = Get<HorizontalOrVerticalLayoutGroup>(rt);
            if (g != null)
            {
                var sizes = Children(rt).Select(c => Preferred(c, axis)).ToList();
                bool along = (g is VerticalLayoutGroup) == (axis == 1);
                float content = sizes.Count == 0 ? 0f : along ? sizes.Sum() + g.spacing * (sizes.Count - 1) : sizes.Max();
                return content + (axis == 0 ? g.padding.horizontal : g.padding.vertical);
            }
            // Only text supplies a size of its own here, and anything else gives 0; Unity also
            // asks other layout elements, such as an Image, which reports its sprite's size.
            var text = rt.GetComponent<TMPro.TMP_Text>();
            return text == null ? 0f : axis == 0 ? text.preferredWidth : text.preferredHeight;
        }

        private static void Arrange(RectTransform rt, HorizontalOrVerticalLayoutGroup g, int axis)
        {
            var kids = Children(rt).ToList();
            bool along = (g is VerticalLayoutGroup) == (axis == 1);
            bool control = axis == 0 ? g.childControlWidth : g.childControlHeight;
            bool expand = axis == 0 ? g.childForceExpandWidth : g.childForceExpandHeight;
            float start = axis == 0 ? g.padding.left : g.padding.top;
            float inner = Size(rt, axis) - (axis == 0 ? g.padding.horizontal : g.padding.vertical);
            // Share of leftover room put before the children: 0, 0.5 or 1 by the alignment's column or row.
            float align = (axis == 0 ? (int)g.childAlignment % 3 : (int)g.childAlignment / 3) * 0.5f;
            var sizes = kids.Select(c => control ? Preferred(c, axis) : Size(c, axis)).ToList();
            var flex = kids.Select(c => expand ? Mathf.Max(1f, Flexible(c, axis)) : Flexible(c, axis)).ToList();
            if (along)
            {
                float free = inner - sizes.Sum() - g.spacing * Mathf.Max(0, kids.Count - 1);
                float totalFlex = flex.Sum();
                bool grow = control && free > 0f && totalFlex > 0f;
                float pos = start + (grow ? 0f : Mathf.Max(0f, free) * align);
                for (int i = 0; i < kids.Count; i++)
                {
                    float s = grow ? sizes[i] + free * flex[i] / totalFlex : sizes[i];
                    Place(kids[i], axis, pos, s);
                    pos += s + g.spacing;
                }
            }
            else
                for (int i = 0; i < kids.Count; i++)
                {
                    float s = control && flex[i] > 0f ? inner : control ? Mathf.Min(sizes[i], inner) : sizes[i];
                    Place(kids[i], axis, start + (inner - s) * align, s);
                }
        }

        // Anchors at the parent's top-left; pos runs right (axis 0) or down (axis 1) from there.
        private static void Place(RectTransform c, int axis, float pos, float size)
        {
            c.anchorMin = c.anchorMax = new Vector2(0f, 1f);
            Vector2 d = c.sizeDelta, p = c.anchoredPosition;
            if (axis == 0) { d.x = size; p.x = pos + size * c.pivot.x; }
            else { d.y = size; p.y = -pos - size * (1f - c.pivot.y); }
            c.sizeDelta = d;
            c.anchoredPosition = p;
        }
    }
}
