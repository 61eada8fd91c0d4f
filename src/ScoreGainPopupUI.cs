/*
 * Shows a short "+N" score popup that rises, grows and fades on a canvas, then removes itself.
 * Spawn builds the GameObject in code, adding a RectTransform, CanvasGroup, text and this
 * component, then calls Initialize to place it beside a given anchor. Update then drives the whole
 * animation from unscaled time, so it keeps running while the game's time scale is zero.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// Quick +N popup when score goes up.
public class ScoreGainPopupUI : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI label;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private float duration = 0.6f;
    [SerializeField] private float floatUp = 38f;
    [SerializeField] private float startScale = 0.95f;
    [SerializeField] private float endScale = 1.15f;

    private RectTransform rectTransform;
    private Vector2 start;
    private float startTime;

    public static void Spawn(
        Canvas canvas,
        RectTransform anchor,
        int delta,
        Color color,
        float dur,
        float up,
        float fontSize,
        TMP_FontAsset fontAsset = null)
    {
        if (canvas == null || anchor == null) return;
        // Zero or negative gains make no popup at all.
        if (delta <= 0) return;

        var go = new GameObject("ScoreGainPopup") { layer = canvas.gameObject.layer };
        go.transform.SetParent(canvas.transform, false);
        var rt = go.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(220, 60);

        var cg = go.AddComponent<CanvasGroup>();
        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.raycastTarget = false;
        tmp.alignment = TextAlignmentOptions.MiddleRight;
        tmp.fontSize = Mathf.Max(8f, fontSize);
        tmp.text = $"+{delta}";
        tmp.color = color;
        if (fontAsset != null) tmp.font = fontAsset;

        // Awake runs inside AddComponent before the fields below are set, so its GetComponent
        // lookups already find the parts added above.
        var ui = go.AddComponent<ScoreGainPopupUI>();
        ui.rectTransform = rt;
        ui.canvasGroup = cg;
        ui.label = tmp;
        // A minimum of 0.05 seconds keeps the popup visible for at least a few frames.
        ui.duration = Mathf.Max(0.05f, dur);
        ui.floatUp = Mathf.Max(0f, up);
        ui.Initialize(canvas, anchor);
    }

    private void Awake()
    {
        if (rectTransform == null) rectTransform = GetComponent<RectTransform>();
        if (canvasGroup == null) canvasGroup = GetComponent<CanvasGroup>();
        if (label == null) label = GetComponent<TextMeshProUGUI>();
    }

    private void Initialize(Canvas canvas, RectTransform anchor)
    {
        Camera cam = null;
        // Screen-space overlay canvases need a null camera for both conversions below; other
        // render modes use the canvas camera.
        if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            cam = canvas.worldCamera;

        Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, anchor.position);
        // If the conversion fails, start keeps its earlier value, zero on a new popup, and only
        // the jitter is added.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
            canvas.transform as RectTransform,
            screen,
            cam,
            out Vector2 local))
        {
            start = local;
        }

        // Tuck next to the score; small jitter so stacked gains don't overlap.
        start += new Vector2(
            Random.Range(-26f, -10f),
            Random.Range(-6f, 10f));
        rectTransform.anchoredPosition = start;
        rectTransform.localScale = Vector3.one * startScale;
        canvasGroup.alpha = 1f;
        startTime = Time.unscaledTime;
    }

    private void Update()
    {
        float elapsed = Time.unscaledTime - startTime;
        float t = elapsed / Mathf.Max(0.0001f, duration);
        if (t >= 1f)
        {
            Destroy(gameObject);
            return;
        }

        // Ease-out makes most of the movement early, e.g. at t = 0.5 eased is 0.875, so it has
        // already risen 33.25 of its default 38 units.
        float eased = EaseOutCubic(t);
        Vector2 pos = start;
        pos.y += floatUp * eased;
        rectTransform.anchoredPosition = pos;

        float s = Mathf.Lerp(startScale, endScale, eased);
        rectTransform.localScale = Vector3.one * s;

        // Hold visible for first ~55% of life, then fade.
        float fade = 1f;
        if (t > 0.55f)
            fade = Mathf.InverseLerp(1f, 0.55f, t);
        canvasGroup.alpha = fade;
    }

    private static float EaseOutCubic(float t)
    {
        t = Mathf.Clamp01(t);
        float x = 1f - t;
        return 1f - x * x * x;
    }
}
