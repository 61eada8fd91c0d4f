using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Самые глубокие исправления меча:
/// 1. Гравитация включена (1.5) — меч падает к земле
/// 2. Центр масс смещён к кончику — баланс веса
/// 3. Сила притяжения уменьшена (15) — меч летит, а не телепортируется
/// 4. Учёт контакта с землёй — меч упирается
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class SwordControllerDeepest : MonoBehaviour {
    [Header("=== ПРИВЯЗКА К ГЕРОЮ ===")]
    [Tooltip("Точка крепления на герое.")]
    [SerializeField]
    private Transform anchorPoint;

    [Header("=== ФИЗИКА МЕЧА ===")]
    [Tooltip("Гравитация меча. 1 = нормальная, 2 = тяжёлый меч.")]
    [SerializeField]
    private float gravityScale = 1.5f;

    [Tooltip("Длина меча (от рукоятки до кончика).")]
    [SerializeField]
    private float bladeLength = 2.0f;

    [Tooltip("Смещение центра масс к кончику (0 = рукоять, 1 = кончик).")] [Range(0f, 1f)] [SerializeField]
    private float centerOfMassRatio = 0.6f;

    [Header("=== УПРАВЛЕНИЕ МЫШКОЙ ===")]
    [Tooltip("Сила притяжения к мышке. Чем меньше — тем тяжелее меч.")]
    [SerializeField]
    private float pullForce = 15f;

    [Tooltip("Максимальная сила притяжения (ограничение).")] [SerializeField]
    private float maxPullForce = 30f;

    [Tooltip("Демпфирование линейной скорости (сопротивление воздуха).")] [SerializeField]
    private float linearDamping = 0.5f;

    [Header("=== ВРАЩЕНИЕ ===")]
    [Tooltip("Сила вращения к целевому углу.")]
    [SerializeField]
    private float rotationForce = 50f;

    [Tooltip("Демпфирование вращения.")] [SerializeField]
    private float angularDamping = 3f;

    [Tooltip("Максимальная угловая скорость (градусов/сек).")] [SerializeField]
    private float maxAngularSpeed = 360f;

    [Tooltip("Максимальное расстояние от героя.")]
    [SerializeField]
    private float maxDistance = 4f;

    [Tooltip("Жёсткость привязки (пружина).")] [SerializeField]
    private float tetherStiffness = 50f;

    [Tooltip("Множитель силы при контакте с землёй (меньше = лучше упор).")]
    [Range(0f, 1f)]
    [SerializeField]
    private float groundedForceMultiplier = 0.2f;

    [Tooltip("Дополнительное трение при контакте с землёй.")] [SerializeField]
    private float groundFrictionMultiplier = 3f;

    [Header("=== КОНТАКТ С ЗЕМЛЁЙ ===")]
    [Tooltip("Слой земли.")] [SerializeField]
    private LayerMask groundLayer;

    [Header("=== ОТЛАДКА ===")] [SerializeField]
    private bool showDebug = true;

    // Компоненты
    private Rigidbody2D rb;
    private Camera mainCamera;
    private Collider2D swordCollider;

    // Состояние
    private bool isGrounded;
    private int groundContacts;
    private Vector2 groundNormal = Vector2.up;

    // Свойства
    public Vector2 Velocity => rb.linearVelocity;
    public bool IsGrounded => isGrounded;
    public float BladeLength => bladeLength;

    private void Awake() {
        rb = GetComponent<Rigidbody2D>();
        mainCamera = Camera.main;
        swordCollider = GetComponent<Collider2D>();
    }

    private void Start() {
        // Настраиваем Rigidbody2D
        rb.gravityScale = gravityScale;
        rb.linearDamping = linearDamping;
        rb.angularDamping = angularDamping;
        rb.interpolation = RigidbodyInterpolation2D.Interpolate;
        // Continuous detection keeps a fast swing from passing through thin ground colliders.
        rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;

        // Смещаем центр масс к кончику
        SetupCenterOfMass();

        // Игнорируем столкновения с героем
        IgnoreHeroCollision();

        Debug.Log($"[SwordDeepest] Инициализация: Gravity={gravityScale}, PullForce={pullForce}, Mass={rb.mass}");
    }

    private void SetupCenterOfMass() {
        // Центр масс смещается к кончику меча
        float localOffset = bladeLength * (centerOfMassRatio - 0.5f);
        rb.centerOfMass = new Vector2(0f, localOffset);
        Debug.Log($"[SwordDeepest] Центр масс: (0, {localOffset:F2})");
    }

    private void IgnoreHeroCollision() {
        if (anchorPoint == null) {
            return;
        }

        Collider2D heroCollider = anchorPoint.GetComponentInParent<Collider2D>();
        if (heroCollider != null && swordCollider != null) {
            Physics2D.IgnoreCollision(swordCollider, heroCollider);
        }
    }

    private void FixedUpdate() {
        // Проверяем статус игры
        if (GameManager.Instance != null && !GameManager.Instance.IsPlaying) {
            return;
        }

        Vector2 mousePos = GetMouseWorldPosition();

        // 1. Притяжение к мышке (реалистичное, без телепортации)
        ApplyMousePull(mousePos);

        // 2. Привязка к герою
        ApplyTetherConstraint();

        // 3. Вращение к цели
        ApplyRotation(mousePos);

        // 4. Ограничения скорости
        ClampVelocities();

        if (showDebug) {
            DrawDebug(mousePos);
        }
    }

    /// <summary>
    /// Притяжение к позиции мыши через AddForce.
    /// Чем дальше мышь — тем сильнее притяжение.
    /// При контакте с землёй — меч упирается.
    /// </summary>
    private void ApplyMousePull(Vector2 targetPos) {
        Vector2 direction = targetPos - rb.position;
        float distance = direction.magnitude;

        if (distance < 0.1f) {
            return;
        }

        // Сила притяжения зависит от дистанции (чем дальше — тем сильнее хочет вернуться)
        float currentPull = distance * pullForce;
        // Example: with pullForce 15, 1 unit away gives 15 and 3 units away gives 45, which is
        // capped to 30.
        currentPull = Mathf.Min(currentPull, maxPullForce);

        // При контакте с землёй — сила умножается на множитель (упирается)
        if (isGrounded) {
            // Grounded pull and friction are applied before the tether and rotation steps that
            // follow, so ground contact also weakens how hard the sword keeps pushing toward the
            // cursor.
            currentPull *= groundedForceMultiplier;
            // Также добавляем трение
            rb.linearVelocity *= 1f - groundFrictionMultiplier * Time.fixedDeltaTime;
        }

        Vector2 force = direction.normalized * currentPull;
        rb.AddForce(force, ForceMode2D.Force);
    }

    /// <summary>
    /// Мягкая привязка к герою (пружина).
    /// </summary>
    private void ApplyTetherConstraint() {
        if (anchorPoint == null) {
            return;
        }

        Vector2 anchorPos = anchorPoint.position;
        Vector2 toSword = rb.position - anchorPos;
        float distance = toSword.magnitude;

        // The tether is soft: there is no force inside maxDistance, and past it the spring is
        // proportional to how far it overshoots. At stiffness 50, an overshoot of 0.5 gives a
        // force of 25.
        if (distance > maxDistance) {
            // Пружинная сила возвращает к якорю
            float overshoot = distance - maxDistance;
            Vector2 springForce = -toSword.normalized * overshoot * tetherStiffness;
            rb.AddForce(springForce, ForceMode2D.Force);

            // Демпфируем скорость от якоря
            float radialVelocity = Vector2.Dot(rb.linearVelocity, toSword.normalized);
            if (radialVelocity > 0f) {
                // Only outward motion is damped, removing half of it each step, so swinging back
                // toward the hero stays free.
                rb.linearVelocity -= toSword.normalized * radialVelocity * 0.5f;
            }
        }
    }

    /// <summary>
    /// Вращение к цели с учётом центра масс.
    /// </summary>
    private void ApplyRotation(Vector2 targetPos) {
        Vector2 toTarget = targetPos - rb.position;

        if (toTarget.magnitude < 0.1f) {
            return;
        }

        // Целевой угол (вверх меча к цели)
        float targetAngle = Mathf.Atan2(toTarget.y, toTarget.x) * Mathf.Rad2Deg - 90f;

        // Torque вращения
        float angleDiff = Mathf.DeltaAngle(rb.rotation, targetAngle);
        // There is no damping term here; rb.angularDamping from Start and the cap in
        // ClampVelocities are what slow the spin.
        float torque = angleDiff * rotationForce;

        // При контакте с землёй — вращение слабее (упор)
        if (isGrounded) {
            // The same multiplier is used for both the pull and the turning, so one setting
            // controls how firmly the sword stays planted.
            torque *= groundedForceMultiplier;
        }

        rb.AddTorque(torque * Time.fixedDeltaTime);
    }

    /// <summary>
    /// Ограничения скоростей для стабильности.
    /// </summary>
    private void ClampVelocities() {
        // Макс угловая скорость
        if (Mathf.Abs(rb.angularVelocity) > maxAngularSpeed) {
            // The cap keeps the sign of the spin, so it limits speed without reversing direction.
            rb.angularVelocity = Mathf.Sign(rb.angularVelocity) * maxAngularSpeed;
        }
    }

    /// <summary>
    /// Получает позицию мыши в мировых координатах.
    /// </summary>
    private Vector2 GetMouseWorldPosition() {
        Vector2 screenPos = Mouse.current.position.ReadValue();
        return mainCamera.ScreenToWorldPoint(screenPos);
    }

    #region Контакт с землёй

    private void OnCollisionEnter2D(Collision2D collision) {
        if (IsGroundLayer(collision.gameObject.layer)) {
            groundContacts++;
            isGrounded = true;

            // Запоминаем нормаль первого контакта
            if (collision.contactCount > 0) {
                // The first contact's normal stands for the whole collision, and it is refreshed
                // every step in OnCollisionStay2D.
                groundNormal = collision.GetContact(0).normal;
            }
        }
    }

    private void OnCollisionStay2D(Collision2D collision) {
        if (IsGroundLayer(collision.gameObject.layer) && collision.contactCount > 0) {
            groundNormal = collision.GetContact(0).normal;
        }
    }

    private void OnCollisionExit2D(Collision2D collision) {
        if (IsGroundLayer(collision.gameObject.layer)) {
            // Ground contacts are counted per collider, so isGrounded clears only after the last
            // one exits, and the count is clamped at zero.
            groundContacts--;
            if (groundContacts <= 0) {
                groundContacts = 0;
                isGrounded = false;
            }
        }
    }

    private bool IsGroundLayer(int layer) {
        return (groundLayer.value & (1 << layer)) != 0;
    }

    #endregion

    #region Публичные методы

    /// <summary>
    /// Устанавливает точку привязки (ручка героя).
    /// </summary>
    public void SetAnchorPoint(Transform anchor) {
        anchorPoint = anchor;
        // Called again here so a hero assigned after Start also stops colliding with the sword.
        IgnoreHeroCollision();
    }

    /// <summary>
    /// Возвращает позицию кончика меча.
    /// </summary>
    public Vector2 GetTipPosition() {
        // Assumes the transform sits at the blade's midpoint, so the tip is half the length along
        // up.
        return (Vector2)transform.position + (Vector2)transform.up * bladeLength * 0.5f;
    }

    /// <summary>
    /// Возвращает позицию рукоятки меча.
    /// </summary>
    public Vector2 GetHandlePosition() {
        return (Vector2)transform.position - (Vector2)transform.up * bladeLength * 0.5f;
    }

    #endregion

    #region Отладка

    /// <summary>
    /// Отрисовка отладочных линий.
    /// </summary>
    private void DrawDebug(Vector2 mousePos) {
        // Линия к мышке
        Debug.DrawLine(transform.position, mousePos, Color.yellow);

        // Линия к якорю
        if (anchorPoint != null) {
            Debug.DrawLine(transform.position, anchorPoint.position, Color.cyan);
        }

        // Направление меча
        Debug.DrawRay(transform.position, transform.up * bladeLength * 0.5f, Color.green);

        // Центр масс
        Vector2 comPos = rb.worldCenterOfMass;
        Debug.DrawLine(comPos - Vector2.right * 0.15f, comPos + Vector2.right * 0.15f, Color.magenta);
        Debug.DrawLine(comPos - Vector2.up * 0.15f, comPos + Vector2.up * 0.15f, Color.magenta);

        // Нормаль земли
        if (isGrounded) {
            Debug.DrawRay(transform.position, groundNormal * 0.5f, Color.green);
        }
    }

    private void OnDrawGizmosSelected() {
        // Радиус привязки
        if (anchorPoint != null) {
            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(anchorPoint.position, maxDistance);
        }

        // Кончик меча
        Gizmos.color = Color.red;
        // Gizmos draw in the editor without play mode, so this reads the transform only and does
        // not touch rb.
        Gizmos.DrawWireSphere(GetTipPosition(), 0.1f);

        // Рукоятка меча
        Gizmos.color = Color.blue;
        Gizmos.DrawWireSphere(GetHandlePosition(), 0.1f);
    }

    #endregion
}
