/*
 * Moves the camera, after each frame's movement, toward a point ahead of and above the target, so
 * the view leads to the right. LateUpdate computes that point and holds still while the camera is
 * within the dead zone. Otherwise it eases each axis separately toward the edge of the dead zone,
 * then applies the X and Y limits. Awake finds a target when none is assigned, and Start places
 * the camera on the point at once. Shake works by jittering the offset, which LateUpdate then
 * follows.
 */
using UnityEngine;

/// <summary>
/// Камера следует за героем. 
/// Поместите этот скрипт на Main Camera.
/// </summary>
public class CameraFollow : MonoBehaviour
{
    [Header("Target")]
    [Tooltip("Цель для слежения (герой).")]
    [SerializeField] private Transform target;

    [Header("Offset")]
    [Tooltip("Смещение камеры относительно цели.")]
    [SerializeField] private Vector3 offset = new Vector3(3f, 1f, -10f);
    /// <summary>
    /// Added to offset.x, so with the defaults the camera aims 7 units to the right of the target.
    /// </summary>
    [Tooltip("Смещение вправо, чтобы видеть врагов впереди.")]
    [SerializeField] private float lookAheadDistance = 4f;

    /// <summary>
    /// Per-second factors; multiplied by deltaTime, and Mathf.Lerp caps the result at 1.
    /// </summary>
    [Header("Smoothing")]
    [Tooltip("Скорость плавного следования по X.")]
    [SerializeField] private float smoothSpeedX = 3f;
    [Tooltip("Скорость плавного следования по Y.")]
    [SerializeField] private float smoothSpeedY = 2f;

    [Header("Bounds")]
    [Tooltip("Ограничивать камеру по Y.")]
    [SerializeField] private bool clampY = true;
    [Tooltip("Максимальная Y позиция камеры.")]
    [SerializeField] private float maxY = 10f;
    [Tooltip("Минимальная Y позиция камеры.")]
    [SerializeField] private float minY = 0f;
    /// <summary>
    /// X has only a lower limit: the camera can move right freely but never left of minX.
    /// </summary>
    [Tooltip("Ограничивать камеру по X (не уходить влево от старта).")]
    [SerializeField] private bool clampX = true;
    [Tooltip("Минимальная X позиция камеры.")]
    [SerializeField] private float minX = 0f;

    /// <summary>
    /// Half-widths: the camera rests while the aim point is within ±deadZoneX and ±deadZoneY of its
    /// position.
    /// </summary>
    [Header("Dead Zone")]
    [Tooltip("Мёртвая зона — камера не двигается, если цель в этой зоне.")]
    [SerializeField] private float deadZoneX = 0.5f;
    [Tooltip("Мёртвая зона по Y.")]
    [SerializeField] private float deadZoneY = 0.3f;

    private Vector3 currentVelocity;
    /// <summary>
    /// Captured before any movement, so the camera's depth never follows the target.
    /// </summary>
    private float initialZ;
    private Coroutine shakeCoroutine;
    /// <summary>
    /// The offset before the current shake, restored when that shake ends or is replaced.
    /// </summary>
    private Vector3 unshakenOffset;

    private void Awake()
    {
        initialZ = transform.position.z;

        // Автоматический поиск героя
        if (target == null)
        {
            // If no HeroController exists, the camera stays put until SetTarget is called.
            HeroController hero = FindFirstObjectByType<HeroController>();
            if (hero != null)
                target = hero.transform;
        }
    }

    private void Start()
    {
        // Сразу перемещаем камеру к цели без интерполяции
        if (target != null)
        {
            Vector3 desiredPosition = GetDesiredPosition();
            // No dead zone, smoothing or limits here, so the first frame can sit outside the
            // bounds until LateUpdate clamps it.
            transform.position = desiredPosition;
        }
    }

