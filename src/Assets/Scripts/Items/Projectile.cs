/*
 * Server-side projectile that recomputes its distance from the spawn point every frame. It then
 * scales its health change along the data's curve by the fraction of its maximum range travelled,
 * and a maximum range of zero uses a fraction of 0.
 */
using UnityEngine;

namespace Assets.Scripts.Items
{
    public class Projectile : ArenaItem, IOnPlayerInfluence
    {
        public float PassedWay { get; protected set; }
        public float TimePercentPassed { get; private set; }

        protected virtual void Update()
        {
            if (isClient || !Inited)
                return;

            PassedWay = (InitPosition - transform.position).magnitude; 
            TimePercentPassed = Data.MaxDistanceOfFly != 0 
                ? PassedWay / Data.MaxDistanceOfFly 
                : 0;
            
            DeltaHealth = Data.DeltaHealth * Data.DeltaHealthCurve.Evaluate(TimePercentPassed);
        }
    }
}
