/*
 * Harmony hooks on the client's mob-damage, object-hit and animation-update sends read the
 * hotbar's current item and ask GemToolEffectPolicy whether to add fire damage, spawn a short
 * spark burst, or pass a fireball attack request to GemToolFireballNetworkRuntime. A postfix on
 * UseInventory.SetWeapon and the ApplyRemoteHeldEffect entry point build a looping
 * light-and-particle glow on the local or a remote player's weapon. Glows are found again by fixed
 * child names, so each rebuild removes the previous glow before adding a new one. Spark bursts and
 * glows share one material builder.
 */
using HarmonyLib;
using UnityEngine;

namespace IxdeTia
{
    [HarmonyPatch]
    internal static class GemToolEffects
    {
        /// <summary>
        /// Fixed child names let a later call find and remove the glow it added earlier; the local
        /// and remote names differ so each kind is removed on its own.
        /// </summary>
        private const string HeldEffectName = "CodexGemToolHeldEffect";
        private const string RemoteHeldEffectName = "CodexGemToolRemoteHeldEffect";

        /// <summary>
        /// Runs before the client sends mob damage; damage and hitEffect are ref parameters of a
        /// prefix, so changes here replace the arguments the original method sends. Branches are
        /// tested in order and only the first match acts, so an item that passes the fire test
        /// never gets the green or pink mob sparks.
        /// </summary>
        [HarmonyPatch(typeof(ClientSend), "PlayerDamageMob")]
        [HarmonyPrefix]
        private static void OnPlayerDamageMob(ref int damage, ref int hitEffect, Vector3 pos)
        {
            InventoryItem item = GetCurrentItem();
            if (item == null)
            {
                return;
            }

            if (GemToolEffectPolicy.ShouldSpawnFireOnMobHit(item.name))
            {
                // The bonus is added to the damage already computed, e.g. 20 plus a bonus of 15 is
                // sent as 35, and the hit effect is overwritten with 2 whatever its incoming
                // value.
                damage += GemToolEffectPolicy.GetFireDamageBonus(item.name);
                hitEffect = 2;
                SpawnSparks(pos, GemToolEffectPolicy.GetHitParticleProfile(item.name), "RedGemSwordHit");
            }
            else if (GemToolEffectPolicy.ShouldSpawnGreenSparksOnObjectHit(item.name))
            {
                SpawnSparks(pos, GemToolEffectPolicy.GetHitParticleProfile(item.name), "GreenGemPickaxeMobSparks");
            }
            else if (GemToolEffectPolicy.ShouldSpawnPinkSparksOnSwing(item.name))
            {
                SpawnSparks(pos, GemToolEffectPolicy.GetHitParticleProfile(item.name), "PinkGemAxeMobSparks");
            }
        }

        /// <summary>
        /// Object hits only get sparks and no argument is changed; when both the green and pink
        /// tests pass, green wins.
        /// </summary>
        [HarmonyPatch(typeof(ClientSend), "PlayerHitObject")]
        [HarmonyPrefix]
        private static void OnPlayerHitObject(Vector3 pos)
        {
            InventoryItem item = GetCurrentItem();
            if (item != null && GemToolEffectPolicy.ShouldSpawnGreenSparksOnObjectHit(item.name))
            {
                SpawnSparks(pos, GemToolEffectPolicy.GetHitParticleProfile(item.name), "GreenGemPickaxeResourceSparks");
            }
            else if (item != null && GemToolEffectPolicy.ShouldSpawnPinkSparksOnSwing(item.name))
            {
                SpawnSparks(pos, GemToolEffectPolicy.GetHitParticleProfile(item.name), "PinkGemAxeResourceSparks");
            }
        }

        /// <summary>
        /// Acts only when the shared animation is Attack and b is true; every other animation
        /// update passes through untouched.
        /// </summary>
        [HarmonyPatch(typeof(ClientSend), "AnimationUpdate")]
        [HarmonyPrefix]
        private static void OnAnimationUpdate(OnlinePlayer.SharedAnimation animation, bool b)
        {
            InventoryItem item = GetCurrentItem();
            if (item == null || animation != OnlinePlayer.SharedAnimation.Attack || !b)
            {
                return;
            }

            if (GemToolEffectPolicy.ShouldSpawnPinkSparksOnSwing(item.name))
            {
                // Swing sparks go 1.1 units ahead of the camera; without a player or camera they
                // are placed at the world origin instead of being skipped.
                SpawnSparks(PlayerMovement.Instance != null && PlayerMovement.Instance.playerCam != null ? PlayerMovement.Instance.playerCam.position + PlayerMovement.Instance.playerCam.forward * 1.1f : Vector3.zero, GemToolEffectPolicy.GetHitParticleProfile(item.name), "PinkGemAxeSwingSparks");
            }

            // The fireball is not spawned here: an origin 1.2 units forward and 0.2 below the
            // camera and the normalised look direction go to the network runtime, which drops the
            // request if the direction is not unit length (a zero forward vector normalises to
            // zero) or no handler is set.
            if (GemToolEffectPolicy.ShouldRollFireballOnAttack(item.name) && PlayerMovement.Instance != null && PlayerMovement.Instance.playerCam != null)
            {
                Transform camera = PlayerMovement.Instance.playerCam;
                Vector3 direction = camera.forward.normalized;
                GemToolFireballNetworkRuntime.RequestAttack(camera.position + direction * 1.2f + Vector3.down * 0.2f, direction);
            }
        }

