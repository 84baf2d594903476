/*
 * Visual and trigger part of an explosion. When a renderer exists, Init swaps in a separate copy
 * of its material so changes to that material affect only this wave, and trigger contacts are
 * raised again as CollisionEntered.
 */
using System;
using UnityEngine;

namespace Assets.Scripts.Items
{
    public class ShockWave : MonoBehaviour
    {
        public Material Material { get; private set; }
        
        public event Action<Collider> CollisionEntered;
        
        public void Init()
        {
            var renderer = GetComponent<Renderer>();
            
            if (renderer != null)
            {
                var material = Instantiate(renderer.material);
                renderer.material = material;
                Material = renderer.material;
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            CollisionEntered?.Invoke(other);
        }
    }
}
