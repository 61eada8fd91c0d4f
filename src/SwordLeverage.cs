using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Система рычага (leverage) для подъёма игрока.
/// Когда кончик меча касается земли, прикладывается сила для подъёма игрока (как швабра).
/// 
/// НАСТРОЙКА МАСС:
/// - Масса меча (Sword Rigidbody 2D): 3-5
/// - Масса героя (Player Rigidbody 2D): 0.5-1
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
[RequireComponent(typeof(Collider2D))]
public class SwordLeverage : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Rigidbody2D героя для применения силы.")]
    [SerializeField] private Rigidbody2D heroRigidbody;

    [Tooltip("Transform точки кончика меча (для определения контакта).")]
    [SerializeField] private Transform swordTip;

    [Tooltip("Радиус проверки касания кончика меча.")]
    [SerializeField] private float tipContactRadius = 0.15f;

    [Header("Ground Detection")]
    [Tooltip("Слой земли.")]
    [SerializeField] private LayerMask groundLayer;

    [Header("Leverage Settings")]
    [Tooltip("Сила подъёма при опоре (leverage force).")]
    [SerializeField] private float leverageForce = 15f;

    [Tooltip("Множитель силы от скорости движения мыши.")]
    [SerializeField] private float mouseSpeedMultiplier = 0.5f;

    [Tooltip("Минимальная скорость мыши для активации leverage.")]
    [SerializeField] private float minMouseSpeed = 3f;

    [Tooltip("Максимальная сила подъёма.")]
    [SerializeField] private float maxLeverageForce = 25f;

    [Header("Vault Jump (Прыжок с шестом)")]
    [Tooltip("Включить резкий прыжок при рывке мыши.")]
    [SerializeField] private bool enableVaultJump = true;

    [Tooltip("Порог скорости мыши для vault jump.")]
    [SerializeField] private float vaultSpeedThreshold = 15f;

    [Tooltip("Сила vault jump.")]
    [SerializeField] private float vaultJumpForce = 18f;

    [Tooltip("Кулдаун vault jump.")]
    [SerializeField] private float vaultCooldown = 0.4f;

    [Header("Mass Settings (Инфо)")]
    [Tooltip("Рекомендуемая масса меча: 3-5. Рекомендуемая масса героя: 0.5-1.")]
    [SerializeField] private bool showMassInfo = true;

    [Header("Debug")]
    [SerializeField] private bool showDebug = true;

    private Rigidbody2D rb;
    private SwordController swordController;
    private bool isTipGrounded;
    private Vector2 previousMouseWorldPos;
    private Vector2 mouseVelocity;
    private Camera mainCamera;
    private float lastVaultTime = -10f;

    private ContactPoint2D[] contacts = new ContactPoint2D[5];
    private int contactCount;
    private bool isInContactWithGround;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        swordController = GetComponent<SwordController>();
        mainCamera = Camera.main;
    }

    private void Start()
    {
        previousMouseWorldPos = GetMouseWorldPosition();

        if (showMassInfo)
        {
            Debug.Log($"[SwordLeverage] Sword mass: {rb.mass}. " +
                      $"Hero mass: {(heroRigidbody != null ? heroRigidbody.mass.ToString() : "NOT SET")}");
            Debug.Log($"[SwordLeverage] Для хорошей физики опоры: Меч = 3-5, Герой = 0.5-1");
        }
    }

    private void Update()
    {
        // Не обрабатываем физику если игра на паузе или завершена
        if (GameManager.Instance != null && !GameManager.Instance.IsPlaying)
        {
            return;
        }

        // Track mouse velocity for leverage calculation
        Vector2 mouseWorldPos = GetMouseWorldPosition();
        
        // Dividing by the frame time turns the per-frame step into world units per second, so the
        // thresholds below are rates. Moving 0.1 units in a 0.016 s frame gives about 6.25/s,
        // above minMouseSpeed of 3. A frozen frame (hit stop, pause) has no time and measures no speed.
        mouseVelocity = Time.deltaTime > 0f ? (mouseWorldPos - previousMouseWorldPos) / Time.deltaTime : Vector2.zero;
        
        // This is stored only after the rate is computed. While the game is not playing it stays
        // stale, so the first frame after resuming can give a large jump in the rate.
        previousMouseWorldPos = mouseWorldPos;
    }

    private void FixedUpdate()
    {
        // Не обрабатываем физику если игра на паузе или завершена
        if (GameManager.Instance != null && !GameManager.Instance.IsPlaying)
        {
            return;
        }

        CheckTipGrounded();

        // Если кончик меча касается земли — применяем leverage
        if (isTipGrounded && heroRigidbody != null)
        {
            ApplyLeverageForce();
            
            // Vault jump detection
            if (enableVaultJump)
            {
                CheckVaultJump();
            }
        }
    }

    private void CheckTipGrounded()
    {
        Vector2 tipPosition = swordTip != null ? (Vector2)swordTip.position : GetTipPosition();

        // Проверяем, касается ли кончик меча земли
        Collider2D grounded = Physics2D.OverlapCircle(
            tipPosition,
            tipContactRadius,
            groundLayer
        );

        // This is overwritten every physics step. OnCollisionStay2D can set it true again
        // afterwards, so a contact point near the tip also counts as grounded until the next step.
        isTipGrounded = grounded != null;

        if (showDebug)
        {
            Debug.DrawRay(tipPosition, Vector2.down * tipContactRadius, isTipGrounded ? Color.green : Color.red);
        }
    }

    private Vector2 GetTipPosition()
    {
        // Если tip transform не назначен, используем верхнюю точку меча (предполагая вертикальный меч)
        return (Vector2)transform.position + (Vector2)(transform.up * GetSwordLength());
    }

    private float GetSwordLength()
    {
        BoxCollider2D boxCol = GetComponent<BoxCollider2D>();
        if (boxCol != null)
        {
            // Half the collider height times the Y scale runs from the pivot to one end. It
            // assumes the pivot is at the collider's centre and there is no offset. A size.y of 2
            // at scale 1.5 gives 1.5.
            return boxCol.size.y * 0.5f * transform.localScale.y;
        }
        
        CapsuleCollider2D capCol = GetComponent<CapsuleCollider2D>();
        if (capCol != null)
        {
            return capCol.size.y * 0.5f * transform.localScale.y;
        }

        // A sword with neither a box nor a capsule collider is treated as reaching one unit along
        // its up axis.
        return 1f;
    }

    private void ApplyLeverageForce()
    {
        float mouseSpeed = mouseVelocity.magnitude;

        // Если мышь движется недостаточно быстро — не применяем leverage
        if (mouseSpeed < minMouseSpeed)
            return;

        // Определяем точку опоры (кончик меча)
        Vector2 tipPosition = swordTip != null ? (Vector2)swordTip.position : GetTipPosition();
        // Leverage reads heroRigidbody without checking it, so FixedUpdate must keep the null
        // check before calling it.
        Vector2 heroPosition = heroRigidbody.position;

        // Проверяем, что кончик ниже героя (только тогда leverage имеет смысл)
        float tipToHeroDistance = tipPosition.y - heroPosition.y;
        
        // The tip must sit more than 0.1 units below the hero's position. A tip level with or
        // above the hero adds no lift.
        if (tipToHeroDistance < -0.1f)
        {
            // Базовая сила leverage
            float baseForce = leverageForce + mouseSpeed * mouseSpeedMultiplier;
            
            // Ограничиваем максимальную силу
            baseForce = Mathf.Min(baseForce, maxLeverageForce);

            // Направление силы: в основном вверх, с учётом горизонтального компонента от мыши
            Vector2 forceDirection = Vector2.up;
            
            // Добавляем горизонтальный компонент от движения мыши (для контроля)
            if (Mathf.Abs(mouseVelocity.x) > 1f)
            {
                // The sideways part is 0.3 before normalizing, so the push leans about 17 degrees
                // off vertical. Its size does not depend on how fast the mouse moves sideways.
                forceDirection.x = Mathf.Sign(mouseVelocity.x) * 0.3f;
                forceDirection.Normalize();
            }

            // Применяем силу к герою через его Rigidbody (Force mode для постоянного давления)
            Vector2 leverageVector = forceDirection * baseForce;
            // Force mode scales by the step time itself. At 50 Hz a capped 25 on a hero of mass 1
            // adds 0.5 to his speed each step, more than gravity takes.
            heroRigidbody.AddForce(leverageVector, ForceMode2D.Force);

            if (showDebug)
            {
                Debug.DrawRay(heroRigidbody.position, leverageVector.normalized * 2f, Color.yellow);
            }
        }
    }

    private void CheckVaultJump()
    {
        // Кулдаун
        if (Time.time - lastVaultTime < vaultCooldown)
            return;

        float mouseSpeed = mouseVelocity.magnitude;

        // Проверяем порог скорости
        if (mouseSpeed < vaultSpeedThreshold)
            return;

        // Проверяем, что кончик на земле и ниже героя
        Vector2 tipPosition = swordTip != null ? (Vector2)swordTip.position : GetTipPosition();
        // The vault needs the tip lower than the leverage check does, at 0.2 units below the hero.
        // This stops vaults on shallow, near-level contact.
        float tipToHeroDistance = tipPosition.y - heroRigidbody.position.y;
        
        if (tipToHeroDistance >= -0.2f)
            return;

        // Проверяем, что мышь движется вниз или резко (рывок)
        bool sharpDownward = mouseVelocity.y < -2f;
        // A mostly horizontal flick qualifies only if it is not also moving up fast. Any upward
        // speed of 2 or more blocks it.
        bool sharpHorizontal = Mathf.Abs(mouseVelocity.x) > 5f && mouseVelocity.y < 2f;
        
        if (!sharpDownward && !sharpHorizontal)
            return;

        // Выполняем vault jump
        PerformVaultJump(mouseSpeed);
    }

    private void PerformVaultJump(float mouseSpeed)
    {
        // Обнуляем вертикальную скорость перед прыжком
        heroRigidbody.linearVelocity = new Vector2(heroRigidbody.linearVelocity.x, 0f);
        
        // Сила прыжка зависит от скорости опоры
        float dynamicForce = Mathf.Clamp((mouseSpeed - vaultSpeedThreshold) * 0.1f, 0f, 5f);
        // The extra force adds 0.1 for each unit of mouse speed past the threshold, capped at 5.
        // With a speed of 40 against a threshold of 15, you get 18 + 2.5 = 20.5.
        float finalForce = vaultJumpForce + dynamicForce;

        // Направление: вверх + небольшой горизонтальный компонент
        Vector2 jumpDirection = Vector2.up;
        
        if (Mathf.Abs(mouseVelocity.x) > 3f)
        {
            // A 0.4 sideways part tilts the jump about 22 degrees. The force is normalized, so the
            // total impulse stays at finalForce.
            jumpDirection.x = Mathf.Sign(mouseVelocity.x) * 0.4f;
            jumpDirection.Normalize();
        }

        // Применяем импульс к герою
        heroRigidbody.AddForce(jumpDirection * finalForce, ForceMode2D.Impulse);
        
        // The cooldown uses Time.time read inside FixedUpdate. That is the fixed-step time, so a
        // 0.4 s cooldown covers about 20 steps at 50 Hz.
        lastVaultTime = Time.time;

        if (showDebug)
        {
            Debug.Log($"[SwordLeverage] VAULT JUMP! Mouse speed: {mouseSpeed:F1}, Force: {finalForce:F1}");
        }

        // Триггерим событие для эффектов
        OnVaultJump();
    }

    protected virtual void OnVaultJump()
    {
        // Эффект прыжка: искры у кончика меча
        if (ParticleManager.Instance != null)
        {
            Vector2 tipPos = swordTip != null ? (Vector2)swordTip.position : GetTipPosition();
            ParticleManager.Instance.SpawnSparks(tipPos, Vector2.up, 1f);
        }
    }

    private void OnCollisionStay2D(Collision2D collision)
    {
        // Проверяем, что коллизия произошла с землёй
        if ((groundLayer.value & (1 << collision.gameObject.layer)) == 0)
            return;

        isInContactWithGround = true;
        // Contacts beyond the 5-slot buffer are dropped, so only the first five are checked
        // against the tip.
        contactCount = collision.GetContacts(contacts);

        // Получаем позицию кончика меча
        Vector2 tipPosition = swordTip != null ? (Vector2)swordTip.position : GetTipPosition();

        // Проверяем, есть ли контакты вблизи кончика
        for (int i = 0; i < contactCount; i++)
        {
            float dist = Vector2.Distance(contacts[i].point, tipPosition);
            // This allows twice the overlap radius. With a radius of 0.15, any contact within 0.3
            // of the tip counts.
            if (dist < tipContactRadius * 2f)
            {
                isTipGrounded = true;
                return;
            }
        }
    }

    private void OnCollisionExit2D(Collision2D collision)
    {
        if ((groundLayer.value & (1 << collision.gameObject.layer)) != 0)
        {
            isInContactWithGround = false;
        }
    }

    private Vector2 GetMouseWorldPosition()
    {
        Vector2 screenPos = Mouse.current.position.ReadValue();
        // The result depends on Camera.main found in Awake and on a mouse device being present.
        // Either one being missing throws here every frame.
        return mainCamera.ScreenToWorldPoint(screenPos);
    }

    private void OnDrawGizmosSelected()
    {
        // Отображаем зону касания кончика меча
        Vector2 tipPosition = swordTip != null ? (Vector2)swordTip.position : GetTipPosition();
        
        Gizmos.color = isTipGrounded ? Color.green : Color.red;
        Gizmos.DrawWireSphere(tipPosition, tipContactRadius);

        // Отображаем линию от героя до кончика меча
        if (heroRigidbody != null)
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(heroRigidbody.position, tipPosition);
        }
    }
}
