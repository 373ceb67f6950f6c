using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>Dual-wielded daggers: swings that alternate hands, the host's checks and damage roll, the result back to the attacker, and the swing shown on a remote player's rig.</summary>
    [Collection(GameCollection.Name)]
    public sealed class DaggerTests
    {
        private const string Presentation = "daltetra.player_presentation";

        /// <summary>
        /// A single 0.5 s "Attack" clip. The speed checks divide this length by the swing time, so
        /// changing it changes every expected AnimationSpeed and AttackSpeed.
        /// </summary>
        private static RuntimeAnimatorController Controller()
        {
            AnimationClip attack = new AnimationClip { name = "Attack", length = 0.5f };
            return new RuntimeAnimatorController { animationClips = new[] { attack } };
        }

        // The local player's weapon rig under the first-person camera (animator with the game's clips and hitbox, weapon renderer) and its movement.
        private static UseInventory WeaponRig()
        {
            // The weapon parent hangs under the main camera. The offhand visual is later looked up
            // under that same camera.
            Transform cam = MoveCamera.Instance.mainCam.transform;
            Transform parent = new GameObject("Weapon Parent").transform;
            parent.SetParent(cam, false);
            GameObject animated = new GameObject("Weapon Animator");
            animated.transform.SetParent(parent, false);
            GameObject render = new GameObject("Weapon Render");
            render.transform.SetParent(animated.transform, false);
            UseInventory use = UseInventory.Instance;
            use.animator = animated.AddComponent<Animator>();
            use.animator.runtimeAnimatorController = Controller();
            use.hitBox = animated.AddComponent<HitBox>();
            // Only layer 0 is hittable. New GameObjects such as the test mob start on layer 0.
            use.hitBox.whatIsHittable = 1 << 0;
            use.hitBox.playerCam = cam;
            use.renderTransform = render.transform;
            use.meshFilter = render.AddComponent<MeshFilter>();
            use.meshRenderer = render.AddComponent<MeshRenderer>();
            PlayerMovement.Instance.playerCam = cam;
            return use;
        }

        private static InventoryItem Dagger()
        {
            InventoryItem dagger = OffhandTests.Item("Steel Dagger", InventoryItem.ItemType.Sword);
            dagger.attackDamage = 50;
            dagger.attackSpeed = 1f;
            dagger.attackRange = 1f;
            return dagger;
        }

        /// <summary>
        /// A mob with 400 hp, so the damage dealt reads as 400 - hp.
        /// </summary>
        private static HitableMob Mob(Vector3 position)
        {
            GameObject go = new GameObject("Mob");
            go.transform.position = position;
            go.AddComponent<BoxCollider>();
            Mob mob = go.AddComponent<Mob>();
            HitableMob hitable = go.AddComponent<HitableMob>();
            // The id 7 goes on the hitable, on the mob and as the MobManager key. These must stay
            // equal for a lookup by id to find this mob.
            hitable.SetId(7);
            hitable.hp = hitable.maxHp = 400;
            hitable.mob = mob;
            mob.id = 7;
            mob.hitable = hitable;
            MobManager.Instance.mobs[7] = mob;
            return hitable;
        }

        /// <summary>
        /// Floats are written with round-trip format and invariant culture, so the host parses
        /// exactly these values whatever the machine's locale.
        /// </summary>
        private static string Num(float value) => value.ToString("R", CultureInfo.InvariantCulture);

        [Fact]
        public void HostChecksARemoteDaggerStrikeRollsItsDamageAndReturnsTheResult()
        {
            HostLobby.Start(2, Dagger());
            HostLobby.AddPowerups("Red Pill", "Dracula", "Blue Pill", "Crimson Dagger");
            WeaponRig();
            OffhandTests.Unlock("DualWield");
            HitableMob mob = Mob(new Vector3(0f, 1f, 2f));
            ulong attacker = HostLobby.Remote(1);
            Player actor = Server.clients[1].player;
            // The powerup array must span every registered powerup so the index taken from
            // stringToPowerupId fits.
            actor.powerups = new int[ItemManager.Instance.allPowerups.Count];
            actor.powerups[ItemManager.Instance.stringToPowerupId["Crimson Dagger"]] = 5;

            // The remote player's model: an arm rig with a weapon in the right hand.
            PlayerManager remote = GameManager.players[1];
            Transform model = new GameObject("Model").transform;
            model.SetParent(remote.transform, false);
            Animator remoteAnimator = model.gameObject.AddComponent<Animator>();
            remoteAnimator.runtimeAnimatorController = Controller();
            Transform[] Arm(string side)
            {
                Transform upper = new GameObject("UpperArm." + side).transform, lower = new GameObject("LowerArm." + side).transform, hand = new GameObject("Hand." + side).transform;
                upper.SetParent(model, false);
                lower.SetParent(upper, false);
                hand.SetParent(lower, false);
                return new[] { upper, lower, hand };
            }
            Transform[] right = Arm("R"), left = Arm("L");
            remote.onlinePlayer.animator = remoteAnimator;
            remote.onlinePlayer.weapon = new GameObject("Weapon");
            remote.onlinePlayer.weapon.transform.SetParent(right[2], false);

            // Its weapon: a dagger in the right hand takes the authored remote grip.
            remote.onlinePlayer.UpdateWeapon(ItemManager.Instance.GetItemByName("Steel Dagger").id);
            Assert.Equal(new Vector3(-0.004f, -0.001f, -0.15f), remote.onlinePlayer.weapon.transform.localPosition);

            // It reports daggers in both hands and its health, then a left-hand swing of 0.4 s.
            HostLobby.Send(attacker, Presentation, "set", new[] { 1, 0, 0 }, "Steel Dagger", "Steel Dagger");
            HostLobby.Send(attacker, Presentation, "dagger_vitals_v1", new[] { 80000, 100, 0, 0, 0 });
            // The relay to the other player puts 1, the sender's player number, ahead of the cue's
            // own ints.
            HostLobby.Send(attacker, Presentation, "dagger_cue_set", new[] { 1, 1, 1, 400 });
            Scene.Step();
            List<HostLobby.Envelope> seen = new List<HostLobby.Envelope>();
            HostLobby.Received(HostLobby.Remote(2), seen);
            Assert.Equal(new[] { 1, 1, 1, 1, 400 }, seen.Single(e => e.Name == "dagger_cue").Ints);

            // The host plays the swing on the remote rig: the left arm mirrors the right arm's attack while the right arm stays idle.
            Assert.Equal(0.5f / 0.4f, remoteAnimator.GetFloat("AnimationSpeed"), 4);
            // Rotate the right upper arm, then step once so the mirroring runs. The left arm
            // should show the mirror in world space, and the right arm's local pose is put back to
            // idle.
            right[0].localRotation = Quaternion.Euler(0f, 0f, 40f);
            Scene.Step();
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 0f, -40f), left[0].rotation) < 0.1f);
            Assert.True(Quaternion.Angle(Quaternion.identity, right[0].localRotation) < 0.1f);

            // The strike, aimed from the remote player's eyes at the mob: the host rolls the damage and sends the result to the attacker.
            HostLobby.Send(attacker, Presentation, "dagger_hit_v1", new[] { 1, 1 }, Num(0f), Num(1.5f), Num(0f), Num(0f), Num(0f), Num(1f));
            Scene.Step();
            int lost = 400 - mob.hp;
            // The dagger's 50 damage is rolled, so only a band around it is checked.
            Assert.InRange(lost, 20, 120);
            seen.Clear();
            HostLobby.Received(attacker, seen);
            int[] result = seen.Single(e => e.Name == "dagger_result_v1").Ints;
            Assert.Equal(1, result[0]);
            // Lifesteal is ceil(lost × (1 - e^-0.5) × 0.5), about 19.7% of the damage. For
            // example, 60 lost heals ceil(11.8) = 12.
            Assert.Equal((int)Math.Ceiling(lost * ((1 - Math.Pow(2.71828, -0.5)) * 0.5)), result[1]);
            // Only result[0], result[1] and the last two ints are checked. result[2] is left open.
            Assert.Equal(new[] { 0, 1 }, result.Skip(3));

            // After the cadence, a second swing with the same hand is refused and its strike does nothing; the other hand's is relayed.
            Scene.Step(30);
            HostLobby.Send(attacker, Presentation, "dagger_cue_set", new[] { 2, 1, 1, 400 });
            HostLobby.Send(attacker, Presentation, "dagger_hit_v1", new[] { 2, 1 }, Num(0f), Num(1.5f), Num(0f), Num(0f), Num(0f), Num(1f));
            Scene.Step();
            // The hp is unchanged, so the strike tied to the refused swing was dropped.
            Assert.Equal(400 - lost, mob.hp);
            HostLobby.Send(attacker, Presentation, "dagger_vitals_v1", new[] { 80000, 100, 0, 0, 0 });
            // The same swing number 2, now with hand 0, is accepted and relayed.
            HostLobby.Send(attacker, Presentation, "dagger_cue_set", new[] { 2, 1, 0, 400 });
            Scene.Step();
            seen.Clear();
            HostLobby.Received(HostLobby.Remote(2), seen);
            Assert.Equal(new[] { 1, 2, 1, 0, 400 }, seen.Single(e => e.Name == "dagger_cue").Ints);
        }

        [Fact]
        public void TheHostsOwnSwingsAlternateHandsAndEachStrikeHealsThroughLifesteal()
        {
            HostLobby.Start(1, Dagger());
            HostLobby.AddPowerups("Red Pill", "Dracula", "Blue Pill", "Crimson Dagger");
            InventoryUI ui = InventoryUI.Instance;
            UseInventory use = WeaponRig();
            OffhandTests.Unlock("DualWield");
            HitableMob mob = Mob(new Vector3(0f, 0f, 2f));
            Player self = Server.clients[0].player;
            self.powerups = new int[ItemManager.Instance.allPowerups.Count];
            self.powerups[ItemManager.Instance.stringToPowerupId["Crimson Dagger"]] = 5;
            // In play: the inventory panel closed, the cursor locked.
            GameObject panel = new GameObject("Inventory");
            InventoryUI inventory = panel.AddComponent<InventoryUI>();
            inventory.cells = ui.cells;
            inventory.leftHand = ui.leftHand;
            panel.SetActive(false);
            ui.gameObject.AddComponent<OtherInput>();
            Cursor.lockState = CursorLockMode.Locked;

            // A dagger in each hand: the left hand gets a mirrored copy of the weapon rig.
            Hotbar.Instance.currentItem = ItemManager.Instance.GetItemByName("Steel Dagger");
            ui.leftHand.ForceAddItem(ItemManager.Instance.GetItemByName("Steel Dagger"), 1);
            Scene.Step();
            Transform mirrored = MoveCamera.Instance.mainCam.transform.Find("MuckExpansionPack Offhand Visual/Mirrored Weapon Parent/Weapon Animator");
            Animator leftAnimator = mirrored.GetComponent<Animator>();
            Assert.NotNull(mirrored.Find("Weapon Render").GetComponent<MeshRenderer>());

            // Two attacks, one cadence apart: the right hand leads, then the left; each strike lands on the mob and lifesteal heals.
            PlayerStatus.Instance.hp = 50f;
            // The clip length over a swing of 0.725 × 0.5 s: 0.5 / 0.3625 ≈ 1.379.
            float speed = 0.5f / (0.725f * 0.5f);
            use.Use();
            Assert.Equal(speed, use.animator.GetFloat("AttackSpeed"), 3);
            // The left hand stays still while the right leads.
            Assert.Equal(0f, leftAnimator.GetFloat("AttackSpeed"));
            // 25 steps let the strike land and the cadence pass before the next Use.
            Scene.Step(25);
            int firstLost = 400 - mob.hp;
            Assert.InRange(firstLost, 20, 120);
            // The heal is ceil(firstLost × 0.1967) on top of the 50 hp set above.
            Assert.Equal(50f + (int)Math.Ceiling(firstLost * ((1 - Math.Pow(2.71828, -0.5)) * 0.5)), PlayerStatus.Instance.hp);
            use.Use();
            Assert.Equal(speed, leftAnimator.GetFloat("AttackSpeed"), 3);
            Scene.Step(25);
            Assert.InRange(400 - firstLost - mob.hp, 20, 120);

            // The remote player is told of both swings, right hand then left.
            List<HostLobby.Envelope> seen = new List<HostLobby.Envelope>();
            HostLobby.Received(HostLobby.Remote(1), seen);
            // Ints[3] is the hand: 0 for right, 1 for left.
            Assert.Equal(new[] { 0, 1 }, seen.Where(e => e.Name == "dagger_cue").Select(e => e.Ints[3]));
        }
    }
}
