// Stand-in for LabFusion, the multiplayer mod (and its game server, which is not rebuilt): a lobby joined as
// host or client, a relay that serialises each message with the mod's own Serialize and keeps the bytes,
// other players the host lists, player damage, ownership and networked spawns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

namespace LabFusion
{
    // The host's side of the lobby: joining, the other players, the friendly fire rule, what was sent,
    // and messages handed to the mod as if another player sent them.
    public static class Lobby
    {
        public static bool InLobby { get; private set; }
        public static bool IsHost { get; private set; }
        public static bool FriendlyFire { get; set; } = true;
        public static readonly List<(Type handler, byte[] bytes)> Sent = new List<(Type, byte[])>();
        private static int _echoed;

        public static void Join(bool host)
        {
            InLobby = true;
            IsHost = host;
            MelonLogger.Msg($"[LabFusion] joined a lobby as {(host ? "host" : "client")}");
        }

        public static void Leave()
        {
            InLobby = IsHost = false;
            FriendlyFire = true;
            Sent.Clear();
            _echoed = 0;
            foreach (var p in NetworkPlayer.Players) UnityEngine.Object.Destroy(p.RigRefs.Head.gameObject);
            NetworkPlayer.Players.Clear();
            IMarrowEntityExtender.Cache.Clear();
        }

        // Another player: their head there, full health.
        public static NetworkPlayer AddPlayer(byte id, string name, Vector3 head)
        {
            var go = new GameObject("Player " + name);
            go.transform.position = head;
            var np = new NetworkPlayer
            {
                PlayerID = new PlayerID(id, name),
                Username = name,
                RigRefs = new RigRefs { Head = go.transform, Health = go.AddComponent<Player_Health>() }
            };
            NetworkPlayer.Players.Add(np);
            return np;
        }

        // Bytes handed to a message handler as from that player.
        public static void Deliver(Type handler, byte[] bytes, byte sender)
        {
            if (ModuleMessageManager.Handlers.TryGetValue(handler, out var h)) h.Handle(new ReceivedMessage(sender, bytes));
        }

        // What this player sent since the last echo, handed back as if player 1 sent it.
        public static int Echo()
        {
            var todo = Sent.Skip(_echoed).ToList();
            _echoed = Sent.Count;
            foreach (var (handler, bytes) in todo) Deliver(handler, bytes, 1);
            return todo.Count;
        }

        // The spawn gun in a lobby: through Fusion.
        public static GameObject Spawn(string nameOrBarcode, Vector3 at) =>
            NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
            {
                Spawnable = LabFusion.Marrow.Pool.LocalAssetSpawner.CreateSpawnable(AssetWarehouse.Instance.Resolve(nameOrBarcode)),
                Position = at,
                Rotation = Quaternion.identity,
            });

        // Makes an object a networked entity owned by that player (a level prop, or a finished spawn).
        public static void Network(GameObject go, byte owner)
        {
            var entity = go.GetComponent<MarrowEntity>() ?? go.AddComponent<MarrowEntity>();
            if (go.GetComponent<MarrowBody>() == null) go.AddComponent<MarrowBody>();
            IMarrowEntityExtender.Cache.Add(entity, new NetworkEntity { OwnerID = owner });
        }
    }
}

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref int value);
        void SerializeValue(ref float value);
        void SerializeValue(ref Vector3 value);
        void SerializeValue(ref Quaternion value);
    }

    // Writes values into bytes, or reads them back in the same order.
    internal sealed class ByteSerializer : INetSerializer
    {
        private readonly BinaryWriter _w;
        private readonly BinaryReader _r;
        public ByteSerializer(Stream s, bool read) { if (read) _r = new BinaryReader(s); else _w = new BinaryWriter(s); }
        public bool IsReader => _r != null;

        public void SerializeValue(ref byte value) { if (IsReader) value = _r.ReadByte(); else _w.Write(value); }
        public void SerializeValue(ref bool value) { if (IsReader) value = _r.ReadBoolean(); else _w.Write(value); }
        public void SerializeValue(ref int value) { if (IsReader) value = _r.ReadInt32(); else _w.Write(value); }
        public void SerializeValue(ref float value) { if (IsReader) value = _r.ReadSingle(); else _w.Write(value); }
        public void SerializeValue(ref Vector3 value)
        {
            SerializeValue(ref value.x); SerializeValue(ref value.y); SerializeValue(ref value.z);
        }
        public void SerializeValue(ref Quaternion value)
        {
            SerializeValue(ref value.x); SerializeValue(ref value.y); SerializeValue(ref value.z); SerializeValue(ref value.w);
        }

        public static byte[] Write(INetSerializable data)
        {
            var ms = new MemoryStream();
            data.Serialize(new ByteSerializer(ms, false));
            return ms.ToArray();
        }

        public static T Read<T>(byte[] bytes) where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new ByteSerializer(new MemoryStream(bytes), true));
            return data;
        }
    }
}

namespace LabFusion.Network
{
    public class MessageRoute
    {
        public bool Reliable { get; }
        internal MessageRoute(bool reliable) { Reliable = reliable; }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute(true);
        public static readonly MessageRoute UnreliableToOtherClients = new MessageRoute(false);
    }

    public class ReceivedMessage
    {
        private readonly byte[] _bytes;
        public byte? Sender { get; }
        internal ReceivedMessage(byte? sender, byte[] bytes) { Sender = sender; _bytes = bytes; }
        public T ReadData<T>() where T : INetSerializable, new() => ByteSerializer.Read<T>(_bytes);
    }

