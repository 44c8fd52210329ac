/*
 * Decides which castle workstations qualify, then sets their level bits from room enclosure and
 * floor, optionally adding bonus bits from settings. EvaluateEntity drives the path: it re-runs
 * IsEligibleWorkstation, gets a base level from ComputeVanillaLevel, then ORs in floor and speed
 * bits using FloorFootprintChecker, QuestGate and SatisfiesSpeedFloorRequirement. Only when the
 * result differs from the stored level does it write the component, create a
 * CastleWorkstationLevelModified event entity and log. The one piece of shared state is the
 * component-type array, built lazily on the first write and reused after.
 */
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.CastleBuilding.Systems;
using ProjectM.Shared;
using Unity.Entities;

namespace CastleFreedom;

/// <summary>
/// Eligibility and level evaluation for a CastleWorkstation.
/// </summary>
internal static class WorkstationEvaluator
{
    // Cached for the CastleWorkstationLevelModified event entity created per
    // change. The array is never modified once built, so sharing is safe.
    private static ComponentType[]? _levelModEventTypes;

    internal static bool IsEligibleWorkstation(EntityManager em, Entity e)
    {
        // Every component read later by EvaluateEntity must be present, since reading a missing
        // component throws.
        if (!em.Exists(e) || !em.HasComponent<CastleWorkstation>(e) ||
            !em.HasComponent<TilePosition>(e) || !em.HasComponent<TileBounds>(e) ||
            !em.HasComponent<CastleHeartConnection>(e))
        {
            return false;
        }

        var heart = em.GetComponentData<CastleHeartConnection>(e).CastleHeartEntity._Entity;
        // The heart must be a live CastleHeart entity, because EvaluateEntity passes it to the
        // quest gate.
        if (Util.IsNull(heart) || !em.Exists(heart) || !em.HasComponent<CastleHeart>(heart))
        {
            return false;
        }

        // Entities with a shared inventory qualify outright; any other station needs at least one
        // StationBonusBuffer entry.
        if (em.HasComponent<CastleSharedInventory>(e))
        {
            return true;
        }

        return em.HasComponent<StationBonusBuffer>(e) &&
            em.GetBuffer<StationBonusBuffer>(e, isReadOnly: true).Length > 0;
    }

    /// <summary>Computes the level vanilla would assign for this station given
    /// its current enclosure. Bits outside none and the enclosure pair are
    /// preserved.</summary>
    internal static WorkstationLevel ComputeVanillaLevel(EntityManager em, Entity e, CastleWorkstation cw)
    {
        // Only UnkRoomFlag is carried over, so HasEnclosingRoom and HasMatchingFloor are rebuilt
        // on every call and cleared when no enclosed room is found.
        WorkstationLevel result = cw.WorkstationLevel & WorkstationLevel.UnkRoomFlag;

        if (!em.HasComponent<CastleRoomConnection>(e))
        {
            return result;
        }

        var roomEntity = em.GetComponentData<CastleRoomConnection>(e).RoomEntity._Entity;
        if (Util.IsNull(roomEntity) || !em.Exists(roomEntity) || !em.HasComponent<CastleRoom>(roomEntity))
        {
            return result;
        }

        if (!em.GetComponentData<CastleRoom>(roomEntity).IsEnclosedRoom)
        {
            return result;
        }

        result |= WorkstationLevel.HasEnclosingRoom;

        // Skipped for stations with no floor type and for rooms lacking a floors buffer, leaving
        // just the enclosure bit.
        if (cw.MatchingFloorType != CastleFloorTypes.None && em.HasComponent<CastleRoomFloorsBuffer>(roomEntity))
        {
            var floors = em.GetBuffer<CastleRoomFloorsBuffer>(roomEntity, isReadOnly: true);
            bool anyMatch = false;
            bool allMatchingOrBlank = true;
            // Example: floors [match, blank, match] give anyMatch true and allMatchingOrBlank
            // true, so the bit is set; [blank, blank] or an empty buffer leave anyMatch false;
            // [match, other] stops at the second entry and denies it.
            for (int i = 0; i < floors.Length; i++)
            {
                Entity floorEntity = floors[i].FloorEntity._Entity;
                // An unreadable floor entry ends the scan and denies the bit rather than being
                // ignored.
                if (Util.IsNull(floorEntity) || !em.Exists(floorEntity) ||
                    !em.HasComponent<CastleFloor>(floorEntity))
                {
                    allMatchingOrBlank = false;
                    break;
                }
                var floorType = em.GetComponentData<CastleFloor>(floorEntity).FloorType;
                if (floorType == cw.MatchingFloorType)
                {
                    anyMatch = true;
                }
                else if (floorType != CastleFloorTypes.Blank)
                {
                    allMatchingOrBlank = false;
                    break;
                }
            }
            if (allMatchingOrBlank && anyMatch)
            {
                result |= WorkstationLevel.HasMatchingFloor;
            }
        }

        return result;
    }

