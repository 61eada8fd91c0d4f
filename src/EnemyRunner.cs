/*
 * Steers a physics enemy horizontally toward a target and damages a HeroController it touches
 * through a trigger. Start looks up the first HeroController when no target is assigned, and a
 * spawner can instead call SetTarget and Setup. FixedUpdate does nothing while EnemyHealth reports
 * death or no target exists. Trigger enter always tries to attack, trigger stay only when not in
 * kamikaze mode, and lastAttackTime enforces the cooldown between hits. A kamikaze enemy kills
 * itself through InstantKill right after dealing damage.
 */
using UnityEngine;

/// <summary>
/// Враг, который бежит к герою и наносит урон.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
[RequireComponent(typeof(EnemyHealth))]
public class EnemyRunner : MonoBehaviour
{
    [Header("Target")]
    [Tooltip("Цель для преследования (герой). Находится автоматически если не указано.")]
    [SerializeField] private Transform target;
    
    [Header("Movement")]
    [Tooltip("Скорость бега к цели.")]
    [SerializeField] private float moveSpeed = 4f;
    [Tooltip("Ускорение.")]
    [SerializeField] private float acceleration = 10f;
    
    [Header("Attack")]
    [Tooltip("Урон при столкновении с героем.")]
    [SerializeField] private int damage = 10;
    [Tooltip("Уничтожать себя после атаки (камикадзе).")]
    [SerializeField] private bool destroyOnAttack = true;
    [Tooltip("Кулдаун между атаками (если не камикадзе).")]
    [SerializeField] private float attackCooldown = 1f;
    
    [Header("Visual")]
    [Tooltip("Поворачивать спрайт в направлении движения.")]
    [SerializeField] private bool flipSprite = true;
    
    private Rigidbody2D rb;
    private EnemyHealth health;
    private SpriteRenderer spriteRenderer;
    /// <summary>
    /// Starts at -10 so the first contact passes the cooldown check: near Time.time 0, 0 - (-10) =
    /// 10 is not below the default 1.
    /// </summary>
    private float lastAttackTime = -10f;
    
    void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        health = GetComponent<EnemyHealth>();
        spriteRenderer = GetComponent<SpriteRenderer>();
        
        // Настраиваем физику
        rb.gravityScale = 1f;
        // Frozen rotation keeps collisions and the pushing force from tipping the body over.
        rb.constraints = RigidbodyConstraints2D.FreezeRotation;
    }
    
    void Start()
    {
        // Автоматически находим героя
        if (target == null)
        {
            HeroController hero = FindFirstObjectByType<HeroController>();
            if (hero != null)
            {
                target = hero.transform;
            }
        }
    }
    
    void FixedUpdate()
    {
        if (health.IsDead) return;
        if (target == null) return;
        
        // Двигаемся к цели
        MoveTowardsTarget();
    }
    
    void MoveTowardsTarget()
    {
        // Mathf.Sign returns 1 for 0, so an enemy exactly level with the target still pushes
        // right.
        float directionX = Mathf.Sign(target.position.x - transform.position.x);
        
        // Плавное ускорение к целевой скорости
        float targetVelocity = directionX * moveSpeed;
        float currentVelocity = rb.linearVelocity.x;
        float velocityDiff = targetVelocity - currentVelocity;
        
        // Force is proportional to the speed gap. At rest with moveSpeed 4 and acceleration 10 it
        // is 40 to the right, and it shrinks toward 0 as velocity nears 4.
        rb.AddForce(Vector2.right * velocityDiff * acceleration);
        
        // Ограничиваем максимальную скорость
        if (Mathf.Abs(rb.linearVelocity.x) > moveSpeed)
        {
            // Only horizontal speed is capped, so falling under gravity is left untouched.
            rb.linearVelocity = new Vector2(
                Mathf.Sign(rb.linearVelocity.x) * moveSpeed,
                rb.linearVelocity.y
            );
        }
        
        // Поворачиваем спрайт
        if (flipSprite && spriteRenderer != null)
        {
            // Mirrors the sprite when the target lies to the right, so the unflipped drawing is
            // used for leftward movement.
            spriteRenderer.flipX = directionX > 0;
        }
    }
    
    void OnTriggerEnter2D(Collider2D other)
    {
        TryAttack(other.gameObject);
    }
    
    void OnTriggerStay2D(Collider2D other)
    {
        // Для непрерывной атаки (если не камикадзе)
        if (!destroyOnAttack)
        {
            // Kamikaze enemies skip this because the enter event already triggers their single
            // attack.
            TryAttack(other.gameObject);
        }
    }
    
    void TryAttack(GameObject other)
    {
        if (health.IsDead) return;
        
        // Проверяем, это герой
        HeroController hero = other.GetComponent<HeroController>();
        if (hero == null) return;
        
        // Проверяем кулдаун
        if (Time.time - lastAttackTime < attackCooldown) return;
        
        Attack(hero);
    }
    
    void Attack(HeroController hero)
    {
        lastAttackTime = Time.time;

        hero.TakeDamage(damage);

        if (destroyOnAttack)
        {
            health.InstantKill();
        }
    }
    
    /// <summary>
    /// Установить цель (вызывается спавнером).
    /// </summary>
    public void SetTarget(Transform newTarget)
    {
        target = newTarget;
    }
    
    /// <summary>
    /// Установить параметры (вызывается спавнером).
    /// </summary>
    public void Setup(float speed, int dmg)
    {
        // Only speed and damage change, and the acceleration stays at its inspector value.
        moveSpeed = speed;
        damage = dmg;
    }
}