        /// <summary>
        /// As a postfix this runs after SetWeapon has finished; a null item only removes the
        /// existing local glow.
        /// </summary>
        [HarmonyPatch(typeof(UseInventory), "SetWeapon")]
        [HarmonyPostfix]
        private static void OnSetWeapon(UseInventory __instance, InventoryItem item)
        {
            if (__instance == null || __instance.renderTransform == null)
            {
                return;
            }

            AttachHeldEffect(__instance.renderTransform, item != null ? item.name : null, HeldEffectName);
        }

        /// <summary>
        /// Every descendant carrying the remote name is destroyed first, inactive ones included,
        /// because the previous glow may sit under a different transform than the new one.
        /// </summary>
        internal static void ApplyRemoteHeldEffect(GameObject playerRoot, InventoryItem item)
        {
            if (playerRoot == null)
            {
                return;
            }

            foreach (Transform child in playerRoot.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && child.name == RemoteHeldEffectName)
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            if (item == null || GemToolEffectPolicy.GetHeldEffectKind(item.name) == GemToolEffectKind.None)
            {
                return;
            }

            // Prefers the first transform whose MeshFilter shares the item's mesh; failing that,
            // the animator's right-hand bone, which is null on non-humanoid rigs, and finally the
            // player root.
            Transform attachment = null;
            if (item.mesh != null)
            {
                foreach (MeshFilter filter in playerRoot.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter != null && filter.sharedMesh == item.mesh)
                    {
                        attachment = filter.transform;
                        break;
                    }
                }
            }

            if (attachment == null)
            {
                Animator animator = playerRoot.GetComponentInChildren<Animator>();
                attachment = animator != null ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
            }

            AttachHeldEffect(attachment != null ? attachment : playerRoot.transform, item.name, RemoteHeldEffectName);
        }

        /// <summary>
        /// Null when no hotbar exists, which makes every hook above return early.
        /// </summary>
        private static InventoryItem GetCurrentItem()
        {
            return Hotbar.Instance != null ? Hotbar.Instance.currentItem : null;
        }

        /// <summary>
        /// Transform.Find checks only direct children by name, so only a glow attached directly
        /// under root is replaced here. Null or empty names and items without a held effect leave
        /// root with no glow.
        /// </summary>
        private static void AttachHeldEffect(Transform root, string itemName, string effectName)
        {
            if (root == null)
            {
                return;
            }

            Transform existing = root.Find(effectName);
            if (existing != null)
            {
                UnityEngine.Object.Destroy(existing.gameObject);
            }

            if (string.IsNullOrEmpty(itemName))
            {
                return;
            }

            GemToolEffectKind kind = GemToolEffectPolicy.GetHeldEffectKind(itemName);
            if (kind == GemToolEffectKind.None)
            {
                return;
            }

            // Each glow is one child object holding a point light and a looping particle emitter,
            // both coloured from the item's profile.
            GemToolHeldGlowProfile profile = GemToolEffectPolicy.GetHeldGlowProfile(itemName);
            GameObject effect = new GameObject(effectName);
            effect.transform.SetParent(root, false);
            effect.transform.localPosition = profile.Offset;

            Light light = effect.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = profile.Color;
            light.intensity = profile.LightIntensity;
            light.range = profile.LightRange;

            ParticleSystem particles = effect.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.duration = 1.2f;
            main.startLifetime = profile.Lifetime;
            main.startSpeed = profile.Speed;
            main.startSize = profile.ParticleSize;
            Color particleColor = profile.Color;
            // Particles take the profile colour at 0.28 alpha, a faint haze beside the light.
            particleColor.a = 0.28f;
            main.startColor = particleColor;
            main.maxParticles = 32;
            // Local simulation space makes emitted particles move with the weapon instead of
            // staying behind in the world.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = profile.EmissionRate;

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = profile.Radius;

            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            // A constant upward velocity of 0.03 makes the particles drift slowly upward.
            velocity.y = 0.03f;

            ParticleSystemRenderer renderer = effect.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.material = CreateParticleMaterial(profile.Color);
            }

