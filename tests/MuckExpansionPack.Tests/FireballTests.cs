/*
 * Plays out the fireball exchange with the host in a one-remote lobby. The remote player is given
 * the sword, and three swing requests are sent on the gem_fireball channel. Between them, exactly
 * one spawn must come back. The test then reads the fired Rigidbody's velocity and drives a
 * collision by hand. The mob must lose 75 hp, the shot must be destroyed, and an impact carrying
 * the spawn's id must follow.
 */
using System.Collections.Generic;
using System.Linq;
using IxdeTia;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>Charizard's Arch Nemesis (the Red Sword): a remote player's swings ask the host for a fireball; every third is fired and burns a mob.</summary>
    [Collection(GameCollection.Name)]
    public sealed class FireballTests
    {
        [Fact]
        public void EveryThirdRedSwordSwingFiresAFireballThatBurnsAMob()
        {
            // The delegate is set by the lobby opening, as the game opens it.
            GemToolFireballNetworkRuntime.NetworkAttackRequest = null;
            HostLobby.Start(1);
            InventoryItem fireball = ItemManager.Instance.GetItemByName("Fireball");
            fireball.prefab = new GameObject("Fireball Prefab");
            // The Rigidbody lets the fired copy's velocity be read below.
            fireball.prefab.AddComponent<Rigidbody>();
            InventoryItem sword = ItemManager.Instance.GetItemByName("Charizard's Arch Nemesis");
            Assert.NotNull(sword);
            GameManager.players[1].onlinePlayer.UpdateWeapon(sword.id);

            GameObject mobObject = new GameObject("Mob");
            HitableMob mob = mobObject.AddComponent<HitableMob>();
            mob.hp = mob.maxHp = 200;
            mobObject.AddComponent<BoxCollider>();

            List<HostLobby.Envelope> seen = new List<HostLobby.Envelope>();
            for (int swing = 1; swing <= 3; swing++)
            {
                // Twelve steps after each request let the host answer before the envelopes are
                // collected.
                HostLobby.Send(HostLobby.Remote(1), "daltetra.gem_fireball", "request", new[] { swing }, "0", "1", "1", "0", "0", "1");
                Scene.Step(12);
                HostLobby.Received(HostLobby.Remote(1), seen);
            }
            HostLobby.Envelope spawn = seen.Single(e => e.Name == "spawn");
            // The first int is the shot id, used to find the object and to match the impact. The
            // 75 is the damage, matching 200 → 125 below.
            Assert.Equal(new[] { 1, 75 }, spawn.Ints.Skip(1));
            GameObject shot = GameObject.Find("Charizard Arch Nemesis Fireball " + spawn.Ints[0]);
            Assert.Equal(new Vector3(0f, 0f, 42.5f), shot.GetComponent<Rigidbody>().velocity);

            // The fireball flies into the mob.
            shot.SendMessage("OnCollisionEnter", new Collision { collider = mobObject.GetComponent<Collider>() });
            Scene.Step();
            Assert.Equal(125, mob.hp);
            // Unity's == treats a destroyed object as null, so this shows the shot was destroyed
            // on impact.
            Assert.True(shot == null);
            HostLobby.Received(HostLobby.Remote(1), seen);
            Assert.Contains(seen, e => e.Name == "impact" && e.Ints[0] == spawn.Ints[0]);
        }
    }
}
