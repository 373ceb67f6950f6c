/*
 * The host runs a timed storm sequence through dialogue, countdown, surge, rising water and
 * completion phases. It broadcasts a pipe-delimited sample through NetworkSampleBroadcast on every
 * phase change and about once per real second. Clients parse each sample in ApplySample, keep it
 * only for the current gate generation with a newer revision, and extrapolate the countdown and
 * water height between samples. SetPhase creates and removes the countdown timer UI and a wind
 * controller. The wind controller clones the vanilla wind particles, hides the original, and
 * scales particle speed and a generated audio loop by intensity 1 - remaining/CountdownDays. The
 * static instance is the shared state that all entry points go through.
 */
using System;
using System.Collections;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TheOtherMuck;

/// <summary>
/// Storm countdown and post-storm cinematic, driven by the host and mirrored to clients.
/// </summary>
internal sealed class OtherMuckStormController : MonoBehaviour
{
    /// <summary>
    /// Phase numbers are ordered and 0 is the state before dialogue; ApplySample drops phases
    /// outside 0..CompletePhase or below the current one, and SetPhase tests ranges such as &gt;=
    /// SurgingPhase.
    /// </summary>
    private const int DialoguePhase = 1;
    private const int CountdownPhase = 2;
    private const int SurgingPhase = 3;
    private const int RaisingWaterPhase = 4;
    private const int CompletePhase = 5;
    /// <summary>
    /// Measured in DayCycle.totalTime units, which the timer shows as days times 24 hours, so half
    /// a day starts the display at 12:00.
    /// </summary>
    private const float CountdownDays = .5f;

    private static OtherMuckStormController instance;
    private int phase;
    /// <summary>
    /// The host pre-increments this in every MakeSample, so its first revision is 1; on clients it
    /// holds the last accepted revision for Accept.
    /// </summary>
    private int revision;
    private float countdownStart;
    /// <summary>
    /// Game time per real second, measured by the host and copied from samples by clients to
    /// predict the countdown drain.
    /// </summary>
    private float rate;
    private float previousGameTime;
    private float previousRealTime;
    private float nextSample;
    private float sampleRemaining, sampleTime, sampleWater, sampleWaterRate;
    private OtherMuckStormTimerUi timer;
    private OtherMuckStormWindController wind;
    public static Action<string> NetworkSampleBroadcast { get; set; }

    /// <summary>
    /// Seeding the previous clocks keeps the first rate measurement from spanning time before
    /// Begin. Only the host starts the sequence; clients move between phases only through
    /// ApplySample.
    /// </summary>
    public void Begin()
    {
        instance = this;
        previousGameTime = DayCycle.totalTime;
        previousRealTime = Time.unscaledTime;
        if (LocalClient.serverOwner) StartCoroutine(RunHostSequence());
    }

    public static string Snapshot()
    {
        return instance != null && LocalClient.serverOwner ? instance.MakeSample() : null;
    }

    /// <summary>
    /// Seven fields: generation, revision, phase, remaining, rate, water height, water rate. Floats
    /// use round-trip "R" with invariant culture so ApplySample parses them identically in any
    /// locale.
    /// </summary>
    private string MakeSample()
    {
        float water = World.Instance != null && World.Instance.water != null ? World.Instance.water.position.y : 0f;
        // Nonzero only while water rises: max(35, TerrainSize × 0.08) over the same 90 seconds
        // passed to RaiseOtherMuckStormSeas. TerrainSize 1000 gives 80/90 ≈ 0.89 per second;
        // TerrainSize 200 gives 16, so 35 applies and 35/90 ≈ 0.39.
        float waterRate = phase == RaisingWaterPhase
            ? Mathf.Max(35f, TheOtherMuckPlacementPolicy.TerrainSize * .08f) / 90f
            : 0f;
        return OtherMuckTowerGateRuntime.Owner.Generation + "|" + (++revision) + "|" + phase + "|" +
            remaining.ToString("R", Format) + "|" + rate.ToString("R", Format) + "|" +
            water.ToString("R", Format) + "|" + waterRate.ToString("R", Format);
    }

