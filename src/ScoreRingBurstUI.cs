/*
 * Shows a short-lived ring on a UI canvas at the screen position of a given RectTransform. Spawn
 * builds a GameObject with an Image, a CanvasGroup and this component, and sets the fields
 * directly. Initialize then places and scales the ring once. Update grows it along an ease-out
 * curve, fades it, and destroys it when the time is up. Every ring shares one procedurally drawn
 * sprite, and timing uses unscaled time, so the ring still animates when timeScale is zero.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Маленькое кольцо-“push” из точки над головой врага.
/// </summary>
public class ScoreRingBurstUI : MonoBehaviour
{
    /// <summary>
    /// Built on first use with that caller's thickness01; later calls get this sprite back and
    /// their thickness01 has no effect.
    /// </summary>
    private static Sprite cachedRingSprite;

    [SerializeField] private Image image;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private float duration = 0.28f;
    [SerializeField] private float startScale = 0.85f;
    [SerializeField] private float endScale = 1.55f;

    private RectTransform rectTransform;
    private float startTime;

    public static void Spawn(
        Canvas canvas,
        RectTransform anchor,
        Color color,
        float baseSize,
        float dur,
        float s0,
        float s1,
        float thickness01)
    {
        if (canvas == null || anchor == null)
            return;

        var go = new GameObject("ScoreRingBurst");
        go.layer = canvas.gameObject.layer;
        go.transform.SetParent(canvas.transform, false);

        var rt = go.AddComponent<RectTransform>();
        // Size has a floor of 24, so a baseSize of 10 gives a 24 by 24 ring.
        float size = Mathf.Max(24f, baseSize);
        rt.sizeDelta = new Vector2(size, size);

        var image = go.AddComponent<Image>();
        image.raycastTarget = false;
        image.preserveAspect = true;
        image.color = color;
        image.sprite = GetOrCreateRingSprite(thickness01);

        var cg = go.AddComponent<CanvasGroup>();
        cg.alpha = 1f;

        var burst = go.AddComponent<ScoreRingBurstUI>();
        burst.rectTransform = rt;
        burst.image = image;
        burst.canvasGroup = cg;
        burst.duration = Mathf.Max(0.05f, dur);
        burst.startScale = s0;
        burst.endScale = s1;
        burst.Initialize(canvas, anchor);
    }

    /// <summary>
    /// Fills any reference that is still unassigned from components on the same object; Spawn
    /// overwrites these right after AddComponent.
    /// </summary>
    private void Awake()
    {
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();
        if (image == null)
            image = GetComponent<Image>();
        if (canvasGroup == null)
            canvasGroup = GetComponent<CanvasGroup>();
    }

    private void Initialize(Canvas canvas, RectTransform anchor)
    {
        // Позиция в локальных координатах Canvas.
        Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        // Overlay canvases need a null camera for both conversions, and other modes use the
        // canvas's worldCamera. The anchor's world position becomes a screen point, then a point
        // local to the canvas rect.
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, anchor.position);
        // If the conversion fails, anchoredPosition keeps its previous value and only the downward
        // shift below is applied.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, screen, cam, out Vector2 local))
        {
            rectTransform.anchoredPosition = local;
        }

        // Небольшой сдвиг вниз, чтобы точка была как будто “над кольцом”.
        rectTransform.anchoredPosition += new Vector2(0f, -4f);
        rectTransform.localScale = Vector3.one * startScale;
        rectTransform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(-8f, 8f));

        startTime = Time.unscaledTime;
    }

    private void Update()
    {
        // t runs from 0 to 1 over the duration; with the default 0.28 s, 0.14 s elapsed gives t =
        // 0.5.
        float t = (Time.unscaledTime - startTime) / Mathf.Max(0.0001f, duration);
        if (t >= 1f)
        {
            Destroy(gameObject);
            return;
        }

        float e = EaseOutCubic(t);
        float scale = Mathf.Lerp(startScale, endScale, e);
        rectTransform.localScale = Vector3.one * scale;

        // Быстро исчезает.
        float a = 1f;
        // Alpha stays 1 for the first 15% of the time and then falls linearly to 0; at t = 0.575
        // it is (1 - 0.575) / 0.85 = 0.5.
        if (t > 0.15f)
            a = Mathf.InverseLerp(1f, 0.15f, t);
        canvasGroup.alpha = a;
    }

    private static Sprite GetOrCreateRingSprite(float thickness01)
    {
        if (cachedRingSprite != null)
            return cachedRingSprite;

        thickness01 = Mathf.Clamp(thickness01, 0.05f, 0.35f);

        const int size = 128;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };

        // With size 128, outerR is 63.5 and the center is (63.5, 63.5), the middle of pixel
        // indices 0..127; a thickness of 0.2 gives innerR = 50.8.
        float outerR = (size - 1) * 0.5f;
        float innerR = outerR * (1f - thickness01);
        float aa = 1.5f;

        Vector2 center = new Vector2(outerR, outerR);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), center);

                float alpha;
                // Кольцо: между innerR..outerR, с мягкими краями.
                float outer = Mathf.Clamp01(1f - Mathf.InverseLerp(outerR - aa, outerR + aa, d));
                // outer falls from 1 to 0 across outerR ± aa, and inner rises from 0 to 1 across
                // innerR ± aa, so their product is the band with soft 1.5-pixel edges.
                float inner = Mathf.InverseLerp(innerR - aa, innerR + aa, d);
                inner = Mathf.Clamp01(inner);
                alpha = outer * inner;

                // Легкий “бликовый” градиент без лишнего цвета — сам цвет задаётся в Image.
                float edge = Mathf.Abs(d - (innerR + outerR) * 0.5f) / Mathf.Max(0.001f, (outerR - innerR) * 0.5f);
                // edge is 0 at the ring's middle radius and 1 at its inner and outer radii, so the
                // grey goes from 1.0 in the middle to 0.75 at the rims; Image.color tints it.
                float v = Mathf.Lerp(1.0f, 0.75f, Mathf.Clamp01(edge));

                tex.SetPixel(x, y, new Color(v, v, v, alpha));
            }
        }

        // makeNoLongerReadable is true, so the pixels are uploaded, the CPU copy is released, and
        // SetPixel can't be used on this texture afterward.
        tex.Apply(false, true);

        cachedRingSprite = Sprite.Create(
            tex,
            new Rect(0f, 0f, size, size),
            new Vector2(0.5f, 0.5f),
            100f);
        return cachedRingSprite;
    }

    /// <summary>
    /// Input is clamped to 0..1; t = 0.5 gives 1 - 0.125 = 0.875, so most of the growth happens
    /// early.
    /// </summary>
    private static float EaseOutCubic(float t)
    {
        t = Mathf.Clamp01(t);
        float f = 1f - t;
        return 1f - f * f * f;
    }
}
