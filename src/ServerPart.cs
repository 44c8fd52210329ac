/*
 * Runs the server side of the mod: it binds the server config file, decides which rule set is
 * active, and re-evaluates castle workstations whenever floors, workstations, quest progress or
 * the rules change. Rules come from the server file unless UseServerConfigOnly is off and an
 * authorized client (an admin, or the local host on a self-hosted server) sends its own settings;
 * _serverRules, _activeRules and _lastAuthorizedClientRules track these sources. Load must run
 * first, since most paths read its config entries; the game hooks and Tick then call
 * EnsureQueries, which rebuilds queries and clears per-world state whenever the World instance
 * changes. Hook flags and polls lead into EvaluateAll or PollNewlyActiveWorkstations, which hand
 * each workstation to WorkstationEvaluator with the active rules, while replies and rule updates
 * go back to players as chat system messages.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace CastleFreedom
{
    /// <summary>
    /// All state is static, so one set of rules and caches serves the whole process; EnsureQueries
    /// resets only the per-world parts when a different World arrives.
    /// </summary>
    internal static class ServerPart
    {
        private const string ServerConfigFileName = "com.zenroVel.CastleFreedom.Server.cfg";
        /// <summary>
        /// Minimum gap, in unscaled seconds, between write-time checks; because a new write time
        /// must be seen on two checks in a row, a save is applied roughly 0.5 to 1 s later.
        /// </summary>
        private const float PollSeconds = 0.5f;
        /// <summary>
        /// Frames between stream-in scans in Tick, so a workstation that becomes active is picked
        /// up within about 30 frames.
        /// </summary>
        private const int StreamPollIntervalFrames = 30;

        internal static ConfigFile ServerConfigFile;
        internal static ConfigEntry<bool> UseServerConfigOnly;
        internal static ConfigEntry<bool> LiveReload;
        internal static ConfigEntry<bool> ServerEnabled;
        internal static ConfigEntry<bool> ServerAllowPartialFloorMatch;
        internal static ConfigEntry<bool> ServerStationFloorBonusWithoutWalls;
        internal static ConfigEntry<bool> ServerTreasuryWithoutWalls;
        internal static ConfigEntry<bool> ServerSpeedBonusWithoutRoof;
        internal static ConfigEntry<bool> ServerRequireBuildingACastleQuest;
        internal static ConfigEntry<SpeedFloorMode> ServerSpeedBonusFloorRequirement;
        internal static ConfigEntry<bool> ServerLogDiagnostics;

        /// <summary>
        /// Util.Key values of workstations already handled while active, so the stream-in poll
        /// evaluates each one only once; cleared only when the World changes.
        /// </summary>
        private static readonly HashSet<long> SeenActiveWorkstations = new HashSet<long>();
        /// <summary>
        /// PlatformIds that have sent a client message; only these receive rule broadcasts and the
        /// reload request instead of a plain reply.
        /// </summary>
        private static readonly HashSet<ulong> ModdedUsers = new HashSet<ulong>();
        /// <summary>
        /// PlatformIds of modded users who ran .cf reload and still wait for a confirmation line;
        /// their next client message consumes the entry.
        /// </summary>
        private static readonly HashSet<ulong> PendingReloadFeedback = new HashSet<ulong>();
        /// <summary>
        /// Latest LogDiagnostics flag reported by each client, folded into _clientDiagnostics by
        /// RecomputeClientDiagnosticsFlag.
        /// </summary>
        private static readonly Dictionary<ulong, bool> ClientDiagByPlayer = new Dictionary<ulong, bool>();
        /// <summary>
        /// Latest LiveReload flag reported by each client, shown in .cf status while client-synced
        /// rules are in charge.
        /// </summary>
        private static readonly Dictionary<ulong, bool> ClientLiveReloadByPlayer = new Dictionary<ulong, bool>();

        /// <summary>
        /// True when the config path contains BepInEx_Server, matched case-insensitively; then the
        /// first user seen is treated as the host.
        /// </summary>
        private static bool _isLocalHostedServer;
        /// <summary>
        /// PlatformId captured as host on a local hosted server; 0 means not yet captured, so the
        /// next connect, client message or chat command fills it.
        /// </summary>
        private static ulong _localHostPlatformId;
        /// <summary>
        /// Mirror of the server config file, refreshed on every successful reload.
        /// </summary>
        private static RuleSettings _serverRules;
        /// <summary>
        /// Rules that every evaluation and status line uses; either _serverRules or the latest
        /// authorized client rules.
        /// </summary>
        private static RuleSettings _activeRules;
        /// <summary>
        /// Latest rules from an authorized client, valid only when _hasAuthorizedClientRules is
        /// set.
        /// </summary>
        private static RuleSettings _lastAuthorizedClientRules;
        private static bool _hasAuthorizedClientRules;
        /// <summary>
        /// Set once an authorized client's rules have been applied; nothing in this class clears
        /// it, so later reloads keep those rules unless the server file's gameplay values change.
        /// </summary>
        private static bool _hostClientOverrideActive;
        /// <summary>
        /// True when any client reported diagnostics on; it only enables Diag on a local hosted
        /// server.
        /// </summary>
        private static bool _clientDiagnostics;
        /// <summary>
        /// Next unscaled time at which PollServerLiveReload checks the file.
        /// </summary>
        private static float _nextConfigPoll;
        /// <summary>
        /// Write time of the file contents last applied; an equal write time on a poll means
        /// nothing to do.
        /// </summary>
        private static DateTime _loadedWriteTime;
        /// <summary>
        /// A newer write time seen once and waiting to be confirmed on the next poll.
        /// </summary>
        private static DateTime _pendingWriteTime;
        /// <summary>
        /// Keeps repeated failed reloads from logging the same warning again until a reload
        /// succeeds.
        /// </summary>
        private static bool _reloadErrorLogged;

        /// <summary>
        /// World the queries below were built for; a different World makes EnsureQueries rebuild
        /// them.
        /// </summary>
        private static World _world;
        /// <summary>
        /// Enabled castle workstations that have a heart connection and tile position and bounds.
        /// </summary>
        private static EntityQuery _activeWorkstationQuery;
        /// <summary>
        /// Same components as the active query but also matching entities that carry Disabled.
        /// </summary>
        private static EntityQuery _allWorkstationQuery;
        private static EntityQuery _userQuery;

        /// <summary>
        /// Set by OnCastleBlockPre when floors changed and cleared only when OnWorkstationsPost
        /// consumes it.
        /// </summary>
        private static bool _floorsDirty;
        /// <summary>
        /// Set by OnWorkstationsPre from the workstation system's pending-change queries.
        /// </summary>
        private static bool _workstationsPreDirty;
        /// <summary>
        /// Turns true the first time EvaluateAll finds floor data ready; until then Tick keeps
        /// retrying a full startup pass.
        /// </summary>
        private static bool _initialEvalDone;
        /// <summary>
        /// Frame number at which Tick next scans for newly active workstations.
        /// </summary>
        private static int _nextStreamPollFrame;

        /// <summary>
        /// Binds every config entry, reads them into _serverRules, which also becomes _activeRules,
        /// and records the file write time so live reload does not treat the file it just loaded as
        /// a fresh save. The second ConfigFile argument makes BepInEx save the file when it is
        /// created.
        /// </summary>
        internal static void Load()
        {
            // Any config path without BepInEx_Server counts as a dedicated server, where only
            // admins can sync client rules.
            _isLocalHostedServer = Paths.ConfigPath.IndexOf("BepInEx_Server", StringComparison.OrdinalIgnoreCase) >= 0;
            var pluginInfo = new BepInPlugin(CastleFreedomPlugin.PluginGUID, CastleFreedomPlugin.PluginName, CastleFreedomPlugin.PluginVersion);
            ServerConfigFile = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, ServerConfigFileName), true, pluginInfo);
            UseServerConfigOnly = ServerConfigFile.Bind("Server 1. Who decides", "UseServerConfigOnly", false,
                "Off (default): in Solo / Self-Hosted play (and for Server Admins), settings from the host/admin's client config sync live to the server; non-admin players can never override server rules. On: ignores all client configs (even from admins) and always uses section Server 2 below.");
            LiveReload = ServerConfigFile.Bind("Server 1. Who decides", "LiveReload", true,
                "Re-reads this server config file automatically about 0.5 s after saving and re-evaluates castle stations and containers live. If turned off, use .cf reload in chat (as admin or Solo host) to reload manually.");
            ServerEnabled = ServerConfigFile.Bind("Server 2. Server settings", "Enabled", true,
                "Master switch for Castle Freedom on this server. Off immediately restores vanilla enclosed-room requirements.");
            ServerAllowPartialFloorMatch = ServerConfigFile.Bind("Server 2. Server settings", "AllowPartialFloorMatch", true,
                "Applies to all floor checks (stations, Treasury chests, and floor-based speed modes). On (default): touching at least one matching floor tile counts. Off: the entire footprint must rest on the required floor tiles.");
            ServerStationFloorBonusWithoutWalls = ServerConfigFile.Bind("Server 2. Server settings", "EnableStationFloorBonusWithoutWalls", true,
                "Stations receive their Matching Floor bonus on matching floor tiles (no walls or roof needed).");
            ServerTreasuryWithoutWalls = ServerConfigFile.Bind("Server 2. Server settings", "EnableTreasuryWithoutWalls", true,
                "Storage containers (CastleSharedInventory) receive the Treasury shared-inventory perk on Treasury floor tiles (no walls or roof needed).");
            ServerSpeedBonusWithoutRoof = ServerConfigFile.Bind("Server 2. Server settings", "EnableSpeedBonusWithoutRoof", true,
                "Stations receive the Confined Room (+25% speed) bonus without walls or a roof once unlocked.");
            ServerRequireBuildingACastleQuest = ServerConfigFile.Bind("Server 2. Server settings", "Require Building a Castle Quest", true,
                "Requires the castle owner to have built an enclosed, roofed room at least once (\"Building a Castle\") before their castle stations gain the roof-free speed bonus.");
            ServerSpeedBonusFloorRequirement = ServerConfigFile.Bind("Server 2. Server settings", "SpeedBonusFloorRequirement", SpeedFloorMode.None,
                "Floor required under an unwalled station for the roof-free speed bonus.\n" +
                "(Stations inside a real enclosed room always keep their vanilla +25% speed bonus.)\n\n" +
                "- None (default): Anywhere inside castle territory, even on bare ground.\n" +
                "- AnyCastleFloor: Requires any castle floor tiles.\n" +
                "- MatchingFloorOnly [STRICTER THAN VANILLA]: Optional balance tradeoff. Requires matching floor tiles (or any castle floor if the station has none).\n\n" +
                "Respects AllowPartialFloorMatch.");
            ServerLogDiagnostics = ServerConfigFile.Bind("Server 3. Debug", "LogDiagnostics", false,
                "Logs station/container floor checks, quest unlock checks, WorkstationLevel updates, and Shared Inventory triggers to BepInEx_Server/LogOutput.log.");

            // Rules are snapshotted once here; the entry values are read again only through
            // ReadServerConfigRules after a reload.
            _serverRules = ReadServerConfigRules();
            _activeRules = _serverRules;
            // Both write-time fields start at the loaded value, so the first poll sees no change.
            _loadedWriteTime = WriteTime();
            _pendingWriteTime = _loadedWriteTime;
            Util.Log.LogInfo($"{CastleFreedomPlugin.PluginName} v{CastleFreedomPlugin.PluginVersion} loaded " +
                $"(server part, {(_isLocalHostedServer ? "local solo/hosted" : "dedicated")}, UseServerConfigOnly={UseServerConfigOnly.Value}, {_activeRules.Describe()}).");
        }

        /// <summary>
        /// Copies the current entry values into a new RuleSettings; it is called after Load and
        /// after each reload, so it reflects whatever the file held at that moment, including the
        /// LiveReload and LogDiagnostics switches.
        /// </summary>
        private static RuleSettings ReadServerConfigRules()
        {
            return new RuleSettings
            {
                Enabled = ServerEnabled.Value,
                EnableStationFloorBonusWithoutWalls = ServerStationFloorBonusWithoutWalls.Value,
                EnableTreasuryWithoutWalls = ServerTreasuryWithoutWalls.Value,
                AllowPartialFloorMatch = ServerAllowPartialFloorMatch.Value,
                EnableSpeedBonusWithoutRoof = ServerSpeedBonusWithoutRoof.Value,
                RequireBuildingACastleQuest = ServerRequireBuildingACastleQuest.Value,
                SpeedBonusFloorRequirement = ServerSpeedBonusFloorRequirement.Value,
                LiveReload = LiveReload.Value,
                LogDiagnostics = ServerLogDiagnostics.Value
            };
        }

        /// <summary>
        /// Logs only while DiagEnabled holds; the method is also passed as a delegate to
        /// WorkstationEvaluator and QuestGate so their messages go through the same gate.
        /// </summary>
        internal static void Diag(string text)
        {
            if (DiagEnabled)
                Util.Log.LogInfo("[Diag] " + text);
        }

        /// <summary>
        /// On if the server file's LogDiagnostics is on, or, only on a local hosted server, if any
        /// client reported diagnostics on; the null check lets Diag run before Load has bound the
        /// entry.
        /// </summary>
        private static bool DiagEnabled => (ServerLogDiagnostics != null && ServerLogDiagnostics.Value) || (_isLocalHostedServer && _clientDiagnostics);

        /// <summary>
        /// Does nothing while the same World instance is passed; on a new World it builds the three
        /// queries and resets per-world caches, flags and QuestGate, so the new world gets a fresh
        /// startup evaluation, while rules and config state are kept.
        /// </summary>
        private static void EnsureQueries(World world)
        {
            if (ReferenceEquals(_world, world)) return;
            _world = world;
            var em = world.EntityManager;
            var activeTypes = new[]
            {
                ComponentType.ReadOnly<CastleWorkstation>(),
                ComponentType.ReadOnly<CastleHeartConnection>(),
                ComponentType.ReadOnly<TilePosition>(),
                ComponentType.ReadOnly<TileBounds>()
            };
            _activeWorkstationQuery = em.CreateEntityQuery(activeTypes);
            _allWorkstationQuery = em.CreateEntityQuery(new[]
            {
                new EntityQueryDesc
                {
                    // IncludeDisabledEntities lets full passes and status counts reach
                    // workstations carrying Disabled, which the active query skips.
                    All = activeTypes,
                    Options = EntityQueryOptions.IncludeDisabledEntities
                }
            });
            _userQuery = em.CreateEntityQuery(new[] { ComponentType.ReadOnly<User>() });
            _floorsDirty = false;
            _workstationsPreDirty = false;
            _initialEvalDone = false;
            _nextStreamPollFrame = 0;
            // The host id is captured again from the first user seen in the new world.
            _localHostPlatformId = 0;
            SeenActiveWorkstations.Clear();
            ModdedUsers.Clear();
            PendingReloadFeedback.Clear();
            ClientDiagByPlayer.Clear();
            ClientLiveReloadByPlayer.Clear();
            QuestGate.Reset();
        }

        /// <summary>
        /// Resolves the connecting user through the bootstrap system's connection index and
        /// approved-user lookup, records the host on a local hosted server, and greets the user
        /// with text built from the active rules.
        /// </summary>
        internal static void OnUserConnected(ServerBootstrapSystem sys, NetConnectionId connection)
        {
            EnsureQueries(sys.World);
            int index = sys._NetEndPointToApprovedUserIndex[connection];
            Entity userEntity = sys._ApprovedUsersLookup[index].UserEntity;
            User user = sys.EntityManager.GetComponentData<User>(userEntity);

            // On a local hosted server the first user seen becomes the host; later users never
            // replace it until EnsureQueries resets the id.
            if (_isLocalHostedServer && _localHostPlatformId == 0)
                _localHostPlatformId = user.PlatformId;

            FixedString512Bytes greeting = new FixedString512Bytes(Protocol.BuildGreeting(_activeRules));
            ServerChatUtils.SendSystemMessageToClient(sys.EntityManager, user, ref greeting);
            Diag($"Greeted '{user.CharacterName}' (PlatformId={user.PlatformId}, Admin={user.IsAdmin}, LocalHost={user.PlatformId == _localHostPlatformId}).");
        }

        /// <summary>
        /// Handles a settings message from a modded client: it marks the user as modded and stores
        /// their diagnostics and live-reload flags, then either answers with the active rules
        /// (unauthorized sender) or adopts the client's rules as active. A malformed message still
        /// marks the user as modded but changes nothing else.
        /// </summary>
        internal static void OnClientMessage(World world, EntityManager em, FromCharacter from, string body)
        {
            EnsureQueries(world);
            if (!em.Exists(from.User) || !em.HasComponent<User>(from.User)) return;
            User user = em.GetComponentData<User>(from.User);
            ModdedUsers.Add(user.PlatformId);
            if (_isLocalHostedServer && _localHostPlatformId == 0)
                _localHostPlatformId = user.PlatformId;

            // RemoveEmptyEntries tolerates doubled spaces; Protocol.TryParseClientSet decides
            // whether the words form a valid settings message.
            string[] words = body.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (!Protocol.TryParseClientSet(words, out RuleSettings clientRules))
            {
                Util.Log.LogWarning($"Malformed client message from '{user.CharacterName}': '{body}'");
                return;
            }

            // Flags are stored before the authorization check, so on a local hosted server any
            // modded client can switch diagnostics logging on.
            ClientDiagByPlayer[user.PlatformId] = clientRules.LogDiagnostics;
            ClientLiveReloadByPlayer[user.PlatformId] = clientRules.LiveReload;
            RecomputeClientDiagnosticsFlag();

            // Remove returns true only if this user had asked for a reload, so each .cf reload
            // gets one confirmation line.
            bool wasPendingUiReload = PendingReloadFeedback.Remove(user.PlatformId);
            // Unauthorized clients get the active rules back marked serverOnly, and their gameplay
            // settings are discarded.
            if (!IsAuthorizedClient(user))
            {
                Diag($"Ignored gameplay settings from non-admin/server-locked '{user.CharacterName}'; sending active server rules.");
                SendRulesToUser(em, user, _activeRules, serverOnly: true);
                if (wasPendingUiReload)
                {
                    SendChatLine(em, user, $"[CastleFreedom] <color=#55FF55>Client config reloaded</color> (server rules active; use {Cyan(".cf status")}).");
                }
                return;
            }

            // Kept even after UseServerConfigOnly is later turned on, so a reload that turns it
            // off again can restore these rules.
            _lastAuthorizedClientRules = clientRules;
            _hasAuthorizedClientRules = true;
            _hostClientOverrideActive = true;
            // Compared before assigning: a resend with equal gameplay values only echoes the rules
            // to this sender instead of re-evaluating every workstation and broadcasting.
            bool rulesChanged = !_activeRules.GameplayEquals(clientRules);
            _activeRules = clientRules;
            Util.Log.LogInfo($"Settings from '{user.CharacterName}': {_activeRules.Describe()}");

            if (rulesChanged)
            {
                EvaluateAll(world, em, includeDisabled: true, reason: "clientSync");
                BroadcastRulesToModdedClients(em, _activeRules, serverOnly: false);
            }
            else
            {
                SendRulesToUser(em, user, _activeRules, serverOnly: false);
            }

            if (wasPendingUiReload)
            {
                SendChatLine(em, user, _activeRules.Enabled
                    ? $"[CastleFreedom] <color=#55FF55>Config reloaded.</color> Use {Cyan(".cf status")} to view active rules."
                    : $"[CastleFreedom] <color=#55FF55>Config reloaded</color> (Mod: {OnOff(false)}).");
            }
        }

        /// <summary>
        /// UseServerConfigOnly shuts out every client; otherwise admins, and on a local hosted
        /// server the captured host, may set the rules.
        /// </summary>
        private static bool IsAuthorizedClient(User user)
        {
            if (UseServerConfigOnly.Value) return false;
            return user.IsAdmin || (_isLocalHostedServer && user.PlatformId == _localHostPlatformId);
        }

        /// <summary>
        /// One client with diagnostics on is enough; entries are only cleared on a World change, so
        /// a client's last reported flag keeps counting after it stops sending.
        /// </summary>
        private static void RecomputeClientDiagnosticsFlag()
        {
            bool enabled = false;
            foreach (var pair in ClientDiagByPlayer)
            {
                if (pair.Value)
                {
                    enabled = true;
                    break;
                }
            }
            _clientDiagnostics = enabled;
        }

        private static string OnOff(bool value) => value ? "<color=#55FF55>On</color>" : "<color=#FF5555>Off</color>";
        private static string Cyan(string text) => "<color=#82C9D9>" + text + "</color>";

        /// <summary>
        /// Cutting to 500 characters keeps plain ASCII text within the fixed string's 512-byte
        /// capacity; colour tags and the marker prefix count toward that length.
        /// </summary>
        private static void SendChatLine(EntityManager em, User user, string text)
        {
            if (text.Length > 500) text = text.Substring(0, 500);
            FixedString512Bytes message = new FixedString512Bytes(text);
            ServerChatUtils.SendSystemMessageToClient(em, user, ref message);
        }

        /// <summary>
        /// Wire text from Protocol.RulesWire, carrying the serverOnly flag, prefixed with
        /// Protocol.Marker and sent as a system chat message.
        /// </summary>
        private static void SendRulesToUser(EntityManager em, User user, RuleSettings rules, bool serverOnly)
        {
            SendChatLine(em, user, Protocol.Marker + Protocol.RulesWire(rules, serverOnly));
        }

        /// <summary>
        /// Sends only to users that are both connected and known modded, so unmodded players never
        /// see wire lines; the TempJob array is disposed in finally even if a send throws.
        /// </summary>
        private static void BroadcastRulesToModdedClients(EntityManager em, RuleSettings rules, bool serverOnly)
        {
            // Skips building the user array when no modded user is known.
            if (ModdedUsers.Count == 0) return;
            var entities = _userQuery.ToEntityArray(Allocator.TempJob);
            try
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    var user = em.GetComponentData<User>(entities[i]);
                    if (!user.IsConnected || !ModdedUsers.Contains(user.PlatformId)) continue;
                    SendRulesToUser(em, user, rules, serverOnly);
                }
            }
            finally
            {
                entities.Dispose();
            }
        }

        /// <summary>
        /// Debounces saves: a changed write time is first stored as pending and applied only when a
        /// later check, at least PollSeconds on, still sees that same time. Example: a save at
        /// t=10.2 is marked pending by the check at t=10.3, and the check at t=10.8 finds no newer
        /// write and reloads; another save in between restarts the wait.
        /// </summary>
        private static void PollServerLiveReload(World world)
        {
            if (ServerConfigFile == null || !LiveReload.Value) return;
            float now = Time.unscaledTime;
            if (now < _nextConfigPoll) return;
            _nextConfigPoll = now + PollSeconds;

            DateTime currentWrite = WriteTime();
            // MinValue stands for a missing or unreadable file, so nothing reloads until the file
            // can be read again.
            if (currentWrite == DateTime.MinValue || currentWrite == _loadedWriteTime) return;
            if (currentWrite != _pendingWriteTime)
            {
                _pendingWriteTime = currentWrite;
                return;
            }

            ReloadServerConfigFile(world, broadcast: true, sourceLabel: "LiveReload");
        }

        /// <summary>
        /// Re-reads the file and chooses the new active rules; returns false only when BepInEx
        /// cannot reload the file, leaving every rule and the write-time state as they were.
        /// </summary>
        private static bool ReloadServerConfigFile(World world, bool broadcast, string sourceLabel)
        {
            if (ServerConfigFile == null) return false;
            bool hadUseServerConfigOnly = UseServerConfigOnly.Value;
            RuleSettings oldServerRules = _serverRules;
            // Saving on set is switched off during Reload so applying values read from the file
            // does not write the file back and bump its write time; the old setting is restored in
            // finally.
            bool oldSaveOnConfigSet = ServerConfigFile.SaveOnConfigSet;
            ServerConfigFile.SaveOnConfigSet = false;
            try
            {
                ServerConfigFile.Reload();
                // Recording this write time and pushing the next poll forward keeps the file just
                // applied from being seen as a fresh save.
                _loadedWriteTime = WriteTime();
                _pendingWriteTime = _loadedWriteTime;
                _nextConfigPoll = Time.unscaledTime + PollSeconds;
                _reloadErrorLogged = false;
            }
            catch (Exception ex)
            {
                // Only the first failure after a success is logged, so a file that stays broken
                // does not flood the log on every poll.
                if (!_reloadErrorLogged)
                {
                    _reloadErrorLogged = true;
                    Util.Log.LogWarning("Server config reload failed: " + ex.Message);
                }
                return false;
            }
            finally
            {
                ServerConfigFile.SaveOnConfigSet = oldSaveOnConfigSet;
            }

            _serverRules = ReadServerConfigRules();
            bool useServerConfigChanged = UseServerConfigOnly.Value != hadUseServerConfigOnly;
            bool serverGameplayChanged = !_serverRules.GameplayEquals(oldServerRules);
            Util.Log.LogInfo($"Server config reloaded ({sourceLabel}): UseServerConfigOnly={UseServerConfigOnly.Value}, LiveReload={LiveReload.Value}, {_serverRules.Describe()}");

            // With UseServerConfigOnly on the file always wins; if it was just turned off and an
            // authorized client had sent rules, those return; if no client override is in effect
            // or a gameplay value in the file changed, the file wins; otherwise the client rules
            // stay. Example: host rules are active and an admin edits a gameplay value in the
            // file, so serverGameplayChanged is true and the file rules replace the host's until
            // the host sends again.
            RuleSettings activeRules = _activeRules;
            bool serverOnly = UseServerConfigOnly.Value;
            if (UseServerConfigOnly.Value)
                activeRules = _serverRules;
            else if (useServerConfigChanged && _hasAuthorizedClientRules)
                activeRules = _lastAuthorizedClientRules;
            else if (!_hostClientOverrideActive || serverGameplayChanged)
                activeRules = _serverRules;

            // Toggling UseServerConfigOnly always re-evaluates and rebroadcasts even with equal
            // rules, because the serverOnly flag sent to clients changes.
            if (!_activeRules.GameplayEquals(activeRules) || useServerConfigChanged)
            {
                _activeRules = activeRules;
                EvaluateAll(world, world.EntityManager, includeDisabled: true, reason: "serverConfigReload");
                if (broadcast)
                    BroadcastRulesToModdedClients(world.EntityManager, _activeRules, serverOnly);
            }

            return true;
        }

        /// <summary>
        /// Handles .cf chat commands: the word after the command selects reload or status, and
        /// anything else, including a bare .cf, shows the help text.
        /// </summary>
        internal static void HandleChatCommand(World world, EntityManager em, FromCharacter from, string rawText)
        {
            EnsureQueries(world);
            if (!em.Exists(from.User) || !em.HasComponent<User>(from.User)) return;
            User user = em.GetComponentData<User>(from.User);
            if (_isLocalHostedServer && _localHostPlatformId == 0)
                _localHostPlatformId = user.PlatformId;

            string[] words = rawText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string sub = words.Length > 1 ? words[1].ToLowerInvariant() : "help";

            if (sub == "reload")
            {
                bool isModded = ModdedUsers.Contains(user.PlatformId);
                // Unlike IsAuthorizedClient this ignores UseServerConfigOnly, so admins and the
                // local host can still reload while the server is locked to its file.
                bool isAuth = user.IsAdmin || (_isLocalHostedServer && user.PlatformId == _localHostPlatformId);
                // For a modded caller the server broadcast is skipped unless the server is locked,
                // because their client is asked to reload and its reply reaches OnClientMessage,
                // which syncs and sends the confirmation line.
                bool reloaded = isAuth && ReloadServerConfigFile(world, broadcast: !isModded || UseServerConfigOnly.Value, sourceLabel: "manual .cf reload");

                if (isModded)
                {
                    // Even a modded non-admin gets the reload request, which only affects their
                    // own client settings since OnClientMessage ignores their rules.
                    PendingReloadFeedback.Add(user.PlatformId);
                    SendChatLine(em, user, Protocol.Marker + Protocol.ReloadWire);
                }
                else if (isAuth)
                {
                    SendChatLine(em, user, !reloaded
                        ? "[CastleFreedom] <color=#FF5555>Server config reload failed; the previous rules stay active.</color>"
                        : _activeRules.Enabled
                        ? $"[CastleFreedom] <color=#55FF55>Server config reloaded.</color> Use {Cyan(".cf status")} to view active rules."
                        : $"[CastleFreedom] <color=#55FF55>Server config reloaded</color> (Mod: {OnOff(false)}).");
                }
                else
                {
                    SendChatLine(em, user, "[CastleFreedom] <color=#FF5555>Only server admins can reload the server config.</color>");
                }
            }
            else if (sub == "status")
            {
                CountUnwalledState(em, out int totalUnwalled, out int unwalledMatch, out int unwalledTreasury, out int unwalledSpeed);
                // Source label: server config when locked, client synced once an authorized
                // client's rules were applied, otherwise server defaults.
                string source = UseServerConfigOnly.Value ? "Server config" : (_hostClientOverrideActive ? "Client synced" : "Server defaults");

                // Shows the server's live-reload flag unless client rules are in charge, then the
                // asking player's own reported flag, falling back to the server's if they never
                // reported one.
                bool liveReloadStatus = UseServerConfigOnly.Value || !_hostClientOverrideActive
                    ? LiveReload.Value
                    : (ClientLiveReloadByPlayer.TryGetValue(user.PlatformId, out bool l) ? l : LiveReload.Value);

                string status = $"[CastleFreedom] <color=#FFD479>Status</color> ({source})\n" +
                                $"Mod: {OnOff(_activeRules.Enabled)} | Live Reload: {OnOff(liveReloadStatus)} | Partial Floor: {OnOff(_activeRules.AllowPartialFloorMatch)}\n" +
                                $"Station Floor: {OnOff(_activeRules.EnableStationFloorBonusWithoutWalls)} | Treasury: {OnOff(_activeRules.EnableTreasuryWithoutWalls)}\n" +
                                $"Speed (no roof): {OnOff(_activeRules.EnableSpeedBonusWithoutRoof)} (Quest: {OnOff(_activeRules.RequireBuildingACastleQuest)}, Floor: {Cyan(_activeRules.SpeedBonusFloorRequirement.ToString())})\n" +
                                $"Unwalled: {Cyan($"{unwalledMatch} Station, {unwalledTreasury} Treasury, {unwalledSpeed} Speed")} ({totalUnwalled} total)";
                SendChatLine(em, user, status);
            }
            else
            {
                string help = $"[CastleFreedom] <color=#FFD479>Commands:</color>\n" +
                              $"{Cyan(".cf status")}: Show active rules and unwalled station counts\n" +
                              $"{Cyan(".cf reload")}: Reload config now (even if LiveReload is Off)\n" +
                              $"{Cyan(".cf help")}: Show this command list";
                SendChatLine(em, user, help);
            }
        }

        /// <summary>
        /// Counts eligible workstations, disabled ones included, then for those not inside an
        /// enclosed room reads the WorkstationLevel flags: MatchingFloor counts as Treasury for
        /// shared-inventory containers and as Station otherwise, and SpeedModifier counts only for
        /// non-containers. eligible includes enclosed stations too, and one station can add to two
        /// tallies.
        /// </summary>
        private static void CountUnwalledState(EntityManager em, out int eligible, out int unwalledMatch, out int unwalledTreasury, out int unwalledSpeed)
        {
            eligible = 0; unwalledMatch = 0; unwalledTreasury = 0; unwalledSpeed = 0;
            var entities = _allWorkstationQuery.ToEntityArray(Allocator.TempJob);
            try
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity entity = entities[i];
                    if (!WorkstationEvaluator.IsEligibleWorkstation(em, entity)) continue;
                    eligible++;
                    bool isEnclosed = false;
                    if (em.HasComponent<CastleRoomConnection>(entity))
                    {
                        // A missing, destroyed or non-room entity leaves the station treated as
                        // not enclosed.
                        Entity room = em.GetComponentData<CastleRoomConnection>(entity).RoomEntity._Entity;
                        if (!Util.IsNull(room) && em.Exists(room) && em.HasComponent<CastleRoom>(room))
                            isEnclosed = em.GetComponentData<CastleRoom>(room).IsEnclosedRoom;
                    }
                    if (isEnclosed) continue;
                    WorkstationLevel level = em.GetComponentData<CastleWorkstation>(entity).WorkstationLevel;
                    bool hasContainer = em.HasComponent<CastleSharedInventory>(entity);
                    if ((level & WorkstationLevel.MatchingFloor) != 0) { if (hasContainer) unwalledTreasury++; else unwalledMatch++; }
                    if (!hasContainer && (level & WorkstationLevel.SpeedModifier) != 0) unwalledSpeed++;
                }
            }
            finally { entities.Dispose(); }
        }

        /// <summary>
        /// UTC last-write time of the config file, or DateTime.MinValue when the file is missing or
        /// reading it throws.
        /// </summary>
        private static DateTime WriteTime()
        {
            try
            {
                string path = ServerConfigFile.ConfigFilePath;
                return System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            }
            catch (Exception) { return DateTime.MinValue; }
        }

        /// <summary>
        /// Runs before the castle block system updates; any added, removed or updated floor in its
        /// floor queries marks floors dirty, and the flag stays set until OnWorkstationsPost
        /// consumes it.
        /// </summary>
        internal static void OnCastleBlockPre(CastleBlockSystem sys)
        {
            EnsureQueries(sys.World);
            var q = sys._FloorQueries;
            int changed = q.AddedQuery.CalculateEntityCount() + q.RemovedQuery.CalculateEntityCount() + q.UpdatedQuery.CalculateEntityCount();
            if (changed > 0)
            {
                _floorsDirty = true;
                Diag($"Floor change detected (delta={changed}).");
            }
        }

        /// <summary>
        /// Samples the workstation system's pending-change queries before it runs; unlike
        /// _floorsDirty this flag is overwritten on every call, so only the latest pre-update
        /// counts.
        /// </summary>
        internal static void OnWorkstationsPre(CastleBuildingWorkstationsSystem sys)
        {
            EnsureQueries(sys.World);
            int changed =
                sys._AddedFloorsQuery.CalculateEntityCount() +
                sys._MovedFloorsQuery.CalculateEntityCount() +
                sys._AddedWorkstationsQuery.CalculateEntityCount() +
                sys._MovedWorkstationsQuery.CalculateEntityCount() +
                sys._RemovedWorkstationsQuery.CalculateEntityCount() +
                sys._HandleRoomEventsQuery.CalculateEntityCount() +
                sys._RecalculateWorkstationLevelQuery.CalculateEntityCount();
            _workstationsPreDirty = changed > 0;
        }

        /// <summary>
        /// Runs after the workstation system; if either dirty flag is set it clears both and
        /// re-evaluates all workstations, including disabled ones until the first full evaluation
        /// is done. A floor change sets the reason label ahead of workstation changes.
        /// </summary>
        internal static void OnWorkstationsPost(CastleBuildingWorkstationsSystem sys)
        {
            EnsureQueries(sys.World);
            if (!_floorsDirty && !_workstationsPreDirty) return;
            bool includeDisabled = !_initialEvalDone;
            string reason = _floorsDirty ? "floorChange" : "workstationSys";
            _floorsDirty = false;
            _workstationsPreDirty = false;
            EvaluateAll(sys.World, sys.EntityManager, includeDisabled, reason);
        }

        /// <summary>
        /// Checks quest unlocks only when the quest can affect results, which needs the mod, the
        /// roof-free speed bonus and the quest requirement all on; a new unlock triggers a full
        /// re-evaluation.
        /// </summary>
        internal static void OnAchievementActivity(World world, EntityManager em)
        {
            if (world == null) return;
            EnsureQueries(world);
            if (!_activeRules.Enabled || !_activeRules.EnableSpeedBonusWithoutRoof || !_activeRules.RequireBuildingACastleQuest) return;
            if (QuestGate.CheckForNewUnlocks(em, Diag))
                EvaluateAll(world, em, includeDisabled: true, reason: "questUnlock");
        }

        /// <summary>
        /// Per-frame driver: polls live reload with exceptions logged once and swallowed so the
        /// rest still runs, retries the startup evaluation until there is something to evaluate,
        /// then scans for newly active workstations every StreamPollIntervalFrames frames.
        /// </summary>
        internal static void Tick(World world)
        {
            if (world == null) return;
            EnsureQueries(world);
            try { PollServerLiveReload(world); } catch (Exception ex) { Util.LogExceptionOnce("Server.LiveReload", ex); }

            var em = world.EntityManager;
            if (!_initialEvalDone)
            {
                var cbs = world.GetExistingSystemManaged<CastleBlockSystem>();
                // Waits until floor data exists and holds entries or a workstation is active, so
                // the startup pass is not spent on an empty world.
                if (cbs != null && cbs._Floors.IsCreated && (cbs._Floors.Count() > 0 || _activeWorkstationQuery.CalculateEntityCount() > 0))
                    EvaluateAll(world, em, includeDisabled: true, reason: "startupInit");
            }

            // Example: a scan at frame 100 sets the next one for frame 130.
            if (Time.frameCount < _nextStreamPollFrame) return;
            _nextStreamPollFrame = Time.frameCount + StreamPollIntervalFrames;
            PollNewlyActiveWorkstations(world, em);
        }

        /// <summary>
        /// Evaluates only active workstations whose key was not yet in SeenActiveWorkstations, so
        /// each is handled here at most once per world; ones already reached by EvaluateAll are
        /// skipped because it records enabled entities too.
        /// </summary>
        private static void PollNewlyActiveWorkstations(World world, EntityManager em)
        {
            var cbs = world.GetExistingSystemManaged<CastleBlockSystem>();
            if (cbs == null || !cbs._Floors.IsCreated) return;
            var entities = _activeWorkstationQuery.ToEntityArray(Allocator.TempJob);
            try
            {
                int newCount = 0, updated = 0;
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity entity = entities[i];
                    if (!SeenActiveWorkstations.Add(Util.Key(entity))) continue;
                    newCount++;
                    if (WorkstationEvaluator.EvaluateEntity(world, em, cbs, entity, _activeRules, "streamIn", Diag)) updated++;
                }
                if (updated > 0) Diag($"Chunk stream-in evaluated {newCount} new active workstation(s), updated={updated}.");
            }
            finally { entities.Dispose(); }
        }

        /// <summary>
        /// Full pass with the active rules over either query; it returns without marking startup
        /// done while the castle block system or its floor data is missing.
        /// </summary>
        private static void EvaluateAll(World world, EntityManager em, bool includeDisabled, string reason)
        {
            var cbs = world.GetExistingSystemManaged<CastleBlockSystem>();
            if (cbs == null || !cbs._Floors.IsCreated) return;
            _initialEvalDone = true;

            EntityQuery query = includeDisabled ? _allWorkstationQuery : _activeWorkstationQuery;
            var entities = query.ToEntityArray(Allocator.TempJob);
            int total = 0, updated = 0;
            try
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity entity = entities[i];
                    // Recorded before the eligibility check, so ineligible enabled workstations
                    // are also kept out of the stream-in poll.
                    if (!em.HasComponent<Disabled>(entity)) SeenActiveWorkstations.Add(Util.Key(entity));
                    if (!WorkstationEvaluator.IsEligibleWorkstation(em, entity)) continue;
                    total++;
                    if (WorkstationEvaluator.EvaluateEntity(world, em, cbs, entity, _activeRules, reason, Diag)) updated++;
                }
            }
            finally { entities.Dispose(); }
            // Passes that include disabled entities always log when diagnostics are on;
            // active-only passes log only when something was updated.
            if (updated > 0 || includeDisabled)
                Diag($"Evaluated ({reason}, includeDisabled={includeDisabled}): eligible={total}, updated={updated}.");
        }
    }
}
