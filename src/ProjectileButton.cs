/*
 * Button bound to one projectile definition. Init stores it, shows its name and returns the button
 * so the call can be chained after instantiation.
 */
using Assets.Scripts.Items;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ProjectileButton : Button
{
    [SerializeField] private TMP_Text _name;

    public ProjectileData ProjectileData { get; private set; }
    public int Id => ProjectileData.Id;

    public ProjectileButton Init(ProjectileData projectileData)
    {
        ProjectileData = projectileData;
        _name.text = projectileData.Name;

        return this;
    }
}
