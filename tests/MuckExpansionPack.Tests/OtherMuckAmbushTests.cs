/*
 * Covers the tower ambush on the island. Once all pillars are complete, a remote player opens the
 * tower gate with a pack request and then stands at a ramp section; this spawns a pair of one ramp
 * mob type high above the section, which fall and land on it. The ambush and gate runtimes keep
 * their state private, so the test reads it through Harmony's Traverse, and OtherMuckRun advances
 * game time in seconds.
 */
using System.Linq;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckAmbushTests
    {
        /// <summary>
        /// Each mob must carry exactly one ambush component, and its private Falling flag is read
        /// through reflection.
        /// </summary>
        private static bool Falling(Mob mob) => HarmonyLib.Traverse.Create(mob.GetComponents<MonoBehaviour>().Single(c => c.GetType().Name == "OtherMuckTowerAmbushMob")).Property("Falling").GetValue<bool>();

        [Fact]
        public void APlayerOnTheOpenTowersRampBringsAGroupOfOneRampMobDroppingOntoItsSection()
        {
            OtherMuckRun.HostOnIsland();
            string[] ramp = { "Dave", "Goblin", "Wolf" };
            foreach (MobType type in MobSpawner.Instance.allMobs.Where(t => ramp.Contains(t.name)))
                type.mobPrefab.AddComponent<Mob>().agent = type.mobPrefab.AddComponent<UnityEngine.AI.NavMeshAgent>(); // the game's ground mob prefabs walk on a NavMesh agent

            // The gate opens for the remote player beside it.
            OtherMuckRun.CompleteAllPillars();
            OtherMuckRun.Run(13f);
            Component gate = Object.FindObjectsOfType<MonoBehaviour>().First(c => c.GetType().Name == "OtherMuckTowerGateInteractable");
            PlayerManager remote = GameManager.players[1];
            // Places the remote player 2 m beside the gate's collider so the request comes from
            // within reach.
            remote.transform.position = gate.GetComponent<Collider>().bounds.center + Vector3.right * 2f;
            // The request must carry the gate's current generation together with a fresh sequence
            // number.
            int generation = (int)HarmonyLib.Traverse.Create(OtherMuckRun.Static("TheOtherMuck.OtherMuckTowerGateRuntime", "Owner")).Property("Generation").GetValue();
            OtherMuckRun.Envelope(201UL, 1, "muck.expansionpack.requests.server", "ServerHandlePackRequest", new[] { 17, 0, OtherMuckRun.NextSequence(), generation });
            OtherMuckRun.Run(3f);
            Assert.Equal(OtherMuckTowerGateState.Open, OtherMuckRun.LastSnapshot(OtherMuckRun.SentEvents(201UL)).GateState);
            // While the player is off the ramp, nothing has spawned yet.
            Assert.Empty(MobManager.Instance.mobs);

            // On the ramp, at an ambush section: two of one ramp mob (Dave, Goblin or Wolf) appear 24 m above its floor, fall and land on the ramp.
            Component runtime = Object.FindObjectsOfType<MonoBehaviour>().First(c => c.GetType().Name == "OtherMuckTowerAmbushRuntime");
            // Anchor 1 is the ramp section used as the ambush point.
            Vector3 section = HarmonyLib.Traverse.Create(runtime).Field("anchors").GetValue<Vector3[]>()[1];
            remote.transform.position = section + Vector3.up;
            OtherMuckRun.Run(0.3f);
            Mob[] group = MobManager.Instance.mobs.Values.ToArray();
            Assert.Equal(2, group.Length);
            Assert.All(group, mob => Assert.Equal(group[0].mobType.name, mob.mobType.name));
            Assert.Contains(group[0].mobType.name, ramp);
            // Just after spawning, both mobs are still falling and more than 20 m above the
            // section.
            Assert.All(group, mob => Assert.True(Falling(mob) && mob.transform.position.y > section.y + 20f));
            OtherMuckRun.Run(2.5f); // 24 m at g: 2.2 s
            Assert.All(group, mob => Assert.False(Falling(mob)));
            // Both mobs land within half a metre of the section's height and within 5 m of it.
            Assert.All(group, mob => Assert.InRange(mob.transform.position.y, section.y - 0.5f, section.y + 0.5f));
            Assert.All(group, mob => Assert.True((mob.transform.position - section).magnitude < 5f, mob.transform.position + " vs " + section));
        }
    }
}
