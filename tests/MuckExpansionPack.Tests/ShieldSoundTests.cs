using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>The perfect-block sound on a remote player's shield, heard again after the local player's own offhand changed.</summary>
    [Collection(GameCollection.Name)]
    public sealed class ShieldSoundTests
    {
        private const string Presentation = "daltetra.player_presentation";

        [Fact]
        public void ARemoteParryIsStillHeardAfterTheLocalOffhandChanged()
        {
            HostLobby.Start(1);
            InventoryUI ui = InventoryUI.Instance;
            OffhandTests.Unlock("Shield");
            // The remote shield is built under this hand, so its AudioSource is looked up there.
            Transform hand = new GameObject("Hand.L").transform;
            hand.SetParent(GameManager.players[1].transform, false);
            ulong remote = HostLobby.Remote(1);
            HostLobby.Send(remote, Presentation, "set", new[] { 1, 0, 1 }, "Mithril Shield", "");
            Scene.Step();

            // The remote player's own client reports a perfect block: its shield sounds.
            HostLobby.Send(remote, Presentation, "shield_impact_set", new[] { 1, (int)MuckPackShieldImpactKind.Parry });
            Scene.Step();
            AudioSource sound = hand.GetComponentInChildren<AudioSource>();
            Assert.True(sound.isPlaying);
            // Twenty frames let the first sound finish, so the later isPlaying comes from the next
            // block.
            Scene.Step(20);
            Assert.False(sound.isPlaying);

            // The host parries a hit with its own shield, then puts a torch in its left hand.
            ui.leftHand.ForceAddItem(ItemManager.Instance.GetItemByName("Mithril Shield"), 1);
            Input.SetKey(KeyCode.Mouse1, true);
            Scene.Step();
            PlayerStatus.Instance.Damage(Mathf.RoundToInt(PlayerStatus.Instance.hp) - 40);
            // The cut hp shows the host's own shield really blocked before the torch replaces it.
            Assert.Equal(92f, PlayerStatus.Instance.hp);
            // The key is released before the offhand changes, so the torch is not held raised.
            Input.SetKey(KeyCode.Mouse1, false);
            ui.leftHand.ForceAddItem(ItemManager.Instance.GetItemByName("Dark Torch"), 1);
            Scene.Step(20);

            // The remote player's next perfect block is heard again.
            HostLobby.Send(remote, Presentation, "shield_impact_set", new[] { 2, (int)MuckPackShieldImpactKind.Parry });
            Scene.Step();
            Assert.True(sound.isPlaying);
        }
    }
}
