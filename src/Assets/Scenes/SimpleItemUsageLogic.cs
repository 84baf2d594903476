/*
 * Fires PartsCount projectiles in two passes: first all are spawned at the initiator, then each is
 * initialised, hooked to the trigger handler and given a random spread velocity. Each one also
 * starts a removal watcher before the fire sound plays. On contact, any character other than the
 * initiator gets the item's influence. The projectile is removed on hitting such a character or a
 * ProjectileObstacle.
 */
using Assets.Scripts.Items;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;
using static UnityEngine.Random;

namespace Assets.Scenes
{
    public class SimpleItemUsageLogic : ItemUsageLogic
    {
        /// <summary>
        /// Replaced on every Use, so it holds only the pellets of the latest use.
        /// </summary>
        protected List<Projectile> _pellets;

        public override async UniTask Use()
        {
            await base.Use();

            _pellets = new List<Projectile>();
            for (int i = 0; i < _projectileData.PartsCount; i++)
            {
                // Stops spawning if the initiator is gone mid-use; already spawned pellets are
                // then removed unlaunched.
                if (ArenaCharacterInitiator == null)
                {
                    _pellets.ForEach(p => _itemsController.Destroy(p.gameObject));
                    return;
                }

                var projectile = await _itemsController.MatchService.NetworkManager.SpawnArenaObject(_projectileData.ArenaObjectPrefab, ArenaCharacterInitiator, ArenaCharacterInitiator.transform.position, Quaternion.identity, isPrefab: false) as Projectile;
                _pellets.Add(projectile);
            }

            foreach (var projectile in _pellets)
            {
                await projectile.Init(_itemsController.MatchService, _projectileData, _itemsController);
                projectile.TriggerEnter += OnProjectileTriggerEnter;

                // Uses the pellet's own height for the aim point, so the aim direction stays level
                // with the spawn point.
                var aimCorrectPosition = new Vector3(_worldAimPos.x, projectile.transform.position.y, _worldAimPos.z);
                var direction = (aimCorrectPosition - ArenaCharacterInitiator.transform.position).normalized;
                // Random x and z offsets are added before renormalising. Direction (1,0,0) with
                // offsets (0.1, -0.2) becomes (1.1,0,-0.2), which normalises to about
                // (0.984,0,-0.179).
                var newDirection = (direction + new Vector3(Range(-projectile.Data.DispersalValueMin, projectile.Data.DispersalValueMax), 0, Range(-projectile.Data.DispersalValueMin, projectile.Data.DispersalValueMax))).normalized;
                var rigidbody = projectile.GetComponent<Rigidbody>();
                if (rigidbody == null)
                {
                    rigidbody = projectile.gameObject.AddComponent<Rigidbody>();
                }
                // Speed is drawn uniformly between SpeedMin and SpeedMax.
                rigidbody.velocity = newDirection * Range(projectile.Data.SpeedMin, projectile.Data.SpeedMax);

                // Not awaited, so the loop launches the next pellet without waiting for this one's
                // removal.
                DestroyProjectile(projectile);
            }

            _itemsController.RpcPlayAudio(_projectileData.FireSoundIndexString, ArenaCharacterInitiator.transform.position);
        }

        protected override async void OnProjectileTriggerEnter(ArenaItem arenaObject, Collider collider)
        {
            var arenaCharacter = collider.GetComponent<ArenaCharacter>();
            if (arenaCharacter != null && ArenaCharacterInitiator != arenaCharacter)
                arenaCharacter.SetItemInfluenceResult(arenaObject);

            if (arenaObject)
                if (ArenaCharacterInitiator != arenaCharacter)
                {
                    // Other colliders let the pellet pass through untouched.
                    if (arenaCharacter != null || collider.GetComponent<ProjectileObstacle>() != null)
                    {
                        await _itemsController.Destroy(arenaObject.gameObject);
                    }
                }
        }

        protected override async void DestroyProjectile(Projectile projectile)
        {
            base.DestroyProjectile(projectile);
            // The second wait ends when the pellet is gone or its lifetime is used up. Its
            // continuation then removes the pellet if it still exists, and the result is not
            // awaited.
            UniTask.WhenAny(
                UniTask.WaitUntil(() => projectile == null),
                UniTask.WaitUntil(() => projectile == null || projectile.TimePercentPassed >= 1).ContinueWith(async () =>
                {
                    if (projectile)
                        await _itemsController.Destroy(projectile.gameObject);
                })
                );
        }

    }
}
