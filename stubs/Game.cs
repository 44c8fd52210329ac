// Stand-in for the game's own assemblies: the components the plugin reads and writes, the
// vanilla systems it hooks (doing no more than the plugin needs), the server chat utility and
// the client localization table. Not the game: no gameplay runs here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ProjectM.CastleBuilding;
using ProjectM.CastleBuilding.Systems;
using ProjectM.Network;
using ProjectM.Shared;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Stunlock.Core
{
    public record struct PrefabGUID(int GuidHash);
}

namespace Stunlock.Network
{
    public record struct NetConnectionId(int Value);
}

namespace Stunlock.Localization
{
    /// <summary>The client's localization table: key to shown text, as the game loads it.</summary>
    public static class Localization
    {
        public static readonly Dictionary<string, string> _LocalizedStrings = new Dictionary<string, string>
        {
            ["6c0d7a52-4c8e-4a55-9a3f-2f1b8c0e4d11"] = "Requires an enclosed room with matching floor.",
            ["0f3b2d6e-8a41-4c7d-b5e2-7d9c1a3e5f22"] = "Shares its inventory with other containers in an enclosed room with Treasury floor.",
            ["a4e19c3b-5d27-4f80-8c61-3b2e9f7d1a33"] = "+25% speed inside an enclosed room with a roof.",
        };
    }
}

namespace ProjectM.Shared
{
    /// <summary>Buffer of the bonuses a station can grant.</summary>
    public struct StationBonusBuffer { public PrefabGUID Bonus; }
}

namespace ProjectM.Network
{
    public struct NetworkedEntity
    {
        public Entity _Entity;
        public static implicit operator NetworkedEntity(Entity e) => new NetworkedEntity { _Entity = e };
    }

    public struct User
    {
        public FixedString64Bytes CharacterName;
        public ulong PlatformId;
        public bool IsAdmin;
        public bool IsConnected;
    }

    public struct FromCharacter
    {
        public Entity User;
        public Entity Character;
    }

    /// <summary>A chat line a client sends; on the server it arrives beside a FromCharacter.</summary>
    public struct ChatMessageEvent { public FixedString512Bytes MessageText; }

    /// <summary>A chat line from the server: on the server addressed to one player, on the client received.</summary>
    public struct ChatMessageServerEvent
    {
        public FixedString512Bytes MessageText;
        public ulong ToPlatformId;
    }
}

namespace ProjectM
{
    public struct TilePosition
    {
        public int2 Tile;
        public byte HeightLevel;
    }

    public struct BoundsMinMax
    {
        public int2 Min;
        public int2 Max;
    }

    public struct TileBounds { public BoundsMinMax Value; }
    public struct UserOwner { public NetworkedEntity Owner; }
    public struct CastleHeart { public NetworkedEntity LastUserOwner; }
    public struct AchievementOwner { public NetworkedEntity Entity; }
    public struct AchievementClaimedElement { public PrefabGUID AchievementPrefabGuid; }

    public struct AchievementInProgressElement
    {
        public PrefabGUID AchievementPrefabGuid;
        public int CompletedAmount;
    }

    public static class ServerChatUtils
    {
        /// <summary>Queues a chat line to one player; the network delivers it to that player's client.</summary>
        public static void SendSystemMessageToClient(EntityManager entityManager, User user, ref FixedString512Bytes message)
        {
            Entity e = entityManager.CreateEntity(ComponentType.ReadWrite<ChatMessageServerEvent>());
            entityManager.SetComponentData(e, new ChatMessageServerEvent { MessageText = message, ToPlatformId = user.PlatformId });
        }
    }

    public sealed class PrefabLookupMap
    {
        public readonly Dictionary<PrefabGUID, string> Names = new Dictionary<PrefabGUID, string>();

        public bool TryGetFixedName(PrefabGUID guid, out FixedString128Bytes name)
        {
            bool found = Names.TryGetValue(guid, out string text);
            name = new FixedString128Bytes(text ?? "");
            return found;
        }
    }

    public class PrefabCollectionSystem : SystemBase
    {
        public PrefabLookupMap _PrefabLookupMap = new PrefabLookupMap();
        public override void OnUpdate() { }
    }

    /// <summary>Server: joins approved users; the network calls OnUserConnected for each.</summary>
    public class ServerBootstrapSystem : SystemBase
    {
        public struct ApprovedUser { public Entity UserEntity; }

        public NativeParallelHashMap<NetConnectionId, int> _NetEndPointToApprovedUserIndex = new NativeParallelHashMap<NetConnectionId, int>();
        public List<ApprovedUser> _ApprovedUsersLookup = new List<ApprovedUser>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUserConnected(NetConnectionId netConnectionId) { }

