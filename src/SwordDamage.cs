/*
 * Turns sword contacts with objects that carry EnemyHealth into speed-scaled damage, then passes
 * each hit on to effects, sound, score, life steal and events. Collision enter and stay both feed
 * TryDealDamage. It checks speed, the enemy's alive state and a per-enemy cooldown keyed by
 * instance ID, then applies damage and detects a kill by reading IsDead before and after. The
 * hero, UI, canvas and score manager are looked up in Start, so life steal and its UI effect do
 * nothing until that lookup finds them. A set of enemy IDs keeps kill feedback from playing twice,
 * and Update prunes stale cooldown entries every 60 frames.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Наносит урон врагам при ударе мечом.
/// Урон зависит от скорости меча.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class SwordDamage : MonoBehaviour
{
    [Header("Damage Settings")]
    [Tooltip("Минимальная скорость меча для нанесения урона.")]
    [SerializeField] private float minDamageSpeed = 5f;

    [Tooltip("Базовый урон при ударе.")]
    [SerializeField] private float baseDamage = 20f;

    [Tooltip("Дополнительный урон за единицу скорости.")]
    [SerializeField] private float damagePerSpeed = 2f;

    [Tooltip("Максимальный урон за один удар.")]
    [SerializeField] private float maxDamage = 100f;

    [Header("Cooldown")]
    [Tooltip("Минимальное время между ударами по одному врагу.")]
    [SerializeField] private float hitCooldown = 0.2f;

    [Header("Life Steal (Strong Hit)")]
    [Tooltip("Включить вампиризм: лечит героя, если удар мечом достаточно сильный.")]
    [SerializeField] private bool enableLifeSteal = true;
    [Tooltip("Минимальная скорость меча для срабатывания вампиризма.")]
    [SerializeField] private float lifeStealMinSpeed = 18f;
    [Tooltip("Сколько HP лечить за единицу урона (после прохождения порога скорости).")]
    [SerializeField] private float lifeStealHealPerDamage = 0.05f;
    [Tooltip("Минимальное лечение за сильный удар.")]
    [SerializeField] private int lifeStealMinHeal = 1;
    [Tooltip("Максимальное лечение за сильный удар.")]
    [SerializeField] private int lifeStealMaxHeal = 6;
    [Tooltip("Длительность полёта эффекта лечения в UI (сек).")]
    [SerializeField] private float lifeStealFlyDuration = 0.45f;
    [Tooltip("Высота дуги полёта эффекта (в UI-координатах).")]
    [SerializeField] private float lifeStealFlyArc = 50f;

    [Header("Life Steal VFX (Orbs)")]
    [Tooltip("Спавнить дополнительные UI-орбы (частицы), которые улетают в HP вместе с текстом.")]
    [SerializeField] private bool lifeStealSpawnOrbs = true;
    [Tooltip("Сколько орбов спавнить за один хил.")]
    [SerializeField] private int lifeStealOrbsCount = 3;
    [Tooltip("Размер орбов (пиксели UI).")]
    [SerializeField] private float lifeStealOrbSize = 26f;
    [Tooltip("Задержка между орбами (сек).")]
    [SerializeField] private float lifeStealOrbDelayStep = 0.035f;

    [Header("Score")]
    [Tooltip("Начислять очки за удары/киллы.")]
    [SerializeField] private bool awardScore = true;
    [Tooltip("Очки за слабый удар.")]
    [SerializeField] private int scoreWeakHit = 1;
    [Tooltip("Очки за сильный удар.")]
    [SerializeField] private int scoreStrongHit = 3;
    [Tooltip("Бонус очков за убийство.")]
    [SerializeField] private int scoreKillBonus = 6;
    [Tooltip("Минимальная скорость меча, чтобы удар считался сильным для очков. 0 = использовать lifeStealMinSpeed.")]
    [SerializeField] private float scoreStrongMinSpeed = 0f;

    [Header("Layer Settings")]
    [Tooltip("Слой врагов (опционально, можно искать EnemyHealth напрямую).")]
    [SerializeField] private LayerMask enemyLayer;

    [Header("Effects")]
    [Tooltip("Префаб эффекта при попадании по врагу.")]
    [SerializeField] private GameObject hitEffectPrefab;

    [Tooltip("Использовать цвет HP-бара для эффекта. Если выключено — эффект всегда зелёный.")]
    [SerializeField] private bool lifeStealUseHealthBarColor = false;

    [Header("Audio")]
    [Tooltip("Звук попадания по врагу.")]
    [SerializeField] private AudioClip hitSound;

    [Header("Events")]
    public UnityEvent<float> OnEnemyHit;
    public UnityEvent OnEnemyKilled;

    [Header("Game Feel")]
    [SerializeField] private HitFeelPreset hitFeelPreset = HitFeelPreset.Punchy;

    [Header("Game Feel (Auto Preset)")]
    [Tooltip("Урон (в доле от maxDamage), начиная с которого Auto включает Punchy.")]
    [Range(0f, 1f)]
    [SerializeField] private float autoPunchyDamageRatio = 0.35f;

    [Tooltip("Урон (в доле от maxDamage), начиная с которого Auto включает Brutal.")]
    [Range(0f, 1f)]
    [SerializeField] private float autoBrutalDamageRatio = 0.7f;

    [Tooltip("Скорость меча, начиная с которой Auto включает Punchy.")]
    [SerializeField] private float autoPunchySpeed = 14f;

    [Tooltip("Скорость меча, начиная с которой Auto включает Brutal.")]
    [SerializeField] private float autoBrutalSpeed = 24f;
    [Tooltip("Включить HitStop при ударе.")]
    [SerializeField] private bool enableHitStop = true;
    [Tooltip("Длительность HitStop (секунды).")]
    [SerializeField] private float hitStopDuration = 0.05f;
    [Tooltip("Включить тряску камеры при ударе.")]
    [SerializeField] private bool enableCameraShake = true;
    [Tooltip("Длительность тряски камеры (секунды).")]
    [SerializeField] private float cameraShakeDuration = 0.1f;
    [Tooltip("Сила тряски камеры.")]
    [SerializeField] private float cameraShakeMagnitude = 0.3f;
    [Tooltip("Дополнительный множитель эффектов, если удар убил врага.")]
    [SerializeField] private float killFeelMultiplier = 1.35f;

    [Tooltip("Масштабировать эффекты в зависимости от урона.")]
    [SerializeField] private bool scaleEffectsWithDamage = true;

    private Rigidbody2D rb;
    /// <summary>
    /// Optional. When present, its Velocity is used instead of the Rigidbody2D velocity for both
    /// speed and direction.
    /// </summary>
    private SwordController swordController;
    private AudioSource audioSource;
    private HeroController hero;
    private GameUI gameUI;
    private Canvas uiCanvas;
    private ScoreManager scoreManager;

    // Кэш последних попаданий для кулдауна
    private System.Collections.Generic.Dictionary<int, float> lastHitTimes 
        = new System.Collections.Generic.Dictionary<int, float>();

    // Чтобы "убит" звук/эффекты проигрывались один раз за смерть врага
    private System.Collections.Generic.HashSet<int> killFeedbackPlayed
        = new System.Collections.Generic.HashSet<int>();

    /// <summary>
    /// Auto is replaced by one of the other three presets in ApplyGameFeelEffects before the scale
    /// switch, so Auto never reaches that switch.
    /// </summary>
    private enum HitFeelPreset
    {
        Auto = 0,
        Subtle = 1,
        Punchy = 2,
        Brutal = 3,
    }

    /// <summary>
    /// SwordController and AudioSource may be missing. Every use checks them for null.
    /// </summary>
    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        swordController = GetComponent<SwordController>();
        audioSource = GetComponent<AudioSource>();
    }

    /// <summary>
    /// Each lookup runs only when the field is unset, so references already set before Start are
    /// kept.
    /// </summary>
    private void Start()
    {
        if (hero == null)
        {
            hero = FindFirstObjectByType<HeroController>();
        }
        if (gameUI == null)
        {
            gameUI = FindFirstObjectByType<GameUI>();
        }
        // Prefers the canvas above GameUI so the life-steal effects share the health bar's canvas.
        // The next step falls back to any Canvas.
        if (uiCanvas == null && gameUI != null)
        {
            uiCanvas = gameUI.GetComponentInParent<Canvas>();
        }
        if (uiCanvas == null)
        {
            uiCanvas = FindFirstObjectByType<Canvas>();
        }
        if (scoreManager == null)
        {
            scoreManager = FindFirstObjectByType<ScoreManager>();
        }
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        // Enter hits play the non-kill sound and game feel. Stay hits only deal damage once the
        // cooldown has passed.
        TryDealDamage(collision, isEnter: true);
    }

    private void OnCollisionStay2D(Collision2D collision)
    {
        TryDealDamage(collision, isEnter: false);
    }

    /// <summary>
    /// The order matters. The contact point is captured before TakeDamage, the kill is judged from
    /// IsDead after it, and score, life steal and events run after the effects.
    /// </summary>
    private void TryDealDamage(Collision2D collision, bool isEnter)
    {
        float speed = GetSwordSpeed();
        // Checked first, so slow contacts skip the component lookups entirely.
        if (speed < minDamageSpeed)
        {
            return;
        }

        // Проверяем, враг ли это
        EnemyHealth enemyHealth = collision.gameObject.GetComponent<EnemyHealth>();
        if (enemyHealth == null)
        {
            // Covers colliders on child objects of the enemy.
            enemyHealth = collision.gameObject.GetComponentInParent<EnemyHealth>();
        }

        if (enemyHealth == null || enemyHealth.IsDead)
        {
            return;
        }

        // Проверяем кулдаун
        int enemyId = enemyHealth.GetInstanceID();
        // A missing entry means this is the first hit on that enemy, so it goes through.
        if (lastHitTimes.TryGetValue(enemyId, out float lastHitTime))
        {
            if (Time.time - lastHitTime < hitCooldown)
            {
                return;
            }
        }
        // Stamped before damage is applied, so the next Stay callback within hitCooldown is
        // rejected.
        lastHitTimes[enemyId] = Time.time;

        // Вычисляем урон
        float damage = CalculateDamage(speed);

        // Вычисляем направление удара
        Vector2 hitDirection = GetHitDirection(collision);

        // Сохраняем точку удара до урона (враг может уничтожиться сразу)
        ContactPoint2D contact = collision.GetContact(0);
        Vector2 contactPoint = contact.point;

        bool wasAlive = !enemyHealth.IsDead;

        // Наносим урон
        enemyHealth.TakeDamage(damage, hitDirection, speed);

        // Эффекты
        SpawnHitEffect(contactPoint, hitDirection);

        // True only when this call moved the enemy from alive to dead.
        bool killedNow = wasAlive && enemyHealth.IsDead;
        // Чтобы "убит" шаблоны не дублировались от нескольких коллизий в одном кадре/контакте
        if (killedNow)
        {
            // The ID stays in the set, so kill sound and kill game feel play at most once per
            // enemy instance.
            if (!killFeedbackPlayed.Contains(enemyId))
            {
                killFeedbackPlayed.Add(enemyId);

                // Sound (отдельный шаблон для убийства)
                PlayHitSound(killed: true);

                ApplyGameFeelEffects(damage, speed, killed: true);
            }
        }
        else if (isEnter)
        {
            PlayHitSound(killed: false);
        }

        // Blood particles
        if (ParticleManager.Instance != null)
        {
            // Damage is mapped onto 0–1 over 0–50: 20 damage gives 0.4, and 50 or more gives 1.
            float normalizedDamage = Mathf.Clamp01(damage / 50f);
            ParticleManager.Instance.SpawnBlood(contactPoint, hitDirection, normalizedDamage);
        }

        // Kills already received their own game feel above. This covers only non-lethal enter
        // hits, so sustained contact does not shake repeatedly.
        if (!killedNow && isEnter)
        {
            ApplyGameFeelEffects(damage, speed, killed: false);
        }

        // События
        OnEnemyHit?.Invoke(damage);

        // Очки (одно начисление на контакт)
        TryAwardScoreForHit(speed, killed: killedNow);

        // Вампиризм
        TryApplyLifeSteal(contactPoint, speed, damage);

        // Comes after score and life steal, so listeners see those already applied.
        if (killedNow)
        {
            OnEnemyKilled?.Invoke();
            Debug.Log($"[Sword] Враг {collision.gameObject.name} убит!");
        }

        Debug.Log($"[Sword] Удар! Скорость: {speed:F1}, Урон: {damage:F1}");
    }

    /// <summary>
    /// Runs once per damaging contact, Stay repeats included. Example: speed 20 against a strong
    /// threshold of 18 gives 3 points, plus 6 on a kill for 9.
    /// </summary>
    private void TryAwardScoreForHit(float swordSpeed, bool killed)
    {
        if (!awardScore) return;

        if (scoreManager == null)
        {
            // Lazy fallback for when Start found nothing. It prefers the singleton instance.
            scoreManager = ScoreManager.Instance != null ? ScoreManager.Instance : FindFirstObjectByType<ScoreManager>();
        }

        if (scoreManager == null) return;

        float strongMin = (scoreStrongMinSpeed > 0f) ? scoreStrongMinSpeed : lifeStealMinSpeed;
        bool strong = swordSpeed >= strongMin;

        int baseScore = strong ? scoreStrongHit : scoreWeakHit;
        int total = baseScore + (killed ? scoreKillBonus : 0);

        // A total of zero or less adds nothing, so setting the point values to 0 turns scoring
        // off.
        if (total > 0)
        {
            scoreManager.AddScore(total);
        }
    }

    /// <summary>
    /// Heals only a living, damaged hero on a fast enough swing. Example with defaults: at speed
    /// 18, damage is 20 + 13×2 = 46, so the heal is 2.
    /// </summary>
    private void TryApplyLifeSteal(Vector2 hitPoint, float swordSpeed, float damage)
    {
        if (!enableLifeSteal) return;
        if (hero == null) return;
        if (!hero.IsAlive) return;
        if (hero.CurrentHealth >= hero.MaxHealth) return;
        if (swordSpeed < lifeStealMinSpeed) return;

        int healAmount = Mathf.RoundToInt(damage * Mathf.Max(0f, lifeStealHealPerDamage));
        // Negative limits are raised to 0 before clamping.
        healAmount = Mathf.Clamp(healAmount, Mathf.Max(0, lifeStealMinHeal), Mathf.Max(0, lifeStealMaxHeal));
        if (healAmount <= 0) return;

        int before = hero.CurrentHealth;
        hero.Heal(healAmount);
        // Measured as a health difference, so a heal capped at max health shows only the HP
        // actually gained.
        int actuallyHealed = hero.CurrentHealth - before;

        if (actuallyHealed <= 0) return;

        SpawnLifeStealEffect(hitPoint, actuallyHealed);
    }

    /// <summary>
    /// Needs both the canvas and the health bar RectTransform, and silently skips otherwise. The
    /// flying number and orbs start from the world hit point and travel to the bar.
    /// </summary>
    private void SpawnLifeStealEffect(Vector2 hitPoint, int healedAmount)
    {
        if (uiCanvas == null) return;

        RectTransform target = null;
        if (gameUI != null)
        {
            target = gameUI.HealthBarRectTransform;
        }

        if (target == null) return;

        // Green unless bar colouring is enabled and the bar target has an Image.
        Color color = Color.green;
        if (lifeStealUseHealthBarColor && gameUI != null)
        {
            Image healthBarFill = target.GetComponent<Image>();
            if (healthBarFill != null)
            {
                color = healthBarFill.color;
            }
        }

        HealFlyToUI.Create(
            uiCanvas,
            target,
            hitPoint,
            healedAmount,
            color,
            lifeStealFlyDuration,
            lifeStealFlyArc,
            gameUI != null ? gameUI.AnimatedNumbersFontAsset : null);

        // Сферы/частицы как при взятии предмета: несколько орбов с небольшой задержкой.
        if (lifeStealSpawnOrbs)
        {
            // The number of orbs is limited to 0–8 whatever the inspector value.
            int orbsCount = Mathf.Clamp(lifeStealOrbsCount, 0, 8);
            for (int i = 0; i < orbsCount; i++)
            {
                // Staggers the launches. With a step of 0.035, orbs start at 0, 0.035 and 0.07
                // seconds.
                float delay = Mathf.Max(0f, lifeStealOrbDelayStep) * i;
                // Size has a floor of 8 UI pixels and then a random ±15% spread.
                float orbSize = Mathf.Max(8f, lifeStealOrbSize) * Random.Range(0.85f, 1.15f);
                Color orbColor = color;
                // Each orb gets 55–95% of the base alpha, so orbs look fainter than the healing
                // number.
                orbColor.a = Mathf.Clamp01(orbColor.a * Random.Range(0.55f, 0.95f));

                HealOrbFlyToUI.Create(
                    uiCanvas,
                    target,
                    hitPoint,
                    orbColor,
                    orbSize,
                    flyDuration: lifeStealFlyDuration + Random.Range(-0.05f, 0.1f),
                    arc: lifeStealFlyArc + Random.Range(25f, 85f),
                    delay: delay);
            }
        }
    }

    /// <summary>
    /// Damage, life steal and CanDealDamage all share this measure.
    /// </summary>
    private float GetSwordSpeed()
    {
        if (swordController != null)
        {
            return swordController.Velocity.magnitude;
        }
        return rb.linearVelocity.magnitude;
    }

    /// <summary>
    /// Linear in speed above the minimum, then clamped. With defaults, speed 5 gives 20, speed 15
    /// gives 40, and any speed of 45 or more gives 100.
    /// </summary>
    private float CalculateDamage(float speed)
    {
        float damage = baseDamage + (speed - minDamageSpeed) * damagePerSpeed;
        return Mathf.Clamp(damage, baseDamage, maxDamage);
    }

    /// <summary>
    /// Velocities of magnitude 1 or less are skipped so a near-zero vector is not normalized. The
    /// last resort is the direction from the sword to the other object.
    /// </summary>
    private Vector2 GetHitDirection(Collision2D collision)
    {
        if (swordController != null && swordController.Velocity.magnitude > 1f)
        {
            return swordController.Velocity.normalized;
        }

        if (rb.linearVelocity.magnitude > 1f)
        {
            return rb.linearVelocity.normalized;
        }

        // Направление от меча к цели
        return (collision.transform.position - transform.position).normalized;
    }

    private void SpawnHitEffect(Vector2 position, Vector2 direction)
    {
        if (hitEffectPrefab != null)
        {
            // Forward is kept on the Z axis and the effect's up axis points along the hit
            // direction, which suits a 2D view.
            Quaternion rotation = Quaternion.LookRotation(Vector3.forward, direction);
            Instantiate(hitEffectPrefab, position, rotation);
        }
    }

    /// <summary>
    /// AudioManager takes priority, and then hitSound is never played. Kills use the slice sound.
    /// </summary>
    private void PlayHitSound(bool killed)
    {
        if (AudioManager.Instance != null)
        {
            if (killed)
            {
                AudioManager.Instance.PlaySlice();
            }
            else
            {
                AudioManager.Instance.PlayHit();
            }
            return;
        }

        if (hitSound == null) return;

        if (audioSource != null)
        {
            audioSource.PlayOneShot(hitSound);
        }
        else
        {
            // Used when the sword has no AudioSource of its own.
            AudioSource.PlayClipAtPoint(hitSound, transform.position);
        }
    }

    /// <summary>
    /// Очищает старые кулдауны.
    /// </summary>
    private void CleanupCooldowns()
    {
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        // Removed entries are already past the cooldown, so the hit logic behaves the same with or
        // without them.
        var keysToRemove = new System.Collections.Generic.List<int>();
        
        foreach (var kvp in lastHitTimes)
        {
            if (Time.time - kvp.Value > hitCooldown * 2)
            {
                keysToRemove.Add(kvp.Key);
            }
        }

        foreach (int key in keysToRemove)
        {
            lastHitTimes.Remove(key);
        }
    }

    private void Update()
    {
        // Периодическая очистка
        if (Time.frameCount % 60 == 0)
        {
            CleanupCooldowns();
        }
    }

    /// <summary>
    /// Публичный метод для проверки возможности нанесения урона.
    /// </summary>
    public float GetMinDamageSpeed()
    {
        return minDamageSpeed;
    }

    /// <summary>
    /// Проверка, может ли меч нанести урон сейчас.
    /// </summary>
    public bool CanDealDamage()
    {
        // The same test as the first gate in TryDealDamage. The enemy and cooldown checks are not
        // included.
        return GetSwordSpeed() >= minDamageSpeed;
    }

    /// <summary>
    /// Example: 40 of 100 damage gives strength 0.5 + 0.4×1.5 = 1.1. A Punchy scale of 1.25 makes
    /// 1.375, so hit stop lasts about 0.069 seconds.
    /// </summary>
    private void ApplyGameFeelEffects(float damage, float swordSpeed, bool killed)
    {
        // Не обязательный менеджер, но очень кинематографичный бонус
        if (GameFeelManager.Instance == null)
        {
            return;
        }

        float strength = 1f;

        if (scaleEffectsWithDamage)
        {
            float t = damage / maxDamage;
            // Mathf.Lerp clamps t to 0–1, so strength stays between 0.5 and 2 before the preset
            // and kill scales.
            strength = Mathf.Lerp(0.5f, 2.0f, t);
        }

        HitFeelPreset preset = hitFeelPreset;
        if (preset == HitFeelPreset.Auto)
        {
            if (killed)
            {
                preset = HitFeelPreset.Brutal;
            }
            else
            {
                float damageRatio = maxDamage > 0f ? (damage / maxDamage) : 0f;
                // Either the damage ratio or the speed alone is enough. Brutal is tested before
                // Punchy. Example: ratio 0.4 at speed 16 is not Brutal but is Punchy.
                bool brutal = damageRatio >= autoBrutalDamageRatio || swordSpeed >= autoBrutalSpeed;
                bool punchy = damageRatio >= autoPunchyDamageRatio || swordSpeed >= autoPunchySpeed;

                preset = brutal ? HitFeelPreset.Brutal : (punchy ? HitFeelPreset.Punchy : HitFeelPreset.Subtle);
            }
        }

        // Дополнительный acценты пресета
        // (поверх уже масштабированного по урону strength)
        float presetScale;
        switch (preset)
        {
            case HitFeelPreset.Subtle:
                presetScale = 0.85f;
                break;
            case HitFeelPreset.Punchy:
                presetScale = 1.25f;
                break;
            case HitFeelPreset.Brutal:
                presetScale = 1.65f;
                break;
            default:
                presetScale = 1.0f;
                break;
        }

        float killScale = killed ? killFeelMultiplier : 1f;
        strength *= presetScale * killScale;

        if (enableHitStop)
        {
            // Both duration and magnitude scale with strength, so a Brutal kill lengthens hit stop
            // as well as shake.
            float duration = hitStopDuration * strength;
            GameFeelManager.Instance.HitStop(duration);
        }

        if (enableCameraShake)
        {
            float duration = cameraShakeDuration * strength;
            float mag = cameraShakeMagnitude * strength;
            GameFeelManager.Instance.CameraShake(duration, mag);
        }
    }
}
