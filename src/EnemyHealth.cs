using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Здоровье врага: урон от меча, отброс, вспышка и смерть.
/// </summary>
public class EnemyHealth : MonoBehaviour
{
    [Header("Health")]
    [Tooltip("Максимальное здоровье.")]
    [SerializeField] private float maxHealth = 30f;

    [Header("Knockback")]
    [Tooltip("Базовая сила отброса при ударе.")]
    [SerializeField] private float knockbackForce = 2f;
    [Tooltip("Дополнительная сила отброса за единицу скорости меча.")]
    [SerializeField] private float knockbackPerSpeed = 0.1f;

    [Header("Death")]
    [Tooltip("Задержка перед удалением объекта после смерти (секунды).")]
    [SerializeField] private float destroyDelay = 0.1f;

    [Header("Events")]
    public UnityEvent OnDeath;

    private float currentHealth;
    private bool isDead;
    private Rigidbody2D rb;
    private FlashEffect flashEffect;

    public bool IsDead => isDead;

    private void Awake()
    {
        currentHealth = maxHealth;
        rb = GetComponent<Rigidbody2D>();
        flashEffect = GetComponent<FlashEffect>();
    }

    public void TakeDamage(float damage, Vector2 hitDirection, float hitSpeed)
    {
        if (isDead) return;

        currentHealth = Mathf.Max(0f, currentHealth - damage);

        // Отброс по направлению удара, сильнее при быстром мече
        if (rb != null)
        {
            rb.AddForce(hitDirection.normalized * (knockbackForce + hitSpeed * knockbackPerSpeed), ForceMode2D.Impulse);
        }

        if (flashEffect != null)
        {
            flashEffect.Flash();
        }

        if (currentHealth <= 0f)
        {
            Die();
        }
    }

    public void InstantKill()
    {
        if (isDead) return;

        currentHealth = 0f;
        Die();
    }

    private void Die()
    {
        isDead = true;
        OnDeath?.Invoke();
        Destroy(gameObject, destroyDelay);
    }
}
