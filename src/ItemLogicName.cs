/*
 * Names selectable logic kinds; None comes first, so it is zero and the default.
 */
using UnityEngine;

public enum ItemLogicName
{
    None,
    SimpleItemUsageLogic,
    SimpleGrenadeUsageLogic,
    MineUsageLogic,
    TurretUsageLogic,
    DoppelgangerUsageLogic,
}
