/*
 * Forwards Unity trigger enter and exit callbacks on this object to C# events, so other components
 * can react to contacts without their own trigger handlers.
 */
using System;
using UnityEngine;

namespace Assets.Scenes
{
    public class ColliderTriggerListener : MonoBehaviour
    {
        public event Action<Collider> TriggerEntered;
        public event Action<Collider> TriggerExited;

        private void OnTriggerEnter(Collider other)
        {
            TriggerEntered?.Invoke(other);
        }

        private void OnTriggerExit(Collider other)
        {
            TriggerExited?.Invoke(other);
        }
    }
}
