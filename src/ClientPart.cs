using System;
using System.Collections.Generic;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;

namespace CastleFreedom
{
    /// <summary>
    /// Client end of the chat link: sees the server greeting, sends this client's settings, keeps
    /// the rules the server last sent and answers its reload requests.
    /// </summary>
    internal static class ClientLink
    {
        /// <summary>True once the greeting showed that the server runs the mod.</summary>
        internal static bool ServerHasMod;
        /// <summary>The server's active rules as last received, for the tooltips.</summary>
        internal static RuleSettings ServerRules;
        /// <summary>Goes up whenever ServerHasMod or ServerRules may have changed.</summary>
        internal static int ServerRulesVersion;

        private static World _world;
        private static bool _sendPending;
        private static string _lastSentWire;

        internal static void Tick(World world)
        {
            ResetOnNewWorld(world);
            if (!ServerHasMod || CastleFreedomConfig.File == null) return;
            // Sent once after the greeting, then again whenever the settings change (live reload).
            string wire = Protocol.ClientSetWire(CastleFreedomConfig.CurrentRules());
            if (_sendPending || wire != _lastSentWire) Send(world, wire);
        }

        internal static void ReadServerMessages(ClientChatSystem sys)
        {
            ResetOnNewWorld(sys.World);
            var em = sys.EntityManager;
            var entities = sys._ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
            try
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    string text = em.GetComponentData<ChatMessageServerEvent>(entities[i]).MessageText.ToString();
                    if (text.StartsWith(Protocol.Marker, StringComparison.Ordinal))
                    {
                        // Link lines are for the mod, not the player: taken out of the chat.
                        em.DestroyEntity(entities[i]);
                        HandleLinkMessage(sys.World, text.Substring(Protocol.Marker.Length));
                    }
                    else if (text.StartsWith(Protocol.Hello, StringComparison.Ordinal) && Protocol.TryParseGreeting(text, out RuleSettings rules))
                    {
                        // The greeting stays visible in the chat.
                        ServerHasMod = true;
                        SetServerRules(rules);
                        _sendPending = true;
                        CastleFreedomConfig.Diag("Server greeting received: " + rules.Describe());
                    }
                }
            }
            finally { entities.Dispose(); }
        }

        private static void HandleLinkMessage(World world, string body)
        {
            string[] words = body.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0 && words[0] == Protocol.ReloadWire)
            {
                CastleFreedomConfig.ForceReload();
                // Always answered, changed or not, so the server can confirm the reload.
                Send(world, Protocol.ClientSetWire(CastleFreedomConfig.CurrentRules()));
            }
            else if (Protocol.TryParseRules(words, out RuleSettings rules, out bool serverOnly))
            {
                ServerHasMod = true;
                SetServerRules(rules);
                if (serverOnly)
                    Util.Log.LogInfo("Server-only rules are active and override this client's settings: " + rules.Describe());
                else
                    CastleFreedomConfig.Diag("Server rules received: " + rules.Describe());
            }
            else
            {
                Util.Log.LogWarning("Malformed server message: '" + body + "'");
            }
        }

        private static void SetServerRules(RuleSettings rules)
        {
            ServerRules = rules;
            ServerRulesVersion++;
        }

        private static void Send(World world, string wire)
        {
            var em = world.EntityManager;
            Entity msg = em.CreateEntity(ComponentType.ReadWrite<ChatMessageEvent>());
            em.SetComponentData(msg, new ChatMessageEvent { MessageText = new FixedString512Bytes(Protocol.Marker + wire) });
            _lastSentWire = wire;
            _sendPending = false;
            CastleFreedomConfig.Diag("Sent settings to server: " + wire);
        }

        /// <summary>A new client world is a new connection: nothing is known of its server yet.</summary>
        private static void ResetOnNewWorld(World world)
        {
            if (ReferenceEquals(_world, world)) return;
            _world = world;
            ServerHasMod = false;
            _sendPending = false;
            ServerRulesVersion++;
        }
    }

    /// <summary>
    /// Rewrites the station/container bonus requirement texts in the localization table to the
    /// server's active rules, and puts the game's own texts back when they no longer apply.
    /// </summary>
    internal static class ClientUiTooltips
    {
        // Localization keys of the game's requirement lines: station matching floor, Treasury, speed.
        // Placeholders matching the stand-in table (stubs/Game.cs): the game's own keys can't be had here.
        private const string StationFloorKey = "6c0d7a52-4c8e-4a55-9a3f-2f1b8c0e4d11";
        private const string TreasuryKey = "0f3b2d6e-8a41-4c7d-b5e2-7d9c1a3e5f22";
        private const string SpeedKey = "a4e19c3b-5d27-4f80-8c61-3b2e9f7d1a33";

        private static readonly Dictionary<string, string> Originals = new Dictionary<string, string>();
        private static bool _dirty = true;
        private static int _shownRulesVersion = -1;

        internal static void MarkDirty() => _dirty = true;

        internal static void Tick(World world)
        {
            if (!_dirty && _shownRulesVersion == ClientLink.ServerRulesVersion) return;
            _dirty = false;
            _shownRulesVersion = ClientLink.ServerRulesVersion;
            if (!CastleFreedomConfig.UpdateBonusTooltips.Value || !ClientLink.ServerHasMod)
            {
                RestoreAll();
                return;
            }

            RuleSettings r = ClientLink.ServerRules;
            string footprint = r.AllowPartialFloorMatch ? "at least part of its footprint" : "its whole footprint";
            string speedFloor = r.SpeedBonusFloorRequirement switch
            {
                SpeedFloorMode.AnyCastleFloor => $"on castle floor under {footprint}",
                SpeedFloorMode.MatchingFloorOnly => $"on matching floor under {footprint} (any castle floor if the station has none)",
                _ => "anywhere in castle territory",
            };
            string quest = r.RequireBuildingACastleQuest ? " once the castle owner has completed \"Building a Castle\"" : "";
            SetOrRestore(StationFloorKey, r.Enabled && r.EnableStationFloorBonusWithoutWalls,
                $"Requires matching floor under {footprint}; no walls or roof needed.");
            SetOrRestore(TreasuryKey, r.Enabled && r.EnableTreasuryWithoutWalls,
                $"Shares its inventory with Treasury floor under {footprint}; no walls or roof needed.");
            SetOrRestore(SpeedKey, r.Enabled && r.EnableSpeedBonusWithoutRoof,
                $"+25% speed without walls or roof, {speedFloor}{quest}.");
            CastleFreedomConfig.Diag("Bonus tooltips updated: " + r.Describe());
        }

        internal static void RestoreAll()
        {
            foreach (var pair in Originals) Localization._LocalizedStrings[pair.Key] = pair.Value;
            Originals.Clear();
        }

        private static void SetOrRestore(string key, bool apply, string text)
        {
            var table = Localization._LocalizedStrings;
            if (apply)
            {
                if (!Originals.ContainsKey(key)) Originals[key] = table[key];
                table[key] = text;
            }
            else if (Originals.Remove(key, out string original))
            {
                table[key] = original;
            }
        }
    }
}
