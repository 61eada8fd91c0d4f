/*
 * Handles sword collisions with the environment. Any contact above a minimum speed spawns an
 * effect and raises OnImpact. Contacts also play rate-limited sounds for ground and destructible
 * layers when the target is not an enemy. Striking ground below the hero launches the hero upward,
 * and Destructible components take speed-based damage. Layer tests turn the collided object's
 * layer into a one-bit mask and AND it with the configured LayerMasks. The jump and ground-sound
 * cooldown times start at -10, so the first event of each passes.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Обработка удара мечом о землю.
/// Подбрасывает героя при ударе сверху вниз.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class SwordImpact : MonoBehaviour
{
    [Header("Impact Settings")]
    [Tooltip("Минимальная скорость меча для регистрации удара.")]
    [SerializeField] private float minImpactSpeed = 5f;

    [Header("Impact Audio (Anti-Spam)")]
    [Tooltip("Минимальный интервал между звуками удара о землю (сек).")]
    [SerializeField] private float groundImpactSoundCooldown = 0.35f;

    [Tooltip("Минимальная нормальная (в поверхность) скорость для звука удара о землю.")]
    [SerializeField] private float minGroundImpactNormalSpeed = 6f;

    [Tooltip("Сила подброса героя при ударе мечом о землю.")]
    [SerializeField] private float jumpBoostForce = 12f;

    [Tooltip("Слой земли/платформ (для прыжка).")]
    [SerializeField] private LayerMask groundLayer;

    [Tooltip("Слой разрушаемых объектов.")]
    [SerializeField] private LayerMask destructibleLayer;

    [Tooltip("Меч должен быть НИЖЕ героя для прыжка (offset).")]
    [SerializeField] private float jumpHeightThreshold = 0.3f;

    [Tooltip("Кулдаун между прыжками (секунды).")]
    [SerializeField] private float jumpCooldown = 0.3f;

    [Header("Jump Boost Settings")]
    [Tooltip("Ссылка на Rigidbody2D героя.")]
    [SerializeField] private Rigidbody2D heroRigidbody;
    
    [Header("Damage Settings")]
    [Tooltip("Базовый урон при ударе.")]
    [SerializeField] private float baseDamage = 10f;

    [Tooltip("Множитель урона от скорости меча.")]
    [SerializeField] private float speedDamageMultiplier = 2f;

    [Header("Effects")]
    [Tooltip("Префаб эффекта удара (опционально).")]
    [SerializeField] private GameObject impactEffectPrefab;

    [Header("Events")]
    public UnityEvent<float> OnImpact;
    public UnityEvent OnJumpBoost;
    public UnityEvent OnLeverageJump;

    private Rigidbody2D rb;
    private SwordController swordController;
    private SwordLeverage swordLeverage;
    /// <summary>
    /// Starting at -10 lets the first boost and the first ground sound pass their cooldowns.
    /// </summary>
    private float lastJumpTime = -10f;
    private float lastGroundImpactSoundTime = -10f;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        swordController = GetComponent<SwordController>();
        swordLeverage = GetComponent<SwordLeverage>();
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        // Получаем скорость при ударе
        float speed = swordController != null ? swordController.Velocity.magnitude : rb.linearVelocity.magnitude;

        // Проверяем минимальную скорость
        if (speed < minImpactSpeed)
        {
            return;
        }

        // Получаем точку удара
        ContactPoint2D contact = collision.GetContact(0);
        Vector2 impactPoint = contact.point;
        Vector2 impactNormal = contact.normal;

        // Спавним эффект удара
        if (impactEffectPrefab != null)
        {
            Instantiate(impactEffectPrefab, impactPoint, Quaternion.LookRotation(Vector3.forward, impactNormal));
        }

        OnImpact?.Invoke(speed);

        // Звуки удара о поверхности
        int layerMask = 1 << collision.gameObject.layer;
        // Enemy contacts are excluded here, so hitting an enemy does not also play an environment
        // impact sound.
        bool isEnemyTarget = collision.gameObject.GetComponentInParent<EnemyHealth>() != null;

        // Удары об окружение (не по врагу)
        if (!isEnemyTarget && ((layerMask & groundLayer.value) != 0 || (layerMask & destructibleLayer.value) != 0))
        {
            if (AudioManager.Instance != null)
            {
                // Для земли добавляем анти-спам и фильтр по нормальной скорости,
                // чтобы меч не долбил звук при скольжении/ударах под малым углом.
                if ((layerMask & groundLayer.value) != 0)
                {
                    if (Time.time - lastGroundImpactSoundTime >= groundImpactSoundCooldown)
                    {
                        // The relative velocity projected onto the normal. The absolute value
                        // makes the test independent of which way the normal faces.
                        float normalSpeed = Mathf.Abs(Vector2.Dot(collision.relativeVelocity, impactNormal));
                        if (normalSpeed >= minGroundImpactNormalSpeed)
                        {
                            // The time is stamped only when the sound plays, so rejected shallow
                            // contacts do not restart the cooldown.
                            lastGroundImpactSoundTime = Time.time;
                            AudioManager.Instance.PlayImpact();
                        }
                    }
                }
                else
                {
                    // Для destructible (не враг) оставляем как есть — короткие импакты
                    AudioManager.Instance.PlayImpact();
                }
            }
        }

        // Проверяем, ударился ли меч о землю сверху
        if ((layerMask & groundLayer.value) != 0)
        {
            TryJumpBoost(impactPoint, speed);

            // Искры при ударе о поверхность
            if (ParticleManager.Instance != null)
            {
                // Example: speed 12.5 with a minimum of 5 gives t = 0.5, so intensity is 0.8.
                float normalizedSpeed = Mathf.InverseLerp(minImpactSpeed, minImpactSpeed + 15f, speed);
                float intensity = Mathf.Lerp(0.6f, 1f, normalizedSpeed);
                ParticleManager.Instance.SpawnSparks(impactPoint, impactNormal, intensity);
            }
        }

        // Проверяем разрушаемый объект
        Destructible destructible = collision.gameObject.GetComponent<Destructible>();
        // A layer match goes through DealDamage. Otherwise any Destructible component is damaged
        // directly. Either way the target takes damage once per enter.
        if ((layerMask & destructibleLayer.value) != 0)
        {
            DealDamage(collision.gameObject, impactPoint, impactNormal, speed);
        }
        else if (destructible != null)
        {
            // Даже если не в destructibleLayer, но есть компонент
            float damage = CalculateDamage(speed);
            destructible.TakeDamage(damage, impactPoint, impactNormal, speed);
        }
    }

    /// <summary>
    /// Проверяет и применяет подброс героя.
    /// </summary>
    private void TryJumpBoost(Vector2 impactPoint, float impactSpeed)
    {
        // Проверяем, что Rigidbody доступен
        if (heroRigidbody == null)
        {
            return;
        }

        // Проверяем кулдаун
        if (Time.time - lastJumpTime < jumpCooldown)
        {
            return;
        }

        // Проверяем, что меч ниже героя (удар сверху)
        float heroY = heroRigidbody.position.y;
        // Example: a hero at y 1.0 and an impact at y 0.5 differ by 0.5, which meets the 0.3
        // threshold, so the boost applies.
        if (heroY - impactPoint.y < jumpHeightThreshold)
        {
            // Меч не достаточно низко или герой ниже меча
            return;
        }

        // Применяем подброс
        float jumpForce = jumpBoostForce * Mathf.Clamp(impactSpeed / 10f, 0.5f, 1.5f);
        
        // Сбрасываем вертикальную скорость
        heroRigidbody.linearVelocity = new Vector2(heroRigidbody.linearVelocity.x, 0);
        // Vertical velocity is zeroed first so a falling hero's speed does not cancel the impulse.
        // Example: speed 20 gives 12 × 1.5 = 18, and speed 5 gives 12 × 0.5 = 6.
        heroRigidbody.AddForce(Vector2.up * jumpForce, ForceMode2D.Impulse);

        // Stamped only after a successful boost, so rejected contacts do not restart the cooldown.
        lastJumpTime = Time.time;
        OnJumpBoost?.Invoke();

        Debug.Log($"Jump boost! Speed: {impactSpeed:F1}, Force: {jumpForce:F1}");
    }

    /// <summary>
    /// Наносит урон объекту.
    /// </summary>
    private void DealDamage(GameObject target, Vector2 impactPoint, Vector2 impactNormal, float impactSpeed)
    {
        // Does nothing when the object on the destructible layer has no Destructible component.
        Destructible destructible = target.GetComponent<Destructible>();
        if (destructible != null)
        {
            float damage = CalculateDamage(impactSpeed);
            destructible.TakeDamage(damage, impactPoint, impactNormal, impactSpeed);
        }
    }

    private float CalculateDamage(float impactSpeed)
    {
        // Example: speed 15 gives 10 + 15 × 2 = 40.
        return baseDamage + impactSpeed * speedDamageMultiplier;
    }

    /// <summary>
    /// Публичный метод для получения текущей скорости меча.
    /// </summary>
    public float GetCurrentSpeed()
    {
        // Reads only the Rigidbody2D velocity, whereas the impact code prefers SwordController
        // velocity.
        return rb.linearVelocity.magnitude;
    }
}
