using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>The battle totem (shrine) asks GameLoop for a mob: the pack swaps bosses, guardians and villagers for a normal mob.</summary>
    [Collection(GameCollection.Name)]
    public sealed class TotemTests
    {
        private static GameLoop.MobSpawn Spawn(string name, float weight, bool boss = false)
        {
            MobType mob = ScriptableObject.CreateInstance<MobType>();
            mob.name = name;
            mob.behaviour = MuckScenes.Kind(name);
            mob.boss = boss;
            // Current and max weight start equal; the test later changes only currentWeight.
            return new GameLoop.MobSpawn { mob = mob, currentWeight = weight, maxWeight = weight };
        }

        [Fact]
        public void BattleTotemNeverSpawnsBossesGuardiansOrVillagers()
        {
            Scene.Clear();
            GameLoop loop = new GameObject("GameLoop").AddComponent<GameLoop>();
            GameLoop.MobSpawn chunk = Spawn("Big Chunk", 10f);
            GameLoop.MobSpawn cow = Spawn("Cow", 0f);
            GameLoop.MobSpawn goblin = Spawn("Goblin", 0f);
            loop.mobs = new[] { chunk, Spawn("Gronk", 0f, true), cow, goblin };

            // Outside the totem the game's weighted pick stands: Big Chunk alone has weight.
            Assert.Same(chunk.mob, loop.SelectMobToSpawn(false));
            // Nothing valid has weight: the first valid mob at all.
            Assert.Same(cow.mob, loop.SelectMobToSpawn(true));
            // A valid mob with weight is preferred.
            goblin.currentWeight = 0.0001f;
            // Big Chunk at 1000 still loses to a goblin at 0.0001, so it is left out, not
            // outweighed.
            chunk.currentWeight = 1000f;
            Assert.Same(goblin.mob, loop.SelectMobToSpawn(true));
            // A guardian with weight is swapped, a flying mob is not a normal totem mob either.
            loop.mobs = new[] { Spawn("Guardian", 5f), Spawn("Wyvern", 0f), goblin };
            // Guardian has weight 5 and Wyvern is first, yet the goblin is chosen.
            Assert.Same(goblin.mob, loop.SelectMobToSpawn(true));
        }
    }
}
