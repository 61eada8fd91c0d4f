using UnityEngine;

/// <summary>
/// Синглтон эффектов частиц: кровь, искры, обломки стены.
/// </summary>
public class ParticleManager : MonoBehaviour
{
    public static ParticleManager Instance { get; private set; }

    [Header("Prefabs")]
    [Tooltip("Префаб брызг крови.")]
    [SerializeField] private GameObject bloodPrefab;
    [Tooltip("Префаб искр.")]
    [SerializeField] private GameObject sparksPrefab;
    [Tooltip("Префаб обломков стены.")]
    [SerializeField] private GameObject wallBreakPrefab;

    [Header("Lifetime")]
    [Tooltip("Время жизни эффекта (секунды).")]
    [SerializeField] private float effectLifetime = 1.5f;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    public void SpawnBlood(Vector2 position, Vector2 direction, float intensity)
    {
        Spawn(bloodPrefab, position, direction, intensity);
    }

    public void SpawnSparks(Vector2 position, Vector2 direction, float intensity)
    {
        Spawn(sparksPrefab, position, direction, intensity);
    }

    public void SpawnWallBreak(Vector2 position, Vector2 direction, float intensity)
    {
        Spawn(wallBreakPrefab, position, direction, intensity);
    }

    private void Spawn(GameObject prefab, Vector2 position, Vector2 direction, float intensity)
    {
        if (prefab == null) return;

        // Эффект повёрнут "вверх" по направлению и масштабирован силой
        GameObject effect = Instantiate(prefab, position, Quaternion.LookRotation(Vector3.forward, direction));
        effect.transform.localScale = prefab.transform.localScale * intensity;
        Destroy(effect, effectLifetime);
    }
}
