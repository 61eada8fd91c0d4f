/*
 * Exercises the wave manager and spawn triggers by building scenes from helper objects, advancing
 * simulated time with Run and Engine.Step, and recording spawns, wave numbers and completions
 * through the components' event listeners. Private tuning fields are set by name with SetField and
 * GetField before any time passes, so each test fixes its own counts, intervals and pauses.
 * Grouping recorded spawns by Time.time treats enemies from the same tick as one burst, and that
 * is how burst sizes and gaps are measured. Trigger tests move a hero into a tall box collider to
 * fire spawning.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class WaveTests : EngineTest
{
    // Wave mode, no pause before the first wave; enemies of the given prefabs spawn past the right edge.
    static WaveManager WaveMode(params GameObject[] types)
    {
        // The camera is made first because the spawn x asserted later, 8.89 + 2, is measured from
        // its right edge.
        MakeCamera();
        // Turning trigger-based spawning off puts the manager in wave mode, and a startDelay
        // chained on afterwards overrides this zero.
        var waves = new GameObject("WaveManager").AddComponent<WaveManager>()
            .SetField("useTriggerBasedSpawn", false).SetField("startDelay", 0f);
        foreach (GameObject type in types) waves.AddEnemyType(type);
        return waves;
    }

    static GameObject Slime(string name = "Slime") => MakeEnemyPrefab<EnemyHealth>(name);

    static SpawnTrigger MakeTrigger(float x, GameObject prefab, int count, float delay = 0f)
    {
        var go = new GameObject("SpawnTrigger");
        go.transform.position = new Vector3(x, 0f, 0f);
        // The collider is 1 wide and 20 tall, so a hero near ground height crosses it while
        // passing x.
        go.AddComponent<BoxCollider2D>().size = new Vector2(1f, 20f);
        var trigger = go.AddComponent<SpawnTrigger>().SetField("fixedSpawnY", -2f);
        // The spawn list is private, so it is fetched by reflection and one entry is appended:
        // count enemies, delay seconds apart.
        trigger.GetField<List<SpawnTrigger.EnemySpawnData>>("enemiesToSpawn")
            .Add(new SpawnTrigger.EnemySpawnData { prefab = prefab, count = count, spawnDelay = delay });
        return trigger;
    }

    [Fact]
    public void WavesSpawnInTrimmedBurstsAtShrinkingIntervalsThenComplete()
    {
        // Bursts of three per tick split waves of 4, 5 and 6 into 3+1, 3+2 and 3+3. The interval
        // drops by 0.2 per wave: 1, then 0.8, then 0.6, which is held at the 0.7 floor.
        var waves = WaveMode(Slime()).SetField("startDelay", 0.5f).SetField("totalWaves", 3)
            .SetField("enemiesPerWave", 4).SetField("enemiesIncreasePerWave", 1).SetField("spawnInterval", 1f)
            .SetField("intervalDecreasePerWave", 0.2f).SetField("minSpawnInterval", 0.7f).SetField("wavePause", 1f);
        var spawned = new List<(float time, GameObject enemy)>();
        var started = new List<int>();
        var completed = new List<int>();
        int allDone = 0;
        waves.OnEnemySpawned.AddListener(e => spawned.Add((Time.time, e)));
        waves.OnWaveStarted.AddListener(started.Add);
        waves.OnWaveCompleted.AddListener(completed.Add);
        waves.OnAllWavesCompleted.AddListener(() => allDone++);

        Run(0.45f);
        Assert.True(waves.IsSpawning);
        Assert.Empty(spawned);
        Run(9f);
        // Enemies from one tick share Time.time, so grouping by it yields the bursts in order.
        var bursts = spawned.GroupBy(s => s.time).ToList();
        Assert.Equal(new[] { 3, 1, 3, 2, 3, 3 }, bursts.Select(b => b.Count()));
        Assert.InRange(bursts[0].Key, 0.5f, 0.55f);
        // intervals 1, 0.8 and 0.7 (the floor), plus the 1 s pause after each wave
        float[] gaps = { 1f, 2f, 0.8f, 1.8f, 0.7f };
        // A gap between waves is the ending wave's interval plus the pause: 1 + 1 and 0.8 + 1. The
        // tolerance is wider above than below so that a slightly late spawn still passes.
        for (int i = 0; i < gaps.Length; i++)
            Assert.InRange(bursts[i + 1].Key - bursts[i].Key, gaps[i] - 0.01f, gaps[i] + 0.05f);
        Assert.Equal(8.89f + 2f, spawned[0].enemy.transform.position.x, 2);
        Assert.Equal(new[] { 1, 2, 3 }, started);
        Assert.Equal(new[] { 1, 2, 3 }, completed);
        Assert.Equal(1, allDone);
        Assert.False(waves.IsSpawning);

        // All 15 are still alive after spawning ends, and AllWavesCompleted stays false until the
        // last of them dies.
        Assert.Equal(15, waves.EnemiesAlive);
        foreach (var (_, enemy) in spawned.Skip(1)) enemy.GetComponent<EnemyHealth>().InstantKill();
        Assert.Equal(1, waves.EnemiesAlive);
        Assert.False(waves.AllWavesCompleted);
        spawned[0].enemy.GetComponent<EnemyHealth>().InstantKill();
        Assert.True(waves.AllWavesCompleted);
    }

    [Fact]
    public void AllWavesCompletedWaitsForTheLastWaveToFinishSpawning()
    {
        // One wave of 4 comes in bursts of 2. Within 0.5 s only the first burst has arrived, so
        // killing every spawned enemy brings the alive count to zero while 2 are still owed.
        var waves = WaveMode(Slime()).SetField("totalWaves", 1).SetField("enemiesPerWave", 4).SetField("spawnPerTick", 2);
        var spawned = new List<GameObject>();
        waves.OnEnemySpawned.AddListener(spawned.Add);
        Run(0.5f);
        foreach (GameObject enemy in spawned) enemy.GetComponent<EnemyHealth>().InstantKill();
        Assert.Equal(0, waves.EnemiesAlive);
        Assert.False(waves.AllWavesCompleted);
    }

    [Fact]
    public void TypesArePickedByWeightOnceTheirWaveHasCome()
    {
        // Each wave of 100 comes in a single tick, and with duplicate avoidance off only the
        // weights decide the type.
        var waves = WaveMode().SetField("totalWaves", 2).SetField("enemiesPerWave", 100)
            .SetField("enemiesIncreasePerWave", 0).SetField("spawnPerTick", 100)
            .SetField("avoidDuplicatesInTick", false).SetField("wavePause", 0.1f);
        // The numbers after the prefab are a weight and the first wave the type may appear in.
        // Light (weight 1) is alone in wave 1, and Heavy (weight 3) joins from wave 2.
        waves.AddEnemyType(Slime("Light"), 1, 1);
        waves.AddEnemyType(Slime("Heavy"), 3, 2);
        var picks = new List<(int wave, string name)>();
        waves.OnEnemySpawned.AddListener(e => { picks.Add((waves.CurrentWave, e.name)); Object.Destroy(e); });
        Run(5f);
        Assert.Equal(200, picks.Count);
        Assert.Equal(100, picks.Count(p => p == (1, "Light(Clone)")));
        // The band from 65 to 85 leaves room for random spread around the expected 75.
        Assert.InRange(picks.Skip(100).Count(p => p == (2, "Heavy(Clone)")), 65, 85); // 3 in 4
    }

    [Fact]
    public void ABurstMixesTypesAndKeepsItsEnemiesApart()
    {
        // Twenty enemies in pairs every 0.1 s give ten bursts within 1.5 s, and maxSpawnY 9 widens
        // the vertical room for placing each pair apart.
        var waves = WaveMode(Slime("A"), Slime("B")).SetField("spawnPerTick", 2).SetField("enemiesPerWave", 20)
            .SetField("spawnInterval", 0.1f).SetField("minSpawnInterval", 0.1f).SetField("maxSpawnY", 9f);
        var spawned = new List<(float time, GameObject enemy)>();
        waves.OnEnemySpawned.AddListener(e => spawned.Add((Time.time, e)));
        Run(1.5f);
        var bursts = spawned.GroupBy(s => s.time).Select(b => b.Select(s => s.enemy).ToArray()).ToList();
        Assert.Equal(10, bursts.Count);
        foreach (GameObject[] burst in bursts)
        {
            Assert.NotEqual(burst[0].name, burst[1].name);
            Assert.True(Vector2.Distance(burst[0].transform.position, burst[1].transform.position) >= 1f);
        }
    }

    [Theory]
    [InlineData(true, 90)]
    [InlineData(false, 100)]
    public void RunnerGetsThroughOtherEnemiesOnlyWhenTheirCollisionsAreIgnored(bool ignore, int heroHealth)
    {
        MakeGround();
        var hero = MakeStillHero(-12f); // out of the archer's range
        // With no camera, both enemies are placed at fixed points, so the archer at -2 stands
        // between the runner at 0 and the hero.
        var waves = new GameObject("WaveManager").AddComponent<WaveManager>()
            .SetField("ignoreCollisionsBetweenEnemies", ignore);
        Engine.Step();
        waves.SpawnEnemyFromTrigger(MakeEnemyPrefab<EnemyArcher>("Archer"), new Vector3(-2f, -2f, 0f));
        waves.SpawnEnemyFromTrigger(MakeEnemyPrefab<EnemyRunner>("Runner"), new Vector3(0f, -2f, 0f));
        Run(4f);
        // With collisions ignored, the runner gets past the archer and takes 10 health from the
        // hero. Otherwise it is held back and health stays at 100.
        Assert.Equal(heroHealth, hero.CurrentHealth);
    }

    [Fact]
    public void SkipWaveKillsTheWaveAndEndsItsSpawning()
    {
        // With startDelay 0 the first enemy appears at once and the next is a full second away, so
        // after 0.5 s exactly one is alive.
        var waves = WaveMode(Slime()).SetField("enemiesPerWave", 10).SetField("spawnPerTick", 1)
            .SetField("spawnInterval", 1f).SetField("wavePause", 1f);
        var completed = new List<int>();
        waves.OnWaveCompleted.AddListener(completed.Add);
        Run(0.5f);
        var first = Object.FindFirstObjectByType<EnemyHealth>();
        Assert.Equal(1, waves.EnemiesAlive);
        // SkipWave kills the living enemy and ends wave 1's spawning, so no second enemy of wave 1
        // follows.
        waves.SkipWave();
        Assert.Equal(0, waves.EnemiesAlive);
        Assert.True(first.IsDead);
        Run(2f); // the rest of the interval, the pause, then wave 2 begins
        Assert.Equal(new[] { 1 }, completed);
        Assert.Equal(2, waves.CurrentWave);
        Assert.Equal(1, waves.EnemiesAlive);
    }

    [Fact]
    public void EndlessWavesNeverCompleteAndStopSpawningHaltsThem()
    {
        // With endlessWaves set, totalWaves 1 no longer ends the run: one-enemy waves with 0.1 s
        // intervals and pauses get past wave 3 within 2 s.
        var waves = WaveMode(Slime()).SetField("totalWaves", 1).SetField("endlessWaves", true).SetField("enemiesPerWave", 1)
            .SetField("spawnInterval", 0.1f).SetField("minSpawnInterval", 0.1f).SetField("wavePause", 0.1f);
        int allDone = 0;
        waves.OnAllWavesCompleted.AddListener(() => allDone++);
        Run(2f);
        Assert.True(waves.CurrentWave > 3);
        Assert.Equal(0, waves.TotalWaves);
        Assert.True(waves.IsSpawning);
        Assert.Equal(0, allDone);

        // After StopSpawning, a further second changes neither the wave nor the alive count, and
        // StartSpawning then begins the next wave within 0.1 s.
        waves.StopSpawning();
        Assert.False(waves.IsSpawning);
        int wave = waves.CurrentWave, alive = waves.EnemiesAlive;
        Run(1f);
        Assert.Equal(wave, waves.CurrentWave);
        Assert.Equal(alive, waves.EnemiesAlive);
        waves.StartSpawning();
        Run(0.1f);
        Assert.Equal(wave + 1, waves.CurrentWave);
    }

    [Fact]
    public void HeroWalkingIntoATriggerSpawnsItsEnemiesPastTheRightEdge()
    {
        MakeCamera();
        MakeGround();
        MakeHero();
        var prefab = MakeEnemyPrefab<EnemyRunner>("Runner");
        var sprite = new GameObject("Sprite", typeof(EnemyOffScreenCheck)); // a stray copy, as some prefabs hold
        sprite.transform.SetParent(prefab.transform);
        // The hero reaches the trigger at x = 3 after 0.5 s but before 1.5 s, and the two runners
        // spawn 0.3 s apart.
        var trigger = MakeTrigger(3f, prefab, 2, 0.3f);
        var spawned = new List<(Vector3 at, GameObject enemy)>();
        trigger.OnEnemySpawned.AddListener(e => spawned.Add((e.transform.position, e)));
        Run(0.5f);
        Assert.False(trigger.HasTriggered);
        Run(1f);
        Assert.True(trigger.HasTriggered);
        Assert.Equal(2, spawned.Count);
        Assert.Equal(8.89f + 2f, spawned[0].at.x, 2); // right edge, offset 2, then 1.5 apart
        Assert.Equal(8.89f + 3.5f, spawned[1].at.x, 2);
        Assert.Equal(-2f, spawned[1].at.y);
        // Each spawned runner holds exactly one EnemyOffScreenCheck, on its root, so the copy on
        // the stray child does not remain in the clone.
        foreach (var (_, enemy) in spawned)
        {
            var checks = enemy.GetComponentsInChildren<EnemyOffScreenCheck>(true);
            Assert.Single(checks);
            Assert.Same(enemy, checks[0].gameObject);
            Assert.True(enemy.GetComponent<Rigidbody2D>().linearVelocity.x < -1f); // coming for the hero
        }
    }

    [Fact]
    public void WithAWaveManagerTriggerSpawnsAreCountedAndNoneComeAfterTheGameEnds()
    {
        MakeCamera();
        var hero = MakeStillHero(0f);
        new GameObject("GameManager", typeof(GameManager));
        new GameObject("FinishLine", typeof(FinishLine)).transform.position = new Vector3(4f, 0f, 0f);
        var waves = new GameObject("WaveManager").AddComponent<WaveManager>();
        var slime = Slime();
        MakeTrigger(0f, slime, 2); // the hero stands in it
        var late = MakeTrigger(6f, slime, 1);
        // The default manager spawns only from triggers. Trigger enemies count toward
        // EnemiesAlive, while CurrentWave stays 0 and IsSpawning stays false.
        waves.StartSpawning(); // trigger mode: no waves
        Run(0.5f);
        Assert.Equal(2, waves.EnemiesAlive);
        Assert.Equal(0, waves.CurrentWave);
        Assert.False(waves.IsSpawning);

        hero.transform.position = new Vector3(4.5f, -2f, 0f); // past the finish
        Engine.Step();
        // A single step after the hero crosses the finish stops play. From then on direct spawns
        // return null and the trigger at x = 6 never fires.
        Assert.False(GameManager.Instance.IsPlaying);
        Assert.Null(waves.SpawnEnemyFromTrigger(slime, Vector3.zero));
        hero.transform.position = new Vector3(6f, -2f, 0f);
        Run(0.5f);
        Assert.False(late.HasTriggered);
        Assert.Equal(2, waves.EnemiesAlive);
    }

    [Fact]
    public void TriggerFiresOnceUntilResetOrForcedAndStopIsFinal()
    {
        MakeCamera();
        var hero = MakeStillHero(-5f);
        var trigger = MakeTrigger(0f, Slime(), 2, 0.5f);
        int spawned = 0;
        trigger.OnEnemySpawned.AddListener(_ => spawned++);
        // Each visit keeps the hero in the trigger for 0.1 s and then outside for 0.6 s, which is
        // long enough for both enemies 0.5 s apart.
        void Visit()
        {
            hero.transform.position = new Vector3(0f, -2f, 0f);
            Run(0.1f);
            hero.transform.position = new Vector3(-5f, -2f, 0f);
            Run(0.6f);
        }
        Visit();
        Visit();
        Assert.Equal(2, spawned);
        trigger.ResetTrigger();
        Visit();
        Assert.Equal(4, spawned);

        trigger.ForceActivate();
        Engine.Step();
        Assert.Equal(5, spawned);
        trigger.StopSpawning(); // also ends the spawning under way
        Run(1f);
        // Once the trigger is stopped, neither ResetTrigger with a visit nor ForceActivate spawns
        // again, so the count stays at 5.
        trigger.ResetTrigger();
        Visit();
        trigger.ForceActivate();
        Run(1f);
        Assert.Equal(5, spawned);
    }
}
