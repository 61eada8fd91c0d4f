using UnityEngine;

/// <summary>
/// Враг-лучник: стоит на месте и стреляет в героя, пока тот в зоне досягаемости.
/// </summary>
[RequireComponent(typeof(EnemyHealth))]
public class EnemyArcher : MonoBehaviour
{
    [Header("Target")]
    [Tooltip("Цель (герой). Находится автоматически если не указано.")]
    [SerializeField] private Transform target;

    [Header("Attack")]
    [Tooltip("Дальность выстрела.")]
    [SerializeField] private float attackRange = 8f;
    [Tooltip("Урон выстрела.")]
    [SerializeField] private int damage = 5;
    [Tooltip("Кулдаун между выстрелами.")]
    [SerializeField] private float attackCooldown = 2f;

    [Header("Visual")]
    [Tooltip("Поворачивать спрайт к цели.")]
    [SerializeField] private bool flipSprite = true;

    private EnemyHealth health;
    private SpriteRenderer spriteRenderer;
    private float lastAttackTime = -10f;

    void Awake()
    {
        health = GetComponent<EnemyHealth>();
        spriteRenderer = GetComponent<SpriteRenderer>();
    }

    void Start()
    {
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

        float directionX = Mathf.Sign(target.position.x - transform.position.x);
        if (flipSprite && spriteRenderer != null)
        {
            // Как у EnemyRunner: спрайт смотрит влево
            spriteRenderer.flipX = directionX > 0;
        }

        if (Vector2.Distance(target.position, transform.position) > attackRange) return;
        if (Time.time - lastAttackTime < attackCooldown) return;

        HeroController hero = target.GetComponent<HeroController>();
        if (hero == null) return;

        lastAttackTime = Time.time;
        hero.TakeDamage(damage);
    }

    /// <summary>
    /// Установить цель (вызывается спавнером).
    /// </summary>
    public void SetTarget(Transform newTarget)
    {
        target = newTarget;
    }
}
