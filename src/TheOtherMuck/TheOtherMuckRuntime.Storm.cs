/*
 * Storm, voyage and marker helpers for the runtime: they raise the sea while lightning strikes
 * around the island, strike lightning around the boat, clear the skies, and build or tear down
 * objective pings, materials, textures, layers and colliders. The run-once scheduling methods
 * check a static flag, set it, then create a scene-persistent GameObject whose controller
 * component does the timed work. Lightning is spawned locally first and mirrored to clients only
 * when this instance owns the server. The nested MonoBehaviours handle periodic network
 * presentation sync, repeated trader role attempts, and a quest drop beacon that pulses,
 * billboards, follows its target and frees its own material and texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TheOtherMuck
{
    public static partial class TheOtherMuckRuntime
    {
        /// <summary>
        /// Builds seven solid wooden cube planks scattered around the boat's travel transform, or
        /// around the boat itself if there is none. It does nothing when no Boat exists. All seven
        /// planks share one material instance.
        /// </summary>
        private static void SpawnCrashPlanks()
        {
            if (Boat.Instance == null)
            {
                return;
            }

            Material woodMaterial = CreateMaterial("Other Muck Crash Wood", new Color(0.16f, 0.09f, 0.045f), false);
            Transform crashParent = GetBoatTravelTransform();
            if (crashParent == null)
            {
                crashParent = Boat.Instance.transform;
            }
            for (int i = 0; i < 7; i++)
            {
                GameObject plank = GameObject.CreatePrimitive(PrimitiveType.Cube);
                plank.name = "The Other Muck Crash Plank";
                plank.transform.SetParent(crashParent);
                // Traced: i=0 gives (-3.3, 1.1, -1.5) and i=6 gives (3.3, 1.1, -1.5), so x steps
                // 1.1 across -3.3..3.3 while y alternates 1.1/1.35 and z cycles -1.5/-0.1/1.3.
                plank.transform.localPosition = new Vector3((i - 3) * 1.1f, 1.1f + (i % 2) * 0.25f, -1.5f + (i % 3) * 1.4f);
                plank.transform.localRotation = Quaternion.Euler(8f + i * 3f, i * 31f, 18f - i * 4f);
                // Plank length cycles 2.8, 3.4, 4.0 with i % 3; width and thickness stay fixed.
                plank.transform.localScale = new Vector3(0.28f, 0.16f, 2.8f + (i % 3) * 0.6f);
                Collider collider = plank.GetComponent<Collider>();
                if (collider != null)
                {
                    // The cube primitive's collider is kept enabled and non-trigger so the planks
                    // block movement rather than only raising trigger events.
                    collider.enabled = true;
                    collider.isTrigger = false;
                }
                Renderer renderer = plank.GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.material = woodMaterial;
                }
            }
        }
        /// <summary>
        /// The flag makes repeat calls no-ops until it is cleared. DontDestroyOnLoad keeps the
        /// controller alive across scene loads, and the current runGeneration is handed to it in
        /// Begin. The seconds figure in the log is a literal in this method, not read from the
        /// controller.
        /// </summary>
        private static void ScheduleOtherBobEnding()
        {
            if (otherBobEndingScheduled)
            {
                return;
            }

            otherBobEndingScheduled = true;
            GameObject controllerObject = new GameObject("The Other Bob Ending Controller");
            UnityEngine.Object.DontDestroyOnLoad(controllerObject);
            OtherBobEndingController controller = controllerObject.AddComponent<OtherBobEndingController>();
            controller.Begin(runGeneration);
            logInfo("Scheduled Bob's Mommy ending banner after " + 15f.ToString("0") + " seconds.");
        }
        /// <summary>
        /// Same run-once pattern as the ending, with its own flag, so each of the two can be
        /// scheduled once independently. The banner text, 25-second delay, OtherBobSummoned state,
        /// flag and runGeneration all go to the delayed-banner controller.
        /// </summary>
        private static void ScheduleOtherBobLandingHint()
        {
            if (otherBobLandingHintScheduled)
            {
                return;
            }

            otherBobLandingHintScheduled = true;
            GameObject controllerObject = new GameObject("The Other Bob Landing Hint Controller");
            UnityEngine.Object.DontDestroyOnLoad(controllerObject);
            OtherMuckDelayedBannerController controller = controllerObject.AddComponent<OtherMuckDelayedBannerController>();
            controller.Begin("Bob's Mommy doesn't seem to be landing...", 25f,
                TheOtherMuckState.OtherBobSummoned, true, runGeneration);
            logInfo("Scheduled Bob's Mommy no-landing hint after " + 25f.ToString("0") + " seconds.");
        }
        /// <summary>
        /// Run-once through otherMuckStormScheduled. Begin takes no arguments, so the 60 seconds in
        /// the log is only message text.
        /// </summary>
        private static void ScheduleOtherMuckStormSequence()
        {
            if (otherMuckStormScheduled)
            {
                return;
            }

            otherMuckStormScheduled = true;
            GameObject controllerObject = new GameObject("The Other Muck Storm Controller");
            UnityEngine.Object.DontDestroyOnLoad(controllerObject);
            controllerObject.AddComponent<OtherMuckStormController>().Begin();
            logInfo("Scheduled The Other Muck storm sequence after " + 60f.ToString("0") + " seconds.");
        }
        /// <summary>
        /// Coroutine that lerps the world water height from its current y up to start + max(35,
        /// TerrainSize * 0.08) over duration seconds. For example, TerrainSize 1000 raises it by 80
        /// and TerrainSize 300 gives 24, clamped up to 35. It ends at once if World or its water is
        /// missing.
        /// </summary>
        public static IEnumerator RaiseOtherMuckStormSeas(float duration)
        {
            if (World.Instance == null || World.Instance.water == null)
            {
                yield break;
            }

            float start = World.Instance.water.position.y;
            float target = start + Mathf.Max(35f, TheOtherMuckPlacementPolicy.TerrainSize * 0.08f);
            float elapsed = 0f;
            float nextLightningStrike = 0f;
            DisplayMessage("The sea begins to swallow The Other Muck.");

            // Time.deltaTime is scaled time, so the rise stalls while timeScale is 0. The Max(0.1)
            // guard prevents dividing by zero, and on the frame where elapsed passes duration,
            // Clamp01 turns progress into exactly 1.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / Mathf.Max(0.1f, duration));
                SetWorldWaterHeight(Mathf.Lerp(start, target, progress));
                // The policy compares elapsed with nextLightningStrike. That value starts at 0
                // and, after each strike, moves 0.25 to 0.75 s past the current elapsed time.
                if (TheOtherMuckTuningPolicy.ShouldTriggerStormLightning(elapsed, nextLightningStrike))
                {
                    SpawnStormLightningStrike();
                    nextLightningStrike = elapsed + UnityEngine.Random.Range(0.25f, 0.75f);
                }
                yield return null;
            }
            // Also covers duration <= 0, where the loop body never runs and the water jumps
            // straight to target.
            SetWorldWaterHeight(target);
            logInfo("Raised storm seas over The Other Muck to " + target.ToString("0.00") + ".");
        }

        /// <summary>
        /// Lifts the local player 1.75 units when they stand on The Other Muck and the policy
        /// decides they are too low for the current water level and storm progress. Missing
        /// PlayerMovement or PlayerStatus instances skip the check.
        /// </summary>
        private static void NudgeLocalPlayerOutOfStormGround(float waterY, float stormProgress)
        {
            if (PlayerMovement.Instance == null ||
                PlayerStatus.Instance == null ||
                !IsPlayerOnOtherMuck(PlayerMovement.Instance.GetComponent<PlayerManager>()))
            {
                return;
            }

            Transform playerTransform = PlayerMovement.Instance.transform;
            if (!TheOtherMuckTuningPolicy.ShouldNudgePlayerOutOfStormGround(playerTransform.position.y, waterY, stormProgress))
            {
                return;
            }

            playerTransform.position += Vector3.up * 1.75f;

            Rigidbody body = PlayerMovement.Instance.GetRb();
            // Only a falling speed is zeroed, so gravity does not immediately undo the lift.
            // Horizontal speed and upward speed are left as they were.
            if (body != null && body.velocity.y < 0f)
            {
                body.velocity = new Vector3(body.velocity.x, 0f, body.velocity.z);
            }
        }

        /// <summary>
        /// Sets the cleared flag, then overwrites DayCycle's fog colours, light colours and skybox
        /// exposure on the first DayCycle found, if any. Sun intensity is raised to at least 0.55
        /// but never lowered. RenderSettings fog and ambient are overwritten even when no DayCycle
        /// exists.
        /// </summary>
        private static void ClearOtherMuckSkies()
        {
            otherMuckSkiesCleared = true;
            DayCycle cycle = UnityEngine.Object.FindObjectOfType<DayCycle>();
            if (cycle != null)
            {
                cycle.dayFog = new Color(0.68f, 0.86f, 1f, 1f);
                cycle.nightFog = new Color(0.12f, 0.16f, 0.22f, 1f);
                cycle.waterFog = new Color(0.25f, 0.55f, 0.78f, 1f);
                if (cycle.sunLight != null)
                {
                    cycle.sunLight.color = new Color(1f, 0.92f, 0.78f, 1f);
                    cycle.sunLight.intensity = Mathf.Max(cycle.sunLight.intensity, 0.55f);
                }
                if (cycle.moonLight != null)
                {
                    cycle.moonLight.color = new Color(0.78f, 0.84f, 1f, 1f);
                }
                if (cycle.skybox != null)
                {
                    cycle.skybox.SetFloat("_Exposure", 1f);
                }
            }

            RenderSettings.fogColor = new Color(0.68f, 0.86f, 1f, 1f);
            RenderSettings.fogDensity = 0.0035f;
            RenderSettings.ambientSkyColor = new Color(0.75f, 0.75f, 0.75f, 1f);
            logInfo("Cleared The Other Muck sky and fog after Bob's Mommy.");
        }

        /// <summary>
        /// Marks the skies cleared immediately, before the transition has run. There is no guard,
        /// so each call creates another persistent transition object.
        /// </summary>
        private static void StartClearOtherMuckSkiesTransition(float durationSeconds)
        {
            otherMuckSkiesCleared = true;
            GameObject transitionObject = new GameObject("The Other Muck Clear Skies Transition");
            UnityEngine.Object.DontDestroyOnLoad(transitionObject);
            transitionObject.AddComponent<OtherMuckClearSkiesTransition>().Begin(durationSeconds);
        }

        /// <summary>
        /// Picks a random point on a ring 14%–48% of TerrainSize from islandCenter, snaps it to
        /// validated ground, and plays on-hit effect 0 there. For TerrainSize 500 the radius is
        /// 70–240. It needs a non-empty onHitEffects array.
        /// </summary>
        private static void SpawnStormLightningStrike()
        {
            if (PowerupCalculations.Instance == null ||
                PowerupCalculations.Instance.onHitEffects == null ||
                PowerupCalculations.Instance.onHitEffects.Length == 0)
            {
                return;
            }

            float radius = TheOtherMuckPlacementPolicy.TerrainSize * UnityEngine.Random.Range(0.14f, 0.48f);
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector3 samplePosition = islandCenter + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            Vector3 strikePosition = GetValidatedGroundPosition(islandCenter, samplePosition, 0.8f);
            PowerupCalculations.Instance.SpawnOnHitEffect(0, false, strikePosition, 0);
            // Only the server owner sends the effect on to clients, so each client gets it once
            // from the server and the local call covers the host's own view.
            if (LocalClient.serverOwner)
            {
                ServerSend.SpawnEffect(0, strikePosition, -1);
            }
        }

        /// <summary>
        /// Lightning around the moving boat, chosen in boat-local space and turned into world space
        /// through the travel transform or boat transform. Nothing happens without effects or
        /// without a reference transform.
        /// </summary>
        public static void SpawnVoyageLightningStrike()
        {
            if (PowerupCalculations.Instance == null ||
                PowerupCalculations.Instance.onHitEffects == null ||
                PowerupCalculations.Instance.onHitEffects.Length == 0)
            {
                return;
            }

            Transform reference = GetBoatTravelTransform();
            if (reference == null && Boat.Instance != null)
            {
                reference = Boat.Instance.transform;
            }
            if (reference == null)
            {
                return;
            }

            // One roll chooses the band: below 0.35 (35%) strikes on deck within ±5.6 x and ±8.5
            // z, from 0.35 to 0.82 (47%) on a 15–28 ring, and from 0.82 upward (18%) on a 30–46
            // ring.
            float roll = UnityEngine.Random.value;
            Vector3 localPoint;
            if (roll < 0.35f)
            {
                localPoint = new Vector3(
                    UnityEngine.Random.Range(-5.6f, 5.6f),
                    UnityEngine.Random.Range(0.4f, 2.1f),
                    UnityEngine.Random.Range(-8.5f, 8.5f));
            }
            else
            {
                float radius = roll < 0.82f
                    ? UnityEngine.Random.Range(15f, 28f)
                    : UnityEngine.Random.Range(30f, 46f);
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                localPoint = new Vector3(
                    Mathf.Cos(angle) * radius,
                    UnityEngine.Random.Range(0.6f, 6f),
                    Mathf.Sin(angle) * radius);
            }

            // TransformPoint applies the reference's position, rotation and scale, so the deck
            // band tracks the boat as it turns.
            Vector3 strikePosition = reference.TransformPoint(localPoint);
            PowerupCalculations.Instance.SpawnOnHitEffect(0, false, strikePosition, 0);
            if (LocalClient.serverOwner)
            {
                ServerSend.SpawnEffect(0, strikePosition, -1);
            }
        }
        /// <summary>
        /// Shows the message locally when a StatusMessage exists, and passes it to
        /// NetworkStatusBroadcast either way when a handler is attached.
        /// </summary>
        private static void DisplayMessage(string message)
        {
            if (StatusMessage.Instance != null)
            {
                StatusMessage.Instance.DisplayMessage(message);
            }
            NetworkStatusBroadcast?.Invoke(message);
        }

        private static void PlayWheelReadyCue()
        {
            if (UiSfx.Instance != null)
            {
                UiSfx.Instance.PlayTaskComplete();
            }
        }

        /// <summary>
        /// Stops any pending Invoke of Boat's CheckFound and moves a Hidden or Found boat to
        /// LeftIsland; other statuses are left alone. It then destroys the boat and wheel pings,
        /// the map marker and the voyage ping, and clears their references.
        /// </summary>
        private static void ClearBoatObjectiveMarkers()
        {
            if (Boat.Instance == null)
            {
                return;
            }

            Boat.Instance.CancelInvoke("CheckFound");
            if (Boat.Instance.status == Boat.BoatStatus.Hidden || Boat.Instance.status == Boat.BoatStatus.Found)
            {
                Boat.Instance.status = Boat.BoatStatus.LeftIsland;
            }
            if (Boat.Instance.boatPing != null)
            {
                Object.Destroy(Boat.Instance.boatPing.gameObject);
                Boat.Instance.boatPing = null;
            }
            if (Boat.Instance.wheelPing != null)
            {
                Object.Destroy(Boat.Instance.wheelPing.gameObject);
                Boat.Instance.wheelPing = null;
            }
            if (Boat.Instance.boatMapMarker != null)
            {
                // The marker reference is cleared even when no Map exists to remove it from.
                if (Map.Instance != null)
                {
                    Map.Instance.RemoveMarker(Boat.Instance.boatMapMarker);
                }
                Boat.Instance.boatMapMarker = null;
            }
            if (voyageObjectivePingObject != null)
            {
                Object.Destroy(voyageObjectivePingObject);
                voyageObjectivePingObject = null;
            }
        }

        /// <summary>
        /// Creates the "Summon Mommy" ping 3.25 units above the summon interactable while the
        /// policy allows it, and destroys any existing one when it does not. It returns early if a
        /// marker already exists, so repeated calls keep just one.
        /// </summary>
        private static void CreateOtherBobSummonObjectivePing()
        {
            if (!OtherMuckPresentationPolicy.ShouldShowOtherBobSummonMarker(State, ancientPillarsCompleted))
            {
                DestroyOtherBobSummonMarker();
                return;
            }
            if (otherBobSummonMarkerObject != null || otherBobSummonInteractObject == null || Boat.Instance == null || Boat.Instance.objectivePing == null)
            {
                return;
            }

            Vector3 markerPosition = otherBobSummonInteractObject.transform.position + Vector3.up * 3.25f;
            // The boat's objectivePing prefab is cloned so the summon marker looks like the
            // standard objective ping.
            GameObject markerInstance = UnityEngine.Object.Instantiate(Boat.Instance.objectivePing, markerPosition, Quaternion.identity);
            ObjectivePing pingComponent = markerInstance.GetComponent<ObjectivePing>();
            if (pingComponent == null)
            {
                return;
            }

            pingComponent.SetText("Summon Mommy");
            // The marker is tracked only when the clone has an ObjectivePing component.
            otherBobSummonMarkerObject = pingComponent.gameObject;
        }

        /// <summary>
        /// Clearing the field lets CreateOtherBobSummonObjectivePing build a new marker later.
        /// </summary>
        private static void DestroyOtherBobSummonMarker()
        {
            if (otherBobSummonMarkerObject != null)
            {
                Object.Destroy(otherBobSummonMarkerObject);
                otherBobSummonMarkerObject = null;
            }
        }

        /// <summary>
        /// Destroys the tracked portal marker controller and clears the field, so the same call is
        /// harmless when repeated.
        /// </summary>
        private static void DestroyPortalObjectivePing()
        {
            if (portalMarkerControllerObject != null)
            {
                Object.Destroy(portalMarkerControllerObject);
                portalMarkerControllerObject = null;
            }
        }

        private static void DestroyDrainPillarObjectivePing()
        {
            if (drainPillarMarkerControllerObject != null)
            {
                Object.Destroy(drainPillarMarkerControllerObject);
                drainPillarMarkerControllerObject = null;
            }
        }

        /// <summary>
        /// Uses Standard when that shader is found, otherwise Diffuse. For colours with alpha below
        /// 0.99 on a shader with _Mode, it switches to Standard's Transparent mode (3) with alpha
        /// blending, no depth writes and the transparent queue.
        /// </summary>
        private static Material CreateMaterial(string name, Color color, bool emission)
        {
            bool useUnityStandard = Shader.Find("Standard") != null;
            Material material = useUnityStandard
                ? new Material(Shader.Find("Standard"))
                : new Material(Shader.Find("Diffuse"));
            material.name = name;
            material.color = color;
            if (color.a < 0.99f && material.HasProperty("_Mode"))
            {
                material.SetFloat("_Mode", 3f);
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.DisableKeyword("_ALPHATEST_ON");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            if (emission && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // Emission is the base colour scaled by 1.4 and applies only where the shader
                // exposes _EmissionColor.
                material.SetColor("_EmissionColor", color * 1.4f);
            }
            return material;
        }

        /// <summary>
        /// Builds a 1x64 alpha ramp that is opaque in the middle and fades with smoothstep over the
        /// outer 20% at each end. Example: y=6 gives v≈0.095, t≈0.476 and alpha≈0.46, while y=0 and
        /// y=63 give 0.
        /// </summary>
        private static Texture2D CreateQuestDropRayTexture()
        {
            const int height = 64;
            Texture2D texture = new Texture2D(1, height, TextureFormat.RGBA32, false);
            texture.name = "Quest Drop Ray Alpha";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < height; y++)
            {
                float v = y / (float)(height - 1);
                float edgeDistance = Mathf.Min(v, 1f - v);
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(edgeDistance / 0.2f));
                texture.SetPixel(0, y, new Color(1f, 1f, 1f, alpha));
            }
            // Uploads without mipmaps and releases the CPU copy, so SetPixel cannot be used on
            // this texture afterwards.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Tries three transparent-capable shaders in order. Beam alpha starts at 0.22, the same
        /// base QuestDropBeaconPulse scales each frame.
        /// </summary>
        private static Material CreateQuestDropRayMaterial(Color beamColor, Texture2D texture)
        {
            Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Legacy Shaders/Transparent/Diffuse");
            return new Material(shader)
            {
                name = "Quest Drop Ray",
                mainTexture = texture,
                color = new Color(beamColor.r, beamColor.g, beamColor.b, 0.22f),
                renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent
            };
        }

        /// <summary>
        /// NameToLayer returns -1 for an undefined layer name, in which case the object keeps its
        /// current layer.
        /// </summary>
        private static void SetLayerIfExists(GameObject obj, string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            if (layer >= 0)
            {
                obj.layer = layer;
            }
        }

        /// <summary>
        /// Includes inactive descendants and the root itself. An unknown layer name or a null
        /// object leaves everything unchanged.
        /// </summary>
        private static void SetLayerRecursively(GameObject obj, string layerName)
        {
            if (obj == null)
            {
                return;
            }

            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0)
            {
                return;
            }

            Transform[] transforms = obj.GetComponentsInChildren<Transform>(true);
            foreach (Transform child in transforms)
            {
                child.gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Adds a solid child capsule that copies the interaction capsule's shape. The child's
        /// identity local transform keeps the copied center, height and radius in the parent's
        /// space. With no interaction capsule, Unity's default capsule size is used.
        /// </summary>
        private static void CreatePhysicalColliderChild(Transform parent, string name, CapsuleCollider interactionCapsule)
        {
            GameObject colliderObject = new GameObject(name);
            colliderObject.transform.SetParent(parent, false);
            colliderObject.transform.localPosition = Vector3.zero;
            colliderObject.transform.localRotation = Quaternion.identity;
            colliderObject.transform.localScale = Vector3.one;
            SetLayerIfExists(colliderObject, "Object");

            CapsuleCollider collider = colliderObject.AddComponent<CapsuleCollider>();
            if (interactionCapsule != null)
            {
                collider.direction = interactionCapsule.direction;
                collider.center = interactionCapsule.center;
                collider.height = interactionCapsule.height;
                collider.radius = interactionCapsule.radius;
            }
            collider.enabled = true;
            collider.isTrigger = false;
        }

        /// <summary>
        /// Hidden solid body for a drain pillar. For a cylinder, height 2 × 2.2 = 4.4 centered at
        /// 2.2 puts its base at local y 0. For a loaded toilet, a cube 2.4 tall centered at 1.2
        /// also rests on y 0.
        /// </summary>
        private static void CreateDrainPillarPhysicalColliderChild(Transform parent, bool loadedToilet)
        {
            PrimitiveType primitiveType = loadedToilet ? PrimitiveType.Cube : PrimitiveType.Cylinder;
            GameObject colliderObject = GameObject.CreatePrimitive(primitiveType);
            colliderObject.name = "Golden Balance Drain Pillar Body";
            colliderObject.transform.SetParent(parent, false);
            colliderObject.transform.localPosition = loadedToilet ? new Vector3(0f, 1.2f, 0f) : Vector3.up * 2.2f;
            colliderObject.transform.localRotation = Quaternion.identity;
            colliderObject.transform.localScale = loadedToilet
                ? new Vector3(2.4f, 2.4f, 3.1f)
                : new Vector3(2.6f, 2.2f, 2.6f);
            SetLayerIfExists(colliderObject, "Object");

            Renderer renderer = colliderObject.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Only the renderer is hidden; the primitive's own collider stays as the physical
                // body.
                renderer.enabled = false;
            }

            Collider collider = colliderObject.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = true;
                collider.isTrigger = false;
            }
        }

        /// <summary>
        /// Prefers the "Ground" layer, falls back to "Terrain", and leaves the layer unchanged if
        /// neither exists.
        /// </summary>
        private static void SetGroundLayer(GameObject obj)
        {
            int layer = LayerMask.NameToLayer("Ground");
            if (layer < 0)
            {
                layer = LayerMask.NameToLayer("Terrain");
            }
            if (layer >= 0)
            {
                obj.layer = layer;
            }
        }

        /// <summary>
        /// Formats each component with two decimals for log messages.
        /// </summary>
        private static string FormatVector(Vector3 vector)
        {
            return "(" + vector.x.ToString("0.00") + ", " + vector.y.ToString("0.00") + ", " + vector.z.ToString("0.00") + ")";
        }


        /// <summary>
        /// Starts as an empty delegate so calls work without a null check before a real logger is
        /// assigned.
        /// </summary>
        private static Action<string> logInfo = delegate { };

        private static Action<string> logWarning = delegate { };

        private static readonly List<GameObject> generatedTowerClearanceTrees = new List<GameObject>();
        private static int smeagullMobId = -1;
        private static int otherMuckTraderMobId = -1;
        /// <summary>
        /// Hash sets hold each id once, however often it is added.
        /// </summary>
        private static readonly HashSet<int> finalArmyMobIds = new HashSet<int>();
        private static readonly HashSet<int> finalArmyDarkMobIds = new HashSet<int>();
        private static readonly HashSet<int> finalPortalEnteredPlayerIds = new HashSet<int>();
        private static int originalIslandMobCap = 12;
        internal static readonly OtherMuckArrivalPresentationPolicy ArrivalPresentation =
            new OtherMuckArrivalPresentationPolicy();
        private static readonly OtherMuckSplitterLedger Splitters = new OtherMuckSplitterLedger();

        /// <summary>
        /// Every 0.25 s of unscaled time, so it keeps running even at timeScale 0, it re-runs
        /// ReconcileNetworkPresentation. It also sets the restored water level once when the policy
        /// allows it and no animated restore is in progress.
        /// </summary>
        private sealed class OtherMuckNetworkPresentationController : MonoBehaviour
        {
            private const float RetryIntervalSeconds = 0.25f;
            private float nextRetryAt;
            private Coroutine balanceRestoreRoutine;
            private bool restoredWaterApplied;

            private void Update()
            {
                if (Time.unscaledTime >= nextRetryAt)
                {
                    // nextRetryAt starts at 0, so the first Update reconciles immediately.
                    nextRetryAt = Time.unscaledTime + RetryIntervalSeconds;
                    ReconcileNetworkPresentation();
                }
                if (balanceRestoreRoutine == null && !restoredWaterApplied &&
                    OtherMuckPresentationPolicy.ShouldApplyRestoredWater(State) &&
                    World.Instance != null && World.Instance.water != null)
                {
                    SetWorldWaterHeight(GetRestoredWaterHeight());
                    restoredWaterApplied = true;
                }
            }

            /// <summary>
            /// Has no effect once restored water has been applied or while an animation is running.
            /// Without animation, if the water does not exist yet, the flag stays clear so a later
            /// call or Update can still apply it.
            /// </summary>
            public void BeginBalanceRestore(bool animate)
            {
                if (restoredWaterApplied || balanceRestoreRoutine != null)
                {
                    return;
                }
                if (!animate)
                {
                    if (World.Instance != null && World.Instance.water != null)
                    {
                        SetWorldWaterHeight(GetRestoredWaterHeight());
                        restoredWaterApplied = true;
                    }
                    return;
                }
                balanceRestoreRoutine = StartCoroutine(RestoreBalanceRoutine());
            }

            /// <summary>
            /// Waits for the nested 12-second client water restore to finish, then sets the applied
            /// flag and clears the handle so Update's latch holds.
            /// </summary>
            private IEnumerator RestoreBalanceRoutine()
            {
                yield return RestoreClientWaterHeight(12f);
                restoredWaterApplied = true;
                balanceRestoreRoutine = null;
            }
        }

        /// <summary>
        /// Configure stores the ids and starts the retry routine. After a 1 s wait it attempts the
        /// role every 0.25 s, at 1.0, 1.25 … 5.75 s (20 attempts), and destroys its own GameObject
        /// on success or after the final wait at 6 s.
        /// </summary>
        private sealed class OtherMuckTraderRoleFixer : MonoBehaviour
        {
            private int mobId;
            private int zoneId;

            public void Configure(int mobId, int zoneId)
            {
                this.mobId = mobId;
                this.zoneId = zoneId;
                StartCoroutine(FixRoleRoutine());
            }

            private IEnumerator FixRoleRoutine()
            {
                yield return new WaitForSeconds(1f);
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    if (TryForceTraderRole())
                    {
                        Destroy(gameObject);
                        yield break;
                    }
                    yield return new WaitForSeconds(0.25f);
                }
                logWarning("Could not force Other Muck Trader to Wildcard for mobId=" + mobId + ".");
                Destroy(gameObject);
            }

            private bool TryForceTraderRole()
            {
                return TheOtherMuckRuntime.TryConfigureOtherMuckTrader(mobId, zoneId);
            }

            /// <summary>
            /// Hides the helmet, pants and shoes, removes the hat mesh, and resets the hat and body
            /// renderer transforms to identity scale. Each part is skipped when it is null.
            /// </summary>
            public static void ResetWoodmanVisualProps(hahahayes visual)
            {
                if (visual.helmet != null)
                {
                    visual.helmet.SetActive(false);
                }
                if (visual.pants != null)
                {
                    visual.pants.SetActive(false);
                }
                if (visual.shoes != null)
                {
                    visual.shoes.SetActive(false);
                }
                if (visual.hatFilter != null)
                {
                    visual.hatFilter.mesh = null;
                }
                if (visual.hatRender != null)
                {
                    visual.hatRender.transform.localPosition = Vector3.zero;
                    visual.hatRender.transform.localRotation = Quaternion.identity;
                    visual.hatRender.transform.localScale = Vector3.one;
                }
                if (visual.rend != null)
                {
                    visual.rend.transform.localScale = Vector3.one;
                }
            }
        }

        /// <summary>
        /// Sine pulse of 0.72 ± 0.18 (0.54–0.90) with a period of about 1.85 s. That gives light
        /// intensity 1.51–2.52, beam alpha 0.12–0.20 and glow emission 0.95–1.58 times the colour.
        /// </summary>
        private sealed class QuestDropBeaconPulse : MonoBehaviour
        {
            private Light pointLight;
            private Renderer beamRenderer;
            private Renderer glowRenderer;
            private Color color;

            public void Initialize(Light pointLight, Renderer beamRenderer, Renderer glowRenderer, Color color)
            {
                this.pointLight = pointLight;
                this.beamRenderer = beamRenderer;
                this.glowRenderer = glowRenderer;
                this.color = color;
            }

            private void Update()
            {
                float pulse = 0.72f + Mathf.Sin(Time.time * 3.4f) * 0.18f;
                if (pointLight != null)
                {
                    pointLight.intensity = 2.8f * pulse;
                }
                UpdateBeamRenderer(beamRenderer, pulse);
                UpdateRenderer(glowRenderer, 1.75f * pulse);
            }

            /// <summary>
            /// Reading renderer.material gives that renderer its own material instance, so only
            /// this beacon is tinted.
            /// </summary>
            private void UpdateBeamRenderer(Renderer renderer, float pulse)
            {
                if (renderer == null || renderer.material == null)
                {
                    return;
                }
                renderer.material.color = new Color(color.r, color.g, color.b, 0.22f * pulse);
            }

            private void UpdateRenderer(Renderer renderer, float emissionScale)
            {
                if (renderer == null || renderer.material == null || !renderer.material.HasProperty("_EmissionColor"))
                {
                    return;
                }
                renderer.material.SetColor("_EmissionColor", color * emissionScale);
            }
        }

        /// <summary>
        /// Turns the beam about the vertical axis only, toward the main camera. When the camera is
        /// within about 0.03 units horizontally, no rotation is set, since LookRotation needs a
        /// non-zero direction. Initialize must run before the first LateUpdate because it is the
        /// only place cachedTransform is set.
        /// </summary>
        private sealed class QuestDropRayBillboard : MonoBehaviour
        {
            private Transform cachedTransform;

            public void Initialize()
            {
                cachedTransform = transform;
            }

            private void LateUpdate()
            {
                Camera camera = Camera.main;
                if (camera == null)
                {
                    return;
                }

                Vector3 toCamera = camera.transform.position - cachedTransform.position;
                toCamera.y = 0f;
                if (toCamera.sqrMagnitude > 0.001f)
                {
                    cachedTransform.rotation = Quaternion.LookRotation(toCamera.normalized, Vector3.up);
                }
            }
        }

        /// <summary>
        /// Runtime-created materials and textures are not freed with their GameObject, so they are
        /// destroyed explicitly when this component goes.
        /// </summary>
        private sealed class QuestDropBeaconOwnedAssets : MonoBehaviour
        {
            private Material material;
            private Texture2D texture;

            public void Initialize(Material ownedMaterial, Texture2D ownedTexture)
            {
                material = ownedMaterial;
                texture = ownedTexture;
            }

            private void OnDestroy()
            {
                if (material != null)
                {
                    Destroy(material);
                }
                if (texture != null)
                {
                    Destroy(texture);
                }
            }
        }

        /// <summary>
        /// Searches for the target id for up to 12 s, then keeps the beacon on the target's
        /// position. Once found, losing the target destroys the beacon instead of restarting the
        /// search.
        /// </summary>
        private sealed class QuestDropBeaconFollow : MonoBehaviour
        {
            private int targetId;
            private Transform target;
            private bool hasAcquiredTarget;
            private float searchStartedAt;

            public void Initialize(int targetId)
            {
                this.targetId = targetId;
                searchStartedAt = Time.time;
            }

            private void Update()
            {
                if (target == null)
                {
                    // After acquisition, target is forced to null here so the destroy branch runs.
                    target = hasAcquiredTarget ? null : ResolveTargetTransform(targetId);
                    if (target != null)
                    {
                        hasAcquiredTarget = true;
                    }
                    else if (hasAcquiredTarget || Time.time - searchStartedAt > 12f)
                    {
                        Destroy(gameObject);
                        return;
                    }
                }
                if (target == null)
                {
                    return;
                }
                transform.position = target.position;
            }

            /// <summary>
            /// Looks up the id first in the item list, then in the resource list, then by scanning
            /// every loaded MonoBehaviour for a SharedObject with that id. The scan runs every
            /// frame until a match is found or the 12 s search runs out.
            /// </summary>
            private static Transform ResolveTargetTransform(int id)
            {
                if (ItemManager.Instance != null && ItemManager.Instance.list != null)
                {
                    if (ItemManager.Instance.list.TryGetValue(id, out GameObject item) && item != null)
                    {
                        return item.transform;
                    }
                }
                if (ResourceManager.Instance != null && ResourceManager.Instance.list != null)
                {
                    if (ResourceManager.Instance.list.TryGetValue(id, out GameObject resource) && resource != null)
                    {
                        return resource.transform;
                    }
                }
                foreach (SharedObject shared in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().OfType<SharedObject>().ToArray())
                {
                    if (shared != null && shared.GetId() == id && shared is Component component && component != null)
                    {
                        return component.transform;
                    }
                }
                return null;
            }
        }
    }
}
