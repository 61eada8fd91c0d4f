using UnityEngine;

/// <summary>
/// Враг, оставшийся позади за левым краем экрана, "бьёт в спину": урон герою (если задан),
/// предупреждение в UI, затем враг удаляется.
/// </summary>
public class EnemyOffScreenCheck : MonoBehaviour
{
    [Header("Backstab")]
    [Tooltip("Урон герою когда враг уходит за экран. 0 = без урона (только предупреждение).")]
    [SerializeField] private int damage = 0;
    [Tooltip("Сила отброса героя при ударе в спину.")]
    [SerializeField] private float knockbackForce = 3f;
    [Tooltip("Насколько далеко за левым краем экрана враг считается ушедшим.")]
    [SerializeField] private float offScreenMargin = 1f;

    private EnemyHealth health;
    private Camera mainCamera;

    private void Awake()
    {
        health = GetComponent<EnemyHealth>();
        mainCamera = Camera.main;
    }

    public void SetDamage(int value)
    {
        damage = value;
    }

    private void Update()
    {
        if (mainCamera == null) return;
        if (health != null && health.IsDead) return;

        float leftEdge = mainCamera.ViewportToWorldPoint(new Vector3(0f, 0.5f, 0f)).x;
        if (transform.position.x > leftEdge - offScreenMargin) return;

        HeroController hero = FindFirstObjectByType<HeroController>();
        if (damage > 0 && hero != null)
        {
            hero.TakeDamage(damage);
            hero.ApplyBackstabKnockback(knockbackForce);
        }

        GameUI gameUI = FindFirstObjectByType<GameUI>();
        if (gameUI != null)
        {
            gameUI.ShowBackstabDamage(damage, gameObject.name);
        }

        // InstantKill поднимает OnDeath, и WaveManager убирает врага из счёта
        if (health != null)
            health.InstantKill();
        else
            Destroy(gameObject);
    }
}
