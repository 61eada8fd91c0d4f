/*
 * Plays randomized sword, hit, impact, slice, scream and deflect sounds, plus background music,
 * from one persistent object reached through the static Instance. Each sound category has its own
 * AudioSource, which EnsureSources finds or adds. Every category goes through PlayRandomClip. It
 * drops calls that arrive faster than the category's minimum interval, then applies master and
 * category volume, priority and a random pitch. Music uses a separate source: PlayMusic starts a
 * random track at zero volume and fades it in, while StopMusic and restarts fade it out first.
 * Fade starters stop the previous fade before starting theirs, and the running one is tracked in
 * musicFadeCoroutine.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

public class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Each list feeds one Play method; a null or empty list makes that method do nothing.
    /// </summary>
    [Header("Sound Collections")]
    [SerializeField] private List<AudioClip> swordSwings = new List<AudioClip>();
    [SerializeField] private List<AudioClip> swordHits = new List<AudioClip>();
    [SerializeField] private List<AudioClip> swordImpacts = new List<AudioClip>();
    [SerializeField] private List<AudioClip> swordSlices = new List<AudioClip>();
    [SerializeField] private List<AudioClip> heroScreams = new List<AudioClip>();
    [SerializeField] private List<AudioClip> projectileDeflects = new List<AudioClip>();

    [Header("Music")]
    [SerializeField] private List<AudioClip> musicTracks = new List<AudioClip>();
    /// <summary>
    /// Checked only in Start.
    /// </summary>
    [SerializeField] private bool playMusicOnStart = true;
    /// <summary>
    /// Copied onto the music source each time a track starts, so a change applies from the next
    /// track.
    /// </summary>
    [SerializeField] private bool loopMusic = true;
    /// <summary>
    /// Multiplied by masterVolume to give the fade-in target; with the defaults, 1 × 0.35 settles
    /// the music at 0.35.
    /// </summary>
    [Range(0f, 1f)]
    [SerializeField] private float musicVolume = 0.35f;
    /// <summary>
    /// Clamped to the 0–256 AudioSource priority range each time a track starts.
    /// </summary>
    [Range(0, 256)]
    [SerializeField] private int musicPriority = 60;
    /// <summary>
    /// Both durations are in unscaled seconds; zero or less snaps the volume, or stops at once,
    /// instead of fading.
    /// </summary>
    [SerializeField] private float musicFadeInDuration = 0.6f;
    [SerializeField] private float musicFadeOutDuration = 0.4f;

    /// <summary>
    /// Each sound gets a pitch from Random.Range(minPitch, maxPitch), so the defaults vary it by up
    /// to 10% either way.
    /// </summary>
    [Header("Settings")]
    [SerializeField] private float minPitch = 0.9f;
    [SerializeField] private float maxPitch = 1.1f;

    /// <summary>
    /// Every source volume is masterVolume times the category or music volume, clamped to 0..1;
    /// master 0.5 with swing 0.45 plays swings at 0.225.
    /// </summary>
    [Header("Mix (Volume)")]
    [Range(0f, 1f)]
    [SerializeField] private float masterVolume = 1f;
    [Range(0f, 1f)]
    [SerializeField] private float swingVolume = 0.45f;
    [Range(0f, 1f)]
    [SerializeField] private float hitVolume = 0.65f;
    [Range(0f, 1f)]
    [SerializeField] private float impactVolume = 0.55f;
    [Range(0f, 1f)]
    [SerializeField] private float sliceVolume = 0.75f;
    [Range(0f, 1f)]
    [SerializeField] private float screamVolume = 0.75f;
    [Range(0f, 1f)]
    [SerializeField] private float deflectVolume = 0.65f;

    [Header("Mix (Priority)")]
    [Tooltip("0 = самый высокий приоритет, 256 = самый низкий.")]
    [Range(0, 256)]
    [SerializeField] private int swingPriority = 200;
    [Range(0, 256)]
    [SerializeField] private int hitPriority = 110;
    [Range(0, 256)]
    [SerializeField] private int impactPriority = 140;
    [Range(0, 256)]
    [SerializeField] private int slicePriority = 90;
    [Range(0, 256)]
    [SerializeField] private int screamPriority = 100;
    [Range(0, 256)]
    [SerializeField] private int deflectPriority = 95;

    /// <summary>
    /// Intervals are measured in unscaled time from the category's last accepted play, so dropped
    /// calls do not push the next allowed time back.
    /// </summary>
    [Header("Anti-Spam")]
    [Tooltip("Минимальный интервал между звуками взмаха (сек).")]
    [SerializeField] private float swingMinInterval = 0.18f;
    [Tooltip("Минимальный интервал между звуками удара (сек).")]
    [SerializeField] private float hitMinInterval = 0.08f;
    [Tooltip("Минимальный интервал между звуками удара по окружению (сек).")]
    [SerializeField] private float impactMinInterval = 0.08f;
    [Tooltip("Минимальный интервал между звуками разреза/килла (сек).")]
    [SerializeField] private float sliceMinInterval = 0.12f;
    [Tooltip("Минимальный интервал между криками героя (сек).")]
    [SerializeField] private float screamMinInterval = 0.25f;
    [Tooltip("Минимальный интервал между звуками отражения снарядов (сек).")]
    [SerializeField] private float deflectMinInterval = 0.12f;

    /// <summary>
    /// When off, clips are layered with PlayOneShot on the category's single source instead of
    /// restarting it.
    /// </summary>
    [Tooltip("Если включено — новый звук в своей категории заменяет предыдущий (без наложения).")]
    [SerializeField] private bool preventOverlapPerCategory = true;

    /// <summary>
    /// One source per category, so a Stop in one category never cuts another or the music.
    /// </summary>
    private AudioSource swingSource;
    private AudioSource hitSource;
    private AudioSource impactSource;
    private AudioSource sliceSource;
    private AudioSource screamSource;
    private AudioSource musicSource;
    private AudioSource deflectSource;
    /// <summary>
    /// The fade currently driving musicSource.volume, or null; each fade clears it when it
    /// finishes.
    /// </summary>
    private Coroutine musicFadeCoroutine;
    /// <summary>
    /// Set when PlayMusic defers a restart, so StopMusic can cancel it.
    /// </summary>
    private Coroutine musicRestartCoroutine;

    /// <summary>
    /// Starting at -10 lets the first play of each category pass, since unscaled time starts at
    /// zero, as long as the interval is under ten seconds.
    /// </summary>
    private float lastSwingTime = -10f;
    private float lastHitTime = -10f;
    private float lastImpactTime = -10f;
    private float lastSliceTime = -10f;
    private float lastScreamTime = -10f;
    private float lastDeflectTime = -10f;

    /// <summary>
    /// Set by the first AudioManager to wake; later ones destroy themselves in Awake.
    /// </summary>
    public static AudioManager Instance { get; private set; }

    private void Awake()
    {
        // A second manager destroys its whole GameObject, including any other components on it.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // Keeps the manager and its sources alive across scene loads.
        DontDestroyOnLoad(gameObject);

        EnsureSources();
    }

    private void Start()
    {
        if (playMusicOnStart)
            PlayMusic(restart: false);
    }

    public void PlaySwing()
    {
        // All six Play methods pass their fields by ref, so PlayRandomClip can fill in a missing
        // source and record the play time.
        PlayRandomClip(swordSwings, ref swingSource, ref lastSwingTime, swingMinInterval, swingVolume, swingPriority);
    }

    public void PlayHit()
    {
        PlayRandomClip(swordHits, ref hitSource, ref lastHitTime, hitMinInterval, hitVolume, hitPriority);
    }

    public void PlayImpact()
    {
        PlayRandomClip(swordImpacts, ref impactSource, ref lastImpactTime, impactMinInterval, impactVolume, impactPriority);
    }

    public void PlayScream()
    {
        PlayRandomClip(heroScreams, ref screamSource, ref lastScreamTime, screamMinInterval, screamVolume, screamPriority);
    }

    public void PlaySlice()
    {
        PlayRandomClip(swordSlices, ref sliceSource, ref lastSliceTime, sliceMinInterval, sliceVolume, slicePriority);
    }

    public void PlayDeflect()
    {
        PlayRandomClip(projectileDeflects, ref deflectSource, ref lastDeflectTime, deflectMinInterval, deflectVolume, deflectPriority);
    }

    public void PlayMusic(bool restart)
    {
        // No tracks, or no obtainable source, ends the call silently.
        if (musicTracks == null || musicTracks.Count == 0) return;
        if (musicSource == null)
        {
            EnsureSources();
            if (musicSource == null) return;
        }

        // Without restart, an already playing track keeps going, so repeated calls are harmless.
        if (!restart && musicSource.isPlaying)
            return;

        // When restarting, the random pick may choose the current track again.
        AudioClip nextClip = musicTracks[Random.Range(0, musicTracks.Count)];

        // A playing track is faded out before the new one starts; a silent source starts the new
        // track straight away.
        if (restart && musicSource.isPlaying)
        {
            musicRestartCoroutine = StartCoroutine(RestartMusicRoutine(nextClip));
            return;
        }

        // StartMusicInternal sets volume 0 and plays, then the fade raises it to masterVolume ×
        // musicVolume over musicFadeInDuration.
        StartMusicInternal(nextClip);
        FadeMusicTo(TargetMusicVolume(), musicFadeInDuration);
    }

    public void StopMusic()
    {
        if (musicSource == null) return;
        // A restart still waiting out its fade-out would start its track after this stop.
        if (musicRestartCoroutine != null) StopCoroutine(musicRestartCoroutine);
        // Replaces any fade in progress; with musicFadeOutDuration 0.4, the track is silent and
        // stopped after 0.4 unscaled seconds.
        FadeOutAndStopMusic(musicFadeOutDuration);
    }

    public void SetMusicVolume(float volume01)
    {
        musicVolume = Mathf.Clamp01(volume01);
        // Applied at once; a fade already running still ends on the target it was given when it
        // started.
        if (musicSource != null)
            musicSource.volume = Mathf.Clamp01(masterVolume * musicVolume);
    }

    private float TargetMusicVolume()
    {
        // Recomputed at each fade start, so volume changes made earlier are picked up by the next
        // fade-in.
        return Mathf.Clamp01(masterVolume * Mathf.Clamp01(musicVolume));
    }

    private void StartMusicInternal(AudioClip clip)
    {
        if (musicSource == null || clip == null) return;

        // На всякий случай останавливаем предыдущий fade
        if (musicFadeCoroutine != null)
        {
            // Cancelling here keeps a pending fade-out from stopping the new track, and an old
            // fade-in from lerping it away from zero.
            StopCoroutine(musicFadeCoroutine);
            musicFadeCoroutine = null;
        }

        // Stop before swapping the clip; loop, priority, 2D blend and normal pitch are then
        // reapplied on every start.
        musicSource.Stop();
        musicSource.clip = clip;
        musicSource.loop = loopMusic;
        musicSource.priority = Mathf.Clamp(musicPriority, 0, 256);
        musicSource.spatialBlend = 0f;
        musicSource.pitch = 1f;
        musicSource.playOnAwake = false;

        // Стартуем с нуля, чтобы fade-in работал гарантированно
        musicSource.volume = 0f;
        musicSource.Play();
    }

    private void FadeOutAndStopMusic(float duration)
    {
        if (musicSource == null) return;

        if (musicFadeCoroutine != null)
        {
            StopCoroutine(musicFadeCoroutine);
            musicFadeCoroutine = null;
        }

        musicFadeCoroutine = StartCoroutine(FadeOutAndStopRoutine(duration));
    }

    private void FadeMusicTo(float targetVolume, float duration)
    {
        if (musicSource == null) return;

        if (musicFadeCoroutine != null)
        {
            StopCoroutine(musicFadeCoroutine);
            musicFadeCoroutine = null;
        }

        musicFadeCoroutine = StartCoroutine(FadeToRoutine(targetVolume, duration));
    }

    /// <summary>
    /// Lerps from the volume present when the fade begins, so a fade that replaces another
    /// continues from where that one left off. Unscaled delta time keeps it moving while time scale
    /// is 0.
    /// </summary>
    private IEnumerator FadeToRoutine(float targetVolume, float duration)
    {
        if (musicSource == null)
            yield break;

        float startVolume = musicSource.volume;
        if (duration <= 0f)
        {
            musicSource.volume = targetVolume;
            musicFadeCoroutine = null;
            yield break;
        }

        float t = 0f;
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;
            // Example: start 0, target 0.35, duration 0.6; after 0.3 s, a is 0.5 and the volume is
            // 0.175.
            float a = Mathf.Clamp01(t / duration);
            musicSource.volume = Mathf.Lerp(startVolume, targetVolume, a);
            yield return null;
        }

        // Lands exactly on the target even when the last step overshoots the duration.
        musicSource.volume = targetVolume;
        musicFadeCoroutine = null;
    }

    /// <summary>
    /// Same timing as FadeToRoutine toward 0, then stops playback so a silent track does not keep
    /// running.
    /// </summary>
    private IEnumerator FadeOutAndStopRoutine(float duration)
    {
        if (musicSource == null)
            yield break;

        float startVolume = musicSource.volume;
        if (duration <= 0f)
        {
            musicSource.Stop();
            musicSource.volume = 0f;
            musicFadeCoroutine = null;
            yield break;
        }

        float t = 0f;
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;
            float a = Mathf.Clamp01(t / duration);
            musicSource.volume = Mathf.Lerp(startVolume, 0f, a);
            yield return null;
        }

        musicSource.Stop();
        musicSource.volume = 0f;
        musicFadeCoroutine = null;
    }

    private IEnumerator RestartMusicRoutine(AudioClip nextClip)
    {
        // Сначала плавно уводим текущий трек вниз и останавливаем
        FadeOutAndStopMusic(musicFadeOutDuration);

        // Ждём примерно длительность fade-out (realtime, т.к. таймскейл может быть 0)
        float wait = Mathf.Max(0f, musicFadeOutDuration);
        float t = 0f;
        while (t < wait)
        {
            t += Time.unscaledDeltaTime;
            yield return null;
        }

        // StartMusicInternal cancels the fade-out if it is still running and stops the source
        // before switching clips.
        StartMusicInternal(nextClip);
        FadeMusicTo(TargetMusicVolume(), musicFadeInDuration);
    }

    /// <summary>
    /// Maps the AudioSources already on this object to the categories in the order GetComponents
    /// returns them, and adds new ones for the rest. Example: with two sources present, swing and
    /// hit reuse them and the other five are added.
    /// </summary>
    private void EnsureSources()
    {
        var sources = GetComponents<AudioSource>();
        if (sources.Length == 0)
        {
            swingSource = gameObject.AddComponent<AudioSource>();
            hitSource = gameObject.AddComponent<AudioSource>();
            impactSource = gameObject.AddComponent<AudioSource>();
            sliceSource = gameObject.AddComponent<AudioSource>();
            screamSource = gameObject.AddComponent<AudioSource>();
            musicSource = gameObject.AddComponent<AudioSource>();
            deflectSource = gameObject.AddComponent<AudioSource>();
        }
        else
        {
            swingSource = sources.Length > 0 ? sources[0] : gameObject.AddComponent<AudioSource>();
            hitSource = sources.Length > 1 ? sources[1] : gameObject.AddComponent<AudioSource>();
            impactSource = sources.Length > 2 ? sources[2] : gameObject.AddComponent<AudioSource>();
            sliceSource = sources.Length > 3 ? sources[3] : gameObject.AddComponent<AudioSource>();
            screamSource = sources.Length > 4 ? sources[4] : gameObject.AddComponent<AudioSource>();
            musicSource = sources.Length > 5 ? sources[5] : gameObject.AddComponent<AudioSource>();
            deflectSource = sources.Length > 6 ? sources[6] : gameObject.AddComponent<AudioSource>();
        }

        // Disabled on every source so none plays a clip on its own when the object is enabled.
        swingSource.playOnAwake = false;
        hitSource.playOnAwake = false;
        impactSource.playOnAwake = false;
        sliceSource.playOnAwake = false;
        screamSource.playOnAwake = false;
        musicSource.playOnAwake = false;
        deflectSource.playOnAwake = false;
    }

    /// <summary>
    /// Checks for an empty list, a missing source and the minimum interval, in that order, then
    /// picks a random clip and configures the category source before playing.
    /// </summary>
    private void PlayRandomClip(List<AudioClip> clips, ref AudioSource source, ref float lastPlayTime, float minInterval, float categoryVolume, int priority)
    {
        if (clips == null || clips.Count == 0)
            return;

        if (source == null)
        {
            EnsureSources();
            // Still null means no source could be provided; the call is dropped without recording
            // a time.
            if (source == null) return;
        }

        float now = Time.unscaledTime;
        // Example with swingMinInterval 0.18: a play at 1.00 s is accepted, a call at 1.10 s is
        // dropped, and one at 1.20 s plays.
        if (now - lastPlayTime < minInterval)
            return;

        // Recorded only for accepted calls.
        lastPlayTime = now;

        AudioClip clip = clips[Random.Range(0, clips.Count)];
        source.pitch = Random.Range(minPitch, maxPitch);

        // Volume, priority, blend and loop are written on each play, so Inspector changes take
        // effect on the next sound.
        source.volume = Mathf.Clamp01(masterVolume * Mathf.Clamp01(categoryVolume));
        source.priority = Mathf.Clamp(priority, 0, 256);

        // 2D sound (без пространственного позиционирования)
        source.spatialBlend = 0f;
        source.loop = false;
        source.playOnAwake = false;

        if (preventOverlapPerCategory)
        {
            // Stop then Play cuts off the category's previous clip.
            source.Stop();
            source.clip = clip;
            source.Play();
        }
        else
        {
            // PlayOneShot layers onto whatever the source is already playing, using the pitch and
            // volume just set.
            source.PlayOneShot(clip);
        }
    }
}
