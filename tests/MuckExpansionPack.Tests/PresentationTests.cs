using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>Player presentation sync: what each player holds and wears, relayed by the host and shown on the remote models.</summary>
    [Collection(GameCollection.Name)]
    public sealed class PresentationTests
    {
        [Fact]
        public void HostRelaysAndShowsEachPlayersOffhandBlockAndDragonSet()
        {
            HostLobby.Start(2);
            InventoryUI ui = InventoryUI.Instance;
            OffhandTests.Unlock("Shield");
            // Player 1's model needs a "Hand.L" child, because the remote offhand model is looked
            // up beneath it.
            Transform hand = new GameObject("Hand.L").transform;
            hand.SetParent(GameManager.players[1].transform, false);

            // Client 1 reports a raised Mithril Shield and the full Dragon set.
            HostLobby.Send(HostLobby.Remote(1), "daltetra.player_presentation", "set", new[] { 1, 1, 1 }, "Mithril Shield", "");
            Scene.Step();
            List<HostLobby.Envelope> seen = new List<HostLobby.Envelope>();
            HostLobby.Received(HostLobby.Remote(2), seen);
            HostLobby.Envelope relayed = seen.Single(e => e.Name == "state" && e.Ints[0] == 1);
            // The host puts the sender's player id 1 in front of the three reported values. The
            // shield goes out as its canonical key, not its display name.
            Assert.Equal(new[] { 1, 1, 1, 1 }, relayed.Ints);
            Assert.Equal("201", relayed.Strings[0]);
            Assert.Equal(MuckPackItemCatalog.GetCanonicalKey("Mithril Shield"), relayed.Strings[1]);
            Assert.NotNull(hand.Find("MuckExpansionPack Remote Offhand 1"));
            Assert.NotNull(GameManager.players[1].GetComponent<MoreMod.DragonArmorGlowController>());

            // The host's own Dark Torch goes out to everyone on the next presentation tick.
            ui.leftHand.ForceAddItem(ItemManager.Instance.GetItemByName("Dark Torch"), 1);
            Scene.Step(15);
            seen.Clear();
            HostLobby.Received(HostLobby.Remote(1), seen);
            // Last, not Single: the host can send several states over 15 frames, and only the
            // newest one is expected to hold the torch.
            HostLobby.Envelope host = seen.Last(e => e.Name == "state" && e.Ints[0] == 0);
            Assert.Equal(MuckPackItemCatalog.GetCanonicalKey("Dark Torch"), host.Strings[1]);
        }
    }
}
