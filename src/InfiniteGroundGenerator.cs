/*
 * Keeps a fixed pool of ground segments laid edge to edge around a follow target, so the floor
 * seems endless. Start resolves the target and a template segment, measures its width, and fills
 * the pool from existing children plus new copies. LateUpdate maps the target's x to a segment
 * index and repositions the whole pool only when that index changes.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Бесконечная земля с перерисовкой (tiling) вокруг камеры.
/// Берёт один сегмент (prefab или первый ребёнок) и раскладывает копии влево/вправо.
///
/// Важно: чтобы получилась именно «бесконечная» земля, нужно удалить (или отключить)
/// статичные сегменты пола в сцене, иначе они останутся на месте.
/// </summary>
public class InfiniteGroundGenerator : MonoBehaviour
{
    [Header("Source")]
    [Tooltip("Префаб сегмента пола. Если пусто — возьмём первого ребёнка объекта.")]
    public GameObject groundSegmentPrefab;

    [Tooltip("Если prefab не задан, использовать первого дочернего объекта как шаблон")]
    public bool useFirstChildAsTemplate = true;

    [Header("Target")]
    [Tooltip("Если не задано — используем Camera.main")]
    public Transform followTarget;

    [Header("Tiling")]
    [Tooltip("Сколько сегментов держать на экране и вокруг него (нечётное лучше)")]
    [Min(3)]
    public int segmentCount = 7;

    [Tooltip("Ширина сегмента (если autoDetectWidth выключен)")]
    public float segmentWidth = 20f;

    [Tooltip("Автоопределение ширины по bounds (Renderer/Collider2D)")]
    public bool autoDetectWidth = true;

    [Tooltip("Y позиция пола")]
    public float groundY = -3f;

    private Transform cam;
    private readonly List<Transform> pool = new List<Transform>();
    private GameObject template;
    private float width;
    /// <summary>
    /// This starting value differs from every real index; Start also sets it through
    /// ForceUpdatePositions.
    /// </summary>
    private int lastCenterIndex = int.MinValue;
    private float baseZ;

    private void Start()
    {
        // If followTarget is not set, Camera.main is used. When neither exists, the component
        // disables itself, so LateUpdate never runs.
        cam = followTarget != null ? followTarget : (Camera.main != null ? Camera.main.transform : null);
        if (cam == null)
        {
            Debug.LogError("[InfiniteGroundGenerator] Не найден target (Camera.main). Отключаюсь.");
            enabled = false;
            return;
        }

        // Берём шаблон
        if (groundSegmentPrefab != null)
        {
            template = groundSegmentPrefab;
        }
        else if (useFirstChildAsTemplate && transform.childCount > 0)
        {
            // A child template is also picked up as a pool member below, so it is moved along with
            // its copies.
            template = transform.GetChild(0).gameObject;
        }

        if (template == null)
        {
            Debug.LogError("[InfiniteGroundGenerator] Нет шаблона сегмента (prefab/child). Отключаюсь.");
            enabled = false;
            return;
        }

        // If no width can be measured, segmentWidth is used with a warning. Values at or below
        // 0.0001 are floored so the index division in LateUpdate stays finite.
        width = autoDetectWidth ? GetSegmentWidth(template) : segmentWidth;
        if (width <= 0.0001f)
        {
            Debug.LogWarning($"[InfiniteGroundGenerator] Не удалось определить ширину, использую segmentWidth={segmentWidth}");
            width = Mathf.Max(0.0001f, segmentWidth);
        }

        baseZ = template.transform.position.z;

        // Создаём пул из текущих детей и/или инстанцируем недостающие
        pool.Clear();
        // Every existing child joins the pool first; new copies only fill the gap up to
        // segmentCount.
        for (int i = 0; i < transform.childCount; i++)
            pool.Add(transform.GetChild(i));

        while (pool.Count < segmentCount)
        {
            var go = Instantiate(template, transform);
            go.name = template.name + "_seg_" + pool.Count;
            pool.Add(go.transform);
        }

        // Подрезаем лишнее: лишние дети остаются в сцене, но не участвуют в перекладке
        if (pool.Count > segmentCount)
        {
            // Extra children are dropped from the pool but left in place, so they stay where they
            // were in the scene.
            pool.RemoveRange(segmentCount, pool.Count - segmentCount);
        }

        ForceUpdatePositions();
    }

    private void LateUpdate()
    {
        if (cam == null) return;

        // FloorToInt rounds toward negative infinity. With width 20, x = 45 gives index 2 and x =
        // −5 gives −1, so segments stay continuous across zero.
        int centerIndex = Mathf.FloorToInt(cam.position.x / width);

        if (centerIndex != lastCenterIndex)
        {
            lastCenterIndex = centerIndex;
            UpdatePositions(centerIndex);
        }
    }

    private void ForceUpdatePositions()
    {
        if (cam == null) return;
        int centerIndex = Mathf.FloorToInt(cam.position.x / width);
        lastCenterIndex = centerIndex;
        UpdatePositions(centerIndex);
    }

    private void UpdatePositions(int centerIndex)
    {
        int half = pool.Count / 2;

        for (int i = 0; i < pool.Count; i++)
        {
            var t = pool[i];
            if (t == null) continue;

            // i смещения: от -half .. +half
            int offset = i - half;
            // With 7 segments, half is 3 and the offsets run −3..3. At index 2 the pivots sit at
            // −20, 0, … 100. An even count such as 6 gives offsets −3..2, one fewer on the right.
            float x = (centerIndex + offset) * width;
            Vector3 pos = new Vector3(x, groundY, baseZ);
            t.position = pos;
        }
    }

    private float GetSegmentWidth(GameObject segment)
    {
        // Стараемся определить ширину по Renderer/Collider2D
        var r = segment.GetComponent<Renderer>();
        // The root Renderer is checked first, then the Collider2D, and both use world bounds.
        if (r != null) return r.bounds.size.x;

        var c = segment.GetComponent<Collider2D>();
        if (c != null) return c.bounds.size.x;

        var sr = segment.GetComponent<SpriteRenderer>();
        if (sr != null) return sr.bounds.size.x;

        // Если вложенный объект
        var renderers = segment.GetComponentsInChildren<Renderer>();
        // For nested segments the width spans from the leftmost renderer edge to the rightmost one
        // across all children.
        if (renderers.Length > 0)
        {
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            foreach (var rr in renderers)
            {
                if (rr == null) continue;
                minX = Mathf.Min(minX, rr.bounds.min.x);
                maxX = Mathf.Max(maxX, rr.bounds.max.x);
            }
            float w = maxX - minX;
            if (w > 0.0001f) return w;
        }

        // A zero width tells Start to fall back to segmentWidth.
        return 0f;
    }
}
