/*
 * Tests for the server side of CastleFreedom, run in a test host that builds castle entities,
 * steps frames and records chat and log output. Most tests build the shared Castle fixture, run
 * frames, then check the WorkstationLevel bits on stations, the messages each player received, or
 * the log. Rules change in three ways: an admin's set message, chat commands, and edits to the
 * config file the host wrote. Each path is checked for its effect on levels and on who is told
 * about it.
 */
using System.IO;
using System.Linq;
using ProjectM;
using ProjectM.CastleBuilding;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace CastleFreedom.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Short aliases for the two bonus bits, so each assertion reads as floor bonus, speed
        /// bonus, both, or WorkstationLevel.None.
        /// </summary>
        private const WorkstationLevel Floor = WorkstationLevel.HasMatchingFloor;
        private const WorkstationLevel Speed = WorkstationLevel.HasEnclosingRoom;
        /// <summary>
        /// Exact greeting a joining player should receive while the default rules are active.
        /// </summary>
        private const string Greeting = "[CastleFreedom] Castle bonuses without walls or roofs are active. (v=1 1 1 1 1 1 1 0)";

        /// <summary>Forge floor on block 0, Treasury on block 1, an enclosed Workshop room on block 3.</summary>
        private sealed class Castle
        {
            /// <summary>
            /// Stations that share one heart: an active and a disabled Forge on the Forge block, a
            /// Treasury container on the Treasury block, a Forge with no floor under it, and a
            /// Workshop station linked to an enclosed room.
            /// </summary>
            public Entity Heart, Forge, DisabledForge, Chest, BareGround, InRoom;

            public Castle(Host h)
            {
                Heart = h.Heart();
                h.Floor(0, 0, CastleFloorTypes.Forge);
                h.Floor(1, 0, CastleFloorTypes.Treasury);
                Entity roomFloor = h.Floor(3, 0, CastleFloorTypes.Workshop);
                Forge = h.Station(Heart, 2, 2, CastleFloorTypes.Forge);
                DisabledForge = h.Station(Heart, 5, 5, CastleFloorTypes.Forge);
                // The forge is disabled before the first frame; the first-frame test expects it to
                // get the same bits as the active forge.
                h.Em.AddComponent<Disabled>(DisabledForge);
                Chest = h.Station(Heart, 12, 2, CastleFloorTypes.Treasury, container: true);
                // Tile 52 has no floor block under it, so BareGround can only ever get the speed
                // bit.
                BareGround = h.Station(Heart, 52, 2, CastleFloorTypes.Forge);
                Entity room = h.Em.CreateEntity();
                // The room is enclosed and lists the Workshop floor, so InRoom gets both bits even
                // when the mod is switched off.
                h.Em.AddComponentData(room, new CastleRoom { IsEnclosedRoom = true });
                h.Em.AddBuffer<CastleRoomFloorsBuffer>(room).Add(new CastleRoomFloorsBuffer { FloorEntity = roomFloor });
                InRoom = h.Station(Heart, 32, 2, CastleFloorTypes.Workshop);
                h.Em.AddComponentData(InRoom, new CastleRoomConnection { RoomEntity = room });
            }
        }

        /// <summary>
        /// Builds the client message an admin sends to change the rules; the flags string is
        /// appended unchanged.
        /// </summary>
        private static string Set(string flags) => "[[CastleFreedom]] set 1 " + flags;

        [Fact]
        public void Start_WritesServerConfigAndLogsDedicated()
        {
            using var h = new Host(server: true);
            string text = File.ReadAllText(h.ConfigFile);
            Assert.Contains("[Server 1. Who decides]", text);
            Assert.Contains("[Server 2. Server settings]", text);
            Assert.Contains("[Server 3. Debug]", text);
            // The dedicated path must write all three config sections and log that the server part
            // loaded.
            Assert.Contains("loaded (server part, dedicated", h.Log);
        }

        [Fact]
        public void FirstFrame_GrantsBonusesToActiveAndDisabledStations_OneEventEach()
        {
            using var h = new Host(server: true);
            var c = new Castle(h);
            h.Frames();
            Assert.Equal(Floor | Speed, h.Level(c.Forge));
            Assert.Equal(Floor | Speed, h.Level(c.DisabledForge));
            Assert.Equal(Floor, h.Level(c.Chest));
            // The chest gets the floor bit only, and BareGround gets the speed bit only because it
            // has no floor.
            Assert.Equal(Speed, h.Level(c.BareGround));
            Assert.Equal(Floor | Speed, h.Level(c.InRoom));
            var changed = new[] { c.Forge, c.DisabledForge, c.Chest, c.BareGround, c.InRoom };
            // Each changed station must raise exactly one level event; three more frames must
            // raise none, so levels are not rewritten every frame.
            Assert.Equal(changed.OrderBy(e => e.Index), h.LevelEvents().OrderBy(e => e.Index));
            h.Frames(3);
            Assert.Empty(h.LevelEvents());
        }

        [Fact]
        public void Disabled_LeavesOnlyVanillaBits()
        {
            using var h = new Host(server: true, "[Server 2. Server settings]\nEnabled = false\n");
            var c = new Castle(h);
            h.Frames();
            Assert.Equal(WorkstationLevel.None, h.Level(c.Forge));
            Assert.Equal(WorkstationLevel.None, h.Level(c.Chest));
            // With Enabled = false only the enclosed room still gives both bits, so those bits
            // come from the game and not from the mod.
            Assert.Equal(Floor | Speed, h.Level(c.InRoom));
        }

        [Fact]
        public void Diagnostics_AreLoggedWhenOn()
        {
            using var h = new Host(server: true, "[Server 3. Debug]\nLogDiagnostics = true\n");
            new Castle(h);
            h.Frames();
            Assert.Contains("[Diag] Evaluated (", h.Log);
        }

        [Fact]
        public void JoiningPlayer_GetsGreetingWithActiveRules()
        {
            using var h = new Host(server: true);
            h.Join("Bob", 5);
            h.Frames();
            Assert.Equal(new[] { Greeting }, h.Received(5));
        }

        [Fact]
        public void AdminSet_BecomesActive_ReevaluatesAndGoesToModdedPlayers()
        {
            using var h = new Host(server: true);
            var c = new Castle(h);
            Entity admin = h.Join("Admin", 1, admin: true);
            Entity other = h.Join("Other", 2);
            Entity plain = h.Join("Plain", 3);
            h.Say(other, Set("1 1 1 1 1 1 0 0 1"));
            h.Frames();
            // The received messages are read and discarded so later assertions see only what the
            // next frames send.
            h.Received(1); h.Received(2); h.Received(3);

            // The admin's set turns the Treasury bonus off, which drops the chest to None.
            h.Say(admin, Set("1 1 0 1 1 1 0 0 1"));
            h.Frames();
            Assert.Equal(WorkstationLevel.None, h.Level(c.Chest));
            const string rules = "[[CastleFreedom]] rules 1 1 1 0 1 1 1 0 0";
            Assert.Equal(new[] { rules }, h.Received(1));
            Assert.Equal(new[] { rules }, h.Received(2));
            // The new rules go to the admin and to the player who sent a set message earlier, but
            // not to the player who never sent one.
            Assert.Empty(h.Received(3));
        }

        [Fact]
        public void SpeedFloorModes_AndWholeFootprint()
        {
            using var h = new Host(server: true);
            var c = new Castle(h);
            // A station four tiles wide from tile 8 stands over both the Forge block and the
            // Treasury block.
            Entity span = h.Station(c.Heart, 8, 2, CastleFloorTypes.Forge, width: 4);
            Entity wrongFloor = h.Station(c.Heart, 14, 6, CastleFloorTypes.Forge);
            Entity noMatchType = h.Station(c.Heart, 4, 6, CastleFloorTypes.None);
            Entity admin = h.Join("Admin", 1, admin: true);
            h.Frames();
            Assert.Equal(Floor | Speed, h.Level(span));

            // AnyCastleFloor, whole footprint: Forge + Treasury under the span is floor but no full match.
            h.Say(admin, Set("1 1 1 0 1 0 1 0 1"));
            h.Frames();
            Assert.Equal(Speed, h.Level(span));
            Assert.Equal(Speed, h.Level(wrongFloor));
            Assert.Equal(WorkstationLevel.None, h.Level(c.BareGround));

            // MatchingFloorOnly, partial footprint.
            h.Say(admin, Set("1 1 1 1 1 0 2 0 1"));
            h.Frames();
            Assert.Equal(Floor | Speed, h.Level(span));
            Assert.Equal(WorkstationLevel.None, h.Level(wrongFloor));
            Assert.Equal(Speed, h.Level(noMatchType));
            Assert.Equal(Floor, h.Level(c.Chest));
        }

        [Fact]
        public void FootprintChecker_PartialWholeAndDirt()
        {
            using var h = new Host(server: true);
            h.Floor(0, 0, CastleFloorTypes.Forge);
            h.Floor(1, 0, CastleFloorTypes.Dirt_01);
            h.Floor(2, 0, CastleFloorTypes.Treasury);
            h.Frames();
            var cbs = h.World.GetExistingSystemManaged<CastleBlockSystem>();
            // Checks the tile rows 2 to 4 at the given x range and height against one target floor
            // type, calling FloorFootprintChecker directly.
            FootprintResult Check(int minX, int maxX, CastleFloorTypes target, byte height = 0) =>
                FloorFootprintChecker.Evaluate(h.Em, cbs, new BoundsMinMax { Min = new int2(minX, 2), Max = new int2(maxX, 4) }, height, target);

            var forgeAndDirt = Check(8, 12, CastleFloorTypes.Forge);
            // Tiles 8 to 12 cover Forge and Dirt. Dirt counts as floor and does not break
            // AllMatchFloor, as long as some tile matches.
            Assert.True(forgeAndDirt.AllHaveFloor && forgeAndDirt.AllMatchFloor && forgeAndDirt.AnyMatchFloor);
            var dirtOnly = Check(12, 14, CastleFloorTypes.Forge);
            Assert.True(dirtOnly.AllHaveFloor);
            // Dirt alone gives AllHaveFloor but no match, so Dirt never counts as a match by
            // itself.
            Assert.False(dirtOnly.AnyMatchFloor || dirtOnly.AllMatchFloor);
            var dirtAndTreasury = Check(18, 22, CastleFloorTypes.Forge);
            Assert.False(dirtAndTreasury.AnyMatchFloor || dirtAndTreasury.AllMatchFloor);
            var treasuryAndNothing = Check(28, 32, CastleFloorTypes.Treasury);
            // Tiles 28 to 32 cover Treasury and then no floor. AnyHasFloor and AnyMatchFloor hold,
            // while both All flags fail.
            Assert.True(treasuryAndNothing.AnyHasFloor && treasuryAndNothing.AnyMatchFloor);
            Assert.False(treasuryAndNothing.AllHaveFloor || treasuryAndNothing.AllMatchFloor);
            var any = Check(2, 4, CastleFloorTypes.Any);
            Assert.True(any.AllHaveFloor);
            // Target Any matches no tile, though every tile still has floor.
            Assert.False(any.AnyMatchFloor || any.AllMatchFloor);
            Assert.True(Check(4, 4, CastleFloorTypes.Forge).AllMatchFloor);
            // The same tiles at height 1 have no floor, so floors count only at their own height.
            Assert.False(Check(2, 4, CastleFloorTypes.Forge, height: 1).AnyHasFloor);
        }

        [Fact]
        public void QuestGate_ClaimedFallbackAndProgressUnlock()
        {
            using var h = new Host(server: true);
            h.Floor(0, 0, CastleFloorTypes.Forge);
            Entity lockedHeart = h.Heart(questDone: false);
            // This heart's owner has not finished the quest, so its station may get the floor bit
            // but not the speed bit.
            Entity locked = h.Station(lockedHeart, 2, 2, CastleFloorTypes.Forge);
            // Owner found through LastUserOwner, unlocked by a fallback quest.
            Entity fallbackOwner = h.Owner(new AchievementClaimedElement { AchievementPrefabGuid = new PrefabGUID(606418711) });
            Entity heart = h.Em.CreateEntity();
            h.Em.AddComponentData(heart, new CastleHeart { LastUserOwner = fallbackOwner });
            // This heart has only LastUserOwner, whose owner has claimed a fallback quest. The
            // test expects that to unlock speed.
            Entity unlocked = h.Station(heart, 5, 5, CastleFloorTypes.Forge);
            h.Frames();
            Assert.Equal(Floor, h.Level(locked));
            Assert.Equal(Floor | Speed, h.Level(unlocked));

            Entity owner = h.Em.GetComponentData<UserOwner>(lockedHeart).Owner._Entity;
            var progress = h.Em.GetBuffer<AchievementInProgressElement>(h.Em.GetComponentData<AchievementOwner>(owner).Entity._Entity);
            // An in-progress entry with CompletedAmount 0 must not unlock; setting it to 1 below
            // must unlock speed on the next frames.
            progress.Add(new AchievementInProgressElement { AchievementPrefabGuid = new PrefabGUID(-1280890101), CompletedAmount = 0 });
            h.Frames();
            Assert.Equal(Floor, h.Level(locked));
            progress[0] = new AchievementInProgressElement { AchievementPrefabGuid = new PrefabGUID(-1280890101), CompletedAmount = 1 };
            h.Frames();
            Assert.Equal(Floor | Speed, h.Level(locked));
        }

        [Fact]
        public void LaterChanges_FloorsStationsAndStreamIn_AreReevaluated()
        {
            using var h = new Host(server: true);
            Entity heart = h.Heart();
            Entity station = h.Station(heart, 2, 2, CastleFloorTypes.Forge);
            h.Frames();
            // At first no floor exists under the station, so it gets speed only.
            Assert.Equal(Speed, h.Level(station));

            Entity floor = h.Floor(0, 0, CastleFloorTypes.Forge);
            h.Frames();
            Assert.Equal(Floor | Speed, h.Level(station));
            // Changing the floor type to Treasury must drop the floor bit without the floor being
            // rebuilt.
            h.Em.SetComponentData(floor, new CastleFloor { FloorType = CastleFloorTypes.Treasury });
            h.Frames();
            Assert.Equal(Speed, h.Level(station));

            Entity other = h.Floor(1, 0, CastleFloorTypes.Forge);
            h.Frames();
            h.Em.SetComponentData(station, new TilePosition { Tile = new int2(12, 2) });
            // Moving the station onto the Forge floor at block 1 needs both the tile position and
            // the bounds updated.
            h.Em.SetComponentData(station, new TileBounds { Value = new BoundsMinMax { Min = new int2(12, 2), Max = new int2(14, 4) } });
            h.Frames();
            Assert.Equal(Floor | Speed, h.Level(station));
            h.Em.DestroyEntity(other);
            h.Frames();
            Assert.Equal(Speed, h.Level(station));

            // A chest created disabled after the first frames stays at None through 31 frames.
            // Once enabled, it must get its floor bit within 30 frames.
            Entity chest = h.Station(heart, 2, 6, CastleFloorTypes.Treasury, container: true);
            h.Em.AddComponent<Disabled>(chest);
            h.Frames(31);
            Assert.Equal(WorkstationLevel.None, h.Level(chest));
            h.Em.RemoveComponent<Disabled>(chest);
            h.Frames(30);
            Assert.Equal(Floor, h.Level(chest));
        }

        [Fact]
        public void NonAdminSet_IsIgnored_MalformedWarns_NeitherReachesPublicChat()
        {
            using var h = new Host(server: true);
            var c = new Castle(h);
            Entity bob = h.Join("Bob", 5);
            h.Join("Eve", 6);
            h.Frames();
            h.Received(5); h.Received(6);

            h.Say(bob, Set("1 1 0 1 1 1 0 0 1"));
            // A set message with too few flags is malformed and must log a warning.
            h.Say(bob, "[[CastleFreedom]] set 1 1 1");
            h.Say(bob, "hi");
            h.Frames();
            Assert.Equal(Floor, h.Level(c.Chest));
            // Bob's set is ignored because he is not an admin. He alone gets a rules reply with
            // the current rules, and his plain chat reaches everyone.
            Assert.Equal(new[] { "[[CastleFreedom]] rules 1 1 1 1 1 1 1 0 1", "Bob: hi" }, h.Received(5));
            Assert.Equal(new[] { "Bob: hi" }, h.Received(6));
            Assert.Contains("Malformed client message from 'Bob'", h.Log);
        }

        [Fact]
        public void LocalHosted_FirstPlayerIsHostAndMaySet()
        {
            // A BepInEx_Server folder marks a local hosted game; in it, the first player to join
            // counts as host and may change rules.
            using var h = new Host(server: true, folder: "BepInEx_Server");
            Assert.Contains("local solo/hosted", h.Log);
            var c = new Castle(h);
            Entity host = h.Join("Host", 7);
            Entity guest = h.Join("Guest", 8);
            h.Frames();
            // The guest's set is ignored and the chest keeps its bit; only the host's set below
            // takes effect.
            h.Say(guest, Set("1 1 0 1 1 1 0 0 1"));
            h.Frames();
            Assert.Equal(Floor, h.Level(c.Chest));
            h.Say(host, Set("1 1 0 1 1 1 0 0 1"));
            h.Frames();
            Assert.Equal(WorkstationLevel.None, h.Level(c.Chest));
        }

        [Fact]
        public void ChatCommands_AnswerOnlyTheSender()
        {
            using var h = new Host(server: true);
            new Castle(h);
            Entity admin = h.Join("Admin", 1, admin: true);
            Entity bob = h.Join("Bob", 2);
            h.Join("Eve", 3);
            h.Frames();
            h.Received(1); h.Received(2); h.Received(3);

            h.Say(bob, ".cf status");
            h.Frames();
            // The status counts come from the Castle fixture, and the reply goes only to the
            // sender.
            Assert.Contains("Unwalled: <color=#82C9D9>2 Station, 1 Treasury, 3 Speed</color> (5 total)", Assert.Single(h.Received(2)));
            h.Say(bob, ".cf reload");
            h.Say(admin, ".cf reload");
            h.Frames();
            // A non-admin's reload is refused, while the admin's reload reloads the server config.
            Assert.Contains("Only server admins can reload", Assert.Single(h.Received(2)));
            Assert.Contains("Server config reloaded", Assert.Single(h.Received(1)));
            h.Say(admin, Set("1 1 1 1 1 1 0 0 1"));
            h.Frames();
            h.Received(1);
            h.Say(admin, ".cf reload");
            h.Say(bob, ".cf what");
            h.Frames();
            // After the admin has sent client rules, the admin's reload is answered with a reload
            // message to that client instead. An unknown subcommand gets the command help.
            Assert.Equal(new[] { "[[CastleFreedom]] reload" }, h.Received(1));
            Assert.Contains("Commands:", Assert.Single(h.Received(2)));
            Assert.Empty(h.Received(3));
        }

        [Fact]
        public void EditedServerConfig_IsReloadedOnSecondPoll_AndBroadcast()
        {
            using var h = new Host(server: true);
            var c = new Castle(h);
            Entity admin = h.Join("Admin", 1, admin: true);
            h.Say(admin, Set("1 1 1 1 1 1 0 0 1"));
            h.Frames();
            h.Received(1);

            h.Edit("EnableTreasuryWithoutWalls", "false");
            // Four frames are not enough to pick up the edit; after fifteen more the file is
            // reloaded. The new rules replace the client rules and go to the admin.
            h.Frames(4);
            Assert.Equal(Floor, h.Level(c.Chest));
            h.Frames(15);
            Assert.Equal(WorkstationLevel.None, h.Level(c.Chest));
            Assert.Contains("Server config reloaded (LiveReload)", h.Log);
            Assert.Equal(new[] { "[[CastleFreedom]] rules 1 1 1 0 1 1 1 0 0" }, h.Received(1));

            // With LiveReload off, later file edits are not read, so the chest keeps None.
            h.Edit("LiveReload", "false");
            h.Frames(15);
            h.Edit("EnableTreasuryWithoutWalls", "true");
            h.Frames(15);
            Assert.Equal(WorkstationLevel.None, h.Level(c.Chest));
        }

        [Fact]
        public void ReloadPrecedence_ClientRulesStayUntilFileGameplayChanges_ServerOnlyUsesFile()
        {
            using var h = new Host(server: true);
            var c = new Castle(h);
            Entity admin = h.Join("Admin", 1, admin: true);
            h.Say(admin, Set("1 1 0 1 1 1 0 0 1"));
            h.Frames();
            Assert.Equal(WorkstationLevel.None, h.Level(c.Chest));

            // A file edit that changes no gameplay value keeps the admin's client rules in force.
            h.Edit("LogDiagnostics", "false");
            h.Frames(15);
            Assert.Equal(WorkstationLevel.None, h.Level(c.Chest));
            // A gameplay edit replaces the client rules with the file rules, which brings the
            // chest's floor bit back.
            h.Edit("AllowPartialFloorMatch", "false");
            h.Frames(15);
            Assert.Equal(Floor, h.Level(c.Chest));
            h.Say(admin, Set("1 1 0 1 1 1 0 0 1"));
            // While UseServerConfigOnly is true, the admin's set has no effect. Once it is false
            // again, the test expects the set sent earlier to apply.
            h.Edit("UseServerConfigOnly", "true");
            h.Frames(15);
            Assert.Equal(Floor, h.Level(c.Chest));
            h.Edit("UseServerConfigOnly", "false");
            h.Frames(15);
            Assert.Equal(WorkstationLevel.None, h.Level(c.Chest));
        }
    }
}
