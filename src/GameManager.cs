using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

/// <summary>
/// Синглтон состояния игры: идёт ли игра, прогресс до финиша, победа и поражение, смена сцен.
/// </summary>
public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }

    [Header("References")]
    [Tooltip("Герой. Находится автоматически если не указан.")]
    [SerializeField] private HeroController hero;
    [Tooltip("Линия финиша. Находится автоматически если не указана.")]
    [SerializeField] private FinishLine finishLine;

    [Header("Scenes")]
    [Tooltip("Имя сцены главного меню.")]
    [SerializeField] private string mainMenuSceneName = "MainMenu";
    [Tooltip("Количество уровней (Level1..LevelN).")]
    [SerializeField] private int levelCount = 5;

    [Header("Events")]
    public UnityEvent OnGameOver;
    public UnityEvent OnVictory;

    // Ключ прогресса, который читает LevelSelector
    private const string LEVEL_REACHED_KEY = "LevelReached";
    private const string LEVEL_PREFIX = "Level";

    private bool isPlaying;
    private float startX;

    public bool IsPlaying => isPlaying;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        isPlaying = true;
    }

    private void Start()
    {
        if (hero == null)
        {
            hero = FindFirstObjectByType<HeroController>();
        }
        if (finishLine == null)
        {
            finishLine = FindFirstObjectByType<FinishLine>();
        }

        if (hero != null)
        {
            startX = hero.transform.position.x;
            hero.OnDeath.AddListener(GameOver);
        }
    }

    private void Update()
    {
        if (!isPlaying || hero == null || finishLine == null) return;

        if (hero.transform.position.x >= finishLine.transform.position.x)
        {
            Victory();
        }
    }

    /// <summary>
    /// Путь героя от старта до линии финиша (0..1). Без финиша — 0.
    /// </summary>
    public float GetProgress()
    {
        if (hero == null || finishLine == null) return 0f;

        return Mathf.InverseLerp(startX, finishLine.transform.position.x, hero.transform.position.x);
    }

    private void GameOver()
    {
        if (!isPlaying) return;

        isPlaying = false;
        OnGameOver?.Invoke();
    }

    private void Victory()
    {
        isPlaying = false;

        int level = CurrentLevelNumber();
        if (level > 0 && PlayerPrefs.GetInt(LEVEL_REACHED_KEY, 1) < level + 1)
        {
            PlayerPrefs.SetInt(LEVEL_REACHED_KEY, level + 1);
        }

        OnVictory?.Invoke();
    }

    /// <summary>
    /// Номер уровня из имени сцены Level N; 0 для других сцен.
    /// </summary>
    private int CurrentLevelNumber()
    {
        string sceneName = SceneManager.GetActiveScene().name;
        if (sceneName.StartsWith(LEVEL_PREFIX) && int.TryParse(sceneName.Substring(LEVEL_PREFIX.Length), out int level))
        {
            return level;
        }
        return 0;
    }

    public void RestartGame()
    {
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    public void LoadMainMenu()
    {
        SceneManager.LoadScene(mainMenuSceneName);
    }

    public void LoadNextLevelOrMainMenu()
    {
        int level = CurrentLevelNumber();
        if (level > 0 && level < levelCount)
        {
            SceneManager.LoadScene(LEVEL_PREFIX + (level + 1));
        }
        else
        {
            LoadMainMenu();
        }
    }
}
