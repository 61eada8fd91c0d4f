using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The game's scenes, built in code as the engine would load them from scene files: the main
/// menu, Level1..Level5 and the endless mode. Placeholder art only: blank sprites, silent clips.
/// </summary>
public static class Scenes
{
    public const int LevelCount = 5;
    public const int GroundLayer = 8;
    public const int DestructibleLayer = 10;
    const float GroundTop = -2.5f;

    /// <summary>Lists the scenes in build order and builds each one when it is loaded.</summary>
    public static void Register()
    {
        SceneManager.scenesInBuild.Add("MainMenu");
        for (int n = 1; n <= LevelCount; n++) SceneManager.scenesInBuild.Add("Level" + n);
        SceneManager.scenesInBuild.Add("EndlessMode");
        SceneManager.sceneLoaded += Build;
    }

    public static void Build(Scene scene)
    {
        if (scene.name == "MainMenu") BuildMainMenu();
        else if (scene.name == "EndlessMode") BuildPlay(0);
        else if (scene.name.StartsWith("Level") && int.TryParse(scene.name.Substring(5), out int n)) BuildPlay(n);
    }

    /// <summary>The finish line's X for a level: farther for higher levels.</summary>
    public static float FinishX(int level) => 40f + 20f * level;

    static void BuildMainMenu()
    {
        Canvas canvas = MakeCanvas();
        MainMenu menu = canvas.gameObject.AddComponent<MainMenu>();
        Image panel = Panel("LevelSelectPanel", canvas.transform);
        menu.levelSelectPanel = panel.gameObject;
        panel.gameObject.SetActive(false);

        LevelSelector selector = panel.gameObject.AddComponent<LevelSelector>();
        selector.levelButtons = new Button[LevelCount];
        for (int i = 0; i < LevelCount; i++)
        {
            int level = i + 1;
            selector.levelButtons[i] = MakeButton("Level" + level + "Button", panel.transform, () => selector.LoadLevel(level));
        }
        MakeButton("EndlessButton", panel.transform, selector.LoadEndlessMode);
        MakeButton("BackButton", panel.transform, menu.CloseLevelSelect);
        MakeButton("PlayButton", canvas.transform, menu.OpenLevelSelect);
        MakeButton("QuitButton", canvas.transform, menu.QuitGame);
    }

    /// <summary>A level (1..5) or, for 0, the endless mode.</summary>
    static void BuildPlay(int level)
    {
        bool endless = level == 0;
        Transform prefabs = new GameObject("Prefabs").transform;
        prefabs.gameObject.SetActive(false);

        var cameraObject = new GameObject("Main Camera", typeof(Camera));
        cameraObject.transform.position = new Vector3(0f, 0f, -10f);

        HeroController hero = BuildHero(out Rigidbody2D heroBody);
        BuildSword(hero, heroBody);
        cameraObject.AddComponent<CameraFollow>().SetField("target", hero.transform);
        BuildGround();
        BuildParallax();

        new GameObject("GameManager", typeof(GameManager));
        new GameObject("ScoreManager", typeof(ScoreManager));
        BuildAudio();
        new GameObject("GameFeelManager", typeof(GameFeelManager));
        new GameObject("ParticleManager").AddComponent<ParticleManager>()
            .SetField("bloodPrefab", Effect("Blood", prefabs))
            .SetField("sparksPrefab", Effect("Sparks", prefabs))
            .SetField("wallBreakPrefab", Effect("WallBreak", prefabs));

        GameObject runner = Enemy<EnemyRunner>("Runner", prefabs);
        GameObject archer = Enemy<EnemyArcher>("Archer", prefabs);
        WaveManager waves = new GameObject("WaveManager").AddComponent<WaveManager>()
            .SetField("offScreenDamage", 5)
            .SetField("useFixedY", true)
            .SetField("fixedSpawnY", GroundTop + 0.5f);

        if (endless)
        {
            waves.SetField("useTriggerBasedSpawn", false).SetField("endlessWaves", true);
            waves.AddEnemyType(runner, 10, 1);
            waves.AddEnemyType(archer, 5, 2);
        }
        else
        {
            for (float x = 12f; x < FinishX(level) - 5f; x += 16f)
                BuildSpawnTrigger(x, runner, 1 + level / 2, archer);
            BuildWall(30f);
            var finish = new GameObject("FinishLine");
            finish.transform.position = new Vector3(FinishX(level), 2.5f, 0f);
            finish.AddComponent<FinishLine>();
        }

        BuildHud();
    }

