/*
 * Item use that places a turret at the position of the character using it. It reads five numeric
 * arguments from the projectile data: lifetime, health, activation delay, the id of the projectile
 * the turret fires, and the delay after each shot. It spawns the prefab through the network
 * manager and initialises the turret with those values.
 */
using Assets.Scripts.Network;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Assets.Scenes
{
    public class TurretUsageLogic : ItemUsageLogic
    {
        private Turret _turret;

        int _delayUntilActivatedMilliseconds;
        int _turretProjectileId;
        int _delayAfterTurretShootMilliseconds;
        int _timeOfLifeMilliseconds;
        float _health;

        public override async UniTask Use()
        {
            await base.Use();

            _timeOfLifeMilliseconds = (int)_projectileData.Arguments[0];
            _health = _projectileData.Arguments[1];

            _delayUntilActivatedMilliseconds = (int)_projectileData.Arguments[2];
            _turretProjectileId = (int)_projectileData.Arguments[3];
            _delayAfterTurretShootMilliseconds = (int)_projectileData.Arguments[4];

            NetworkManagerCustom networkManager = _itemsController.MatchService.NetworkManager;

            // The spawned character is cast to Turret with as, so this depends on the prefab being
            // a Turret.
            _turret = await networkManager.SpawnArenaCharacter((ArenaCharacter)_projectileData.ArenaObjectPrefab, ArenaCharacterInitiator, ArenaCharacterInitiator.transform.position) as Turret;
            // Init awaits the activation delay, so Use finishes only once the turret is active.
            await _turret.Init(_itemsController, _timeOfLifeMilliseconds, _health, _turretProjectileId, _delayAfterTurretShootMilliseconds, _delayUntilActivatedMilliseconds);
        }
    }
}
