using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SwordHitTests : EngineTest
{
    const float Step = 0.02f; // one frame = exactly one fixed step
    const float BladeY = -1.4f; // a 2-long blade just over the ground, level with a standing enemy

    public SwordHitTests()
    {
        MakeCamera();
        MakeGround();
    }

    static Rigidbody2D Body(Component c) => c.GetComponent<Rigidbody2D>();

    static GameObject[] Clones(string name) =>
        Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name + "(Clone)").ToArray();

    /// <summary>The mouse-driven sword, rotation frozen so its box stays upright.</summary>
    static SwordController MakeUprightSword(float x, float y)
    {
        var sword = MakeSword(x, y);
        Body(sword).constraints = RigidbodyConstraints2D.FreezeRotation;
        return sword;
    }

    static void MakeParticles() =>
        new GameObject("Particles").AddComponent<ParticleManager>()
            .SetField("bloodPrefab", MakePrefab("Blood")).SetField("sparksPrefab", MakePrefab("Sparks"));

    /// <summary>A runner standing at (x, -2) that does not run (spawner Setup with speed 0).</summary>
    static EnemyHealth MakeEnemy(float x, float health = 30f, float mass = 1f)
    {
        var prefab = MakeEnemyPrefab<EnemyRunner>("Runner");
        prefab.GetComponent<EnemyHealth>().SetField("maxHealth", health);
        Body(prefab.transform).mass = mass;
        var enemy = Object.Instantiate(prefab, new Vector3(x, -2f, 0f), Quaternion.identity);
        enemy.GetComponent<EnemyRunner>().Setup(0f, 10);
        return enemy.GetComponent<EnemyHealth>();
    }

    /// <summary>Each point: the mouse goes there and one step runs; the sword's measured speed is the previous move.</summary>
    static void Move(params Vector2[] points)
    {
        foreach (Vector2 p in points)
        {
            Aim(p.x, p.y);
            Engine.Step(Step);
        }
    }

    /// <summary>The blade reaches the left side of an enemy at x = 0 at the given speed (and then rests).</summary>
    static void HitEnemy(float speed) =>
        Move(new Vector2(-0.605f - speed * Step, BladeY), new Vector2(-0.605f, BladeY), new Vector2(-0.595f, BladeY));

    static SwordDamage MakeDamageSword()
    {
        return MakeUprightSword(-3f, BladeY).gameObject.AddComponent<SwordDamage>();
    }

    // --- SwordDamage ---

    [Fact]
    public void FastSwingKillsEnemyOnceScoresAndBleeds()
    {
        var audio = CountingAudio();
        var score = new GameObject("Score").AddComponent<ScoreManager>();
        MakeParticles();
        var enemy = MakeEnemy(0f);
        var sword = MakeDamageSword();
        int kills = 0;
        float dealt = 0f;
        sword.OnEnemyKilled.AddListener(() => kills++);
        sword.OnEnemyHit.AddListener(d => dealt += d);
        Engine.Step(Step);

        HitEnemy(50f);
        Assert.True(enemy.IsDead);
        Assert.Equal(100f, dealt); // 20 + (50 - 5) * 2, clamped to 100
        Assert.Equal(1, kills);
        Assert.Equal(9, score.Score); // strong hit 3 + kill 6
        Assert.Equal(1, audio[3].oneShotCount); // slice, not hit
        Assert.Equal(0, audio[1].oneShotCount);
        Assert.Equal(Vector3.one, Assert.Single(Clones("Blood")).transform.localScale);

        Move(new Vector2(-0.3f, BladeY), new Vector2(-0.1f, BladeY), new Vector2(-0.3f, BladeY));
        Assert.Equal(1, kills);
        Assert.Equal(9, score.Score);
        Run(0.1f);
        Assert.True(enemy == null);

        var other = MakeEnemy(3f);
        other.InstantKill(); // e.g. a runner that blew up on the hero: its body stays 0.1 s
        Move(new Vector2(1.5f, BladeY), new Vector2(2.4f, BladeY), new Vector2(3f, BladeY));
        Assert.Equal(100f, dealt);
        Assert.Equal(9, score.Score);
    }

    [Theory]
    [InlineData(4f, 100f, 0f, 0)] // too slow: nothing at all
    [InlineData(9f, 100f, 28f, 1)] // weak hit
    [InlineData(20f, 100f, 50f, 3)] // strong hit (>= 18)
    public void DamageScoreSoundAndBloodFollowSwordSpeed(float speed, float health, float damage, int points)
    {
        var audio = CountingAudio();
        var score = new GameObject("Score").AddComponent<ScoreManager>();
        MakeParticles();
        var enemy = MakeEnemy(0f, health);
        int hits = 0;
        MakeDamageSword().OnEnemyHit.AddListener(d => hits++);
        Engine.Step(Step);

        HitEnemy(speed);
        Engine.Step(Step);
        bool killed = damage >= health;
        Assert.Equal(damage > 0 ? 1 : 0, hits);
        Assert.Equal(Mathf.Max(0f, health - damage), enemy.GetField<float>("currentHealth"), 0.01);
        Assert.Equal(points, score.Score);
        Assert.Equal(damage > 0 && !killed ? 1 : 0, audio[1].oneShotCount);
        Assert.Equal(killed ? 1 : 0, audio[3].oneShotCount);
        Assert.Equal(damage > 0 ? 1 : 0, Clones("Blood").Length);
        if (damage > 0)
            Assert.Equal(Mathf.Clamp01(damage / 50f), Clones("Blood")[0].transform.localScale.x, 3);
    }

    [Fact]
    public void HitCooldownIsKeptPerEnemy()
    {
        var a = MakeEnemy(0f, 1000f, 100f);
        var b = MakeEnemy(0.6f, 1000f, 100f);
        MakeUprightSword(0.2f, BladeY).gameObject.AddComponent<SwordDamage>();
        Engine.Step(Step);
        for (int i = 0; i < 48; i++) // blade shakes inside both at 10 units/s: a contact every step
            Move(new Vector2(i % 2 == 0 ? 0.4f : 0.2f, BladeY));
        // 0.96 s with a 0.2 s cooldown: 5 hits of 30 on each enemy
        Assert.Equal(1000f - 5 * 30f, a.GetField<float>("currentHealth"), 0.01);
        Assert.Equal(1000f - 5 * 30f, b.GetField<float>("currentHealth"), 0.01);
    }

    [Theory]
    [InlineData(50, 50f, 55, "+5")] // 100 damage x 0.05
    [InlineData(2, 50f, 100, "+2")] // shows what was really healed
    [InlineData(0, 50f, 100, null)] // full health: no heal, no effect
    [InlineData(50, 15f, 50, null)] // below the life steal speed of 18
    public void StrongHitHealsTheHeroWithEffectsFlyingToTheHealthBar(int wound, float speed, int health, string label)
    {
        var hero = MakeHero(-10f, -2f);
        hero.TakeDamage(wound);
        var canvas = new GameObject("Canvas").AddComponent<Canvas>();
        var bar = new GameObject("HealthBar").AddComponent<Image>();
        bar.transform.SetParent(canvas.transform);
        canvas.gameObject.AddComponent<GameUI>().SetField("healthBar", bar);
        MakeEnemy(0f);
        MakeDamageSword();
        Engine.Step(Step);

        HitEnemy(speed);
        Assert.Equal(health, hero.CurrentHealth);
        var fly = canvas.GetComponentsInChildren<HealFlyToUI>();
        Assert.Equal(label == null ? 0 : 1, fly.Length);
        Assert.Equal(label == null ? 0 : 3, canvas.GetComponentsInChildren<HealOrbFlyToUI>().Length);
        if (label != null) Assert.Equal(label, fly[0].GetComponent<TextMeshProUGUI>().text);
    }

    [Theory]
    [InlineData(1, 9f, 100f, 0.92f * 0.85f)] // Subtle; strength 0.5..2 by damage 28 of 100
    [InlineData(2, 9f, 100f, 0.92f * 1.25f)] // Punchy
    [InlineData(3, 9f, 100f, 0.92f * 1.65f)] // Brutal
    [InlineData(0, 9f, 100f, 0.92f * 0.85f)] // Auto, weak and slow: Subtle
    [InlineData(0, 15f, 100f, 1.1f * 1.25f)] // Auto, 40 damage: Punchy
    [InlineData(0, 9f, 20f, 0.92f * 1.65f * 1.35f)] // Auto, kill: Brutal x kill multiplier
    public void HitStopLengthFollowsTheHitFeelPreset(int preset, float speed, float health, float strength)
    {
        new GameObject("Feel").AddComponent<GameFeelManager>();
        MakeEnemy(0f, health);
        var sword = MakeDamageSword();
        var presets = typeof(SwordDamage).GetNestedType("HitFeelPreset", System.Reflection.BindingFlags.NonPublic);
        sword.SetField("hitFeelPreset", System.Enum.ToObject(presets, preset));
        Engine.Step(Step);

        HitEnemy(speed);
        Assert.Equal(0f, Time.timeScale);
        float frozen = Step;
        while (Time.timeScale == 0f && frozen < 1f)
        {
            Engine.Step(0.001f);
            frozen += 0.001f;
        }
        Assert.InRange(frozen, 0.05f * strength - 0.0005f, 0.05f * strength + 0.0025f); // in 1 ms frames
    }

    // --- SwordImpact ---

    static SwordImpact MakeImpactSword(HeroController hero) =>
        MakeUprightSword(5f, 1f).gameObject.AddComponent<SwordImpact>()
            .SetField("heroRigidbody", Body(hero)).SetField("groundLayer", GroundMask);

    /// <summary>The blade is raised, then comes down on a surface with its top at the given height at the given speed.</summary>
    static void Strike(float speed, float top = -2.5f, float x = 5f) =>
        Move(new Vector2(x, top + 2.5f), new Vector2(x, top + 1.05f + speed * Step), new Vector2(x, top + 1.05f), new Vector2(x, top + 0.9f));

    [Fact]
    public void StrikeOnTheGroundBelowTheHeroLaunchesHimWithSparksAndSound()
    {
        var audio = CountingAudio();
        MakeParticles();
        var hero = MakeHero();
        var impact = MakeImpactSword(hero);
        int boosts = 0;
        impact.OnJumpBoost.AddListener(() => boosts++);
        Run(0.2f);

        Strike(50f);
        Assert.Equal(18f, Body(hero).linearVelocity.y, 3); // 12 x 1.5 at speed >= 15
        Assert.Equal(1, boosts);
        Assert.Equal(1, audio[2].oneShotCount);
        Assert.Single(Clones("Sparks"));
        Run(0.3f);
        Assert.True(hero.transform.position.y > 1f);
    }

    [Fact]
    public void JumpBoostNeedsSpeedCooldownAndTheBladeBelowTheHero()
    {
        MakeGround(8f, -2.35f, 1f); // a step whose top (-1.85) is level with the hero
        var hero = MakeHero();
        var impact = MakeImpactSword(hero);
        int impacts = 0;
        impact.OnImpact.AddListener(s => impacts++);
        Run(0.2f);
        var rb = Body(hero);

        Strike(50f, -1.85f, 8f); // an impact, but not under the hero
        Assert.Equal(1, impacts);
        Assert.InRange(rb.linearVelocity.y, -0.5f, 0.5f);
        Strike(4f); // too slow to count
        Assert.Equal(1, impacts);
        Assert.InRange(rb.linearVelocity.y, -0.5f, 0.5f);

        Strike(6f); // slow strike: 12 x 0.6
        Assert.Equal(7.2f, rb.linearVelocity.y, 3);
        Strike(50f); // within the 0.3 s cooldown
        Assert.True(rb.linearVelocity.y < 7f);
        Run(0.3f);
        Strike(50f);
        Assert.Equal(18f, rb.linearVelocity.y, 3);
    }

    [Fact]
    public void GroundImpactSoundNeedsSpeedIntoTheGroundAndAPause()
    {
        var audio = CountingAudio();
        var hero = MakeHero();
        MakeImpactSword(hero);
        Run(0.2f);

        Strike(50f);
        Assert.Equal(1, audio[2].oneShotCount);
        Move(new Vector2(5f, 0f));
        Strike(50f); // 0.1 s later: past the manager's own 0.08 s, inside the 0.35 s rule
        Assert.Equal(1, audio[2].oneShotCount);
        Run(0.4f);
        // fast sideways swing that only grazes the ground: 5 units/s into it
        Move(new Vector2(3f, 0f), new Vector2(3f, -1.45f), new Vector2(4f, -1.45f), new Vector2(5f, -1.55f));
        Assert.Equal(1, audio[2].oneShotCount);
        Run(0.4f);
        Strike(50f);
        Assert.Equal(2, audio[2].oneShotCount);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StrikeDamagesADestructibleInOrOutOfItsLayer(bool inLayer)
    {
        var audio = CountingAudio();
        var wall = new GameObject("Crate") { layer = 9 };
        wall.transform.position = new Vector3(7f, BladeY, 0f);
        wall.AddComponent<BoxCollider2D>();
        var crate = wall.AddComponent<Destructible>();
        var impact = MakeImpactSword(MakeHero());
        if (inLayer) impact.SetField("destructibleLayer", 1 << 9);
        Engine.Step(Step);

        Move(new Vector2(6.15f, BladeY), new Vector2(6.35f, BladeY), new Vector2(6.45f, BladeY));
        Assert.Equal(50f - (10f + 10f * 2f), crate.CurrentHealth, 0.01); // base 10 + speed 10 x 2
        Assert.Equal(inLayer ? 1 : 0, audio[2].oneShotCount);
    }

    // --- SwordLeverage ---

    /// <summary>A blade hanging tip-down at (2, y); the tip touches the ground at y = -1.5.</summary>
    static SwordLeverage MakeLeverSword(HeroController hero, float y = -1.5f)
    {
        var go = new GameObject("Sword");
        go.transform.position = new Vector3(2f, y, 0f);
        go.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(0.2f, 2f);
        var lever = go.AddComponent<SwordLeverage>().SetField("heroRigidbody", Body(hero)).SetField("groundLayer", GroundMask);
        Body(go.transform).bodyType = RigidbodyType2D.Kinematic;
        return lever;
    }

    /// <summary>The mouse moves by (dx, dy) each frame for the given frames (0.3 per frame = 15 units/s).</summary>
    static void Flick(float dx, float dy, int frames)
    {
        Vector2 m = Camera.main.ScreenToWorldPoint(UnityEngine.InputSystem.Mouse.current.position.value);
        for (int i = 1; i <= frames; i++)
            Move(m + new Vector2(dx, dy) * i);
    }

    [Fact]
    public void FlickWithTheTipPlantedVaultsTheHeroOncePerCooldown()
    {
        MakeParticles();
        var hero = MakeHero();
        MakeLeverSword(hero);
        Aim(2f, 0f);
        Run(0.2f);
        var rb = Body(hero);

        Flick(0f, -0.6f, 2);
        Assert.Equal(18f + 1.5f - 9.81f * Step, rb.linearVelocity.y, 2); // 18 + (30 - 15) x 0.1
        Assert.Single(Clones("Sparks"));
        Flick(0f, -0.6f, 10);
        Assert.Equal(19.5f - 9.81f * Step + 10 * (25f - 9.81f) * Step, rb.linearVelocity.y, 2); // no vault in the cooldown, only the capped lift
        Assert.Single(Clones("Sparks"));
        Run(0.3f);
        Flick(0f, -0.6f, 2);
        Assert.Equal(19.3f, rb.linearVelocity.y, 1);
        Assert.Equal(2, Clones("Sparks").Length);
    }

    [Fact]
    public void AFrozenFrameMeasuresNoMouseSpeed()
    {
        var hero = MakeHero();
        MakeLeverSword(hero);
        Aim(2f, 0f);
        Run(0.2f);
        Time.timeScale = 0f; // hit stop or pause
        Flick(0f, -0.6f, 1);
        Time.timeScale = 1f;
        Engine.Step(Step);
        Assert.InRange(Body(hero).linearVelocity.y, -0.5f, 0.5f);
    }

    [Theory]
    [InlineData(0.6f, 0f, -1.5f, true)] // sideways flick
    [InlineData(0f, 0.6f, -1.5f, false)] // upward flick
    [InlineData(0f, -0.25f, -1.5f, false)] // 12.5 units/s: below the vault speed
    [InlineData(0f, -0.6f, -1f, false)] // tip in the air
    public void VaultNeedsAFastDownOrSidewaysFlickWithTheTipOnTheGround(float dx, float dy, float swordY, bool vaults)
    {
        var hero = MakeHero();
        MakeLeverSword(hero, swordY);
        Aim(2f, 0f);
        Run(0.2f);
        var rb = Body(hero);
        float vx = rb.linearVelocity.x;

        Flick(dx, dy, 2);
        if (vaults)
        {
            var dir = new Vector2(0.4f, 1f).normalized * 19.5f;
            Assert.Equal(dir.y - 9.81f * Step, rb.linearVelocity.y, 2);
            Assert.True(rb.linearVelocity.x > vx + dir.x - 0.5f);
        }
        else Assert.InRange(rb.linearVelocity.y, -0.5f, 0.5f);
    }

    [Fact]
    public void TipOnTheGroundAddsCappedLiftWhileTheMouseMoves()
    {
        var hero = MakeHero(0f, 2f);
        var rb = Body(hero);
        MakeLeverSword(hero).SetField("enableVaultJump", false);
        Aim(2f, 0f);
        Engine.Step(Step);

        float Lift(float dx)
        {
            Flick(dx, 0f, 1);
            rb.linearVelocity = new Vector2(3f, 5f);
            Flick(dx, 0f, 1);
            return rb.linearVelocity.y - (5f - 9.81f * Step);
        }
        float tilt = new Vector2(0.3f, 1f).normalized.y;
        Assert.Equal(0.0, Lift(0.04f), 1e-4); // 2 units/s: below 3
        Assert.Equal(tilt * (15f + 10f * 0.5f) * Step, Lift(0.2f), 1e-4);
        Assert.Equal(tilt * 25f * Step, Lift(2f), 1e-4); // more than gravity takes: the hero rises
    }

    // --- EnemyHealth ---

    [Fact]
    public void EnemyTakesDamageIsKnockedBackFlashesAndDiesOnce()
    {
        var enemy = MakeEnemy(0f);
        int deaths = 0;
        enemy.OnDeath.AddListener(() => deaths++);
        var mat = enemy.GetComponent<SpriteRenderer>().material;
        int flash = Shader.PropertyToID("_FlashAmount");
        Run(0.1f);

        enemy.TakeDamage(10f, new Vector2(3f, 0f), 20f);
        Assert.Equal(20f, enemy.GetField<float>("currentHealth"));
        Assert.Equal(4f, Body(enemy).linearVelocity.x, 3); // 2 + 20 x 0.1 along the hit
        Engine.Step(Step);
        Assert.True(mat.GetFloat(flash) > 0f);
        Run(0.2f);
        Assert.Equal(0f, mat.GetFloat(flash));

        enemy.TakeDamage(25f, Vector2.right, 0f);
        Assert.True(enemy.IsDead);
        Assert.Equal(0f, enemy.GetField<float>("currentHealth"));
        enemy.TakeDamage(5f, Vector2.right, 0f);
        enemy.InstantKill();
        Assert.Equal(1, deaths);
        Engine.Step(Step);
        Assert.False(enemy == null);
        Run(0.1f);
        Assert.True(enemy == null);
    }

    [Fact]
    public void InstantKillEndsAnEnemyAtOnceAndOnlyOnce()
    {
        var enemy = MakeEnemy(0f);
        int deaths = 0;
        enemy.OnDeath.AddListener(() => deaths++);
        Engine.Step(Step);
        enemy.InstantKill();
        enemy.InstantKill();
        Assert.True(enemy.IsDead);
        Assert.Equal(0f, enemy.GetField<float>("currentHealth"));
        Assert.Equal(1, deaths);
        Run(0.15f);
        Assert.True(enemy == null);
    }
}
