/*
 * At Start, builds one button under the container for each selectable projectile in the assigned
 * list. A click records the chosen projectile and shows its name. It then passes the projectile to
 * the match service, which is found in the scene on the first click, and raises
 * ProjectileButtonClicked.
 */
using UnityEngine;
using System;
using TMPro;

public class ProjectilesPanel : MonoBehaviour
{
    [SerializeField] private ProjectilesData _projectilesData;
    [SerializeField] private Transform _container;
    [SerializeField] private GameObject _buttonPrefab;
    [SerializeField] private TMP_Text _nameOfChosenProjectile;

    private NetworkMatchService _matchService;
    public ProjectileData ChosenProjectileData { get; private set; }
    /// <summary>
    /// Valid only after a click, since ChosenProjectileData is null until then.
    /// </summary>
    public int Id => ChosenProjectileData.Id;

    public event Action<ProjectileButton> ProjectileButtonClicked;

    private void Start()
    {
        for (int i = 0; i < _projectilesData.Projectiles.Length; i++)
        {
            if (_projectilesData.Projectiles[i].IsSelectable == false)
                continue;

            var projectileButton = Instantiate(_buttonPrefab, _container)
                .GetComponent<ProjectileButton>().Init(_projectilesData.Projectiles[i]);

            // The lambda captures the loop-local button, so each listener reports its own button.
            projectileButton.onClick.AddListener(() => OnProjectileButton(projectileButton));
        }
    }

    private void OnProjectileButton(ProjectileButton projectileButton)
    {
        ChosenProjectileData = projectileButton.ProjectileData;
        _nameOfChosenProjectile.text = ChosenProjectileData.Name;

        if (_matchService == null)
            _matchService = FindObjectOfType<NetworkMatchService>();

        _matchService.Set(projectileButton.ProjectileData);
        ProjectileButtonClicked?.Invoke(projectileButton);
    }
}
