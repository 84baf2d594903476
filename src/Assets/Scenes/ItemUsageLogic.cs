/*
 * Abstract base for item behaviours. Init stores the controller, projectile data, aim position and
 * initiator, and returns the instance so calls can be chained. Subclasses override Use and
 * whichever hooks they need, because the base Use, Stop, trigger, Destroy and DestroyProjectile
 * members do nothing.
 */
using Assets.Scripts.Items;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Assets.Scenes
{
    public abstract class ItemUsageLogic
    {
        protected NetworkItemsController _itemsController;
        protected ProjectileData _projectileData;
        protected Vector3 _worldAimPos;

        /// <summary>
        /// Set only by Init, so it is null until Init has run.
        /// </summary>
        public ArenaCharacter ArenaCharacterInitiator { get; private set; }


        public virtual async UniTask<ItemUsageLogic> Init(NetworkItemsController itemsController, ProjectileData projectileData,
            Vector3 worldAimPos, ArenaCharacter arenaCharacter)
        {
            _itemsController = itemsController;
            _projectileData = projectileData;
            _worldAimPos = worldAimPos;
            ArenaCharacterInitiator = arenaCharacter;
            return this;
        }

        public virtual async UniTask Use()
        {
        }
        
        protected virtual void Stop()
        {
            
        }
        
        protected virtual void OnProjectileTriggerEnter(ArenaItem arenaObject, Collider collider)
        {
            
        }
        
        protected virtual void Destroy()
        {

        }

        protected virtual async void DestroyProjectile(Projectile projectile)
        {
        }
    }
}
