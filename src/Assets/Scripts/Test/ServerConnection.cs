using UnityEngine;

namespace Assets.Scripts.Test
{
    public class ServerConnection
    {
        public int GetUserId()
        {
            int res = 0;

            // Upper bound is exclusive, so ids range from 1 to int.MaxValue - 1.
            res = Random.Range(1, int.MaxValue);

            return res;
        }
    }
}
