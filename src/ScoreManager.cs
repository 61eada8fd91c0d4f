/*
 * Keeps one scene-wide score that never goes below zero and reports each new value through
 * OnScoreChanged. AddScore and Start both go through SetScore, which clamps the value and
 * notifies.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Синглтон-менеджер очков.
/// </summary>
public class ScoreManager : MonoBehaviour
{
    public static ScoreManager Instance { get; private set; }

    [Header("Score")]
    [SerializeField] private int score = 0;
    [Tooltip("Сбрасывать очки при старте сцены.")]
    [SerializeField] private bool resetOnStart = true;

    [Header("Events")]
    public UnityEvent<int> OnScoreChanged;

    public int Score => score;

    private void Awake()
    {
        // A second copy destroys its own GameObject, so Instance keeps pointing at the first one.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void Start()
    {
        // Either branch invokes OnScoreChanged once, so listeners receive the starting value.
        if (resetOnStart)
            SetScore(0);
        else
            OnScoreChanged?.Invoke(score);
    }

    public void AddScore(int amount)
    {
        // Zero or negative amounts are ignored.
        if (amount <= 0)
            return;

        SetScore(score + amount);
    }

    public void SetScore(int value)
    {
        score = Mathf.Max(0, value);
        OnScoreChanged?.Invoke(score);
    }
}
