/*
 * Checks the local player's raised shield. Blocking with the right mouse button held cuts forward
 * walking to 30%, and a hit taken while blocking is reduced once. Both tests start from a Mithril
 * Shield forced into the left hand.
 */
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>The local player's raised shield: the walk it slows and a hit dealt to it by the game.</summary>
    [Collection(GameCollection.Name)]
    public sealed class ShieldTests
    {
        private static PlayerStatus RaiseReadyShield()
        {
            InventoryUI ui = OffhandTests.LocalPlayer();
            OffhandTests.Unlock("Shield");
            ui.gameObject.AddComponent<PlayerMovement>();
            ui.leftHand.ForceAddItem(ItemManager.Instance.GetItemByName("Mithril Shield"), 1);
            Scene.Step();
            return PlayerStatus.Instance;
        }

        /// <summary>
        /// Holds Vertical at 1 for the given frames and returns the z distance covered. It sets the
        /// axis back to 0 so later steps don't keep walking.
        /// </summary>
        private static float Walk(int frames)
        {
            float start = PlayerMovement.Instance.transform.position.z;
            Input.SetAxis("Vertical", 1f);
            Scene.Step(frames);
            Input.SetAxis("Vertical", 0f);
            return PlayerMovement.Instance.transform.position.z - start;
        }

        [Fact]
        public void BlockingSlowsTheWalkToTheShieldsPace()
        {
            RaiseReadyShield();
            Assert.Equal(1.3f, Walk(10), 3);

            Input.SetKey(KeyCode.Mouse1, true);
            Scene.Step();
            // 1.3 × 0.30 gives about 0.39 units in the same 10 frames.
            Assert.Equal(1.3f * 0.30f, Walk(10), 3);

            Input.SetKey(KeyCode.Mouse1, false);
            Scene.Step();
            Assert.Equal(1.3f, Walk(10), 3);
        }

        [Fact]
        public void AHitDealtWhileBlockingIsCutOnce()
        {
            PlayerStatus status = RaiseReadyShield();
            Input.SetKey(KeyCode.Mouse1, true);
            Scene.Step();
            status.DealDamage(40);
            // If hp starts at 100, 92 means 8 of the 40 got through, one 80% cut. Applying the cut
            // twice would leave more hp.
            Assert.Equal(92f, status.hp);
            Input.SetKey(KeyCode.Mouse1, false);
            Scene.Step();
        }
    }
}
