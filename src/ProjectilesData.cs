/*
 * Asset listing projectile definitions. GetById scans in order, returns the first entry with a
 * matching id, or null if there is none.
 */
using System.Linq;
using UnityEngine;

[CreateAssetMenu(fileName = "ProjectilesData", menuName = "CustomData/ProjectilesData")]
public class ProjectilesData : ScriptableObject
{
    [field: SerializeField] public ProjectileData[] Projectiles { get; private set; }

    public ProjectileData GetById(int id)
    {
        return Projectiles.FirstOrDefault(p => p.Id == id);
    }
}