    public static void ApplySample(string payload)
    {
        // The host is the authority and ignores incoming samples.
        if (LocalClient.serverOwner || string.IsNullOrEmpty(payload)) return;
        string[] fields = payload.Split('|');
        int generation, newRevision, newPhase;
        // Any malformed field rejects the whole sample, including a wrong field count.
        if (fields.Length != 7 ||
            !int.TryParse(fields[0], out generation) ||
            !int.TryParse(fields[1], out newRevision) ||
            !int.TryParse(fields[2], out newPhase) ||
            newPhase < 0 || newPhase > CompletePhase)
            return;
        // Fields 3 to 6 are remaining, rate, water and water rate; one NaN or infinite value drops
        // the sample.
        float[] values = new float[4];
        for (int i = 0; i < values.Length; i++)
            if (!float.TryParse(fields[i + 3], NumberStyles.Float, Format, out values[i]) ||
                float.IsNaN(values[i]) || float.IsInfinity(values[i])) return;
        // With no controller yet the previous revision counts as 0, so the host's first sample
        // (revision 1) passes.
        if (!OtherMuckStormDisplayPolicy.Accept(generation, newRevision,
                OtherMuckTowerGateRuntime.Owner.Generation, instance != null ? instance.revision : 0)) return;
        // Clients create the controller lazily on the first accepted sample. Begin assigns
        // instance, and remaining is seeded from the sample so the display does not sweep down
        // from the .5 default.
        if (instance == null)
        {
            GameObject host = new GameObject("The Other Muck Storm Controller");
            DontDestroyOnLoad(host);
            host.AddComponent<OtherMuckStormController>().Begin();
            instance.remaining = Mathf.Clamp(values[0], 0f, CountdownDays);
        }
        // A lower phase is dropped without recording its revision.
        if (newPhase < instance.phase) return;
        instance.revision = newRevision;
        instance.sampleRemaining = Mathf.Clamp(values[0], 0f, CountdownDays);
        instance.rate = Mathf.Max(0f, values[1]);
        instance.sampleWater = values[2];
        instance.sampleWaterRate = Mathf.Max(0f, values[3]);
        instance.sampleTime = Time.unscaledTime;
        // The countdown is over from the surge on, so wind intensity reaches 1 in Update.
        if (newPhase >= SurgingPhase)
            instance.remaining = 0f;
        // Surge effects are announced only on a direct countdown-to-surge step, so a client that
        // first hears of the storm during the surge gets no shake or burst.
        instance.SetPhase(newPhase, instance.phase == CountdownPhase &&
            newPhase == SurgingPhase);
    }

    private void SetPhase(int value, bool announce)
    {
        // Repeating the same phase does nothing, except that the countdown phase rebuilds a
        // missing timer.
        if (phase == value && (value != CountdownPhase || timer != null)) return;
        phase = value;
        // Wind exists during countdown, surge and rising water.
        if (value >= CountdownPhase && value < CompletePhase &&
            wind == null)
            wind = OtherMuckStormWindController.Create();
        if (value == CountdownPhase && timer == null) timer = OtherMuckStormTimerUi.Create();
        if (value >= SurgingPhase && timer != null) { timer.Close(); timer = null; }
        if (value == SurgingPhase && wind != null && announce) wind.Surge();
        if (value == CompletePhase)
        {
            OtherMuckStormWindController.HideAndDestroy();
            OtherMuckStormTimerUi.HideAndDestroy();
        }
        // The host sends a sample at once on a phase change rather than waiting for the one-second
        // tick.
        if (LocalClient.serverOwner) NetworkSampleBroadcast?.Invoke(MakeSample());
    }

