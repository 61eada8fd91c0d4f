using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

/// <summary>
/// The start: does the engine's part on the stand-in. Loads the scene named on the command line,
/// runs it at 60 frames a second for the given seconds while the mouse swings the sword in arcs
/// ahead of the hero, prints the engine's log and a status line each second, and ends on
/// victory, game over or quit.
///   dotnet run --project example -- &lt;scene&gt; [seconds]
/// </summary>
public static class Program
{
    const float FrameTime = 1f / 60f;

    public static int Main(string[] args)
    {
        string scene = args.Length > 0 ? args[0] : "Level1";
        float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 60f;

        Engine.Reset();
        Scenes.Register();
        string outcome = null;
        SceneManager.sceneLoaded += _ =>
        {
            if (GameManager.Instance == null) return;
            GameManager.Instance.OnVictory.AddListener(() => outcome = "Victory");
            GameManager.Instance.OnGameOver.AddListener(() => outcome = "Game over");
        };
        SceneManager.LoadScene(scene);
        Engine.Step(FrameTime);

        int frames = Mathf.RoundToInt(seconds / FrameTime);
        for (int frame = 1; frame <= frames && outcome == null; frame++)
        {
            MoveMouse(frame * FrameTime);
            Engine.Step(FrameTime);
            if (Application.quitRequested) outcome = "Quit";
            if (frame % 60 == 0 || outcome != null) PrintStatus(frame * FrameTime);
        }

        System.Console.WriteLine(outcome == null ? $"Time is up after {seconds:F0} s." : $"End: {outcome}.");
        return 0;
    }

    /// <summary>
    /// The cursor circles on the screen where the hero stands (the camera keeps him left of
    /// centre), low enough for the blade to reach enemies and above the ground.
    /// </summary>
    static void MoveMouse(float time)
    {
        Camera camera = Camera.main;
        if (camera == null) return;
        float angle = time * Mathf.PI * 2f;
        var aim = new Vector3(camera.transform.position.x - 4.5f + 0.8f * Mathf.Cos(angle), -0.3f + Mathf.Sin(angle), 0f);
        Mouse.current.position.value = camera.WorldToScreenPoint(aim);
    }

    static void PrintStatus(float time)
    {
        HeroController hero = Object.FindFirstObjectByType<HeroController>();
        WaveManager waves = Object.FindFirstObjectByType<WaveManager>();
        GameUI ui = Object.FindFirstObjectByType<GameUI>();
        string progress = ui != null ? ui.GetField<TMPro.TextMeshProUGUI>("progressText").text : "";
        string line = $"[{time,5:F1}s] {SceneManager.GetActiveScene().name}";
        if (hero != null) line += $" | hero x={hero.transform.position.x:F1} hp={hero.CurrentHealth}/{hero.MaxHealth}";
        if (ScoreManager.Instance != null) line += $" | score {ScoreManager.Instance.Score}";
        if (progress != "") line += $" | {progress}";
        if (waves != null) line += $" | enemies alive {waves.EnemiesAlive}";
        System.Console.WriteLine(line);
    }
}
