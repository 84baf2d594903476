/*
 * A Projectile that adds no behaviour of its own to the base class.
 */
namespace Assets.Scripts.Items
{
    public class Bullet : Projectile
    {
    }
}
