// The host's part, as BepInEx and the game would do it, and no more: loads the plugin as the
// server or as a client, builds the world, runs the frame loop and joins the processes through
// the stand-in loopback network.
//   server <configDir> <port> [adminPlatformId ...]
//   client <configDir> <port> <name> <platformId>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx;
using CastleFreedom;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Shared;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using Stunlock.Network;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Returns 2 when the arguments fit neither form and 0 after a normal stop. A client needs
    /// exactly five arguments. The server form passes the check from two arguments on, reads
    /// args[2] as the port and takes every later argument as an admin platform id.
    /// </summary>
    private static int Main(string[] args)
    {
        bool server = args.Length >= 2 && args[0] == "server";
        if (!server && !(args.Length == 5 && args[0] == "client"))
        {
            Console.Error.WriteLine("usage: server <configDir> <port> [adminPlatformId ...]\n       client <configDir> <port> <name> <platformId>");
            return 2;
        }
        int port = int.Parse(args[2]);
        Application.productName = server ? "VRisingServer" : "VRising";
        // Both must be set before the plugin is constructed. The BasePlugin constructor builds the
        // config file path from Paths.ConfigPath and the plugin GUID, and Load runs with the
        // product name already naming the role.
        Paths.ConfigPath = System.IO.Path.GetFullPath(args[1]);
        var plugin = new CastleFreedomPlugin();
        plugin.Load();

        // Input lines, one per chat message; end of input or Ctrl-C stops.
        var input = new ConcurrentQueue<string>();
        bool stop = false;
        // Cancelling the key press keeps the process alive, so Ctrl-C only ends the loop and the
        // unload and dispose steps below still run.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
        // Console.ReadLine blocks, so it runs on a background thread that cannot keep the process
        // open. Lines reach the frame loop through the concurrent queue, and a null line means end
        // of input and also stops.
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) input.Enqueue(line); stop = true; }) { IsBackground = true }.Start();

        World world = server ? GameWorlds.CreateServer() : GameWorlds.CreateClient();
        LoopbackServer host = null;
        LoopbackClient link = null;
        if (server)
        {
            // Every argument after the port must parse as a ulong. The set's Contains method is
            // handed to the server as the admin test for a platform id.
            var admins = args.Skip(3).Select(ulong.Parse).ToHashSet();
            BuildCastle(world);
            host = new LoopbackServer(world, port, admins.Contains);
            Console.WriteLine($"Server listening on 127.0.0.1:{port}; admins: {string.Join(", ", admins)}");
        }
        else
        {
            link = new LoopbackClient(world, port, args[3], ulong.Parse(args[4]));
        }

        var em = world.EntityManager;
        // Null in the server world, which GameWorlds.CreateServer builds without a
        // ClientChatSystem, so chat lines are only printed on the client.
        var chat = world.GetExistingSystemManaged<ClientChatSystem>();
        var levelEvents = em.CreateEntityQuery(ComponentType.ReadOnly<CastleWorkstationLevelModified>());
        var clock = Stopwatch.StartNew();
        // Count of chat-window lines already printed; the loop below prints only the lines past
        // it, so each line shows once.
        int shown = 0;
        // Client: the bonus tooltip texts the player sees, printed whenever one changes.
        var tooltips = new Dictionary<string, string>();
        // Prints each localization entry whose text is new or differs from the last text printed
        // for its key, and records it. The first call prints every entry, later calls only
        // changes, and the server prints none.
        void ShowTooltips()
        {
            if (server) return;
            foreach (var pair in Localization._LocalizedStrings)
                if (!tooltips.TryGetValue(pair.Key, out string seen) || seen != pair.Value)
                    Console.WriteLine("[tooltip] " + (tooltips[pair.Key] = pair.Value));
        }
        ShowTooltips();
        // Runs until input ends or Ctrl-C is pressed, or on a client until the link reports it
        // closed; the server has no link, so only stop ends it.
        while (!stop && !(link?.Closed ?? false))
        {
            while (input.TryDequeue(out string line))
            {
                // The server reads no chat from the console; its lines are dequeued and dropped so
                // the queue does not grow.
                if (server) continue;
                // Each line becomes a ChatMessageEvent entity in the client world for this frame's
                // systems to handle.
                Entity msg = em.CreateEntity(ComponentType.ReadWrite<ChatMessageEvent>());
                em.SetComponentData(msg, new ChatMessageEvent { MessageText = new Unity.Collections.FixedString512Bytes(line) });
            }
            // The links are pumped on both sides of world.Update: once before the systems run and
            // again after them, ahead of the sleep.
            host?.Pump();
            link?.Pump();
            // No engine drives Time here, so the frame count and the unscaled clock, in real
            // seconds since start, are advanced by hand before each update.
            Time.frameCount++;
            Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
            world.Update();
            host?.Pump();
            link?.Pump();
            if (chat != null)
                for (; shown < chat.ShownMessages.Count; shown++) Console.WriteLine("[chat] " + chat.ShownMessages[shown]);
            ShowTooltips();
            // Each level event is printed as the station's registered prefab name and its new
            // WorkstationLevel, then destroyed so it prints only once.
            var events = levelEvents.ToEntityArray(Unity.Collections.Allocator.Temp);
            for (int i = 0; i < events.Length; i++)
            {
                Entity station = em.GetComponentData<CastleWorkstationLevelModified>(events[i]).Workstation;
                string name = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap.Names[em.GetComponentData<PrefabGUID>(station)];
                Console.WriteLine($"[level] {name}: {em.GetComponentData<CastleWorkstation>(station).WorkstationLevel}");
                em.DestroyEntity(events[i]);
            }
            // About 30 frames a second.
            Thread.Sleep(33);
        }

        // Unload comes before the last tooltip pass, so text changed while unloading still prints,
        // and before the links are closed.
        plugin.Unload();
        ShowTooltips();
        host?.Dispose();
        link?.Dispose();
        return 0;
    }

    /// <summary>A castle heart owned by a user who has built a room, floors, stations and a Treasury chest.</summary>
    private static void BuildCastle(World world)
    {
        var em = world.EntityManager;
        // The owner's achievement record lives on a separate entity holding one claimed
        // achievement, reached from the user through AchievementOwner.
        Entity achievements = em.CreateEntity();
        em.AddBuffer<AchievementClaimedElement>(achievements).Add(new AchievementClaimedElement { AchievementPrefabGuid = new PrefabGUID(334973636) });
        Entity owner = em.CreateEntity();
        em.AddComponentData(owner, new User { CharacterName = new Unity.Collections.FixedString64Bytes("CastleOwner"), PlatformId = 1 });
        em.AddComponentData(owner, new AchievementOwner { Entity = achievements });
        // The heart names the same user both as its last owner and through UserOwner.
        Entity heart = em.CreateEntity();
        em.AddComponentData(heart, new CastleHeart { LastUserOwner = owner });
        em.AddComponentData(heart, new UserOwner { Owner = owner });

        // Floors sit at blocks 0, 1 and 2, that is tiles 0, 10 and 20; only the Workshop floor
        // belongs to the enclosed room.
        Floor(em, 0, CastleFloorTypes.Forge);
        Floor(em, 1, CastleFloorTypes.Treasury);
        Entity roomFloor = Floor(em, 2, CastleFloorTypes.Workshop);
        Entity room = em.CreateEntity();
        em.AddComponentData(room, new CastleRoom { IsEnclosedRoom = true });
        em.AddBuffer<CastleRoomFloorsBuffer>(room).Add(new CastleRoomFloorsBuffer { FloorEntity = roomFloor });

        var names = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap.Names;
        // Stations stand at tile y 2, which is block z 0, and at x 2, 12, 22 and 42. By tile/10
        // these fall on block 0 (Forge floor), block 1 (Treasury), block 2 (Workshop, in the room)
        // and block 4, where no floor lies, so the Tannery has neither floor nor room.
        Station(em, names, heart, "Forge", 2, CastleFloorTypes.Forge);
        Station(em, names, heart, "TreasuryChest", 12, CastleFloorTypes.Treasury, container: true);
        Entity bench = Station(em, names, heart, "Workbench_InRoom", 22, CastleFloorTypes.Workshop);
        // Only the workbench is connected to the room.
        em.AddComponentData(bench, new CastleRoomConnection { RoomEntity = room });
        Station(em, names, heart, "Tannery_BareGround", 42, CastleFloorTypes.Tannery);
    }

    /// <summary>One floor block at block x (10 tiles), height 0.</summary>
    private static Entity Floor(EntityManager em, int blockX, CastleFloorTypes type)
    {
        Entity floor = em.CreateEntity();
        em.AddComponentData(floor, new CastleFloor { FloorType = type });
        // Block 2 gives tile x 20; the tile's y, here 0, is the block's z.
        em.AddComponentData(floor, new TilePosition { Tile = new int2(blockX * CastleFloorBlock.TilesPerBlock, 0) });
        return floor;
    }

    private static Entity Station(EntityManager em, System.Collections.Generic.Dictionary<PrefabGUID, string> names, Entity heart, string name, int x, CastleFloorTypes floor, bool container = false)
    {
        // The GUID is the name's string hash. The name is stored under it in the prefab lookup
        // map, which is the only way back from the GUID to the name.
        var prefab = new PrefabGUID(name.GetHashCode());
        names[prefab] = name;
        Entity e = em.CreateEntity();
        em.AddComponentData(e, prefab);
        em.AddComponentData(e, new CastleWorkstation { MatchingFloorType = floor });
        em.AddComponentData(e, new TilePosition { Tile = new int2(x, 2) });
        // Bounds run from (x, 2) to (x + 3, 5), a footprint three tiles each way starting at the
        // station's tile.
        em.AddComponentData(e, new TileBounds { Value = new BoundsMinMax { Min = new int2(x, 2), Max = new int2(x + 3, 5) } });
        em.AddComponentData(e, new CastleHeartConnection { CastleHeartEntity = heart });
        // A container gets the CastleSharedInventory tag and no bonus buffer; every other station
        // gets a bonus buffer with one default element.
        if (container) em.AddComponent<CastleSharedInventory>(e);
        else em.AddBuffer<StationBonusBuffer>(e).Add(new StationBonusBuffer());
        return e;
    }
}
