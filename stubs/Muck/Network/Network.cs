// Stand-in for Muck's networking, lobby and match classes (Packet, ClientSend, ServerSend, ServerHandle,
// ClientHandle, LocalClient, Server, Client, SteamLobby, SteamManager, SteamPacketManager, GameManager,
// GameSettings, PlayerManager, ...), written from how the mod calls them. Packets travel through the
// Steamworks stand-in's in-memory P2P: channel 0 carries packets to clients, channel 1 packets to the server.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

// A byte buffer: little-endian numbers, strings as an int byte count followed by UTF-8.
public class Packet : IDisposable
{
    private List<byte> buffer = new List<byte>();
    private int readPos;

    public Packet()
    {
    }

    public Packet(int _id)
    {
        Write(_id);
    }

    public Packet(byte[] _data)
    {
        SetBytes(_data);
    }

    public void SetBytes(byte[] _data)
    {
        Write(_data);
    }

    // Puts the byte count of the packet in front of it.
    public void WriteLength()
    {
        byte[] length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, buffer.Count);
        buffer.InsertRange(0, length);
    }

    public byte[] ToArray()
    {
        return buffer.ToArray();
    }

    public int Length()
    {
        return buffer.Count;
    }

    public int UnreadLength()
    {
        return Length() - readPos;
    }

    public void Write(byte[] _value)
    {
        buffer.AddRange(_value);
    }

    public void Write(int _value)
    {
        byte[] bytes = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, _value);
        buffer.AddRange(bytes);
    }

    public void Write(float _value)
    {
        byte[] bytes = new byte[4];
        BinaryPrimitives.WriteSingleLittleEndian(bytes, _value);
        buffer.AddRange(bytes);
    }

    public void Write(bool _value)
    {
        buffer.Add(_value ? (byte)1 : (byte)0);
    }

    public void Write(string _value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(_value);
        Write(bytes.Length);
        Write(bytes);
    }

    public void Write(Vector3 _value)
    {
        Write(_value.x);
        Write(_value.y);
        Write(_value.z);
    }

    public byte[] ReadBytes(int _length, bool _moveReadPos = true)
    {
        if (_length < 0 || readPos + _length > buffer.Count)
        {
            throw new Exception("Could not read " + _length + " bytes from the packet.");
        }
        byte[] value = buffer.GetRange(readPos, _length).ToArray();
        if (_moveReadPos)
        {
            readPos += _length;
        }
        return value;
    }

    public int ReadInt(bool _moveReadPos = true)
    {
        return BinaryPrimitives.ReadInt32LittleEndian(ReadBytes(4, _moveReadPos));
    }

    public float ReadFloat(bool _moveReadPos = true)
    {
        return BinaryPrimitives.ReadSingleLittleEndian(ReadBytes(4, _moveReadPos));
    }

    public string ReadString(bool _moveReadPos = true)
    {
        int start = readPos;
        string value = Encoding.UTF8.GetString(ReadBytes(ReadInt()));
        if (!_moveReadPos)
        {
            readPos = start;
        }
        return value;
    }

    public Vector3 ReadVector3(bool _moveReadPos = true)
    {
        int start = readPos;
        var value = new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        if (!_moveReadPos)
        {
            readPos = start;
        }
        return value;
    }

    public void Dispose()
    {
        buffer = new List<byte>();
        readPos = 0;
    }
}

// The game's packet ids.
internal enum ServerPackets
{
    welcome = 1,
    startGame = 2,
    hitPlayer = 10,
    playerDied = 11,
    revivePlayer = 12,
    pickupInteract = 13,
    dropItemAtPosition = 14,
    dropPowerupAtPosition = 15,
    spawnEffect = 16,
    newDay = 17,
    gameOver = 18,
    sendChatMessage = 19,
    mobSpawn = 30,
    mobMove = 31,
    mobSetDestination = 32,
    mobSetTarget = 33,
    mobAttack = 34,
    mobSpawnProjectile = 35,
    knockbackMob = 36
}

internal enum ClientPackets
{
    playerHp = 1,
    animationUpdate = 2,
    playerDamageMob = 3,
    playerHitObject = 4,
    playerHit = 5,
    interact = 6,
    chestUpdate = 7,
    spawnEffect = 8
}

public class ClientSend
{
    private const int ToServerChannel = 1;

