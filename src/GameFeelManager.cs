using System.Collections;
using UnityEngine;

/// <summary>
/// Менеджер для создания "сочного" геймплея (Game Feel).
/// Включает HitStop и тряску камеры.
/// </summary>
public class GameFeelManager : MonoBehaviour
{
    /// <summary>
    /// Синглтон для глобального доступа.
    /// </summary>
    public static GameFeelManager Instance { get; private set; }
    
    [Header("HitStop Settings")]
    [Tooltip("Стандартная длительность HitStop.")]
    [SerializeField] private float defaultHitStopDuration = 0.05f;
    
    [Header("Camera Shake Settings")]
    [Tooltip("Стандартная длительность тряски камеры.")]
    [SerializeField] private float defaultShakeDuration = 0.1f;
    [Tooltip("Стандартная сила тряски камеры.")]
    [SerializeField] private float defaultShakeMagnitude = 0.3f;
    
    [Header("References")]
    [Tooltip("Камера для тряски (если не указана — найдётся автоматически).")]
    [SerializeField] private Camera mainCamera;
    
    private Vector3 originalCameraPosition;
    private Vector3 currentShakeOffset;
    private Coroutine shakeCoroutine;
    private Coroutine hitStopCoroutine;
    private bool isShaking;
    private float savedTimeScale = 1f;
    
    private void Awake()
    {
        // A second manager destroys its whole GameObject, not just this component.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        
        Instance = this;
    }
    
    private void Start()
    {
        if (mainCamera == null)
        {
            mainCamera = Camera.main;
        }
        
        if (mainCamera != null)
        {
            originalCameraPosition = mainCamera.transform.localPosition;
        }
    }
    
    /// <summary>
    /// Запустить HitStop (кратковременное замедление для эффекта удара).
    /// </summary>
    /// <param name="duration">Длительность замедления в секундах (реальное время).</param>
    public void HitStop(float duration)
    {
        if (duration <= 0f) return;
        
        // Останавливаем предыдущий HitStop
        if (hitStopCoroutine != null)
        {
            StopCoroutine(hitStopCoroutine);
            // The previous scale is restored before the new coroutine saves it. Otherwise it would
            // save 0, and time would stay frozen after the hitstop.
            Time.timeScale = savedTimeScale; // Восстанавливаем если был замедлен
        }
        
        hitStopCoroutine = StartCoroutine(HitStopCoroutine(duration));
    }
    
    /// <summary>
    /// Запустить HitStop со стандартной длительностью.
    /// </summary>
    public void HitStop()
    {
        HitStop(defaultHitStopDuration);
    }
    
    private IEnumerator HitStopCoroutine(float duration)
    {
        savedTimeScale = Time.timeScale;
        // A scale of 0 also stops FixedUpdate, so physics-driven enemies freeze too.
        Time.timeScale = 0f;
        
        // Ждём реальное время (unscaled)
        float elapsed = 0f;
        while (elapsed < duration)
        {
            // Unscaled time is used because scaled delta time is zero while the scale is 0.
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
        
        // Восстанавливаем время
        if (GameManager.Instance != null && !GameManager.Instance.IsPlaying)
        {
            // If the game stopped playing during the hitstop, time is left frozen instead of being
            // resumed.
            Time.timeScale = 0f; // Не трогаем если игра на паузе
        }
        else
        {
            Time.timeScale = savedTimeScale;
        }
        
        hitStopCoroutine = null;
    }
    
    private void OnDisable()
    {
        // A hitstop cut off by disabling or destroying the manager (e.g. a scene load) gives the
        // time scale back, since its coroutine will never reach the end that restores it.
        if (hitStopCoroutine != null)
        {
            Time.timeScale = savedTimeScale;
            hitStopCoroutine = null;
        }
    }
    
    /// <summary>
    /// Запустить тряску камеры.
    /// </summary>
    /// <param name="duration">Длительность тряски.</param>
    /// <param name="magnitude">Сила тряски (амплитуда).</param>
    public void CameraShake(float duration, float magnitude)
    {
        if (mainCamera == null || duration <= 0f || magnitude <= 0f)
        {
            return;
        }
        
        // Останавливаем предыдущую тряску
        if (shakeCoroutine != null)
        {
            StopCoroutine(shakeCoroutine);
            // The offset still applied is removed before the next shake starts, so offsets never
            // pile up on the camera.
            ResetCameraPosition();
        }
        
        shakeCoroutine = StartCoroutine(CameraShakeCoroutine(duration, magnitude));
    }
    
    /// <summary>
    /// Запустить тряску камеры со стандартными параметрами.
    /// </summary>
    public void CameraShake()
    {
        CameraShake(defaultShakeDuration, defaultShakeMagnitude);
    }
    
    private IEnumerator CameraShakeCoroutine(float duration, float magnitude)
    {
        isShaking = true;
        Transform camTransform = mainCamera.transform;
        
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            
            // Случайное смещение
            Vector2 shakeOffset = UnityEngine.Random.insideUnitCircle * magnitude;
            
            // Уменьшаем интенсивность со временем
            float intensityRatio = 1f - (elapsed / duration);
            // Linear fade-out. Halfway through, the shake is at half strength.
            shakeOffset *= intensityRatio;
            
            // Обновляем позицию камеры
            camTransform.localPosition += (Vector3)shakeOffset;
            currentShakeOffset = shakeOffset;
            yield return null;
            camTransform.localPosition -= (Vector3)shakeOffset;
            currentShakeOffset = Vector3.zero;
        }
        
        isShaking = false;
        shakeCoroutine = null;
    }
    
    private void ResetCameraPosition()
    {
        if (mainCamera != null)
        {
            mainCamera.transform.localPosition -= currentShakeOffset;
        }
        currentShakeOffset = Vector3.zero;
        isShaking = false;
    }
    
    /// <summary>
    /// Комбинированный эффект удара (HitStop + тряска камеры).
    /// </summary>
    /// <param name="hitStopDuration">Длительность HitStop.</param>
    /// <param name="shakeDuration">Длительность тряски камеры.</param>
    /// <param name="shakeMagnitude">Сила тряски камеры.</param>
    public void HitEffect(float hitStopDuration, float shakeDuration, float shakeMagnitude)
    {
        HitStop(hitStopDuration);
        // The shake uses unscaled time, so it plays out during the hitstop started just above.
        CameraShake(shakeDuration, shakeMagnitude);
    }
    
    /// <summary>
    /// Комбинированный эффект удара со стандартными параметрами.
    /// </summary>
    public void HitEffect()
    {
        HitEffect(defaultHitStopDuration, defaultShakeDuration, defaultShakeMagnitude);
    }
    
    /// <summary>
    /// Комбинированный эффект удара с выбором интенсивности.
    /// </summary>
    /// <param name="intensity">Множитель интенсивности (0.1 - 3.0).</param>
    public void HitEffectScaled(float intensity)
    {
        // With intensity 2: a 0.1 s hitstop, a 0.2 s shake and a magnitude of 0.6, using the
        // default values.
        intensity = Mathf.Clamp(intensity, 0.1f, 3f);
        HitEffect(
            defaultHitStopDuration * intensity,
            defaultShakeDuration * intensity,
            defaultShakeMagnitude * intensity
        );
    }
}
