/*
 * Tests the grenade and the mine, which damage through a delayed explosion rather than a direct
 * hit. A grenade flies past characters, and after its delay it explodes once. The explosion's
 * falloff and knockback are checked, and the Explosion object removes itself afterwards. A mine
 * sits at its owner's feet and only reacts to contact after it arms. Contact sets off a mine sound
 * first, and the explosion follows within half a second.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scenes;
using Assets.Scripts.Items;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class GrenadeAndMineTests
{
    [Fact]
    public void AGrenadePassesThroughCharactersAndExplodesOnceAfterItsDelay()
    {
        var session = new Session("wait 1", "join", "wait 1", "ui Grenade");
        var remote = session.Remote;

        var log = session.ClickToward(6, 0) + session.Do("wait 0.9");
        var grenade = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Single();
        // From x = -3 the grenade is already past x = 3.5 without hurting the remote player. So
        // grenades do not collide with characters.
        Assert.True(grenade.transform.position.x > 3.5f);
        Assert.Equal(100, remote.Network_health);
        Assert.DoesNotContain("Sound explosion", log);

        log = session.Do("wait 0.5");
        // The explosion comes between 0.9 and 1.4 s after the throw, and only once.
        Assert.Single(Regex.Matches(log, "Sound explosion"));
        // The wave reaches the player at 3.5 of its 4 units: -30 x (1 - 0.8 x 0.875).
        Assert.Equal(91, remote.Network_health, 0.01);
        // The blast pushes the remote player back toward -x, away from the explosion.
        Assert.True(remote.GetComponent<Rigidbody>().velocity.x < 0);
        Assert.False(grenade);
        Assert.Empty(Object.FindObjectsByType<Explosion>(FindObjectsSortMode.None));
    }

    [Fact]
    public void AMineShownToItsOwnerArmsAfterItsDelayAndTheFirstContactAfterThatSetsItOff()
    {
        var session = new Session("wait 1", "ui Mine");
        var local = session.Local;
        // The mine is dropped at the player's own position, not at the aim point.
        session.ClickToward(1, 0);
        session.Do("wait 0.1");
        var mine = Object.FindObjectsByType<Mine>(FindObjectsSortMode.None).Single();
        Assert.Equal(local.transform.position, mine.transform.position);

        // Walking over the mine 0.1 to 0.7 s after it is placed does not set it off, because it is
        // not armed yet.
        var log = session.Do("move 1 0", "wait 0.3", "move -1 0", "wait 0.3", "move 0 0", "join", "wait 1");
        Assert.True(mine.gameObject.activeSelf);
        Assert.DoesNotContain("Sound mine", log);

        log = session.Do("move 1 0", "wait 0.3", "move -1 0", "wait 0.3", "move 0 0");
        // The same walk after about 1.7 s sets it off at once, with a sound but no damage yet.
        Assert.Single(Regex.Matches(log, "Sound mine"));
        Assert.Equal(100, local.Network_health);
        log = session.Do("wait 0.5");
        Assert.Single(Regex.Matches(log, "Sound explosion"));
        // Only the owner stands close enough, so the remote player stays at full health.
        Assert.InRange(local.Network_health, 70, 94);
        Assert.Equal(100, session.Remote.Network_health);
        Assert.False(mine);
        Assert.Empty(Object.FindObjectsByType<Explosion>(FindObjectsSortMode.None));
    }
}
