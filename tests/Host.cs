/*
 * Plays the host game's part for one test. It gives each Host a fresh temporary config folder,
 * captures console output as Log, and sets Application.productName to pick the server or client
 * side. It then loads the plugin and only afterwards builds the matching world through GameWorlds.
 * Frames advances the static clock and updates the world; Edit rewrites a config value as an
 * editor would; Dispose unloads the plugin. The server helpers build owners, hearts, floors and
 * stations, join users, inject chat, and drain queued lines and level events. The client helpers
 * inject server lines and drain sent chat. Tests run one at a time because the console, clock,
 * product name and config path are all static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using CastleFreedom;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CastleFreedom.Tests
{
    /// <summary>Does the host's part for one test: loads the plugin, owns the world, runs frames.</summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// Saved so that Dispose can put back the writer that _log replaces.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        public readonly CastleFreedomPlugin Plugin;
        public readonly World World;
        public readonly string ConfigPath;

        /// <param name="fileText">Config file text present before Load, if any.</param>
        public Host(bool server, string fileText = null, string folder = "config")
        {
            // A new GUID folder for each host, so every test starts with no config file unless
            // fileText supplies one.
            ConfigPath = Path.Combine(Path.GetTempPath(), "cf-tests", Guid.NewGuid().ToString("N"), folder);
            Directory.CreateDirectory(ConfigPath);
            // Server and client read different file names; text written here exists before Load
            // reads it.
            string file = Path.Combine(ConfigPath, server ? "com.zenroVel.CastleFreedom.Server.cfg" : "com.zenroVel.CastleFreedom.cfg");
            if (fileText != null) File.WriteAllText(file, fileText);
            // Redirected before Load, so the plugin's load messages land in Log, as the client
            // config test checks.
            Console.SetOut(_log);
            // Set before Load; the value VRisingServer marks the dedicated server process.
            Application.productName = server ? "VRisingServer" : "VRising";
            Paths.ConfigPath = ConfigPath;
            Plugin = new CastleFreedomPlugin();
            Plugin.Load();
            // Built after Load, so each system's OnCreate runs with the plugin already loaded.
            World = server ? GameWorlds.CreateServer() : GameWorlds.CreateClient();
            ConfigFile = file;
        }

        public string ConfigFile { get; }
        public EntityManager Em => World.EntityManager;
        public string Log => _log.ToString();

        /// <summary>
        /// Each frame adds 0.1 s to the static unscaledTime, so fifteen frames move it by 1.5 s.
        /// The clock is never reset between hosts.
        /// </summary>
        public void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.unscaledTime += 0.1f;
                World.Update();
            }
        }

        /// <summary>Saves the config file with one value changed, as an editor would.</summary>
        public void Edit(string key, string value)
        {
            // Replaces only lines that begin with "key = ". If no line matches, the file is
            // rewritten unchanged, but its write time still moves.
            var lines = File.ReadAllLines(ConfigFile).Select(l => l.StartsWith(key + " = ") ? key + " = " + value : l);
            File.WriteAllLines(ConfigFile, lines);
            // Every save is stamped one second later than the previous one, so two edits made
            // without a frame between them still get distinct write times.
            File.SetLastWriteTimeUtc(ConfigFile, DateTime.UtcNow.AddSeconds(++_edits));
        }

        private int _edits;

        public void Dispose()
        {
            // The plugin is unloaded before the console is restored, so its unload output is also
            // captured.
            Plugin.Unload();
            Console.SetOut(_console);
        }

        // ----- server side -----

        public Entity Owner(params AchievementClaimedElement[] claimed)
        {
            // Owner's achievement entity, holding a claimed buffer with the given elements and an
            // empty in-progress buffer. The owner links to it through AchievementOwner and always
            // has PlatformId 9.
            Entity achievements = Em.CreateEntity();
            var buffer = Em.AddBuffer<AchievementClaimedElement>(achievements);
            foreach (var c in claimed) buffer.Add(c);
            Em.AddBuffer<AchievementInProgressElement>(achievements);
            Entity owner = Em.CreateEntity();
            Em.AddComponentData(owner, new User { CharacterName = new FixedString64Bytes("Owner"), PlatformId = 9 });
            Em.AddComponentData(owner, new AchievementOwner { Entity = achievements });
            return owner;
        }

        /// <summary>A castle heart owned by a user who has (or has not) built the first room.</summary>
        public Entity Heart(bool questDone = true)
        {
            // With questDone, the owner gets one claimed achievement; otherwise its claimed buffer
            // stays empty.
            Entity owner = questDone ? Owner(new AchievementClaimedElement { AchievementPrefabGuid = new PrefabGUID(334973636) }) : Owner();
            Entity heart = Em.CreateEntity();
            Em.AddComponentData(heart, new CastleHeart());
            Em.AddComponentData(heart, new UserOwner { Owner = owner });
            return heart;
        }

        /// <summary>One floor block (10 x 10 tiles) at block x, z.</summary>
        public Entity Floor(int blockX, int blockZ, CastleFloorTypes type)
        {
            Entity floor = Em.CreateEntity();
            Em.AddComponentData(floor, new CastleFloor { FloorType = type });
            // Block coordinates are scaled by 10 to tiles, so block (2, -1) lands on tile (20,
            // -10).
            Em.AddComponentData(floor, new TilePosition { Tile = new int2(blockX * 10, blockZ * 10) });
            return floor;
        }

        public Entity Station(Entity heart, int x, int y, CastleFloorTypes match, int width = 2, bool container = false)
        {
            Entity e = Em.CreateEntity();
            Em.AddComponentData(e, new CastleWorkstation { MatchingFloorType = match });
            Em.AddComponentData(e, new TilePosition { Tile = new int2(x, y) });
            // Bounds run from (x, y) to (x + width, y + 2); for example, x 3, y 4 and width 2 give
            // (3, 4) to (5, 6).
            Em.AddComponentData(e, new TileBounds { Value = new BoundsMinMax { Min = new int2(x, y), Max = new int2(x + width, y + 2) } });
            Em.AddComponentData(e, new CastleHeartConnection { CastleHeartEntity = heart });
            // A container gets the CastleSharedInventory tag instead of a StationBonusBuffer
            // holding one default element.
            if (container) Em.AddComponent<CastleSharedInventory>(e);
            else Em.AddBuffer<StationBonusBuffer>(e).Add(new StationBonusBuffer());
            return e;
        }

        public WorkstationLevel Level(Entity station) => Em.GetComponentData<CastleWorkstation>(station).WorkstationLevel;

        /// <summary>
        /// Joins through ServerBootstrapSystem.ConnectUser, the same call LoopbackServer makes for
        /// a hello line.
        /// </summary>
        public Entity Join(string name, ulong platformId, bool admin = false) =>
            World.GetExistingSystemManaged<ServerBootstrapSystem>().ConnectUser(name, platformId, admin);

        /// <summary>A chat line from a client reaching the server.</summary>
        public void Say(Entity user, string text)
        {
            // Builds the same two components LoopbackServer creates for a client's chat. Text over
            // 509 UTF-8 bytes throws in FixedString512Bytes.
            Entity e = Em.CreateEntity(ComponentType.ReadWrite<ChatMessageEvent>(), ComponentType.ReadWrite<FromCharacter>());
            Em.SetComponentData(e, new ChatMessageEvent { MessageText = new FixedString512Bytes(text) });
            Em.SetComponentData(e, new FromCharacter { User = user });
        }

        /// <summary>Takes the lines queued for one player since the last call.</summary>
        public List<string> Received(ulong platformId)
        {
            var lines = new List<string>();
            // ToEntityArray copies the matches, so destroying entities inside the loop does not
            // disturb it.
            var query = Em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>()).ToEntityArray(Allocator.Temp);
            for (int i = 0; i < query.Length; i++)
            {
                var line = Em.GetComponentData<ChatMessageServerEvent>(query[i]);
                // Lines for other players stay queued for a later call; returned lines are
                // destroyed, so they are never returned twice.
                if (line.ToPlatformId != platformId) continue;
                lines.Add(line.MessageText.ToString());
                Em.DestroyEntity(query[i]);
            }
            return lines;
        }

        public List<Entity> LevelEvents()
        {
            // Returns the workstation named by each CastleWorkstationLevelModified event and
            // destroys the events, so each one is reported once.
            var events = Em.CreateEntityQuery(ComponentType.ReadOnly<CastleWorkstationLevelModified>()).ToEntityArray(Allocator.Temp);
            var stations = new List<Entity>();
            for (int i = 0; i < events.Length; i++)
            {
                stations.Add(Em.GetComponentData<CastleWorkstationLevelModified>(events[i]).Workstation);
                Em.DestroyEntity(events[i]);
            }
            return stations;
        }

        // ----- client side -----

        /// <summary>A chat line from the server reaching this client.</summary>
        public void FromServer(string text)
        {
            // Makes the same entity LoopbackClient creates when a server line arrives.
            Entity e = Em.CreateEntity(ComponentType.ReadWrite<ChatMessageServerEvent>());
            Em.SetComponentData(e, new ChatMessageServerEvent { MessageText = new FixedString512Bytes(text) });
        }

        /// <summary>Takes the chat lines this client sent since the last call.</summary>
        public List<string> Sent()
        {
            // Drains every ChatMessageEvent the client world holds; the link tests compare this
            // list with the expected set lines.
            var sent = Em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>()).ToEntityArray(Allocator.Temp);
            var lines = new List<string>();
            for (int i = 0; i < sent.Length; i++)
            {
                lines.Add(Em.GetComponentData<ChatMessageEvent>(sent[i]).MessageText.ToString());
                Em.DestroyEntity(sent[i]);
            }
            return lines;
        }

        /// <summary>
        /// The ShownMessages list of the client world's ClientChatSystem.
        /// </summary>
        public List<string> Shown => World.GetExistingSystemManaged<ProjectM.UI.ClientChatSystem>().ShownMessages;
    }
}