    private void Update()
    {
        if (LocalClient.serverOwner)
        {
            // For example, 0.001 game time over 0.5 real seconds gives rate 0.002. The deltaReal
            // guard avoids dividing by zero, and a backward game clock clamps to 0.
            float deltaReal = Time.unscaledTime - previousRealTime;
            if (deltaReal > 0) rate = Mathf.Max(0f, (float)((DayCycle.totalTime - previousGameTime) / deltaReal));
            previousGameTime = DayCycle.totalTime;
            previousRealTime = Time.unscaledTime;
            if (phase == CountdownPhase)
                remaining = Mathf.Max(0f, (float)(CountdownDays - (DayCycle.totalTime - countdownStart)));
            // Periodic samples stop once the storm is complete.
            if (phase < CompletePhase && Time.unscaledTime >= nextSample)
            { nextSample = Time.unscaledTime + 1f; NetworkSampleBroadcast?.Invoke(MakeSample()); }
        }
        else
        {
            if (phase == CountdownPhase)
            {
                // Clients predict from the last sample, and Advance eases the display toward that
                // prediction without passing it.
                float target = OtherMuckStormDisplayPolicy.Predict(sampleRemaining, rate, Time.unscaledTime - sampleTime);
                remaining = OtherMuckStormDisplayPolicy.Advance(remaining, target, rate, Time.unscaledDeltaTime);
            }
            // Extrapolation stops 2.5 seconds past a sample: water 10 at rate 0.5 reads 11.25 even
            // 4 seconds later, until the next sample arrives.
            if (phase == RaisingWaterPhase && World.Instance != null && World.Instance.water != null)
                TheOtherMuckRuntime.SetWorldWaterHeight(sampleWater + sampleWaterRate * Mathf.Clamp(Time.unscaledTime - sampleTime, 0f, 2.5f));
        }
        // This runs on host and clients alike. With remaining 0.25, intensity is 0.5, so the
        // particle speed multiplier is lerp(1.5, 4, 0.5) = 2.75.
        if (timer != null) timer.SetRemaining(remaining);
        if (wind != null)
            wind.SetIntensity(1f - remaining / CountdownDays);
    }

    private IEnumerator RunHostSequence()
    {
        // Each wait uses WaitForSeconds, so the sequence follows scaled time, while the countdown
        // itself follows DayCycle.totalTime.
        yield return new WaitForSeconds(60f);
        SetPhase(DialoguePhase, true);
        TheOtherMuckBanner.ShowCenterBanner(
            "The balance of Muck may have been permanently altered. The winds howl and the swells surge.",
            9f);
        yield return new WaitForSeconds(2f);
        countdownStart = (float)DayCycle.totalTime;
        SetPhase(CountdownPhase, true);
        // Polls every frame until half a game day has passed since countdownStart.
        while ((float)(DayCycle.totalTime - countdownStart) < CountdownDays)
            yield return null;
        // Forcing zero shows 00:00 during the one-second pause before the surge.
        remaining = 0f;
        if (timer != null) timer.SetRemaining(0f);
        yield return new WaitForSeconds(1f);
        SetPhase(SurgingPhase, true);
        TheOtherMuckBanner.ShowCenterBanner(
            "The storm surges",
            5f);
        yield return new WaitForSeconds(1.5f);
        SetPhase(RaisingWaterPhase, true);
        // Completion waits for the sea-raising coroutine to finish.
        yield return TheOtherMuckRuntime.RaiseOtherMuckStormSeas(90f);
        SetPhase(CompletePhase, true);
        TheOtherMuckRuntime.SpawnPostStormPortalSequence();
    }

    /// <summary>
    /// Timer and wind are swept even when no controller exists.
    /// </summary>
    public static void CancelAndDestroy()
    {
        OtherMuckStormTimerUi.HideAndDestroy();
        OtherMuckStormWindController.HideAndDestroy();
        if (instance != null) UnityEngine.Object.Destroy(instance.gameObject);
        instance = null;
    }