    /// <summary>Evaluate one entity and write CastleWorkstation.WorkstationLevel
    /// if the target level differs from the current one. Logs the change via
    /// diag (tagged with reason). Returns true when a write actually happened.
    ///
    /// The method re-checks eligibility before evaluating.</summary>
    internal static bool EvaluateEntity(World world, EntityManager em, CastleBlockSystem cbs, Entity e,
        RuleSettings rules, string reason, System.Action<string> diag)
    {
        if (!IsEligibleWorkstation(em, e)) return false;

        var cw = em.GetComponentData<CastleWorkstation>(e);
        WorkstationLevel vanilla = ComputeVanillaLevel(em, e, cw);
        WorkstationLevel target = vanilla;

        // With rules disabled the target is the computed base level, so a stored level that
        // carries added bits is written back to it.
        if (rules.Enabled)
        {
            bool isStockpile = em.HasComponent<CastleSharedInventory>(e);
            var tile = em.GetComponentData<TilePosition>(e);
            var bounds = em.GetComponentData<TileBounds>(e).Value;
            FootprintResult fp = FloorFootprintChecker.Evaluate(em, cbs, bounds, tile.HeightLevel, cw.MatchingFloorType);
            // Partial mode takes the Any results from the footprint check; otherwise every tile
            // must qualify.
            bool floorSatisfied = rules.AllowPartialFloorMatch ? fp.AnyHasFloor : fp.AllHaveFloor;
            bool floorMatched = rules.AllowPartialFloorMatch ? fp.AnyMatchFloor : fp.AllMatchFloor;

            if (isStockpile)
            {
                // Rules only OR bits into the base level and never remove one it already set.
                if (rules.EnableTreasuryWithoutWalls && cw.MatchingFloorType != CastleFloorTypes.None && floorMatched)
                {
                    target |= WorkstationLevel.HasMatchingFloor;
                }
            }
            else
            {
                if (rules.EnableStationFloorBonusWithoutWalls && cw.MatchingFloorType != CastleFloorTypes.None && floorMatched)
                {
                    target |= WorkstationLevel.HasMatchingFloor;
                }

                if (rules.EnableSpeedBonusWithoutRoof)
                {
                    Entity heart = em.GetComponentData<CastleHeartConnection>(e).CastleHeartEntity._Entity;
                    bool gateOk = QuestGate.IsCastleUnlocked(em, heart, rules.RequireBuildingACastleQuest);
                    // Both the quest gate and the floor mode must pass before the enclosure bit is
                    // added without a roof.
                    if (gateOk && SatisfiesSpeedFloorRequirement(rules.SpeedBonusFloorRequirement, cw.MatchingFloorType, floorSatisfied, floorMatched))
                    {
                        target |= WorkstationLevel.HasEnclosingRoom;
                    }
                }
            }
        }

        // Returning before the write means an unchanged level creates no event and no log line, so
        // repeated evaluation is harmless.
        if (target == cw.WorkstationLevel) return false;

        WorkstationLevel before = cw.WorkstationLevel;
        cw.WorkstationLevel = target;
        em.SetComponentData(e, cw);

        // One event entity is created per actual change, pointing back at the workstation.
        _levelModEventTypes ??= new[] { ComponentType.ReadWrite<CastleWorkstationLevelModified>() };
        Entity evt = em.CreateEntity(_levelModEventTypes);
        em.SetComponentData(evt, new CastleWorkstationLevelModified { Workstation = e });

        diag($"[{reason}] {Util.Describe(world, em, e)}: {before}({(int)before}) -> {target}({(int)target}) (vanilla={vanilla})");
        return true;
    }

    /// <summary>
    /// MatchingFloorOnly falls back to requiring any floor when the station has no floor type; a
    /// mode outside the listed cases returns true.
    /// </summary>
    private static bool SatisfiesSpeedFloorRequirement(SpeedFloorMode mode, CastleFloorTypes matchFloorType, bool hasFloor, bool matchFloor)
    {
        switch (mode)
        {
            case SpeedFloorMode.None:
                return true;
            case SpeedFloorMode.AnyCastleFloor:
                return hasFloor;
            case SpeedFloorMode.MatchingFloorOnly:
                return matchFloorType == CastleFloorTypes.None ? hasFloor : matchFloor;
        }
        return true;
    }
}
