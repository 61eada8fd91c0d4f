/*
 * Spawns a heal number on a canvas, flies it from a world point to a UI element, then destroys it.
 * Create builds the object with its RectTransform, CanvasGroup and text, clamps the timing values
 * and calls Initialize. Initialize converts both ends into canvas-local points and records the
 * start time. Update then derives position, arc, scale and alpha from unscaled time each frame
 * until normalized time reaches 1.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Runtime UI element: flies from a world position to a UI target and disappears.
/// Creates itself under the given Canvas.
/// </summary>
public class HealFlyToUI : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private TextMeshProUGUI label;
    [SerializeField] private CanvasGroup canvasGroup;

    [Header("Motion")]
    [SerializeField] private float duration = 0.45f;
    [SerializeField] private float arcHeight = 40f;

    [Header("Fade")]
    [SerializeField] private float startScale = 0.9f;
    [SerializeField] private float endScale = 1.15f;

    private RectTransform rectTransform;
    private Vector2 start;
    private Vector2 target;
    private float startTime;

    public static HealFlyToUI Create(
        Canvas canvas,
        RectTransform targetRect,
        Vector3 worldStart,
        int healAmount,
        Color color,
        float flyDuration,
        float arc,
        TMP_FontAsset fontAsset = null)
    {
        // Without a canvas or target there is nothing to convert into, so no object is created and
        // the caller gets null.
        if (canvas == null || targetRect == null)
            return null;

        GameObject go = new GameObject("HealFlyToUI");
        go.layer = canvas.gameObject.layer;
        go.transform.SetParent(canvas.transform, false);

        RectTransform rt = go.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(200f, 60f);

        CanvasGroup cg = go.AddComponent<CanvasGroup>();

        TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.raycastTarget = false;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.fontSize = 34f;
        // A heal of 0 or less shows a bare "+" rather than "+0" or a negative number.
        tmp.text = healAmount > 0 ? $"+{healAmount}" : "+";
        tmp.color = color;
        if (fontAsset != null) tmp.font = fontAsset;

        HealFlyToUI fly = go.AddComponent<HealFlyToUI>();
        fly.rectTransform = rt;
        fly.canvasGroup = cg;
        fly.label = tmp;
        // The floors keep Update's division meaningful and the arc from bending downward; a
        // flyDuration of 0 becomes 0.05 seconds.
        fly.duration = Mathf.Max(0.05f, flyDuration);
        fly.arcHeight = Mathf.Max(0f, arc);

        fly.Initialize(canvas, targetRect, worldStart);
        return fly;
    }

    private void Awake()
    {
        // AddComponent runs Awake at once, before Create assigns these fields, so the lookups find
        // the components Create already added.
        if (rectTransform == null) rectTransform = GetComponent<RectTransform>();
        if (canvasGroup == null) canvasGroup = GetComponent<CanvasGroup>();
        if (label == null) label = GetComponent<TextMeshProUGUI>();
    }

    private void Initialize(Canvas canvas, RectTransform targetRect, Vector3 worldStart)
    {
        // Convert world to screen -> to canvas local
        Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;

        // Without Camera.main, worldStart is used as if it were already a screen point. Overlay
        // canvases need a null camera for these conversions.
        Vector3 screenStart = Camera.main != null ? Camera.main.WorldToScreenPoint(worldStart) : worldStart;
        // If a conversion fails, start or target keeps its previous value, which is zero on a
        // fresh component.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, screenStart, cam, out Vector2 localStart))
        {
            start = localStart;
        }

        Vector2 screenTarget = RectTransformUtility.WorldToScreenPoint(cam, targetRect.position);
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, screenTarget, cam, out Vector2 localTarget))
        {
            target = localTarget;
        }

        // small random jitter so multiple heals don't stack
        start += Random.insideUnitCircle * 18f;

        rectTransform.anchoredPosition = start;
        rectTransform.localScale = Vector3.one * startScale;
        canvasGroup.alpha = 1f;

        startTime = Time.unscaledTime;
    }

    private void Update()
    {
        // With duration 0.45, at 0.225 seconds t is 0.5 and the ease gives 0.875. The arc adds the
        // full 40 units, and scale is 0.9 + 0.25·0.875 ≈ 1.12.
        float t = (Time.unscaledTime - startTime) / Mathf.Max(0.0001f, duration);
        if (t >= 1f)
        {
            Destroy(gameObject);
            return;
        }

        // ease out
        float e = EaseOutCubic(t);

        Vector2 pos = Vector2.LerpUnclamped(start, target, e);

        // arc
        float arc = Mathf.Sin(t * Mathf.PI) * arcHeight;
        // The arc follows raw t, not eased e. It peaks at half time and is back to 0 at t = 1, so
        // the text lands on the target.
        pos.y += arc;

        rectTransform.anchoredPosition = pos;

        float scale = Mathf.Lerp(startScale, endScale, e);
        rectTransform.localScale = Vector3.one * scale;

        // fade near end
        float a = 1f;
        if (t > 0.7f)
        {
            // Alpha drops linearly from 1 at t = 0.7 to 0 at t = 1; at t = 0.85 it is 0.5.
            a = Mathf.InverseLerp(1f, 0.7f, t);
        }
        canvasGroup.alpha = a;
    }

    private static float EaseOutCubic(float t)
    {
        t = Mathf.Clamp01(t);
        float f = 1f - t;
        return 1f - f * f * f;
    }
}
