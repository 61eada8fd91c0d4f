/*
 * Tests ScoreManager and AudioManager in the engine. Private fields are set with SetField before
 * the first Engine.Step, so code that runs on the first frame sees them. The score tests record
 * every OnScoreChanged value to check resetting, clamping and the removal of a second manager. The
 * sound tests read the manager's AudioSource components by index from 0 to 6, where each sound has
 * a fixed source and index 5 carries music. Several music checks set Time.timeScale to 0 to show
 * that fades advance in real time.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class ScoreAndSoundTests : EngineTest
{
    [Fact]
    public void ScoreResetsOnStartAddsGainsAndClampsAtZero()
    {
        // Starts at 40 so that the reset to 0 on the first frame can be seen.
        var sm = new GameObject("Score").AddComponent<ScoreManager>().SetField("score", 40);
        var got = new List<int>();
        sm.OnScoreChanged.AddListener(got.Add);
        Engine.Step();
        sm.AddScore(25);
        sm.AddScore(0);
        sm.AddScore(-3);
        Assert.Equal(25, sm.Score);
        sm.SetScore(-5);
        Assert.Equal(0, sm.Score);
        // Start reports 0 and AddScore(25) reports 25. AddScore(0) and AddScore(-3) change nothing
        // and report nothing. SetScore(-5) is clamped to 0 and reported.
        Assert.Equal(new[] { 0, 25, 0 }, got);
    }

    [Fact]
    public void ScoreKeptWithoutResetAndSecondManagerRemoved()
    {
        var sm = new GameObject("Score").AddComponent<ScoreManager>().SetField("score", 40).SetField("resetOnStart", false);
        var got = new List<int>();
        sm.OnScoreChanged.AddListener(got.Add);
        var second = new GameObject("Score2").AddComponent<ScoreManager>();
        Engine.Step();
        // With resetOnStart false, the first frame reports the kept 40 once.
        Assert.Equal(new[] { 40 }, got);
        // The whole GameObject of the second manager is destroyed, not just its component.
        Assert.True(second.gameObject == null);
        Assert.Same(sm, ScoreManager.Instance);
    }

    /// <summary>
    /// 4410 samples at 44100 Hz make a 0.1 s mono clip.
    /// </summary>
    static AudioClip Clip() => AudioClip.Create("c", 4410, 1, 44100, false);

    static AudioManager Audio(out AudioSource[] src)
    {
        var am = new GameObject("Audio").AddComponent<AudioManager>();
        // Every sound category gets one clip; the music list is left empty.
        foreach (var f in new[] { "swordSwings", "swordHits", "swordImpacts", "swordSlices", "heroScreams", "projectileDeflects" })
            am.SetField(f, new List<AudioClip> { Clip() });
        src = am.GetComponents<AudioSource>();
        return am;
    }

    [Theory]
    [InlineData("Swing", 0, 0.45f, 0.18f)]
    [InlineData("Hit", 1, 0.65f, 0.08f)]
    [InlineData("Impact", 2, 0.55f, 0.08f)]
    [InlineData("Slice", 3, 0.75f, 0.12f)]
    [InlineData("Scream", 4, 0.75f, 0.25f)]
    [InlineData("Deflect", 6, 0.65f, 0.12f)]
    public void EachSoundPlaysOnItsSourceWithAntiSpam(string sound, int index, float volume, float interval)
    {
        var am = Audio(out var src);
        // Calls PlaySwing, PlayHit and the rest through reflection, using the name from the inline
        // data.
        void Play() => typeof(AudioManager).GetMethod("Play" + sound).Invoke(am, null);
        AudioSource s = src[index];
        Play();
        Assert.Equal(new[] { index }, Enumerable.Range(0, 7).Where(i => src[i].isPlaying));
        Assert.Equal(volume, s.volume, 4);
        Assert.InRange(s.pitch, 0.9f, 1.1f);
        // The pitch is expected to be randomised within ±10%, so exactly 1 fails.
        Assert.NotEqual(1f, s.pitch);
        s.Stop();
        // For Swing, with an interval of 0.18: the call at 0.108 s is dropped, and the call at
        // 0.216 s plays. A window restarted by the dropped call would have blocked it.
        Run(interval * 0.6f);
        Play();
        Assert.False(s.isPlaying); // too soon: dropped
        Run(interval * 0.6f);
        Play();
        Assert.True(s.isPlaying); // the dropped call did not extend the window
    }

    [Fact]
    public void WithoutOverlapRuleClipsStackAndEmptyListPlaysNothing()
    {
        // The overlap rule is switched off and the swing list is emptied for the last check.
        var am = Audio(out var src).SetField("preventOverlapPerCategory", false).SetField("swordSwings", new List<AudioClip>());
        am.PlayHit();
        Run(0.1f);
        am.PlayHit();
        // Two hits 0.1 s apart (past Hit's 0.08 s interval) both register as one-shots on source
        // 1.
        Assert.Equal(2, src[1].oneShotCount);
        am.PlaySwing();
        Assert.Equal(0, src[0].oneShotCount);
        Assert.False(src[0].isPlaying);
    }

    [Fact]
    public void ManagerOutlivesSceneLoadAndReloadedCopyRemovesItself()
    {
        var am = Audio(out _);
        SceneManager.LoadScene("Level2");
        Engine.Step();
        var copy = new GameObject("Audio").AddComponent<AudioManager>();
        // The step after the scene load lets the copy's first frame run and destroy the copy.
        Engine.Step();
        Assert.True(am != null && copy == null);
        Assert.Same(am, AudioManager.Instance);
    }

    /// <summary>
    /// Gives the manager one music track and returns source 5, which carries music.
    /// </summary>
    static AudioSource Music(AudioManager am) => am.SetField("musicTracks", new List<AudioClip> { Clip() }).GetComponents<AudioSource>()[5];

    [Fact]
    public void MusicFadesInOnStartAndOutOnStopInRealTime()
    {
        var am = new GameObject("Audio").AddComponent<AudioManager>();
        AudioSource music = Music(am);
        Time.timeScale = 0f;
        Engine.Step();
        Assert.True(music.isPlaying && music.loop);
        // Music starts almost silent and reaches its 0.35 target within 0.6 s, even with the time
        // scale at 0.
        Assert.InRange(music.volume, 0.001f, 0.05f);
        Run(0.6f);
        Assert.Equal(0.35f, music.volume, 4);
        am.SetMusicVolume(2f);
        // SetMusicVolume clamps its input to 1.
        Assert.Equal(1f, music.volume);
        am.StopMusic();
        Run(0.2f);
        Assert.True(music.isPlaying);
        // StopMusic fades from 1. It is halfway at 0.2 s and stops with volume 0 by 0.45 s.
        Assert.InRange(music.volume, 0.3f, 0.7f);
        Run(0.25f);
        Assert.False(music.isPlaying);
        Assert.Equal(0f, music.volume);
    }

    [Fact]
    public void PlayMusicKeepsPlayingTrackUnlessRestartedWithFades()
    {
        var am = new GameObject("Audio").AddComponent<AudioManager>().SetField("playMusicOnStart", false);
        AudioSource music = Music(am);
        Engine.Step();
        Assert.False(music.isPlaying);
        am.PlayMusic(false);
        Run(0.7f);
        am.PlayMusic(false);
        // PlayMusic(false) while a track plays leaves the volume at 0.35, so the track was not
        // restarted.
        Assert.Equal(0.35f, music.volume, 4);
        am.PlayMusic(true);
        Run(0.3f);
        // PlayMusic(true) first fades the old track out, then fades the new one in and reaches
        // 0.35 again after another 0.7 s.
        Assert.InRange(music.volume, 0.02f, 0.15f); // fading out
        Run(0.15f);
        Assert.True(music.isPlaying);
        Assert.InRange(music.volume, 0.001f, 0.1f); // new track fading in
        Run(0.7f);
        Assert.Equal(0.35f, music.volume, 4);
    }
}
