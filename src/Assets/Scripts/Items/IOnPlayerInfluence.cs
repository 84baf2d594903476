/*
 * Declares a read-only float health change that implementing types must expose.
 */
using UnityEngine;

namespace Assets.Scripts.Items
{
    public interface IOnPlayerInfluence
    {
        public float DeltaHealth { get; }
    }
}
