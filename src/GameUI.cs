/*
 * Drives the in-game HUD from hero, wave, score and game-manager state, and switches the pause and
 * end-of-run panels. Start fills in missing references by searching the scene, subscribes to
 * health, score, game-over and victory events, and caches base colours and scale. It then calls
 * HideAllScreens, which sets Time.timeScale from whether the game is playing. Each frame, Update
 * eases the health fill toward the last reported value, redraws the progress or wave label, and
 * counts the score text toward its target with a fading punch. The pause, restart, menu and
 * next-level handlers all write Time.timeScale and the shared isPaused flag, and OnDestroy removes
 * the subscriptions that Start and Awake added.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;

/// <summary>
/// Play-time HUD: health (HP), score, wave/progress (endless “Wave N” label)
/// plus pause and death/game-over/victory screens.
/// </summary>
public class GameUI : MonoBehaviour
{
    /// <summary>
    /// Resolved in Start by scene search when left empty; its OnHealthChanged event is the only
    /// thing that sets targetHealthFill.
    /// </summary>
    [Header("Health Display")]
    [Tooltip("Ссылка на героя для отслеживания здоровья.")]
    [SerializeField] private HeroController hero;
    
    /// <summary>
    /// Its fillAmount is eased every frame in Update, and its colour switches to a blend once the
    /// fill drops to criticalThreshold or below.
    /// </summary>
    [Tooltip("Полоска здоровья (Image с типом Filled).")]
    [SerializeField] private Image healthBar;
    
    [Tooltip("Цвет полоски при полном здоровье.")]
    [SerializeField] private Color healthyColor = Color.green;
    
    [Tooltip("Цвет полоски при низком здоровье.")]
    [SerializeField] private Color criticalColor = Color.red;
    
    /// <summary>
    /// At or below this fill the colour is Lerp(critical, healthy, fill / threshold): with 0.3 and
    /// a fill of 0.15 the factor is 0.5, halfway between the two colours.
    /// </summary>
    [Tooltip("Порог низкого здоровья (0-1).")]
    [SerializeField] private float criticalThreshold = 0.3f;

    /// <summary>RectTransform of the HP bar (for fly-in coins/XP from enemies).</summary>
    public RectTransform HealthBarRectTransform =>
        healthBar != null ? healthBar.rectTransform : null;
    
    [Tooltip("Текст здоровья (опционально).")]
    [SerializeField] private TextMeshProUGUI healthText;
    
    [Header("Progress Bar")]
    [Tooltip("Полоска прогресса до финиша.")]
    [SerializeField] private Image progressBar;

    /// <summary>
    /// Used only in the endless branch of UpdateProgress, where the wave manager reports zero total
    /// waves.
    /// </summary>
    [Header("Endless Wave Pulse")]
    [Tooltip("Скорость пульсации (пульсов в секунду) прогресс-бара в endless режиме.")]
    [SerializeField] private float endlessPulseSpeed = 1.2f;

    /// <summary>
    /// The min and max values may be given in either order; UpdateProgress sorts them with Min/Max
    /// and clamps both to 0..1.
    /// </summary>
    [Tooltip("Минимальный множитель альфы (прозрачности) прогресс-бара в endless режиме.")]
    [Range(0f, 1f)]
    [SerializeField] private float endlessPulseMinAlpha = 0.55f;

    [Tooltip("Максимальный множитель альфы (прозрачности) прогресс-бара в endless режиме.")]
    [Range(0f, 1f)]
    [SerializeField] private float endlessPulseMaxAlpha = 1f;
    
    [Tooltip("Текст прогресса.")]
    [SerializeField] private TextMeshProUGUI progressText;
    
    [Header("Wave Display")]
    [Tooltip("Ссылка на WaveManager для отображения волн.")]
    [SerializeField] private WaveManager waveManager;

    /// <summary>
    /// If empty, TryAutoBindScoreText looks only among this object's children, inactive ones
    /// included.
    /// </summary>
    [Header("Score")]
    [Tooltip("Текст счёта (очков). Если не назначен — попробует найти объект с именем ScoreText.")]
    [SerializeField] private TextMeshProUGUI scoreText;
    [Tooltip("Показывать счёт только в endless режиме.")]
    [SerializeField] private bool showScoreOnlyInEndless = true;
    /// <summary>
    /// Base rate only; UpdateScoreUI adds six times the remaining gap, so large jumps catch up
    /// faster.
    /// </summary>
    [Tooltip("Скорость накрутки счёта в UI (очков/сек).")]
    [SerializeField] private float scoreCountUpSpeed = 1200f;
    [Tooltip("Сила пульса (масштаб) при увеличении счёта.")]
    [SerializeField] private float scorePunchScale = 0.25f;
    [Tooltip("Длительность пульса (сек).")]
    [SerializeField] private float scorePunchDuration = 0.12f;
    [Tooltip("Вспышка цвета при получении очков.")]
    [SerializeField] private Color scoreFlashColor = new Color(1f, 0.95f, 0.6f, 1f);
    [Tooltip("Сила покачивания (в градусах) при получении очков.")]
    [SerializeField] private float scoreShakeAngle = 6f;
    [Tooltip("Частота покачивания (Гц) при получении очков.")]
    [SerializeField] private float scoreShakeFrequency = 18f;

    [Header("Score Gain Popup")]
    [Tooltip("Показывать всплывающий +N рядом со счётом.")]
    [SerializeField] private bool scoreShowGainPopup = true;
    [Tooltip("Цвет всплывающего +N.")]
    [SerializeField] private Color scoreGainPopupColor = new Color(1f, 0.95f, 0.6f, 1f);
    [Tooltip("Длительность всплывающего +N.")]
    [SerializeField] private float scoreGainPopupDuration = 0.6f;
    [Tooltip("Насколько поднимается всплывающий +N (px).")]
    [SerializeField] private float scoreGainPopupFloatUp = 38f;
    [Tooltip("Размер шрифта всплывающего +N.")]
    [SerializeField] private float scoreGainPopupFontSize = 26f;

    /// <summary>
    /// The ring's size is the larger of the score text's width and height plus
    /// scoreRingBurstExtraSize.
    /// </summary>
    [Header("Score Ring Burst")]
    [Tooltip("Кольцо-вспышка вокруг текста счёта при получении очков.")]
    [SerializeField] private bool scoreRingBurstEnabled = true;
    [Tooltip("Цвет кольца.")]
    [SerializeField] private Color scoreRingBurstColor = new Color(1f, 0.95f, 0.6f, 0.9f);
    [Tooltip("Длительность кольца.")]
    [SerializeField] private float scoreRingBurstDuration = 0.28f;
    [Tooltip("Базовый размер кольца (добавка к размеру текста).")]
    [SerializeField] private float scoreRingBurstExtraSize = 50f;
    [Tooltip("Начальный масштаб кольца.")]
    [SerializeField] private float scoreRingBurstStartScale = 0.85f;
    [Tooltip("Конечный масштаб кольца.")]
    [SerializeField] private float scoreRingBurstEndScale = 1.55f;
    [Tooltip("Толщина кольца (0-1).")]
    [Range(0.05f, 0.35f)]
    [SerializeField] private float scoreRingBurstThickness = 0.18f;

    /// <summary>
    /// The parent Canvas, or else the first Canvas in the scene; popups and ring bursts are not
    /// spawned when it stays null.
    /// </summary>
    private Canvas uiCanvas;

    /// <summary>TMP font for animated numbers (score popups and score text).</summary>
    public TMP_FontAsset AnimatedNumbersFontAsset => animatedNumbersFontAsset;

    /// <summary>
    /// If left empty, EnsureAnimatedNumbersFont searches loaded font assets or builds one at
    /// runtime from the fallback font.
    /// </summary>
    [Header("Fonts")]
    [Tooltip("TMP Font Asset для анимированных чисел (+N попапы, счёт). Перетащи сюда Assets/Pixellari SDF.asset.")]
    [SerializeField] private TMP_FontAsset animatedNumbersFontAsset;

    [Tooltip("Fallback TTF, если TMP Font Asset не задан (опционально). Например Assets/Pixellari.ttf.")]
    [SerializeField] private Font animatedNumbersFontFallback;
    
    [Header("Game Over Screen")]
    [Tooltip("Панель Game Over.")]
    [SerializeField] private GameObject gameOverPanel;
    
    [Tooltip("Текст на экране Game Over.")]
    [SerializeField] private TextMeshProUGUI gameOverText;
    
    [Header("Victory Screen")]
    [Tooltip("Панель победы.")]
    [SerializeField] private GameObject victoryPanel;
    
    [Tooltip("Текст на экране победы.")]
    [SerializeField] private TextMeshProUGUI victoryText;

    [Header("Pause Menu")]
    [Tooltip("Панель паузы.")]
    [SerializeField] private GameObject pausePanel;

    /// <summary>
    /// Awake adds the Escape binding when the inspector gives none.
    /// </summary>
    [Tooltip("Клавиша для паузы (по умолчанию Esc).")]
    [SerializeField] private InputAction pauseAction;
    
    [Header("Animation")]
    [Tooltip("Скорость анимации полоски здоровья.")]
    [SerializeField] private float healthAnimationSpeed = 5f;
    
    [Header("Backstab Warning")]
    [Tooltip("Текст предупреждения об уроне в спину.")]
    [SerializeField] private TextMeshProUGUI backstabWarningText;
    
    [Tooltip("Длительность показа предупреждения.")]
    [SerializeField] private float backstabWarningDuration = 1.5f;
    
    [Tooltip("Цвет предупреждения.")]
    [SerializeField] private Color backstabWarningColor = new Color(1f, 0.3f, 0.3f, 1f);
    
    /// <summary>
    /// Target is set by health events and current chases it in Update; both start full, so the bar
    /// begins at 1.
    /// </summary>
    private float targetHealthFill = 1f;
    private float currentHealthFill = 1f;
    /// <summary>
    /// Starts far in the past, so t is above 1 on the first frames and no punch plays until the
    /// score changes.
    /// </summary>
    private float scorePunchStart = -10f;
    /// <summary>
    /// Restored once the punch ends, so repeated punches do not compound scale or colour.
    /// </summary>
    private Vector3 scoreBaseScale = Vector3.one;
    private Color scoreBaseColor = Color.white;

    /// <summary>
    /// Kept so a new warning can stop the one still running.
    /// </summary>
    private Coroutine backstabWarningCoroutine;
    private bool isPaused = false;
    /// <summary>
    /// The flag tells whether progressBarBaseColor holds a real colour yet; until then the restore
    /// branches leave the bar's colour alone.
    /// </summary>
    private Color progressBarBaseColor;
    private bool progressBarBaseColorCached;

    /// <summary>
    /// Awake runs before OnEnable, so the binding and handler exist before the action is enabled.
    /// </summary>
    private void Awake()
    {
        // Если биндинг не задан в инспекторе, задаём Esc по умолчанию
        if (pauseAction.bindings.Count == 0)
        {
            pauseAction.AddBinding("<Keyboard>/escape");
        }
        
        pauseAction.performed += OnPausePerformed;
    }

    private void OnPausePerformed(InputAction.CallbackContext context) => TogglePause();

    /// <summary>
    /// The pause key works only while this component is enabled.
    /// </summary>
    private void OnEnable()
    {
        pauseAction.Enable();
    }

    private void OnDisable()
    {
        pauseAction.Disable();
    }

    /// <summary>
    /// Order matters here: references first, then subscriptions and caches, and HideAllScreens last
    /// so it decides the starting timeScale.
    /// </summary>
    private void Start()
    {
        // Находим героя если не назначен
        if (hero == null)
        {
            hero = FindFirstObjectByType<HeroController>();
        }
        
        // Находим WaveManager если не назначен
        if (waveManager == null)
        {
            waveManager = FindFirstObjectByType<WaveManager>();
        }

        // Подписываемся на события героя
        if (hero != null)
        {
            hero.OnHealthChanged.AddListener(UpdateHealthDisplay);
            // Called once directly so the bar and text match the current health without waiting
            // for the first event.
            UpdateHealthDisplay(hero.CurrentHealth, hero.MaxHealth);
        }

        // Подписываемся на события GameManager
        if (GameManager.Instance != null)
        {
            // These panels stay hidden until GameManager raises these events.
            GameManager.Instance.OnGameOver.AddListener(ShowGameOverScreen);
            GameManager.Instance.OnVictory.AddListener(ShowVictoryScreen);
        }
        
        // Кэшируем базовый цвет прогресс-бара, чтобы корректно восстанавливать после пульсации endless.
        if (progressBar != null)
        {
            // Cached before any endless pulsing changes the alpha.
            progressBarBaseColor = progressBar.color;
            progressBarBaseColorCached = true;
        }

        // Автобинд счёта: если не назначили в инспекторе, ищем ScoreText
        TryAutoBindScoreText();

        // Кэшируем базовую трансформацию и цвет, чтобы анимации могли корректно восстанавливаться
        scoreBaseScale = scoreText != null ? scoreText.transform.localScale : Vector3.one;
        // Canvas lookup happens before score events can arrive, because popups and rings need it.
        if (uiCanvas == null)
        {
            uiCanvas = GetComponentInParent<Canvas>();
            if (uiCanvas == null)
            {
                uiCanvas = FindFirstObjectByType<Canvas>();
            }
        }
        if (scoreText != null)
        {
            // The font is resolved and assigned before the base colour is read, so the cached
            // colour belongs to the final text setup.
            EnsureAnimatedNumbersFont();
            if (animatedNumbersFontAsset != null)
            {
                scoreText.font = animatedNumbersFontAsset;
            }
            scoreBaseColor = scoreText.color;
            scoreBaseColorCached = true;
        }

        // ScoreManager: показ только в endless
        scoreManager = FindFirstObjectByType<ScoreManager>();
        // The direct call below runs while scoreDisplayed is still 0, so the first value is shown
        // at once instead of counting up.
        if (scoreManager != null)
        {
            scoreManager.OnScoreChanged.AddListener(OnScoreChanged);
            OnScoreChanged(scoreManager.Score);
        }

        // Hides every panel, clears isPaused and sets timeScale to 0 or 1 depending on
        // GameManager.IsPlaying.
        HideAllScreens();
    }

    private void Update()
    {
        // Анимация полоски здоровья
        if (healthBar != null)
        {
            // At speed 5 and 60 fps each frame closes about 8% of the remaining gap; because it
            // uses scaled time the bar freezes while paused.
            currentHealthFill = Mathf.Lerp(currentHealthFill, targetHealthFill, Time.deltaTime * healthAnimationSpeed);
            healthBar.fillAmount = currentHealthFill;
            
            // Меняем цвет в зависимости от здоровья
            healthBar.color = currentHealthFill > criticalThreshold 
                ? healthyColor 
                : Color.Lerp(criticalColor, healthyColor, currentHealthFill / criticalThreshold);
        }

        // Обновляем прогресс
        UpdateProgress();

        UpdateScoreUI();
    }

    /// <summary>
    /// Receives the new total from ScoreManager; for example, going from 100 to 150 gives gained =
    /// 50, which spawns a "+50" popup and a ring, while a decrease only restarts the punch.
    /// </summary>
    private void OnScoreChanged(int newScore)
    {
        int oldTarget = scoreTarget;
        scoreTarget = Mathf.Max(0, newScore);

        // Если раньше не было счёта (например, меню/выбор героя) — показываем сразу без каунтинга
        if (scoreDisplayed <= 0.01f)
        {
            // A displayed value near zero means nothing was shown yet, so the text jumps straight
            // to the target.
            scoreDisplayed = scoreTarget;
        }

        // Запускаем "пульс" при любом изменении счёта (в окне обновления UI)
        scorePunchStart = Time.unscaledTime;

        // Compared with the previous target, not the shown value, so each event's own gain is what
        // the popup shows.
        int gained = scoreTarget - oldTarget;
        if (scoreShowGainPopup && gained > 0 && scoreText != null && uiCanvas != null)
        {
            ScoreGainPopupUI.Spawn(
                uiCanvas,
                scoreText.rectTransform,
                gained,
                scoreGainPopupColor,
                scoreGainPopupDuration,
                scoreGainPopupFloatUp,
                scoreGainPopupFontSize,
                animatedNumbersFontAsset);
        }

        if (scoreRingBurstEnabled && gained > 0 && scoreText != null && uiCanvas != null)
        {
            // For a 200×60 text with the default extra of 50 the ring size is 250.
            float ringSize = Mathf.Max(scoreText.rectTransform.sizeDelta.x, scoreText.rectTransform.sizeDelta.y)
                             + scoreRingBurstExtraSize;
            ScoreRingBurstUI.Spawn(
                uiCanvas,
                scoreText.rectTransform,
                scoreRingBurstColor,
                ringSize,
                scoreRingBurstDuration,
                scoreRingBurstStartScale,
                scoreRingBurstEndScale,
                scoreRingBurstThickness);
        }
    }

    /// <summary>
    /// True only when a wave manager exists, has zero total waves and has not finished them all.
    /// </summary>
    private bool IsEndless()
    {
        return waveManager != null && waveManager.TotalWaves == 0 && !waveManager.AllWavesCompleted;
    }

    private void UpdateScoreUI()
    {
        if (scoreText == null) return;

        // With showScoreOnlyInEndless false the score is always shown; otherwise only in endless
        // mode.
        bool show = !showScoreOnlyInEndless || IsEndless();
        if (scoreText.gameObject.activeSelf != show)
        {
            scoreText.gameObject.SetActive(show);
        }
        if (!show) return;

        // Накрутка отображаемого значения (не мигающий дисплей)
        float diff = Mathf.Abs(scoreDisplayed - scoreTarget);
        // Example: shown 0 and target 1000 gives a speed of 1200 + 6000 = 7200 per second, about
        // 120 points in the first 60 fps frame; the speed falls as the gap closes.
        float speed = scoreCountUpSpeed + diff * 6f; // чем больше прыжок, тем быстрее догоняем
        // MoveTowards never overshoots, and unscaled time keeps the count running while paused.
        scoreDisplayed = Mathf.MoveTowards(scoreDisplayed, scoreTarget, speed * Time.unscaledDeltaTime);

        scoreText.text = $"Очки: {Mathf.RoundToInt(scoreDisplayed)}";

        // Пульс + вспышка цвета + покачивание
        float t = (Time.unscaledTime - scorePunchStart) / Mathf.Max(0.0001f, scorePunchDuration);
        if (t < 1f)
        {
            // With the default 0.25 the text starts at 1.25× scale and shrinks linearly back to 1×
            // as k falls to 0.
            float k = 1f - t; // затухание
            float scaleMul = 1f + scorePunchScale * k;
            scoreText.transform.localScale = scoreBaseScale * scaleMul;

            // The sine runs at scoreShakeFrequency cycles per second, and its amplitude of
            // scoreShakeAngle degrees shrinks with k.
            float angle = Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * Mathf.Max(0.01f, scoreShakeFrequency)) * scoreShakeAngle * k;
            scoreText.transform.localRotation = Quaternion.Euler(0f, 0f, angle);

            // Цвет: flash to base
            if (!scoreBaseColorCached)
            {
                scoreBaseColor = scoreText.color;
                scoreBaseColorCached = true;
            }
            scoreText.color = Color.Lerp(scoreBaseColor, scoreFlashColor, k);
        }
        else
        {
            // Возвращаем в базу
            scoreText.transform.localScale = scoreBaseScale;
            scoreText.transform.localRotation = Quaternion.identity;
            if (scoreBaseColorCached) scoreText.color = scoreBaseColor;
        }
    }

    /// <summary>
    /// Takes the first match in hierarchy order; an assigned reference is never replaced.
    /// </summary>
    private void TryAutoBindScoreText()
    {
        if (scoreText != null) return;

        // Ищем любой TMP текст с именем ScoreText внутри этого Canvas
        var all = GetComponentsInChildren<TextMeshProUGUI>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var t = all[i];
            if (t == null) continue;
            if (t.name == "ScoreText")
            {
                scoreText = t;
                return;
            }
        }
    }

    /// <summary>
    /// Tries in order: the serialized asset, any loaded TMP font asset with a matching name, and
    /// then a raw Font (serialized or found loaded) turned into a TMP asset. Returns leaving the
    /// asset null if none of these is found.
    /// </summary>
    private void EnsureAnimatedNumbersFont()
    {
        if (animatedNumbersFontAsset != null)
            return;

        // 1) Prefer a loaded TMP_FontAsset if the serialized reference was lost.
        TMP_FontAsset[] tmpFonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        foreach (var fa in tmpFonts)
        {
            if (fa == null) continue;
            if (fa.name == "Pixellari SDF" || fa.name.Contains("Pixellari"))
            {
                animatedNumbersFontAsset = fa;
                break;
            }
        }
        if (animatedNumbersFontAsset != null)
            return;

        // 2) Fallback: create TMP font asset from the raw Font at runtime.
        if (animatedNumbersFontFallback == null)
        {
            Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
            foreach (var f in fonts)
            {
                if (f == null) continue;
                if (f.name == "Pixellari" || f.name.Contains("Pixellari"))
                {
                    animatedNumbersFontFallback = f;
                    break;
                }
            }
        }

        if (animatedNumbersFontFallback == null)
            return;

        // Builds a TMP asset from the raw font at runtime; Dynamic population lets glyphs be added
        // to the atlas as text needs them.
        animatedNumbersFontAsset = TMP_FontAsset.CreateFontAsset(animatedNumbersFontFallback);
        if (animatedNumbersFontAsset != null)
        {
            animatedNumbersFontAsset.atlasPopulationMode = AtlasPopulationMode.Dynamic;
        }
    }

    /// <summary>
    /// Переключить паузу.
    /// </summary>
    public void TogglePause()
    {
        if ((gameOverPanel != null && gameOverPanel.activeSelf) || (victoryPanel != null && victoryPanel.activeSelf)) return;
        
        isPaused = !isPaused;
        
        if (pausePanel != null)
        {
            pausePanel.SetActive(isPaused);
        }
        
        // Resuming always sets timeScale back to 1, not to any earlier value.
        Time.timeScale = isPaused ? 0f : 1f;
    }

    /// <summary>
    /// Only unpauses; a call while running does nothing.
    /// </summary>
    public void OnResumeButtonClicked()
    {
        if (isPaused)
        {
            TogglePause();
        }
    }

    /// <summary>
    /// Обновить отображение здоровья.
    /// </summary>
    private void UpdateHealthDisplay(int current, int max)
    {
        targetHealthFill = (float)current / max;
        
        if (healthText != null)
        {
            healthText.text = $"{current} / {max}";
        }
    }

    /// <summary>
    /// Обновить отображение прогресса.
    /// </summary>
    private void UpdateProgress()
    {
        if (GameManager.Instance == null) return;

        float progress = GameManager.Instance.GetProgress();
        
        if (progressBar != null)
        {
            progressBar.fillAmount = progress;
        }
        
        if (progressText != null)
        {
            // Если идёт волновая система и она ещё не завершена
            if (waveManager != null && !waveManager.IsTriggerModeEnabled && !waveManager.AllWavesCompleted)
            {
                int current = Mathf.Max(1, waveManager.CurrentWave); // Но не меньше 1
                int total = waveManager.TotalWaves;
                
                // TotalWaves = 0 означает бесконечный режим
                if (total > 0)
                {
                    // Finite waves show "current/total" and put back the cached colour in case
                    // pulsing had changed the alpha.
                    progressText.text = $"Волна {current}/{total}";
                    // Восстанавливаем базовое состояние цвета/альфы при пульсации.
                    if (progressBar != null && progressBarBaseColorCached)
                    {
                        progressBar.color = progressBarBaseColor;
                    }
                }
                else
                {
                    progressText.text = $"Волна {current}";
                    if (progressBar != null)
                    {
                        progressBar.fillAmount = 1f;

                        // Чтобы в бесконечном прогресс-баре была только пульсация/альфа, но не "в минус",
                        // кэшируем базовый цвет один раз.
                        if (!progressBarBaseColorCached)
                        {
                            progressBarBaseColor = progressBar.color;
                            progressBarBaseColorCached = true;
                        }

                        // Sorting and clamping keep the Lerp inside 0..1 even if the inspector
                        // values are swapped.
                        float aMin = Mathf.Clamp01(Mathf.Min(endlessPulseMinAlpha, endlessPulseMaxAlpha));
                        float aMax = Mathf.Clamp01(Mathf.Max(endlessPulseMinAlpha, endlessPulseMaxAlpha));
                        float speed = Mathf.Max(0.01f, endlessPulseSpeed);

                        // Синус по реальному времени (timeScale не мешает).
                        float s = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * speed * Mathf.PI * 2f);
                        float a = Mathf.Lerp(aMin, aMax, s);

                        Color c = progressBarBaseColor;
                        // Only alpha is scaled, relative to the cached alpha: at the default
                        // minimum the bar drops to 55% of its base opacity.
                        c.a = progressBarBaseColor.a * a;
                        progressBar.color = c;
                    }
                 }
            }
            else
            {
                // После завершения волн или без волновой системы — показываем дистанцию/прогресс
                if (progressBar != null && progressBarBaseColorCached)
                {
                    progressBar.color = progressBarBaseColor;
                }

                // Rounding means a progress of 0.996 already shows the finish text.
                int percentage = Mathf.RoundToInt(progress * 100);
            
                if (percentage >= 100)
                {
                    progressText.text = "Финиш!";
                }
                else
                {
                    progressText.text = $"До финиша: {percentage}%";
                }
            }
        }
    }

    /// <summary>
    /// Показать экран Game Over.
    /// </summary>
    public void ShowGameOverScreen()
    {
        HideAllScreens();
        
        if (gameOverPanel != null)
        {
            gameOverPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Показать экран победы.
    /// </summary>
    public void ShowVictoryScreen()
    {
        HideAllScreens();
        
        if (victoryPanel != null)
        {
            victoryPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Скрыть все экраны.
    /// </summary>
    private void HideAllScreens()
    {
        if (gameOverPanel != null) gameOverPanel.SetActive(false);
        if (victoryPanel != null) victoryPanel.SetActive(false);
        if (pausePanel != null) pausePanel.SetActive(false);
        
        // Сбрасываем паузу при скрытии экранов (например, после рестарта)
        isPaused = false;
        
        // Если игра не идёт (меню или рестарт), ставим паузу
        if (GameManager.Instance != null && !GameManager.Instance.IsPlaying)
        {
            Time.timeScale = 0f;
        }
        else
        {
            Time.timeScale = 1f;
        }
    }

    /// <summary>
    /// Кнопка "Рестарт".
    /// </summary>
    public void OnRestartButtonClicked()
    {
        Time.timeScale = 1f;
        isPaused = false;
        if (GameManager.Instance != null)
        {
            GameManager.Instance.RestartGame();
        }
    }

    /// <summary>
    /// Кнопка "Главное меню".
    /// </summary>
    public void OnMainMenuButtonClicked()
    {
        Time.timeScale = 1f;
        isPaused = false;
        if (GameManager.Instance != null)
        {
            GameManager.Instance.LoadMainMenu();
        }
    }
    
    /// <summary>
    /// Кнопка "Следующий уровень" (после победы).
    /// </summary>
    public void OnNextLevelButtonClicked()
    {
        Time.timeScale = 1f;
        isPaused = false;
        if (GameManager.Instance != null)
        {
            GameManager.Instance.LoadNextLevelOrMainMenu();
        }
    }

    /// <summary>
    /// Показать предупреждение об уроне в спину.
    /// </summary>
    public void ShowBackstabDamage(int damage)
    {
        ShowBackstabDamage(damage, null);
    }
    
    /// <summary>
    /// Показать предупреждение об уроне.
    /// </summary>
    public void ShowBackstabDamage(int damage, string source)
    {
        if (backstabWarningText == null) return;
        
        if (backstabWarningCoroutine != null)
        {
            StopCoroutine(backstabWarningCoroutine);
        }
        
        backstabWarningCoroutine = StartCoroutine(ShowBackstabWarningRoutine(damage, source));
    }

    /// <summary>
    /// A positive damage shows the HP loss, the source and the backstab line; zero or negative
    /// damage shows the source and the escaped-enemy line.
    /// </summary>
    private System.Collections.IEnumerator ShowBackstabWarningRoutine(int damage, string source)
    {
        backstabWarningText.text = damage > 0 
            ? $"-{damage} HP\n{source ?? ""}\nУдар в спину!"
            : $"{source}\nВраг сбежал!";
        
        backstabWarningText.color = backstabWarningColor;
        backstabWarningText.gameObject.SetActive(true);
        
        // Анимация появления
        float elapsed = 0f;
        // Pop-in from 1.5× to 1× over 0.2 s; the last step may overshoot 0.2, but Lerp clamps, so
        // the scale ends at exactly 1.
        while (elapsed < 0.2f)
        {
            elapsed += Time.unscaledDeltaTime;
            float scale = Mathf.Lerp(1.5f, 1f, elapsed / 0.2f);
            backstabWarningText.transform.localScale = Vector3.one * scale;
            yield return null;
        }
        
        // Ждём
        // Unscaled, so the warning also goes while a pause or an end screen has frozen time.
        elapsed = 0f;
        // Holds for backstabWarningDuration minus 0.5 s, which is 1.0 s at the default; a duration
        // of 0.5 or less skips the hold.
        while (elapsed < backstabWarningDuration - 0.5f)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
        
        // Скрываем
        backstabWarningText.gameObject.SetActive(false);
        // Cleared so a later call does not try to stop a finished routine.
        backstabWarningCoroutine = null;
    }

    /// <summary>
    /// Removes every listener Start added, so outside objects that outlive this HUD do not call
    /// into a destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        if (hero != null)
        {
            hero.OnHealthChanged.RemoveListener(UpdateHealthDisplay);
        }

        if (GameManager.Instance != null)
        {
            GameManager.Instance.OnGameOver.RemoveListener(ShowGameOverScreen);
            GameManager.Instance.OnVictory.RemoveListener(ShowVictoryScreen);
        }

        if (scoreManager != null)
        {
            scoreManager.OnScoreChanged.RemoveListener(OnScoreChanged);
        }

        pauseAction.Disable();
        // The handler is removed as well as disabled, undoing the subscription made in Awake.
        pauseAction.performed -= OnPausePerformed;
    }

    /// <summary>
    /// scoreDisplayed is the value being counted up on screen, and scoreTarget is the latest value
    /// from ScoreManager, never below 0.
    /// </summary>
    private float scoreDisplayed;
    private bool scoreBaseColorCached;
    private ScoreManager scoreManager;
    private int scoreTarget;
}
