/*
 * Drives an auto-running hero through Rigidbody2D forces and tracks its health. Each physics step,
 * while alive and not paused by GameManager, the controller checks for a wall ahead, pushes toward
 * a target speed, adds extra gravity when falling and transfers fast sword motion as impulses.
 * TakeDamage, ApplyBackstabKnockback and Heal change health or push the body and raise
 * OnHealthChanged. Reaching zero health triggers Die, which freezes the body and stops all further
 * updates.
 */
using UnityEngine.Events;
using UnityEngine;

/// <summary>
/// Управление главным героем, автоматический бег вправо и реакция на получение удара
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class HeroController : MonoBehaviour
{
    /// <summary>
    /// Serialized for inspection only; Awake overwrites it with maxHealth.
    /// </summary>
    [SerializeField] private int currentHealth;
    
    [Header("Movement")]
    [Tooltip("Скорость автоматического бега вправо.")]
    [SerializeField] private float moveSpeed = 3f;

    [Tooltip("Сила, с которой NPC пытается двигаться (для упора в стену).")]
    [SerializeField] private float moveForce = 10f;

    [Header("Gravity / Falling")]
    [Tooltip("Множитель гравитации при падении. Больше = быстрее падает.")]
    [SerializeField] private float fallGravityMultiplier = 2.5f;

    [Tooltip("Максимальная скорость падения.")]
    [SerializeField] private float maxFallSpeed = 20f;

    [Header("Health")]
    [SerializeField] private int maxHealth = 100;

    [Header("Sword Interaction")]
    [Tooltip("Ссылка на Rigidbody2D меча для отслеживания рывков.")]
    [SerializeField] private Rigidbody2D swordRigidbody;
    [Tooltip("Порог скорости меча, после которого NPC дёргает.")]
    [SerializeField] private float swordPullThreshold = 10f;
    [Tooltip("Множитель силы, с которой меч тянет NPC по горизонтали.")]
    [SerializeField] private float swordPullMultiplierX = 0.15f;
    [Tooltip("Множитель силы по вертикали (должен быть меньше, чтобы не улетать).")]
    [SerializeField] private float swordPullMultiplierY = 0.03f;
    [Tooltip("Максимальная сила рывка от меча.")]
    [SerializeField] private float maxSwordPullForce = 3f;

    [Header("Ground Check")]
    [Tooltip("Слой земли для проверки стен.")]
    [SerializeField] private LayerMask wallLayer;
    [Tooltip("Расстояние проверки стены впереди.")]
    [SerializeField] private float wallCheckDistance = 0.5f;

    [Header("Events")]
    public UnityEvent<int, int> OnHealthChanged;
    public UnityEvent OnDeath;

    private Rigidbody2D rb;
    private bool isAgainstWall;

    public int CurrentHealth => currentHealth;
    public int MaxHealth => maxHealth;
    public bool IsAlive => currentHealth > 0;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        currentHealth = maxHealth;
    }

    private void Start()
    {
        // Fired in Start rather than Awake so listeners get the initial health after every object
        // has finished Awake.
        OnHealthChanged?.Invoke(currentHealth, maxHealth);
    }

    private void FixedUpdate()
    {
        // A dead hero has a static body, so none of the steps below run.
        if (!IsAlive) return;

        // Не реагируем на физику пока игра на паузе
        if (GameManager.Instance != null && !GameManager.Instance.IsPlaying)
            return;

        // CheckWall runs first so Move sees this step's wall state.
        CheckWall();
        Move();
        ApplyFallGravity();
        HandleSwordPull();
    }

    /// <summary>
    /// Усиление гравитации при падении для более быстрого и реалистичного падения
    /// </summary>
    private void ApplyFallGravity()
    {
        // Only while falling, gravity is boosted by the multiplier minus one. For example, with
        // gravity −9.81, multiplier 2.5 and a 0.02 step, this adds about −0.29 to vertical speed
        // per step, until speed reaches −maxFallSpeed.
        if (rb.linearVelocity.y < 0f)
        {
            // Дополнительная сила вниз
            rb.linearVelocity += Vector2.up * Physics2D.gravity.y * (fallGravityMultiplier - 1f) * Time.fixedDeltaTime;

            // Ограничиваем максимальную скорость падения
            if (rb.linearVelocity.y < -maxFallSpeed)
            {
                rb.linearVelocity = new Vector2(rb.linearVelocity.x, -maxFallSpeed);
            }
        }
    }

    private void CheckWall()
    {
        // The ray starts at the transform's origin and looks right only, matching the run
        // direction.
        RaycastHit2D hit = Physics2D.Raycast(transform.position, Vector2.right, wallCheckDistance, wallLayer);
        isAgainstWall = hit.collider != null;
        Debug.DrawRay(transform.position, Vector2.right * wallCheckDistance, isAgainstWall ? Color.red : Color.green);
    }

    private void Move()
    {
        float targetSpeed = moveSpeed;

        if (isAgainstWall)
        {
            // Against a wall the hero keeps a small constant push (3 with defaults) instead of
            // chasing the target speed, so it presses into the wall.
            rb.AddForce(Vector2.right * moveForce * 0.3f);
        }
        else
        {
            // The force is proportional to the speed gap. With moveSpeed 3 and moveForce 10, vx =
            // 1 gives +20, and vx = 4 gives −10, which brakes.
            float speedDiff = targetSpeed - rb.linearVelocity.x;
            rb.AddForce(Vector2.right * speedDiff * moveForce);
        }

        // External pushes such as sword pulls cannot drive horizontal speed past 1.5 × moveSpeed
        // (4.5 with defaults). Leftward speed is not capped here.
        if (rb.linearVelocity.x > moveSpeed * 1.5f)
        {
            rb.linearVelocity = new Vector2(moveSpeed * 1.5f, rb.linearVelocity.y);
        }
    }

    /// <summary>
    /// Отслеживание рывков меча и адекватное дёргание NPC
    /// </summary>
    private void HandleSwordPull()
    {
        if (swordRigidbody == null)
            return;

        Vector2 swordVelocity = swordRigidbody.linearVelocity;
        float speed = swordVelocity.magnitude;

        // Если меч быстро двигается — тянем NPC
        if (speed > swordPullThreshold)
        {
            // Only the speed above the threshold scales the pull. For a sword velocity of (12, 5),
            // speed 13 gives an excess of 3. forceX is then 12·0.15·3 = 5.4, clamped to 3, and
            // forceY is 5·0.03·3 = 0.45, inside ±0.9.
            float excess = speed - swordPullThreshold;

            // Горизонтальная сила — основной эффект дёргания
            float forceX = swordVelocity.x * swordPullMultiplierX * excess;

            // Вертикальная сила — слабая, только чтобы не улетал в стороны
            float forceY = swordVelocity.y * swordPullMultiplierY * excess;

            forceX = Mathf.Clamp(forceX, -maxSwordPullForce, maxSwordPullForce);
            forceY = Mathf.Clamp(forceY, -maxSwordPullForce * 0.3f, maxSwordPullForce * 0.3f);

            Vector2 pullDirection = new Vector2(forceX, forceY);
            // This is applied as an impulse on every physics step the sword stays above the
            // threshold, so a sustained swing keeps tugging.
            rb.AddForce(pullDirection, ForceMode2D.Impulse);
        }
    }

    public void TakeDamage(int damage)
    {
        if (!IsAlive) return;

        if (damage <= 0)
            return;

        // Health is floored at 0. OnHealthChanged, the scream and the knockback all happen before
        // Die on a lethal hit.
        currentHealth = Mathf.Max(0, currentHealth - damage);
        OnHealthChanged?.Invoke(currentHealth, maxHealth);

        if (AudioManager.Instance != null)
            AudioManager.Instance.PlayScream();

        // The knockback impulse grows with damage; 20 damage pushes left with an impulse of 10.
        rb.AddForce(Vector2.left * damage * 0.5f, ForceMode2D.Impulse);

        if (currentHealth <= 0)
        {
            Die();
        }
    }
    
    public void ApplyBackstabKnockback(float force)
    {
        if (!IsAlive)
            return;

        if (force <= 0f)
            return;

        rb.AddForce(Vector2.left * force, ForceMode2D.Impulse);
    }

    public void Heal(int amount)
    {
        if (!IsAlive)
            return;
        
        // Health is capped at maxHealth, and OnHealthChanged fires even when the hero is already
        // at full health.
        currentHealth = Mathf.Min(maxHealth, currentHealth + amount);
        OnHealthChanged?.Invoke(currentHealth, maxHealth);
    }

    private void Die()
    {
        // Listeners run while the body is still dynamic. Making it static afterwards stops all
        // physics response, and IsAlive is already false.
        OnDeath?.Invoke();
        rb.linearVelocity = Vector2.zero;
        rb.bodyType = RigidbodyType2D.Static;
        Debug.Log("Hero has died!");
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.right * wallCheckDistance);
    }
}
