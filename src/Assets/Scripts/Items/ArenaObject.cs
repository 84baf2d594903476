/*
 * Networked arena object that tracks its match service, spawn position, owner and initialisation
 * state, and raises events when an owner is set and when it is destroyed. The server-side Init
 * must run before the object counts as initialised, and OnDestroy clears that flag.
 */
using System;
using Mirror;
using UnityEngine;

namespace Assets.Scripts.Items
{
    public class ArenaObject : NetworkMatch, IOnPlayerInfluence
    {
        /// <summary>
        /// As a SyncVar, Mirror copies the server's value to clients.
        /// </summary>
        [SyncVar]
        protected NetworkMatchService _matchService;
        public NetworkMatchService Network_matchService
        {
            get => _matchService;
            set => _matchService = value;
        }
        protected Collider[] _colliders;

        public Vector3 InitPosition { get; protected set; }
        public float DeltaHealth { get; protected set; }

        [field: SerializeField]
        public ArenaCharacter Owner { get; protected set; }
        [field: SerializeField]
        public int OwnerUserId { get; protected set; }
        
        [field: SerializeField]
        public bool Inited { get; protected set; }
        
        public event Action<ArenaObject> OwnerSet;
        public event Action<ArenaObject> Destroyed;

        [Server]
        public void Init(NetworkMatchService matchService)
        {
            _matchService = matchService;
            matchId = _matchService.matchId;
            // Records the spawn position, from which Projectile measures the distance travelled.
            InitPosition = transform.position;
            Inited = true;
        }
        
        [Server]
        public ArenaObject SetOwner(ArenaCharacter arenaCharacter)
        {
            Owner = arenaCharacter;
            // Stores the player's UserId when the owner is a Player; otherwise stores -1,
            // including when the owner is null.
            OwnerUserId = Owner && Owner is Player player 
                ? player.UserId
                : -1;

            OwnerSet?.Invoke(this);
            return this;
        }

        [Server]
        public virtual void OnDestroy()
        {
            Inited = false;
            Destroyed?.Invoke(this);
        }
    }
}
