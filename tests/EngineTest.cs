using UnityEngine;
using Xunit;

// Every test shares the stand-in's one world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Base of every test: a fresh, empty world, and builders for the pieces a scene holds.
/// </summary>
public abstract class EngineTest
{
    protected const int GroundLayer = 8;
    protected const int GroundMask = 1 << GroundLayer;

    protected EngineTest()
    {
        Engine.Reset();
    }

    /// <summary>Advances frames at 60 per second until the given real time has passed.</summary>
    protected static void Run(float seconds) => Engine.Run(seconds);

    protected static Camera MakeCamera(float x = 0f, float y = 0f)
    {
        var go = new GameObject("Main Camera");
        go.transform.position = new Vector3(x, y, -10f);
        return go.AddComponent<Camera>();
    }

    /// <summary>A static box on the ground layer whose top is at y + 0.5.</summary>
    protected static GameObject MakeGround(float x = 0f, float y = -3f, float width = 400f)
    {
        var go = new GameObject("Ground") { layer = GroundLayer };
        go.transform.position = new Vector3(x, y, 0f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(width, 1f);
        return go;
    }

    protected static HeroController MakeHero(float x = 0f, float y = -2f)
    {
        var go = new GameObject("Hero");
        go.transform.position = new Vector3(x, y, 0f);
        go.AddComponent<BoxCollider2D>();
        return go.AddComponent<HeroController>().SetField("wallLayer", GroundMask);
    }

    /// <summary>An object kept under an inactive holder, as a prefab asset is: its scripts never run.</summary>
    protected static GameObject MakePrefab(string name)
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform);
        return go;
    }

    /// <summary>An enemy prefab: body, solid box, trigger reach, sprite with flash, health and the given brain.</summary>
    protected static GameObject MakeEnemyPrefab<TBrain>(string name) where TBrain : Component
    {
        GameObject go = MakePrefab(name);
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<BoxCollider2D>();
        var reach = go.AddComponent<CircleCollider2D>();
        reach.isTrigger = true;
        reach.radius = 0.8f;
        go.AddComponent<FlashEffect>();
        go.AddComponent<TBrain>();
        return go;
    }

    /// <summary>
    /// An AudioManager with one clip per category, one-shots stacked (no overlap rule), so each
    /// accepted play counts on its source: [0] swing, [1] hit, [2] impact, [3] slice, [4] scream.
    /// </summary>
    protected static AudioSource[] MakeAudio()
    {
        var audio = new GameObject("Audio").AddComponent<AudioManager>();
        foreach (string list in new[] { "swordSwings", "swordHits", "swordImpacts", "swordSlices", "heroScreams" })
            audio.SetField(list, new System.Collections.Generic.List<AudioClip> { AudioClip.Create(list, 100, 1, 1000, false) });
        audio.SetField("preventOverlapPerCategory", false);
        return audio.GetComponents<AudioSource>();
    }

    /// <summary>Puts the mouse over a world point of the main camera.</summary>
    protected static void Aim(float x, float y) =>
        UnityEngine.InputSystem.Mouse.current.position.value = Camera.main.WorldToScreenPoint(new Vector3(x, y, 0f));

    /// <summary>A mouse-driven sword blade (0.2 x 1 box) with the mouse already over it; needs a camera.</summary>
    protected static SwordController MakeSword(float x, float y)
    {
        var go = new GameObject("Sword");
        go.transform.position = new Vector3(x, y, 0f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(0.2f, 1f);
        Aim(x, y);
        return go.AddComponent<SwordController>().SetField("groundLayer", GroundMask);
    }
}
