/*
 * Runs the boss's boulder attack. A host-side controller periodically picks impact points around
 * players and hands each one to the runtime. A per-strike visual shows a ground warning, drops a
 * rock and, once the telegraph ends, damages the local player if they are within range. A static
 * policy holds the difficulty tables, barrier size, impact radius and a damage formula. The
 * controller's loop runs only while this client owns the server and the state stays
 * SmeagullSummoned, and it skips volleys while the support shield is up or the boss is dead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TheOtherMuck
{
    public static class OtherMuckSmeagullBoulderPolicy
    {
        public static readonly Vector3 BarrierScale = new Vector3(16.25f, 13f, 16.25f);
        public const float TelegraphSeconds = 1.25f;
        public const float ImpactRadius = 2.8f;
        public const string VisualItemName = "Rock";

        /// <summary>
        /// Easy, Gamer and every other difficulty, Normal included, give 4, 8 and 6 boulders per
        /// volley.
        /// </summary>
        public static int GetVolleyCount(GameSettings.Difficulty difficulty)
        {
            switch (difficulty)
            {
                case GameSettings.Difficulty.Easy: return 4;
                case GameSettings.Difficulty.Gamer: return 8;
                default: return 6;
            }
        }

        /// <summary>
        /// The cooldowns are 10, 6 and 8 seconds, so on Gamer a volley of 8 comes every 6 seconds.
        /// </summary>
        public static float GetCooldownSeconds(GameSettings.Difficulty difficulty)
        {
            switch (difficulty)
            {
                case GameSettings.Difficulty.Easy: return 10f;
                case GameSettings.Difficulty.Gamer: return 6f;
                default: return 8f;
            }
        }

        public static int GetImpactDamage(
            float commonEnemyDamage, float medianSustain, GameSettings.Difficulty difficulty)
        {
            float lethalPercent;
            switch (difficulty)
            {
                case GameSettings.Difficulty.Easy: lethalPercent = 1.4f; break;
                case GameSettings.Difficulty.Gamer: lethalPercent = 1.8f; break;
                default: lethalPercent = 1.6f; break;
            }
            // The damage is capped at 45% of the median sustain, which is floored at 1. On Normal,
            // common damage 50 gives 50*1.6=80, but a median sustain of 100 caps it at 45. Common
            // damage 10 gives 16. The result is never below 1.
            float capped = Mathf.Max(1f, medianSustain) * 0.45f;
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Min(
                Mathf.Max(1f, commonEnemyDamage) * lethalPercent, capped)));
        }

        /// <summary>
        /// All three must hold: an active encounter, no support shield, and a living boss.
        /// </summary>
        public static bool CanAttack(
            bool encounterActive, bool shielded, bool bossAlive)
        {
            return encounterActive && !shielded && bossAlive;
        }
    }

    internal sealed class OtherMuckSmeagullBoulderController : MonoBehaviour
    {
        private int smeagullId = -1;

        /// <summary>
        /// Starts two independent coroutines. They stop if this component is destroyed or its
        /// GameObject is deactivated.
        /// </summary>
        public void Begin(int bossMobId)
        {
            smeagullId = bossMobId;
            StartCoroutine(InitializeHealth());
            StartCoroutine(AttackLoop());
        }

        private IEnumerator InitializeHealth()
        {
            // Waits 0.35 s after Begin, then asks the runtime to set up the boss's health for
            // smeagullId.
            yield return new WaitForSeconds(0.35f);
            TheOtherMuckRuntime.EnsureSmeagullTargetHealth(smeagullId);
        }

        private IEnumerator AttackLoop()
        {
            // The first volley comes no earlier than 2 s after Begin.
            yield return new WaitForSeconds(2f);
            // The condition is rechecked only when the loop wakes after each cooldown. So losing
            // host ownership or leaving the summoned state ends the loop at the next wake-up.
            while (LocalClient.serverOwner && TheOtherMuckRuntime.State == TheOtherMuckState.SmeagullSummoned)
            {
                // If game settings are missing, the loop falls back to Normal, which takes the
                // default branch of each policy table.
                GameSettings.Difficulty difficulty = GameManager.gameSettings != null
                    ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal;
                if (OtherMuckSmeagullBoulderPolicy.CanAttack(
                    true, OtherMuckSmeagullSupportController.IsShielded, IsBossAlive()))
                    SpawnVolley(difficulty);
                // The wait runs whether or not a volley fired, so a shielded or dead boss just
                // skips turns at the same pace.
                yield return new WaitForSeconds(
                    OtherMuckSmeagullBoulderPolicy.GetCooldownSeconds(difficulty));
            }
        }

        private void SpawnVolley(GameSettings.Difficulty difficulty)
        {
            List<PlayerManager> players = GetActivePlayers();
            // With no eligible players there is no volley, which also keeps the modulo below from
            // dividing by zero.
            if (players.Count == 0) return;
            int damage = TheOtherMuckRuntime.GetSmeagullBoulderDamage(difficulty);
            int count = OtherMuckSmeagullBoulderPolicy.GetVolleyCount(difficulty);
            for (int index = 0; index < count; index++)
            {
                // Targets rotate through the player list. For example, 6 boulders across 4 players
                // aim at players 0, 1, 2, 3, 0, 1.
                PlayerManager target = players[index % players.Count];
                // Each impact point lands up to 3.5 units off the target on the horizontal plane,
                // then goes through GetEncounterGroundPosition before the strike is triggered.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 3.5f;
                TheOtherMuckRuntime.TriggerSmeagullBoulder(
                    TheOtherMuckRuntime.GetEncounterGroundPosition(
                        target.transform.position + new Vector3(offset.x, 0f, offset.y)),
                    damage,
                    OtherMuckSmeagullBoulderPolicy.TelegraphSeconds);
            }
        }

        private bool IsBossAlive()
        {
            Mob boss;
            // Any missing link counts as dead: no manager, no mob table, the id not present, a
            // null entry, no hitable, or hp at or below zero.
            return MobManager.Instance != null && MobManager.Instance.mobs != null &&
                MobManager.Instance.mobs.TryGetValue(smeagullId, out boss) && boss != null &&
                boss.hitable != null && boss.hitable.hp > 0;
        }

        /// <summary>
        /// Keeps players that are non-null, alive, connected and pass IsPlayerOnOtherMuck. A
        /// missing player table yields an empty list.
        /// </summary>
        private static List<PlayerManager> GetActivePlayers()
        {
            List<PlayerManager> players = new List<PlayerManager>();
            if (GameManager.players == null) return players;
            foreach (PlayerManager player in GameManager.players.Values)
                if (player != null && !player.dead && !player.disconnected &&
                    TheOtherMuckRuntime.IsPlayerOnOtherMuck(player)) players.Add(player);
            return players;
        }
    }

    /// <summary>
    /// One strike per instance. It owns its warning disc and falling boulder and destroys them and
    /// itself once resolved.
    /// </summary>
    internal sealed class OtherMuckSmeagullBoulderVisual : MonoBehaviour
    {
        private Vector3 impactPosition;
        private int damage;
        private float delay;
        private GameObject warning;
        private GameObject boulder;

        /// <summary>
        /// Each call makes its own GameObject, so strikes that overlap resolve independently.
        /// </summary>
        public static void Present(Vector3 position, int impactDamage, float telegraphSeconds)
        {
            new GameObject("Smeagull Boulder Strike")
                .AddComponent<OtherMuckSmeagullBoulderVisual>()
                .Begin(position, impactDamage, telegraphSeconds);
        }

        private void Begin(Vector3 position, int impactDamage, float telegraphSeconds)
        {
            impactPosition = position;
            // Damage is floored at 1 and the telegraph at 0.25 s, so zero or negative inputs still
            // give a visible strike that deals damage.
            damage = Mathf.Max(1, impactDamage);
            delay = Mathf.Max(0.25f, telegraphSeconds);
            CreateVisuals();
            StartCoroutine(Resolve());
        }

        private void CreateVisuals()
        {
            warning = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            warning.name = "Boulder Impact Warning";
            warning.transform.position = impactPosition + Vector3.up * 0.03f;
            // The default cylinder is 1 unit wide, so the disc is 5.6 across, twice ImpactRadius
            // (2.8). Its edge therefore matches the damage range.
            warning.transform.localScale = new Vector3(5.6f, 0.025f, 5.6f);
            Destroy(warning.GetComponent<Collider>());
            SetColor(warning, new Color(1f, 0.18f, 0.02f, 0.72f));

            boulder = CreateRockVisual();
            boulder.name = "Smeagull Boulder";
            // Falling from 20 units up to 0.8 above the impact point at 22 units/s takes about
            // 0.87 s. With the default 1.25 s telegraph, the rock arrives before damage resolves.
            boulder.transform.position = impactPosition + Vector3.up * 20f;
            boulder.transform.localScale = Vector3.one * 2.4f;
            Collider collider = boulder.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
        }

        private void Update()
        {
            if (boulder != null)
            {
                // MoveTowards stops at the target without overshooting, so the rock rests there
                // while it keeps spinning.
                boulder.transform.position = Vector3.MoveTowards(
                    boulder.transform.position, impactPosition + Vector3.up * 0.8f,
                    22f * Time.deltaTime);
                boulder.transform.Rotate(new Vector3(240f, 150f, 90f) * Time.deltaTime);
            }
        }

        private IEnumerator Resolve()
        {
            yield return new WaitForSeconds(delay);
            // Only this client's PlayerStatus is tested, and only once, at the end of the delay.
            // Leaving the 2.8-unit radius before then avoids the hit. Distance is measured in 3D
            // from the player transform.
            PlayerStatus status = PlayerStatus.Instance;
            if (status != null && status.transform != null &&
                Vector3.Distance(status.transform.position, impactPosition) <= OtherMuckSmeagullBoulderPolicy.ImpactRadius)
                status.DealDamage(damage);
            if (warning != null) Destroy(warning);
            if (boulder != null) Destroy(boulder);
            Destroy(gameObject);
        }

        /// <summary>
        /// Gives the renderer a new Standard-shader material with emission at 1.25 times the color.
        /// A target with no renderer is left unchanged.
        /// </summary>
        private static void SetColor(GameObject target, Color color)
        {
            Renderer renderer = target == null ? null : target.GetComponent<Renderer>();
            if (renderer == null) return;
            Material material = new Material(Shader.Find("Standard"));
            material.color = color;
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color * 1.25f);
            renderer.material = material;
        }

        private static GameObject CreateRockVisual()
        {
            // Do not take ownership of the shared catalog item's live mesh.
            InventoryItem rock = ItemManager.Instance != null
                ? ItemManager.Instance.GetItemByName(
                    OtherMuckSmeagullBoulderPolicy.VisualItemName) : null;
            // If the item manager, the Rock item or its mesh is missing, the method falls back to
            // a brown primitive sphere, which has a collider for the caller to remove.
            Mesh mesh = rock != null ? rock.mesh : null;
            if (mesh != null)
            {
                GameObject visual = new GameObject("Smeagull Rock Mesh");
                visual.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
                // If the prefab has no renderer in its hierarchy, inactive children included, the
                // mesh gets the brown Standard material instead.
                Renderer source = rock.prefab != null
                    ? rock.prefab.GetComponentInChildren<Renderer>(true) : null;
                // Share the prefab's material array while leaving
                // the underlying item state untouched.
                if (source != null) renderer.sharedMaterials = source.sharedMaterials;
                else SetColor(visual, new Color(0.18f, 0.12f, 0.08f, 1f));
                return visual;
            }
            GameObject fallback = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            SetColor(fallback, new Color(0.18f, 0.12f, 0.08f, 1f));
            return fallback;
        }
    }
}
