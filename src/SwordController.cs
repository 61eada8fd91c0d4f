using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Контроллер меча — "меч-рычаг".
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class SwordController : MonoBehaviour {
    [Header("Direct Control")] [Tooltip("Скорость следования за мышью. 50+ = почти мгновенно.")] [SerializeField]
    private float followSpeed = 80f;

    [Tooltip("Использовать MovePosition (точнее) или AddForce (физичнее).")] [SerializeField]
    private bool useDirectMovement = true;

    [Header("Rotation Settings")] [Tooltip("Сила вращения. Вращение остаётся физическим для ощущения веса.")] [SerializeField]
    private float rotationTorque = 400f;

    [Tooltip("Демпфирование вращения.")] [SerializeField]
    private float rotationDamping = 4f;

    [Header("Center of Mass & Leverage")]
    [Tooltip("Длина лезвия меча (используется для расчёта центра масс).")]
    [SerializeField]
    private float bladeLength = 2.0f;

    [Tooltip("Смещение центра масс к кончику (0.5 = середина лезвия, 1 = кончик).")] [Range(0f, 1f)] [SerializeField]
    private float centerOfMassOffset = 0.5f;

    [Tooltip("Множитель силы вращения для компенсации смещённого центра масс.")] [SerializeField]
    private float torqueMultiplier = 1.5f;

    [Tooltip("Включить гравитацию для эффекта маятника.")] [SerializeField]
    private bool enablePendulumGravity = true;

    [Tooltip("Сила гравитации для маятникового эффекта.")] [SerializeField]
    private float pendulumGravityScale = 0.5f;

    [Tooltip("Максимальное расстояние от героя.")] [SerializeField]
    private float maxTetherDistance = 5f;

    [Header("Tether (ограничение от героя)")] [Tooltip("Точка привязки (герой).")] [SerializeField]
    private Transform tetherPoint;

    [Header("Leverage Physics (Физика опоры)")]
    [Tooltip("Включить физику опоры — меч передаёт силу при контакте с землёй.")]
    [SerializeField]
    private bool enableLeveragePhysics = true;

    [Tooltip("Снижать скорость следования при контакте с землёй (для реалистичной опоры).")] [SerializeField]
    private float groundedFollowSpeedMultiplier = 0.3f;

    [Tooltip("Слой земли для leverage.")] [SerializeField]
    private LayerMask groundLayer;

    [Tooltip("Использовать AddForce вместо MovePosition при контакте с землёй.")]
    [SerializeField]
    private bool useForceWhenGrounded = true;

    [Header("Debug")] [SerializeField] private bool showDebugRay = true;

    private Rigidbody2D rb;
    private Camera mainCamera;
    private Vector2 previousPosition;
    private Collider2D swordCollider;
    private bool isGrounded;
    private int groundContactCount;
    public Vector2 Velocity { get; private set; }
    public bool IsGrounded => isGrounded;

    private void Awake() {
        rb = GetComponent<Rigidbody2D>();
        mainCamera = Camera.main;
        swordCollider = GetComponent<Collider2D>();

        // Основные настройки Rigidbody2D
        rb.gravityScale = 0f;
        // Interpolation smooths the rendered sword between fixed steps, since all movement happens
        // in FixedUpdate.
        rb.interpolation = RigidbodyInterpolation2D.Interpolate;
    }

    private void Start() {
        // Seeded here so the first Velocity sample measures one step of motion rather than the
        // jump from the origin.
        previousPosition = rb.position;
        SetupCenterOfMass();

        // Не сталкивать меч с поверхностью героя (но взаимодействовать с землёй)
        SetTetherPoint(tetherPoint);
    }

    private void SetupCenterOfMass() {
        // Центр масс смещён к кончику для создания ощущения веса меча
        // Сдвиг вдоль local Y — к концу лезвия
        float localOffset = bladeLength * centerOfMassOffset;
        // Rigidbody2D.centerOfMass is in local space, so this point rides along the sword's up
        // axis as it rotates. With bladeLength 2 and offset 0.5 it sits at local (0, 1).
        rb.centerOfMass = new Vector2(0f, localOffset);
        Debug.Log($"[SwordController] Центр масс установлен: (0, {localOffset:F2}). " +
                  $"Длина лезвия: {bladeLength}, Смещение: {centerOfMassOffset * 100}%");
    }

    private void FixedUpdate() {
        // Проверяем статус игры
        if (GameManager.Instance != null && !GameManager.Instance.IsPlaying) {
            // While the game is not playing nothing is updated, including previousPosition, so the
            // first Velocity after resuming spans the whole pause.
            return;
        }

        // Получаем целевую позицию с привязкой
        Vector2 targetPos = GetTargetPosition();

        // Вычисляем скорость ДО перемещения
        Velocity = (rb.position - previousPosition) / Time.fixedDeltaTime;

        // Обновляем предыдущую позицию
        previousPosition = rb.position;

        // Определяем метод движения
        if (!useDirectMovement || (enableLeveragePhysics && isGrounded && useForceWhenGrounded)) {
            // При контакте с землёй — снижаем скорость следования для большего сопротивления
            float speedMultiplier = isGrounded ? groundedFollowSpeedMultiplier : 1f;
            // Taken when direct movement is off, or when leverage is on, the sword touches ground
            // and force mode is allowed, so ground contact can resist the pull instead of being
            // overridden by MovePosition.
            MoveWithForce(targetPos, speedMultiplier);
        } else {
            MoveDirectly(targetPos);
        }

        // Вращение остаётся физическим для ощущения веса меча
        RotateTowardsMovement();

        if (showDebugRay) {
            // transform.position is the interpolated pose, so in the debug lines it can lag
            // rb.position slightly.
            Debug.DrawLine(transform.position, targetPos, Color.red);
            if (tetherPoint != null) {
                Debug.DrawLine(transform.position, tetherPoint.position, Color.cyan);
            }

            if (isGrounded) {
                Debug.DrawRay(transform.position, Vector2.down * 0.5f, Color.green);
            }
        }
    }

    /// <summary>
    /// Вычисляет целевую позицию с учётом max distance.
    /// </summary>
    private Vector2 GetTargetPosition() {
        Vector2 screenPos = Mouse.current.position.ReadValue();
        Vector2 worldPos = mainCamera.ScreenToWorldPoint(screenPos);

        // Ограничиваем максимальную дистанцию
        if (tetherPoint != null) {
            Vector2 tetherPos = tetherPoint.position;
            Vector2 toTarget = worldPos - tetherPos;
            float distance = toTarget.magnitude;

            if (distance > maxTetherDistance) {
                // Only the target is clamped; the body itself can still end up farther than
                // maxTetherDistance. Example: cursor 8 units right of the hero with a limit of 5
                // gives a target 5 units right.
                worldPos = tetherPos + toTarget.normalized * maxTetherDistance;
            }
        }

        return worldPos;
    }

    /// <summary>
    /// Прямое перемещение через MovePosition.
    /// </summary>
    private void MoveDirectly(Vector2 targetPos) {
        // The lerp factor is clamped to 1, so with followSpeed 80 and a 0.02 s step (1.6) the body
        // moves onto the target in a single step.
        Vector2 newPos = Vector2.Lerp(rb.position, targetPos, followSpeed * Time.fixedDeltaTime);
        rb.MovePosition(newPos);
    }

    /// <summary>
    /// Перемещение через AddForce (физичнее, при контакте с землёй).
    /// </summary>
    private void MoveWithForce(Vector2 targetPos, float speedMultiplier = 1f) {
        Vector2 direction = targetPos - rb.position;
        float distance = direction.magnitude;

        // Сила притяжения зависит от дистанции и скорости следования
        float pullForce = followSpeed * speedMultiplier;
        // The pull grows linearly with distance, like a spring. Example: 1 unit away with
        // followSpeed 80 and grounded multiplier 0.3 gives a force of 240.
        Vector2 force = direction * pullForce * 10f;

        rb.AddForce(force);

        // Ограничиваем максимальную скорость
        float maxSpeed = 50f * speedMultiplier;
        // Speed limit is 50 when airborne and 15 when grounded with a multiplier of 0.3.
        if (rb.linearVelocity.magnitude > maxSpeed) {
            rb.linearVelocity = rb.linearVelocity.normalized * maxSpeed;
        }
    }

    private void OnCollisionEnter2D(Collision2D collision) {
        if (enableLeveragePhysics && IsGroundLayer(collision.gameObject.layer)) {
            // A count is used because the sword can touch several ground colliders at once; it
            // only leaves the grounded state when the last one exits.
            groundContactCount++;
            isGrounded = true;
        }
    }

    private void OnCollisionExit2D(Collision2D collision) {
        if (enableLeveragePhysics && IsGroundLayer(collision.gameObject.layer)) {
            groundContactCount--;
            // Clamped to zero so an exit without a matching enter, for example after leverage was
            // toggled, cannot leave the count negative.
            if (groundContactCount <= 0) {
                groundContactCount = 0;
                isGrounded = false;
            }
        }
    }

    /// <summary>
    /// Проверяет, принадлежит ли слой LayerMask.
    /// </summary>
    private bool IsGroundLayer(int layer) {
        // Tests the object's layer bit against the mask; layers range from 0 to 31.
        return (groundLayer.value & (1 << layer)) != 0;
    }

    /// <summary>
    /// Вращение к движению с учётом центра масс.
    /// </summary>
    private void RotateTowardsMovement() {
        // Below 1 unit per second the measured velocity is too noisy to aim by, so the sword
        // points at the cursor instead.
        Vector2 dir = Velocity.magnitude > 1f ? Velocity : GetTargetPosition() - rb.position;

        if (dir.magnitude < 0.1f) {
            return;
        }

        // Целевой угол
        float targetAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;

        // Torque с компенсацией смещённого центра масс
        float angleDiff = Mathf.DeltaAngle(rb.rotation, targetAngle);

        // DeltaAngle gives the shortest signed difference in the range -180 to 180, so the sword
        // never spins the long way round.
        float torque = angleDiff * rotationTorque * torqueMultiplier;

        // Дополнительная компенсация демпфирования
        float damping = -rb.angularVelocity * rotationDamping * 10f;

        // Scaling by fixedDeltaTime keeps the torque proportional to the step length.
        rb.AddTorque((torque + damping) * Time.fixedDeltaTime);

        // Эффект маятника: гравитация действует на центр масс
        ApplyPendulumGravity();

        if (showDebugRay) {
            Debug.DrawRay(transform.position, transform.up * 2f, Color.green);

            // Центр масс
            Vector2 comPos = rb.worldCenterOfMass;
            Debug.DrawLine(comPos - Vector2.right * 0.2f, comPos + Vector2.right * 0.2f, Color.magenta);
            Debug.DrawLine(comPos - Vector2.up * 0.2f, comPos + Vector2.up * 0.2f, Color.magenta);
        }
    }

    /// <summary>
    /// Применяет гравитацию к центру масс меча (эффект маятника/рычага).
    /// </summary>
    private void ApplyPendulumGravity() {
        if (!enablePendulumGravity) {
            return;
        }

        // Сила = m * g * sin(angle) * direction
        float gravityTorque = -transform.up.x * pendulumGravityScale * rb.mass * bladeLength * 10f;
        rb.AddTorque(gravityTorque * Time.fixedDeltaTime);
    }

    /// <summary>
    /// Устанавливает привязку (герой).
    /// </summary>
    public void SetTetherPoint(Transform point) {
        tetherPoint = point;

        // The sword does not collide with the hero it is tethered to, whether set in Start or later.
        Collider2D heroCollider = point != null ? point.GetComponentInParent<Collider2D>() : null;
        if (heroCollider != null && swordCollider != null) {
            Physics2D.IgnoreCollision(swordCollider, heroCollider);
        }
    }
}
