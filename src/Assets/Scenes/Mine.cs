using Assets.Scripts.Items;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Assets.Scenes
{
    /// <summary>
    /// Projectile with an explosion radius; shown only on clients that own it.
    /// </summary>
    public class Mine : Projectile
    {
        public float RadiusOfExplosion { get; private set; }
        
        public virtual async UniTask<ArenaItem> Init(NetworkMatchService matchService, ProjectileData projectileData,
            NetworkItemsController networkItemsController, float radiusOfExplosion)
        {
            await base.Init(matchService, projectileData, networkItemsController);
            RadiusOfExplosion = radiusOfExplosion;
            
            // Visibility is resent whenever a player's ownership is set, until the mine is destroyed,
            // so late changes still hide the mine from others.
            _matchService.PlayerOwnershipSet += OnPlayerOwnershipSet;
            Destroyed += _ => _matchService.PlayerOwnershipSet -= OnPlayerOwnershipSet;
            return this;
        }

        private void OnPlayerOwnershipSet(Player player)
        {
            RpcSetVisibility();
        }
        
        [ClientRpc]
        private void RpcSetVisibility()
        {
            // Each client decides for itself: owners see the mine, everyone else has it hidden.
            gameObject.SetActive(isOwned);
        }
    }
}
