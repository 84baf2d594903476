/*
 * Item behaviour that spawns an arena object at the initiator's position, lets the initiator jump
 * to that object on a later click, and removes the object after a fixed lifetime. Init reads the
 * lifetime from the projectile data. Use spawns and initialises the object, subscribes to the
 * controller's click event, and then waits out the lifetime. Destroy removes the click
 * subscription again.
 */
using System;
using Assets.Scripts.Items;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Assets.Scenes
{
    public class DoppelgangerUsageLogic : ItemUsageLogic
    {
        private ArenaItem _doppelganger;
        
        private int _timeOfLifeMilliseconds;
        
        public override async UniTask<ItemUsageLogic> Init(NetworkItemsController itemsController, ProjectileData projectileData,
            Vector3 worldAimPos, ArenaCharacter arenaCharacter)
        {
            await base.Init(itemsController, projectileData,worldAimPos, arenaCharacter);

            // Arguments[0] is the lifetime in milliseconds; the cast truncates any fraction, so
            // 2500.7 becomes 2500.
            _timeOfLifeMilliseconds = (int)_projectileData.Arguments[0];
            return this;
        }

        public override async UniTask Use()
        {
            await base.Use();
            
            // generate object
            _doppelganger = await _itemsController.MatchService.NetworkManager.SpawnArenaObject(_projectileData.ArenaObjectPrefab, ArenaCharacterInitiator,
                ArenaCharacterInitiator.transform.position, isSpawnClient: true) as ArenaItem;
            
            await _doppelganger.Init(_itemsController.MatchService, _projectileData, _itemsController);
            _itemsController.Clicked += OnClicked;

            // The click handler reacts only while this wait runs; afterwards the handler is
            // removed and the object destroyed.
            await UniTask.Delay(_timeOfLifeMilliseconds);

            // Any exception from the teardown is caught and ignored, so Use still completes.
            try
            {
                Destroy();
                await _itemsController.Destroy(_doppelganger.gameObject);
            }
            catch (Exception)
            {
            }
        }
        
        private async void OnClicked(Vector3 mousePosition)
        {
            // Ignores the click unless the match service's current projectile id for the initiator
            // equals this item's data id.
            if (_itemsController.MatchService.playerProjectile[ArenaCharacterInitiator] != _projectileData.Id)
                return;
            
            if (_itemsController)
                _itemsController.Clicked -= OnClicked;
           
            if (!ArenaCharacterInitiator)
                return;
            
            // Moves the initiator to the spawned object's position, then removes that object.
            ArenaCharacterInitiator.transform.position = _doppelganger.transform.position;
            
            await _itemsController.Destroy(_doppelganger.gameObject);
        }

        protected override void Destroy()
        {
            base.Destroy();
            
            _itemsController.Clicked -= OnClicked;
        }
    }
}
