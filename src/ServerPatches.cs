/*
 * Harmony patches that hook vanilla server systems and hand each call on to ServerPart, passing
 * the system instance, its world or its EntityManager. Every hook wraps its call in a try/catch
 * that logs through Util.LogExceptionOnce under its own key, so a failing handler throws nothing
 * back into the game's update. The chat prefix runs before ChatMessageSystem.OnUpdate and removes
 * the lines it handles from the world first. The workstation system is bracketed by a prefix and a
 * postfix around the same update, and the per-frame tick rides on ServerBootstrapSystem.OnUpdate.
 */
using System;
using HarmonyLib;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;

namespace CastleFreedom
{
    /// <summary>Server-side hooks: joins, chat lines and commands, floor/station changes, quest progress and the per-frame tick.</summary>
    [HarmonyPatch]
    internal static class ServerPatches
    {
        [HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.OnUserConnected))]
        [HarmonyPostfix]
        private static void UserConnectedPostfix(ServerBootstrapSystem __instance, NetConnectionId netConnectionId)
        {
            // As a postfix this runs after the vanilla OnUserConnected has finished with the
            // connection.
            try { ServerPart.OnUserConnected(__instance, netConnectionId); }
            catch (Exception ex) { Util.LogExceptionOnce("Server.UserConnected", ex); }
        }

        /// <summary>
        /// Takes the link's client messages and the .cf commands out of the chat before the game
        /// handles it, so neither ever reaches public chat.
        /// </summary>
        [HarmonyPatch(typeof(ChatMessageSystem), nameof(ChatMessageSystem.OnUpdate))]
        [HarmonyPrefix]
        private static void ChatPrefix(ChatMessageSystem __instance)
        {
            try
            {
                var em = __instance.EntityManager;
                // Temp array, disposed in the finally even when a handler throws.
                var entities = __instance._ChatMessageQuery.ToEntityArray(Allocator.Temp);
                try
                {
                    for (int i = 0; i < entities.Length; i++)
                    {
                        Entity entity = entities[i];
                        string text = em.GetComponentData<ChatMessageEvent>(entity).MessageText.ToString();
                        FromCharacter from = em.GetComponentData<FromCharacter>(entity);
                        // An ordinal prefix test; the marker is cut off before the rest of the
                        // text reaches ServerPart.
                        if (text.StartsWith(Protocol.Marker, StringComparison.Ordinal))
                            ServerPart.OnClientMessage(__instance.World, em, from, text.Substring(Protocol.Marker.Length));
                        else if (text.Split(' ')[0] == ".cf")
                            ServerPart.HandleChatCommand(__instance.World, em, from, text);
                        else
                            continue;
                        // Reached only for handled lines, since all others hit continue; deleting
                        // them before the vanilla update keeps them from being passed on.
                        em.DestroyEntity(entity);
                    }
                }
                finally { entities.Dispose(); }
            }
            catch (Exception ex) { Util.LogExceptionOnce("Server.Chat", ex); }
        }

        [HarmonyPatch(typeof(CastleBlockSystem), nameof(CastleBlockSystem.OnUpdate))]
        [HarmonyPrefix]
        private static void CastleBlockPrefix(CastleBlockSystem __instance)
        {
            // A prefix, so ServerPart sees CastleBlockSystem before its vanilla update runs this
            // frame.
            try { ServerPart.OnCastleBlockPre(__instance); }
            catch (Exception ex) { Util.LogExceptionOnce("Server.CastleBlockPre", ex); }
        }

        [HarmonyPatch(typeof(CastleBuildingWorkstationsSystem), nameof(CastleBuildingWorkstationsSystem.OnUpdate))]
        [HarmonyPrefix]
        private static void WorkstationsPrefix(CastleBuildingWorkstationsSystem __instance)
        {
            // This prefix and WorkstationsPostfix bracket the same vanilla update; this one runs
            // before it.
            try { ServerPart.OnWorkstationsPre(__instance); }
            catch (Exception ex) { Util.LogExceptionOnce("Server.WorkstationsPre", ex); }
        }

        [HarmonyPatch(typeof(CastleBuildingWorkstationsSystem), nameof(CastleBuildingWorkstationsSystem.OnUpdate))]
        [HarmonyPostfix]
        private static void WorkstationsPostfix(CastleBuildingWorkstationsSystem __instance)
        {
            // Runs after the vanilla workstation update, pairing with WorkstationsPrefix.
            try { ServerPart.OnWorkstationsPost(__instance); }
            catch (Exception ex) { Util.LogExceptionOnce("Server.WorkstationsPost", ex); }
        }

        [HarmonyPatch(typeof(AchievementSystem), nameof(AchievementSystem.OnUpdate))]
        [HarmonyPostfix]
        private static void AchievementPostfix(AchievementSystem __instance)
        {
            try { ServerPart.OnAchievementActivity(__instance.World, __instance.EntityManager); }
            catch (Exception ex) { Util.LogExceptionOnce("Server.Achievement", ex); }
        }

        /// <summary>Runs once per server frame: config live-reload, startup pass and stream-in poll.</summary>
        [HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.OnUpdate))]
        [HarmonyPostfix]
        private static void TickPostfix(ServerBootstrapSystem __instance)
        {
            try { ServerPart.Tick(__instance.World); }
            catch (Exception ex) { Util.LogExceptionOnce("Server.Tick", ex); }
        }
    }
}
