using UnityEngine;
using Xunit;

public class EnemyTests : EngineTest
{
    /// <summary>
    /// Clones the prefab at a point and returns one of its components; y defaults to -2, the height
    /// MakeHero uses, so enemy and hero stand on the same ground.
    /// </summary>
    static T Spawn<T>(GameObject prefab, float x, float y = -2f) where T : Component =>
        Object.Instantiate(prefab, new Vector3(x, y, 0f), Quaternion.identity).GetComponent<T>();

    [Fact]
    public void RunnerChasesTheHeroAndKamikazeHitsHimOnce()
    {
        MakeGround();
        var hero = MakeHero();
        // The runner starts 6 to the right of the hero, so it must run left to reach him.
        var runner = Spawn<EnemyRunner>(MakeEnemyPrefab<EnemyRunner>("Runner"), 6f);
        Run(0.5f);
        Assert.InRange(runner.GetComponent<Rigidbody2D>().linearVelocity.x, -4f, -3.5f);
        Assert.Equal(100, hero.CurrentHealth); // its reach touching the ground is no attack
        Run(1f);
        // One kamikaze hit of 10 takes the hero from 100 to 90.
        Assert.Equal(90, hero.CurrentHealth);
        Assert.True(runner == null); // killed through its health, gone 0.1 s later
    }

    [Fact]
    public void RunnerRunsAtItsSetupSpeedTowardItsTargetAndFacesIt()
    {
        MakeGround();
        MakeStillHero(6f);
        var runner = Spawn<EnemyRunner>(MakeEnemyPrefab<EnemyRunner>("Runner"), 0f);
        var rb = runner.GetComponent<Rigidbody2D>();
        var sprite = runner.GetComponent<SpriteRenderer>();
        // Gives the runner a speed of 2 and a damage of 10, replacing the prefab's values.
        runner.Setup(2f, 10);
        Run(1f);
        Assert.Equal(2f, rb.linearVelocity.x, 2); // found the hero on its own, to its right
        // flipX true means it faces right, toward the hero at x 6.
        Assert.True(sprite.flipX);

        rb.linearVelocity = new Vector2(9f, 0f); // shoved: capped within one step
        Engine.Step(0.02f);
        // One 0.02 s step pulls the shoved speed of 9 back to the setup speed of 2.
        Assert.Equal(2f, rb.linearVelocity.x, 3);

        runner.SetTarget(new GameObject("Bait").transform); // at x 0, behind it
        Run(1f);
        Assert.Equal(-2f, rb.linearVelocity.x, 2);
        Assert.False(sprite.flipX);
    }

    [Fact]
    public void NonKamikazeRunnerHitsOncePerCooldownWithItsSetupDamage()
    {
        MakeGround();
        var hero = MakeStillHero(0f);
        var prefab = MakeEnemyPrefab<EnemyRunner>("Runner");
        // With destroyOnAttack off the runner survives its own hit, so repeated hits can be
        // counted.
        prefab.GetComponent<EnemyRunner>().SetField("destroyOnAttack", false);
        var runner = Spawn<EnemyRunner>(prefab, 1f);
        runner.Setup(4f, 7);
        Run(2.5f); // in reach the whole time: hits at 0, 1 and 2 s
        // Three hits of 7 leave 100 - 21 = 79.
        Assert.Equal(100 - 3 * 7, hero.CurrentHealth);
        Assert.False(runner.GetComponent<EnemyHealth>().IsDead);
    }

    [Fact]
    public void ArcherShootsTheHeroOncePerCooldownWhileAliveAndFacesHim()
    {
        var hero = MakeStillHero(0f);
        var archer = Spawn<EnemyArcher>(MakeEnemyPrefab<EnemyArcher>("Archer"), -5f);
        Run(3.9f); // shots at 0 and 2 s, 5 each
        // Two shots of 5 take 100 down to 90.
        Assert.Equal(90, hero.CurrentHealth);
        // The archer at -5 faces right, toward the hero at 0.
        Assert.True(archer.GetComponent<SpriteRenderer>().flipX);
        archer.GetComponent<EnemyHealth>().InstantKill(); // just before the next shot is due
        Run(1f);
        // A dead archer fires no more, so health stays at 90.
        Assert.Equal(90, hero.CurrentHealth);
    }

