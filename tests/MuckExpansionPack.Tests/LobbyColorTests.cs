/*
 * Drives the lobby colour picker from the host. Opening the panel and picking a swatch recolours
 * the host avatar's first material and broadcasts the pick with a context of host id, lobby id and
 * roster epoch. Client requests arrive as envelopes whose context must carry the current epoch;
 * stale ones are answered with the current epoch instead of applied. After StartGame the chosen
 * colours reach the server's client entries and GameManager players, and they are reapplied if
 * overwritten.
 */
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class LobbyColorTests
    {
        /// <summary>
        /// These colours are compared exactly with Assert.Equal, so they must match the swatch
        /// values component for component.
        /// </summary>
        private static readonly Color Blue = new Color(0.1f, 0.35f, 0.68f, 1f);
        private static readonly Color Purple = new Color(0.46f, 0.16f, 0.62f, 1f);
        private static readonly Color Teal = new Color(0.08f, 0.68f, 0.72f, 1f);

        private static Material Skin(int slot)
        {
            // Only material 0 of the first MeshRenderer carries the skin; material 1 is expected
            // to stay white.
            return LobbyVisuals.Instance.lobbyPlayers[slot].GetComponentInChildren<MeshRenderer>().materials[0];
        }

        // The colour panel recolours the host's avatar, the host's roster carries each player's choice, and the colours follow into the match.
        [Fact]
        public void ColoursAreChosenSyncedAndAppliedInGame()
        {
            LobbyKit.Host(1);
            Transform root = LobbySettings.Instance.transform.root;
            // Inactive children are included because the panel is hidden until the button opens
            // it.
            GameObject panel = root.GetComponentsInChildren<Transform>(true).First(t => t.name == "MuckExpansionPack_ColorPanel").gameObject;
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == "MuckExpansionPack_ColorButton").GetComponent<Button>().onClick.Invoke();
            Assert.True(panel.activeSelf);

            LobbyKit.Drain(201UL);
            panel.GetComponentsInChildren<Transform>(true).First(t => t.name == "Swatch_0_4").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(Blue, Skin(0).color);
            Assert.Equal(Color.white, LobbyVisuals.Instance.lobbyPlayers[0].GetComponentInChildren<MeshRenderer>().materials[1].color);
            LobbyKit.Sent mine = LobbyKit.Envelopes(201UL, 0).Last(e => e.Name == "ClientHandleLobbyAvatar" && e.Ints[0] == 2);
            // Ints 1 to 5 of the host's broadcast start with 4, matching the swatch name
            // Swatch_0_4, followed by zeros.
            Assert.Equal(new[] { 4, 0, 0, 0, 0 }, mine.Ints.Skip(1).Take(5).ToArray());
            // The context is split on '|': element 0 is the host id, element 1 the lobby id, and
            // element 2 the roster epoch reused below.
            string[] context = mine.Strings[0].Split('|');
            Assert.Equal("100", context[0]);
            Assert.Equal(SteamManager.Instance.currentLobby.Id.Value.ToString(), context[1]);

            // Client 201 picks skin 3 under the host's roster epoch; a request with a stale epoch is answered with the current one.
            SteamNetworking.SendP2PPacketFrom(201UL, LobbyKit.HostId, LobbyKit.Envelope(LobbyKit.ToServer, "muck.expansionpack.lobbyavatar.server", "ServerHandleLobbyAvatar",
                new[] { 2, 1, 0, 0, 0, 1 }, context[1] + "|1"), 1);
            Scene.Step();
            // A request carrying epoch 1 is stale. The host replies with kind 3 and the current
            // lobby|epoch, and skin 1 stays unchanged.
            Assert.Contains(LobbyKit.Envelopes(201UL, 0), e => e.Name == "ClientHandleLobbyAvatar" && e.Ints[0] == 3 && e.Strings[0] == context[1] + "|" + context[2]);
            Assert.NotEqual(Purple, Skin(1).color);

            // After a pick, 201 leaves and rejoins with a restarted game, whose requests count from 1 again.
            SteamNetworking.SendP2PPacketFrom(201UL, LobbyKit.HostId, LobbyKit.Envelope(LobbyKit.ToServer, "muck.expansionpack.lobbyavatar.server", "ServerHandleLobbyAvatar",
                new[] { 2, 5, 0, 0, 0, 5 }, context[1] + "|" + context[2]), 1);
            Scene.Step();
            // With the current epoch the request is applied, and this one turns slot 1 teal.
            Assert.Equal(Teal, Skin(1).color);
            SteamLobby.Instance.RemovePlayerFromLobby(new Friend(201UL));
            SteamLobby.Instance.AddPlayerToLobby(new Friend(201UL));
            LobbyKit.Hello(201UL, "0.1.88");
            // After the rejoin the request's trailing counter is 2, below the earlier 5, yet it is
            // still applied, so the counter restarts for a rejoined player.
            SteamNetworking.SendP2PPacketFrom(201UL, LobbyKit.HostId, LobbyKit.Envelope(LobbyKit.ToServer, "muck.expansionpack.lobbyavatar.server", "ServerHandleLobbyAvatar",
                new[] { 2, 3, 0, 0, 0, 2 }, context[1] + "|" + context[2]), 1);
            Scene.Step();
            Assert.Equal(Purple, Skin(1).color);
            LobbyKit.Sent theirs = LobbyKit.Envelopes(201UL, 0).Last(e => e.Name == "ClientHandleLobbyAvatar" && e.Ints[0] == 2 && e.Strings[0].StartsWith("201|"));
            Assert.Equal(3, theirs.Ints[1]);
            Assert.Equal(1, theirs.Ints[5]);

            SteamLobby.Instance.StartGame();
            // Server.clients already carries the purple choice immediately after StartGame, before
            // any step.
            Assert.Equal(Purple, Server.clients[1].player.color);
            Scene.Step(2);
            Assert.Equal(Blue, GameManager.players[0].color);
            Assert.Equal(Purple, GameManager.players[1].color);
            GameManager.players[1].color = Color.black;
            // After being overwritten with black, the player's colour must be restored to purple
            // within 40 steps.
            Scene.Step(40);
            Assert.Equal(Purple, GameManager.players[1].color);
        }
    }
}