    public static class MessageRelay
    {
        /// <summary>
        /// The route is ignored and nothing is sent. Outside a lobby the message is dropped, and
        /// inside one its bytes are only appended to Lobby.Sent.
        /// </summary>
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            if (!Lobby.InLobby) return;
            Lobby.Sent.Add((typeof(TMessage), ByteSerializer.Write(data)));
        }
    }

    public static class NetworkInfo
    {
        public static bool HasServer => Lobby.InLobby;
        public static bool IsHost => Lobby.IsHost;
    }

    public static class NetworkCombatManager
    {
        public static bool CanAttack(NetworkPlayer player) => Lobby.FriendlyFire;
    }

    public class SpawnData
    {
        public string Barcode;
    }

    public class SpawnResponseData
    {
        public byte OwnerID;
        public SpawnData SpawnData;
    }

    public class SpawnResponseMessage
    {
        // the spawn is done: the entity is networked, owned by whoever spawned it
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnSpawnFinished(SpawnResponseData data, Poolee poolee) => Lobby.Network(poolee.gameObject, data.OwnerID);
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);
        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        internal static readonly Dictionary<Type, ModuleMessageHandler> Handlers = new Dictionary<Type, ModuleMessageHandler>();
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() { Handlers[typeof(T)] = new T(); }
    }
}

namespace LabFusion.Player
{
    public class MetadataVariable
    {
        private readonly string _value;
        internal MetadataVariable(string value) { _value = value; }
        public string GetValue() => _value;
    }

    public class PlayerMetadata
    {
        public MetadataVariable Nickname { get; internal set; }
        public MetadataVariable Username { get; internal set; }
    }

    public class PlayerID
    {
        public byte SmallID { get; }
        public bool IsValid => true;
        public bool IsMe => SmallID == PlayerIDManager.LocalSmallID;
        public PlayerMetadata Metadata { get; }
        internal PlayerID(byte id, string name)
        {
            SmallID = id;
            Metadata = new PlayerMetadata { Nickname = new MetadataVariable(null), Username = new MetadataVariable(name) };
        }
    }

    public static class PlayerIDManager
    {
        /// <summary>
        /// Fixed at 0 for host and client alike, where Fusion uses the ID this player was given on
        /// joining the lobby.
        /// </summary>
        public static byte LocalSmallID => 0;
        public static PlayerID GetPlayerID(byte smallId) => NetworkPlayer.Players.FirstOrDefault(p => p.PlayerID.SmallID == smallId)?.PlayerID;
    }

    public static class PlayerDamageReceiver
    {
        public enum BodyPart { Head, Chest, Pelvis }
    }

    public enum PlayerActionType { Unknown }
}

namespace LabFusion.Entities
{
    public enum EntitySource { Player }

    public class RigRefs
    {
        public Transform Head;
        public Player_Health Health;
    }

    public class NetworkPlayer
    {
        // the other players in the lobby, as the host lists them
        public static readonly List<NetworkPlayer> Players = new List<NetworkPlayer>();

        public PlayerID PlayerID { get; internal set; }
        public string Username { get; internal set; }
        public RigRefs RigRefs { get; internal set; }
        public bool HasRig => RigRefs != null && RigRefs.Head;
    }

    public static class NetworkPlayerManager
    {
        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player)
        {
            player = NetworkPlayer.Players.FirstOrDefault(p => p.PlayerID.SmallID == smallId);
            return player != null;
        }
    }

    public class NetworkEntity
    {
        public byte? OwnerID { get; internal set; }
        public bool HasOwner => OwnerID.HasValue;
        public bool IsOwner => OwnerID == PlayerIDManager.LocalSmallID;
    }

    public static class NetworkEntityManager
    {
        // the owner hands it over at once
        public static void TakeOwnership(NetworkEntity entity) { entity.OwnerID = PlayerIDManager.LocalSmallID; }
    }

    public class FusionComponentCache<TKey, TValue> where TKey : class
    {
        private readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();
        public bool TryGet(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        internal void Add(TKey key, TValue value) { _items[key] = value; }
        internal void Clear() { _items.Clear(); }
    }

    public interface IMarrowEntityExtender
    {
        public static FusionComponentCache<MarrowEntity, NetworkEntity> Cache { get; } = new FusionComponentCache<MarrowEntity, NetworkEntity>();
    }
}

namespace LabFusion.Marrow.Pool
{
    public static class LocalAssetSpawner
    {
        public static Spawnable CreateSpawnable(string barcode) => new Spawnable { Barcode = barcode };
    }
}

namespace LabFusion.Senders
{
    public static class PlayerSender
    {
        public static void SendPlayerDamage(byte smallId, Attack attack, PlayerDamageReceiver.BodyPart part)
        {
            if (!NetworkPlayerManager.TryGetPlayer(smallId, out var p)) return;
            p.RigRefs.Health.TAKEDAMAGE(attack.damage);
            MelonLogger.Msg($"[LabFusion] {p.Username} took {attack.damage:0} damage ({p.RigRefs.Health.curr_Health:0} health left)");
        }

        /// <summary>
        /// Empty body: the action is neither sent nor recorded.
        /// </summary>
        public static void SendPlayerAction(PlayerActionType type, byte? otherPlayer = null) { }
    }
}

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        public struct SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public EntitySource SpawnSource;
        }

        // The server answers at once: the crate spawns here, then the spawn is finished for this player.
        public static GameObject Spawn(SpawnRequestInfo info)
        {
            var go = AssetWarehouse.Instance.Spawn(info.Spawnable.Barcode, info.Position, info.Rotation);
            if (go == null) throw new InvalidOperationException("no crate " + info.Spawnable.Barcode);
            SpawnResponseMessage.OnSpawnFinished(new SpawnResponseData { OwnerID = PlayerIDManager.LocalSmallID, SpawnData = new SpawnData { Barcode = info.Spawnable.Barcode } },
                                                 go.GetComponent<Poolee>());
            return go;
        }
    }
}
