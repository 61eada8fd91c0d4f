/*
 * Animates a tinted round image from a world point to a UI element after an optional delay,
 * spinning and pulsing, then destroys it. Create builds the image object, assigns a procedurally
 * drawn orb sprite and clamps the timing values before calling Initialize. The sprite is drawn
 * once and kept in a static cache shared by all instances. Initialize maps both ends into canvas
 * space and hides the image. Update waits out the delay, then drives alpha, position, scale and
 * rotation from unscaled time.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Анимация сердец: изображение летит из мира к элементу UI и исчезает.
/// </summary>
public class HealOrbFlyToUI : MonoBehaviour
{
    /// <summary>
    /// Static, so the orb texture is generated once and reused by every instance that is created
    /// afterwards.
    /// </summary>
    private static Sprite cachedOrbSprite;

    [Header("Refs")]
    [SerializeField] private Image image; 
    [SerializeField] private CanvasGroup canvasGroup;

    [Header("Timing")]
    [SerializeField] private float startDelay = 0f;
    [SerializeField] private float duration = 0.55f;

    [Header("Motion")]
    [SerializeField] private float arcHeight = 80f;

    [Header("Look")]
    [SerializeField] private float startScale = 0.7f;
    [SerializeField] private float endScale = 1.1f;
    [SerializeField] private float pulseScale = 0.12f;
    [SerializeField] private float rotateSpeed = 220f;

    private RectTransform rectTransform;
    private Vector2 start;
    private Vector2 target;
    private float createdAt;

    public static HealOrbFlyToUI Create(
        Canvas canvas,
        RectTransform targetRect,
        Vector3 worldStart,
        Color color,
        float size,
        float flyDuration,
        float arc,
        float delay)
    {
        if (canvas == null || targetRect == null)
            return null;

        GameObject go = new GameObject("HealOrbFlyToUI");
        go.layer = canvas.gameObject.layer;
        go.transform.SetParent(canvas.transform, false);

        RectTransform rt = go.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(size, size);

        Image img = go.AddComponent<Image>();
        img.raycastTarget = false;
        
        // Важно: сохраняем пропорции спрайта
        img.preserveAspect = true; 
        // The sprite is white to grey, so this colour tints it multiplicatively.
        img.color = color;
        img.sprite = GetOrCreateOrbSprite();

        CanvasGroup cg = go.AddComponent<CanvasGroup>();

        HealOrbFlyToUI anim = go.AddComponent<HealOrbFlyToUI>();
        anim.rectTransform = rt;
        anim.image = img;
        anim.canvasGroup = cg;
        // A negative delay becomes 0, and duration is floored at 0.05 seconds so Update never
        // divides by a near-zero value.
        anim.startDelay = Mathf.Max(0f, delay);
        anim.duration = Mathf.Max(0.05f, flyDuration);
        anim.arcHeight = Mathf.Max(0f, arc);

        anim.Initialize(canvas, targetRect, worldStart);
        return anim;
    }

    /// <summary>
    /// Процедурно создает градиентный круг в памяти и кэширует его.
    /// </summary>
    private static Sprite GetOrCreateOrbSprite()
    {
        if (cachedOrbSprite != null)
            return cachedOrbSprite;

        int size = 64;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;

        // For a 64-pixel texture the centre is 31.5. Alpha is 1 up to a distance of 29.75, 0 from
        // 33.25 and 0.5 at 31.5. This gives a soft circular rim, and the corners stay transparent.
        float center = (size - 1) / 2f;
        float edge = 1.75f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - center;
                float dy = y - center;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);

                float alpha = 1f - Mathf.InverseLerp(center - edge, center + edge, dist);
                alpha = Mathf.Clamp01(alpha);

                // Создаем эффект объема (светлее в центре)
                float brightness = 1f - Mathf.Clamp01(dist / center);
                // Brightness falls from 1 at the centre to 0.75 at the rim, giving the lighter
                // middle.
                float val = Mathf.Lerp(0.75f, 1f, brightness);

                tex.SetPixel(x, y, new Color(val, val, val, alpha));
            }
        }

        // The second argument releases the CPU copy of the pixels, so the cached texture cannot be
        // read or edited afterwards.
        tex.Apply(false, true);
        // The pivot is centred so that rotation in Update spins the orb around its middle.
        cachedOrbSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        return cachedOrbSprite;
    }

    private void Awake()
    {
        if (rectTransform == null) rectTransform = GetComponent<RectTransform>();
        if (image == null) image = GetComponent<Image>();
        if (canvasGroup == null) canvasGroup = GetComponent<CanvasGroup>();
    }

    private void Initialize(Canvas canvas, RectTransform targetRect, Vector3 worldStart)
    {
        Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;

        // The start and target conversion works as in HealFlyToUI: a null camera is used for
        // overlay canvases. Without Camera.main, worldStart is treated as a screen point.
        Vector3 screenStart = Camera.main != null ? Camera.main.WorldToScreenPoint(worldStart) : worldStart;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, screenStart, cam, out Vector2 localStart))
        {
            start = localStart;
        }

        Vector2 screenTarget = RectTransformUtility.WorldToScreenPoint(cam, targetRect.position);
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, screenTarget, cam, out Vector2 localTarget))
        {
            target = localTarget;
        }

        start += Random.insideUnitCircle * 22f;

        rectTransform.anchoredPosition = start;
        rectTransform.localScale = Vector3.one * startScale;
        // The random starting angle keeps several orbs from spinning in step.
        rectTransform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
        // Alpha starts at 0 and Update returns early during the delay, so a delayed orb stays
        // invisible until its flight begins.
        canvasGroup.alpha = 0f;
        createdAt = Time.unscaledTime;
    }

    private void Update()
    {
        float elapsed = Time.unscaledTime - createdAt;
        if (elapsed < startDelay)
            return;

        // Normalized time excludes the delay, so each orb's full flight lasts duration seconds
        // after its own delay.
        float t = (elapsed - startDelay) / Mathf.Max(0.0001f, duration);
        if (t >= 1f)
        {
            Destroy(gameObject);
            return;
        }

        // The orb fades in over the first 12% of the flight and out over the last 25%. At t = 0.06
        // alpha is 0.5, and at t = 0.875 it is 0.5 again.
        float appear = Mathf.Clamp01(t / 0.12f);
        float fade = t > 0.75f ? Mathf.InverseLerp(1f, 0.75f, t) : 1f;
        canvasGroup.alpha = appear * fade;

        float e = EaseOutCubic(t);
        Vector2 pos = Vector2.LerpUnclamped(start, target, e);
        pos.y += Mathf.Sin(t * Mathf.PI) * arcHeight;
        rectTransform.anchoredPosition = pos;

        float baseScale = Mathf.Lerp(startScale, endScale, e);
        // The pulse uses absolute unscaled time, not t. It oscillates at 10 radians per second
        // between 0.88 and 1.12 times the eased base scale.
        float pulse = 1f + Mathf.Sin(Time.unscaledTime * 10f) * pulseScale;
        rectTransform.localScale = Vector3.one * baseScale * pulse;
        // The orb rotates 220 degrees per real-time second on top of its random start angle.
        rectTransform.Rotate(0f, 0f, rotateSpeed * Time.unscaledDeltaTime);
    }

    private static float EaseOutCubic(float t)
    {
        t = Mathf.Clamp01(t);
        float f = 1f - t;
        return 1f - f * f * f;
    }
}
