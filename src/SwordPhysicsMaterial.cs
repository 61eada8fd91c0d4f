using UnityEngine;

/// <summary>
/// PhysicsMaterial2D для меча с правильным трением о землю.
/// Высокое трение необходимо для работы системы опоры (leverage).
/// 
/// РЕКОМЕНДУЕМЫЕ ЗНАЧЕНИЯ ДЛЯ GETTING OVER IT:
/// - Friction: 0.8-1.0 (высокое трение для scrape)
/// - Bounciness: 0 (нет отскока)
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class SwordPhysicsMaterial : MonoBehaviour
{
    [Header("Physics Material Settings")]
    [Tooltip("Трение. 0.8-1.0 для хорошего сцепления с землёй.")]
    [Range(0f, 1f)]
    [SerializeField] private float friction = 0.9f;

    [Tooltip("Упругость (отскок). 0 = не отскакивает.")]
    [Range(0f, 1f)]
    [SerializeField] private float bounciness = 0f;

    [Header("Auto Setup")]
    [Tooltip("Автоматически применить материал при старте.")]
    [SerializeField] private bool applyOnStart = true;

    [Header("Debug")]
    [SerializeField] private bool showDebugInfo = true;

    private PhysicsMaterial2D physicsMaterial;
    private Collider2D col;

    private void Awake()
    {
        col = GetComponent<Collider2D>();
    }

    private void Start()
    {
        if (applyOnStart)
        {
            ApplyPhysicsMaterial();
        }
    }

    public void ApplyPhysicsMaterial()
    {
        // Each call makes a new material and replaces the collider's shared one. The earlier
        // material is no longer referenced by this component.
        physicsMaterial = new PhysicsMaterial2D("SwordMaterial")
        {
            friction = friction,
            bounciness = bounciness
        };

        // The material is assigned through sharedMaterial, so changing its fields later affects
        // this collider without it being reassigned.
        col.sharedMaterial = physicsMaterial;

        if (showDebugInfo)
        {
            Debug.Log($"[SwordPhysicsMaterial] Applied: Friction={friction}, Bounciness={bounciness}");
        }
    }

    /// <summary>
    /// Изменить параметры трения (для настроек игрока)
    /// </summary>
    public void UpdateMaterialSettings(float newFriction, float newBounciness)
    {
        friction = newFriction;
        bounciness = newBounciness;

        if (physicsMaterial != null)
        {
            physicsMaterial.friction = friction;
            physicsMaterial.bounciness = bounciness;
        }
        else
        {
            // If settings are changed before the first apply, the material is created right away,
            // even when applyOnStart is off.
            ApplyPhysicsMaterial();
        }
    }

    /// <summary>
    /// Временно снизить трение (например, при подъёме)
    /// </summary>
    public void SetLowFriction()
    {
        if (physicsMaterial != null)
        {
            // This only works after a material exists. Before ApplyPhysicsMaterial has run, the
            // low-friction call does nothing.
            physicsMaterial.friction = 0.1f;
        }
    }

    /// <summary>
    /// Восстановить нормальное трение
    /// </summary>
    public void SetNormalFriction()
    {
        if (physicsMaterial != null)
        {
            // This restores the stored friction value, so a later UpdateMaterialSettings call
            // changes what "normal" means.
            physicsMaterial.friction = friction;
        }
    }

    // Валидация параметров в Inspector
    private void OnValidate()
    {
        // Inspector edits only reach the live material in play mode after it has been created. In
        // edit mode they just change the stored values.
        if (Application.isPlaying && physicsMaterial != null)
        {
            physicsMaterial.friction = friction;
            physicsMaterial.bounciness = bounciness;
        }
    }
}
