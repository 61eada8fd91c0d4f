/*
 * Spawns enemy prefabs to the right of the camera view, either in timed waves run by a coroutine
 * or one at a time when a trigger calls SpawnEnemyFromTrigger. In wave mode, SpawnRoutine raises
 * the wave number and StartWave sets how many enemies that wave owes. Each tick, SpawnEnemiesBurst
 * picks weighted prefabs through SelectEnemyPrefab and spaced positions through
 * FindFreeSpawnPosition, then SpawnEnemyAt creates and sets up each enemy. Every spawned enemy is
 * aimed at the hero, added to activeEnemies and counted in enemiesAliveCount, and a listener on
 * EnemyHealth.OnDeath undoes that. Camera.main is cached in Awake, and the position methods read
 * it, so spawning needs a main camera.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;

/// <summary>
/// Менеджер волн врагов.
/// Управляет спавном врагов группами (волнами) с нарастающей сложностью.
/// </summary>
public class WaveManager : MonoBehaviour
{
    #region Fields

    /// <summary>
    /// Pool read by SelectEnemyPrefab; order matters because the first entry's prefab is the
    /// fallback when no entry qualifies.
    /// </summary>
    [Header("Spawn Settings")]
    [Tooltip("Список типов врагов для спавна.")]
    [SerializeField] private List<EnemySpawnInfo> enemyTypes = new List<EnemySpawnInfo>();

    /// <summary>
    /// Base wait between bursts in wave 1; later waves subtract intervalDecreasePerWave, floored at
    /// minSpawnInterval. With the defaults, wave 5 waits 2 - 4*0.1 = 1.6 s, and wave 16 reaches the
    /// 0.5 s floor.
    /// </summary>
    [Tooltip("Интервал между спавнами (секунды).")]
    [SerializeField] private float spawnInterval = 2f;

    [Tooltip("Уменьшение интервала с каждой волной.")]
    [SerializeField] private float intervalDecreasePerWave = 0.1f;

    [Tooltip("Минимальный интервал спавна.")]
    [SerializeField] private float minSpawnInterval = 0.5f;

    [Header("Burst Spawn")]
    [Tooltip("Сколько врагов спавнить за один тик (одновременно).")]
    [SerializeField] private int spawnPerTick = 3;

    /// <summary>
    /// When on, prefabs already picked this tick are excluded; once every eligible prefab has been
    /// used, selection falls back to the full pool.
    /// </summary>
    [Tooltip("Пытаться не повторять тип врага внутри одного тика (если доступно несколько префабов).")]
    [SerializeField] private bool avoidDuplicatesInTick = true;

    [Header("Spawn Separation")]
    [Tooltip("Минимальная дистанция между точками спавна в одном тике.")]
    [SerializeField] private float minSpawnSeparation = 1f;

    [Tooltip("Радиус проверки занятости точки спавна.")]
    [SerializeField] private float spawnCheckRadius = 0.5f;

    /// <summary>
    /// Each attempt draws a new Y at the same X.
    /// </summary>
    [Tooltip("Сколько попыток подобрать свободную позицию.")]
    [SerializeField] private int spawnPositionAttempts = 12;

    /// <summary>
    /// When the mask is empty, the physics overlap test is skipped and only reserved positions are
    /// checked.
    /// </summary>
    [Tooltip("Слои врагов для проверки пересечений при спавне.")]
    [SerializeField] private LayerMask enemyCollisionLayer;

    [Header("Enemy vs Enemy")]
    [Tooltip("Игнорировать столкновения между врагами, чтобы Runner не застревал в других врагах.")]
    [SerializeField] private bool ignoreCollisionsBetweenEnemies = true;

    /// <summary>
    /// Zero means no limit because every end check requires TotalWaves &gt; 0.
    /// </summary>
    [Header("Wave Settings")]
    [Tooltip("Всего волн (0 = бесконечно). Игнорируется в режиме триггеров.")]
    [SerializeField] private int totalWaves = 5;

    [Tooltip("Бесконечные волны. Если включено — Total Waves игнорируется и OnAllWavesCompleted никогда не вызывается.")]
    [SerializeField] private bool endlessWaves = false;

    /// <summary>
    /// Wave n owes enemiesPerWave + (n - 1) * enemiesIncreasePerWave; with the defaults, wave 3
    /// owes 5 + 2*2 = 9.
    /// </summary>
    [Tooltip("Количество врагов в первой волне.")]
    [SerializeField] private int enemiesPerWave = 5;

    [Tooltip("Дополнительные враги за каждую волну.")]
    [SerializeField] private int enemiesIncreasePerWave = 2;

    /// <summary>
    /// Counted from the last spawn of a wave, not from its last kill; a wave is declared complete
    /// once its enemies are spawned.
    /// </summary>
    [Tooltip("Пауза между волнами (секунды).")]
    [SerializeField] private float wavePause = 3f;

    [Header("Spawn Mode")]
    [Tooltip("Использовать триггеры для спавна (Distance-Based) вместо волн.")]
    [SerializeField] private bool useTriggerBasedSpawn = true;

    [Tooltip("Автоматически добавлять EnemyOffScreenCheck ко всем врагам.")]
    [SerializeField] private bool addOffScreenCheck = true;

    /// <summary>
    /// Passed to each enemy's EnemyOffScreenCheck through SetDamage.
    /// </summary>
    [Tooltip("Урон герою когда враг уходит за экран. 0 = без урона (только предупреждение).")]
    [SerializeField] private int offScreenDamage = 0;

    [Header("Spawn Position")]
    [Tooltip("Смещение от правого края экрана.")]
    [SerializeField] private float spawnOffsetX = 2f;

    /// <summary>
    /// Offset in world units above the camera's bottom edge.
    /// </summary>
    [Tooltip("Минимальная высота спавна (от низа экрана).")]
    [SerializeField] private float minSpawnY = 1f;

    /// <summary>
    /// Also capped at the camera's top edge in GetSpawnY.
    /// </summary>
    [Tooltip("Максимальная высота спавна (от низа экрана).")]
    [SerializeField] private float maxSpawnY = 3f;

    /// <summary>
    /// Ignores the camera vertically, and in bursts spreads enemies along X instead.
    /// </summary>
    [Tooltip("Использовать фиксированную Y позицию.")]
    [SerializeField] private bool useFixedY = false;

    [Tooltip("Фиксированная Y позиция (например, высота платформы).")]
    [SerializeField] private float fixedSpawnY = 0f;

    [Header("Target")]
    [Tooltip("Цель для врагов (герой). Находится автоматически.")]
    [SerializeField] private Transform heroTarget;

    [Header("Control")]
    [Tooltip("Начать спавн автоматически.")]
    [SerializeField] private bool autoStart = true;

    /// <summary>
    /// Waited at the start of every SpawnRoutine run, including restarts after StopSpawning.
    /// </summary>
    [Tooltip("Задержка перед началом.")]
    [SerializeField] private float startDelay = 2f;

    [Header("Events")]
    public UnityEvent<int> OnWaveStarted;
    public UnityEvent<int> OnWaveCompleted;
    /// <summary>
    /// Raised after the enemy is targeted, registered and counted.
    /// </summary>
    public UnityEvent<GameObject> OnEnemySpawned;
    /// <summary>
    /// Raised only by SpawnRoutine, when TotalWaves is positive and the last wave has been spawned
    /// and paused.
    /// </summary>
    public UnityEvent OnAllWavesCompleted;

    /// <summary>
    /// Stays 0 until the first wave; it is incremented before StartWave, so the first wave is 1.
    /// SelectEnemyPrefab compares it with minWave.
    /// </summary>
    private int currentWave = 0;
    /// <summary>
    /// Enemies this wave has yet to spawn, not enemies alive.
    /// </summary>
    private int enemiesRemainingInWave = 0;
    /// <summary>
    /// Incremented on every spawn path, decremented on death, reset by KillAllEnemies and
    /// recomputed by CleanupDeadEnemies.
    /// </summary>
    private int enemiesAliveCount = 0;
    /// <summary>
    /// StartCoroutine runs SpawnRoutine up to its first yield, so outside trigger mode this is set
    /// before StartSpawning returns, and a second call is ignored.
    /// </summary>
    private bool isSpawning = false;
    private Camera mainCamera;
    /// <summary>
    /// Destroyed entries compare equal to null in Unity, which is why loops over this list skip
    /// nulls.
    /// </summary>
    private List<GameObject> activeEnemies = new List<GameObject>();

    #endregion Fields

    #region Properties

    public int CurrentWave => currentWave;
    /// <summary>
    /// Reports 0 when endless waves are on, so every limit check treats them as unlimited.
    /// </summary>
    public int TotalWaves => endlessWaves ? 0 : totalWaves;
    public int EnemiesAlive => enemiesAliveCount;
    public bool IsSpawning => isSpawning;
    /// <summary>
    /// Stricter than SpawnRoutine's end check: it also needs no pending spawns and no live enemies.
    /// It is always false when TotalWaves is 0.
    /// </summary>
    public bool AllWavesCompleted => TotalWaves > 0 && currentWave >= TotalWaves && enemiesRemainingInWave == 0 && enemiesAliveCount == 0;

    #endregion Properties

    #region Classes

    [System.Serializable]
    public class EnemySpawnInfo
    {
        [Tooltip("Префаб врага.")]
        public GameObject prefab;
        /// <summary>
        /// The Range applies only in the inspector; AddEnemyType can store other values, and
        /// selection counts any weight below 1 as 1.
        /// </summary>
        [Tooltip("Вес спавна (чем больше, тем чаще появляется).")]
        [Range(1, 100)]
        public int spawnWeight = 10;
        /// <summary>
        /// An entry with minWave 3 first becomes eligible when currentWave reaches 3.
        /// </summary>
        [Tooltip("С какой волны начинает появляться.")]
        public int minWave = 1;
    }

    #endregion Classes

    #region Life_Cycle

    private void Awake()
    {
        // Cached once; it is reused by every camera-relative position calculation.
        mainCamera = Camera.main;
    }

    /// <summary>
    /// Runs in the editor when values change; entries without a prefab are left untouched.
    /// </summary>
    private void OnValidate()
    {
        if (enemyTypes == null) return;
        foreach (var enemy in enemyTypes)
        {
            if (enemy != null && enemy.prefab != null)
            {
                enemy.spawnWeight = Mathf.Clamp(enemy.spawnWeight, 1, 100);
                enemy.minWave = Mathf.Max(1, enemy.minWave);
            }
        }

        // These floors make every burst spawn at least one enemy and every position search try at
        // least once, and they keep distances non-negative.
        spawnPerTick = Mathf.Max(1, spawnPerTick);
        minSpawnSeparation = Mathf.Max(0f, minSpawnSeparation);
        spawnCheckRadius = Mathf.Max(0f, spawnCheckRadius);
        spawnPositionAttempts = Mathf.Max(1, spawnPositionAttempts);
        spawnOffsetX = Mathf.Max(0f, spawnOffsetX);
    }

    private void Start()
    {
        // Looked up before the mode check, so trigger mode also gets a target through
        // GetHeroTarget.
        if (heroTarget == null)
        {
            HeroController hero = FindFirstObjectByType<HeroController>();
            if (hero != null)
            {
                heroTarget = hero.transform;
            }
        }
        
        if (useTriggerBasedSpawn)
        {
            Debug.Log("[WaveManager] Режим триггеров активен. Спавн по волнам отключён.");
            return;
        }
        
        if (autoStart)
        {
            StartSpawning();
        }
    }

    #endregion Life_Cycle

    #region Methods

    public void StartSpawning()
    {
        // Prevents a second coroutine from running waves in parallel.
        if (isSpawning) return;
        StartCoroutine(SpawnRoutine());
    }

    public void StopSpawning()
    {
        // StopAllCoroutines ends every coroutine on this component. currentWave is kept, so a
        // later StartSpawning moves to the next wave and abandons what this one still owed.
        isSpawning = false;
        StopAllCoroutines();
    }

    private IEnumerator SpawnRoutine()
    {
        // Leaves isSpawning false, so StartSpawning stays callable but has no effect in trigger
        // mode.
        if (useTriggerBasedSpawn)
        {
            Debug.Log("[WaveManager] Используется режим триггеров. Корутина спавна отключена.");
            yield break;
        }

        isSpawning = true;
        
        yield return new WaitForSeconds(startDelay);

        while (isSpawning)
        {
            // Checked only after the last wave's pause. With 5 waves, the sixth pass ends the
            // routine whether or not enemies are still alive.
            if (TotalWaves > 0 && currentWave >= TotalWaves)
            {
                isSpawning = false;
                OnAllWavesCompleted?.Invoke();
                Debug.Log("[WaveManager] Все волны завершены! Победа близко!");
                yield break;
            }

            currentWave++;
            
            StartWave();
            
            // SkipWave zeroes enemiesRemainingInWave, so this loop exits at its next check, after
            // the current interval wait.
            while (enemiesRemainingInWave > 0 && isSpawning)
            {
                int spawnCount = Mathf.Clamp(spawnPerTick, 1, enemiesRemainingInWave);
                SpawnEnemiesBurst(spawnCount);
                // The full count is deducted even when a burst stops early.
                enemiesRemainingInWave -= spawnCount;
                
                float currentInterval = Mathf.Max(
                    spawnInterval - (currentWave - 1) * intervalDecreasePerWave,
                    minSpawnInterval
                );
                yield return new WaitForSeconds(currentInterval);
            }
            
            // Raised once spawning is done, while the wave's enemies may still be alive.
            OnWaveCompleted?.Invoke(currentWave);
            Debug.Log($"[WaveManager] Волна {currentWave} завершена (враги заспавнены)!");
            
            yield return new WaitForSeconds(wavePause);
        }
    }

    private void StartWave()
    {
        // A negative increase can make this zero or less; the burst loop then never runs, and the
        // wave completes at once.
        enemiesRemainingInWave = enemiesPerWave + (currentWave - 1) * enemiesIncreasePerWave;
        OnWaveStarted?.Invoke(currentWave);
        Debug.Log($"[WaveManager] Волна {currentWave} началась! Врагов: {enemiesRemainingInWave}");
    }

    private void SpawnEnemy()
    {
        // Spawns a single enemy at a camera-relative position without the collision or off-screen
        // setup done by SpawnEnemyAt.
        GameObject enemyPrefab = SelectEnemyPrefab();
        
        if (enemyPrefab == null)
        {
            Debug.LogWarning("[WaveManager] Нет доступных префабов врагов!");
            return;
        }

        Vector3 spawnPos = GetSpawnPosition();
        GameObject enemy = Instantiate(enemyPrefab, spawnPos, Quaternion.identity);
        
        EnemyRunner runner = enemy.GetComponent<EnemyRunner>();
        if (runner != null && heroTarget != null)
        {
            runner.SetTarget(heroTarget);
        }
        
        EnemyArcher archer = enemy.GetComponent<EnemyArcher>();
        if (archer != null && heroTarget != null)
        {
            archer.SetTarget(heroTarget);
        }
        
        EnemyHealth health = enemy.GetComponent<EnemyHealth>();
        if (health != null)
        {
            // The lambda captures this instance, so the matching entry is removed from
            // activeEnemies when it dies.
            health.OnDeath.AddListener(() => OnEnemyDied(enemy));
        }

        activeEnemies.Add(enemy);
        enemiesAliveCount++;
        OnEnemySpawned?.Invoke(enemy);
        
        Debug.Log($"[WaveManager] Заспавнен враг: {enemyPrefab.name} в позиции {spawnPos}");
    }

    /// <summary>
    /// Спавн пачки врагов за один тик (в разных точках).
    /// </summary>
    private void SpawnEnemiesBurst(int count)
    {
        if (count <= 0) return;

        // Computed once per burst from the camera's right edge at mid-height, so every enemy in
        // the tick shares this base X.
        float spawnX = mainCamera.ViewportToWorldPoint(new Vector3(1f, 0.5f, 0f)).x + spawnOffsetX;
        List<Vector3> reservedPositions = new List<Vector3>(count);
        HashSet<GameObject> usedPrefabs = new HashSet<GameObject>();

        for (int i = 0; i < count; i++)
        {
            // With two eligible prefabs and a burst of 3, the third pick finds both excluded and
            // falls back to the full pool.
            GameObject enemyPrefab = SelectEnemyPrefab(avoidDuplicatesInTick ? usedPrefabs : null);
            if (enemyPrefab == null)
            {
                Debug.LogWarning("[WaveManager] Нет доступных префабов врагов!");
                // The remaining enemies of this burst are not spawned; this happens only when the
                // pool is empty or its first prefab is null.
                return;
            }

            usedPrefabs.Add(enemyPrefab);

            // Для fixed Y добавляем небольшой разнос по X между соседними врагами.
            float preferredX = useFixedY
                ? spawnX + (i * Mathf.Max(0.01f, minSpawnSeparation))
                : spawnX;

            Vector3 spawnPos = FindFreeSpawnPosition(preferredX, reservedPositions);
            // Reserving each position makes later picks in the same tick keep their distance
            // without relying on the physics query.
            reservedPositions.Add(spawnPos);

            SpawnEnemyAt(enemyPrefab, spawnPos);
        }
    }

    private void SpawnEnemyAt(GameObject prefab, Vector3 spawnPos)
    {
        GameObject enemy = Instantiate(prefab, spawnPos, Quaternion.identity);

        if (ignoreCollisionsBetweenEnemies)
        {
            // Runs before the enemy joins activeEnemies, so its own colliders are never paired
            // with each other.
            IgnoreCollisionsWithExistingEnemies(enemy);
        }

        EnemyRunner runner = enemy.GetComponent<EnemyRunner>();
        if (runner != null && heroTarget != null)
        {
            runner.SetTarget(heroTarget);
        }

        EnemyArcher archer = enemy.GetComponent<EnemyArcher>();
        if (archer != null && heroTarget != null)
        {
            archer.SetTarget(heroTarget);
        }

        EnemyHealth health = enemy.GetComponent<EnemyHealth>();
        if (health != null)
        {
            health.OnDeath.AddListener(() => OnEnemyDied(enemy));
        }

        if (addOffScreenCheck)
        {
            // Applied after targeting, so the off-screen component is configured on the final
            // instance.
            EnsureSingleOffScreenCheckOnRoot(enemy);
        }

        activeEnemies.Add(enemy);
        enemiesAliveCount++;
        OnEnemySpawned?.Invoke(enemy);

        Debug.Log($"[WaveManager] Заспавнен враг: {prefab.name} в позиции {spawnPos}");
    }

    private void EnsureSingleOffScreenCheckOnRoot(GameObject enemy)
    {
        if (enemy == null) return;

        // Если у префаба есть EnemyOffScreenCheck на детях — удаляем, чтобы не было дублей и расхождения настроек.
        var childChecks = enemy.GetComponentsInChildren<EnemyOffScreenCheck>(includeInactive: true);
        // Only components on child objects are destroyed; one on the root is kept and reconfigured
        // below. Unity completes Destroy at the end of the frame.
        foreach (var check in childChecks)
        {
            if (check == null) continue;
            if (check.gameObject != enemy)
            {
                Destroy(check);
            }
        }

        // Гарантируем наличие компонента на корне и применяем конфиг из WaveManager.
        var offScreen = enemy.GetComponent<EnemyOffScreenCheck>();
        // Prefabs without a root check get one, so every enemy spawned with addOffScreenCheck
        // carries exactly one configured check at the root.
        if (offScreen == null)
        {
            offScreen = enemy.AddComponent<EnemyOffScreenCheck>();
        }

        offScreen.SetDamage(offScreenDamage);
    }

    private void IgnoreCollisionsWithExistingEnemies(GameObject newEnemy)
    {
        if (newEnemy == null) return;

        // Includes inactive children, so colliders enabled later are already excluded from
        // enemy-enemy contacts.
        var newColliders = newEnemy.GetComponentsInChildren<Collider2D>(includeInactive: true);
        if (newColliders == null || newColliders.Length == 0) return;

        for (int i = 0; i < activeEnemies.Count; i++)
        {
            var existingEnemy = activeEnemies[i];
            // Destroyed enemies still in the list are skipped here.
            if (existingEnemy == null) continue;

            var existingColliders = existingEnemy.GetComponentsInChildren<Collider2D>(includeInactive: true);
            if (existingColliders == null || existingColliders.Length == 0) continue;

            for (int a = 0; a < newColliders.Length; a++)
            {
                if (newColliders[a] == null) continue;

                for (int b = 0; b < existingColliders.Length; b++)
                {
                    if (existingColliders[b] == null) continue;
                    // Every collider of the new enemy is paired with every collider of each
                    // existing enemy; the cost grows with the number of enemies alive.
                    Physics2D.IgnoreCollision(newColliders[a], existingColliders[b], true);
                }
            }
        }
    }

    private GameObject SelectEnemyPrefab(HashSet<GameObject> excludePrefabs = null)
    {
        List<EnemySpawnInfo> available = new List<EnemySpawnInfo>();
        int totalWeight = 0;
        
        foreach (var enemy in enemyTypes)
        {
            // Only entries with a prefab whose minWave has been reached compete.
            if (enemy.prefab != null && currentWave >= enemy.minWave)
            {
                if (excludePrefabs != null && excludePrefabs.Contains(enemy.prefab))
                {
                    continue;
                }

                // Weights below 1 count as 1, so every eligible entry can be chosen.
                int effectiveWeight = Mathf.Max(1, enemy.spawnWeight);
                available.Add(enemy);
                totalWeight += effectiveWeight;
            }
        }

        if (available.Count == 0 || totalWeight == 0)
        {
            // Если все фильтры вырезали всех, пробуем без исключений.
            if (excludePrefabs != null)
            {
                // Retries with no exclusions, so duplicates are allowed rather than returning
                // nothing.
                return SelectEnemyPrefab();
            }

            // Returns the first entry's prefab without checking its minWave; it is null when the
            // list is empty or that prefab is missing.
            return enemyTypes.Count > 0 ? enemyTypes[0].prefab : null;
        }

        // The integer overload excludes the maximum. With weights 10 and 30, values 0–9 pick the
        // first and 10–39 the second.
        int randomValue = Random.Range(0, totalWeight);
        int currentWeight = 0;
        
        foreach (var enemy in available)
        {
            currentWeight += Mathf.Max(1, enemy.spawnWeight);
            if (randomValue < currentWeight)
            {
                return enemy.prefab;
            }
        }

        return available[0].prefab;
    }

    private Vector3 GetSpawnPosition()
    {
        // Reads the right edge at mid-height of the viewport, matching the burst path's X.
        float rightEdge = mainCamera.ViewportToWorldPoint(new Vector3(1f, 0.5f, 0f)).x;
        float spawnX = rightEdge + spawnOffsetX;
        float spawnY = GetSpawnY();
        
        return new Vector3(spawnX, spawnY, 0f);
    }

    private Vector3 FindFreeSpawnPosition(float spawnX, List<Vector3> reservedPositions)
    {
        int attempts = Mathf.Max(1, spawnPositionAttempts);

        for (int attempt = 0; attempt < attempts; attempt++)
        {
            // Only Y varies between attempts. In fixed-Y mode every attempt yields the same
            // candidate, so spacing there comes from preferredX.
            float spawnY = GetSpawnY();
            Vector3 candidate = new Vector3(spawnX, spawnY, 0f);

            bool occupiedByReserved = false;
            if (reservedPositions != null)
            {
                for (int i = 0; i < reservedPositions.Count; i++)
                {
                    // Uses Vector2 distance, so Z is ignored.
                    float dist = Vector2.Distance(reservedPositions[i], candidate);
                    if (dist < minSpawnSeparation)
                    {
                        occupiedByReserved = true;
                        break;
                    }
                }
            }

            if (occupiedByReserved)
            {
                continue;
            }

            if (enemyCollisionLayer != 0)
            {
                Collider2D overlap = Physics2D.OverlapCircle(candidate, spawnCheckRadius, enemyCollisionLayer);
                if (overlap != null)
                {
                    continue;
                }
            }

            return candidate;
        }

        // Запасной вариант: слегка сместим Y в пределах допустимого, чтобы не было полного наслоения.
        float fallbackY = GetSpawnY();
        // The fallback stacks one separation above the last reserved position, for example 2 + 1 =
        // 3. It can fall outside the minSpawnY–maxSpawnY band.
        if (reservedPositions != null && reservedPositions.Count > 0)
        {
            fallbackY = reservedPositions[reservedPositions.Count - 1].y + minSpawnSeparation;
        }

        return new Vector3(spawnX, fallbackY, 0f);
    }

    private float GetSpawnY()
    {
        if (useFixedY)
        {
            return fixedSpawnY;
        }

        // World-space edges of the current view, taken at the horizontal middle.
        Vector3 bottom = mainCamera.ViewportToWorldPoint(new Vector3(0.5f, 0f, 0f));
        Vector3 top = mainCamera.ViewportToWorldPoint(new Vector3(0.5f, 1f, 0f));
        
        float minY = bottom.y + minSpawnY;
        // With a view from -5 to 5, minSpawnY 1 and maxSpawnY 3, the result lies in -4 to -2. A
        // maxSpawnY larger than the view height is cut at the top edge.
        float maxY = Mathf.Min(top.y, bottom.y + maxSpawnY);
        
        return Random.Range(minY, maxY);
    }

    private void OnEnemyDied(GameObject enemy)
    {
        // The clamp keeps the count at zero if a death arrives after KillAllEnemies has already
        // reset it.
        enemiesAliveCount = Mathf.Max(0, enemiesAliveCount - 1);
        activeEnemies.Remove(enemy);
    }

    private void CleanupDeadEnemies()
    {
        // Drops destroyed enemies, including any that never raised OnDeath, and makes the count
        // match the list again.
        activeEnemies.RemoveAll(e => e == null);
        enemiesAliveCount = activeEnemies.Count;
    }

    /// <summary>
    /// Убить всех врагов (для пропуска волны).
    /// </summary>
    public void KillAllEnemies()
    {
        // Iterates a copy so the loop stays valid if OnEnemyDied removes entries while it runs.
        foreach (var enemy in activeEnemies.ToArray())
        {
            if (enemy != null)
            {
                EnemyHealth health = enemy.GetComponent<EnemyHealth>();
                if (health != null)
                {
                    health.InstantKill();
                }
                else
                {
                    // Enemies without EnemyHealth are destroyed directly and get no death
                    // handling.
                    Destroy(enemy);
                }
            }
        }
        
        // Cleared outright, so enemies whose death is delayed no longer count as alive.
        activeEnemies.Clear();
        enemiesAliveCount = 0;
    }

    /// <summary>
    /// Пропустить текущую волну (убить всех врагов и перейти к следующей).
    /// </summary>
    public void SkipWave()
    {
        // Zeroing the owed count first makes SpawnRoutine finish this wave after its current wait
        // instead of spawning more.
        enemiesRemainingInWave = 0;
        KillAllEnemies();
    }

    /// <summary>
    /// Добавить новый тип врага в список возможных.
    /// </summary>
    public void AddEnemyType(GameObject prefab, int weight = 10, int minWave = 1)
    {
        // Values are stored as given; OnValidate's clamping does not run here, and selection
        // floors the weight at 1.
        enemyTypes.Add(new EnemySpawnInfo
        {
            prefab = prefab,
            spawnWeight = weight,
            minWave = minWave
        });
    }

    /// <summary>
    /// Заспавнить врага по указанной позиции (для триггерного спавна).
    /// </summary>
    public GameObject SpawnEnemyFromTrigger(GameObject prefab, Vector3 position)
    {
        // Spawning is refused only when a GameManager exists and reports not playing; without one,
        // spawning proceeds.
        if (GameManager.Instance != null && !GameManager.Instance.IsPlaying)
        {
            return null;
        }

        if (prefab == null)
        {
            Debug.LogWarning("[WaveManager] SpawnEnemyFromTrigger: префаб не указан!");
            return null;
        }

        // The position is used as given, with no free-position search.
        GameObject enemy = Instantiate(prefab, position, Quaternion.identity);

        if (ignoreCollisionsBetweenEnemies)
        {
            IgnoreCollisionsWithExistingEnemies(enemy);
        }

        EnemyRunner runner = enemy.GetComponent<EnemyRunner>();
        if (runner != null && heroTarget != null)
        {
            runner.SetTarget(heroTarget);
        }

        EnemyArcher archer = enemy.GetComponent<EnemyArcher>();
        if (archer != null && heroTarget != null)
        {
            archer.SetTarget(heroTarget);
        }

        EnemyHealth health = enemy.GetComponent<EnemyHealth>();
        if (health != null)
        {
            health.OnDeath.AddListener(() => OnEnemyDied(enemy));
        }

        if (addOffScreenCheck)
        {
            EnsureSingleOffScreenCheckOnRoot(enemy);
        }

        activeEnemies.Add(enemy);
        enemiesAliveCount++;
        OnEnemySpawned?.Invoke(enemy);

        Debug.Log($"[WaveManager] Враг от триггера: {prefab.name} в {position}");
        // Returns the set-up instance so the caller can adjust it further.
        return enemy;
    }

    /// <summary>
    /// Получить target героя (для триггеров).
    /// </summary>
    public Transform GetHeroTarget()
    {
        // Null when no hero was assigned and none was found in Start.
        return heroTarget;
    }

    /// <summary>
    /// Проверить включён ли режим триггерного спавна.
    /// </summary>
    public bool IsTriggerModeEnabled => useTriggerBasedSpawn;

    #endregion Methods
}
