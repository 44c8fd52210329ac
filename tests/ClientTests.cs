/*
 * Exercises the client side of the plugin through a Host built with server: false, where lines
 * from the server are injected with FromServer and every Frames call runs World.Update. The tests
 * check that loading writes a client config, and that the client answers the server's greeting
 * with one set line carrying its settings. They check that rules and reload lines are acted on
 * without being shown in chat, and that edited settings go out after a delay. They also check that
 * bonus tooltips follow the server's rules and are put back. The last test calls the Protocol
 * parsers directly on malformed lines.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Stunlock.Localization;
using Xunit;

namespace CastleFreedom.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// The greeting the tests feed in. The Protocol test shows that a greeting with v=2, or
        /// with one token fewer after v=, is not accepted.
        /// </summary>
        private const string Greeting = "[CastleFreedom] Castle bonuses without walls or roofs are active. (v=1 1 1 1 1 1 1 0)";
        /// <summary>
        /// Keys into Localization._LocalizedStrings whose texts the tooltip test reads and
        /// compares.
        /// </summary>
        private const string StationKey = "6c0d7a52-4c8e-4a55-9a3f-2f1b8c0e4d11";
        private const string TreasuryKey = "0f3b2d6e-8a41-4c7d-b5e2-7d9c1a3e5f22";
        private const string SpeedKey = "a4e19c3b-5d27-4f80-8c61-3b2e9f7d1a33";

        /// <summary>
        /// The exact line the client is expected to send: set, then 1, then the nine flags given.
        /// </summary>
        private static string Set(string flags) => "[[CastleFreedom]] set 1 " + flags;

        [Fact]
        public void Start_WritesClientConfigWithFiveSections()
        {
            using var h = new Host(server: false);
            string text = File.ReadAllText(h.ConfigFile);
            foreach (string section in new[] { "[1. General]", "[2. Matching Floor Bonuses]", "[3. Speed Bonus Without Roof]", "[4. Client UI]", "[5. Debug]" })
                Assert.Contains(section, text);
            Assert.Contains("loaded (client part", h.Log);
        }

        [Fact]
        public void Link_GreetingSendsSettings_RulesAndReloadAreHandledAndHidden()
        {
            using var h = new Host(server: false);
            // A frame before any greeting sends nothing, so settings only go out once a greeting
            // has arrived.
            h.Frames();
            Assert.Empty(h.Sent());

            h.FromServer(Greeting);
            // Two frames still yield a single set line, so the settings are sent once per greeting
            // rather than on every frame.
            h.Frames(2);
            Assert.Equal(new[] { Set("1 1 1 1 1 1 0 0 1") }, h.Sent());
            Assert.Contains(Greeting, h.Shown);

            // The last token is 1, which the Protocol test shows sets serverOnly; the "Server-only
            // rules are active" log line checked below follows from it.
            h.FromServer("[[CastleFreedom]] rules 1 1 1 1 1 1 1 2 1");
            // Turning off AllowPartialFloorMatch and then receiving reload changes the fourth flag
            // of the sent line from 1 to 0.
            h.Edit("AllowPartialFloorMatch", "false");
            h.FromServer("[[CastleFreedom]] reload");
            h.Frames();
            Assert.Equal(new[] { Set("1 1 1 0 1 1 0 0 1") }, h.Sent());
            Assert.Contains("Server-only rules are active", h.Log);
            // A second reload with nothing edited sends the same line again. Shown still holds
            // only the greeting, so rules and reload lines never reach the chat.
            h.FromServer("[[CastleFreedom]] reload");
            h.Frames();
            Assert.Equal(new[] { Set("1 1 1 0 1 1 0 0 1") }, h.Sent());
            Assert.Equal(new[] { Greeting }, h.Shown);
        }

        [Fact]
        public void LiveReload_ResendsChangedSettings_OffWaitsForServerReload()
        {
            using var h = new Host(server: false);
            h.FromServer(Greeting);
            h.Frames();
            // Drains the set line that the greeting produced, so the asserts that follow see only
            // new sends.
            h.Sent();

            h.Edit("EnableTreasuryWithoutWalls", "false");
            // Four frames, 0.4 s of unscaledTime at 0.1 s each, are too soon for the edit to be
            // sent. Within fifteen more frames it goes out, with the third flag at 0.
            h.Frames(4);
            Assert.Empty(h.Sent());
            h.Frames(15);
            Assert.Equal(new[] { Set("1 1 0 1 1 1 0 0 1") }, h.Sent());

            // Turning LiveReload off is itself sent, as a ninth flag of 0. After that, a further
            // edit stays unsent until the server's reload line arrives.
            h.Edit("LiveReload", "false");
            h.Frames(15);
            Assert.Equal(new[] { Set("1 1 0 1 1 1 0 0 0") }, h.Sent());
            h.Edit("EnableTreasuryWithoutWalls", "true");
            h.Frames(15);
            Assert.Empty(h.Sent());
            h.FromServer("[[CastleFreedom]] reload");
            h.Frames();
            Assert.Equal(new[] { Set("1 1 1 1 1 1 0 0 0") }, h.Sent());
        }

        [Fact]
        public void Tooltips_FollowServerRules_AndAreRestored()
        {
            // The localization table is shared static state, so a copy is kept both to compare
            // against and to prove it is restored after Dispose.
            var table = Localization._LocalizedStrings;
            var original = new Dictionary<string, string>(table);
            using (var h = new Host(server: false))
            {
                h.Frames();
                Assert.Equal(original, table);

                h.FromServer(Greeting);
                h.Frames();
                Assert.Contains("at least part of its footprint", table[StationKey]);
                Assert.NotEqual(original[TreasuryKey], table[TreasuryKey]);
                Assert.Contains("anywhere in castle territory once the castle owner has completed", table[SpeedKey]);

                // New rules rewrite the tooltips again: the station text now speaks of the whole
                // footprint, and the treasury text returns to its original.
                h.FromServer("[[CastleFreedom]] rules 1 1 1 0 0 1 0 1 0");
                h.Frames();
                Assert.Contains("whole footprint", table[StationKey]);
                Assert.Equal(original[TreasuryKey], table[TreasuryKey]);
                Assert.Equal("+25% speed without walls or roof, on castle floor under its whole footprint.", table[SpeedKey]);

                h.Edit("UpdateBonusTooltips", "false");
                h.Frames(15);
                Assert.Equal(original, table);
                h.Edit("UpdateBonusTooltips", "true");
                h.Frames(15);
                Assert.NotEqual(original[StationKey], table[StationKey]);

                // A new connection to a server without the mod.
                var unmodded = ProjectM.GameWorlds.CreateClient();
                // Updating a freshly created client world restores every original tooltip; a later
                // greeting on the host's world applies the rewrites again.
                unmodded.Update();
                Assert.Equal(original, table);
                h.FromServer(Greeting);
                h.Frames();
                Assert.NotEqual(original[StationKey], table[StationKey]);
            }
            // Once Dispose has unloaded the plugin, the table matches the original and no Harmony
            // patch under the plugin's id remains.
            Assert.Equal(original, table);
            Assert.False(Harmony.HasAnyPatches(CastleFreedomPlugin.PluginGUID));
        }

        [Fact]
        public void Protocol_RejectsWrongVersionShortAndNonNumeric_ClampsMode()
        {
            // Rejected inputs: a greeting with version 2 or one flag short, a rules line of eight
            // tokens, and a set line with a non-numeric flag.
            Assert.False(Protocol.TryParseGreeting("[CastleFreedom] x (v=2 1 1 1 1 1 1 0)", out _));
            Assert.False(Protocol.TryParseGreeting("[CastleFreedom] x (v=1 1 1 1 1 1 1)", out _));
            Assert.False(Protocol.TryParseRules("rules 1 1 1 1 1 1 1 0".Split(' '), out _, out _));
            Assert.False(Protocol.TryParseClientSet("set 1 1 1 1 1 1 1 x 0 1".Split(' '), out _));
            // A rules line still parses with the word true in a flag, which reads as off. Its
            // floor mode of 5 is clamped to None, and its final 1 sets serverOnly.
            Assert.True(Protocol.TryParseRules("rules 1 true 1 1 1 1 1 5 1".Split(' '), out RuleSettings rules, out bool serverOnly));
            Assert.False(rules.Enabled);
            Assert.Equal(SpeedFloorMode.None, rules.SpeedBonusFloorRequirement);
            Assert.True(serverOnly);
        }
    }
}
