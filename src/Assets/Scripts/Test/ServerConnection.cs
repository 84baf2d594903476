/*
 * Hands out a random user id from 1 up to, but not including, int.MaxValue.
 */
using UnityEngine;

namespace Assets.Scripts.Test
{
    public class ServerConnection
    {
        public int GetUserId()
        {
            return Random.Range(1, int.MaxValue);
        }
    }
}