    /// <summary>
    /// The check stops a stale object from clearing a newer instance.
    /// </summary>
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Starting equal to CountdownDays makes wind intensity 0 before any countdown.
    /// </summary>
    private float remaining = .5f;
    private static readonly CultureInfo Format = CultureInfo.InvariantCulture;
}

public static class OtherMuckStormDisplayPolicy
{
    /// <summary>The authority's displayed clock drains at its actual measured rate.</summary>
    public static float Predict(float remaining, float rate, float elapsed)
    {
        // Elapsed time is clamped to 0..2.5 seconds: remaining 0.3, rate 0.001 and 10 seconds
        // elapsed give 0.3 - 0.0025 = 0.2975.
        return Math.Max(0f, remaining - Math.Max(0f, rate) * Math.Max(0f, Math.Min(2.5f, elapsed)));
    }

    /// <summary>Slaves interpolate toward large jumps but not beyond the authority value.</summary>
    public static float Advance(float displayed, float target, float rate, float delta)
    {
        // The display never moves upward; a higher target just holds the current value.
        if (target >= displayed) return displayed;
        float gap = displayed - target;
        // The extra gap/1.5 closes a jump in about 1.5 seconds on top of normal drain. Displayed
        // 0.2, target 0.1, rate 0.001 and delta 0.1 give speed ≈ 0.0677, so the display becomes ≈
        // 0.1932; Math.Max stops any overshoot.
        float speed = Math.Max(0f, rate) + gap / 1.5f;
        return Math.Max(target, displayed - speed * Math.Max(0f, delta));
    }

    public static bool Accept(int generation, int revision, int expectedGeneration, int previousRevision)
    {
        // Matching the generation drops samples from another gate generation; a strictly greater
        // revision drops duplicates and out-of-order samples.
        return generation == expectedGeneration && revision > previousRevision;
    }
}
/// <summary>Fullscreen, top-center countdown. Uses the host's visible day clock.</summary>
internal sealed class OtherMuckStormTimerUi : MonoBehaviour
{
    private static OtherMuckStormTimerUi instance;
    private TextMeshProUGUI title, countdown;

    public static OtherMuckStormTimerUi Create()
    {
        // Any previous timer is destroyed first. The canvas is a non-interactive overlay at
        // sortingOrder -20 that does not block raycasts and scales from 1920x1080.
        HideAndDestroy();
        GameObject host = new GameObject("The Other Muck Storm Timer", typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup), typeof(OtherMuckStormTimerUi));
        Canvas c=host.GetComponent<Canvas>(); c.renderMode=RenderMode.ScreenSpaceOverlay; c.sortingOrder=-20;
        CanvasGroup g = host.GetComponent<CanvasGroup>(); g.interactable = false; g.blocksRaycasts = false;
        CanvasScaler scaler = host.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080);
        instance = host.GetComponent<OtherMuckStormTimerUi>(); instance.Build(host.transform); return instance;
    }

    public void SetRemaining(float remainingDays)
    {
        // Days become hours and minutes, truncated: 0.3125 days is 7.5 hours and shows "07:30";
        // negative input shows "00:00".
        float hours = Mathf.Max(0f, remainingDays * 24f); int wholeHours = Mathf.FloorToInt(hours);
        int minutes = Mathf.FloorToInt((hours - wholeHours) * 60f);
        countdown.text = wholeHours.ToString("00") + ":" + minutes.ToString("00");
    }

    public void Close() { if (instance == this) instance = null; Destroy(gameObject); }
    /// <summary>
    /// Besides the tracked instance, any object with the timer's name is destroyed, which removes
    /// stray copies.
    /// </summary>
    public static void HideAndDestroy() { if (instance != null) { Destroy(instance.gameObject); instance = null; } foreach (GameObject o in FindObjectsOfType<GameObject>()) if (o != null && o.name == "The Other Muck Storm Timer") Destroy(o); }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Build(Transform parent)
    {
        title = CreateText(parent, "Title", new Vector2(.34f, .89f), new Vector2(.66f, .96f), 36f);
        title.text = "Prepare for the storm";
        countdown = CreateText(parent, "Countdown", new Vector2(.34f, .84f), new Vector2(.66f, .90f), 30f);
        // Starts at the full countdown, 12:00.
        SetRemaining(.5f);
    }
    private static TextMeshProUGUI CreateText(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, float fontSize)
    {
        GameObject o = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)); o.transform.SetParent(parent, false);
        RectTransform r = o.GetComponent<RectTransform>(); r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.offsetMin = r.offsetMax = Vector2.zero;
        TextMeshProUGUI t = o.GetComponent<TextMeshProUGUI>(); t.alignment = TextAlignmentOptions.Center; t.fontStyle = FontStyles.Bold; t.fontSize = fontSize; t.color = new Color(1, .08f, .04f, 1); t.outlineWidth = 0; t.outlineColor = new Color(0, 0, 0, 0);
        return t;
    }
}

