/*
 * Plays whole scenes as the game builds them through Scenes and checks the game loop. This covers
 * victory at the finish line and the saved LevelReached, game over and restart, the level order,
 * the HUD's health, distance, wave and score displays, and pausing with Esc. Play registers the
 * scenes and requests a load. The first step carries out the load at the end of the frame, and the
 * second runs the new scene. Hud and Click reach the canvas's named children, including hidden
 * panels, and buttons are pressed by invoking onClick directly.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class GameFlowTests : EngineTest
{
    // Loads a scene of the game as the start builds it and lets its scripts start.
    static HeroController Play(string scene)
    {
        Scenes.Register();
        // LoadScene only records the name; the following Step carries out the load.
        SceneManager.LoadScene(scene);
        Engine.Step();
        Engine.Step();
        return Object.FindFirstObjectByType<HeroController>();
    }

    static T Hud<T>(string name) where T : Component =>
        Object.FindFirstObjectByType<GameUI>().GetComponentsInChildren<T>(true).First(c => c.name == name);

    /// <summary>
    /// Invokes the button's onClick directly, without checking whether the button is interactable.
    /// </summary>
    static void Click(string button) => Hud<Button>(button).onClick.Invoke();

    /// <summary>
    /// -2 is the hero's standing height; only x changes.
    /// </summary>
    static void Teleport(HeroController hero, float x) => hero.transform.position = new Vector3(x, -2f, 0f);

    static string ActiveScene => SceneManager.GetActiveScene().name;

    [Fact]
    public void ReachingTheFinishWinsUnlocksTheNextLevelAndItsButtonLoadsIt()
    {
        var hero = Play("Level1");
        var game = GameManager.Instance;
        int wins = 0;
        game.OnVictory.AddListener(() => wins++);
        Assert.True(game.IsPlaying);
        // The finish line's first drawn point sits exactly at the level's finish x.
        Assert.Equal(Scenes.FinishX(1), Object.FindFirstObjectByType<FinishLine>().GetComponent<LineRenderer>().positions[0].x);
        Teleport(hero, Scenes.FinishX(1) + 1f);
        Engine.Step();
        Engine.Step();
        // Two frames after the hero passes the finish, victory has fired exactly once.
        Assert.Equal(1, wins);
        Assert.False(game.IsPlaying);
        // Beating level 1 saves level 2 as reached.
        Assert.Equal(2, PlayerPrefs.GetInt("LevelReached", 1));
        Assert.True(Hud<Image>("VictoryPanel").gameObject.activeSelf);
        Assert.Equal(0f, Time.timeScale);

        Click("NextLevelButton");
        // One frame lets the requested load of Level2 take place.
        Engine.Step();
        Assert.Equal("Level2", ActiveScene);
        Assert.True(GameManager.Instance.IsPlaying);
        Assert.Equal(1f, Time.timeScale);
    }

    [Theory]
    [InlineData(1, 4, 4)]
    [InlineData(3, 2, 4)]
    public void VictoryRaisesLevelReachedPastTheLevelButNeverLowersIt(int level, int saved, int expected)
    {
        PlayerPrefs.SetInt("LevelReached", saved);
        Teleport(Play("Level" + level), Scenes.FinishX(level) + 1f);
        Engine.Step();
        Assert.Equal(expected, PlayerPrefs.GetInt("LevelReached", 1));
    }

    [Fact]
    public void HeroDeathEndsTheGameOnceAndRestartReloadsTheLevel()
    {
        var hero = Play("Level2");
        var game = GameManager.Instance;
        int overs = 0, wins = 0;
        game.OnGameOver.AddListener(() => overs++);
        game.OnVictory.AddListener(() => wins++);
        hero.TakeDamage(60);
        Engine.Step();
        // 60 damage leaves 40, so the game goes on.
        Assert.True(game.IsPlaying);
        hero.TakeDamage(60);
        // The second hit kills the hero, and game over fires at once, with no frame in between.
        Assert.Equal(1, overs);
        Assert.False(game.IsPlaying);
        Assert.True(Hud<Image>("GameOverPanel").gameObject.activeSelf);
        Assert.Equal(0f, Time.timeScale);

        Teleport(hero, Scenes.FinishX(2) + 1f); // no victory once the game is over
        Engine.Step();
        Assert.Equal(0, wins);
        // The game over blocks the victory, so LevelReached keeps its default of 1.
        Assert.Equal(1, PlayerPrefs.GetInt("LevelReached", 1));

        Click("RestartButton");
        Engine.Step();
        Assert.Equal("Level2", ActiveScene);
        Assert.True(GameManager.Instance.IsPlaying);
        Assert.Equal(1f, Time.timeScale);
    }

    [Theory]
    [InlineData("Level5", "MainMenu")]
    [InlineData("EndlessMode", "MainMenu")]
    public void NextLevelFollowsTheLevelOrderAndEndsInTheMenu(string scene, string next)
    {
        Play(scene);
        // Both the last level and endless mode lead to the main menu.
        GameManager.Instance.LoadNextLevelOrMainMenu();
        Engine.Step();
        Assert.Equal(next, ActiveScene);
    }

    [Fact]
    public void HudShowsHealthAndTheDistanceToTheFinish()
    {
        var hero = Play("Level1");
        var health = Hud<Image>("HealthBar");
        var progress = Hud<TextMeshProUGUI>("ProgressText");
        Assert.Equal("100 / 100", Hud<TextMeshProUGUI>("HealthText").text);
        Assert.Equal("До финиша: 0%", progress.text); // trigger mode shows the distance, not waves
        Assert.False(Hud<TextMeshProUGUI>("ScoreText").gameObject.activeSelf); // score only in endless

        hero.TakeDamage(80);
        Assert.Equal("20 / 100", Hud<TextMeshProUGUI>("HealthText").text);
        Engine.Step();
        // One frame after the drop to 20, the bar is still above 0.9 because it eases down.
        Assert.True(health.fillAmount > 0.9f); // eases down
        Run(2f);
        // After 2 s the bar has settled at 20 / 100.
        Assert.Equal(0.2f, health.fillAmount, 3);
        Assert.Equal(1f / 3f, health.color.r, 2); // below 30%: two thirds of the way from red to green
        Assert.Equal(2f / 3f, health.color.g, 2);

        Teleport(hero, 19.8f); // a third of the way to the finish at 60
        Engine.Step();
        Assert.InRange(GameManager.Instance.GetProgress(), 0.33f, 0.334f);
        Assert.Equal("До финиша: 33%", progress.text);
        // The progress bar shows the same value as GetProgress.
        Assert.Equal(GameManager.Instance.GetProgress(), Hud<Image>("ProgressBar").fillAmount);
        Teleport(hero, Scenes.FinishX(1) - 0.25f);
        Engine.Step();
        Assert.Equal("Финиш!", progress.text);
        // Standing 0.25 short of the finish shows the finish text but does not yet win.
        Assert.True(GameManager.Instance.IsPlaying);
    }

    [Fact]
    public void EndlessHudShowsTheWaveAndCountsTheScoreUpWithEffects()
    {
        Play("EndlessMode");
        var score = Hud<TextMeshProUGUI>("ScoreText");
        Assert.True(score.gameObject.activeSelf);
        Assert.Equal("Волна 1", Hud<TextMeshProUGUI>("ProgressText").text);
        // In endless mode the progress line shows the wave, and the bar is full.
        Assert.Equal(1f, Hud<Image>("ProgressBar").fillAmount);

        ScoreManager.Instance.AddScore(100);
        Engine.Step();
        Assert.Equal("Очки: 100", score.text); // the first points show at once
        ScoreManager.Instance.AddScore(1000);
        var canvas = Object.FindFirstObjectByType<GameUI>();
        // Each AddScore adds one popup and one ring burst under the canvas, so two calls give two
        // of each.
        Assert.Equal(2, canvas.GetComponentsInChildren<ScoreGainPopupUI>().Length);
        Assert.Equal(2, canvas.GetComponentsInChildren<ScoreRingBurstUI>().Length);
        Engine.Step();
        // Substring(6) skips the six-character label before the number; the display is partway
        // between 100 and 1100.
        Assert.InRange(int.Parse(score.text.Substring(6)), 101, 1099);
        Run(0.5f);
        // After 0.5 s the count has reached the full 1100.
        Assert.Equal("Очки: 1100", score.text);
    }

    [Fact]
    public void WaveModeHudCountsWavesThenShowsTheDistance()
    {
        MakeCamera();
        new GameObject("GameManager", typeof(GameManager));
        // One enemy per wave, the first after 1 s and the next 0.5 s apart, with a 0.5 s pause
        // between the two waves.
        var waves = new GameObject("WaveManager").AddComponent<WaveManager>().SetField("useTriggerBasedSpawn", false)
            .SetField("totalWaves", 2).SetField("enemiesPerWave", 1).SetField("startDelay", 1f)
            .SetField("spawnInterval", 0.5f).SetField("wavePause", 0.5f);
        waves.AddEnemyType(MakeEnemyPrefab<EnemyHealth>("Slime"));
        var enemies = new System.Collections.Generic.List<GameObject>();
        waves.OnEnemySpawned.AddListener(enemies.Add);
        var progress = MakeHud("progressText")[0];
        Run(0.5f);
        // Wave 1 already shows at 0.5 s, before its first enemy appears.
        Assert.Equal("Волна 1/2", progress.text);
        Run(1.7f); // wave 2 begins at 2 s
        Assert.Equal("Волна 2/2", progress.text);
        foreach (GameObject enemy in enemies) enemy.GetComponent<EnemyHealth>().InstantKill();
        Run(1f); // all spawned and none alive
        // Once every wave has spawned and no enemy is alive, the HUD switches back to the
        // distance.
        Assert.Equal("До финиша: 0%", progress.text);
    }

    [Fact]
    public void EscPausesAndResumesButNotBehindTheEndScreens()
    {
        var hero = Play("Level1");
        var pause = Hud<Image>("PausePanel").gameObject;
        Keyboard.Press("escape");
        // The press is handled at once: the panel shows and time stops with no frame in between.
        Assert.True(pause.activeSelf);
        Assert.Equal(0f, Time.timeScale);
        float x = hero.transform.position.x;
        Run(0.5f);
        // While paused, the hero does not move.
        Assert.Equal(x, hero.transform.position.x);
        Click("ResumeButton");
        Assert.False(pause.activeSelf);
        Assert.Equal(1f, Time.timeScale);
        Keyboard.Press("escape");
        Keyboard.Press("escape");
        Assert.False(pause.activeSelf);
        // A second Esc closes the pause again, so two presses leave the game running.
        Assert.Equal(1f, Time.timeScale);

        hero.TakeDamage(100);
        Keyboard.Press("escape");
        Assert.False(pause.activeSelf);
        // After death Esc opens no pause panel, and time stays frozen by the game over.
        Assert.Equal(0f, Time.timeScale);
        Click("MenuButton");
        Engine.Step();
        Assert.Equal("MainMenu", ActiveScene);
        // Going to the menu restores normal time.
        Assert.Equal(1f, Time.timeScale);
    }
}
