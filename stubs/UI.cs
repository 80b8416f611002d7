// Stand-in for the engine's UI packages (UnityEngine.UI, UnityEngine.EventSystems and TextMesh Pro):
// graphics that the pointer can hit, buttons, sliders, scroll bars and scroll views, masks, canvas
// scaling and text with a plain width estimate. Nothing is drawn; the host loop's pointer dispatch
// sends events to the handlers.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public sealed class PointerEventData
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scrollDelta;
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// What the pointer can hit: an active graphic with raycastTarget set.
    /// </summary>
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material = null!;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public sealed class Image : MaskableGraphic
    {
        /// <summary>
        /// This enum has no members, so type can only hold 0. Unity's Image.Type has Simple,
        /// Sliced, Tiled and Filled.
        /// </summary>
        public enum Type
        {
        }

        public Sprite? sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
        public bool fillCenter = true;
    }

    public sealed class RawImage : MaskableGraphic
    {
        public Texture? texture;
        public Rect uvRect = new(0f, 0f, 1f, 1f);
    }

    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Automatic = 3
        }

        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Navigation navigation = new() { mode = Navigation.Mode.Automatic };
    }

    public sealed class Button : Selectable, IPointerClickHandler
    {
        public sealed class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new();

        public void OnPointerClick(PointerEventData eventData)
        {
            // There is no mouse-button check here, while Unity's Button reacts only to the left
            // button.
            if (interactable && isActiveAndEnabled) onClick.Invoke();
        }
    }

    /// <summary>
    /// A click sets the value from where the pointer stands along the slider's width.
    /// </summary>
    public sealed class Slider : Selectable, IPointerClickHandler
    {
        public sealed class SliderEvent : UnityEvent<float>
        {
        }

        public SliderEvent onValueChanged = new();
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        private float _value;

        public float value
        {
            get => _value;
            set
            {
                float clamped = Clamp(value);
                if (clamped == _value) return;
                _value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        public void SetValueWithoutNotify(float input) => _value = Clamp(input);

        private float Clamp(float input)
        {
            float clamped = Mathf.Clamp(input, minValue, maxValue);
            return wholeNumbers ? Mathf.Round(clamped) : clamped;
        }

        /// <summary>
        /// Here only a click moves the value, read left to right along x. Unity's Slider follows
        /// pointer-down and drag and honours its direction setting.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (!interactable) return;
            Rect area = ((RectTransform)transform).ScreenRect();
            float fraction = area.width > 0f ? Mathf.Clamp((eventData.position.x - area.xMin) / area.width, 0f, 1f) : 0f;
            value = minValue + fraction * (maxValue - minValue);
        }
    }

    public sealed class Scrollbar : Selectable
    {
        public sealed class ScrollEvent : UnityEvent<float>
        {
        }

        public ScrollEvent onValueChanged = new();
    }

    /// <summary>
    /// The wheel moves the content by scrollSensitivity per step; Clamped keeps it within the
    /// viewport.
    /// </summary>
    public sealed class ScrollRect : MonoBehaviour, IScrollHandler
    {
        public enum MovementType
        {
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            AutoHide
        }

        public RectTransform content = null!;
        public RectTransform? viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public bool inertia = true;
        public Scrollbar? verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;

        public void OnScroll(PointerEventData eventData)
        {
            // Horizontal wheel scrolling is ignored here, unlike Unity's ScrollRect.
            if (!vertical || content == null) return;
            Vector2 position = content.anchoredPosition;
            position.y -= eventData.scrollDelta.y * scrollSensitivity;
            // With Elastic, the content stays wherever the wheel left it. Unity springs it back
            // inside the bounds.
            if (movementType == MovementType.Clamped)
            {
                float view = (viewport != null ? viewport : (RectTransform)transform).rect.height;
                position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, content.rect.height - view));
            }
            content.anchoredPosition = position;
        }
    }

    /// <summary>
    /// Clips pointer hits on its descendants to its own rect.
    /// </summary>
    public sealed class RectMask2D : MonoBehaviour
    {
    }

    public sealed class CanvasScaler : MonoBehaviour
    {
        /// <summary>
        /// These empty enums leave only the value 0, and this component scales nothing, unlike
        /// Unity's CanvasScaler.
        /// </summary>
        public enum ScaleMode
        {
        }

        public enum ScreenMatchMode
        {
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new(800f, 600f);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
        public float scaleFactor = 1f;
        public float referencePixelsPerUnit = 100f;
    }

    public sealed class GraphicRaycaster : MonoBehaviour
    {
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public sealed class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514,
        Right = 516
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset? font;
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public bool richText = true;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;

        /// <summary>
        /// Width at half the font size per character, one line high.
        /// </summary>
        public Vector2 GetPreferredValues(string value) => new(value.Length * fontSize * 0.5f, fontSize);
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }
}
