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

    /// <summary>A hero on a kinematic body: he stays where he is put, yet still touches triggers and enemies.</summary>
    protected static HeroController MakeStillHero(float x, float y = -2f)
    {
        HeroController hero = MakeHero(x, y);
        hero.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        return hero;
    }

    /// <summary>A canvas with a GameUI whose named text fields (e.g. "progressText") hold the returned texts.</summary>
    protected static TMPro.TextMeshProUGUI[] MakeHud(params string[] textFields)
    {
        var ui = new GameObject("Canvas", typeof(Canvas)).AddComponent<GameUI>();
        var texts = new TMPro.TextMeshProUGUI[textFields.Length];
        for (int i = 0; i < texts.Length; i++)
        {
            texts[i] = new GameObject(textFields[i]).AddComponent<TMPro.TextMeshProUGUI>();
            texts[i].transform.SetParent(ui.transform);
            ui.SetField(textFields[i], texts[i]);
        }
        return texts;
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

    /// <summary>An enemy prefab as the levels hold it.</summary>
    protected static GameObject MakeEnemyPrefab<TBrain>(string name) where TBrain : Component
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        return Scenes.Enemy<TBrain>(name, holder.transform);
    }

    /// <summary>Puts the mouse over a world point of the main camera.</summary>
    protected static void Aim(float x, float y) =>
        UnityEngine.InputSystem.Mouse.current.position.value = Camera.main.WorldToScreenPoint(new Vector3(x, y, 0f));

    /// <summary>A 0.2 x 2 sword on a body, following the mouse, that knows the ground layer.</summary>
    protected static SwordController MakeSword(float x, float y)
    {
        var go = new GameObject("Sword");
        go.transform.position = new Vector3(x, y, 0f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(0.2f, 2f);
        Aim(x, y);
        return go.AddComponent<SwordController>().SetField("groundLayer", GroundMask);
    }

    /// <summary>The levels' AudioManager; its sources in category order (swing, hit, impact, slice, scream, music, deflect).</summary>
    protected static AudioSource[] MakeAudio() => Scenes.BuildAudio().GetComponents<AudioSource>();

    /// <summary>The levels' AudioManager with overlap allowed, so that every play adds up.</summary>
    protected static AudioSource[] CountingAudio()
    {
        var sources = MakeAudio();
        sources[0].GetComponent<AudioManager>().SetField("preventOverlapPerCategory", false);
        return sources;
    }
}
