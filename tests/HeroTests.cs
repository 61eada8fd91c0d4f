/*
 * Checks HeroController's movement and health. This covers running on his own at speed 3, the
 * small push he keeps at a wall, extra gravity when falling with a cap on fall speed, the jerk
 * from a fast sword, damage, healing, death and knockback. Stepping by exactly 0.02 s makes one
 * frame one physics step, so velocities can be checked to the step: plain gravity removes 9.81 ×
 * 0.02 = 0.1962 per step. Body is a short helper to reach a component's Rigidbody2D.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class HeroTests : EngineTest
{
    const float Step = 0.02f; // one frame = exactly one fixed step

    static Rigidbody2D Body(Component c) => c.GetComponent<Rigidbody2D>();

    [Fact]
    public void HeroRunsRightAtMoveSpeedOnHisOwn()
    {
        MakeGround();
        var hero = MakeHero();
        Run(1f);
        // He settles near his move speed of 3.
        Assert.InRange(Body(hero).linearVelocity.x, 2.9f, 3.1f);
        Assert.InRange(hero.transform.position.x, 2.3f, 3f);
        // He stays on the ground rather than sinking into it or bouncing.
        Assert.InRange(hero.transform.position.y, -2.05f, -1.95f);
    }

    [Fact]
    public void AtAWallOnlyASmallPushActsAndHeRunsOnWhenItIsGone()
    {
        MakeGround();
        // The wall is 1 wide at x 1.5, so its left face is at x 1; a hero half a unit wide stops
        // at about 0.5.
        var wall = MakeGround(1.5f, -1f, 1f);
        wall.GetComponent<BoxCollider2D>().size = new Vector2(1f, 3f);
        var hero = MakeHero();
        Run(0.5f);
        Assert.InRange(hero.transform.position.x, 0.45f, 0.5f);

        // Knocked left while pressed to the wall: the run force (30% of moveForce) does not undo it.
        hero.TakeDamage(6);
        // The knockback here is half the damage: 6 damage gives -3, as 30 gives -15 below.
        Assert.Equal(-3f, Body(hero).linearVelocity.x, 3);
        Engine.Step(Step);
        // One step of the weak run force adds only 0.06, leaving -2.94.
        Assert.Equal(-2.94f, Body(hero).linearVelocity.x, 2);

        Object.Destroy(wall);
        Run(1f);
        // With the wall gone he speeds back up to about 3 and passes where it stood.
        Assert.InRange(Body(hero).linearVelocity.x, 2.9f, 3.1f);
        Assert.True(hero.transform.position.x > 1.5f);
    }

    [Fact]
    public void FallsWithExtraGravityCappedAtMaxFallSpeedButRisesAtNormalGravity()
    {
        // He starts at y 10 with no ground, so he is in the air the whole time.
        var hero = MakeHero(0f, 10f);
        var rb = Body(hero);
        Engine.Step(Step);
        rb.linearVelocity = new Vector2(3f, 5f);
        Engine.Step(Step);
        // Rising uses plain gravity: 5 - 0.1962 = 4.8038.
        Assert.Equal(5f - 9.81f * Step, rb.linearVelocity.y, 3);

        rb.linearVelocity = new Vector2(3f, -1f);
        Engine.Step(Step);
        // Falling uses 2.5 times gravity: -1 - 0.4905 = -1.4905.
        Assert.Equal(-1f - 2.5f * 9.81f * Step, rb.linearVelocity.y, 3);

        Run(3f);
        // capped at 20 in FixedUpdate, then one step of plain gravity
        Assert.Equal(-20f - 9.81f * Step, rb.linearVelocity.y, 3);
    }

    [Fact]
    public void FastSwordJerksHeroWithClampedImpulseAndSpeedIsCappedAfter()
    {
        MakeGround();
        var sword = new GameObject("Sword").AddComponent<Rigidbody2D>();
        sword.bodyType = RigidbodyType2D.Kinematic;
        // The sword is a kinematic body placed high above, so only its velocity matters, not any
        // contact.
        sword.transform.position = new Vector3(0f, 20f, 0f);
        var hero = MakeHero().SetField("swordRigidbody", sword);
        var rb = Body(hero);
        Run(1f);

        sword.linearVelocity = new Vector2(9f, 0f); // below the threshold of 10
        Engine.Step(Step);
        // A sword speed below the threshold leaves the run speed near 3.
        Assert.InRange(rb.linearVelocity.x, 2.9f, 3.1f);

        sword.linearVelocity = new Vector2(40f, 40f);
        Engine.Step(Step);
        Assert.InRange(rb.linearVelocity.x, 5.9f, 6.1f); // +3 horizontal cap
        Assert.Equal(0.9f - 9.81f * Step, rb.linearVelocity.y, 3); // vertical cap 30% of 3

        sword.linearVelocity = Vector2.zero;
        Engine.Step(Step);
        Assert.Equal(4.5f, rb.linearVelocity.x, 3); // 1.5 x moveSpeed
    }

    [Fact]
    public void TakeDamageLowersHealthScreamsAndKnocksBack()
    {
        var audio = MakeAudio();
        var hero = MakeHero(0f, 10f);
        var changes = new List<(int, int)>();
        hero.OnHealthChanged.AddListener((h, m) => changes.Add((h, m)));
        Engine.Step(Step);
        // The first health event, during the first step, reports full health.
        Assert.Equal((100, 100), changes[0]);

        var before = Body(hero).linearVelocity;
        hero.TakeDamage(30);
        Assert.Equal(70, hero.CurrentHealth);
        Assert.Equal((70, 100), changes[1]);
        // Source 4 in category order is the scream.
        Assert.True(audio[4].isPlaying); // scream
        // 30 damage pushes him 15 to the left.
        Assert.Equal(before.x - 15f, Body(hero).linearVelocity.x, 3);

        hero.Heal(10);
        Assert.Equal(80, hero.CurrentHealth);
        hero.Heal(50);
        // Healing stops at the maximum of 100.
        Assert.Equal(100, hero.CurrentHealth);
        // Index 2 is the heal to 80, and index 3 is the heal that is clamped to 100.
        Assert.Equal((100, 100), changes[3]);
    }

    [Fact]
    public void DeathRaisesOnDeathOnceFreezesBodyAndIgnoresLaterCalls()
    {
        MakeGround();
        var hero = MakeHero();
        int deaths = 0, changes = 0;
        hero.OnDeath.AddListener(() => deaths++);
        hero.OnHealthChanged.AddListener((h, m) => changes++);
        Run(0.5f);

        hero.TakeDamage(150);
        // Damage past his health leaves 0, not a negative value.
        Assert.Equal(0, hero.CurrentHealth);
        Assert.False(hero.IsAlive);
        Assert.Equal(1, deaths);
        var rb = Body(hero);
        Assert.Equal(RigidbodyType2D.Static, rb.bodyType);
        // Death turns the body static and zeroes its velocity, so nothing moves him afterwards.
        Assert.Equal(Vector2.zero, rb.linearVelocity);

        int seen = changes;
        hero.TakeDamage(10);
        hero.Heal(50);
        hero.ApplyBackstabKnockback(20f);
        float x = hero.transform.position.x;
        Run(0.5f);
        Assert.Equal(0, hero.CurrentHealth);
        Assert.Equal(1, deaths);
        // After death, damage, healing and knockback change nothing and raise no events.
        Assert.Equal(seen, changes);
        Assert.Equal(x, hero.transform.position.x);
    }

    [Fact]
    public void NonPositiveDamageAndKnockbackAreIgnoredAndBackstabPushesLeft()
    {
        var hero = MakeHero(0f, 10f);
        int changes = 0;
        Engine.Step(Step);
        hero.OnHealthChanged.AddListener((h, m) => changes++);
        var rb = Body(hero);

        hero.TakeDamage(0);
        hero.TakeDamage(-5);
        hero.ApplyBackstabKnockback(0f);
        hero.ApplyBackstabKnockback(-4f);
        Assert.Equal(100, hero.CurrentHealth);
        // Zero or negative damage and knockback raise no health events.
        Assert.Equal(0, changes);
        float vx = rb.linearVelocity.x;

        hero.ApplyBackstabKnockback(8f);
        // A backstab knockback of 8 takes exactly 8 off the x velocity, to the left, and leaves
        // health untouched.
        Assert.Equal(vx - 8f, rb.linearVelocity.x, 3);
        Assert.Equal(100, hero.CurrentHealth);
    }
}
