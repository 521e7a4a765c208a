// Stand-in for Unity's UI (UnityEngine.UIModule, UnityEngine.UI), TextMeshPro and the Input System:
// canvases laid out on the screen (an overlay canvas fills it, scaled by its CanvasScaler),
// RectTransform anchors and world corners, graphics, images, text, canvas groups, and a keyboard
// whose keys whoever plays the game's part can press.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get => RootCanvas != null ? new Vector2(Screen.width, Screen.height) / RootCanvas.scaleFactor : _sizeDelta; set => _sizeDelta = value; }
        private Vector2 _sizeDelta = new Vector2(100f, 100f);

        /// <summary>The overlay canvas at the top of a UI: it covers the screen.</summary>
        private Canvas RootCanvas
        {
            get
            {
                if (parent != null || gameObject == null) return null;
                var c = gameObject.GetComponent<Canvas>();
                return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c : null;
            }
        }

        public Rect rect
        {
            get
            {
                var p = parent as RectTransform;
                var ps = p != null ? p.rect.size : Vector2.zero;
                var size = new Vector2(ps.x * (anchorMax.x - anchorMin.x), ps.y * (anchorMax.y - anchorMin.y)) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Where the anchors and the anchored position put the pivot in the parent's rect.</summary>
        public override Vector3 localPosition
        {
            get
            {
                if (RootCanvas != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                if (parent is not RectTransform p) return base.localPosition;
                var pr = p.rect;
                var anchor = new Vector2(
                    pr.xMin + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    pr.yMin + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
                return new Vector3(anchor.x + anchoredPosition.x, anchor.y + anchoredPosition.y, base.localPosition.z);
            }
            // The stored position is read back only for z, or where the parent is not a
            // RectTransform. Under a RectTransform, x and y always come from the anchors, whereas
            // setting localPosition in Unity moves anchoredPosition.
            set => base.localPosition = value;
        }

        public override Vector3 localScale
        {
            get { var c = RootCanvas; return c != null ? Vector3.one * c.scaleFactor : base.localScale; }
            set => base.localScale = value;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (other is not RectTransform o) return;
            o.anchorMin = anchorMin; o.anchorMax = anchorMax; o.pivot = pivot; o.anchoredPosition = anchoredPosition; o._sizeDelta = _sizeDelta;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>Set by the canvas's CanvasScaler where it has one.</summary>
        public float scaleFactor
        {
            // Read-only here, worked out from this canvas's own CanvasScaler on each read; in
            // Unity it is a stored value that the scaler writes, and code can also set it.
            get
            {
                var scaler = gameObject?.GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.Factor() : 1f;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public class CanvasRenderer : Component
    {
        public bool cull { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool ignoreParentGroups { get; set; }
    }

    /// <summary>
    /// WorldToScreenPoint ignores cam here; Unity projects through the camera when one is given.
    /// </summary>
    public static class RectTransformUtility
    {
        /// <summary>Cameras draw nothing here, so a point is taken to lie in screen pixels already.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        /// <summary>
        /// Unity also has ConstantPixelSize, its default, which is an unnamed 0 here, and
        /// ConstantPhysicalSize. Here every mode but ScaleWithScreenSize returns scaleFactor, and
        /// only width-or-height matching exists.
        /// </summary>
        public enum ScaleMode { ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        /// <summary>Unity's rule: width and height matched in log space.</summary>
        internal float Factor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            var w = MathF.Log2(Screen.width / referenceResolution.x);
            var h = MathF.Log2(Screen.height / referenceResolution.y);
            return MathF.Pow(2f, w + (h - w) * matchWidthOrHeight);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

        /// <summary>The nearest canvas above it.</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) return c;
                }
                return null;
            }
        }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Only Filled is named; Unity's Simple, Sliced and Tiled are 0 to 2, so the default type
        /// here is Unity's Simple, unnamed.
        /// </summary>
        public enum Type { Filled = 3 }
        public enum FillMethod { Radial360 = 4 }
        public enum Origin360 { Top = 2 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; }
    }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        private bool _down;
        private int _pressedFrame = -1;

        public KeyControl(string name) { this.name = name; }

        public string name { get; }
        public bool isPressed => _down;
        public bool wasPressedThisFrame => _down && _pressedFrame == Time.frameCount;

        /// <summary>Goes down for the next frame to run.</summary>
        public void Press()
        {
            if (!_down) _pressedFrame = Time.frameCount + 1;
            _down = true;
        }

        public void Release() => _down = false;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Keyboard
    {
        /// <summary>
        /// Always an instance here; in the Input System current is null while no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl leftCtrlKey { get; } = new KeyControl("leftCtrl");
        public KeyControl rightCtrlKey { get; } = new KeyControl("rightCtrl");
        public KeyControl leftShiftKey { get; } = new KeyControl("leftShift");
        public KeyControl rightShiftKey { get; } = new KeyControl("rightShift");
        public KeyControl tKey { get; } = new KeyControl("t");
        public KeyControl f11Key { get; } = new KeyControl("f11");

        public KeyControl[] allKeys => new[] { leftCtrlKey, rightCtrlKey, leftShiftKey, rightShiftKey, tKey, f11Key };

        /// <summary>A key by its control name ("leftCtrl", "t"), or null.</summary>
        public KeyControl FindKey(string name) => allKeys.FirstOrDefault(k => string.Equals(k.name, name, StringComparison.OrdinalIgnoreCase));
    }
}
