using UnityEngine;

/// <summary>
/// Держит позицию CameraTarget по Y неподвижной (только X следует за целью).
/// Использование: поместите этот скрипт на GameObject "CameraTarget".
/// CinemachineCamera по умолчанию следует по позиции, поэтому защиту делаем обновлением Y в LateUpdate.
/// </summary>
public class CameraTargetLockY : MonoBehaviour
{
    [Header("Target")]
    [Tooltip("Цель, за которой будет следовать CameraTarget по X. Если не задано — попытается найти HeroController.")]
    [SerializeField] private Transform target;

    [Header("Lock")]
    [Tooltip("Использовать текущую Y позицию объекта как зафиксированную высоту.")]
    [SerializeField] private bool useInitialY = true;
    [Tooltip("Зафиксированная Y позиция (используется если useInitialY выключен).")]
    [SerializeField] private float lockedY;

    [Header("Options")]
    [Tooltip("Сохранять текущий Z объекта.")]
    [SerializeField] private bool preserveZ = true;

    private float initialZ;

    private void Awake()
    {
        if (useInitialY)
            lockedY = transform.position.y;

        initialZ = transform.position.z;

        if (target == null)
        {
            HeroController hero = FindFirstObjectByType<HeroController>();
            if (hero != null) target = hero.transform;
        }
    }

    /// <summary>
    /// X copies the target directly with no smoothing, while Y stays fixed.
    /// </summary>
    private void LateUpdate()
    {
        if (target == null) return;

        Vector3 p = transform.position;

        // Следим только за X
        p.x = target.position.x;

        // Высота фиксируется
        p.y = lockedY;

        // Чтобы не ломать параллакс/глубину
        if (preserveZ) p.z = initialZ;

        transform.position = p;
    }

    public void SetTarget(Transform newTarget) => target = newTarget;

    /// <summary>
    /// Turns useInitialY off as well, although Awake has already applied it.
    /// </summary>
    public void SetLockedY(float newLockedY)
    {
        lockedY = newLockedY;
        useInitialY = false;
    }
}