        /// <summary>A player the network let in: user and character entities, then OnUserConnected.</summary>
        public Entity ConnectUser(string name, ulong platformId, bool isAdmin)
        {
            var em = EntityManager;
            Entity user = em.CreateEntity(ComponentType.ReadWrite<User>());
            em.SetComponentData(user, new User { CharacterName = new FixedString64Bytes(name), PlatformId = platformId, IsAdmin = isAdmin, IsConnected = true });
            var id = new NetConnectionId(_ApprovedUsersLookup.Count + 1);
            _ApprovedUsersLookup.Add(new ApprovedUser { UserEntity = user });
            _NetEndPointToApprovedUserIndex[id] = _ApprovedUsersLookup.Count - 1;
            OnUserConnected(id);
            return user;
        }
    }

    /// <summary>Server chat: passes each player's chat line on to every connected player.</summary>
    public class ChatMessageSystem : SystemBase
    {
        public EntityQuery _ChatMessageQuery;
        private EntityQuery _users;

        public override void OnCreate()
        {
            _ChatMessageQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<FromCharacter>());
            _users = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<User>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var em = EntityManager;
            foreach (Entity e in _ChatMessageQuery.Entities.ToList())
            {
                User sender = em.GetComponentData<User>(em.GetComponentData<FromCharacter>(e).User);
                var line = new FixedString512Bytes($"{sender.CharacterName}: {em.GetComponentData<ChatMessageEvent>(e).MessageText}");
                Console.WriteLine("[chat] " + line);
                foreach (Entity u in _users.Entities.ToList())
                {
                    User user = em.GetComponentData<User>(u);
                    if (user.IsConnected) ServerChatUtils.SendSystemMessageToClient(em, user, ref line);
                }
                em.DestroyEntity(e);
            }
        }
    }

    /// <summary>Server achievements; progress is written by the game (here: by the host).</summary>
    public class AchievementSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }
    }

    /// <summary>Client: reads input each frame.</summary>
    public class GameplayInputSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }
    }

    /// <summary>The worlds the game creates, with their systems in update order.</summary>
    public static class GameWorlds
    {
        public static World CreateServer() => new World(
            new PrefabCollectionSystem(), new ChatMessageSystem(), new CastleBlockSystem(),
            new CastleBuildingWorkstationsSystem(), new AchievementSystem(), new ServerBootstrapSystem());

        public static World CreateClient() => new World(new ClientChatSystem(), new GameplayInputSystem());
    }

    /// <summary>
    /// Reports entities added, changed (their snapshot differs) or removed since the last Sync,
    /// as the vanilla systems' change queries do until the system has run. Disabled entities count.
    /// </summary>
    internal sealed class ChangeTracker
    {
        private readonly EntityManager _em;
        private readonly EntityQuery _all;
        private readonly Func<EntityManager, Entity, object> _snapshot;
        private Dictionary<Entity, object> _known = new Dictionary<Entity, object>();

        internal ChangeTracker(EntityManager em, Func<EntityManager, Entity, object> snapshot, params ComponentType[] types)
        {
            _em = em;
            _snapshot = snapshot;
            _all = em.CreateEntityQuery(new EntityQueryDesc { All = types, Options = EntityQueryOptions.IncludeDisabledEntities });
            Added = new EntityQuery(() => _all.Entities.Where(e => !_known.ContainsKey(e)));
            Changed = new EntityQuery(() => _all.Entities.Where(e => _known.TryGetValue(e, out object s) && !Equals(s, _snapshot(_em, e))));
            Removed = new EntityQuery(() =>
            {
                var current = _all.Entities.ToHashSet();
                return _known.Keys.Where(e => !current.Contains(e));
            });
        }

        internal EntityQuery Added { get; }
        internal EntityQuery Changed { get; }
        internal EntityQuery Removed { get; }
        internal IEnumerable<Entity> Known => _known.Keys;

        internal void Sync() => _known = _all.Entities.ToDictionary(e => e, e => _snapshot(_em, e));

        internal static ChangeTracker Floors(EntityManager em) => new ChangeTracker(em,
            (m, e) => (m.GetComponentData<TilePosition>(e), m.GetComponentData<CastleFloor>(e).FloorType),
            ComponentType.ReadOnly<CastleFloor>(), ComponentType.ReadOnly<TilePosition>());
    }
}

namespace ProjectM.CastleBuilding
{
    [Flags]
    public enum WorkstationLevel
    {
        None = 0,
        HasEnclosingRoom = 1,
        SpeedModifier = HasEnclosingRoom,
        HasMatchingFloor = 2,
        MatchingFloor = HasMatchingFloor,
        UnkRoomFlag = 4,
    }

    public enum CastleFloorTypes { None, Any, Blank, Dirt_01, Treasury, Forge, Workshop, Tannery }

