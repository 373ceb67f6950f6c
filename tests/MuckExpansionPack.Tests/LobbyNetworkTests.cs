/*
 * Covers the pack's lobby networking from both ends: a host answering compatibility hellos and
 * gating StartGame on them, a joined client resending its hello until it is answered, and the
 * transport dropping envelopes from the wrong sender or channel. Each test builds a fresh menu
 * scene through LobbyKit.Host or LobbyKit.Join, injects packets with
 * SteamNetworking.SendP2PPacketFrom, advances frames with Scene.Step, then inspects the outgoing
 * queue with LobbyKit.Envelopes. That read empties the queue, so a later read sees only packets
 * queued since the last one, and Drain is used before an assertion that must not see older
 * traffic.
 */
using System.Linq;
using BepInEx.Logging;
using Steamworks;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>
    /// Sharing GameCollection with the other game tests makes xUnit run them one after another,
    /// which matters because they all drive the same static game state.
    /// </summary>
    [Collection(GameCollection.Name)]
    public sealed class LobbyNetworkTests
    {
        // The host answers each hello and refuses to start while a client is unverified or different.
        [Fact]
        public void HostAnswersHelloAndBlocksStartUntilAllClientsMatch()
        {
            // With verified false, remotes 201, 202 and 203 join without any hello, so the host
            // starts with all three unverified.
            LobbyKit.Host(3, verified: false);
            // Clears whatever hosting queued for the remotes, so the Single calls below find
            // exactly one result each.
            LobbyKit.Drain(201UL, 202UL, 203UL);
            LobbyKit.Hello(201UL, "0.1.88");
            // 202 reports a different plugin version, so its descriptor differs from the host's,
            // and 203 never says hello at all.
            LobbyKit.Hello(202UL, "0.1.87");
            Scene.Step();

            // Results go to each client on channel 0: Ints[0] is 1 for accepted and 0 for
            // rejected, and Strings[0] holds the reason.
            LobbyKit.Sent accepted = LobbyKit.Envelopes(201UL, 0).Single(e => e.Name == "result");
            LobbyKit.Sent rejected = LobbyKit.Envelopes(202UL, 0).Single(e => e.Name == "result");
            Assert.Equal(1, accepted.Ints[0]);
            Assert.Equal(0, rejected.Ints[0]);
            Assert.Equal("DalteTra version or item catalog does not match the host.", rejected.Strings[0]);

            SteamLobby.Instance.StartGame();
            // The refusal names every blocker in lobby order with its player number and Steam id,
            // while the verified 201 is not listed.
            Assert.Equal("Cannot start: player 2 (202) has a different DalteTra build; player 3 (203) has not completed the mod handshake", StatusMessage.Instance.text.text);
            // A start sends ClientHandlePackSettings with slot 31 filled, whereas live panel
            // updates carry int.MinValue there, so this shows that no start broadcast went out.
            Assert.DoesNotContain(LobbyKit.Envelopes(201UL, 0), e => e.Name == "ClientHandlePackSettings" && e.Ints[31] != int.MinValue);

            // Removing 202 and verifying 203 clears both blockers, so the second StartGame goes
            // through.
            SteamLobby.Instance.RemovePlayerFromLobby(new Friend(202UL));
            LobbyKit.Hello(203UL, "0.1.88");
            Scene.Step();
            // Empties 201's queue so the Contains below can only match what this start sent.
            LobbyKit.Drain(201UL);
            SteamLobby.Instance.StartGame();
            Assert.Contains(LobbyKit.Envelopes(201UL, 0), e => e.Name == "ClientHandlePackSettings" && e.Ints[31] != int.MinValue);
        }

        // Client side: hello on opening the lobby, retried each second until the host answers; a rejection is shown.
        [Fact]
        public void ClientSendsHelloUntilTheHostAnswers()
        {
            // Opening the lobby queues the hello to the host on channel 1, the to-server channel.
            LobbyKit.Join();
            LobbyKit.Sent hello = LobbyKit.Envelopes(LobbyKit.HostId, 1).Single(e => e.Name == "hello");
            // The expected ints and strings are built from the plugin's own version, the same way
            // the client builds its hello.
            MuckPackHandshakeDescriptor local = MuckPackHandshakePolicy.Create(MuckExpansionPackPlugin.PluginVersion);
            Assert.Equal(new[] { local.ProtocolVersion, local.CheckpointVersion }, hello.Ints);
            Assert.Equal(new[] { local.PluginVersion, local.ItemCatalogFingerprint }, hello.Strings);

            // The resend is timed: after 30 more steps nothing has gone out, and after 40 more
            // exactly one hello has.
            Scene.Step(30);
            Assert.DoesNotContain(LobbyKit.Envelopes(LobbyKit.HostId, 1), e => e.Name == "hello");
            Scene.Step(40);
            Assert.Single(LobbyKit.Envelopes(LobbyKit.HostId, 1), e => e.Name == "hello");

            // A rejection result from the host, with Ints[0] set to 0 and the reason in the first
            // string.
            SteamNetworking.SendP2PPacketFrom(LobbyKit.HostId, 201UL, LobbyKit.Envelope(LobbyKit.ToClient, "daltetra.handshake", "result", new[] { 0 }, "Different build."), 0);
            // 120 steps is longer than the resend gap seen above, so the missing hello shows the
            // answer stopped the retries.
            Scene.Step(120);
            Assert.Equal("Different build.", StatusMessage.Instance.text.text);
            Assert.DoesNotContain(LobbyKit.Envelopes(LobbyKit.HostId, 1), e => e.Name == "hello");
        }

        // Named packets travel in the two envelope ids; a client takes them only from the host, the host only from members on the right channel.
        [Fact]
        public void TransportDropsPacketsFromTheWrongSender()
        {
            LobbyKit.Join();
            int islandBefore = MuckPackRuntime.CurrentSettings.MapSettings.IslandSize;
            // Slot 9 holds the island size and is raised by 7 (241 becomes 248, for example), and
            // the four trailing values end in int.MinValue, the same form as a live host update.
            int[] ints = MuckPackSettings.CreateDefault(true).ToPacketInts().Select((v, i) => i == 9 ? islandBefore + 7 : v).Concat(new[] { 1, 0, 0, int.MinValue }).ToArray();
            byte[] settings = LobbyKit.Envelope(LobbyKit.ToClient, "muck.expansionpack.settings.client", "ClientHandlePackSettings", ints, "");
            // Steam id 301 is not the lobby owner, so the client drops the packet and the island
            // size stays unchanged.
            SteamNetworking.SendP2PPacketFrom(301UL, 201UL, settings, 0);
            Scene.Step();
            Assert.Equal(islandBefore, MuckPackRuntime.CurrentSettings.MapSettings.IslandSize);
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("Rejected DalteTra packet from Steam ID 301: non-owner client packet sender"));
            SteamNetworking.SendP2PPacketFrom(LobbyKit.HostId, 201UL, settings, 0);
            // A vanilla welcome packet from the host sets the local client id to 5, showing that
            // the game's own packets still get through alongside the pack's.
            using (var welcome = new Packet(1))
            {
                welcome.Write(5);
                welcome.WriteLength();
                SteamNetworking.SendP2PPacketFrom(LobbyKit.HostId, 201UL, welcome.ToArray(), 0);
            }

            Scene.Step();
            Assert.Equal(islandBefore + 7, MuckPackRuntime.CurrentSettings.MapSettings.IslandSize);
            Assert.Equal(5, LocalClient.instance.myId);

            // Switches to the host side: Host rebuilds the menu scene with 201 joined and
            // verified.
            LobbyKit.Host(1);
            LobbyKit.Drain(201UL, 302UL);
            MuckPackHandshakeDescriptor local = MuckPackHandshakePolicy.Create("0.1.88");
            byte[] hello = LobbyKit.Envelope(LobbyKit.ToServer, "daltetra.handshake", "hello", new[] { local.ProtocolVersion, local.CheckpointVersion }, local.PluginVersion, local.ItemCatalogFingerprint);
            // 302 is not a lobby member, so it is refused even though it uses the right channel,
            // 1.
            SteamNetworking.SendP2PPacketFrom(302UL, LobbyKit.HostId, hello, 1);
            // 201 is a member but sends on channel 0, which is the to-client channel, so it is
            // refused for the channel.
            SteamNetworking.SendP2PPacketFrom(201UL, LobbyKit.HostId, hello, 0);
            Scene.Step();
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("Rejected DalteTra packet from Steam ID 302: unknown or unauthorized lobby client."));
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("Rejected DalteTra packet from Steam ID 201: wrong network channel."));
            Assert.Empty(LobbyKit.Envelopes(302UL, 0));
            // Neither rejected sender gets a result envelope.
            Assert.DoesNotContain(LobbyKit.Envelopes(201UL, 0), e => e.Name == "result");
            // The accepted settings changed the island size, so the shared settings and map size
            // are put back for the tests that follow.
            LobbyKit.RestoreDefaults();
        }
    }
}
