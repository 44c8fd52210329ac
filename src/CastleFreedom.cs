/*
 * Loads either a server part or a client part of a BepInEx plugin, chosen by the running product
 * name, and holds the pieces shared by both: config binding with live reload, a RuleSettings
 * snapshot, a space-separated text protocol, logging and entity helpers, a floor footprint check
 * and a quest gate. On the client, a prefix on the gameplay input update polls the config file,
 * then ticks the link and the tooltips, and a prefix on the chat update reads server messages.
 * Config values are copied into RuleSettings, which Protocol writes to and reads from wire strings
 * whose seven flag fields share one fixed order. QuestGate keeps per-owner caches that last until
 * Reset is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.UI;
using ProjectM.CastleBuilding.Systems;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Stunlock.Core;
using Stunlock.Localization;

namespace CastleFreedom
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class CastleFreedomPlugin : BasePlugin
    {
        public const string PluginGUID = "com.zenroVel.CastleFreedom";
        public const string PluginName = "CastleFreedom";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Set first thing in Load; Util.Log reads it, so every helper that logs needs Load to have
        /// run.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>True when running as the dedicated server. Decides which part and patches are loaded.</summary>
        internal static bool IsServer;

        private Harmony _harmony;

        public override void Load()
        {
            Log = base.Log;
            // A plain string comparison with the dedicated server's product name; any other
            // product name takes the client path.
            IsServer = Application.productName == "VRisingServer";

            _harmony = new Harmony(PluginGUID);

            // Only one of the two sets of patches is applied per process, and only the client
            // binds CastleFreedomConfig here.
            if (IsServer)
            {
                ServerPart.Load();
                _harmony.PatchAll(typeof(ServerPatches));
            }
            else
            {
                // Bound before the client patches go in, so the first InputPrefix call already
                // finds File and the entries set.
                CastleFreedomConfig.Bind(Config);
                _harmony.PatchAll(typeof(ClientPatches));
                Log.LogInfo($"{PluginName} v{PluginVersion} loaded (client part: Gale live-reload sync & bonus tooltips).");
            }
        }

        public override bool Unload()
        {
            // Tooltips are restored before UnpatchSelf, while the client state is still in place;
            // a failure is logged and does not stop the unpatch.
            if (!IsServer)
            {
                // Restore the original tooltip texts on unload.
                try { ClientUiTooltips.RestoreAll(); }
                catch (Exception ex) { Util.LogExceptionOnce("Client.RestoreOnUnload", ex); }
            }
            _harmony?.UnpatchSelf();
            return true;
        }
    }

    /// <summary>Client-side hooks: per-update config/link/tooltip work and reading server chat messages.</summary>
    [HarmonyPatch]
    internal static class ClientPatches
    {
        /// <summary>Runs before every gameplay input update: config live-reload, then link/UI work.</summary>
        [HarmonyPatch(typeof(GameplayInputSystem), nameof(GameplayInputSystem.OnUpdate))]
        [HarmonyPrefix]
        private static void InputPrefix(GameplayInputSystem __instance)
        {
            // Each step has its own try so that a throw in one does not skip the next;
            // LogExceptionOnce keeps a failure that repeats every update from flooding the log.
            try { CastleFreedomConfig.PollLiveReload(); }
            catch (Exception ex) { Util.LogExceptionOnce("Client.LiveReload", ex); }
            try { ClientLink.Tick(__instance.World); }
            catch (Exception ex) { Util.LogExceptionOnce("Client.LinkTick", ex); }
            // After LinkTick, so values received in this tick are used for the tooltips right away.
            try { ClientUiTooltips.Tick(__instance.World); }
            catch (Exception ex) { Util.LogExceptionOnce("Client.TooltipsTick", ex); }
        }

        /// <summary>Reads the server greeting and server messages from the client chat.</summary>
        [HarmonyPatch(typeof(ClientChatSystem), nameof(ClientChatSystem.OnUpdate))]
        [HarmonyPrefix]
        private static void ChatPrefix(ClientChatSystem __instance)
        {
            // As a Harmony prefix this runs before the chat system's own update each time it is
            // called.
            try { ClientLink.ReadServerMessages(__instance); }
            catch (Exception ex) { Util.LogExceptionOnce("Client.ReadChat", ex); }
        }
    }

    /// <summary>Central config binding and live reload.</summary>
    internal static class CastleFreedomConfig
    {
        /// <summary>
        /// Section names are the headings used in the BepInEx config file; renaming one moves its
        /// entries to a new section.
        /// </summary>
        private const string SectionGeneral = "1. General";
        private const string SectionFloorBonuses = "2. Matching Floor Bonuses";
        private const string SectionSpeedBonus = "3. Speed Bonus Without Roof";
        private const string SectionClientUi = "4. Client UI";
        private const string SectionDebug = "5. Debug";

        internal static ConfigFile File;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> LiveReload;
        internal static ConfigEntry<bool> AllowPartialFloorMatch;
        internal static ConfigEntry<bool> EnableStationFloorBonusWithoutWalls;
        internal static ConfigEntry<bool> EnableTreasuryWithoutWalls;
        internal static ConfigEntry<bool> EnableSpeedBonusWithoutRoof;
        internal static ConfigEntry<bool> RequireBuildingACastleQuest;
        internal static ConfigEntry<SpeedFloorMode> SpeedBonusFloorRequirement;
        internal static ConfigEntry<bool> UpdateBonusTooltips;
        internal static ConfigEntry<bool> LogDiagnostics;

        internal static void Bind(ConfigFile cfg)
        {
            File = cfg;

            // Each Bind call returns the existing value from the file when the key is already
            // present, otherwise the default given here.
            Enabled = cfg.Bind(SectionGeneral, "Enabled", true,
                "Master switch for Castle Freedom. Off immediately restores vanilla enclosed-room requirements for all stations and containers (in Solo / Host play).");
            LiveReload = cfg.Bind(SectionGeneral, "LiveReload", true,
                "Re-reads this config file automatically about 0.5 s after saving and syncs changes live to the local server without restarting. If turned off, use the .cf reload chat command to reload manually (and pick up turning LiveReload back on).");
            AllowPartialFloorMatch = cfg.Bind(SectionGeneral, "AllowPartialFloorMatch", true,
                "Applies to all floor checks (stations, Treasury chests, and floor-based speed modes). On (default): only part of the station or chest needs to touch the required floor tiles, so chests and stations can sit edge-to-edge across floor borders. Off: the entire footprint must rest on the required floor tiles.");

            EnableStationFloorBonusWithoutWalls = cfg.Bind(SectionFloorBonuses, "EnableStationFloorBonusWithoutWalls", true,
                "Stations (crafting, refining, forges, paper presses, prison, servant coffins, etc.) receive their Matching Floor bonus on matching floor tiles (no walls or roof needed).");
            EnableTreasuryWithoutWalls = cfg.Bind(SectionFloorBonuses, "EnableTreasuryWithoutWalls", true,
                "Storage containers (CastleSharedInventory) receive the Treasury shared-inventory perk on Treasury floor tiles (no walls or roof needed).");

            EnableSpeedBonusWithoutRoof = cfg.Bind(SectionSpeedBonus, "EnableSpeedBonusWithoutRoof", true,
                "Stations receive the Confined Room (+25% speed) bonus without walls or a roof once unlocked. Real roofs and daytime sunlight stay unchanged.");
            RequireBuildingACastleQuest = cfg.Bind(SectionSpeedBonus, "Require Building a Castle Quest", true,
                "Requires the castle owner to have built an enclosed, roofed room at least once (journal quest \"Building a Castle\") before their castle stations gain the roof-free speed bonus. Off unlocks it immediately.");
            SpeedBonusFloorRequirement = cfg.Bind(SectionSpeedBonus, "SpeedBonusFloorRequirement", SpeedFloorMode.None,
                "Floor required under an unwalled station for the roof-free speed bonus.\n" +
                "(Stations inside a real enclosed room always keep their vanilla +25% speed bonus.)\n\n" +
                "- None (default): Anywhere inside castle territory, even on bare ground.\n" +
                "- AnyCastleFloor: Requires any castle floor tiles.\n" +
                "- MatchingFloorOnly [STRICTER THAN VANILLA]: Optional balance tradeoff. Requires matching floor tiles (or any castle floor if the station has none).\n\n" +
                "Respects AllowPartialFloorMatch.");

            UpdateBonusTooltips = cfg.Bind(SectionClientUi, "UpdateBonusTooltips", true,
                "Updates station and container bonus tooltip requirement texts to reflect Castle Freedom's active rules (always matching the server's active settings).");

            LogDiagnostics = cfg.Bind(SectionDebug, "LogDiagnostics", false,
                "Writes diagnostic lines (handshakes, config sync, tooltip updates, and in Solo play server evaluation logs) to the BepInEx log.");

            // Both write times start at the file's current time so the first poll does not treat
            // the already loaded file as a change.
            _loadedWriteTime = WriteTime();
            _pendingWriteTime = _loadedWriteTime;
        }

        /// <summary>
        /// Returns a snapshot copy; later reloads change the entries but not a RuleSettings that
        /// was already taken. Requires Bind to have run, since it reads every entry's Value.
        /// </summary>
        internal static RuleSettings CurrentRules()
        {
            return new RuleSettings
            {
                Enabled = Enabled.Value,
                EnableStationFloorBonusWithoutWalls = EnableStationFloorBonusWithoutWalls.Value,
                EnableTreasuryWithoutWalls = EnableTreasuryWithoutWalls.Value,
                AllowPartialFloorMatch = AllowPartialFloorMatch.Value,
                EnableSpeedBonusWithoutRoof = EnableSpeedBonusWithoutRoof.Value,
                RequireBuildingACastleQuest = RequireBuildingACastleQuest.Value,
                SpeedBonusFloorRequirement = SpeedBonusFloorRequirement.Value,
                LiveReload = LiveReload.Value,
                LogDiagnostics = LogDiagnostics.Value,
            };
        }

        internal static void Diag(string text)
        {
            // Returns quietly when the entries are not bound yet, so it can be called before Bind.
            if (LogDiagnostics == null || !LogDiagnostics.Value) return;
            Util.Log.LogInfo("[Diag] " + text);
        }

        /// <summary>
        /// Manual reload (the '.cf reload' chat command). Re-reads the config file immediately,
        /// resets the change tracking and marks the tooltips for an update.
        /// </summary>
        internal static bool ForceReload()
        {
            if (File == null) return false;
            // With SaveOnConfigSet off, the values that Reload assigns are not written back to the
            // file, which would change its write time and look like a new edit; the previous
            // setting is restored in finally either way.
            bool prevSave = File.SaveOnConfigSet;
            File.SaveOnConfigSet = false;
            try
            {
                File.Reload();
                // Re-reading the write time after Reload makes a save done during the reload count
                // as already loaded.
                _loadedWriteTime = WriteTime();
                _pendingWriteTime = _loadedWriteTime;
                _nextPoll = Time.unscaledTime + PollSeconds; // push next polling window out to avoid double-reload
                // Clears the once-only warning flag so a later failure in PollLiveReload is
                // reported again.
                _reloadErrorLogged = false;
                ClientUiTooltips.MarkDirty();
                Util.Log.LogInfo($"Client config reloaded (manual .cf reload, LiveReload={LiveReload.Value}).");
                return true;
            }
            catch (Exception ex)
            {
                Util.Log.LogWarning("Manual client config reload failed: " + ex.Message);
                return false;
            }
            finally
            {
                File.SaveOnConfigSet = prevSave;
            }
        }

        /// <summary>
        /// Poll window in unscaled seconds, so pausing or slowing game time does not slow the
        /// check.
        /// </summary>
        private const float PollSeconds = 0.5f;
        /// <summary>
        /// Next unscaled time at which PollLiveReload may read the file's write time.
        /// </summary>
        private static float _nextPoll;
        /// <summary>
        /// Write time of the file contents last applied.
        /// </summary>
        private static DateTime _loadedWriteTime;
        /// <summary>
        /// Write time seen on the last poll that differs from the loaded one; a reload happens only
        /// once the same value is seen again.
        /// </summary>
        private static DateTime _pendingWriteTime;
        /// <summary>
        /// Keeps repeated reload failures to one warning until a reload succeeds.
        /// </summary>
        private static bool _reloadErrorLogged;

        /// <summary>
        /// Polls the config file's write time at most once per PollSeconds. A changed write time is only
        /// acted on once the same write time has been seen on two polls in a row, so a reload does not race
        /// with an editor that is still writing the file. The .cf reload command (ForceReload) remains the
        /// immediate path.
        /// </summary>
        internal static void PollLiveReload()
        {
            if (File == null || !LiveReload.Value) return;
            float now = Time.unscaledTime;
            if (now < _nextPoll) return; // rate limit: at most one check per PollSeconds
            _nextPoll = now + PollSeconds;

            DateTime write = WriteTime();
            // MinValue means the file is missing or unreadable, and nothing is done; an unchanged
            // write time also returns early.
            if (write == DateTime.MinValue || write == _loadedWriteTime) return;

            // Example: a save at write time W is first seen on one poll, which only stores W as
            // pending; the poll 0.5 s later sees W again, matches pending, and reloads, so a
            // reload lands about 0.5 to 1 s after the save.
            if (write != _pendingWriteTime)
            {
                // new apparent change: wait one more window until the write time is stable.
                _pendingWriteTime = write;
                return;
            }

            bool prevSave = File.SaveOnConfigSet;
            File.SaveOnConfigSet = false;
            try
            {
                // On a throw here _pendingWriteTime still equals the unchanged write time, so each
                // later poll tries the reload again until it succeeds or the file changes.
                File.Reload();
                _loadedWriteTime = WriteTime();
                _pendingWriteTime = _loadedWriteTime;
                _reloadErrorLogged = false;
                ClientUiTooltips.MarkDirty();
                Util.Log.LogInfo("Client config changed, reloaded (LiveReload).");
            }
            catch (Exception ex)
            {
                if (!_reloadErrorLogged)
                {
                    _reloadErrorLogged = true;
                    Util.Log.LogWarning("Config reload failed, trying again: " + ex.Message);
                }
                // keep _loadedWriteTime: the next (fully written) change is detected cleanly afterwards
            }
            finally
            {
                File.SaveOnConfigSet = prevSave;
            }
        }

        /// <summary>
        /// Returns the file's UTC last write time, or DateTime.MinValue when the file does not
        /// exist or the lookup throws; callers treat MinValue as no information.
        /// </summary>
        private static DateTime WriteTime()
        {
            try
            {
                string path = File.ConfigFilePath;
                return System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }
    }

    /// <summary>Floor required under an unwalled station for the roof-free speed bonus; sent as its int.</summary>
    internal enum SpeedFloorMode
    {
        /// <summary>
        /// The int values go over the wire through FormatFlags; TryParseCore maps any number
        /// outside 0..2 back to None.
        /// </summary>
        None = 0,
        AnyCastleFloor = 1,
        MatchingFloorOnly = 2,
    }

    /// <summary>Plain copy of all config values as exchanged between server and client.</summary>
    internal struct RuleSettings
    {
        public bool Enabled;
        public bool EnableStationFloorBonusWithoutWalls;
        public bool EnableTreasuryWithoutWalls;
        public bool AllowPartialFloorMatch;
        public bool EnableSpeedBonusWithoutRoof;
        public bool RequireBuildingACastleQuest;
        public SpeedFloorMode SpeedBonusFloorRequirement;
        public bool LiveReload;
        public bool LogDiagnostics;

        /// <summary>Compares gameplay-relevant settings only (ignores LiveReload and LogDiagnostics).</summary>
        public bool GameplayEquals(RuleSettings other)
        {
            return Enabled == other.Enabled
                && EnableStationFloorBonusWithoutWalls == other.EnableStationFloorBonusWithoutWalls
                && EnableTreasuryWithoutWalls == other.EnableTreasuryWithoutWalls
                && AllowPartialFloorMatch == other.AllowPartialFloorMatch
                && EnableSpeedBonusWithoutRoof == other.EnableSpeedBonusWithoutRoof
                && RequireBuildingACastleQuest == other.RequireBuildingACastleQuest
                && SpeedBonusFloorRequirement == other.SpeedBonusFloorRequirement;
        }

        /// <summary>
        /// One-line text of all nine fields for log output, including the two that GameplayEquals
        /// leaves out.
        /// </summary>
        public string Describe()
        {
            return $"Enabled={Enabled}, LiveReload={LiveReload}, PartialFloor={AllowPartialFloorMatch}, " +
                $"StationFloor={EnableStationFloorBonusWithoutWalls}, Treasury={EnableTreasuryWithoutWalls}, " +
                $"SpeedNoRoof={EnableSpeedBonusWithoutRoof}, QuestGate={RequireBuildingACastleQuest}, " +
                $"SpeedFloor={SpeedBonusFloorRequirement}, Diag={LogDiagnostics}";
        }
    }

    /// <summary>
    /// Text wire format for the server/client link. Wrong version, too few fields or a non-numeric
    /// floor mode are rejected; an out-of-range floor mode falls back to 0.
    /// </summary>
    internal static class Protocol
    {
        internal const int Version = 1;
        /// <summary>
        /// Prefix that marks link messages; used outside this class.
        /// </summary>
        internal const string Marker = "[[CastleFreedom]] ";
        /// <summary>
        /// Prefix of the greeting text that BuildGreeting writes; the trailing space separates it
        /// from the message.
        /// </summary>
        internal const string Hello = "[CastleFreedom] "; // prefix of the server greeting

        internal const string ReloadWire = "reload";

        internal static string BuildGreeting(RuleSettings r)
        {
            string flags = FormatFlags(r);
            // Both texts end in the same "(v=N flags)" tag, so TryParseGreeting reads the rules
            // whether or not Enabled is set.
            return r.Enabled
                ? $"{Hello}Castle bonuses without walls or roofs are active. (v={Version} {flags})"
                : $"{Hello}Installed on this server (currently disabled). (v={Version} {flags})";
        }

        internal static bool TryParseGreeting(string text, out RuleSettings rules)
        {
            rules = default;
            // The tag includes the current Version, so a greeting from another protocol version is
            // not found and parsing returns false.
            string tag = "(v=" + Version + " ";
            // LastIndexOf takes the final tag when the text holds more than one.
            int start = text.LastIndexOf(tag, StringComparison.Ordinal);
            if (start < 0) return false;
            start += tag.Length;
            int end = text.IndexOf(')', start);
            // Also covers a missing closing parenthesis, where IndexOf returns -1.
            if (end <= start) return false;
            // RemoveEmptyEntries tolerates repeated spaces; tokens past the seventh flag are
            // ignored by TryParseCore.
            string[] parts = text.Substring(start, end - start).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return TryParseCore(parts, 0, out rules);
        }

        /// <summary>Server -> client config broadcast: "rules v flags serverOnly".</summary>
        internal static string RulesWire(RuleSettings r, bool serverOnly)
        {
            // Example with all flags on, mode MatchingFloorOnly and serverOnly true: "rules 1 1 1
            // 1 1 1 1 2 1", which is ten tokens.
            return "rules " + Version + " " + FormatFlags(r) + " " + (serverOnly ? "1" : "0");
        }

        internal static bool TryParseRules(string[] parts, out RuleSettings rules, out bool serverOnly)
        {
            rules = default;
            serverOnly = false;
            // Ten tokens are needed: the "rules" word, the version, seven flags, then serverOnly
            // at index 9.
            if (parts == null || parts.Length < 10 || parts[0] != "rules") return false;
            if (parts[1] != Version.ToString(CultureInfo.InvariantCulture)) return false;
            if (!TryParseCore(parts, 2, out rules)) return false;
            // Only the exact token "1" counts as true; any other text gives false.
            serverOnly = parts[9] == "1";
            return true;
        }

        /// <summary>Client -> server apply request: "set v flags diag live".</summary>
        internal static string ClientSetWire(RuleSettings r)
        {
            // Eleven tokens: "set", version, seven flags, then LogDiagnostics and LiveReload,
            // which RulesWire does not carry.
            return "set " + Version + " " + FormatFlags(r) + " " + (r.LogDiagnostics ? "1" : "0") + " " + (r.LiveReload ? "1" : "0");
        }

        internal static bool TryParseClientSet(string[] parts, out RuleSettings rules)
        {
            rules = default;
            if (parts == null || parts.Length < 11 || parts[0] != "set") return false;
            if (parts[1] != Version.ToString(CultureInfo.InvariantCulture)) return false;
            if (!TryParseCore(parts, 2, out rules)) return false;
            // Index 9 and 10 follow the seven flags that start at index 2.
            rules.LogDiagnostics = parts[9] == "1";
            rules.LiveReload = parts[10] == "1";
            return true;
        }

        /// <summary>
        /// Field order here must stay the same as in TryParseCore; changing either means changing
        /// both and Version.
        /// </summary>
        private static string FormatFlags(RuleSettings r)
        {
            return (r.Enabled ? "1" : "0")
                + " " + (r.EnableStationFloorBonusWithoutWalls ? "1" : "0")
                + " " + (r.EnableTreasuryWithoutWalls ? "1" : "0")
                + " " + (r.AllowPartialFloorMatch ? "1" : "0")
                + " " + (r.EnableSpeedBonusWithoutRoof ? "1" : "0")
                + " " + (r.RequireBuildingACastleQuest ? "1" : "0")
                + " " + ((int)r.SpeedBonusFloorRequirement).ToString(CultureInfo.InvariantCulture);
        }

        private static bool TryParseCore(string[] parts, int offset, out RuleSettings rules)
        {
            rules = default;
            // Seven tokens from offset are required; the floor mode at offset + 6 is the only
            // field checked for form.
            if (parts == null || parts.Length < offset + 7) return false;
            int mode;
            if (!int.TryParse(parts[offset + 6], NumberStyles.Integer, CultureInfo.InvariantCulture, out mode)) return false;
            // Example: a mode token of "5" or "-1" parses but is out of range, so the rules get
            // None instead of failing.
            if (mode < 0 || mode > (int)SpeedFloorMode.MatchingFloorOnly) mode = 0;
            // Each bool field is true only for the exact token "1", so "0", "true" or anything
            // else reads as false.
            rules.Enabled = parts[offset + 0] == "1";
            rules.EnableStationFloorBonusWithoutWalls = parts[offset + 1] == "1";
            rules.EnableTreasuryWithoutWalls = parts[offset + 2] == "1";
            rules.AllowPartialFloorMatch = parts[offset + 3] == "1";
            rules.EnableSpeedBonusWithoutRoof = parts[offset + 4] == "1";
            rules.RequireBuildingACastleQuest = parts[offset + 5] == "1";
            rules.SpeedBonusFloorRequirement = (SpeedFloorMode)mode;
            return true;
        }
    }

    internal static class Util
    {
        /// <summary>
        /// Routed through the plugin's logger, so it is null until CastleFreedomPlugin.Load has
        /// run.
        /// </summary>
        internal static ManualLogSource Log => CastleFreedomPlugin.Log;

        internal static void LogExceptionOnce(string where, Exception ex)
        {
            // The key joins place, exception type and message, so the same failure at the same
            // place is logged once per process, while a different message at the same place is
            // logged again.
            string key = where + ":" + ex.GetType().Name + ":" + ex.Message;
            if (LoggedExceptions.Add(key))
            {
                Log.LogError($"[{where}] {ex}");
            }
        }

        /// <summary>
        /// Grows by one entry per distinct key and is never cleared.
        /// </summary>
        private static readonly HashSet<string> LoggedExceptions = new HashSet<string>();

        /// <summary>
        /// Field-wise check that matches Entity.Null, where both Index and Version are 0.
        /// </summary>
        internal static bool IsNull(Entity e) => e.Index == 0 && e.Version == 0;
        internal static bool Same(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
        /// <summary>
        /// Packs Index into the high 32 bits and Version into the low 32 bits; for example Index 5
        /// and Version 2 give 5 &lt;&lt; 32 | 2 = 21474836482.
        /// </summary>
        internal static long Key(Entity e) => ((long)e.Index << 32) | (uint)e.Version;
        internal static string Id(Entity e) => IsNull(e) ? "null" : e.Index + ":" + e.Version;

        private static readonly Dictionary<int, string> PrefabNames = new Dictionary<int, string>();

        /// <summary>Prefab debug name like "KitchenTier2(-482367265)". Cached per prefab GUID.</summary>
        internal static string PrefabName(World world, PrefabGUID guid)
        {
            int hash = guid.GuidHash;
            // A zero hash returns at once without a lookup and is not cached.
            if (hash == 0) return "none(0)";
            if (PrefabNames.TryGetValue(hash, out string cached)) return cached;
            string name = "?";
            try
            {
                var ps = world.GetExistingSystemManaged<PrefabCollectionSystem>();
                // Looks the name up in the prefab collection system's lookup map; when the system
                // is missing or the lookup fails the name stays "?".
                if (ps != null && ps._PrefabLookupMap.TryGetFixedName(guid, out FixedString128Bytes fixedName))
                    name = fixedName.ToString();
            }
            catch (Exception ex) { LogExceptionOnce("PrefabName", ex); }
            string result = name + "(" + hash + ")";
            // Failed lookups are cached too, so a "?" name stays for that GUID for the rest of the
            // process.
            PrefabNames[hash] = result;
            return result;
        }

        /// <summary>
        /// Checks run from cheapest to most specific: null entity, then existence, then presence of
        /// a PrefabGUID, and only then the named prefab lookup.
        /// </summary>
        internal static string Describe(World world, EntityManager em, Entity e)
        {
            if (IsNull(e)) return "null";
            if (!em.Exists(e)) return Id(e) + "(gone)";
            if (!em.HasComponent<PrefabGUID>(e)) return Id(e) + "(noPrefab)";
            return Id(e) + " " + PrefabName(world, em.GetComponentData<PrefabGUID>(e));
        }
    }

    /// <summary>Floor coverage of a footprint, as FloorFootprintChecker reports it.</summary>
    internal struct FootprintResult
    {
        /// <summary>
        /// True when every floor block in the footprint holds a CastleFloor entity.
        /// </summary>
        public bool AllHaveFloor;
        /// <summary>
        /// True when at least one floor block in the footprint holds a CastleFloor entity.
        /// </summary>
        public bool AnyHasFloor;
        /// <summary>
        /// True only when some block matches the target, every block has floor, and every
        /// non-matching block is Dirt_01.
        /// </summary>
        public bool AllMatchFloor;
        /// <summary>
        /// True when at least one block's floor equals the target; always false when the target is
        /// CastleFloorTypes.Any.
        /// </summary>
        public bool AnyMatchFloor;
    }

    /// <summary>
    /// Shared floor footprint check: walks the floor blocks covered by the given bounds in
    /// CastleBlockSystem._Floors and reports floor coverage and matching floor types.
    /// </summary>
    internal static class FloorFootprintChecker
    {
        internal static FootprintResult Evaluate(EntityManager em, CastleBlockSystem cbs, BoundsMinMax tb, byte heightLevel, CastleFloorTypes targetMatchType)
        {
            var result = default(FootprintResult);
            // A missing system or an uncreated _Floors map returns all four fields false.
            if (cbs == null || !cbs._Floors.IsCreated) return result;

            int minX = tb.Min.x;
            int minY = tb.Min.y;
            // The bounds' Max is used as exclusive, and Math.Max keeps at least one cell when Max
            // is not above Min. Example: Min (10,10) and Max (12,12) give cells 10..11 on each
            // axis.
            int maxX = Math.Max(minX, tb.Max.x - 1);
            int maxY = Math.Max(minY, tb.Max.y - 1);

            // The corner cells are turned into floor block keys, and the loops below walk every
            // block from the start key to the end key at the same height level.
            CastleFloorBlock startKey = CastleFloorBlock.GetFloorBlock(new int2(minX, minY), heightLevel);
            CastleFloorBlock endKey = CastleFloorBlock.GetFloorBlock(new int2(maxX, maxY), heightLevel);

            bool allHaveFloor = true;
            bool anyHasFloor = false;
            bool allMatchFloor = true;
            bool anyMatchFloor = false;

            for (int bx = startKey.Value.x; bx <= endKey.Value.x; bx++)
            {
                // The block key's z component is the second axis, matching the y of the int2 cell
                // passed to GetFloorBlock.
                for (int by = startKey.Value.z; by <= endKey.Value.z; by++)
                {
                    var key = new CastleFloorBlock(bx, by, heightLevel);
                    // A block counts as floor only if the map has an entry, the entity still
                    // exists and it carries CastleFloor; otherwise both "all" results drop to
                    // false.
                    if (!(cbs._Floors.TryGetValue(key, out Entity floorEntity) && em.Exists(floorEntity) && em.HasComponent<CastleFloor>(floorEntity)))
                    {
                        allHaveFloor = false;
                        allMatchFloor = false;
                        continue;
                    }

                    anyHasFloor = true;
                    CastleFloorTypes actualFloor = em.GetComponentData<CastleFloor>(floorEntity).FloorType;

                    // With CastleFloorTypes.Any the match flags are never touched, and the results
                    // below force AnyMatchFloor and AllMatchFloor to false.
                    if (targetMatchType != CastleFloorTypes.Any)
                    {
                        if (actualFloor == targetMatchType)
                        {
                            anyMatchFloor = true;
                        }
                        else if (actualFloor != CastleFloorTypes.Dirt_01)
                        {
                            allMatchFloor = false;
                        }
                    }
                }
            }

            result.AllHaveFloor = allHaveFloor;
            result.AnyHasFloor = anyHasFloor;
            result.AnyMatchFloor = targetMatchType != CastleFloorTypes.Any && anyMatchFloor;
            // Example: a two-block footprint with one matching tile and one Dirt_01 tile gives
            // AnyMatchFloor and AllMatchFloor true; with one empty block, AllHaveFloor and
            // AllMatchFloor are both false.
            result.AllMatchFloor = result.AnyMatchFloor && allHaveFloor && allMatchFloor;
            return result;
        }
    }

    /// <summary>
    /// Journal quest "Building a Castle" gate for the roof-free speed bonus.
    /// </summary>
    internal static class QuestGate
    {
        /// <summary>
        /// Achievement GUIDs compared with the owner's claimed and in-progress buffers in
        /// HasCompletedBuildingACastle.
        /// </summary>
        private static readonly PrefabGUID JournalCompleteARoom = new PrefabGUID(334973636);
        private static readonly PrefabGUID JournalSubTaskCompleteARoom = new PrefabGUID(-1280890101);
        /// <summary>
        /// Any of these found among the claimed achievements also counts as completion.
        /// </summary>
        private static readonly PrefabGUID[] FallbackQuests =
        {
            new PrefabGUID(134993992),
            new PrefabGUID(606418711),
            new PrefabGUID(149111189),
        };

        /// <summary>
        /// Cached result per owner key from Util.Key; once true it stays true until Reset.
        /// </summary>
        private static readonly Dictionary<long, bool> OwnerUnlocked = new Dictionary<long, bool>();
        /// <summary>
        /// Owners whose cached result is false, kept so CheckForNewUnlocks can look at them again.
        /// </summary>
        private static readonly Dictionary<long, Entity> LockedOwners = new Dictionary<long, Entity>();

        internal static void Reset()
        {
            OwnerUnlocked.Clear();
            LockedOwners.Clear();
        }

        internal static bool IsCastleUnlocked(EntityManager em, Entity heartEntity, bool requireQuest)
        {
            // With the gate off every castle is unlocked and no cache is touched.
            if (!requireQuest) return true;
            Entity ownerUser = ResolveCastleOwner(em, heartEntity);
            // A heart with no resolvable owner counts as locked and nothing is cached.
            if (Util.IsNull(ownerUser)) return false;

            long key = Util.Key(ownerUser);
            if (OwnerUnlocked.TryGetValue(key, out bool unlocked))
            {
                // A cached false keeps the owner on the locked list, so CheckForNewUnlocks keeps
                // checking it.
                if (!unlocked && !LockedOwners.ContainsKey(key)) LockedOwners[key] = ownerUser;
                return unlocked;
            }

            // The achievement buffers are read only on the first query for an owner; after that
            // the answer comes from the cache until CheckForNewUnlocks or Reset changes it.
            bool done = HasCompletedBuildingACastle(em, ownerUser);
            OwnerUnlocked[key] = done;
            if (!done) LockedOwners[key] = ownerUser;
            return done;
        }

        /// <summary>
        /// Re-checks every locked owner and returns true only when at least one became unlocked in
        /// this call.
        /// </summary>
        internal static bool CheckForNewUnlocks(EntityManager em, Action<string> diag)
        {
            if (LockedOwners.Count == 0) return false;
            List<long> done = null;
            List<long> stale = null;

            // Keys are collected into lists during the loop and removed afterwards, because a
            // Dictionary cannot be changed while it is being enumerated.
            foreach (KeyValuePair<long, Entity> kvp in LockedOwners)
            {
                Entity ownerUser = kvp.Value;
                if (!em.Exists(ownerUser) || !em.HasComponent<User>(ownerUser))
                {
                    (stale ?? (stale = new List<long>())).Add(kvp.Key);
                    continue;
                }

                if (!HasCompletedBuildingACastle(em, ownerUser)) continue;

                (done ?? (done = new List<long>())).Add(kvp.Key);
                string name = em.GetComponentData<User>(ownerUser).CharacterName.ToString();
                diag("Owner '" + name + "' completed 'Building a Castle' -> unlocking outdoor speed bonuses for their castle(s).");
            }

            // A stale owner is dropped from both maps, so the next IsCastleUnlocked for its castle
            // resolves the owner again.
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    LockedOwners.Remove(stale[i]);
                    OwnerUnlocked.Remove(stale[i]);
                }
            }

            if (done == null) return false;
            for (int i = 0; i < done.Count; i++)
            {
                long key = done[i];
                LockedOwners.Remove(key);
                // Setting the cache to true means later IsCastleUnlocked calls for this owner
                // return true without reading achievements.
                OwnerUnlocked[key] = true;
            }
            return true;
        }

        private static Entity ResolveCastleOwner(EntityManager em, Entity heartEntity)
        {
            if (Util.IsNull(heartEntity) || !em.Exists(heartEntity)) return Entity.Null;
            Entity ownerUser = Entity.Null;
            // The heart's UserOwner is tried first; CastleHeart.LastUserOwner is used only when
            // that is null or no longer exists.
            if (em.HasComponent<UserOwner>(heartEntity)) ownerUser = em.GetComponentData<UserOwner>(heartEntity).Owner._Entity;
            if ((Util.IsNull(ownerUser) || !em.Exists(ownerUser)) && em.HasComponent<CastleHeart>(heartEntity))
                ownerUser = em.GetComponentData<CastleHeart>(heartEntity).LastUserOwner._Entity;
            // The result must be a live entity with a User component; anything else returns
            // Entity.Null.
            if (Util.IsNull(ownerUser) || !em.Exists(ownerUser) || !em.HasComponent<User>(ownerUser)) return Entity.Null;
            return ownerUser;
        }

        private static bool HasCompletedBuildingACastle(EntityManager em, Entity ownerUser)
        {
            if (!em.HasComponent<AchievementOwner>(ownerUser)) return false;
            // Achievements are held on the entity that AchievementOwner points to, not on the user
            // entity itself.
            Entity ownerEntity = em.GetComponentData<AchievementOwner>(ownerUser).Entity._Entity;
            if (Util.IsNull(ownerEntity) || !em.Exists(ownerEntity)) return false;

            if (em.HasComponent<AchievementClaimedElement>(ownerEntity))
            {
                // Both buffers are fetched read-only, since this method only reads them.
                DynamicBuffer<AchievementClaimedElement> claimed = em.GetBuffer<AchievementClaimedElement>(ownerEntity, true);
                for (int i = 0; i < claimed.Length; i++)
                {
                    PrefabGUID guid = claimed[i].AchievementPrefabGuid;
                    if (guid == JournalCompleteARoom) return true;
                    for (int f = 0; f < FallbackQuests.Length; f++) if (guid == FallbackQuests[f]) return true;
                }
            }

            if (em.HasComponent<AchievementInProgressElement>(ownerEntity))
            {
                DynamicBuffer<AchievementInProgressElement> progress = em.GetBuffer<AchievementInProgressElement>(ownerEntity, true);
                for (int i = 0; i < progress.Length; i++)
                {
                    // An in-progress sub-task with a CompletedAmount of 1 or more also counts as
                    // done, even before the achievement is claimed.
                    if (progress[i].AchievementPrefabGuid != JournalSubTaskCompleteARoom) continue;
                    if (progress[i].CompletedAmount >= 1) return true;
                }
            }

            return false;
        }
    }
}