/// <summary>
/// Clone of the vanilla wind particles whose speed and audio follow the storm intensity.
/// </summary>
internal sealed class OtherMuckStormWindController : MonoBehaviour
{
    private static OtherMuckStormWindController instance;
    private GameObject windCloneRoot;
    private GameObject vanillaWindRoot;
    /// <summary>
    /// Stores the vanilla root's active state so OnDestroy can restore it.
    /// </summary>
    private bool vanillaWindRootWasActive;
    /// <summary>
    /// This list is passed to ApplyToRoot, and every material in it is destroyed in OnDestroy.
    /// </summary>
    private readonly System.Collections.Generic.List<Material> ownedMaterials = new System.Collections.Generic.List<Material>();
    private ParticleSystem[] windSystems = new ParticleSystem[0];
    /// <summary>
    /// Parallel to windSystems by index; these are the unscaled speeds that intensity multiplies.
    /// </summary>
    private float[] baselineSimulationSpeeds = new float[0];
    private AudioSource audioSource;
    private AudioClip audioClip;
    private float currentIntensity;

    public static OtherMuckStormWindController Create()
    {
        // Replaces any existing wind. Audio starts at once, while the particle clone follows later
        // from a coroutine.
        HideAndDestroy();
        GameObject host = new GameObject("The Other Muck Storm Wind");
        DontDestroyOnLoad(host);
        OtherMuckStormWindController controller = host.AddComponent<OtherMuckStormWindController>();
        instance = controller;
        controller.Initialize();
        return controller;
    }

    public static void HideAndDestroy()
    {
        if (instance != null)
        {
            Destroy(instance.gameObject);
            instance = null;
        }
        GameObject[] objects = FindObjectsOfType<GameObject>();
        for (int i = 0; i < objects.Length; i++)
            if (objects[i] != null && objects[i].name == "The Other Muck Storm Wind")
                Destroy(objects[i]);
    }

    /// <summary>
    /// Before the clone exists windSystems is empty, so only audio changes. CloneVanillaWind
    /// reapplies the stored intensity. Stopped systems are restarted.
    /// </summary>
    public void SetIntensity(float intensity)
    {
        currentIntensity = Mathf.Clamp01(intensity);
        float speedMultiplier = OtherMuckStormWindPolicy.GetSpeedMultiplier(currentIntensity);
        for (int i = 0; i < windSystems.Length; i++)
        {
            ParticleSystem system = windSystems[i];
            if (system == null) continue;
            ParticleSystem.MainModule main = system.main;
            main.simulationSpeed = baselineSimulationSpeeds[i] * speedMultiplier;
            if (!system.isPlaying) system.Play(true);
        }
        UpdateAudio();
    }