    static HeroController BuildHero(out Rigidbody2D body)
    {
        var go = new GameObject("Hero");
        go.transform.position = new Vector3(0f, GroundTop + 0.5f, 0f);
        go.AddComponent<SpriteRenderer>().sprite = Blank(1f, 1f);
        go.AddComponent<BoxCollider2D>();
        body = go.AddComponent<Rigidbody2D>();
        return go.AddComponent<HeroController>().SetField("wallLayer", (1 << GroundLayer) | (1 << DestructibleLayer));
    }

    static void BuildSword(HeroController hero, Rigidbody2D heroBody)
    {
        var go = new GameObject("Sword");
        go.transform.position = hero.transform.position + new Vector3(1.5f, 0.5f, 0f);
        go.AddComponent<SpriteRenderer>().sprite = Blank(0.2f, 2f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(0.2f, 2f);
        Rigidbody2D body = go.AddComponent<Rigidbody2D>();
        body.mass = 3f;
        hero.SetField("swordRigidbody", body);
        go.AddComponent<SwordController>().SetField("tetherPoint", hero.transform).SetField("groundLayer", 1 << GroundLayer);
        go.AddComponent<SwordDamage>();
        go.AddComponent<SwordImpact>()
            .SetField("heroRigidbody", heroBody)
            .SetField("groundLayer", 1 << GroundLayer)
            .SetField("destructibleLayer", 1 << DestructibleLayer);
        go.AddComponent<SwordLeverage>().SetField("heroRigidbody", heroBody).SetField("groundLayer", 1 << GroundLayer);
        go.AddComponent<SwordPhysicsMaterial>();

        var trail = new GameObject("Trail");
        trail.transform.SetParent(go.transform, false);
        trail.AddComponent<SwordTrailController>();
    }

    static void BuildGround()
    {
        var generator = new GameObject("Ground");
        var segment = new GameObject("Segment") { layer = GroundLayer };
        segment.transform.SetParent(generator.transform, false);
        segment.AddComponent<SpriteRenderer>().sprite = Blank(20f, 1f);
        segment.AddComponent<BoxCollider2D>().size = new Vector2(20f, 1f);
        generator.AddComponent<InfiniteGroundGenerator>().groundY = GroundTop - 0.5f;
    }

    static void BuildParallax()
    {
        var layer = new GameObject("Background");
        layer.transform.position = new Vector3(0f, 1f, 5f);
        layer.AddComponent<SpriteRenderer>().sprite = Blank(20f, 10f);
        layer.AddComponent<Parallax>();
    }

    /// <summary>The AudioManager with one silent clip in every list.</summary>
    public static AudioManager BuildAudio()
    {
        AudioManager audio = new GameObject("AudioManager").AddComponent<AudioManager>();
        foreach (string list in new[] { "swordSwings", "swordHits", "swordImpacts", "swordSlices", "heroScreams", "projectileDeflects", "musicTracks" })
            audio.GetField<List<AudioClip>>(list).Add(AudioClip.Create(list, 4410, 1, 44100, false));
        return audio;
    }

    static GameObject Effect(string name, Transform prefabs)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs, false);
        go.AddComponent<SpriteRenderer>().sprite = Blank(0.5f, 0.5f);
        return go;
    }

    /// <summary>An enemy prefab: body, solid box, trigger reach, sprite with flash, health and the given brain.</summary>
    public static GameObject Enemy<TBrain>(string name, Transform prefabs) where TBrain : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs, false);
        go.AddComponent<SpriteRenderer>().sprite = Blank(1f, 1f);
        go.AddComponent<BoxCollider2D>();
        var reach = go.AddComponent<CircleCollider2D>();
        reach.isTrigger = true;
        reach.radius = 0.8f;
        go.AddComponent<FlashEffect>();
        go.AddComponent<TBrain>();
        return go;
    }

    static void BuildSpawnTrigger(float x, GameObject runner, int runners, GameObject archer)
    {
        var go = new GameObject("SpawnTrigger");
        go.transform.position = new Vector3(x, 0f, 0f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(1f, 20f);
        SpawnTrigger trigger = go.AddComponent<SpawnTrigger>().SetField("fixedSpawnY", GroundTop + 0.5f);
        var list = trigger.GetField<List<SpawnTrigger.EnemySpawnData>>("enemiesToSpawn");
        list.Add(new SpawnTrigger.EnemySpawnData { prefab = runner, count = runners, spawnDelay = 0.5f });
        list.Add(new SpawnTrigger.EnemySpawnData { prefab = archer, count = 1 });
    }

    static void BuildWall(float x)
    {
        var go = new GameObject("Wall") { layer = DestructibleLayer };
        go.transform.position = new Vector3(x, GroundTop + 2f, 0f);
        go.AddComponent<SpriteRenderer>().sprite = Blank(1f, 4f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(1f, 4f);
        go.AddComponent<Destructible>();
    }

    static void BuildHud()
    {
        Canvas canvas = MakeCanvas();
        GameUI ui = canvas.gameObject.AddComponent<GameUI>();
        Image healthBar = Panel("HealthBar", canvas.transform, -700f, 480f);
        Image progressBar = Panel("ProgressBar", canvas.transform, 0f, 480f);
        ui.SetField("healthBar", healthBar)
            .SetField("healthText", Text("HealthText", healthBar.transform, ""))
            .SetField("progressBar", progressBar)
            .SetField("progressText", Text("ProgressText", progressBar.transform, ""))
            .SetField("backstabWarningText", Text("BackstabWarning", canvas.transform, ""));
        Text("ScoreText", canvas.transform, "").rectTransform.anchoredPosition = new Vector2(700f, 480f);

        Image gameOver = Panel("GameOverPanel", canvas.transform);
        ui.SetField("gameOverPanel", gameOver.gameObject).SetField("gameOverText", Text("GameOverText", gameOver.transform, "Game Over"));
        MakeButton("RestartButton", gameOver.transform, ui.OnRestartButtonClicked);
        MakeButton("MenuButton", gameOver.transform, ui.OnMainMenuButtonClicked);

        Image victory = Panel("VictoryPanel", canvas.transform);
        ui.SetField("victoryPanel", victory.gameObject).SetField("victoryText", Text("VictoryText", victory.transform, "Победа!"));
        MakeButton("NextLevelButton", victory.transform, ui.OnNextLevelButtonClicked);
        MakeButton("MenuButton", victory.transform, ui.OnMainMenuButtonClicked);

        Image pause = Panel("PausePanel", canvas.transform);
        ui.SetField("pausePanel", pause.gameObject);
        MakeButton("ResumeButton", pause.transform, ui.OnResumeButtonClicked);
        MakeButton("MenuButton", pause.transform, ui.OnMainMenuButtonClicked);
    }

    static Canvas MakeCanvas()
    {
        Canvas canvas = new GameObject("Canvas").AddComponent<Canvas>();
        canvas.transform.position = new Vector3(960f, 540f, 0f);
        return canvas;
    }

    static Image Panel(string name, Transform parent, float x = 0f, float y = 0f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        Image image = go.AddComponent<Image>();
        image.rectTransform.anchoredPosition = new Vector2(x, y);
        return image;
    }

    static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    static Button MakeButton(string name, Transform parent, UnityAction onClick)
    {
        Button button = Panel(name, parent).gameObject.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }

    /// <summary>A blank sprite of the given size in units (16 pixels a unit).</summary>
    static Sprite Blank(float width, float height)
    {
        var texture = new Texture2D(Mathf.CeilToInt(width * 16f), Mathf.CeilToInt(height * 16f));
        return Sprite.Create(texture, new Rect(0f, 0f, width * 16f, height * 16f), new Vector2(0.5f, 0.5f), 16f);
    }
}
