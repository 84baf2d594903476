/*
 * Turns each launched pellet into a delayed grenade. Init reads the explosion projectile data and
 * the fuse delay from this item's projectile arguments, and pellet contacts do nothing. The
 * replaced DestroyProjectile waits out the fuse, spawns an explosion at the pellet and plays its
 * sound, then awaits the blast and removes both objects.
 */
using Assets.Scripts.Items;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Assets.Scenes
{
    public class SimpleGrenadeUsageLogic : SimpleItemUsageLogic
    {
        private ProjectileData _explosionProjectileData;
        private int _delayBeforeExplosion;

        public override async UniTask<ItemUsageLogic> Init(NetworkItemsController itemsController, ProjectileData projectileData, Vector3 worldAimPos, ArenaCharacter arenaCharacter)
        {
            await base.Init(itemsController, projectileData, worldAimPos, arenaCharacter);

            // Arguments[0] is an index into the controller's projectile data. Arguments[1] goes to
            // UniTask.Delay, so it is in milliseconds: 1500 gives a 1.5 second fuse.
            _explosionProjectileData = _itemsController.GetProjectileData((int)_projectileData.Arguments[0]);
            _delayBeforeExplosion = (int)_projectileData.Arguments[1];

            return this;
        }

        /// <summary>
        /// Left empty, so a pellet touching a character or an obstacle is neither removed nor
        /// applies influence.
        /// </summary>
        protected override void OnProjectileTriggerEnter(ArenaItem arenaObject, Collider collider)
        {

        }

        public override async UniTask Use()
        {
            // Base Use starts the delayed explosion of each pellet through DestroyProjectile.
            await base.Use();
        }

        /// <summary>
        /// The base lifetime watcher is not started here, so the pellet stays in place until the
        /// fuse ends.
        /// </summary>
        protected override async void DestroyProjectile(Projectile projectile)
        {
            await UniTask.Delay(_delayBeforeExplosion);
            var explosion = await _itemsController.MatchService.NetworkManager.SpawnArenaObject(_explosionProjectileData.ArenaObjectPrefab, ArenaCharacterInitiator, projectile.transform.position) as Assets.Scripts.Items.Explosion;
            explosion.Init(_explosionProjectileData);
            _itemsController.RpcPlayAudio(_explosionProjectileData.FireSoundIndexString, projectile.transform.position);
            await explosion.Init(_explosionProjectileData).Explode();
            // The pellet is removed only after Explode completes, and the explosion only after the
            // pellet's removal is awaited.
            await _itemsController.Destroy(projectile.gameObject);
            _itemsController.Destroy(explosion.gameObject);
        }
    }
}