    /// <summary>
    /// On top of full intensity, this adds a camera shake step and a one-shot of the loop clip at
    /// volume 0.8.
    /// </summary>
    public void Surge()
    {
        SetIntensity(1f);
        bool anyPlaying = false;
        for (int i = 0; i < windSystems.Length; i++)
            if (windSystems[i] != null && windSystems[i].isPlaying)
            {
                anyPlaying = true;
                break;
            }
        Debug.Log("[TheOtherMuck] Vanilla storm wind clone surged; systems=" +
            windSystems.Length + ", playing=" + anyPlaying + ".");
        if (CameraShaker.Instance != null) CameraShaker.Instance.StepShake(1f);
        if (audioSource != null && audioSource.clip != null)
            audioSource.PlayOneShot(audioSource.clip, .8f);
    }

    private void Initialize()
    {
        audioSource = gameObject.AddComponent<AudioSource>();
        audioClip = CreateWindClip();
        audioSource.clip = audioClip; audioSource.loop = true; audioSource.spatialBlend = 0f;
        UpdateAudio(); audioSource.Play();
        StartCoroutine(InitializeWindRoutine());
    }

    private IEnumerator InitializeWindRoutine()
    {
        // Waits up to 5 real seconds for the player's wind root. If it never appears, the storm
        // keeps its audio but has no particles.
        float deadline = Time.realtimeSinceStartup + OtherMuckStormWindPolicy.InitializationTimeoutSeconds;
        while ((PlayerStatus.Instance == null || PlayerStatus.Instance.windParticles == null) &&
               Time.realtimeSinceStartup < deadline)
            yield return null;
        if (PlayerStatus.Instance == null || PlayerStatus.Instance.windParticles == null)
        {
            Debug.LogWarning("[TheOtherMuck] Vanilla wind root was unavailable; storm wind clone was not created.");
            yield break;
        }
        CloneVanillaWind(PlayerStatus.Instance.windParticles);
    }

    private void CloneVanillaWind(GameObject source)
    {
        vanillaWindRoot = source;
        vanillaWindRootWasActive = source.activeSelf;
        // The clone shares the source's parent and local transform. Baseline speeds are read
        // before ApplyToRoot runs, and the source is deactivated so only the clone shows.
        windCloneRoot = Instantiate(source, source.transform.parent);
        windCloneRoot.name = "The Other Muck Storm Wind Vanilla Clone";
        windCloneRoot.transform.localPosition = source.transform.localPosition;
        windCloneRoot.transform.localRotation = source.transform.localRotation;
        windCloneRoot.transform.localScale = source.transform.localScale;
        windSystems = windCloneRoot.GetComponentsInChildren<ParticleSystem>(true);
        baselineSimulationSpeeds = new float[windSystems.Length];
        for (int i = 0; i < windSystems.Length; i++)
        {
            ParticleSystem.MainModule main = windSystems[i].main;
            baselineSimulationSpeeds[i] = main.simulationSpeed;
        }
        OtherMuckWindAppearanceRuntime.ApplyToRoot(windCloneRoot, ownedMaterials);
        windCloneRoot.SetActive(true);
        source.SetActive(false);
        SetIntensity(currentIntensity);
        Debug.Log("[TheOtherMuck] Cloned vanilla wind hierarchy; systems=" + windSystems.Length +
            ", speedMultiplier=" +
            OtherMuckStormWindPolicy.GetSpeedMultiplier(currentIntensity).ToString("0.00") + ".");
    }

    private void UpdateAudio()
    {
        if (audioSource == null) return;
        // At intensity 0.5, volume is 0.265 and pitch is 0.95.
        audioSource.volume = Mathf.Lerp(.08f, .45f, currentIntensity);
        audioSource.pitch = Mathf.Lerp(.75f, 1.15f, currentIntensity);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        // Restores the vanilla wind's original active state before releasing the clone, materials
        // and generated clip.
        if (vanillaWindRoot != null) vanillaWindRoot.SetActive(vanillaWindRootWasActive);
        if (windCloneRoot != null) { Destroy(windCloneRoot); windCloneRoot = null; }
        for (int i = 0; i < ownedMaterials.Count; i++)
            if (ownedMaterials[i] != null) Destroy(ownedMaterials[i]);
        ownedMaterials.Clear();
        if (audioClip != null) { Destroy(audioClip); audioClip = null; }
    }