    private static void SendTCPData(Packet _packet)
    {
        _packet.WriteLength();
        byte[] data = _packet.ToArray();
        SteamNetworking.SendP2PPacket(LocalClient.instance.serverHost, data, data.Length, ToServerChannel);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void PlayerHp(int hp, int maxHp)
    {
        using (Packet packet = new Packet((int)ClientPackets.playerHp))
        {
            packet.Write(hp);
            packet.Write(maxHp);
            SendTCPData(packet);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void AnimationUpdate(OnlinePlayer.SharedAnimation animation, bool b)
    {
        using (Packet packet = new Packet((int)ClientPackets.animationUpdate))
        {
            packet.Write((int)animation);
            packet.Write(b);
            SendTCPData(packet);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void PlayerDamageMob(int mobId, int damage, float sharpness, int hitEffect, Vector3 pos, int weaponType)
    {
        using (Packet packet = new Packet((int)ClientPackets.playerDamageMob))
        {
            packet.Write(mobId);
            packet.Write(damage);
            packet.Write(sharpness);
            packet.Write(hitEffect);
            packet.Write(pos);
            packet.Write(weaponType);
            SendTCPData(packet);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void PlayerHitObject(int damage, int objectID, int hitEffect, Vector3 pos, int weaponType)
    {
        using (Packet packet = new Packet((int)ClientPackets.playerHitObject))
        {
            packet.Write(damage);
            packet.Write(objectID);
            packet.Write(hitEffect);
            packet.Write(pos);
            packet.Write(weaponType);
            SendTCPData(packet);
        }
    }

    public static void Interact(int objectID)
    {
        using (Packet packet = new Packet((int)ClientPackets.interact))
        {
            packet.Write(objectID);
            SendTCPData(packet);
        }
    }

    public static void ChestUpdate(int chestId, int cellId, int itemId, int amount)
    {
        using (Packet packet = new Packet((int)ClientPackets.chestUpdate))
        {
            packet.Write(chestId);
            packet.Write(cellId);
            packet.Write(itemId);
            packet.Write(amount);
            SendTCPData(packet);
        }
    }

    public static void SpawnEffect(int effectId, Vector3 pos)
    {
        using (Packet packet = new Packet((int)ClientPackets.spawnEffect))
        {
            packet.Write(effectId);
            packet.Write(pos);
            SendTCPData(packet);
        }
    }
}

public class ServerSend
{
    private const int ToClientChannel = 0;

    private static void SendTCPData(int toClient, Packet packet)
    {
        foreach (KeyValuePair<ulong, int> member in SteamLobby.steamIdToClientId)
        {
            if (member.Value == toClient)
            {
                Send(member.Key, packet);
            }
        }
    }

    private static void SendTCPDataToAll(Packet packet)
    {
        foreach (ulong steamId in SteamLobby.steamIdToClientId.Keys.ToArray())
        {
            Send(steamId, packet);
        }
    }

    private static void SendTCPDataToAll(int exceptClient, Packet packet)
    {
        foreach (KeyValuePair<ulong, int> member in SteamLobby.steamIdToClientId.ToArray())
        {
            if (member.Value != exceptClient)
            {
                Send(member.Key, packet);
            }
        }
    }

    private static void Send(ulong steamId, Packet packet)
    {
        using (Packet framed = new Packet(packet.ToArray()))
        {
            framed.WriteLength();
            byte[] data = framed.ToArray();
            SteamNetworking.SendP2PPacket(steamId, data, data.Length, ToClientChannel);
        }
    }

    public static void Welcome(int toClient)
    {
        using (Packet packet = new Packet((int)ServerPackets.welcome))
        {
            packet.Write(toClient);
            SendTCPData(toClient, packet);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void StartGame(int playerLobbyId, GameSettings settings)
    {
        using (Packet packet = new Packet((int)ServerPackets.startGame))
        {
            packet.Write(playerLobbyId);
            packet.Write(settings.Seed);
            packet.Write((int)settings.gameMode);
            packet.Write((int)settings.friendlyFire);
            packet.Write((int)settings.difficulty);
            packet.Write(settings.gameLength);
            packet.Write(settings.multiplayer);
            packet.Write(Server.clients.Count);
            foreach (Client client in Server.clients.Values)
            {
                packet.Write(client.id);
                packet.Write(client.player.username);
            }
            SendTCPData(playerLobbyId, packet);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void HitPlayer(int fromClient, int damage, float hpRatioEstimate, int hurtPlayerId, int hitEffect, Vector3 pos)
    {
        using (Packet packet = new Packet((int)ServerPackets.hitPlayer))
        {
            packet.Write(fromClient);
            packet.Write(damage);
            packet.Write(hpRatioEstimate);
            packet.Write(hurtPlayerId);
            packet.Write(hitEffect);
            packet.Write(pos);
            SendTCPDataToAll(packet);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void PlayerDied(int deadPlayerId, Vector3 gravePos)
    {
        using (Packet packet = new Packet((int)ServerPackets.playerDied))
        {
            packet.Write(deadPlayerId);
            packet.Write(gravePos);
            SendTCPDataToAll(packet);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void RevivePlayer(int revivedId)
    {
        using (Packet packet = new Packet((int)ServerPackets.revivePlayer))
        {
            packet.Write(revivedId);
            SendTCPDataToAll(packet);
        }
    }

    public static void PickupInteract(int fromClient, int interactId)
    {
        using (Packet packet = new Packet((int)ServerPackets.pickupInteract))
        {
            packet.Write(fromClient);
            packet.Write(interactId);
            SendTCPDataToAll(packet);
        }
    }

    public static void DropItemAtPosition(int itemId, int amount, int objectID, Vector3 pos)
    {
        using (Packet packet = new Packet((int)ServerPackets.dropItemAtPosition))
        {
            packet.Write(itemId);
            packet.Write(amount);
            packet.Write(objectID);
            packet.Write(pos);
            SendTCPDataToAll(packet);
        }
    }

    public static void DropPowerupAtPosition(int powerupId, int objectID, Vector3 pos)
    {
        using (Packet packet = new Packet((int)ServerPackets.dropPowerupAtPosition))
        {
            packet.Write(powerupId);
            packet.Write(objectID);
            packet.Write(pos);
            SendTCPDataToAll(packet);
        }
    }

    public static void SpawnEffect(int effectId, Vector3 pos, int ignoreClient)
    {
        using (Packet packet = new Packet((int)ServerPackets.spawnEffect))
        {
            packet.Write(effectId);
            packet.Write(pos);
            SendTCPDataToAll(ignoreClient, packet);
        }
    }

    public static void NewDay(int day)
    {
        using (Packet packet = new Packet((int)ServerPackets.newDay))
        {
            packet.Write(day);
            SendTCPDataToAll(packet);
        }
    }

    public static void GameOver(int winnerId)
    {
        using (Packet packet = new Packet((int)ServerPackets.gameOver))
        {
            packet.Write(winnerId);
            SendTCPDataToAll(packet);
        }
    }

    public static void SendChatMessage(int fromClient, string username, string message)
    {
        using (Packet packet = new Packet((int)ServerPackets.sendChatMessage))
        {
            packet.Write(fromClient);
            packet.Write(username);
            packet.Write(message);
            SendTCPDataToAll(packet);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void MobSpawn(Vector3 pos, int mobType, int mobId, float multiplier, float bossMultiplier)
    {
        using (Packet packet = new Packet((int)ServerPackets.mobSpawn))
        {
            packet.Write(pos);
            packet.Write(mobType);
            packet.Write(mobId);
            packet.Write(multiplier);
            packet.Write(bossMultiplier);
            SendTCPDataToAll(packet);
        }
    }

    public static void MobMove(int mobId, Vector3 pos)
    {
        using (Packet packet = new Packet((int)ServerPackets.mobMove))
        {
            packet.Write(mobId);
            packet.Write(pos);
            SendTCPDataToAll(packet);
        }
    }

    public static void MobSetDestination(int mobId, Vector3 dest)
    {
        using (Packet packet = new Packet((int)ServerPackets.mobSetDestination))
        {
            packet.Write(mobId);
            packet.Write(dest);
            SendTCPDataToAll(packet);
        }
    }

    public static void SendMobTarget(int mobId, int targetId)
    {
        using (Packet packet = new Packet((int)ServerPackets.mobSetTarget))
        {
            packet.Write(mobId);
            packet.Write(targetId);
            SendTCPDataToAll(packet);
        }
    }

    public static void MobAttack(int mobId, int targetPlayerId, int attackAnimationIndex)
    {
        using (Packet packet = new Packet((int)ServerPackets.mobAttack))
        {
            packet.Write(mobId);
            packet.Write(targetPlayerId);
            packet.Write(attackAnimationIndex);
            SendTCPDataToAll(packet);
        }
    }

    public static void MobSpawnProjectile(Vector3 pos, Vector3 dir, float force, int itemId, int mobObjectId)
    {
        using (Packet packet = new Packet((int)ServerPackets.mobSpawnProjectile))
        {
            packet.Write(pos);
            packet.Write(dir);
            packet.Write(force);
            packet.Write(itemId);
            packet.Write(mobObjectId);
            SendTCPDataToAll(packet);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void KnockbackMob(int mobId, Vector3 dir)
    {
        using (Packet packet = new Packet((int)ServerPackets.knockbackMob))
        {
            packet.Write(mobId);
            packet.Write(dir);
            SendTCPDataToAll(packet);
        }
    }
}

// Server-side handlers: each reads its packet and does the plain thing on the server's state.
public class ServerHandle
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void PlayerDamageMob(int fromClient, Packet packet)
    {
        int mobId = packet.ReadInt();
        int damage = packet.ReadInt();
        float sharpness = packet.ReadFloat();
        int hitEffect = packet.ReadInt();
        Vector3 pos = packet.ReadVector3();
        packet.ReadInt();
        if (MobManager.Instance != null && MobManager.Instance.mobs.TryGetValue(mobId, out Mob mob) && mob != null)
        {
            mob.hitable.Hit(damage, sharpness, hitEffect, pos, fromClient);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void PlayerHitObject(int fromClient, Packet packet)
    {
        int damage = packet.ReadInt();
        int objectID = packet.ReadInt();
        int hitEffect = packet.ReadInt();
        Vector3 pos = packet.ReadVector3();
        packet.ReadInt();
        HitableResource resource = UnityEngine.Object.FindObjectsOfType<HitableResource>().FirstOrDefault(h => h.GetId() == objectID);
        if (resource != null)
        {
            resource.Hit(damage, 0f, hitEffect, pos, fromClient);
        }
    }

    public static void PlayerHit(int fromClient, Packet packet)
    {
        int damage = packet.ReadInt();
        int hurtPlayerId = packet.ReadInt();
        packet.ReadFloat();
        int hitEffect = packet.ReadInt();
        Vector3 pos = packet.ReadVector3();
        if (Server.clients.TryGetValue(hurtPlayerId, out Client client) && client.player != null && !client.player.dead)
        {
            int hpBefore = client.player.currentHp;
            int hpAfter = client.player.Damage(damage);
            ServerSend.HitPlayer(fromClient, damage, hpBefore > 0 ? Mathf.Clamp01((float)hpAfter / hpBefore) : 0f, hurtPlayerId, hitEffect, pos);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void ItemInteract(int fromClient, Packet packet)
    {
        int objectID = packet.ReadInt();
        SharedObject target = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().OfType<SharedObject>().FirstOrDefault(o => o.GetId() == objectID);
        if (target is Interactable interactable)
        {
            interactable.ServerExecute(fromClient);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void UpdateChest(int fromClient, Packet packet)
    {
        int chestId = packet.ReadInt();
        int cellId = packet.ReadInt();
        int itemId = packet.ReadInt();
        int amount = packet.ReadInt();
        if (ChestManager.Instance != null)
        {
            ChestManager.Instance.UpdateChest(chestId, cellId, itemId, amount);
        }
    }
}

// Client-side handlers.
public class ClientHandle
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Welcome(Packet packet)
    {
        LocalClient.instance.myId = packet.ReadInt();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void StartGame(Packet packet)
    {
        int myId = packet.ReadInt();
        int seed = packet.ReadInt();
        int gameMode = packet.ReadInt();
        int friendlyFire = packet.ReadInt();
        int difficulty = packet.ReadInt();
        int gameLength = packet.ReadInt();
        int multiplayer = packet.ReadInt();
        int count = packet.ReadInt();
        var roster = new List<KeyValuePair<int, string>>();
        for (int i = 0; i < count; i++)
        {
            roster.Add(new KeyValuePair<int, string>(packet.ReadInt(), packet.ReadString()));
        }
        LocalClient.instance.myId = myId;
        GameManager.gameSettings = new GameSettings(seed, gameMode, friendlyFire, difficulty, gameLength, multiplayer);
        GameManager.roster = roster;
        SceneManager.LoadScene(GameManager.GameSceneName);
    }
}

public class LocalClient : MonoBehaviour
{
    public delegate void PacketHandler(Packet packet);

    public static LocalClient instance;
    public static bool serverOwner;
    public static Dictionary<int, PacketHandler> packetHandlers = new Dictionary<int, PacketHandler>();

    public int myId;
    public SteamId serverHost;

    private void Awake()
    {
        instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void InitializeClientData()
    {
        packetHandlers = new Dictionary<int, PacketHandler>
        {
            { (int)ServerPackets.welcome, ClientHandle.Welcome },
            { (int)ServerPackets.startGame, ClientHandle.StartGame }
        };
    }
}

public class Server
{
    public delegate void PacketHandler(int fromClient, Packet packet);

    public static Dictionary<int, Client> clients = new Dictionary<int, Client>();
    public static Dictionary<int, PacketHandler> PacketHandlers = new Dictionary<int, PacketHandler>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void InitializeServerPackets()
    {
        PacketHandlers = new Dictionary<int, PacketHandler>
        {
            { (int)ClientPackets.playerDamageMob, ServerHandle.PlayerDamageMob },
            { (int)ClientPackets.playerHitObject, ServerHandle.PlayerHitObject },
            { (int)ClientPackets.playerHit, ServerHandle.PlayerHit },
            { (int)ClientPackets.interact, ServerHandle.ItemInteract },
            { (int)ClientPackets.chestUpdate, ServerHandle.UpdateChest }
        };
    }
}

public class Client
{
    public int id;
    public Player player;

    public Client(int id)
    {
        this.id = id;
    }
}

// Reads the P2P queue every frame and hands each packet to the client or server handler tables.
public class SteamPacketManager : MonoBehaviour
{
    private const int ToClientChannel = 0;
    private const int ToServerChannel = 1;

    private void Update()
    {
        for (P2Packet? p2Packet = SteamNetworking.ReadP2PPacket(ToClientChannel); p2Packet.HasValue; p2Packet = SteamNetworking.ReadP2PPacket(ToClientChannel))
        {
            HandlePacket(p2Packet, ToClientChannel);
        }
        for (P2Packet? p2Packet = SteamNetworking.ReadP2PPacket(ToServerChannel); p2Packet.HasValue; p2Packet = SteamNetworking.ReadP2PPacket(ToServerChannel))
        {
            HandlePacket(p2Packet, ToServerChannel);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void HandlePacket(P2Packet? p2Packet, int channel)
    {
        if (!p2Packet.HasValue)
        {
            return;
        }
        using (Packet packet = new Packet(p2Packet.Value.Data))
        {
            packet.ReadInt();
            int packetId = packet.ReadInt();
            if (channel == ToClientChannel)
            {
                if (LocalClient.packetHandlers.TryGetValue(packetId, out LocalClient.PacketHandler handler))
                {
                    handler(packet);
                }
            }
            else if (LocalClient.serverOwner
                && SteamLobby.steamIdToClientId.TryGetValue(p2Packet.Value.SteamId.Value, out int fromClient)
                && Server.PacketHandlers.TryGetValue(packetId, out Server.PacketHandler handler))
            {
                handler(fromClient, packet);
            }
        }
    }
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager Instance;

    public SteamId PlayerSteamId;
    public string PlayerSteamIdString;
    public string PlayerName;
    public Lobby currentLobby;
    public SteamId lobbyOwnerSteamId;
    public bool LobbyPartnerDisconnected;
    private Lobby hostedMultiplayerLobby;
    private SteamId originalLobbyOwnerId;

    private void Awake()
    {
        Instance = this;
        PlayerSteamId = SteamClient.SteamId;
        PlayerSteamIdString = SteamClient.SteamId.ToString();
        PlayerName = SteamClient.Name;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StartLobby()
    {
        Lobby? lobby = SteamMatchmaking.CreateLobbyAsync(8).Result;
        if (lobby.HasValue)
        {
            OnLobbyCreatedCallback(Result.OK, lobby.Value);
            OnLobbyEnteredCallback(lobby.Value);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnLobbyCreatedCallback(Result result, Lobby lobby)
    {
        if (result != Result.OK)
        {
            return;
        }
        lobby.SetPublic();
        lobby.SetJoinable(true);
        hostedMultiplayerLobby = lobby;
        originalLobbyOwnerId = PlayerSteamId;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnLobbyEnteredCallback(Lobby lobby)
    {
        currentLobby = lobby;
        lobbyOwnerSteamId = lobby.Owner.Id;
        SteamLobby.Instance.StartLobby(lobby.Owner.Id, lobby);
        if (LobbyVisuals.Instance != null)
        {
            LobbyVisuals.Instance.OpenLobby(lobby);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void leaveLobby()
    {
        currentLobby.Leave();
        currentLobby = default;
        lobbyOwnerSteamId = default;
        LocalClient.serverOwner = false;
        SteamLobby.steamIdToClientId.Clear();
        Server.clients.Clear();
    }
}

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;
    public static Dictionary<ulong, int> steamIdToClientId = new Dictionary<ulong, int>();

    private bool started;

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StartLobby(SteamId hostSteamId, Lobby lobby)
    {
        started = false;
        steamIdToClientId.Clear();
        Server.clients.Clear();
        LocalClient.instance.serverHost = hostSteamId;
        LocalClient.serverOwner = SteamManager.Instance != null && hostSteamId.Value == SteamManager.Instance.PlayerSteamId.Value;
        LocalClient.InitializeClientData();
        if (LocalClient.serverOwner)
        {
            Server.InitializeServerPackets();
            AddPlayerToLobby(new Friend(hostSteamId));
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void AddPlayerToLobby(Friend friend)
    {
        if (steamIdToClientId.ContainsKey(friend.Id.Value))
        {
            return;
        }
        int id = 0;
        while (steamIdToClientId.ContainsValue(id))
        {
            id++;
        }
        steamIdToClientId[friend.Id.Value] = id;
        if (LocalClient.serverOwner)
        {
            Server.clients[id] = new Client(id) { player = new Player { id = id, username = friend.Name, steamId = friend.Id } };
            ServerSend.Welcome(id);
        }
        if (LobbyVisuals.Instance != null)
        {
            LobbyVisuals.Instance.SpawnLobbyPlayer(friend);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RemovePlayerFromLobby(Friend friend)
    {
        if (steamIdToClientId.TryGetValue(friend.Id.Value, out int id))
        {
            steamIdToClientId.Remove(friend.Id.Value);
            Server.clients.Remove(id);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (!LocalClient.serverOwner || started)
        {
            return;
        }
        started = true;
        GameSettings settings = MakeSettings();
        foreach (int id in steamIdToClientId.Values.ToArray())
        {
            ServerSend.StartGame(id, settings);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private GameSettings MakeSettings()
    {
        return new GameSettings(FindSeed(), 0, 0, 0, 0, steamIdToClientId.Count > 1 ? 1 : 0);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private int FindSeed()
    {
        return new System.Random().Next();
    }
}

// Match settings. The per-difficulty tables are the game's content: a test fills them, indexed by Difficulty.
public class GameSettings
{
    public enum Difficulty { Easy, Normal, Gamer }
    public enum GameMode { Coop, Versus }
    public enum FriendlyFire { Off }

    public static int[] bossDays = new int[3];
    public static int[] dayLengths = new int[3];
    public static float[] chestPriceMultipliers = new float[3];

    public int Seed;
    public GameMode gameMode;
    public FriendlyFire friendlyFire;
    public Difficulty difficulty;
    public int gameLength;
    public int multiplayer;

    public GameSettings(int seed, int gameMode, int friendlyFire, int difficulty, int gameLength, int multiplayer)
    {
        Seed = seed;
        this.gameMode = (GameMode)gameMode;
        this.friendlyFire = (FriendlyFire)friendlyFire;
        this.difficulty = (Difficulty)difficulty;
        this.gameLength = gameLength;
        this.multiplayer = multiplayer;
    }

    public int BossDay()
    {
        return bossDays[(int)difficulty];
    }

    public int DayLength()
    {
        return dayLengths[(int)difficulty];
    }

    public float GetChestPriceMultiplier()
    {
        return chestPriceMultipliers[(int)difficulty];
    }
}

public class LobbyVisuals : MonoBehaviour
{
    public static LobbyVisuals Instance;

    public MenuUI menuUi;
    public GameObject[] lobbyPlayers = new GameObject[0];
    public TextMeshProUGUI[] playerNames = new TextMeshProUGUI[0];
    public LobbyPlayerName[] lobbyPlayerNames = new LobbyPlayerName[0];

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OpenLobby(Lobby lobby)
    {
        if (menuUi != null)
        {
            menuUi.JoinLobby();
        }
        // The lobby shows the players already in it.
        foreach (ulong member in SteamLobby.steamIdToClientId.OrderBy(pair => pair.Value).Select(pair => pair.Key).ToArray())
        {
            if (!lobbyPlayerNames.Any(name => name != null && name.gameObject.activeSelf && name.steamId.Value == member))
            {
                SpawnLobbyPlayer(new Friend(member));
            }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SpawnLobbyPlayer(Friend friend)
    {
        for (int i = 0; i < lobbyPlayers.Length; i++)
        {
            if (lobbyPlayers[i] == null || lobbyPlayers[i].activeSelf)
            {
                continue;
            }
            lobbyPlayers[i].SetActive(true);
            if (i < playerNames.Length && playerNames[i] != null)
            {
                playerNames[i].text = friend.Name;
            }
            if (i < lobbyPlayerNames.Length && lobbyPlayerNames[i] != null)
            {
                lobbyPlayerNames[i].steamId = friend.Id;
                lobbyPlayerNames[i].gameObject.SetActive(true);
            }
            return;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CloseLobby()
    {
        // Closing the lobby leaves the Steam lobby still held and shows the main menu again.
        if (SteamManager.Instance != null && SteamManager.Instance.currentLobby.Id.Value != 0)
        {
            SteamManager.Instance.leaveLobby();
        }
        if (menuUi != null && menuUi.lobbyUi != null)
        {
            menuUi.lobbyUi.SetActive(false);
        }
        if (menuUi != null && menuUi.mainUi != null)
        {
            menuUi.mainUi.SetActive(true);
        }
        for (int i = 0; i < lobbyPlayers.Length; i++)
        {
            if (lobbyPlayers[i] != null)
            {
                lobbyPlayers[i].SetActive(false);
            }
            if (i < playerNames.Length && playerNames[i] != null)
            {
                playerNames[i].text = string.Empty;
            }
            if (i < lobbyPlayerNames.Length && lobbyPlayerNames[i] != null)
            {
                lobbyPlayerNames[i].gameObject.SetActive(false);
            }
        }
    }
}

// The name tag of one lobby slot.
public class LobbyPlayerName : MonoBehaviour
{
    public SteamId steamId;
}

public class LobbySettings : MonoBehaviour
{
    public static LobbySettings Instance;

    public GameObject startButton;

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class MenuUI : MonoBehaviour
{
    public GameObject mainUi;
    public GameObject lobbyUi;
    public GameObject startBtn;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StartLobby()
    {
        SteamManager.Instance.StartLobby();
    }

    public void JoinLobby()
    {
        if (mainUi != null)
        {
            mainUi.SetActive(false);
        }
        if (lobbyUi != null)
        {
            lobbyUi.SetActive(true);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LeaveLobby()
    {
        BackToMainMenu();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LeaveGame()
    {
        BackToMainMenu();
    }

    private void BackToMainMenu()
    {
        SteamManager.Instance.leaveLobby();
        if (LobbyVisuals.Instance != null)
        {
            LobbyVisuals.Instance.CloseLobby();
        }
        if (lobbyUi != null)
        {
            lobbyUi.SetActive(false);
        }
        if (mainUi != null)
        {
            mainUi.SetActive(true);
        }
    }
}

public class GameManager : MonoBehaviour
{
    // No state is named before a match: the default (0) is neither.
    public enum GameState { Game = 1, GameOver }

    public static GameManager instance;
    public static GameSettings gameSettings;
    public static GameState state;
    public static Dictionary<int, PlayerManager> players = new Dictionary<int, PlayerManager>();
    // The scene the start packet loads, and the players it names, spawned when that scene's GameManager starts.
    public const string GameSceneName = "Game";
    internal static List<KeyValuePair<int, string>> roster = new List<KeyValuePair<int, string>>();

    public LayerMask whatIsGround;
    public int currentDay;
    public bool boatLeft;
    public bool powerupsPickedup;
    public int winnerId;
    public DayUi dayUi;
    public GameObject gameoverUi;
    public GenerateNavmesh generateNavmesh;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        players.Clear();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start()
    {
        foreach (KeyValuePair<int, string> player in roster)
        {
            SpawnPlayer(player.Key, player.Value);
        }
        // The match begins once the scene has started.
        Invoke(nameof(StartGame), 0f);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        state = GameState.Game;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SpawnPlayer(int id, string username)
    {
        bool local = LocalClient.instance != null && id == LocalClient.instance.myId;
        // The local player is the scene's own player body; the others get a body of their own.
        var go = local && PlayerMovement.Instance != null ? PlayerMovement.Instance.gameObject : new GameObject("Player " + id);
        PlayerManager player = go.AddComponent<PlayerManager>();
        player.id = id;
        player.username = username;
        if (!local)
        {
            player.onlinePlayer = go.AddComponent<OnlinePlayer>();
        }
        players[id] = player;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void KillPlayer(int id)
    {
        if (players.TryGetValue(id, out PlayerManager player) && player != null)
        {
            player.dead = true;
            player.deaths++;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RespawnPlayer(int id)
    {
        if (players.TryGetValue(id, out PlayerManager player) && player != null)
        {
            player.dead = false;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Vector3 GetGravePosition(int playerId)
    {
        return players.TryGetValue(playerId, out PlayerManager player) && player != null ? player.transform.position : Vector3.zero;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateDay(int day)
    {
        currentDay = day;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float MobDamageMultiplier()
    {
        return 1f;
    }

    public float MobHpMultiplier()
    {
        return 1f;
    }

    public void GameOver(int winnerId, float delay)
    {
        state = GameState.GameOver;
        this.winnerId = winnerId;
        Invoke(nameof(ShowEndScreen), delay);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ShowEndScreen()
    {
        if (gameoverUi != null)
        {
            gameoverUi.SetActive(true);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LeaveGame()
    {
        if (SteamManager.Instance != null)
        {
            SteamManager.Instance.leaveLobby();
        }
        ReturnToMenu();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReturnToMenu()
    {
        players.Clear();
        SceneManager.LoadScene(0);
    }

    public static int GetSeed()
    {
        return gameSettings.Seed;
    }
}

public class PlayerManager : MonoBehaviour
{
    public int id;
    public string username;
    public Color color;
    public bool dead;
    public bool disconnected;
    public int deaths;
    public int ping;
    public OnlinePlayer onlinePlayer;
    public Hitable hitable;
    private Vector3 desiredPosition;

    public void SetDesiredPosition(Vector3 position)
    {
        desiredPosition = position;
    }

    public Collider GetCollider()
    {
        return GetComponent<Collider>();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class OnlinePlayer : MonoBehaviour
{
    public enum SharedAnimation { Attack }

    public GameObject weapon;
    public int currentWeaponId;
    public Rigidbody rb;
    public Animator animator;
    public bool grounded;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateWeapon(int objectID)
    {
        currentWeaponId = objectID;
    }
}

// The day banner of the match UI.
public class DayUi : MonoBehaviour
{
    public AudioSource sfx;
}

public class Settings : MonoBehaviour
{
    public GameObject backBtn;
    public SliderSetting fov;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

// The player's current video/game settings.
public class CurrentSettings : MonoBehaviour
{
    public static CurrentSettings Instance;
    public float fov = 90f;

    private void Awake()
    {
        Instance = this;
    }
}

// One slider row of the settings menu.
public class SliderSetting : MonoBehaviour
{
    public SettingSlider slider;
}

public class SettingSlider : MonoBehaviour
{
    public float maxValue;
}

public class GameoverUI : MonoBehaviour
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
    }
}

public class BossUI : MonoBehaviour
{
    public static BossUI Instance;

    public Mob currentBoss;
    public TextMeshProUGUI bossName;
    public TextMeshProUGUI hpText;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetBoss(Mob b)
    {
        currentBoss = b;
    }
}

public class MusicController : MonoBehaviour
{
    public static MusicController Instance;

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PlaySong()
    {
    }

    public void StopSong(float fadeTime)
    {
    }
}

public class ButtonSfx : MonoBehaviour, IPointerClickHandler
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnPointerClick(PointerEventData eventData)
    {
    }
}

// The object that carries the game's networking components across scenes.
public class NetworkController : MonoBehaviour
{
    public static NetworkController Instance;

    private void Awake()
    {
        Instance = this;
    }
}

public class ChatBox : MonoBehaviour
{
    public static ChatBox Instance;

    public TextMeshProUGUI messages;

    private void Awake()
    {
        Instance = this;
    }

    public void AppendMessage(int fromUser, string message, string fromUsername)
    {
        if (messages != null)
        {
            messages.text += (string.IsNullOrEmpty(fromUsername) ? string.Empty : fromUsername + ": ") + message + "\n";
        }
    }

    // Posts a line from the local player into the chat.
    public new void SendMessage(string message)
    {
        // In this stub the line only reaches this player's own chat box, and nothing is sent to
        // the server or to the other players.
        AppendMessage(LocalClient.instance != null ? LocalClient.instance.myId : -1, message, SteamManager.Instance != null ? SteamManager.Instance.PlayerName : string.Empty);
    }
}

public class StatusMessage : MonoBehaviour
{
    public static StatusMessage Instance;

    public TextMeshProUGUI text;

    private void Awake()
    {
        Instance = this;
    }

    public void DisplayMessage(string message)
    {
        if (text != null)
        {
            text.text = message;
        }
    }
}

public class LoadingScreen : MonoBehaviour
{
    public static LoadingScreen Instance;

    public TextMeshProUGUI text;

    private void Awake()
    {
        Instance = this;
    }

    public void SetText(string message, float progress)
    {
        if (text != null)
        {
            text.text = message;
        }
    }

    public void Show(float fadeTime)
    {
        gameObject.SetActive(true);
    }

    public void Hide(float fadeTime)
    {
        Invoke(nameof(HideStuff), fadeTime);
    }

    private void HideStuff()
    {
        gameObject.SetActive(false);
    }
}

// Screen fades only draw; the stand-in draws nothing.
public class FadeScreen : MonoBehaviour
{
    public static FadeScreen Instance;

    private void Awake()
    {
        Instance = this;
    }

    public void StartFade(float targetAlpha, float duration)
    {
    }
}

// Menu and HUD sounds; the stand-in plays nothing.
public class UiSfx : MonoBehaviour
{
    public static UiSfx Instance;

    public AudioSource audio;

    private void Awake()
    {
        Instance = this;
    }

    public void PlayPickup()
    {
    }

    public void PlayTaskComplete()
    {
    }
}

// Steam achievements; the stand-in has no achievement store.
public class AchievementManager : MonoBehaviour
{
    public static AchievementManager Instance;

    private void Awake()
    {
        Instance = this;
    }

    public void PickupPowerup(string powerupName)
    {
    }

    public void LeaveMuck()
    {
    }
}
