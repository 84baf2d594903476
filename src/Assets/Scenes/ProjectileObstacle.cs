/*
 * Has no members, so code can only test whether an object carries this component.
 */
using UnityEngine;

namespace Assets.Scenes
{
    public class ProjectileObstacle : MonoBehaviour
    {
    }
}
