/*
 * Keeps a health value for a breakable object and destroys the object when health reaches zero.
 * Each TakeDamage call stores the hit point, normal and impact speed, lowers health, raises
 * OnDamaged, flashes the sprite and plays a hit sound. At zero health, the private Destroy method
 * raises OnDestroyed, plays the destroy sound and throws debris. It then asks ParticleManager for
 * wall-break particles, placed and scaled by the last hit, and removes the GameObject.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Разрушаемый объект (например, стена). 
/// Поместите на объект с Collider2D с включённым "Destructible".
/// </summary>
public class Destructible : MonoBehaviour
{
    [Header("Health")]
    [SerializeField] private float maxHealth = 50f;
    /// <summary>
    /// Shown in the Inspector but reset to maxHealth in Awake.
    /// </summary>
    [SerializeField] private float currentHealth;
    
    [Header("Destruction")]
    [Tooltip("Префаб обломков (опционально).")]
    [SerializeField] private GameObject debrisPrefab;
    [Tooltip("Количество обломков.")]
    [SerializeField] private int debrisCount = 5;
    [Tooltip("Сила разлёта обломков.")]
    [SerializeField] private float debrisForce = 5f;

    [Header("Particles")]
    [Tooltip("Спавнить частицы разрушения через ParticleManager (если он есть в сцене).")]
    [SerializeField] private bool spawnWallBreakParticles = true;
    
    [Header("Audio")]
    [Tooltip("Звук удара (опционально).")]
    [SerializeField] private AudioClip hitSound;
    [Tooltip("Звук разрушения (опционально).")]
    [SerializeField] private AudioClip destroySound;
    
    [Header("Visual Feedback")]
    [Tooltip("Цвет при получении урона.")]
    [SerializeField] private Color damageFlashColor = Color.white;
    [Tooltip("Длительность вспышки.")]
    [SerializeField] private float flashDuration = 0.1f;

    /// <summary>
    /// OnDamaged receives the current health, then the max health, after the damage is applied.
    /// </summary>
    [Header("Events")]
    public UnityEvent<float, float> OnDamaged;
    public UnityEvent OnDestroyed;

    private SpriteRenderer spriteRenderer;
    private Color originalColor;
    private AudioSource audioSource;

    /// <summary>
    /// Overwritten on every hit; only the last hit places and scales the break particles.
    /// </summary>
    private bool hasLastHit;
    private Vector2 lastHitPoint;
    private Vector2 lastHitNormal;
    private float lastImpactSpeed;

    public float CurrentHealth => currentHealth;
    public float MaxHealth => maxHealth;
    /// <summary>
    /// Example: 20 of 50 gives 0.4.
    /// </summary>
    public float HealthPercent => currentHealth / maxHealth;

    private void Awake()
    {
        currentHealth = maxHealth;
        spriteRenderer = GetComponent<SpriteRenderer>();
        audioSource = GetComponent<AudioSource>();

        if (spriteRenderer != null)
        {
            // Saved once, so each flash returns to the starting colour.
            originalColor = spriteRenderer.color;
        }
    }

    /// <summary>
    /// Наносит урон объекту.
    /// </summary>
    public void TakeDamage(float damage)
    {
        // Uses the object's own position, an upward normal and zero speed, so break particles get
        // the minimum strength of 0.6.
        TakeDamage(damage, transform.position, Vector2.up, 0f);
    }

    public void TakeDamage(float damage, Vector2 hitPoint, Vector2 hitNormal, float impactSpeed)
    {
        // Object.Destroy takes effect only at the end of the frame, so further hits in the same
        // frame return here and destruction runs once.
        if (currentHealth <= 0f) return;

        hasLastHit = true;
        lastHitPoint = hitPoint;
        // A near-zero normal falls back to up instead of being normalised.
        lastHitNormal = hitNormal.sqrMagnitude > 0.0001f ? hitNormal.normalized : Vector2.up;
        lastImpactSpeed = impactSpeed;

        // Health never goes below zero: 50 health and 60 damage leave 0.
        currentHealth = Mathf.Max(0f, currentHealth - damage);
        
        OnDamaged?.Invoke(currentHealth, maxHealth);

        // Визуальный эффект
        if (spriteRenderer != null)
        {
            // Restarts the flash on every hit so an earlier flash cannot restore the colour early;
            // this stops every coroutine on this component.
            StopAllCoroutines();
            StartCoroutine(DamageFlash());
        }

        // Звук
        PlaySound(hitSound);

        Debug.Log($"{gameObject.name} took {damage:F1} damage. HP: {currentHealth:F1}/{maxHealth}");

        if (currentHealth <= 0f)
        {
            // Calls the private Destroy method below, not Object.Destroy.
            Destroy();
        }
    }

    private System.Collections.IEnumerator DamageFlash()
    {
        spriteRenderer.color = damageFlashColor;
        // Waits in scaled time.
        yield return new WaitForSeconds(flashDuration);
        spriteRenderer.color = originalColor;
    }

    private void Destroy()
    {
        OnDestroyed?.Invoke();

        // Звук
        PlaySound(destroySound);

        // Спавн обломков
        SpawnDebris();

        // Партиклы разрушения стены
        if (spawnWallBreakParticles && ParticleManager.Instance != null)
        {
            Vector2 pos = hasLastHit ? lastHitPoint : (Vector2)transform.position;
            Vector2 normal = hasLastHit ? lastHitNormal : Vector2.up;

            // Миграем импульс в 0..1, чтобы реже/легче при слабых ударах
            float t = Mathf.Clamp01(lastImpactSpeed / 18f);
            // Example: an impact speed of 9 gives 0.5, raised to the floor of 0.6; a speed of 18
            // or more gives 1.
            t = Mathf.Max(0.6f, t);

            ParticleManager.Instance.SpawnWallBreak(pos, normal, t);
        }

        // Уничтожаем объект
        Destroy(gameObject);
    }

    private void SpawnDebris()
    {
        // Debris is optional; without a prefab, only the sound and particles mark the break.
        if (debrisPrefab == null) return;

        for (int i = 0; i < debrisCount; i++)
        {
            // Spread within half a unit of the object's centre.
            Vector2 spawnPos = (Vector2)transform.position + Random.insideUnitCircle * 0.5f;
            // Turned only around Z, so 2D debris sprites stay flat to the camera.
            GameObject debris = Instantiate(debrisPrefab, spawnPos, Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)));

            Rigidbody2D rb = debris.GetComponent<Rigidbody2D>();
            if (rb != null)
            {
                Vector2 forceDir = Random.insideUnitCircle.normalized;
                // Each piece gets an impulse of debrisForce in a random direction, plus a random
                // spin.
                rb.AddForce(forceDir * debrisForce, ForceMode2D.Impulse);
                rb.AddTorque(Random.Range(-10f, 10f), ForceMode2D.Impulse);
            }

            // Уничтожаем обломки через некоторое время
            Destroy(debris, 3f);
        }
    }

    /// <summary>
    /// Uses the object's own AudioSource when present; otherwise PlayClipAtPoint plays the clip at
    /// this position from a temporary object.
    /// </summary>
    private void PlaySound(AudioClip clip)
    {
        if (clip == null) return;

        if (audioSource != null)
        {
            audioSource.PlayOneShot(clip);
        }
        else
        {
            AudioSource.PlayClipAtPoint(clip, transform.position);
        }
    }

    private void OnDrawGizmosSelected()
    {
    }
}