            particles.Play();
        }

        /// <summary>
        /// Builds a one-shot world-space burst: a zero emission rate means only the Emit call below
        /// produces particles, and maxParticles equal to Count lets the whole burst fit. A Count of
        /// zero or less spawns nothing.
        /// </summary>
        private static void SpawnSparks(Vector3 pos, GemToolHitParticleProfile profile, string name)
        {
            if (profile.Count <= 0)
            {
                return;
            }

            GameObject sparks = new GameObject(name);
            sparks.transform.position = pos;
            ParticleSystem particles = sparks.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.duration = 0.25f;
            main.startLifetime = profile.Lifetime;
            main.startSpeed = profile.Speed;
            main.startSize = profile.Size;
            main.startColor = profile.Color;
            main.maxParticles = profile.Count;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = profile.Radius;

            ParticleSystemRenderer renderer = sparks.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.material = CreateParticleMaterial(profile.Color);
            }

            particles.Emit(profile.Count);
            // The object is destroyed after 1.25 seconds, so particles with a longer lifetime
            // vanish early.
            UnityEngine.Object.Destroy(sparks, 1.25f);
        }

        /// <summary>
        /// Spawns a fireball locally in front of the camera from the game's Fireball item prefab
        /// and material, with a GemToolFireballProjectile carrying 75 damage. Returns without
        /// spawning if the player, camera, item manager or fireball prefab is missing.
        /// </summary>
        private static void SpawnRedSwordFireball()
        {
            if (PlayerMovement.Instance == null || PlayerMovement.Instance.playerCam == null || ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return;
            }

            InventoryItem fireball = ItemManager.Instance.GetItemByName("Fireball");
            if (fireball == null || fireball.prefab == null)
            {
                return;
            }

            Transform camera = PlayerMovement.Instance.playerCam;
            Vector3 direction = camera.forward.normalized;
            Vector3 position = camera.position + direction * 1.2f + Vector3.down * 0.2f;
            GameObject shot = UnityEngine.Object.Instantiate(fireball.prefab, position, Quaternion.LookRotation(direction));
            shot.name = "Charizard Arch Nemesis Fireball";

            Renderer renderer = shot.GetComponent<Renderer>();
            if (renderer != null && fireball.material != null)
            {
                renderer.material = fireball.material;
            }

            // The prefab's EnemyProjectile is disabled and destroyed and its Fireball component
            // disabled, leaving the added GemToolFireballProjectile to react to hits.
            EnemyProjectile enemyProjectile = shot.GetComponent<EnemyProjectile>();
            if (enemyProjectile != null)
            {
                enemyProjectile.enabled = false;
                UnityEngine.Object.Destroy(enemyProjectile);
            }

            Fireball fireballComponent = shot.GetComponent<Fireball>();
            if (fireballComponent != null)
            {
                fireballComponent.fireball = fireball;
                fireballComponent.enabled = false;
            }

            GemToolFireballProjectile hit = shot.GetComponent<GemToolFireballProjectile>();
            if (hit == null)
            {
                hit = shot.AddComponent<GemToolFireballProjectile>();
            }

            hit.Damage = 75;
            hit.Item = fireball;

            Collider projectileCollider = shot.GetComponent<Collider>();
            // Ignoring the player's collider keeps the shot, which spawns just ahead of the
            // camera, from striking its shooter.
            Collider playerCollider = PlayerMovement.Instance.GetPlayerCollider();
            if (projectileCollider != null && playerCollider != null)
            {
                Physics.IgnoreCollision(projectileCollider, playerCollider, true);
            }

            Rigidbody body = shot.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Speed is half the bow's projectile speed with a floor of 42.5: the 45 fallback
                // gives 22.5, raised to 42.5, while a projectile speed of 100 gives 50. Gravity is
                // off so the shot flies straight.
                float speed = fireball.bowComponent != null ? fireball.bowComponent.projectileSpeed : 45f;
                speed *= 0.5f;
                speed = Mathf.Max(speed, 42.5f);
                body.velocity = direction * speed;
                body.angularVelocity = Vector3.zero;
                body.useGravity = false;
            }

            SpawnSparks(position, GemToolEffectPolicy.GetHitParticleProfile(GemToolDefinitions.RedSword.ItemName), "RedGemSwordFireballMuzzle");
        }

        /// <summary>
        /// Uses the first shader found in the listed order, else Diffuse. Each call creates a new
        /// Material, so every burst and glow gets its own instance.
        /// </summary>
        private static Material CreateParticleMaterial(Color color)
        {
            Shader shader = Shader.Find("Particles/Standard Unlit") ??
                Shader.Find("Legacy Shaders/Particles/Additive") ??
                Shader.Find("Mobile/Particles/Additive") ??
                Shader.Find("Unlit/Color") ??
                Shader.Find("Standard");
            Material material = shader != null ? new Material(shader) : new Material(Shader.Find("Diffuse"));
            material.name = "CodexGemParticleMaterial";
            material.color = color;
            // _Color is set directly, while _TintColor and _EmissionColor are set only when the
            // shader has them; emission scales all four channels by 0.8, e.g. (1, 0.5, 0, 1)
            // becomes (0.8, 0.4, 0, 0.8).
            material.SetColor("_Color", color);
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", color);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * 0.8f);
            }
            return material;
        }
    }
}
