/*
 * Drives the main menu, the level selector and four canvas UI effects through the test engine,
 * then checks what each one visibly leaves behind. The menu tests build the menu scene's objects
 * inside a sceneLoaded handler, so every reload of MainMenu recreates the buttons and the selector
 * in the fields the assertions read. Scene changes are checked only after Engine.Step, because
 * each load is expected to take effect at the end of the frame. The effect tests share a
 * camera-and-canvas setup with the target at (100, 1000), advance time with Run, and read the
 * effect's scale, its CanvasGroup alpha and the canvas's child count.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class MenuAndUiEffectsTests : EngineTest
{
    [Fact]
    public void MenuOpensAndClosesLevelSelectAndQuits()
    {
        var panel = new GameObject("LevelSelectPanel");
        // The panel starts inactive, so activeSelf being true afterwards can only come from
        // OpenLevelSelect.
        panel.SetActive(false);
        var menu = new GameObject("Menu").AddComponent<MainMenu>();
        menu.levelSelectPanel = panel;
        menu.OpenLevelSelect();
        Assert.True(panel.activeSelf);
        menu.CloseLevelSelect();
        Assert.False(panel.activeSelf);
        // Checked before QuitGame so that the later true is shown to come from that call.
        Assert.False(Application.quitRequested);
        menu.QuitGame();
        Assert.True(Application.quitRequested);
    }

    /// <summary>
    /// Reassigned by the sceneLoaded handler on every MainMenu load, so after ResetProgress reloads
    /// the menu these point at the rebuilt objects.
    /// </summary>
    LevelSelector selector;
    Button[] buttons;

    // The host builds the menu scene each time it loads, as the scene file would.
    void OpenMenuScene()
    {
        SceneManager.scenesInBuild.AddRange(new[] { "MainMenu", "Level1", "Level2" });
        SceneManager.sceneLoaded += s =>
        {
            // Only MainMenu rebuilds the menu; loading Level2 or EndlessMode leaves these fields
            // untouched.
            if (s.name != "MainMenu") return;
            // Buttons named Level1 to Level5, so array index 0 is level 1.
            buttons = Enumerable.Range(1, 5).Select(i => new GameObject("Level" + i).AddComponent<Button>()).ToArray();
            selector = new GameObject("LevelSelector").AddComponent<LevelSelector>();
            selector.levelButtons = buttons;
        };
        SceneManager.LoadScene("MainMenu");
        Engine.Step();
        // Stepped twice: the tests expect the load and the new selector's first frame to have both
        // run before they read the buttons.
        Engine.Step();
    }

    bool[] Unlocked => buttons.Select(b => b.interactable).ToArray();

    [Fact]
    public void LevelButtonsFollowSavedProgressAndLoadLevelAtFrameEnd()
    {
        PlayerPrefs.SetInt("LevelReached", 3);
        OpenMenuScene();
        // A saved LevelReached of 3 unlocks exactly the first three of the five buttons.
        Assert.Equal(new[] { true, true, true, false, false }, Unlocked);
        selector.LoadLevel(2);
        Engine.Step();
        Assert.Equal("Level2", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void ResetProgressWipesPrefsAndReloadsMenuAndEndlessLoads()
    {
        // A LevelReached of 9 is more than the five buttons, and the test expects all of them
        // unlocked without error.
        PlayerPrefs.SetInt("LevelReached", 9);
        PlayerPrefs.SetInt("Other", 1);
        OpenMenuScene();
        Assert.DoesNotContain(false, Unlocked);
        selector.ResetProgress();
        // Two steps again, one for the reload and one for the rebuilt selector to apply the
        // now-empty progress.
        Engine.Step();
        Engine.Step();
        // Other reads 0, so the reset wiped every preference and not only LevelReached.
        Assert.Equal(0, PlayerPrefs.GetInt("Other"));
        Assert.Equal(new[] { true, false, false, false, false }, Unlocked);
        selector.LoadEndlessMode();
        Engine.Step();
        Assert.Equal("EndlessMode", SceneManager.GetActiveScene().name);
    }

    /// <summary>
    /// The target is not parented to the canvas, so the canvas's children are only the effects that
    /// get spawned.
    /// </summary>
    static Canvas Hud(out RectTransform target)
    {
        MakeCamera();
        target = new GameObject("HealthBar").AddComponent<RectTransform>();
        target.position = new Vector3(100f, 1000f, 0f);
        return new GameObject("Canvas").AddComponent<Canvas>();
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void UiEffectAnimatesUnderCanvasWhilePausedThenRemovesItself(int kind)
    {
        Canvas canvas = Hud(out var target);
        // With the time scale at 0, any movement shows the effects run on unscaled time.
        Time.timeScale = 0f;
        if (kind == 0) HealFlyToUI.Create(canvas, target, Vector3.zero, 7, Color.green, 0.5f, 40f);
        if (kind == 1) HealOrbFlyToUI.Create(canvas, target, Vector3.zero, Color.green, 30f, 0.5f, 80f, 0f);
        if (kind == 2) ScoreGainPopupUI.Spawn(canvas, target, 5, Color.yellow, 0.5f, 38f, 30f);
        if (kind == 3) ScoreRingBurstUI.Spawn(canvas, target, Color.white, 40f, 0.5f, 0.8f, 1.6f, 0.2f);
        Transform fx = canvas.transform.GetChild(0);
        var cg = fx.GetComponent<CanvasGroup>();
        float scale = fx.localScale.x;
        Run(0.2f);
        Assert.NotEqual(scale, fx.localScale.x);
        Run(0.25f);
        // All four effects last 0.5 s. At 0.45 s each one is still present but fading, and by 0.55
        // s it has destroyed itself.
        Assert.InRange(cg.alpha, 0.01f, 0.5f);
        Assert.Equal(1, canvas.transform.childCount);
        Run(0.1f);
        Assert.Equal(0, canvas.transform.childCount);
    }

    [Fact]
    public void HealFliesFromWorldPointToTargetAndPopupRisesAboveAnchor()
    {
        Canvas canvas = Hud(out var target);
        var fly = HealFlyToUI.Create(canvas, target, new Vector3(2f, 0f, 0f), 7, Color.green, 0.5f, 40f);
        var rt = (RectTransform)fly.transform;
        Assert.Equal("+7", fly.GetComponent<TextMeshProUGUI>().text);
        // The world point (2, 0) is expected to land within 18.1 canvas units of (1176, 540).
        Assert.InRange(Vector2.Distance(rt.anchoredPosition, new Vector2(1176f, 540f)), 0f, 18.1f);
        ScoreGainPopupUI.Spawn(canvas, target, 5, Color.yellow, 0.5f, 38f, 30f);
        // Index 1, because the heal text made by Create is child 0.
        var popup = (RectTransform)canvas.transform.GetChild(1);
        Assert.Equal("+5", popup.GetComponent<TextMeshProUGUI>().text);
        float y0 = popup.anchoredPosition.y;
        Run(0.48f);
        Assert.InRange(Vector2.Distance(rt.anchoredPosition, new Vector2(100f, 1000f)), 0f, 10f);
        // After 0.48 s of the 0.5 s, the text is expected to be close to the target and the popup
        // to have risen its full 38.
        Assert.Equal(y0 + 38f, popup.anchoredPosition.y, 0);
    }

    [Fact]
    public void OrbWaitsHiddenForItsDelayAndMissingPartsBuildNothing()
    {
        Canvas canvas = Hud(out var target);
        // With a 0.2 s delay and 0.3 s of flight, the orb stays hidden and unmoved at 0.15 s, is
        // fully shown by 0.3 s, and is gone by 0.55 s.
        var orb = HealOrbFlyToUI.Create(canvas, target, Vector3.zero, Color.red, 30f, 0.3f, 80f, 0.2f);
        var cg = orb.GetComponent<CanvasGroup>();
        var rt = (RectTransform)orb.transform;
        Vector2 start = rt.anchoredPosition;
        Run(0.15f);
        Assert.Equal(0f, cg.alpha);
        Assert.True(rt.anchoredPosition == start);
        Run(0.15f);
        Assert.Equal(1f, cg.alpha);
        Run(0.25f);
        // Unity's overloaded == reports a destroyed object as null.
        Assert.True(orb == null);
        Assert.Null(HealFlyToUI.Create(null, target, Vector3.zero, 1, Color.green, 0.5f, 40f));
        Assert.Null(HealOrbFlyToUI.Create(canvas, null, Vector3.zero, Color.red, 30f, 0.3f, 80f, 0f));
        // A gain of 0 and a null anchor are both expected to spawn nothing.
        ScoreGainPopupUI.Spawn(canvas, target, 0, Color.yellow, 0.5f, 38f, 30f);
        ScoreGainPopupUI.Spawn(canvas, null, 5, Color.yellow, 0.5f, 38f, 30f);
        ScoreRingBurstUI.Spawn(null, target, Color.white, 40f, 0.5f, 0.8f, 1.6f, 0.2f);
        // Still zero children, because the orb removed itself and none of the calls above built
        // anything.
        Assert.Equal(0, canvas.transform.childCount);
    }
}
