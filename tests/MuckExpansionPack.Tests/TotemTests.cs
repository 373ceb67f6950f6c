using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>The battle totem (shrine) asks GameLoop for a mob: the pack swaps bosses, guardians and villagers for a normal mob.</summary>
    [Collection(GameCollection.Name)]
    public sealed class TotemTests
    {
        private static GameLoop.MobSpawn Spawn(string name, MobType.MobBehaviour behaviour, float weight, bool boss = false)
        {
            MobType mob = ScriptableObject.CreateInstance<MobType>();
            mob.name = name;
            mob.behaviour = behaviour;
            mob.boss = boss;
            return new GameLoop.MobSpawn { mob = mob, currentWeight = weight, maxWeight = weight };
        }

        [Fact]
        public void BattleTotemNeverSpawnsBossesGuardiansOrVillagers()
        {
            Scene.Clear();
            GameLoop loop = new GameObject("GameLoop").AddComponent<GameLoop>();
            GameLoop.MobSpawn chunk = Spawn("Big Chunk", MobType.MobBehaviour.Hostile, 10f);
            GameLoop.MobSpawn cow = Spawn("Cow", MobType.MobBehaviour.Passive, 0f);
            GameLoop.MobSpawn goblin = Spawn("Goblin", MobType.MobBehaviour.Hostile, 0f);
            loop.mobs = new[] { chunk, Spawn("Gronk", MobType.MobBehaviour.Hostile, 0f, true), cow, goblin };

            Assert.Same(chunk.mob, loop.SelectMobToSpawn(false));
            // Nothing valid has weight: the first valid mob at all.
            Assert.Same(cow.mob, loop.SelectMobToSpawn(true));
            // A valid mob with weight is preferred.
            goblin.currentWeight = 0.0001f;
            chunk.currentWeight = 1000f;
            Assert.Same(goblin.mob, loop.SelectMobToSpawn(true));
            // A guardian with weight is swapped, an aggressive mob is not a normal totem mob either.
            loop.mobs = new[] { Spawn("Guardian", MobType.MobBehaviour.Hostile, 5f), Spawn("Dragon", MobType.MobBehaviour.Aggressive, 0f), goblin };
            Assert.Same(goblin.mob, loop.SelectMobToSpawn(true));
        }
    }
}
