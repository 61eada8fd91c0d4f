/*
 * Exercises the sword components in the engine, where one frame is one fixed step of 0.02 s. Each
 * sword is steered through Aim, and its Rigidbody2D state is compared with values worked out by
 * hand. The controller tests follow recurrences of pull, gravity, friction and the linear damping
 * divisor 1 + 0.02 × 0.5 step by step. The anchor and material tests read joint, centre-of-mass
 * and material settings back after the first step. The trail tests move a shared static mouseX, so
 * each Swing call continues from where the previous one stopped.
 */
using UnityEngine;
using Xunit;

public class SwordTests : EngineTest
{
    const float Step = 0.02f; // one frame = exactly one fixed step

    public SwordTests() => MakeCamera();

    static Rigidbody2D Body(Component c) => c.GetComponent<Rigidbody2D>();

    /// <summary>
    /// Compares the two vectors by distance and prints both in the failure message.
    /// </summary>
    static void AssertNear(Vector2 expected, Vector2 actual, float tolerance = 0.01f) =>
        Assert.True(Vector2.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    // --- SwordController ---

    [Fact]
    public void SwordFollowsTheMouseAndMeasuresItsVelocity()
    {
        var sword = MakeSword(0f, 0f);
        Engine.Step(Step);
        Aim(2f, 1f);
        // The sword reaches the aimed point within one step.
        Engine.Step(Step);
        AssertNear(new Vector2(2f, 1f), sword.transform.position);
        Engine.Step(Step);
        AssertNear(new Vector2(100f, 50f), sword.Velocity, 0.1f); // 2 and 1 units in one 0.02 s step
        Engine.Step(Step);
        // With the mouse still, the next step measures zero, so the velocity reflects only the
        // latest step's movement.
        AssertNear(Vector2.zero, sword.Velocity);
    }

    [Fact]
    public void TargetIsClampedToTheTetherAndSetTetherPointMovesTheLimit()
    {
        var hand = new GameObject("Hand").transform;
        hand.position = new Vector3(-3f, 0f, 0f);
        var sword = MakeSword(0f, 0f).SetField("tetherPoint", hand);
        Aim(6f, 0f);
        Run(0.1f);
        // The hand at (-3, 0) with the aim at (6, 0) stops the sword at (2, 0), which puts the
        // tether's reach at 5 units.
        AssertNear(new Vector2(2f, 0f), sword.transform.position);

        var other = new GameObject("Hand2").transform;
        other.position = new Vector3(3f, 4f, 0f);
        sword.SetTetherPoint(other);
        Run(0.1f);
        // The new hand at (3, 4) is exactly 5 from (6, 0), so the target is no longer clamped.
        AssertNear(new Vector2(6f, 0f), sword.transform.position);
        Aim(3f, -4f);
        Run(0.1f);
        // (3, -4) is 8 below the hand, so the target is clamped to 5 below it, at (3, -1).
        AssertNear(new Vector2(3f, -1f), sword.transform.position);
    }

    [Fact]
    public void OnTheGroundTheSwordIsPulledByCappedForceInsteadOfMoved()
    {
        MakeGround();
        var sword = MakeSword(0f, -0.5f);
        Engine.Step(Step);
        Aim(0f, -1.6f);
        Engine.Step(Step);
        // Aiming into the ground at -1.6 leaves the sword touching it.
        Assert.True(sword.IsGrounded);

        Aim(10f, -4f);
        Engine.Step(Step);
        for (int i = 0; i < 5; i++)
        {
            Engine.Step(Step);
            Assert.True(sword.Velocity.magnitude <= 15.01f, $"speed {sword.Velocity.magnitude}");
        }
        Assert.True(sword.IsGrounded);
        // At a capped 15 units/s the sword moves at most 0.3 per step, so six steps reach at most
        // 1.8 on x.
        Assert.InRange(sword.transform.position.x, 1f, 1.81f); // 6 steps of at most 0.3

        Aim(10f, 0f);
        Run(0.2f);
        // Aiming above the ground frees the sword, and it again reaches the target directly.
        Assert.False(sword.IsGrounded);
        AssertNear(new Vector2(10f, 0f), sword.transform.position);
    }

    [Fact]
    public void BladeTurnsTowardItsMotionByTheShortWay()
    {
        var sword = MakeSword(0f, 0f);
        var rb = Body(sword);
        // Starting at 170°, the target is -90° (the same as 270°). The short way is +100° through
        // 180°, so the angular velocity must be positive.
        rb.rotation = 170f;
        Engine.Step(Step);
        for (int i = 1; i <= 400; i++)
        {
            Aim(i * 0.1f, 0f);
            Engine.Step(Step);
            // moving right the blade's up turns to the right (-90), from 170 through 180
            if (i == 3) Assert.True(rb.angularVelocity > 0f, $"w {rb.angularVelocity}");
        }
        // DeltaAngle handles the wrap, so an end rotation of 270° or -90° both pass.
        Assert.InRange(Mathf.DeltaAngle(rb.rotation, -90f), -10f, 10f);
    }

    // --- SwordControllerDeepest ---

    static SwordControllerDeepest MakeHeavySword(float x, float y)
    {
        var go = new GameObject("HeavySword");
        go.transform.position = new Vector3(x, y, 0f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(0.2f, 1f);
        // Aiming at the sword's own position means the first step has no pull.
        Aim(x, y);
        return go.AddComponent<SwordControllerDeepest>().SetField("groundLayer", GroundMask);
    }

    [Fact]
    public void HeavySwordIsPulledTowardTheMouseWithCappedForceAgainstGravity()
    {
        var sword = MakeHeavySword(0f, 0f);
        Aim(0f, 3f);
        float v = 0f;
        for (int i = 0; i < 10; i++)
        {
            Engine.Step(Step);
            // The pull is capped at 30 upward against 1.5 × 9.81 of gravity, then divided by the
            // damping factor.
            v = (v + 30f * Step - 1.5f * 9.81f * Step) / (1f + Step * 0.5f); // pull capped at 30
        }
        Assert.Equal(v, sword.Velocity.y, 2);
        // After 0.2 s the sword has risen but is still short of the target at 3.
        Assert.InRange(sword.transform.position.y, 0.1f, 1f);
    }

    [Fact]
    public void TetherSpringPullsBackOnlyPastMaxDistanceAndDampsOutwardMotion()
    {
        var sword = MakeHeavySword(6f, 0f);
        var rb = Body(sword);
        Engine.Step(Step);
        var anchor = new GameObject("Hand").transform;
        // The anchor sits at the origin, so the sword starts 6 away, 2 past the 4-unit limit.
        sword.SetAnchorPoint(anchor);

        rb.linearVelocity = new Vector2(10f, 0f);
        Engine.Step(Step);
        // spring: 2 over the limit x 50 -> -2; then half the outward speed removed; then damping
        Assert.Equal((10f - 2f) * 0.5f / (1f + Step * 0.5f), rb.linearVelocity.x, 2);

        rb.position = new Vector2(3f, 0f);
        Aim(3f, 0f);
        rb.linearVelocity = new Vector2(10f, 0f);
        Engine.Step(Step);
        // At 3 units the sword is inside the limit, so only damping acts on the outward 10.
        Assert.Equal(10f / (1f + Step * 0.5f), rb.linearVelocity.x, 2);
    }

    [Fact]
    public void HeavySwordTurnsTowardTheMouseWithSpinCappedBothWays()
    {
        var sword = MakeHeavySword(0f, 0f);
        var rb = Body(sword);
        Engine.Step(Step);
        rb.linearVelocity = Vector2.zero;
        rb.position = Vector2.zero;
        Aim(3f, 0f);
        Engine.Step(Step);
        // Aiming right puts the target angle at -90°, so the torque turns the sword negatively
        // from rest.
        Assert.Equal(-90f * 50f * Step * Step / 1.06f, rb.angularVelocity, 2); // torque toward -90

        rb.angularVelocity = 1000f;
        Engine.Step(Step);
        // Angular speed set above the limit is cut to 360 in either direction, and the divisor
        // 1.06 then scales it like the damping.
        Assert.Equal(360f / 1.06f, rb.angularVelocity, 1);
        rb.angularVelocity = -1000f;
        Engine.Step(Step);
        Assert.Equal(-360f / 1.06f, rb.angularVelocity, 1);

        rb.rotation = 90f;
        // At 90° the blade's up points along -x, so the tip is one unit left of the centre and the
        // handle one unit right.
        AssertNear((Vector2)sword.transform.position + new Vector2(-1f, 0f), sword.GetTipPosition());
        AssertNear((Vector2)sword.transform.position + new Vector2(1f, 0f), sword.GetHandlePosition());
    }

    [Fact]
    public void GroundedHeavySwordPushesWeaklyAndLeavesGroundWhenLifted()
    {
        MakeGround();
        var sword = MakeHeavySword(0f, -1.99f);
        var rb = Body(sword);
        Run(0.2f);
        Assert.True(sword.IsGrounded);

        Aim(10f, -2f);
        float v = rb.linearVelocity.x;
        for (int i = 0; i < 10; i++)
        {
            Engine.Step(Step);
            // On the ground the pull is scaled by 0.2 and friction removes 3 × 0.02 of the speed
            // each step, before damping.
            v = (v * (1f - 3f * Step) + 30f * 0.2f * Step) / (1f + Step * 0.5f); // pull x0.2, friction
        }
        Assert.True(sword.IsGrounded);
        Assert.Equal(v, rb.linearVelocity.x, 2);

        // Raising the sword by 2 units takes it clear of the ground.
        rb.position += new Vector2(0f, 2f);
        Engine.Step(Step);
        Assert.False(sword.IsGrounded);
    }

    // --- SwordAnchorSetup ---

    [Theory]
    [InlineData(SwordAnchorSetup.PivotPosition.Center, -0.85f, 0.2f, 1f)]
    [InlineData(SwordAnchorSetup.PivotPosition.Bottom, 0.15f, 1.2f, 2f)]
    [InlineData(SwordAnchorSetup.PivotPosition.Top, -1.85f, -0.8f, 0f)]
    public void HingeIsSetUpFromThePivotOfTheSprite(SwordAnchorSetup.PivotPosition pivot, float anchorY, float comY, float tip)
    {
        var go = new GameObject("Sword");
        go.transform.position = new Vector3(1f, 2f, 0f);
        // The 90° turn maps local (0, a) to world (1 - a, 2). For Center, an anchor at -0.85 is
        // world (1.85, 2).
        go.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
        var hinge = go.AddComponent<HingeJoint2D>();
        var setup = go.AddComponent<SwordAnchorSetup>()
            .SetField("spritePivotPosition", pivot).SetField("useMotor", true).SetField("useLimits", true);
        Engine.Step(Step);

        AssertNear(new Vector2(0f, anchorY), hinge.anchor);
        AssertNear(new Vector2(0f, comY), Body(go.transform).centerOfMass);
        Assert.True(hinge.useMotor && hinge.useLimits);
        Assert.Equal(100f, hinge.motor.motorSpeed);
        Assert.Equal(500f, hinge.motor.maxMotorTorque);
        Assert.Equal(-90f, hinge.limits.min);
        Assert.Equal(90f, hinge.limits.max);
        AssertNear(new Vector2(0f, anchorY), setup.GetAnchorPosition());
        AssertNear(new Vector2(1f - anchorY, 2f), setup.GetWorldAnchorPosition());
        AssertNear(new Vector2(1f - tip, 2f), setup.GetWorldTipPosition());
    }

    [Fact]
    public void HingeMotorAndLimitsAreTurnedOffAndCentreOfMassLeftWhenNotWanted()
    {
        var go = new GameObject("Sword");
        var hinge = go.AddComponent<HingeJoint2D>();
        hinge.useMotor = hinge.useLimits = true;
        // With the automatic centre of mass off and the other options at their defaults, the motor
        // and limits that were turned on here end up off.
        go.AddComponent<SwordAnchorSetup>().SetField("autoConfigureCenterOfMass", false);
        Body(go.transform).centerOfMass = new Vector2(0f, 0.5f);
        Engine.Step(Step);
        Assert.False(hinge.useMotor);
        Assert.False(hinge.useLimits);
        // The centre of mass set by hand survives the first frame.
        AssertNear(new Vector2(0f, 0.5f), Body(go.transform).centerOfMass);
    }

    // --- SwordPhysicsMaterial ---

    [Fact]
    public void SwordMaterialGivesHighFrictionThatCanBeLoweredRestoredAndRetuned()
    {
        var col = new GameObject("Sword").AddComponent<BoxCollider2D>();
        var friction = col.gameObject.AddComponent<SwordPhysicsMaterial>();
        Engine.Step(Step);
        var mat = col.sharedMaterial;
        // The default material has friction 0.9 and no bounce.
        Assert.Equal(0.9f, mat.friction);
        Assert.Equal(0f, mat.bounciness);

        friction.SetLowFriction();
        Assert.Equal(0.1f, mat.friction);
        friction.SetNormalFriction();
        Assert.Equal(0.9f, mat.friction);

        friction.UpdateMaterialSettings(0.5f, 0.3f);
        // Retuning edits the existing material rather than assigning a new one.
        Assert.Same(mat, col.sharedMaterial);
        Assert.Equal(0.3f, mat.bounciness);
        friction.SetLowFriction();
        friction.SetNormalFriction();
        // After retuning, SetNormalFriction restores the new 0.5, not the old 0.9.
        Assert.Equal(0.5f, mat.friction);
    }

    [Fact]
    public void WithoutApplyOnStartFrictionCallsWaitUntilSettingsCreateTheMaterial()
    {
        var col = new GameObject("Sword").AddComponent<BoxCollider2D>();
        var friction = col.gameObject.AddComponent<SwordPhysicsMaterial>().SetField("applyOnStart", false);
        Engine.Step(Step);
        friction.SetLowFriction();
        // Without applyOnStart there is no material yet, so SetLowFriction has nothing to change.
        Assert.Null(col.sharedMaterial);

        friction.UpdateMaterialSettings(0.7f, 0f);
        // UpdateMaterialSettings creates and assigns the material when none exists.
        Assert.Equal(0.7f, col.sharedMaterial.friction);
    }

    // --- SwordTrailController ---

    static TrailRenderer MakeTrail(SwordController sword)
    {
        var go = new GameObject("Trail");
        go.transform.SetParent(sword.transform);
        go.AddComponent<SwordTrailController>();
        // Only the controller is added, so the test expects it to provide the TrailRenderer
        // itself.
        return go.GetComponent<TrailRenderer>();
    }

    /// <summary>
    /// Static, so each test resets it through MakeSword(mouseX = 0f, …) before swinging.
    /// </summary>
    static float mouseX;

    /// <summary>Moves the mouse by dx each frame (dx 0.3 = 15 units/s).</summary>
    static void Swing(int frames, float dx, float y = 0f)
    {
        for (int i = 0; i < frames; i++)
        {
            mouseX += dx;
            Aim(mouseX, y);
            Engine.Step(Step);
        }
    }

    [Fact]
    public void FastSwingShowsTrailAndWhooshesThenTrailFadesOut()
    {
        var whoosh = CountingAudio()[0];
        var sword = MakeSword(mouseX = 0f, 0f);
        var trail = MakeTrail(sword);
        Engine.Step(Step);
        Assert.False(trail.emitting);

        Swing(12, 0.3f);
        Assert.True(trail.emitting);
        // At a steady 15 units/s the trail is fully opaque at both ends, and a single whoosh
        // plays.
        Assert.Equal(1f, trail.startColor.a, 2);
        Assert.Equal(1f, trail.endColor.a, 2);
        Assert.Equal(1, whoosh.oneShotCount);

        Swing(5, 0f);
        // After 0.1 s at rest, fading at 5 per second leaves about half the alpha.
        Assert.True(trail.startColor.a is > 0.3f and < 0.9f); // fading at 5 per second
        Assert.True(trail.emitting);
        Swing(10, 0f);
        Assert.Equal(0f, trail.startColor.a, 2);
        // After another 0.2 s the alpha has reached 0 and emitting has stopped.
        Assert.False(trail.emitting);
    }

    [Fact]
    public void WhooshNeedsRearmAfterSlowSwordAndRespectsCooldown()
    {
        var whoosh = CountingAudio()[0];
        var sword = MakeSword(mouseX = 0f, 0f);
        MakeTrail(sword);
        Engine.Step(Step);

        Swing(40, 0.3f); // one long swing: one whoosh
        Assert.Equal(1, whoosh.oneShotCount);
        Swing(3, 0f);
        // Three still frames (0.06 s) are too short to re-arm, so the next fast swing makes no
        // sound.
        Swing(5, 0.3f); // slow too briefly to re-arm
        Assert.Equal(1, whoosh.oneShotCount);
        Swing(10, 0f);
        Swing(5, 0.3f);
        // Ten still frames re-arm the whoosh.
        Assert.Equal(2, whoosh.oneShotCount);
        Swing(10, 0f);
        Swing(3, 0.3f); // re-armed but within 0.45 s of the last whoosh
        Assert.Equal(2, whoosh.oneShotCount);
        Swing(15, 0.3f);
        // The fifteen-frame swing runs past the 0.45 s cooldown, and then the third whoosh plays.
        Assert.Equal(3, whoosh.oneShotCount);
    }

    [Fact]
    public void SwordScrapingTheGroundShowsTrailWithoutWhoosh()
    {
        var whoosh = CountingAudio()[0];
        MakeGround();
        var sword = MakeSword(mouseX = 0f, -0.5f);
        var trail = MakeTrail(sword);
        Engine.Step(Step);
        Aim(0f, -1.6f);
        Engine.Step(Step);
        Aim(10f, -4f);
        Run(0.3f);
        Assert.True(sword.IsGrounded);
        Assert.True(trail.emitting);
        // Dragging along the ground at the capped force shows the trail but plays no whoosh.
        Assert.Equal(0, whoosh.oneShotCount);
    }
}