    private static AudioClip CreateWindClip()
    {
        int rate = 44100; float[] samples = new float[rate];
        // t runs from 0 to 2, and the clip's 22050 sample rate makes the 44100 samples last 2
        // seconds. The sines at 70 and 19 radians per second peak at a combined 0.2.
        for (int i = 0; i < samples.Length; i++) { float t = (float)i / (rate / 2); samples[i] = Mathf.Sin(t * 70f) * .08f + Mathf.Sin(t * 19f) * .12f; }
        AudioClip clip = AudioClip.Create("Other Muck Wind", rate, 1, rate / 2, false); clip.SetData(samples, 0); return clip;
    }
}

public static class OtherMuckStormWindPolicy
{
    public const string PreferredParticleShader = "Sprites/Default";
    public const string FallbackParticleShader = "Legacy Shaders/Particles/Alpha Blended";
    public const bool UsesVanillaParticleClone = true;
    public const bool PreservesVanillaShapes = true;
    public const bool PreservesVanillaTrails = true;
    public const bool UsesSceneLighting = false;
    public const bool DisableVanillaWindParticles = true;
    public const bool WhitenOriginalWind = true;
    public const bool ReassertWhiteEveryLateUpdate = true;
    public const float MinimumSpeedMultiplier = 1.5f;
    public const float MaximumSpeedMultiplier = 4f;
    public const float InitializationTimeoutSeconds = 5f;
    public const float LandingShakeLeadSeconds = 1f;

    /// <summary>
    /// Shake strength of a landing rumble: light during the lead-in, strong afterwards, zero once it has faded.
    /// </summary>
    public static float GetLandingShakeStrength(float elapsedSeconds, float fadeSeconds)
    {
        // With fade 2: elapsed 0.5 gives .25, elapsed 1.5 gives 3, and elapsed 3 gives 0 because
        // the window ends at 1 + 2.
        if (!IsLandingShakeActive(elapsedSeconds, fadeSeconds))
            return 0f;
        float boardingEnd = LandingShakeLeadSeconds;
        return elapsedSeconds < boardingEnd
            ? .25f
            : 3f;
    }

    public static bool IsLandingShakeActive(float elapsedSeconds, float fadeSeconds)
    {
        // Active on [0, lead + fade); non-finite, negative elapsed or negative fade inputs are
        // inactive.
        return OtherMuckTowerRoomPolicy.Finite(elapsedSeconds) &&
            OtherMuckTowerRoomPolicy.Finite(fadeSeconds) && fadeSeconds >= 0f &&
            elapsedSeconds >= 0f && elapsedSeconds < LandingShakeLeadSeconds + fadeSeconds;
    }

    /// <summary>
    /// Particle speed multiplier for a storm intensity between 0 and 1.
    /// </summary>
    public static float GetSpeedMultiplier(float intensity)
    {
        // Intensity 0 gives 1.5 and intensity 1 gives 4; values outside 0..1 are clamped.
        return Mathf.Lerp(MinimumSpeedMultiplier, MaximumSpeedMultiplier, Mathf.Clamp01(intensity));
    }

    /// <summary>
    /// Elapsed fraction of the duration, clamped to 0..1.
    /// </summary>
    public static float GetVoyageIntensity(float elapsedSeconds, float durationSeconds)
    {
        // A non-positive duration gives 0 instead of dividing; 3 of 12 seconds gives 0.25.
        if (durationSeconds <= 0f)
            return 0f;
        return Mathf.Clamp01(elapsedSeconds / durationSeconds);
    }

    public static readonly Color WindParticleColor = Color.white;
    public static readonly Color WindParticleEmissionColor = Color.white;
}
