/*
 * Runs the ancient-pillar feature: encounter rosters, pillar and obelisk visuals, the convergence
 * sequence, and the weapon-gem rewards. Static policy classes hold the pure rules, and the
 * MonoBehaviours and runtime classes call them each frame or on network events. Completed pillars
 * get a beam beacon that turns green. Once at least four pillars are complete, the convergence
 * controller aims every beacon at the summit along the shared milestone clock and then builds a
 * red column with a particle cyclone. The host announces gem drops as pipe-separated payloads, and
 * clients queue, retry and deduplicate them per run generation.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckObeliskGlowController : MonoBehaviour
    {
        /// <summary>
        /// Filled once in Awake with the matching material instances and pulsed in every Update, so
        /// materials added later are not animated.
        /// </summary>
        private readonly List<Material> glowMaterials = new List<Material>();
        /// <summary>
        /// Base colour that emission and the light share; emission multiplies it by a scale between
        /// 2.8 and 4.4.
        /// </summary>
        private static readonly Color GlowColor = new Color(1f, 0.025f, 0.008f, 1f);
        private Light glowLight;

        private void Awake()
        {
            // Passing true includes inactive children, so hidden parts of the obelisk are set up
            // too.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Reading renderer.materials gives this renderer its own material instances, so
                // the emission changes do not spread to other objects; the array is written back
                // only when a slot was matched.
                Material[] materials = renderer.materials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    // Substring match, ignoring case, so instanced names such as
                    // "ObeliskGlowMaterial (Instance)" still qualify.
                    if (material == null || material.name.IndexOf(
                        "ObeliskGlowMaterial",
                        StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // The keyword must be on for the emission colour to be rendered at all.
                    material.EnableKeyword("_EMISSION");
                    if (material.HasProperty("_EmissionColor"))
                        material.SetColor("_EmissionColor", GlowColor * 2.8f);
                    glowMaterials.Add(material);
                    changed = true;
                }
                if (changed)
                    renderer.materials = materials;
            }

            // The child light sits 4.25 units above the obelisk pivot and casts no shadows; Update
            // animates its intensity.
            GameObject glowObject = new GameObject("Ancient Obelisk Red Glow");
            glowObject.transform.SetParent(transform, false);
            glowObject.transform.localPosition = Vector3.up * 4.25f;
            glowLight = glowObject.AddComponent<Light>();
            glowLight.type = LightType.Point;
            glowLight.color = GlowColor;
            glowLight.range = 14f;
            glowLight.intensity = 4.5f;
            glowLight.shadows = LightShadows.None;
        }

        private void Update()
        {
            // Maps the sine to 0..1 with a period of about 7.4 s (2π/0.85). At pulse 0 the
            // emission scale (2.8) and light intensity (4.5) match the values Awake set.
            float pulse = (Mathf.Sin(Time.time * 0.85f) + 1f) * 0.5f;
            float emission = Mathf.Lerp(2.8f, 4.4f, pulse);
            for (int i = 0; i < glowMaterials.Count; i++)
            {
                Material material = glowMaterials[i];
                // Unity's null check also skips materials that were destroyed after Awake.
                if (material != null && material.HasProperty("_EmissionColor"))
                    material.SetColor("_EmissionColor", GlowColor * emission);
            }
            if (glowLight != null)
                glowLight.intensity = Mathf.Lerp(4.5f, 6.75f, pulse);
        }
    }

    internal sealed class OtherMuckOrbAudioGain : MonoBehaviour
    {
        /// <summary>
        /// Unity calls this on the audio thread with interleaved samples, so every sample of every
        /// channel goes through the same gain function.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            for (int index = 0; index < data.Length; index++)
                data[index] =
                    OtherMuckTowerAudioPolicy.AmplifyOrbSample(data[index]);
        }
    }

    public static class OtherMuckPillarBalancePolicy
    {
        /// <summary>
        /// Null counts as empty, so it returns false. Matching ignores case: "Fire Dave" and
        /// "Wyvern" are true, while a plain "Dave" is false.
        /// </summary>
        public static bool IsElementalOrWyvern(string name)
        {
            name = name ?? string.Empty;
            return Contains(name, "Wyvern")
                || (Contains(name, "Dave") && (Contains(name, "Fire")
                   || Contains(name, "Water") || Contains(name, "Electric")
                   || Contains(name, "Lightning")));
        }

        /// <summary>
        /// Only Dave or Wyvern names in Other Muck mode are scaled: Normal gives 0.9, Easy gives
        /// 0.85, and any other difficulty keeps full damage. A null name returns 1.
        /// </summary>
        public static float GetDamageScale(string name,
            GameSettings.Difficulty difficulty, bool otherMuck)
        {
            if (!otherMuck || (!Contains(name, "Dave") && !Contains(name, "Wyvern")))
                return 1f;
            switch (difficulty)
            {
                case GameSettings.Difficulty.Normal: return 0.9f;
                case GameSettings.Difficulty.Easy: return 0.85f;
                default: return 1f;
            }
        }

        /// <summary>
        /// nextRoll should yield values in [0,1). The result has at most brute count plus normal
        /// count entries and stops early when no candidate is left.
        /// </summary>
        public static string[] BuildRoster(
            IEnumerable<string> names,
            GameSettings.Difficulty difficulty,
            Func<float> nextRoll)
        {
            // Null and empty names are dropped, but duplicates stay, so a repeated name is
            // proportionally more likely.
            string[] available = (names ?? Enumerable.Empty<string>())
                .Where(n => !string.IsNullOrEmpty(n)).ToArray();
            List<string> roster = new List<string>();
            // Caps elemental and Wyvern picks at 3 on Normal and 2 on Easy; other difficulties are
            // unlimited.
            int heavyCap = difficulty == GameSettings.Difficulty.Normal
                ? 3
                : difficulty == GameSettings.Difficulty.Easy ? 2 : int.MaxValue;
            int heavy = 0;
            int bruteCount = TheOtherMuckTuningPolicy.GetAncientPillarBruteCount(difficulty);
            int totalEnemies = bruteCount
                + TheOtherMuckTuningPolicy.GetAncientPillarNormalEnemyCount(difficulty);

            for (int i = 0; i < totalEnemies; i++)
            {
                // This lazy filter reads heavy when it is materialised later in the same pass, so
                // once the cap is reached, heavy names disappear from every later slot.
                IEnumerable<string> choices = available.Where(n =>
                    heavy < heavyCap || !IsElementalOrWyvern(n));
                // On Easy, the first bruteCount slots spend an extra roll first: below 0.1 the
                // slot must be heavy, otherwise a common brute. If the required set is empty (for
                // example a rare roll after the cap is hit), it falls back to common brutes.
                if (i < bruteCount && difficulty == GameSettings.Difficulty.Easy)
                {
                    bool rare = nextRoll() < 0.1f;
                    string[] required = choices.Where(n => rare
                        ? IsElementalOrWyvern(n)
                        : IsEasyCommonBrute(n)).ToArray();
                    choices = required.Length == 0
                        ? choices.Where(IsEasyCommonBrute) : required;
                }

                string[] choice = choices.ToArray();
                // With no candidates the loop ends, so the roster can be shorter than the tuned
                // total.
                if (choice.Length == 0)
                    break;
                // The roll becomes floor(roll × count) clamped to a valid index: 0.99 with 4
                // choices gives 3, 1.0 is clamped to 3, and negative values give 0. NaN and
                // infinity pick the first entry.
                float roll = nextRoll();
                if (float.IsNaN(roll) || float.IsInfinity(roll))
                    roll = 0f;
                int index = Math.Max(0,
                    Math.Min(choice.Length - 1, (int)(roll * choice.Length)));
                string selected = choice[index];
                roster.Add(selected);
                // Only the picked name counts toward the cap, so the cap is checked before each
                // slot and never exceeded.
                if (IsElementalOrWyvern(selected))
                    heavy++;
            }
            return roster.ToArray();
        }

        /// <summary>
        /// Common Easy brutes are Dave, Goblin, Golem or Wolf names that are not elemental or
        /// Wyvern, so "Fire Dave" is excluded.
        /// </summary>
        private static bool IsEasyCommonBrute(string name)
        {
            return !IsElementalOrWyvern(name)
                && (Contains(name, "Dave") || Contains(name, "Goblin")
                    || Contains(name, "Golem") || Contains(name, "Wolf"));
        }

        private static bool Contains(string name, string part)
        {
            return name != null
                && name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public static class OtherMuckPillarPresentationPolicy
    {
        /// <summary>
        /// Places the prompt at the horizontal centre, 4.3 units above the bottom of the bounds,
        /// whatever the pillar's height.
        /// </summary>
        public static Vector3 PromptPosition(Bounds visualBounds)
        {
            return new Vector3(
                visualBounds.center.x,
                visualBounds.min.y + 4.3f,
                visualBounds.center.z);
        }

        /// <summary>
        /// Vertices within 0.001 of the current highest y form the top set; a clearly higher vertex
        /// restarts it. The result is the centre of that set's per-axis box: (0,5,0) and (2,5,4)
        /// give (1,5,2). An empty input returns zero.
        /// </summary>
        public static Vector3 TopCenter(IEnumerable<Vector3> vertices)
        {
            float highestY = float.NegativeInfinity;
            Vector3 lowest = Vector3.zero;
            Vector3 highest = Vector3.zero;
            foreach (Vector3 vertex in vertices)
            {
                if (vertex.y > highestY + 0.001f)
                {
                    highestY = vertex.y;
                    lowest = highest = vertex;
                }
                else if (Mathf.Abs(vertex.y - highestY) <= 0.001f)
                {
                    lowest = Vector3.Min(lowest, vertex);
                    highest = Vector3.Max(highest, vertex);
                }
            }
            return (lowest + highest) * 0.5f;
        }
    }

    public sealed class OtherMuckPillarBeacon : MonoBehaviour
    {
        private LineRenderer beam;
        private Material material;
        /// <summary>
        /// Combined with |= below, so once a pillar is marked complete it never turns red again.
        /// </summary>
        private bool completed;

        /// <summary>
        /// Calls Show first so the beam exists and has completed colours. It then moves only the
        /// end point and overrides the faded end alpha with 0.65 while converging.
        /// </summary>
        public void AimAt(Vector3 summit, float elapsed)
        {
            Show(gameObject, true);
            Vector3 origin = beam.GetPosition(0);
            beam.SetPosition(1, OtherMuckPillarConvergencePolicy.BeamTarget(
                origin, summit, elapsed));
            beam.endColor = new Color(0.1f, 1f, 0.2f, 0.65f);
        }

        /// <summary>
        /// Static so callers can pass any pillar object; the component and beam are created on
        /// first use and reused afterwards.
        /// </summary>
        public static void Show(GameObject pillar, bool complete)
        {
            OtherMuckPillarBeacon presentation =
                pillar.GetComponent<OtherMuckPillarBeacon>()
                ?? pillar.AddComponent<OtherMuckPillarBeacon>();
            presentation.completed |= complete;
            if (presentation.beam == null)
            {
                GameObject child = new GameObject("Ancient Pillar Beacon");
                child.transform.SetParent(pillar.transform, false);
                presentation.beam = child.AddComponent<LineRenderer>();
                // This material belongs to the component and is destroyed in OnDestroy.
                presentation.material = new Material(
                    Shader.Find("Sprites/Default"));
                presentation.beam.sharedMaterial = presentation.material;
                presentation.beam.useWorldSpace = true;
                presentation.beam.positionCount = 2;
                presentation.beam.startWidth = 1.1f;
                presentation.beam.endWidth = 0.55f;
                Transform origin = null;
                // Looks for a child named "AncientPillarBeamOrigin", including inactive ones.
                // Without one, it uses the top centre of the pillar's own renderer bounds, or 1
                // unit above the pivot if there is no renderer.
                foreach (Transform candidate in pillar.GetComponentsInChildren<Transform>(true))
                {
                    if (candidate.name == "AncientPillarBeamOrigin")
                    {
                        origin = candidate;
                        break;
                    }
                }
                Vector3 start = origin != null ? origin.position
                    : pillar.transform.position + Vector3.up;
                if (origin == null)
                {
                    Renderer visual = pillar.GetComponent<Renderer>();
                    if (visual != null)
                        start = new Vector3(visual.bounds.center.x,
                            visual.bounds.max.y, visual.bounds.center.z);
                }
                presentation.beam.SetPosition(0, start);
                // Starts straight up at 350 units, which is the same length BeamTarget returns at
                // elapsed 0, so aiming begins without a jump.
                presentation.beam.SetPosition(1, start + Vector3.up * 350f);
            }
            Color color = presentation.completed
                ? new Color(0.1f, 1f, 0.2f, 0.8f)
                : new Color(1f, 0.08f, 0.04f, 0.8f);
            presentation.beam.startColor = color;
            presentation.beam.endColor = new Color(color.r, color.g, color.b, 0.1f);
        }

        private void OnDestroy()
        {
            if (material != null)
                Destroy(material);
        }
    }

    public static class OtherMuckPillarColliderPolicy
    {
        /// <summary>
        /// The radius is half the larger horizontal extent, and the height is kept at least the
        /// diameter. For example, size (2,1,3) gives radius 1.5 and height 3.
        /// </summary>
        public static OtherMuckPillarCapsuleFit Fit(Bounds localMeshBounds)
        {
            float radius = Math.Max(
                localMeshBounds.size.x, localMeshBounds.size.z) * 0.5f;
            return new OtherMuckPillarCapsuleFit
            {
                Center = localMeshBounds.center,
                Radius = radius,
                Height = Math.Max(localMeshBounds.size.y, radius * 2f)
            };
        }
    }

    internal sealed class OtherMuckPillarConvergence : MonoBehaviour
    {
        private Vector3 summit;
        private bool begun;
        private bool animate;
        private bool beamsFinished;
        private float startedAt;
        private float nextShake;
        private OtherMuckPillarBeacon[] pillars;
        private GameObject skyEffect;
        private Material effectMaterial;
        private ParticleSystem swirl;
        private ParticleSystem.Particle[] particles;

        /// <summary>
        /// When pillars are already complete on spawn, the sequence starts at once. The transition
        /// animation and sound play only while the owner's MilestoneSeconds is still below
        /// RequiredSeconds.
        /// </summary>
        public void Initialize(Vector3 position)
        {
            summit = position;
            if (TheOtherMuckRuntime.AreAncientPillarsComplete())
                Begin(OtherMuckTowerGateRuntime.Owner.MilestoneSeconds
                    < OtherMuckTowerGateRuntime.Owner.RequiredSeconds);
        }

        public static void Notify(bool hadState, int before, int after)
        {
            // Acts only when the completed count reaches at least four; repeated calls are
            // harmless because Begin runs once.
            if (after < 4)
                return;
            OtherMuckPillarConvergence controller =
                FindObjectOfType<OtherMuckPillarConvergence>();
            if (controller != null)
                controller.Begin(OtherMuckTowerGateRuntime.Owner.MilestoneSeconds
                    < OtherMuckTowerGateRuntime.Owner.RequiredSeconds);
        }

        /// <summary>
        /// Begin runs once per controller. It gathers the active pillars that exist at that moment,
        /// forces their beacons to the completed state and caches them for aiming.
        /// </summary>
        private void Begin(bool playTransition)
        {
            if (begun)
                return;
            begun = true;
            animate = playTransition;
            startedAt = Time.time;
            OtherMuckAncientPillarInteractable[] activePillars =
                FindObjectsOfType<OtherMuckAncientPillarInteractable>();
            pillars = new OtherMuckPillarBeacon[activePillars.Length];
            for (int index = 0; index < activePillars.Length; index++)
            {
                OtherMuckPillarBeacon.Show(
                    activePillars[index].gameObject, true);
                pillars[index] = activePillars[index].GetComponent<
                    OtherMuckPillarBeacon>();
            }
            if (playTransition)
                OtherMuckAudio.PlayPillarConvergence(transform);
        }

        private void Update()
        {
            if (!begun)
                return;
            // Drives the sequence from the milestone cursor of the live gate runtime, falling back
            // to the owner's MilestoneSeconds, instead of from local Time.time.
            double cursor = OtherMuckTowerGateRuntime.Instance != null
                ? OtherMuckTowerGateRuntime.Instance.MilestoneCursor
                : OtherMuckTowerGateRuntime.Owner.MilestoneSeconds;
            // Nothing happens for the first 2 s (StartDelay); after that, elapsed counts from
            // zero.
            if (cursor < OtherMuckPillarConvergencePolicy.StartDelay)
                return;
            float elapsed = (float)OtherMuckPillarConvergencePolicy.SequenceElapsed(cursor);
            // Beams are re-aimed every frame until elapsed reaches 10. In that last pass
            // BeamTarget returns the summit exactly, so the beams lock onto it.
            if (!beamsFinished)
            {
                foreach (OtherMuckPillarBeacon pillar in pillars)
                    if (pillar != null)
                        pillar.AimAt(summit, elapsed);
                beamsFinished = elapsed >= 10f;
            }
            // Shakes the camera every 0.12 s during the 10-second approach, and only when the
            // transition animation was requested.
            if (animate && elapsed < 10f && Time.time >= nextShake)
            {
                nextShake = Time.time + 0.12f;
                if (CameraShaker.Instance != null)
                    CameraShaker.Instance.StepShake(0.055f);
            }
            if (elapsed < 10f)
                return;
            // The sky effect is built once, after the beams finish, and the swirl is then
            // rewritten every frame.
            if (skyEffect == null)
                BuildSkyEffect();
            UpdateSwirl();
        }

        private void BuildSkyEffect()
        {
            // A 740-unit vertical line from the summit, 24 wide at the base and 9 at the top,
            // fading from translucent red to clear.
            skyEffect = new GameObject("Bob's Mommy Translucent Summit Beacon");
            skyEffect.transform.SetParent(transform, false);
            skyEffect.transform.position = summit;
            effectMaterial = new Material(Shader.Find("Sprites/Default"));
            effectMaterial.color = Color.white;
            LineRenderer light = skyEffect.AddComponent<LineRenderer>();
            light.sharedMaterial = effectMaterial;
            light.useWorldSpace = true;
            light.positionCount = 2;
            light.SetPosition(0, summit);
            light.SetPosition(1, summit + Vector3.up * 740f);
            light.startWidth = 24f;
            light.endWidth = 9f;
            light.startColor = new Color(1f, 0.025f, 0.045f, 0.28f);
            light.endColor = new Color(1f, 0.025f, 0.045f, 0f);
            GameObject swirlObject = new GameObject("High Tapering Red Cyclone");
            swirlObject.transform.SetParent(skyEffect.transform, false);
            swirl = swirlObject.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuration. Emission and shape are disabled because
            // UpdateSwirl writes every particle directly; maxParticles matches the 1200-entry
            // array.
            swirl.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = swirl.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1200;
            main.startSpeed = 0f;
            main.playOnAwake = false;
            ParticleSystem.EmissionModule emission = swirl.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = swirl.shape;
            shape.enabled = false;
            swirl.GetComponent<ParticleSystemRenderer>().sharedMaterial = effectMaterial;
            particles = new ParticleSystem.Particle[1200];
            swirl.Play();
        }

        private void UpdateSwirl()
        {
            // index/400 spans 0..3 before wrapping, so indices i, i+400 and i+800 share one
            // height; since 400 mod 3 is 1, their index%3 offsets put them 120° apart, forming
            // three arms. Each arm makes five turns over the full height and climbs, wrapping
            // every 22.2 s (1/0.045).
            for (int index = 0; index < particles.Length; index++)
            {
                float fraction = Mathf.Repeat(index / 400f + Time.time * 0.045f, 1f);
                float angle = index % 3 * Mathf.PI * 2f / 3f
                    + fraction * Mathf.PI * 10f - Time.time * 0.65f;
                particles[index].position = OtherMuckPillarConvergencePolicy
                    .SwirlPosition(summit, fraction, angle);
                particles[index].startColor =
                    new Color(1f, 0.035f, 0.08f,
                        OtherMuckPillarConvergencePolicy.SwirlAlpha(fraction));
                particles[index].startSize = Mathf.Lerp(5f, 1.2f, fraction);
                // Lifetime is reset to 10 s each frame, so particles never expire between writes.
                particles[index].startLifetime =
                    particles[index].remainingLifetime = 10f;
                particles[index].velocity = Vector3.zero;
            }
            swirl.SetParticles(particles, particles.Length);
        }

        private void OnDestroy()
        {
            if (effectMaterial != null)
                Destroy(effectMaterial);
        }
    }

    public static class OtherMuckPillarConvergencePolicy
    {
        /// <summary>
        /// Update uses the same 10-second value as a literal, so both must change together.
        /// </summary>
        public const float Duration = 10f;
        public const float StartDelay = 2f;
        /// <summary>
        /// The swirl reaches 560 units, below the 740-unit column.
        /// </summary>
        public const float SkyHeight = 560f;
        public const float ConvergenceVolume = 1f;
        public const float RoarVolume = 0.8f;
        /// <summary>
        /// A cursor of 5.5 gives 3.5, a cursor of 1 gives 0, and NaN or infinity gives 0.
        /// </summary>
        public static double SequenceElapsed(double milestoneCursor)
        {
            return double.IsNaN(milestoneCursor) || double.IsInfinity(milestoneCursor)
                ? 0d : Math.Max(0d, milestoneCursor - StartDelay);
        }

        public static Vector3 SwirlPosition(Vector3 summit,
            float heightFraction, float angle)
        {
            return summit + new Vector3(
                Mathf.Cos(angle) * SwirlRadius(heightFraction),
                Mathf.Clamp01(heightFraction) * SkyHeight,
                Mathf.Sin(angle) * SwirlRadius(heightFraction));
        }

        /// <summary>
        /// Adds the clip length in seconds: 88200 samples at 44100 Hz is 2 s. Non-positive
        /// frequency adds nothing, and negative samples count as zero.
        /// </summary>
        public static double FollowupDspTime(
            double startsAt, int samples, int frequency)
        {
            return startsAt + (frequency > 0
                ? Math.Max(0, samples) / (double)frequency : 0d);
        }

        /// <summary>
        /// True only for a tracked crossing from below four to four or more.
        /// </summary>
        public static bool ShouldAnimate(bool hadState, int before, int after)
        {
            return hadState && before < 4 && after >= 4;
        }

        /// <summary>
        /// Smoothstep eases the blend: the direction turns from straight up toward the summit, and
        /// the length grows from 350 to the full distance. At elapsed 5 both are halfway; at 10 or
        /// more the exact summit is returned.
        /// </summary>
        public static Vector3 BeamTarget(Vector3 origin, Vector3 summit,
            float elapsed)
        {
            float fraction = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01(elapsed / Duration));
            Vector3 vector = summit - origin;
            if (fraction >= 1f)
                return summit;
            return origin
                + Vector3.Lerp(Vector3.up, vector.normalized, fraction).normalized
                * Mathf.Lerp(350f, vector.magnitude, fraction);
        }

        /// <summary>
        /// The radius narrows from 42 at the base to 3 at the top; inputs outside 0..1 are clamped.
        /// </summary>
        public static float SwirlRadius(float heightFraction)
        {
            return Mathf.Lerp(42f, 3f, Mathf.Clamp01(heightFraction));
        }

        public static float SwirlAlpha(float heightFraction)
        {
            // Alpha falls from 0.32 at the base to 0 at the top; halfway it is about 0.092 (0.32 ×
            // 0.5^1.8).
            return 0.32f * Mathf.Pow(1f - Mathf.Clamp01(heightFraction), 1.8f);
        }
    }

    public sealed class OtherMuckPillarRewardDelivery
    {
        private readonly long run;
        private bool created;
        private bool announced;
        private int objectId = -1;

        public OtherMuckPillarRewardDelivery(long run) { this.run = run; }
        public int ObjectId { get { return objectId; } }

        /// <summary>
        /// Works only on the host, for the run it was built for. The id is allocated once, so a
        /// retry after a failed create reuses it. Create runs once, and broadcast repeats only
        /// until one call completes. After that, later calls return true without side effects.
        /// </summary>
        public bool TryDeliver(bool host, long currentRun,
            Func<int> allocate, Action<int> create, Action<int> broadcast)
        {
            if (!host || currentRun != run) return false;
            if (announced) return true;
            if (objectId < 0) objectId = allocate();
            if (!created) { create(objectId); created = true; }
            broadcast(objectId);
            announced = true;
            return true;
        }
    }

    internal static class OtherMuckPillarRewardNetworkRuntime
    {
        /// <summary>
        /// A client-side drop waiting for the item system to be ready, with a count of retry
        /// attempts.
        /// </summary>
        private sealed class Pending { public int Generation, ObjectId, Attempts; public string Name; public Vector3 Position; }
        /// <summary>
        /// Deduplicates received drops by generation and object id for this process until Reset.
        /// </summary>
        private static readonly OtherMuckPillarRewardReceipt Receipt =
            new OtherMuckPillarRewardReceipt();
        /// <summary>
        /// Host-side payloads keyed by object id, so a repeated broadcast for the same id keeps one
        /// entry to resend.
        /// </summary>
        private static readonly Dictionary<int, string> HostDrops =
            new Dictionary<int, string>();
        private static readonly Dictionary<int, Pending> PendingDrops =
            new Dictionary<int, Pending>();
        /// <summary>
        /// Uses unscaled time, so the retry throttle keeps running when the game's time scale
        /// changes.
        /// </summary>
        private static float nextRetry;
        public static Action<string> NetworkBroadcast { get; set; }

        public static void Reset()
        {
            Receipt.Reset();
            HostDrops.Clear();
            PendingDrops.Clear();
            nextRetry = 0f;
            Debug.Log("[TheOtherMuck] Reward runtime DLL=" +
                typeof(OtherMuckPillarRewardReceipt).Assembly.GetName().Name +
                " MVID=" +
                typeof(OtherMuckPillarRewardReceipt).Assembly.ManifestModule.ModuleVersionId);
        }

        /// <summary>
        /// Host only. Without a NetworkBroadcast hook it falls back to the game's own drop message.
        /// Otherwise it sends a payload such as "3|17|Red Gem|1.5|20|-4.25", using round-trip "R"
        /// formatting in the invariant culture so clients parse the same floats regardless of
        /// locale.
        /// </summary>
        public static void Broadcast(InventoryItem gem, int objectId, Vector3 position)
        {
            if (!LocalClient.serverOwner)
                return;
            if (NetworkBroadcast == null)
            {
                ServerSend.DropItemAtPosition(gem.id, 1, objectId, position);
                return;
            }
            System.Globalization.CultureInfo culture =
                System.Globalization.CultureInfo.InvariantCulture;
            string payload = OtherMuckTowerGateRuntime.Owner.Generation + "|" +
                objectId + "|" + gem.name + "|" +
                position.x.ToString("R", culture) + "|" +
                position.y.ToString("R", culture) + "|" +
                position.z.ToString("R", culture);
            HostDrops[objectId] = payload;
            NetworkBroadcast(payload);
        }

        /// <summary>
        /// A lazy iterator: it yields stored payloads whose object id is still in the item
        /// manager's list, checked when enumerated.
        /// </summary>
        public static IEnumerable<string> LiveHostDrops()
        {
            if (!LocalClient.serverOwner || ItemManager.Instance == null)
                yield break;
            if (ItemManager.Instance.list == null) yield break;
            foreach (KeyValuePair<int, string> pair in HostDrops)
                if (ItemManager.Instance.list.ContainsKey(pair.Key))
                    yield return pair.Value;
        }

        /// <summary>
        /// Client only. It rejects anything that is not exactly six fields, has a negative id or
        /// non-integer numbers, names a gem outside the four weapon gems, has non-finite
        /// coordinates, or carries a different generation. The first payload per object id is kept.
        /// </summary>
        public static void Apply(string payload)
        {
            if (LocalClient.serverOwner)
                return;
            string[] parts = (payload ?? "").Split('|');
            int generation, objectId;
            if (parts.Length != 6 || !int.TryParse(parts[0], out generation)
                || !int.TryParse(parts[1], out objectId) || objectId < 0
                || !OtherMuckPillarRewardPolicy.IsWeaponGem(parts[2]))
                return;
            float[] values = new float[3];
            for (int index = 0; index < 3; index++)
                if (!float.TryParse(parts[index + 3],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out values[index]) || float.IsNaN(values[index])
                    || float.IsInfinity(values[index]))
                    return;
            if (generation != OtherMuckTowerGateRuntime.Owner.Generation)
                return;
            if (!PendingDrops.ContainsKey(objectId))
                PendingDrops[objectId] = new Pending
                {
                    Generation = generation,
                    ObjectId = objectId,
                    Name = parts[2],
                    Position = new Vector3(values[0], values[1], values[2])
                };
            // Tries at once, but the 0.5 s throttle may defer this; the entry stays queued for
            // later Tick calls.
            Tick();
        }

        public static void Tick()
        {
            // Runs at most every 0.5 s of unscaled time. The keys are copied because entries are
            // removed while looping.
            if (LocalClient.serverOwner || Time.unscaledTime < nextRetry)
                return;
            nextRetry = Time.unscaledTime + 0.5f;
            foreach (int objectId in new List<int>(PendingDrops.Keys))
            {
                Pending drop = PendingDrops[objectId];
                // Attempts are counted before the check, so a drop gets 30 tries and is dropped on
                // the 31st tick, or as soon as the run generation changes.
                if (drop.Generation != OtherMuckTowerGateRuntime.Owner.Generation
                    || ++drop.Attempts > 30)
                {
                    PendingDrops.Remove(objectId);
                    Debug.LogWarning("[TheOtherMuck] Pillar gem receive expired object=" + objectId + " run=" + drop.Generation);
                    continue;
                }
                InventoryItem gem = ItemManager.Instance != null && ItemManager.Instance.allItems != null
                    ? ItemManager.Instance.GetItemByName(drop.Name) : null;
                // Ready only when the gem name resolves and the item list and drop prefab both
                // exist; otherwise the receipt defers.
                bool ready = gem != null && ItemManager.Instance.list != null
                    && ItemManager.Instance.dropItem != null;
                try
                {
                    // The callback skips dropping when the object id is already in the item list,
                    // and only logs in that case. If the receipt succeeds, the entry is dequeued;
                    // if it throws, the entry stays for the next tick.
                    if (Receipt.TryReceive(ready, drop.Generation,
                        OtherMuckTowerGateRuntime.Owner.Generation, objectId,
                        () => { if (!ItemManager.Instance.list.ContainsKey(objectId)) ItemManager.Instance.DropItemAtPosition(gem.id, 1, drop.Position, objectId);
                            Debug.Log("[TheOtherMuck] Pillar gem received name=" + gem.name + " item=" + gem.id + " object=" + objectId +
                                " position=" + drop.Position);
                        }))
                        PendingDrops.Remove(objectId);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[TheOtherMuck] Pillar gem receive retry object=" + objectId + ": " + exception);
                }
            }
        }
    }

    public static class OtherMuckPillarRewardPolicy
    {
        private static readonly string[] WeaponGems =
            { "Red Gem", "Yellow Gem", "Green Gem", "Pink Gem" };

        public static string[] CreateGemDeck(int worldSeed, long runGeneration)
        {
            string[] deck = (string[])WeaponGems.Clone();
            // Seeds from the world seed and the low 32 bits of the run generation, then shuffles
            // four entries with Fisher-Yates. Equal inputs give the same order under the same
            // System.Random implementation.
            System.Random random = new System.Random(
                worldSeed * 397 ^ unchecked((int)runGeneration) * 7919 ^ 1327217884);
            for (int index = deck.Length - 1; index > 0; index--)
            {
                int other = random.Next(index + 1);
                string held = deck[index];
                deck[index] = deck[other];
                deck[other] = held;
            }
            return deck;
        }

        public static bool IsWeaponGem(string name)
        {
            return Array.IndexOf(WeaponGems, name) >= 0;
        }

        /// <summary>
        /// Reshuffles on each call. Indices 0 to 3 map to distinct gems of one permutation; any
        /// other index returns null.
        /// </summary>
        public static string GetGemName(int worldSeed, long runGeneration,
            int pillarIndex)
        {
            string[] deck = CreateGemDeck(worldSeed, runGeneration);
            return pillarIndex >= 0 && pillarIndex < deck.Length
                ? deck[pillarIndex] : null;
        }
    }

    public sealed class OtherMuckPillarRewardReceipt
    {
        private readonly HashSet<string> received = new HashSet<string>();

        /// <summary>
        /// True means the drop exists, either created now or earlier. False means a mismatched
        /// generation or negative id, or not yet ready. The key is recorded only after create
        /// returns, so a throwing create is retried later.
        /// </summary>
        public bool TryReceive(bool ready, int generation,
            int expectedGeneration, int objectId, Action create)
        {
            if (generation != expectedGeneration || objectId < 0)
                return false;
            string key = generation + ":" + objectId;
            if (received.Contains(key))
                return true;
            if (!ready)
                return false;
            create();
            received.Add(key);
            return true;
        }

        public void Reset()
        {
            received.Clear();
        }
    }
}
