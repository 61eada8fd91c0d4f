// Stand-in for the game engine: canvas, UI graphics, buttons and text. Nothing is drawn; the
// values are kept as data. Screen-space overlay: a screen point is the world x, y.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        /// <summary>
        /// Always returns true and only subtracts the rect's screen position, ignoring its rotation
        /// and scale, unlike Unity, which maps the point into the rect's local space and returns
        /// false when the plane cannot be hit.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - WorldToScreenPoint(cam, rect.position);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public float fillAmount = 1f;
        public bool preserveAspect;
    }

    public class Button : Behaviour
    {
        public bool interactable = true;
        public Events.UnityEvent onClick = new Events.UnityEvent();
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum AtlasPopulationMode { Static, Dynamic }
    public enum TextAlignmentOptions { Left, Center, Right, MiddleLeft, MiddleRight }

    public class TMP_FontAsset : Object
    {
        public AtlasPopulationMode atlasPopulationMode;
        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { name = font.name + " SDF" };
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
    }
}
