using System.Linq;
using Steamworks;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class LobbyAvatarTests
    {
        // The host walks and jumps its lobby avatar within 38 m of home, and relays a client's request clamped to its speed.
        [Fact]
        public void AvatarWalksJumpsAndTheHostRelaysClampedPositions()
        {
            // Host 100 with one remote, 201, which has already sent its hello, so slot 0 is the
            // host's own avatar and slot 1 is 201's.
            LobbyKit.Host(1);
            GameObject mine = LobbyVisuals.Instance.lobbyPlayers[0];
            GameObject theirs = LobbyVisuals.Instance.lobbyPlayers[1];
            // The finally releases the stick even when an assert fails, so the held axis can't
            // leak into later tests of the shared collection.
            try
            {
                Input.SetAxis("Vertical", 1f);
                Scene.Step(60);
                // At 7 m/s, 60 frames carry the avatar about 7 m. The window absorbs frame timing.
                Assert.InRange(mine.transform.position.z, 6.5f, 7.5f);
                Scene.Step(600);
                // 600 more frames would go far past 38 m, so this proves the avatar is held at 38
                // m from home.
                Assert.Equal(38f, mine.transform.position.z, 2);
            }
            finally
            {
                Input.SetAxis("Vertical", 0f);
            }

            // Space is held for a single frame, so one press alone must start the jump.
            Input.SetKey(KeyCode.Space, true);
            Scene.Step();
            Input.SetKey(KeyCode.Space, false);
            Scene.Step(20);
            Assert.True(mine.transform.position.y > 1f);
            Scene.Step(120);
            // 120 frames later the avatar has landed back on the ground.
            Assert.Equal(0f, mine.transform.position.y, 3);
            // Reading Envelopes empties 201's queue. Ints[3] carries z in hundredths: 38 m × 100 =
            // 3800.
            Assert.Contains(LobbyKit.Envelopes(201UL, 0), e => e.Name == "ClientHandleLobbyAvatar" && e.Ints[0] == 1 && e.Strings[0] == "100" && e.Ints[3] == 3800);

            // The client asks for a position 50 m away: the host accepts only what 7 m/s allows and tells everyone.
            Scene.Step(30);
            SteamNetworking.SendP2PPacketFrom(201UL, LobbyKit.HostId, LobbyKit.Envelope(LobbyKit.ToServer, "muck.expansionpack.lobbyavatar.server", "ServerHandleLobbyAvatar",
                new[] { 1, 300, 0, 5000, 0, 100, 1, 0 }, ""), 1);
            Scene.Step();
            // Last picks the newest relay about 201's avatar, because Strings[0] names the
            // avatar's owner.
            LobbyKit.Sent relayed = LobbyKit.Envelopes(201UL, 0).Last(e => e.Name == "ClientHandleLobbyAvatar" && e.Strings[0] == "201");
            // The relayed z is forward but capped at 3 m (300), far short of the 5000 asked for.
            Assert.InRange(relayed.Ints[3], 1, 300);
            Scene.Step(60);
            // The relay divided by 100 back to metres, which the remote avatar reaches within 60
            // frames.
            Assert.Equal(relayed.Ints[3] / 100f, theirs.transform.position.z, 1);
        }
    }
}
