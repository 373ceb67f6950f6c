using System.Collections.Generic;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckExpansionPack.Tests
{
    /// <summary>Lobby-area setup for the lobby tests: a fresh menu scene, a host or joined client, pack envelopes in and out.</summary>
    internal static class LobbyKit
    {
        /// <summary>
        /// Envelopes keeps only packets with the ids ToClient and ToServer and skips every other
        /// packet.
        /// </summary>
        public const ulong HostId = 100UL;
        public const int ToClient = 1950101;
        public const int ToServer = 1950102;

        /// <summary>A new menu scene, loaded as the game loads it, with the local user set.</summary>
        public static GameObject Menu(ulong localId, string name)
        {
            // The extra step lets the cleared scene settle. Draining every id used here stops
            // packets queued by an earlier test from reaching this one.
            Scene.Clear();
            Scene.Step();
            Drain(localId, HostId, 201UL, 202UL, 203UL);
            // The local user is set before Scene.Load so the menu starts with it.
            SteamClient.SteamId = localId;
            SteamClient.Name = name;
            SteamClient.IsValid = true;
            Scene.Load(0);
            return GameObject.Find("Menu");
        }

        /// <summary>The local user (100) hosts through the game's Host button path; remotes 201.. join.</summary>
        public static void Host(int remotes, bool verified = true)
        {
            Menu(HostId, "Host");
            SteamManager.Instance.StartLobby();
            for (int i = 0; i < remotes; i++)
            {
                // Remote ids count up from 201. With verified false no hello is sent, so they stay
                // unverified.
                SteamLobby.Instance.AddPlayerToLobby(new Friend(201UL + (ulong)i));
                if (verified)
                {
                    Hello(201UL + (ulong)i, "0.1.88");
                }
            }

            // One step lets the host process the queued hellos.
            Scene.Step();
        }

        /// <summary>A remote client's compatibility hello, as the pack's client sends it, with the given plugin version.</summary>
        public static void Hello(ulong from, string version)
        {
            MuckPackHandshakeDescriptor local = MuckPackHandshakePolicy.Create(version);
            SteamNetworking.SendP2PPacketFrom(from, HostId, Envelope(ToServer, "daltetra.handshake", "hello",
                new[] { local.ProtocolVersion, local.CheckpointVersion }, local.PluginVersion, local.ItemCatalogFingerprint), 1);
        }

        /// <summary>The local user (201) has joined the lobby of 100.</summary>
        public static void Join()
        {
            Menu(201UL, "Client");
            // The joined state is set directly on the managers instead of through a join request.
            Lobby lobby = Lobby.Create(HostId, 8);
            SteamManager.Instance.currentLobby = lobby;
            SteamManager.Instance.lobbyOwnerSteamId = HostId;
            SteamLobby.Instance.StartLobby(HostId, lobby);
            LobbyVisuals.Instance.OpenLobby(lobby);
            Scene.Step();
        }

        /// <summary>The local user (201) joins the lobby of 100 and gets its start packet.</summary>
        public static void JoinGame()
        {
            Join();
            StartPacket();
        }

        /// <summary>The host's start packet reaches the joined client (201), naming it player 1 after the host's 0: the game scene loads.</summary>
        public static void StartPacket()
        {
            using (var packet = new Packet(2))
            {
                foreach (int value in new[] { 1, 1234, 0, 0, 1, 0, 1, 2, 0 }) packet.Write(value);
                packet.Write("Host");
                packet.Write(1);
                packet.Write("Client");
                packet.WriteLength();
                SteamNetworking.SendP2PPacketFrom(HostId, 201UL, packet.ToArray(), 0);
            }
            // Three frames give the game scene time to load.
            Scene.Step(3);
        }

        /// <summary>Puts the pack settings and the static map size back as the plugin starts them, for the tests that follow.</summary>
        public static void RestoreDefaults()
        {
            MuckPackRuntime.ApplySettings(MuckPackSettings.CreateDefault(true), "config");
            MapGenerator.mapChunkSize = EvenBetterBiggerMapsPolicy.VanillaIslandSize;
        }

        public static void Drain(params ulong[] ids)
        {
            foreach (ulong id in ids)
            {
                for (int channel = 0; channel < 2; channel++)
                {
                    // Reading consumes each packet, so the loop runs until both channel queues are
                    // empty.
                    while (SteamNetworking.ReadP2PPacketSentTo(id, channel).HasValue)
                    {
                    }
                }
            }
        }

        public static byte[] Envelope(int packetId, string session, string name, int[] ints, params string[] strings)
        {
            using (var packet = new Packet(packetId))
            {
                // The header int and the 1 after it come before session and name. Envelopes skips
                // those two ints when it reads.
                packet.Write(0x4B4D5543);
                packet.Write(1);
                packet.Write(session);
                packet.Write(name);
                packet.Write(ints.Length);
                foreach (int value in ints)
                {
                    packet.Write(value);
                }

                packet.Write(strings.Length);
                foreach (string value in strings)
                {
                    packet.Write(value);
                }

                packet.WriteLength();
                return packet.ToArray();
            }
        }

        public sealed class Sent
        {
            public string Session;
            public string Name;
            public int[] Ints;
            public string[] Strings;
        }

        /// <summary>The pack envelopes queued for a Steam id on a channel (0 = to that client, 1 = to that server), in order.</summary>
        public static List<Sent> Envelopes(ulong to, int channel)
        {
            var result = new List<Sent>();
            // Reading removes what it returns, so each call sees only envelopes queued since the
            // previous read or Drain.
            for (P2Packet? p = SteamNetworking.ReadP2PPacketSentTo(to, channel); p.HasValue; p = SteamNetworking.ReadP2PPacketSentTo(to, channel))
            {
                using (var packet = new Packet(p.Value.Data))
                {
                    packet.ReadInt();
                    int id = packet.ReadInt();
                    if (id != ToClient && id != ToServer)
                    {
                        // Skipped packets have already been taken off the queue as well.
                        continue;
                    }

                    packet.ReadInt();
                    packet.ReadInt();
                    var sent = new Sent { Session = packet.ReadString(), Name = packet.ReadString() };
                    // Each count is read before its values, mirroring how Envelope writes them.
                    sent.Ints = Enumerable.Range(0, packet.ReadInt()).Select(_ => packet.ReadInt()).ToArray();
                    sent.Strings = Enumerable.Range(0, packet.ReadInt()).Select(_ => packet.ReadString()).ToArray();
                    result.Add(sent);
                }
            }

            return result;
        }

        public static Transform Panel()
        {
            return LobbySettings.Instance.transform.Find("MuckExpansionPack_LobbySettings");
        }

        /// <summary>The value control of the panel row with this label.</summary>
        public static GameObject Control(string label)
        {
            // Only a row with a Control child matches, which skips other objects that share the
            // label name.
            Transform row = Panel().GetComponentsInChildren<Transform>(true).First(t => t.name == label && t.Find("Control") != null);
            return row.Find("Control").gameObject;
        }

        public static string Shown(string label)
        {
            TMP_InputField input = Control(label).GetComponent<TMP_InputField>();
            return input != null ? input.text : Control(label).transform.Find("Value").GetComponent<TextMeshProUGUI>().text;
        }

        public static void Type(string label, string text)
        {
            TMP_InputField input = Control(label).GetComponent<TMP_InputField>();
            input.text = text;
            // Setting text does not raise onEndEdit, so it is invoked to run the commit path.
            input.onEndEdit.Invoke(text);
        }

        public static void Click(string label)
        {
            Control(label).GetComponent<Button>().onClick.Invoke();
        }
    }
}
