using System.Collections;
using UnityEngine;

/// <summary>
/// Вспышка при получении урона.
/// Использует шейдер SpriteFlash для белой вспышки спрайта.
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class FlashEffect : MonoBehaviour
{
    [Header("Flash Settings")]
    [Tooltip("Цвет вспышки (обычно белый).")]
    [SerializeField] private Color flashColor = Color.white;
    [Tooltip("Длительность вспышки.")]
    [SerializeField] private float flashDuration = 0.1f;
    [Tooltip("Использовать плавное затухание.")]
    [SerializeField] private bool smoothFade = true;
    
    [Header("References")]
    [Tooltip("Материал с шейдером SpriteFlash (создастся автоматически, если не указан).")]
    [SerializeField] private Material flashMaterial;
    
    private SpriteRenderer spriteRenderer;
    private Material originalMaterial;
    private Material instanceMaterial;
    private Coroutine flashCoroutine;
    
    /// <summary>
    /// The IDs are cached once for all instances, which avoids string lookups on every frame of a
    /// flash.
    /// </summary>
    private static readonly int FlashColorProperty = Shader.PropertyToID("_FlashColor");
    private static readonly int FlashAmountProperty = Shader.PropertyToID("_FlashAmount");
    
    private void Awake()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        originalMaterial = spriteRenderer.sharedMaterial;
        
        // Создаём уникальный материал для этого объекта
        SetupMaterial();
    }
    
    private void SetupMaterial()
    {
        if (flashMaterial != null)
        {
            // Используем предоставленный материал
            instanceMaterial = new Material(flashMaterial);
        }
        else
        {
            // Ищем шейдер SpriteFlash и создаём материал автоматически
            Shader flashShader = Shader.Find("Custom/SpriteFlash");
            
            if (flashShader != null)
            {
                instanceMaterial = new Material(flashShader);
                // Копируем основную текстуру из спрайта
                instanceMaterial.mainTexture = spriteRenderer.sprite?.texture;
            }
            else
            {
                // Шейдер не найден — fallback на простое изменение цвета
                Debug.LogWarning("[FlashEffect] Шейдер 'Custom/SpriteFlash' не найден. Используем fallback режим.");
                // In this mode the flash properties may not exist on the copied shader. The calls
                // below then have no visible effect.
                instanceMaterial = new Material(originalMaterial);
            }
        }
        
        spriteRenderer.material = instanceMaterial;
        
        // Устанавливаем начальные значения
        instanceMaterial.SetColor(FlashColorProperty, flashColor);
        instanceMaterial.SetFloat(FlashAmountProperty, 0f);
    }
    
    /// <summary>
    /// Запустить вспышку (использует настройки по умолчанию).
    /// </summary>
    public void Flash()
    {
        Flash(flashDuration, flashColor);
    }
    
    /// <summary>
    /// Запустить вспышку с указанной длительностью.
    /// </summary>
    public void Flash(float duration)
    {
        Flash(duration, flashColor);
    }
    
    /// <summary>
    /// Запустить вспышку с указанной длительностью и цветом.
    /// </summary>
    public void Flash(float duration, Color color)
    {
        // This is null only if Flash is called before Awake has run.
        if (instanceMaterial == null) return;
        
        // Останавливаем предыдущую вспышку
        if (flashCoroutine != null)
        {
            // A new flash restarts from whatever amount the interrupted one left behind. The first
            // loop then overwrites it.
            StopCoroutine(flashCoroutine);
        }
        
        flashCoroutine = StartCoroutine(FlashCoroutine(duration, color));
    }
    
    private IEnumerator FlashCoroutine(float duration, Color color)
    {
        // Цвет вспышки
        instanceMaterial.SetColor(FlashColorProperty, color);
        
        if (smoothFade)
        {
            // Плавное появление и затухание
            float halfDuration = duration * 0.3f;
            
            // Быстрое появление
            float elapsed = 0f;
            while (elapsed < halfDuration)
            {
                // Time.timeScale is 0 during hitstop, so scaled time would stall the flash until
                // the hitstop ended.
                elapsed += Time.unscaledDeltaTime; // Unscaled чтобы работало во время hitstop
                float t = elapsed / halfDuration;
                // On the last frame t can go above 1. The next line then sets it to exactly 1.
                instanceMaterial.SetFloat(FlashAmountProperty, t);
                yield return null;
            }
            
            instanceMaterial.SetFloat(FlashAmountProperty, 1f);
            
            // Плавное затухание
            elapsed = 0f;
            float fadeDuration = duration * 0.7f;
            
            while (elapsed < fadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                // On the last frame t can go below 0. The reset after the loops sets it back to 0.
                float t = 1f - (elapsed / fadeDuration);
                instanceMaterial.SetFloat(FlashAmountProperty, t);
                yield return null;
            }
        }
        else
        {
            // Мгновенная вспышка
            instanceMaterial.SetFloat(FlashAmountProperty, 1f);
            
            // Ждём
            float elapsed = 0f;
            // A duration of 0 or less skips every loop and goes straight to the reset.
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
        }
        
        // Сбрасываем
        instanceMaterial.SetFloat(FlashAmountProperty, 0f);
        // Cleared so that Flash and ResetFlash do not stop a coroutine that has already finished.
        flashCoroutine = null;
    }
    
    /// <summary>
    /// Остановить вспышку немедленно.
    /// </summary>
    public void ResetFlash()
    {
        if (flashCoroutine != null)
        {
            StopCoroutine(flashCoroutine);
            flashCoroutine = null;
        }
        
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat(FlashAmountProperty, 0f);
        }
    }
    
    private void OnDestroy()
    {
        // Уничтожаем созданный материал
        if (instanceMaterial != null)
        {
            // Only the copy this component made is destroyed. The renderer is not switched back to
            // originalMaterial.
            Destroy(instanceMaterial);
        }
    }
    
    /// <summary>
    /// Тестовая кнопка в инспекторе (вызвать Flash для проверки).
    /// </summary>
    [ContextMenu("Test Flash")]
    private void TestFlash()
    {
        Flash();
    }
}
