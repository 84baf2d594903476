/*
 * Networked explosion that grows a shock wave and scales damage and push force by how far the wave
 * has grown when it first touches each collider. Init reads the maximum push from the data,
 * initialises the shock wave on the server and on clients, and subscribes to its contacts. Explode
 * then enlarges the wave each frame until it reaches the data's maximum distance.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Assets.Scripts.Items
{
    public class Explosion : ArenaItem, IOnPlayerInfluence
    {
        [SerializeField]
        private ShockWave _shockWave;

        /// <summary>
        /// Each collider is handled only once per explosion; later contacts with it are ignored.
        /// </summary>
        private List<Collider> _touchedColliders = new();
        
        private float _repulsionPowerMax;
        private ProjectileData _projectileData;
        
        public float TimePercentPassed { get; private set; }
        
        public Explosion Init(ProjectileData projectileData)
        {
            _projectileData = projectileData;
            _repulsionPowerMax = projectileData.Arguments[0];
            
            _shockWave.Init();
            RpcShockWaveInit();
            
            _shockWave.CollisionEntered += OnCollisionEntered;
            return this;
        }
        
        [ClientRpc]
        private void RpcShockWaveInit() => _shockWave.Init();

        private void OnCollisionEntered(Collider collider)
        {
            if (_touchedColliders.Contains(collider))
                return;
            
            _touchedColliders.Add(collider);
            
            // Gives the wave's progress as a fraction: a scale x of 3 with MaxDistanceOfFly 6
            // gives 0.5, which is the input to the damage curve.
            TimePercentPassed = _shockWave.transform.localScale.x / _projectileData.MaxDistanceOfFly;
            float deltaHealthMultiplier = _projectileData.DeltaHealthCurve.Evaluate(TimePercentPassed);
            
            DeltaHealth = _projectileData.DeltaHealth * deltaHealthMultiplier;
            
            // Push uses the same curve multiplier as damage, so a maximum of 10 with a multiplier
            // of 0.5 gives 5.
            float repulsionPower = _repulsionPowerMax * deltaHealthMultiplier;

            var explosionPosition = transform.position;
            var otherRigidbody = collider.GetComponent<Rigidbody>();
            // The force radius is the current wave scale, and the upwards modifier of 3 lifts the
            // point where the force is applied.
            if (otherRigidbody != null)
                otherRigidbody.AddExplosionForce(repulsionPower, explosionPosition, _shockWave.transform.localScale.x, 3.0f);

            var player = collider.GetComponent<Player>();
            player?.SetItemInfluenceResult(this);
        }
        
        public async UniTask Explode()
        {
            // Each frame adds SpeedMax to every axis, so a wave at scale 0 with SpeedMax 2 and a
            // distance of 6 needs three frames.
            while(_shockWave.transform.localScale.x < _projectileData.MaxDistanceOfFly)
            {
                _shockWave.transform.localScale = new Vector3(
                    _shockWave.transform.localScale.x + _projectileData.SpeedMax, 
                    _shockWave.transform.localScale.y + _projectileData.SpeedMax, 
                    _shockWave.transform.localScale.z + _projectileData.SpeedMax);

                await UniTask.Yield();
            }
        }
    }
}
