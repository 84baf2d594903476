/*
 * Item behaviour that places a mine at the initiator's position and arms it after a delay. On the
 * first trigger contact after arming it waits out a fuse, spawns an explosion at the mine and
 * grows it to full size, and then destroys both the explosion and the mine. All timings and the
 * explosion's projectile data come from the numbered Arguments of the mine's projectile data.
 */
using Assets.Scripts.Items;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Assets.Scenes
{
    public class MineUsageLogic : ItemUsageLogic
    {
        private Mine _mine;
        private int _delayUntilActivatedMilliseconds;
        private float _radiusOfExplosion;

        private int _delayBeforeExplosion;
        
        private ProjectileData _explosionProjectileData;

        public override async UniTask Use()
        {
            await base.Use();
            
            // Параметры
            _radiusOfExplosion = _projectileData.Arguments[0];
            // Arguments[0] is the radius, [1] the arming delay in milliseconds, [2] the fuse delay
            // in milliseconds, and [3] the id used to look up the explosion's data; all but the
            // radius are truncated to int.
            _delayUntilActivatedMilliseconds = (int)_projectileData.Arguments[1];
            _delayBeforeExplosion = (int)_projectileData.Arguments[2];
            _explosionProjectileData = _itemsController.GetProjectileData((int)_projectileData.Arguments[3]);
            
            var arenaObject = await _itemsController.MatchService.NetworkManager.SpawnArenaObject(_projectileData.ArenaObjectPrefab, ArenaCharacterInitiator,
                position: ArenaCharacterInitiator.transform.position, isSpawnClient: true);
            
            _mine = arenaObject as Mine;
            await _mine.Init(_itemsController.MatchService, _projectileData, _itemsController, _radiusOfExplosion);

            // The trigger handler is attached only after the arming delay, so contacts during that
            // time are ignored.
            await UniTask.Delay(_delayUntilActivatedMilliseconds);
            _mine.TriggerEnter += OnTriggerEntered;
        }

        protected virtual async void OnTriggerEntered(ArenaItem arenaObject, Collider collider)
        {
            // Unsubscribing before the first await means only the first contact after arming sets
            // the mine off.
            _mine.TriggerEnter -= OnTriggerEntered;
            
            _itemsController.RpcPlayAudio(_projectileData.FireSoundIndexString, arenaObject.transform.position);
            await UniTask.Delay(_delayBeforeExplosion);
            
            //Создаем взрыв
            var explosionObj = await _itemsController.MatchService.NetworkManager.SpawnArenaObject(
                _explosionProjectileData.ArenaObjectPrefab,
                ArenaCharacterInitiator, position: _mine.transform.position, isSpawnClient: true) as Explosion;
            explosionObj.Init(_explosionProjectileData);
            _itemsController.RpcPlayAudio(_explosionProjectileData.FireSoundIndexString, arenaObject.transform.position);
            
            // Explode completes once the shock wave reaches full size; only then are the explosion
            // and the mine removed.
            await explosionObj.Init(_explosionProjectileData).Explode();
            await _itemsController.Destroy(explosionObj.gameObject);
            
            //Уничтожаем мину
            await _itemsController.Destroy(arenaObject.gameObject);
        }
    }
}
