/*
 * Draws a vertical line centred on the object and pulses its opacity with a sine wave. Awake
 * reuses an existing LineRenderer or SpriteRenderer, or builds a LineRenderer when neither is
 * present. It records the starting alpha in baseAlpha, which Update scales by the pulse.
 * OnDrawGizmos draws the same segment in the editor.
 */
using UnityEngine;

/// <summary>
/// Линия финиша. Триггер, при пересечении которого игрок побеждает.
/// </summary>
public class FinishLine : MonoBehaviour
{
    [Header("Visual")]
    [Tooltip("Высота линии.")]
    [SerializeField] private float lineHeight = 10f;
    [Tooltip("Ширина линии.")]
    [SerializeField] private float lineWidth = 0.3f;
    [Tooltip("Цвет линии.")]
    [SerializeField] private Color lineColor = Color.green;
    [Tooltip("Мигание линии.")]
    [SerializeField] private bool pulsate = true;
    [Tooltip("Скорость мигания.")]
    [SerializeField] private float pulsateSpeed = 2f;
    
    private LineRenderer lineRenderer;
    private SpriteRenderer spriteRenderer;
    private float baseAlpha;
    
    void Awake()
    {
        // Создаём визуал если нет
        lineRenderer = GetComponent<LineRenderer>();
        spriteRenderer = GetComponent<SpriteRenderer>();
        
        if (lineRenderer == null && spriteRenderer == null)
        {
            CreateLineRenderer();
        }
        else if (spriteRenderer == null)
        {
            // A hand-made line alone pulses from its own alpha.
            baseAlpha = lineRenderer.startColor.a;
        }
        
        // When a SpriteRenderer exists, its alpha takes over baseAlpha even if a LineRenderer is
        // also present.
        if (spriteRenderer != null)
        {
            baseAlpha = spriteRenderer.color.a;
        }
    }
    
    void CreateLineRenderer()
    {
        lineRenderer = gameObject.AddComponent<LineRenderer>();
        lineRenderer.positionCount = 2;
        lineRenderer.startWidth = lineWidth;
        lineRenderer.endWidth = lineWidth;
        // This shader uses vertex colours, so the start and end colours set below are what appear
        // on screen.
        lineRenderer.material = new Material(Shader.Find("Sprites/Default"));
        lineRenderer.startColor = lineColor;
        lineRenderer.endColor = lineColor;
        
        Vector3 pos = transform.position;
        // The endpoints are set once from the position at Awake, so later moving the object does
        // not move the line.
        lineRenderer.SetPosition(0, new Vector3(pos.x, pos.y - lineHeight / 2f, pos.z));
        lineRenderer.SetPosition(1, new Vector3(pos.x, pos.y + lineHeight / 2f, pos.z));
        
        baseAlpha = lineColor.a;
    }
    
    void Update()
    {
        if (!pulsate) return;
        
        // The sine is remapped from -1..1 to 0..1, so alpha swings between 0.3 and 1. At
        // pulsateSpeed 2, one cycle takes about 3.1 seconds.
        float alpha = Mathf.Lerp(0.3f, 1f, (Mathf.Sin(Time.time * pulsateSpeed) + 1f) / 2f);
        
        if (lineRenderer != null)
        {
            // The colour is rebuilt from lineColor each frame, so a hand-made line's own RGB is
            // replaced by lineColor.
            Color color = lineColor;
            color.a = alpha * baseAlpha;
            lineRenderer.startColor = color;
            lineRenderer.endColor = color;
        }
        
        if (spriteRenderer != null)
        {
            // The sprite keeps its own RGB, and only its alpha is changed.
            Color color = spriteRenderer.color;
            color.a = alpha * baseAlpha;
            spriteRenderer.color = color;
        }
    }
    
    void OnDrawGizmos()
    {
        Gizmos.color = lineColor;
        Vector3 pos = transform.position;
        Gizmos.DrawLine(
            new Vector3(pos.x, pos.y - lineHeight / 2f, pos.z),
            new Vector3(pos.x, pos.y + lineHeight / 2f, pos.z)
        );
    }
}