    private void LateUpdate()
    {
        if (target == null) return;

        Vector3 desiredPosition = GetDesiredPosition();
        Vector3 currentPosition = transform.position;

        // Мёртвая зона
        float deltaX = desiredPosition.x - currentPosition.x;
        float deltaY = desiredPosition.y - currentPosition.y;

        float targetX = currentPosition.x;
        float targetY = currentPosition.y;

        // Example: desired x 10, camera x 8, deadZoneX 0.5; deltaX 2 exceeds 0.5, so targetX
        // becomes 9.5, the edge of the zone rather than the point itself.
        if (Mathf.Abs(deltaX) > deadZoneX)
        {
            targetX = desiredPosition.x - Mathf.Sign(deltaX) * deadZoneX;
        }

        if (Mathf.Abs(deltaY) > deadZoneY)
        {
            targetY = desiredPosition.y - Mathf.Sign(deltaY) * deadZoneY;
        }

        // Плавное следование
        float newX = Mathf.Lerp(currentPosition.x, targetX, smoothSpeedX * Time.deltaTime);
        // Continuing the example: smoothSpeedX 3 at 60 fps gives a factor of 0.05, moving x from 8
        // to 8.075 this frame.
        float newY = Mathf.Lerp(currentPosition.y, targetY, smoothSpeedY * Time.deltaTime);

        // Ограничения
        if (clampX)
            newX = Mathf.Max(newX, minX);
        if (clampY)
            newY = Mathf.Clamp(newY, minY, maxY);

        // Z is always initialZ + offset.z; with a starting z of -10 and the default offset, the
        // camera sits at -20.
        transform.position = new Vector3(newX, newY, initialZ + offset.z);
    }

    /// <summary>
    /// Callers must check target for null first.
    /// </summary>
    private Vector3 GetDesiredPosition()
    {
        // Позиция цели + смещение + опережение вправо
        float lookAhead = target.position.x + offset.x + lookAheadDistance;
        float y = target.position.y + offset.y;

        return new Vector3(lookAhead, y, initialZ + offset.z);
    }

    /// <summary>
    /// Устанавливает цель для слежения.
    /// </summary>
    public void SetTarget(Transform newTarget)
    {
        // Takes effect with smoothing on the next LateUpdate; call SnapToTarget to jump there.
        target = newTarget;
    }

    /// <summary>
    /// Устанавливает позицию камеры напрямую (без плавности).
    /// </summary>
    public void SnapToTarget()
    {
        if (target == null) return;

        Vector3 desiredPosition = GetDesiredPosition();
        transform.position = desiredPosition;
    }

    /// <summary>
    /// Тряска камеры при ударе.
    /// </summary>
    public void Shake(float intensity = 0.3f, float duration = 0.2f)
    {
        // A new shake replaces a running one and starts from the offset it had before shaking.
        if (shakeCoroutine != null)
        {
            StopCoroutine(shakeCoroutine);
            offset = unshakenOffset;
        }
        shakeCoroutine = StartCoroutine(ShakeCoroutine(intensity, duration));
    }

    /// <summary>
    /// Shake jitters the offset, not the transform, so dead zone and smoothing soften it.
    /// </summary>
    private System.Collections.IEnumerator ShakeCoroutine(float intensity, float duration)
    {
        unshakenOffset = offset;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            // Each frame picks a fresh offset within a square of half-size intensity around the
            // unshaken offset.
            float x = Random.Range(-1f, 1f) * intensity;
            float y = Random.Range(-1f, 1f) * intensity;
            offset = unshakenOffset + new Vector3(x, y, 0f);

            // Counts scaled time, so a shake holds still while time scale is 0.
            elapsed += Time.deltaTime;
            yield return null;
        }

        // Restoring the saved offset keeps repeated shakes from drifting the camera.
        offset = unshakenOffset;
        shakeCoroutine = null;
    }

    private void OnDrawGizmosSelected()
    {
        if (target == null) return;

        // Показываем целевую позицию
        Gizmos.color = Color.cyan;
        // Marks the aim point before the dead zone and limits are applied.
        Gizmos.DrawWireSphere(target.position + offset + Vector3.right * lookAheadDistance, 0.5f);

        // Мёртвая зона
        Gizmos.color = new Color(1f, 1f, 0f, 0.3f);
        Vector3 deadZoneSize = new Vector3(deadZoneX * 2f, deadZoneY * 2f, 0.1f);
        // Centred on the camera; shows how far the aim point may move before the camera follows.
        Gizmos.DrawWireCube(transform.position, deadZoneSize);
    }
}