    [Fact]
    public void ArcherOnlyShootsAHeroTargetWithinRange()
    {
        var hero = MakeStillHero(9f); // range is 8
        var archer = Spawn<EnemyArcher>(MakeEnemyPrefab<EnemyArcher>("Archer"), 0f);
        var sprite = archer.GetComponent<SpriteRenderer>();
        Run(1f);
        Assert.Equal(100, hero.CurrentHealth);
        // Out of range it does not shoot, yet it still turns toward the hero on its right.
        Assert.True(sprite.flipX);

        var bait = new GameObject("Bait").transform;
        bait.position = new Vector3(-3f, -2f, 0f);
        archer.SetTarget(bait);
        hero.transform.position = new Vector3(7f, -2f, 0f); // in range, but not the target
        Run(1f);
        Assert.Equal(100, hero.CurrentHealth);
        // It now faces the bait on its left and ignores the hero, even though he is in range.
        Assert.False(sprite.flipX);

        archer.SetTarget(hero.transform);
        Run(0.1f);
        // Once the hero is the target again, a shot lands within 0.1 s, because the cooldown has
        // already run out during the bait phase: 100 - 5 = 95.
        Assert.Equal(95, hero.CurrentHealth);
    }

    [Fact]
    public void EnemyLeftBehindStabsTheHeroInTheBackWarnsAndLeavesTheCount()
    {
        var camera = MakeCamera();
        MakeGround();
        var hero = MakeHero();
        var warning = MakeHud("backstabWarningText")[0];
        warning.gameObject.SetActive(false);
        // Each enemy left behind takes 5 health from the hero.
        var waves = new GameObject("WaveManager").AddComponent<WaveManager>().SetField("offScreenDamage", 5);
        Engine.Step();
        GameObject enemy = waves.SpawnEnemyFromTrigger(MakeEnemyPrefab<EnemyHealth>("Slime"), new Vector3(-8f, -2f, 0f));
        // The enemy at -8 is still inside -9.9, so no damage and it stays counted.
        Run(1f); // the left edge is at -8.9, the margin 1 more
        Assert.Equal(100, hero.CurrentHealth);
        Assert.Equal(1, waves.EnemiesAlive);

        // Moving the camera right by 3 puts the left edge at -5.9 and the limit at -6.9, so the
        // enemy at -8 is now past it.
        camera.transform.position = new Vector3(3f, 0f, -10f);
        Engine.Step();
        Assert.Equal(95, hero.CurrentHealth);
        // running at 3, then 2.5 from the hit and 3 from the knockback to the left
        Assert.InRange(hero.GetComponent<Rigidbody2D>().linearVelocity.x, -2.6f, -2.4f);
        Assert.True(warning.gameObject.activeSelf);
        // The first line shows the damage, the second the enemy's name, and the third the backstab
        // message.
        Assert.Equal("-5 HP\nSlime(Clone)\nУдар в спину!", warning.text);
        Assert.True(enemy.GetComponent<EnemyHealth>().IsDead);
        // The punished enemy dies and no longer counts as alive.
        Assert.Equal(0, waves.EnemiesAlive);
        Run(1.5f);
        // The warning hides on its own within 1.5 s.
        Assert.False(warning.gameObject.activeSelf);
    }

    [Fact]
    public void OnlyLivingEnemiesPastTheMarginCountAndZeroDamageOnlyWarns()
    {
        MakeCamera();
        var hero = MakeStillHero(0f);
        var warning = MakeHud("backstabWarningText")[0];
        var slime = MakeEnemyPrefab<EnemyHealth>("Slime");
        EnemyHealth Enemy(float x, int damage)
        {
            var e = Spawn<EnemyHealth>(slime, x);
            e.gameObject.AddComponent<EnemyOffScreenCheck>().SetDamage(damage);
            return e;
        }
        // With the camera at 0 the limit is -9.9; this enemy at -9.5 is inside it and stays alive.
        var near = Enemy(-9.5f, 5);
        // A dead enemy past the limit is ignored: it neither hurts nor warns.
        Enemy(-12f, 5).InstantKill();
        var runaway = Enemy(-12f, 0);
        Engine.Step();
        Assert.Equal(100, hero.CurrentHealth);
        // With 0 damage there is no HP line, only the name and the escape message, and health
        // stays at 100.
        Assert.Equal("Slime(Clone)\nВраг сбежал!", warning.text);
        Assert.True(runaway.IsDead);
        Assert.False(near.IsDead);
    }
}
