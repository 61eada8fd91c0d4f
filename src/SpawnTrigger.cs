/*
 * Spawns a configured list of enemies past the camera's right edge when the hero enters this 2D
 * trigger, or when ActivateTrigger or ForceActivate is called. A coroutine goes through the
 * entries in order, spawning each entry's count with its delay. It ends once StopSpawning is
 * called or a present GameManager is no longer playing. Each enemy gets a running index that
 * places it further right. A WaveManager, when one exists, creates the enemies; otherwise this
 * class instantiates them, targets the hero and adjusts their off-screen check components.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Триггер для спавна врагов при достижении героем определённой X позиции.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class SpawnTrigger : MonoBehaviour
{
    /// <summary>
    /// One entry per enemy type: the prefab, how many to spawn, and the wait after each one,
    /// including the last.
    /// </summary>
    [System.Serializable]
    public class EnemySpawnData
    {
        [Tooltip("Префаб врага для спавна.")]
        public GameObject prefab;
        
        [Tooltip("Количество этого типа врагов.")]
        public int count = 1;
        
        [Tooltip("Задержка между спавнами этого типа (секунды).")]
        public float spawnDelay = 0.3f;
    }

    [Header("Spawn Settings")]
    [Tooltip("Список врагов для спавна при активации триггера.")]
    [SerializeField] private List<EnemySpawnData> enemiesToSpawn = new List<EnemySpawnData>();
    
    [Tooltip("Смещение спавна от правого края экрана.")]
    [SerializeField] private float spawnOffsetX = 2f;
    
    [Tooltip("Использовать фиксированную Y позицию (например, земля).")]
    [SerializeField] private bool useFixedY = true;
    
    [Tooltip("Фиксированная Y позиция спавна.")]
    [SerializeField] private float fixedSpawnY = -3f;
    
    [Tooltip("Минимальная дистанция между спавнами по X.")]
    [SerializeField] private float spawnSeparationX = 1.5f;

    [Header("Trigger Settings")]
    [Tooltip("Может ли триггер сработать повторно.")]
    [SerializeField] private bool canRetrigger = false;
    
    [Header("Visual Debug")]
    [Tooltip("Цвет гизмо в редакторе.")]
    [SerializeField] private Color gizmoColor = new Color(1f, 0.5f, 0f, 0.3f);

    [Header("Events")]
    public UnityEvent OnTriggered;
    public UnityEvent<GameObject> OnEnemySpawned;

    /// <summary>
    /// hasTriggered blocks repeated entry unless canRetrigger is set; spawningStopped is never
    /// cleared once set, not even by ResetTrigger or ForceActivate.
    /// </summary>
    private bool hasTriggered;
    private bool spawningStopped;
    private Camera mainCamera;
    private Transform heroTarget;
    private WaveManager waveManager;

    public bool HasTriggered => hasTriggered;

    private void Awake()
    {
        // Cached here, but GetSpawnPosition and OnDrawGizmos look it up again when it is null, as
        // in edit mode, where Awake does not run.
        mainCamera = Camera.main;
        
        // Убедимся, что коллайдер это триггер
        Collider2D col = GetComponent<Collider2D>();
        if (col != null)
        {
            // Forced to a trigger so the hero passes through and OnTriggerEnter2D fires instead of
            // a collision.
            col.isTrigger = true;
        }
    }

    private void OnValidate()
    {
        // Both values are kept at zero or above whenever they are edited, so spawn X never moves
        // back past the screen edge.
        spawnOffsetX = Mathf.Max(0f, spawnOffsetX);
        spawnSeparationX = Mathf.Max(0f, spawnSeparationX);
    }

    private void Start()
    {
        // Looked up once in Start; a hero or WaveManager created later is not picked up, and
        // heroTarget stays null.
        HeroController hero = FindFirstObjectByType<HeroController>();
        if (hero != null)
        {
            heroTarget = hero.transform;
        }
        waveManager = FindFirstObjectByType<WaveManager>();
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (spawningStopped) return;

        // Если есть GameManager, спавним только в состоянии Playing
        if (GameManager.Instance != null && !GameManager.Instance.IsPlaying)
            return;

        // Проверяем, что это герой
        if (other.GetComponent<HeroController>() == null) return;

        // Проверяем, не сработал ли уже триггер
        if (hasTriggered && !canRetrigger) return;

        // Set before activating; with canRetrigger, each new entry starts another spawn coroutine
        // that runs alongside any earlier one.
        hasTriggered = true;
        ActivateTrigger();
    }

    /// <summary>
    /// Skips the hero and hasTriggered checks but still respects StopSpawning and the GameManager
    /// state.
    /// </summary>
    public void ActivateTrigger()
    {
        if (spawningStopped) return;
        if (GameManager.Instance != null && !GameManager.Instance.IsPlaying) return;

        OnTriggered?.Invoke();
        StartCoroutine(SpawnEnemiesRoutine());
        
        Debug.Log($"[SpawnTrigger] Триггер активирован на X={transform.position.x}!");
    }

    private IEnumerator SpawnEnemiesRoutine()
    {
        int spawnIndex = 0;

        // spawnIndex counts across every entry, so entries of 2 and 3 enemies give the five spawns
        // indices 0 to 4.
        foreach (EnemySpawnData spawnData in enemiesToSpawn)
        {
            if (spawningStopped) break;
            if (GameManager.Instance != null && !GameManager.Instance.IsPlaying) break;
            // Entries without a prefab are skipped and use up no indices.
            if (spawnData.prefab == null) continue;

            for (int i = 0; i < spawnData.count; i++)
            {
                if (spawningStopped) yield break;
                if (GameManager.Instance != null && !GameManager.Instance.IsPlaying) yield break;

                SpawnEnemy(spawnData.prefab, spawnIndex);
                spawnIndex++;
                
                // A zero or negative delay spawns the next enemy in the same frame.
                if (spawnData.spawnDelay > 0)
                    yield return new WaitForSeconds(spawnData.spawnDelay);
            }
        }
    }

    public void StopSpawning()
    {
        spawningStopped = true;
        // Stops every coroutine on this component, including parallel spawn runs.
        StopAllCoroutines();
    }

    private void SpawnEnemy(GameObject prefab, int index)
    {
        Vector3 spawnPos = GetSpawnPosition(index);
        
        GameObject enemyInstance;
        
        // When a WaveManager exists, it creates the enemy, and the targeting and off-screen setup
        // in the else branch are not done here.
        if (waveManager != null)
        {
            enemyInstance = waveManager.SpawnEnemyFromTrigger(prefab, spawnPos);
        }
        else
        {
            enemyInstance = Instantiate(prefab, spawnPos, Quaternion.identity);
            SetEnemyTarget(enemyInstance);
            
            // Убираем дочерние EnemyOffScreenCheck (ACTUAL_sprite и т.п.), иначе герой не наносит урон
            var offChecks = enemyInstance.GetComponentsInChildren<EnemyOffScreenCheck>(true);
            // The search includes inactive children; only components on child objects are removed,
            // and the root's own component stays.
            foreach (var c in offChecks)
            {
                if (c != null && c.gameObject != enemyInstance)
                    Destroy(c);
            }
            // На корне должен быть свой EnemyOffScreenCheck для ухода за экран
            if (enemyInstance.GetComponent<EnemyOffScreenCheck>() == null)
                enemyInstance.AddComponent<EnemyOffScreenCheck>();
        }
        
        // A null result from the WaveManager raises no event and logs nothing.
        if (enemyInstance != null)
        {
            OnEnemySpawned?.Invoke(enemyInstance);
            Debug.Log($"[SpawnTrigger] Заспавнен {prefab.name} в позиции {spawnPos}");
        }
    }

    private void SetEnemyTarget(GameObject enemy)
    {
        if (heroTarget == null) return;

        // Only EnemyRunner and EnemyArcher components receive the hero as their target.
        EnemyRunner runner = enemy.GetComponent<EnemyRunner>();
        if (runner != null)
        {
            runner.SetTarget(heroTarget);
        }

        EnemyArcher archer = enemy.GetComponent<EnemyArcher>();
        if (archer != null)
        {
            archer.SetTarget(heroTarget);
        }
    }

    private Vector3 GetSpawnPosition(int index)
    {
        if (mainCamera == null)
            mainCamera = Camera.main;

        // Viewport point (1, 0.5) is the right edge at mid-height in world space. With that edge
        // at x = 9, an offset of 2 and a separation of 1.5, index 3 spawns at x = 15.5.
        Vector3 rightEdge = mainCamera.ViewportToWorldPoint(new Vector3(1f, 0.5f, 0f));
        
        float spawnX = rightEdge.x + spawnOffsetX + (index * spawnSeparationX);
        float spawnY = useFixedY ? fixedSpawnY : rightEdge.y;

        return new Vector3(spawnX, spawnY, 0f);
    }

    /// <summary>
    /// Clears only hasTriggered; a stopped trigger stays stopped.
    /// </summary>
    public void ResetTrigger()
    {
        hasTriggered = false;
    }

    [ContextMenu("Force Activate")]
    public void ForceActivate()
    {
        hasTriggered = false;
        ActivateTrigger();
    }

    private void OnDrawGizmos()
    {
        // Gray after the trigger has fired, otherwise gizmoColor; the wire outline uses gizmoColor
        // at full alpha.
        Gizmos.color = hasTriggered ? Color.gray : gizmoColor;
        
        Collider2D col = GetComponent<Collider2D>();
        if (col is BoxCollider2D box)
        {
            Gizmos.DrawCube(transform.position + (Vector3)box.offset, box.size);
            Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, 1f);
            Gizmos.DrawWireCube(transform.position + (Vector3)box.offset, box.size);
        }
        else if (col is CircleCollider2D circle)
        {
            Gizmos.DrawSphere(transform.position + (Vector3)circle.offset, circle.radius);
        }

        if (mainCamera == null)
            mainCamera = Camera.main;

        if (mainCamera != null)
        {
            Gizmos.color = Color.red;
            
            int totalEnemies = 0;
            foreach (var spawnData in enemiesToSpawn)
            {
                totalEnemies += spawnData.count;
            }
            
            // The preview draws at most the first 10 spawn positions, using the same layout as
            // GetSpawnPosition.
            for (int i = 0; i < Mathf.Min(totalEnemies, 10); i++)
            {
                Vector3 pos = GetSpawnPosition(i);
                Gizmos.DrawWireSphere(pos, 0.3f);
            }
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.right * 3f);
    }

    /// <summary>
    /// Adds up count over every entry, the same total the gizmo preview computes.
    /// </summary>
    private int GetTotalEnemyCount()
    {
        int total = 0;
        foreach (var spawnData in enemiesToSpawn)
        {
            total += spawnData.count;
        }
        return total;
    }
}
