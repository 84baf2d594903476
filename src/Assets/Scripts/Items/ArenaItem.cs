/*
 * Arena object that carries projectile data and relays its own trigger contacts as events that
 * pass itself and the other collider. Init runs the base server-side setup, stores the items
 * controller and the data, and copies the data's health change.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Assets.Scripts.Items
{
    public class ArenaItem : ArenaObject
    {
        protected NetworkItemsController _networkItemsController;
        
        public ProjectileData Data { get; protected set; }
        
        public event Action<ArenaItem, Collider> TriggerEnter;
        public event Action<ArenaItem, Collider> TriggerExit;
        
        public virtual async UniTask<ArenaItem> Init(NetworkMatchService matchService, ProjectileData projectileData, NetworkItemsController networkItemsController)
        {
            Init(matchService);
            _networkItemsController = networkItemsController;
            Data = projectileData;
            DeltaHealth = projectileData.DeltaHealth;
            
            return this;
        }

        /// <summary>
        /// Virtual so subclasses can intercept contacts; an override that skips the base call stops
        /// the event from being raised.
        /// </summary>
        protected virtual void OnTriggerEntered(ArenaItem arenaObject, Collider collider)
        {
            TriggerEnter?.Invoke(this, collider);
        }
        
        protected virtual void OnTriggerExited(ArenaItem arenaObject, Collider collider)
        {
            TriggerExit?.Invoke(this, collider);
        }
        
        private void OnTriggerEnter(Collider collider)
        {
            // Contacts are reported only where isClient is false, so in Mirror a host, which is
            // also a client, drops them as well.
            if (isClient)
                return;

            OnTriggerEntered(this, collider);
        }

        private void OnTriggerExit(Collider collider)
        {
            if (isClient)
                return;
            
            OnTriggerExited(this, collider);
        }
    }
}