    public struct CastleWorkstation
    {
        public WorkstationLevel WorkstationLevel;
        public CastleFloorTypes MatchingFloorType;
    }

    public struct CastleFloor { public CastleFloorTypes FloorType; }
    public struct CastleHeartConnection { public NetworkedEntity CastleHeartEntity; }
    public struct CastleSharedInventory { }
    public struct CastleRoomConnection { public NetworkedEntity RoomEntity; }
    public struct CastleRoom { public bool IsEnclosedRoom; }
    public struct CastleRoomFloorsBuffer { public NetworkedEntity FloorEntity; }

    /// <summary>Event entity: the level of this workstation was changed.</summary>
    public struct CastleWorkstationLevelModified { public Entity Workstation; }

    /// <summary>Key of one floor block: x, height level, z in blocks of TilesPerBlock tiles.</summary>
    public record struct CastleFloorBlock
    {
        public const int TilesPerBlock = 10;
        public int3 Value;

        public CastleFloorBlock(int x, int z, byte heightLevel) { Value = new int3(x, heightLevel, z); }

        public static CastleFloorBlock GetFloorBlock(int2 tile, byte heightLevel) =>
            new CastleFloorBlock(FloorDiv(tile.x), FloorDiv(tile.y), heightLevel);

        private static int FloorDiv(int tile) => (int)Math.Floor(tile / (double)TilesPerBlock);
    }

    /// <summary>Keeps _Floors (floor block to floor entity) in step with the floor entities.</summary>
    public class CastleBlockSystem : SystemBase
    {
        public NativeParallelHashMap<CastleFloorBlock, Entity> _Floors = new NativeParallelHashMap<CastleFloorBlock, Entity>();
        public FloorQueries _FloorQueries;
        private ChangeTracker _floors;

        public override void OnCreate()
        {
            _floors = ChangeTracker.Floors(EntityManager);
            _FloorQueries = new FloorQueries { AddedQuery = _floors.Added, UpdatedQuery = _floors.Changed, RemovedQuery = _floors.Removed };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            _floors.Sync();
            _Floors.Clear();
            foreach (Entity e in _floors.Known)
            {
                var tile = EntityManager.GetComponentData<TilePosition>(e);
                _Floors[CastleFloorBlock.GetFloorBlock(tile.Tile, tile.HeightLevel)] = e;
            }
        }
    }

    /// <summary>Vanilla workstation bookkeeping; reports floor, station and room changes until it has run.</summary>
    public class CastleBuildingWorkstationsSystem : SystemBase
    {
        public EntityQuery _AddedFloorsQuery, _MovedFloorsQuery, _AddedWorkstationsQuery, _MovedWorkstationsQuery,
            _RemovedWorkstationsQuery, _HandleRoomEventsQuery, _RecalculateWorkstationLevelQuery;
        private ChangeTracker _floors, _stations, _rooms;

        public override void OnCreate()
        {
            var em = EntityManager;
            _floors = ChangeTracker.Floors(em);
            _stations = new ChangeTracker(em, (m, e) => m.GetComponentData<TilePosition>(e),
                ComponentType.ReadOnly<CastleWorkstation>(), ComponentType.ReadOnly<TilePosition>());
            _rooms = new ChangeTracker(em, (m, e) => m.GetComponentData<CastleRoom>(e), ComponentType.ReadOnly<CastleRoom>());
            _AddedFloorsQuery = _floors.Added;
            _MovedFloorsQuery = _floors.Changed;
            _AddedWorkstationsQuery = _stations.Added;
            _MovedWorkstationsQuery = _stations.Changed;
            _RemovedWorkstationsQuery = _stations.Removed;
            _HandleRoomEventsQuery = _rooms.Changed;
            _RecalculateWorkstationLevelQuery = _rooms.Added;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            _floors.Sync();
            _stations.Sync();
            _rooms.Sync();
        }
    }
}

namespace ProjectM.CastleBuilding.Systems
{
    public struct FloorQueries
    {
        public EntityQuery AddedQuery;
        public EntityQuery UpdatedQuery;
        public EntityQuery RemovedQuery;
    }
}

namespace ProjectM.UI
{
    /// <summary>Client chat: shows each chat line that reached this client in the chat window.</summary>
    public class ClientChatSystem : SystemBase
    {
        public EntityQuery _ReceiveChatMessagesQuery;

        /// <summary>The chat window: lines shown to the player.</summary>
        public readonly List<string> ShownMessages = new List<string>();

        public override void OnCreate() =>
            _ReceiveChatMessagesQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (Entity e in _ReceiveChatMessagesQuery.Entities.ToList())
            {
                ShownMessages.Add(EntityManager.GetComponentData<ChatMessageServerEvent>(e).MessageText.ToString());
                EntityManager.DestroyEntity(e);
            }
        }
    }
}
