/*
 * Each frame the sword's speed drives two effects: the trail's visibility and a one-shot swing
 * sound. The trail fades its colour alpha toward fully visible at or above minTrailSpeed and
 * toward invisible below it. It starts emitting at once but stops only after fading out. The swing
 * sound is armed, played, then disarmed. It re-arms only after the sword has stayed slow, or
 * grounded when only airborne swings count, for swingRearmDelay. A separate cooldown also limits
 * how often it can play.
 */
using UnityEngine;

/// <summary>
/// Активирует/деактивирует TrailRenderer меча в зависимости от его скорости.
/// Когда меч быстро размахивается — trail включается для визуального эффекта.
/// Когда меч медленный — trail отключается.
/// </summary>
[RequireComponent(typeof(TrailRenderer))]
public class SwordTrailController : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Rigidbody2D меча (родитель этого объекта).")]
    [SerializeField] private Rigidbody2D swordRigidbody;

    [Tooltip("SwordController для получения точной скорости.")]
    [SerializeField] private SwordController swordController;

    [Header("Trail Settings")]
    [Tooltip("Минимальная скорость для активации trail (должна совпадать с minDamageSpeed).")]
    [SerializeField] private float minTrailSpeed = 5f;

    [Tooltip("Скорость плавного включения/выключения trail (0-1 в секунду).")]
    [SerializeField] private float trailFadeSpeed = 5f;

    [Header("Swing Audio")]
    [Tooltip("Играть звук взмаха (whoosh) при быстрых размахах.")]
    [SerializeField] private bool enableSwingSound = true;

    [Tooltip("Минимальная скорость меча для звука взмаха (обычно выше, чем minTrailSpeed).")]
    [SerializeField] private float minSwingSoundSpeed = 12f;

    [Tooltip("Скорость, ниже которой считаем размах закончился (должна быть меньше minSwingSoundSpeed).")]
    [SerializeField] private float minSwingSoundStopSpeed = 8f;

    [Tooltip("Сколько времени меч должен быть медленным, чтобы снова разрешить whoosh (сек).")]
    [SerializeField] private float swingRearmDelay = 0.12f;

    [Tooltip("Не играть взмах, когда меч упирается/скребёт по земле.")]
    [SerializeField] private bool swingSoundOnlyInAir = true;

    [Tooltip("Минимальный интервал между звуками взмаха (сек).")]
    [SerializeField] private float swingSoundCooldown = 0.45f;

    [Header("Debug")]
    [SerializeField] private bool showDebugSpeed = false;

    private TrailRenderer trailRenderer;
    /// <summary>
    /// Current trail visibility from 0 to 1; it multiplies the original colour alphas.
    /// </summary>
    private float currentAlpha = 0f;
    private Material trailMaterial;
    private Color originalStartColor;
    private Color originalEndColor;
    /// <summary>
    /// True when the next fast swing may play a sound; it is cleared after each play.
    /// </summary>
    private bool swingArmed = true;
    /// <summary>
    /// Time the sword entered the re-arm condition; -1 means it is not in that condition now.
    /// </summary>
    private float belowStopSpeedSince = -1f;
    /// <summary>
    /// Starts far in the past so the first swing is not held back by the cooldown.
    /// </summary>
    private float lastSwingTime = -10f;

    private void Awake()
    {
        trailRenderer = GetComponent<TrailRenderer>();
        
        // Автоматически находим Rigidbody2D если не назначен
        if (swordRigidbody == null)
        {
            swordRigidbody = GetComponentInParent<Rigidbody2D>();
        }

        // Автоматически находим SwordController если не назначен
        if (swordController == null)
        {
            swordController = GetComponentInParent<SwordController>();
        }

        // Инициализируем материал для манипуляции alpha
        if (trailRenderer.sharedMaterial != null)
        {
            // The renderer's shared material is copied once so that the changes do not affect
            // other trails that share the asset.
            trailMaterial = new Material(trailRenderer.sharedMaterial);
            trailRenderer.material = trailMaterial;
            
            // These colours are the base that UpdateTrailAlpha scales each frame, so repeated
            // fades never compound.
            originalStartColor = trailRenderer.startColor;
            originalEndColor = trailRenderer.endColor;
        }

        // Изначально trail выключен
        trailRenderer.emitting = false;
        currentAlpha = 0f;
    }

    private void Update()
    {
        float swordSpeed = GetSwordSpeed();
        
        bool shouldShowTrail = swordSpeed >= minTrailSpeed;
        bool grounded = swordController != null && swordController.IsGrounded;
        bool allowSwingSound = !swingSoundOnlyInAir || !grounded;
        bool blockBecauseGrounded = swingSoundOnlyInAir && grounded;
        // Scraping the ground counts as calm when only airborne swings make sound, so a swing that
        // ends on the ground can still re-arm.
        bool mayRearm = swordSpeed <= minSwingSoundStopSpeed || blockBecauseGrounded;

        if (mayRearm)
        {
            // The delay must pass without a break: with a stop speed of 8 and a delay of 0.12 s,
            // the sword must stay at or below 8 for 0.12 s. Any faster frame resets the timer
            // below.
            if (belowStopSpeedSince < 0f)
            {
                belowStopSpeedSince = Time.time;
            }
            else if (Time.time - belowStopSpeedSince >= swingRearmDelay)
            {
                swingArmed = true;
            }
        }
        else
        {
            belowStopSpeedSince = -1f;
        }

        // With the defaults, a sound needs a speed of at least 12, an armed state, and 0.45 s
        // since the last one. Between 8 and 12 the sword neither plays nor re-arms, so one long
        // swing makes one whoosh.
        if (enableSwingSound && allowSwingSound && swordSpeed >= minSwingSoundSpeed && swingArmed &&
            Time.time - lastSwingTime >= swingSoundCooldown)
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySwing();
            }

            lastSwingTime = Time.time;
            swingArmed = false;
        }
        
        // Плавное изменение прозрачности
        float targetAlpha = shouldShowTrail ? 1f : 0f;
        // The step is per second: a fade speed of 5 takes alpha from 0 to 1 in 0.2 s, whatever the
        // frame rate.
        currentAlpha = Mathf.MoveTowards(currentAlpha, targetAlpha, trailFadeSpeed * Time.deltaTime);
        
        // Применяем alpha к trail
        UpdateTrailAlpha(currentAlpha);
        
        // Управляем включением/выключением emit
        if (shouldShowTrail && !trailRenderer.emitting)
        {
            trailRenderer.emitting = true;
        }
        else if (!shouldShowTrail && currentAlpha <= 0.01f && trailRenderer.emitting)
        {
            trailRenderer.emitting = false;
        }

        if (showDebugSpeed)
        {
            Debug.Log($"Sword Speed: {swordSpeed:F2} | Trail Alpha: {currentAlpha:F2} | Emitting: {trailRenderer.emitting}");
        }
    }

    /// <summary>
    /// Получает текущую линейную скорость меча.
    /// </summary>
    private float GetSwordSpeed()
    {
        // Используем SwordController если доступен (более точно)
        if (swordController != null)
        {
            // The controller's velocity is used first; the Rigidbody2D is only the fallback, and
            // with neither the sword counts as still.
            Vector2 velocity = swordController.Velocity;
            return velocity.magnitude;
        }

        // Используем Rigidbody2D напрямую
        if (swordRigidbody != null)
        {
            return swordRigidbody.linearVelocity.magnitude;
        }

        // Fallback: 0 (меч неподвижен)
        return 0f;
    }

    /// <summary>
    /// Изменяет alpha (прозрачность) trail эффекта.
    /// </summary>
    private void UpdateTrailAlpha(float alpha)
    {
        // Обновляем цвета с новой alpha
        Color startColor = originalStartColor;
        // Only the alpha changes; the original hue is kept.
        startColor.a = originalStartColor.a * alpha;
        trailRenderer.startColor = startColor;

        Color endColor = originalEndColor;
        endColor.a = originalEndColor.a * alpha;
        trailRenderer.endColor = endColor;
    }
}
