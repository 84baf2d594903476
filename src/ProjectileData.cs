/*
 * Inspector-editable asset describing one projectile type. It holds the id and display name, speed
 * and dispersal ranges, flight distance, a health change with its curve, burst and delay timings,
 * prefab and logic choice, sounds, and whether players can pick it.
 */
using Assets.Scripts.Items;
using UnityEngine;

[CreateAssetMenu(fileName = "ProjectileData", menuName = "CustomData/ProjectileData")]
public class ProjectileData : ScriptableObject
{
    [field: SerializeField] public int Id { get; private set; }
    [field: SerializeField] public string Name { get; private set; }

    /// <summary>
    /// Each range is two independent values, and Min(0) clamps each one in the inspector only.
    /// </summary>
    [field: SerializeField, Min(0)] public float SpeedMin { get; private set; }
    [field: SerializeField, Min(0)] public float SpeedMax { get; private set; }

    [field: SerializeField, Min(0)] public float DispersalValueMin { get; private set; }
    [field: SerializeField, Min(0)] public float DispersalValueMax { get; private set; }

    [field: SerializeField, Min(0)] public float MaxDistanceOfFly { get; private set; }

    [field: SerializeField] public int DeltaHealth { get; private set; }
    /// <summary>
    /// The default is a flat curve with value 1 from time 0 to time 1.
    /// </summary>
    [field: SerializeField] public AnimationCurve DeltaHealthCurve { get; private set; } = AnimationCurve.Linear(0, 1, 1, 1);

    /// <summary>
    /// The inspector keeps this at 1 or more, and the default is a single part.
    /// </summary>
    [field: SerializeField, Min(1)] public int PartsCount { get; private set; } = 1;
    [field: SerializeField] public int[] DelaysBeforeProjectilesMilliseconds { get; private set; }
    [field: SerializeField] public int DelayAfterUseMilliseconds { get; private set; }

    [field: SerializeField] public ArenaObject ArenaObjectPrefab { get; private set; }
    [field: SerializeField] public ItemLogicName LogicName { get; private set; }
    [field: SerializeField] public float[] Arguments { get; private set; }
    [field: SerializeField] public ArenaItem[] GameObjects { get; private set; }
    [field: SerializeField] public string FireSoundIndexString { get; private set; }
    [field: SerializeField] public string ReloadingSoundIndexString { get; private set; }

    /// <summary>
    /// ProjectilesPanel only creates buttons for entries with this flag set.
    /// </summary>
    [field: SerializeField] public bool IsSelectable { get; private set; }
}
