using System.Collections.Generic;
using UnityEngine;

public class Parallax : MonoBehaviour
{
    [Header("Parallax")]
    [Tooltip("Сила параллакса по X. 0 = почти не двигается на экране (далеко), 1 = двигается как уровень (близко).")]
    [Range(0f, 1f)]
    public float parallaxStrengthX = 0.2f;

    [Tooltip("Сила параллакса по Y. Обычно 0 для сайдскроллера.")]
    [Range(0f, 1f)]
    public float parallaxStrengthY = 0f;

    [Header("Tiling")]
    [Tooltip("Включить бесконечное тайлинг-переиспользование")]
    public bool infiniteHorizontal = true;

    [Tooltip("Сколько сегментов держать слева/справа от центра")]
    [Min(1)]
    public int copiesPerSide = 2;

    [Tooltip("Автоматически определить ширину из Renderer bounds")]
    public bool autoDetectWidth = true;

    [Tooltip("Ширина одного сегмента (если autoDetectWidth выключен)")]
    public float segmentWidth = 20f;

    private Transform cam;
    private Vector3 originalBasePos;
    private float width;

    // порядок: [-copies ... center ... +copies], где center = индекс copies
    private readonly List<Transform> segments = new List<Transform>();

    void Awake()
    {
        // Captured in Awake because Start and LateUpdate later move this transform; every position
        // is computed from this original.
        originalBasePos = transform.position;
    }

    void Start()
    {
        cam = Camera.main != null ? Camera.main.transform : null;
        if (cam == null)
        {
            Debug.LogError("[Parallax] Camera.main не найден. Отключаюсь.");
            enabled = false;
            return;
        }

        width = autoDetectWidth ? CalculateWidth() : segmentWidth;

        // Width is a divisor in the slot index, so it must stay positive.
        if (width <= 0.0001f)
        {
            Debug.LogWarning($"[Parallax] {name}: не удалось определить ширину, использую segmentWidth={segmentWidth}");
            width = Mathf.Max(0.0001f, segmentWidth);
        }

        if (infiniteHorizontal)
            BuildPool();
        else
        {
            segments.Clear();
            segments.Add(transform);
        }

        ForceUpdatePositions();
    }

    float CalculateWidth()
    {
        var renderers = GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0) return 0f;

        float minX = float.MaxValue;
        float maxX = float.MinValue;

        foreach (var r in renderers)
        {
            if (r == null) continue;
            minX = Mathf.Min(minX, r.bounds.min.x);
            maxX = Mathf.Max(maxX, r.bounds.max.x);
        }

        float w = maxX - minX;
        // A zero result makes Start fall back to segmentWidth.
        return (w > 0.0001f) ? w : 0f;
    }

    void BuildPool()
    {
        segments.Clear();

        // center — текущий объект
        segments.Add(transform);

        for (int i = 1; i <= copiesPerSide; i++)
        {
            // Inserting at the front keeps the left copies ordered from farthest left to nearest.
            segments.Insert(0, CreateCopy(-i).transform);
            segments.Add(CreateCopy(i).transform);
        }
    }

    GameObject CreateCopy(int index)
    {
        // The clone has the same parent, so its world positions share this object's space.
        var clone = Instantiate(gameObject, transform.parent);
        clone.name = gameObject.name + "_copy_" + index;

        // у клонов не нужен этот компонент, иначе каждый будет ворочаться
        var p = clone.GetComponent<Parallax>();
        // Destroy takes effect at the end of the frame, so the clone's own Start does not run and
        // it never builds a pool.
        if (p != null) Destroy(p);

        return clone;
    }

    void LateUpdate()
    {
        // The layer slides at its own speed, so its place is worked out again every frame.
        ForceUpdatePositions();
    }

    void ForceUpdatePositions()
    {
        if (cam == null) return;

        // смещение: parallax=0 => двигается как камера; parallax=1 => статичен
        float movementX = 1f - parallaxStrengthX;
        float movementY = 1f - parallaxStrengthY;

        float parallaxCamX = cam.position.x * movementX;
        float parallaxCamY = cam.position.y * movementY;

        // Whole widths from the layer's own place to the copy nearest the camera. E.g. camera X 55,
        // strength 0.2, base X 0, width 20: the layer stands at 44 and the centre copy at 64.
        int centerIndex = Mathf.RoundToInt((cam.position.x - originalBasePos.x - parallaxCamX) / width);
        UpdateSegmentPositions(centerIndex, parallaxCamX, parallaxCamY);
    }

    void UpdateSegmentPositions(int centerIndex, float parallaxCamX, float parallaxCamY)
    {
        float baseX = originalBasePos.x + parallaxCamX + centerIndex * width;

        float baseY = originalBasePos.y + parallaxCamY;

        int half = segments.Count / 2;

        for (int i = 0; i < segments.Count; i++)
        {
            if (segments[i] == null) continue;

            // The centre segment is in the middle of the list (index copiesPerSide when tiling,
            // 0 when the object stands alone), so relative runs from -half to +half.
            int relative = i - half;
            float x = baseX + relative * width;

            // Z is kept so draw order set in the scene is preserved.
            segments[i].position = new Vector3(x, baseY, segments[i].position.z);
        }
    }
}
