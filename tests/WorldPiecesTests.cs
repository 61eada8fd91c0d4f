/*
 * Checks the world-building components one at a time: the finish line, breakable walls, particle
 * effects, endless ground, parallax backdrops, hit flash and upright balancing. Each test builds
 * objects in code, steps the engine, and reads back renderer colors, transforms, material
 * properties or rigidbody rotation. Objects are looked up with Resources.FindObjectsOfTypeAll, so
 * counts include inactive objects too. Private prefab and option fields are set by name with
 * SetField.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class WorldPiecesTests : EngineTest
{
    static GameObject[] Named(string name) => Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name).ToArray();

    static (float min, float max) AlphaRange(Func<float> alpha)
    {
        float min = 1f, max = 0f;
        for (int i = 0; i < 200; i++)
        {
            Engine.Step();
            min = Mathf.Min(min, alpha());
            max = Mathf.Max(max, alpha());
        }
        return (min, max);
    }

    [Fact]
    public void FinishLineBuildsPulsingLineWhenItHasNoRenderer()
    {
        var go = new GameObject("Finish");
        go.transform.position = new Vector3(5f, 1f, 0f);
        go.AddComponent<FinishLine>();
        var line = go.GetComponent<LineRenderer>();
        // With no renderer of its own, the line reaches 5 units below and above the object, so y =
        // 1 gives -4 to 6 at x = 5.
        Assert.Equal(new[] { new Vector3(5f, -4f, 0f), new Vector3(5f, 6f, 0f) }, line.positions);
        Assert.Equal(0.3f, line.startWidth);
        var (min, max) = AlphaRange(() => line.endColor.a);
        Assert.Equal(0.3f, min, 2);
        Assert.Equal(1f, max, 2);
        Assert.Equal(1f, line.startColor.g);
    }

    [Fact]
    public void FinishLineKeepsAHandMadeVisualAndPulsesFromItsAlpha()
    {
        var go = new GameObject("Finish");
        var sr = go.AddComponent<SpriteRenderer>();
        sr.color = new Color(1f, 0f, 0f, 0.5f);
        // A SpriteRenderer already on the object is kept as the visual, so no LineRenderer is
        // added.
        go.AddComponent<FinishLine>();
        Assert.Null(go.GetComponent<LineRenderer>());
        var line = new GameObject("LineFinish").AddComponent<LineRenderer>();
        line.startColor = new Color(1f, 0.5f, 0f, 0.8f);
        line.gameObject.AddComponent<FinishLine>();
        // Pulsing scales the visual's own alpha down to 0.3 of its value: 0.5 gives 0.15 to 0.5,
        // and the line's 0.8 gives 0.24 to 0.8, with the color channels left as they are.
        var (min, max) = AlphaRange(() => sr.color.a);
        Assert.Equal(0.15f, min, 2);
        Assert.Equal(0.5f, max, 2);
        Assert.Equal(1f, sr.color.r);
        (min, max) = AlphaRange(() => line.startColor.a);
        Assert.Equal(0.24f, min, 2);
        Assert.Equal(0.8f, max, 2);
    }

    /// <summary>
    /// A 0.1 s mono clip: 4410 samples at 44100 Hz.
    /// </summary>
    static AudioClip Clip() => AudioClip.Create("c", 4410, 1, 44100, false);

    static GameObject Wall(out SpriteRenderer sr)
    {
        var wall = new GameObject("Wall");
        sr = wall.AddComponent<SpriteRenderer>();
        // The wall is red so that the white hit flash and its revert can be seen in the color.
        sr.color = Color.red;
        return wall;
    }

    [Fact]
    public void WallTakesHitsFlashesAndBreaksIntoDebrisAndParticles()
    {
        new GameObject("Particles").AddComponent<ParticleManager>().SetField("wallBreakPrefab", MakePrefab("WallBreak"));
        var debris = MakePrefab("Debris");
        debris.AddComponent<Rigidbody2D>();
        var wall = Wall(out var sr);
        var audio = wall.AddComponent<AudioSource>();
        var d = wall.AddComponent<Destructible>().SetField("debrisPrefab", debris).SetField("hitSound", Clip()).SetField("destroySound", Clip());
        var hp = new List<float>();
        int broken = 0;
        d.OnDamaged.AddListener((h, max) => hp.Add(h));
        d.OnDestroyed.AddListener(() => broken++);
        // Taking 20 damage leaves 30, so the wall starts at 50. The flash turns the sprite white,
        // and it is red again by 0.15 s.
        d.TakeDamage(20f, new Vector2(1f, 2f), Vector2.left, 9f);
        Assert.Equal(30f, d.CurrentHealth);
        Assert.Equal(Color.white, sr.color);
        Run(0.15f);
        Assert.Equal(Color.red, sr.color);
        // 40 damage is more than the 30 left, so the reported health stops at 0 and the wall
        // breaks.
        d.TakeDamage(40f, new Vector2(1f, 2f), Vector2.left, 9f);
        d.TakeDamage(5f); // already broken: ignored
        Assert.Equal(new[] { 30f, 0f }, hp);
        Assert.Equal(1, broken);
        // The three one-shots on the wall's own AudioSource come from the two hits and the break.
        Assert.Equal(3, audio.oneShotCount);
        // One step later the wall is gone, leaving five debris copies and one break effect at the
        // hit point.
        Engine.Step();
        Assert.True(wall == null);
        Assert.Equal(5, Named("Debris(Clone)").Length);
        Transform fx = Assert.Single(Named("WallBreak(Clone)")).transform;
        Assert.Equal(new Vector3(1f, 2f, 0f), fx.position);
        Assert.Equal(0.6f, fx.localScale.x, 4); // weak hit: floor of 0.6
    }

    [Fact]
    public void NewHitRestartsFlashAndLoneWallPlaysBreakSoundInWorld()
    {
        new GameObject("Particles").AddComponent<ParticleManager>().SetField("wallBreakPrefab", MakePrefab("WallBreak"));
        var d = Wall(out var sr).AddComponent<Destructible>().SetField("destroySound", Clip()).SetField("spawnWallBreakParticles", false);
        d.TakeDamage(10f);
        // The second hit at 0.07 s restarts the flash, so the sprite is still white at 0.14 s and
        // turns red by 0.19 s.
        Run(0.07f);
        d.TakeDamage(10f);
        Run(0.07f);
        Assert.Equal(Color.white, sr.color); // the first flash does not revert early
        Run(0.05f);
        Assert.Equal(Color.red, sr.color);
        // With no AudioSource on the wall, the break sound plays through Unity's temporary "One
        // shot audio" object. Because spawnWallBreakParticles is off, no break effect is made.
        d.TakeDamage(100f);
        Engine.Step();
        Assert.True(Assert.Single(Named("One shot audio")).GetComponent<AudioSource>().isPlaying);
        Assert.Empty(Named("WallBreak(Clone)"));
    }

    [Theory]
    [InlineData("Blood")]
    [InlineData("Sparks")]
    [InlineData("WallBreak")]
    public void ParticleEffectSpawnsTurnedScaledAndExpires(string kind)
    {
        var pm = new GameObject("Particles").AddComponent<ParticleManager>();
        foreach (var k in new[] { "Blood", "Sparks", "WallBreak" })
        {
            var prefab = MakePrefab(k);
            prefab.transform.localScale = new Vector3(2f, 2f, 1f);
            // The fields bloodPrefab, sparksPrefab and wallBreakPrefab are set by lowering the
            // first letter of each kind.
            pm.SetField(char.ToLower(k[0]) + k.Substring(1) + "Prefab", prefab);
        }
        // Each Spawn method is called by reflection with position (1, 2), direction right and
        // scale 0.5.
        typeof(ParticleManager).GetMethod("Spawn" + kind).Invoke(pm, new object[] { new Vector2(1f, 2f), Vector2.right, 0.5f });
        Transform fx = Assert.Single(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name.EndsWith("(Clone)")).transform;
        Assert.Equal(kind + "(Clone)", fx.name);
        Assert.Equal(new Vector3(1f, 2f, 0f), fx.position);
        Assert.True(fx.up == Vector3.right);
        // The prefab's scale (2, 2, 1) times 0.5 gives (1, 1, 0.5), and the effect is turned so
        // that its up points along the direction.
        Assert.Equal(new Vector3(1f, 1f, 0.5f), fx.localScale);
        Run(1.4f);
        Assert.True(fx != null);
        Run(0.2f);
        Assert.True(fx == null);
    }

    [Fact]
    public void ParticleManagerWithoutPrefabsSpawnsNothing()
    {
        var pm = new GameObject("Particles").AddComponent<ParticleManager>();
        pm.SpawnBlood(Vector2.zero, Vector2.up, 1f);
        pm.SpawnSparks(Vector2.zero, Vector2.up, 1f);
        pm.SpawnWallBreak(Vector2.zero, Vector2.up, 1f);
        // Only the manager's own object exists, so none of the three calls created anything.
        Assert.Single(Resources.FindObjectsOfTypeAll<GameObject>());
    }

    static float[] Xs(Transform parent) =>
        Enumerable.Range(0, parent.childCount).Select(i => parent.GetChild(i).position.x).OrderBy(x => x).ToArray();

    [Fact]
    public void GroundLaysSegmentsAroundTheCameraAndMovesThemAlong()
    {
        var cam = MakeCamera();
        var seg = MakePrefab("Segment");
        seg.AddComponent<BoxCollider2D>().size = new Vector2(20f, 1f);
        var gen = new GameObject("Ground").AddComponent<InfiniteGroundGenerator>();
        gen.groundSegmentPrefab = seg;
        Engine.Step();
        // Seven segments 20 apart are centred on the camera at x = 0, three on each side, and
        // placed at y = -3.
        Assert.Equal(new[] { -60f, -40f, -20f, 0f, 20f, 40f, 60f }, Xs(gen.transform));
        Assert.Equal(-3f, gen.transform.GetChild(0).position.y);
        cam.transform.position = new Vector3(45f, 0f, -10f);
        Engine.Step();
        // With the camera at 45 the row recentres on 40: 45 / 20 = 2.25 lands on the second
        // multiple of 20, so the row spans -20 to 100.
        Assert.Equal(new[] { -20f, 0f, 20f, 40f, 60f, 80f, 100f }, Xs(gen.transform));
    }

    [Fact]
    public void GroundUsesChildTemplateAndSegmentWidthOrSwitchesOff()
    {
        MakeCamera();
        var gen = new GameObject("Ground").AddComponent<InfiniteGroundGenerator>();
        new GameObject("Segment").transform.SetParent(gen.transform); // nothing to measure
        gen.segmentCount = 4;
        // The child has no collider to measure, so it serves as the template and the set
        // segmentWidth of 10 spaces the copies.
        gen.segmentWidth = 10f;
        // A generator with neither a prefab nor a child turns itself off.
        var empty = new GameObject("Empty").AddComponent<InfiniteGroundGenerator>();
        Engine.Step();
        Assert.Equal(new[] { -20f, -10f, 0f, 10f }, Xs(gen.transform)); // even count: extra one on the left
        Assert.False(empty.enabled);
    }

    static Parallax Backdrop()
    {
        var go = new GameObject("Sky");
        go.transform.position = new Vector3(0f, 1f, 5f);
        // At Unity's default 100 pixels per unit, the 2000-pixel sprite is 20 units wide, which is
        // the tile spacing seen below.
        go.AddComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(2000, 10), new Rect(0f, 0f, 2000f, 10f), Vector2.zero);
        return go.AddComponent<Parallax>();
    }

    static Vector3[] Skies() =>
        Resources.FindObjectsOfTypeAll<SpriteRenderer>().Select(r => r.transform.position).OrderBy(p => p.x).ToArray();

    [Fact]
    public void ParallaxTilesCopiesAroundTheCameraAndSlidesSlowerThanIt()
    {
        var cam = MakeCamera();
        Backdrop();
        Engine.Step();
        Engine.Step();
        Assert.Single(Resources.FindObjectsOfTypeAll<Parallax>()); // copies lose theirs before Start
        Assert.Equal(new[] { -40f, -20f, 0f, 20f, 40f }, Skies().Select(p => p.x));
        cam.transform.position = new Vector3(65f, 0f, -10f);
        Engine.Step();
        // The backdrop shifts by 0.8 × 65 = 52, and the five tiles sit at 52 plus multiples of 20,
        // centred on 72, the tile nearest the camera at 65.
        Assert.Equal(new[] { 32f, 52f, 72f, 92f, 112f }, Skies().Select(p => p.x)); // at 0.8 x 65, around the camera
        Assert.All(Skies(), p => Assert.Equal(new Vector3(p.x, 1f, 5f), p));
    }

    [Fact]
    public void ParallaxFollowsCameraHeightAtItsYStrength()
    {
        var cam = MakeCamera();
        Backdrop().parallaxStrengthY = 0.5f;
        Engine.Step();
        cam.transform.position = new Vector3(1f, 4f, -10f);
        Engine.Step();
        // The camera rises by 4, and half of that is added to the start height of 1, giving 3.
        Assert.All(Skies(), p => Assert.Equal(3f, p.y, 4));
    }

    [Fact]
    public void ParallaxWithoutTilingStaysInPlace()
    {
        MakeCamera();
        Parallax sky = Backdrop();
        sky.infiniteHorizontal = false;
        Engine.Step();
        Assert.Equal(0f, sky.transform.position.x);
    }

    static float Amount(Material m) => m.GetFloat(Shader.PropertyToID("_FlashAmount"));

    [Fact]
    public void FlashRisesToFullThenFadesToZeroWhilePaused()
    {
        var flash = new GameObject("Enemy").AddComponent<FlashEffect>();
        Material mat = flash.GetComponent<SpriteRenderer>().material;
        // Time is stopped, and the flash still advances while timeScale is 0.
        Time.timeScale = 0f;
        flash.Flash(0.5f, Color.red);
        Assert.Equal(Color.red, mat.GetColor(Shader.PropertyToID("_FlashColor")));
        var seen = new List<float>();
        for (int i = 0; i < 40; i++)
        {
            Engine.Step();
            seen.Add(Amount(mat));
        }
        // The amount climbs from under 0.5 to at least 1, is partway down by step 20, and is back
        // at 0 by step 40.
        Assert.InRange(seen[0], 0.05f, 0.5f);
        Assert.True(seen.Max() >= 1f);
        Assert.InRange(seen[20], 0.2f, 0.8f);
        Assert.Equal(0f, seen[39]);
    }

    [Fact]
    public void HardFlashHoldsForItsDurationAndResetStopsFlash()
    {
        // With smoothFade off, the amount stays at 1 for the whole 0.2 s and then drops to 0.
        var flash = new GameObject("Enemy").AddComponent<FlashEffect>().SetField("smoothFade", false);
        Material mat = flash.GetComponent<SpriteRenderer>().material;
        flash.Flash(0.2f);
        Assert.Equal(1f, Amount(mat));
        Run(0.15f);
        Assert.Equal(1f, Amount(mat));
        Run(0.1f);
        Assert.Equal(0f, Amount(mat));
        flash.SetField("smoothFade", true).Flash();
        Engine.Step();
        // ResetFlash, one step into a smooth flash, sets the amount to 0, and it stays there
        // afterwards.
        flash.ResetFlash();
        Assert.Equal(0f, Amount(mat));
        Run(0.05f);
        Assert.Equal(0f, Amount(mat));
    }

    [Fact]
    public void BalanceTurnsBodyUprightTheShortWay()
    {
        var go = new GameObject("Body");
        var rb = go.AddComponent<Rigidbody2D>();
        // Going from 170 to -170 is 20 degrees forward through 180 rather than 340 back, so the
        // rotation rises, reaching 174 after two steps.
        rb.rotation = 170f;
        var balance = go.AddComponent<Balance>();
        balance.rb = rb;
        balance.targetRotation = -170f;
        balance.force = 10f;
        Engine.Step();
        Engine.Step();
        Assert.Equal(174f, rb.rotation, 2);
        Run(2f);
        // DeltaAngle treats -170 and 190 as the same angle, so the check holds however the final
        // value is wrapped.
        Assert.Equal(0f, Mathf.DeltaAngle(rb.rotation, -170f), 2);
    }
}
