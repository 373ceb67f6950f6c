using UnityEngine;
using Xunit;
using static MuckExpansionPack.Tests.ItemContent;

namespace MuckExpansionPack.Tests
{
    /// <summary>The authored first-person pose the pack lays over the game's own held-weapon pose when the local player equips a tool.</summary>
    [Collection(GameCollection.Name)]
    public sealed class WeaponPoseTests
    {
        [Fact]
        public void EquippingAGemSwordAppendsItsAuthoredPoseToTheHeldWeapon()
        {
            Init();
            InventoryItem sword = Get("Charizard's Arch Nemesis");
            // These offsets and scale feed the expected pose below.
            sword.positionOffset = new Vector3(0.2f, -0.1f, 0.4f);
            sword.rotationOffset = new Vector3(0f, 90f, 30f);
            sword.scale = 2f;
            UseInventory use = new GameObject("Player").AddComponent<UseInventory>();
            use.renderTransform = new GameObject("Weapon Render").transform;

            // As the hotbar does: the game sets the item's own pose, then the pack appends the authored offset in that frame.
            use.SetWeapon(sword);
            Quaternion game = Quaternion.Euler(sword.rotationOffset);
            // The authored offset is scaled by the item's scale and turned by the item's rotation:
            // (0.206, 0.004, -0.334) turned by (0, 90, 30).
            Vector3 expected = sword.positionOffset + game * (new Vector3(0.103f, 0.002f, -0.167f) * 2f);
            Assert.True((use.renderTransform.localPosition - expected).magnitude < 1e-4f, use.renderTransform.localPosition + " vs " + expected);
            // The authored turn is applied after the item's own rotation, within half a degree.
            Assert.True(Quaternion.Angle(game * Quaternion.Euler(0f, 0f, 271.3493f), use.renderTransform.localRotation) < 0.5f);
            Assert.Equal(Vector3.one * 2f, use.renderTransform.localScale);

            // An item without an authored pose keeps the game's pose.
            use.SetWeapon(Get("Adamantite Sword"));
            // The pose is set fresh on each equip, so the previous sword's authored offset does
            // not carry over.
            Assert.Equal(Vector3.zero, use.renderTransform.localPosition);
            Assert.True(Quaternion.Angle(Quaternion.identity, use.renderTransform.localRotation) < 0.5f);
        }
    }
}
