/*
 * Drives the arena scene through Session commands to test firing. Projectile choice comes from UI
 * buttons, and shotgun pellets fly and deal damage by distance. Pellets stop at an obstacle or at
 * their range, and a killed player is disconnected. "join" adds a second, remote player. "click"
 * fires from the local player, and "wait" advances time, so shot timing is set by the order of
 * these commands.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scripts.Items;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

public class FiringTests
{
    /// <summary>
    /// Lists only live projectiles. A destroyed pellet drops out of later calls.
    /// </summary>
    static Projectile[] Pellets() => Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None);

    [Fact]
    public void AButtonPerSelectableProjectileChoosesItForTheLocalPlayer()
    {
        var session = new Session("wait 1");

        var labels = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Select(b => b.GetComponentsInChildren<TMP_Text>().Single().text);
        Assert.Equal(new[] { "Shotgun", "Grenade", "Mine", "Turret", "Doppelganger" }, labels);
        session.Do("ui Grenade");

        Assert.Equal("Grenade", Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Single(t => t.name == "Chosen").text);
        // Grenade, the second button, is stored as 2 for the local player.
        Assert.Equal(2, session.Match.matchService.playerProjectile[session.Local]);
    }

    [Fact]
    public void PelletsFlyTowardTheAimHurtByTheDistanceCurveAndTheWeaponRecharges()
    {
        var session = new Session("wait 1", "join", "wait 1");
        var local = session.Local;
        var remote = session.Remote;

        // Aims three units along +x from the local player, with the remote player in that
        // direction.
        var log = session.ClickToward(3, 0) + session.Do("wait 0.1");
        var pellets = Pellets();
        Assert.Equal(3, pellets.Length);
        // Three pellets, but only one fire sound, played at the shooter's position (-3, 0, 0).
        Assert.Single(Regex.Matches(log, @"Sound fire at \(-3\.00, 0\.00, 0\.00\)"));
        foreach (var pellet in pellets)
        {
            var velocity = pellet.GetComponent<Rigidbody>().velocity;
            // A normalized x of at least 0.99 keeps each pellet within about 8 degrees of the aim.
            Assert.InRange(velocity.magnitude, 10f, 12f);
            Assert.InRange(velocity.normalized.x, 0.99f, 1f);
            Assert.Equal(local.transform.position, pellet.InitPosition);
        }

        log = session.ClickToward(3, 0) + session.Do("wait 0.1");
        // A click 0.1 s after the first shot adds no pellets and no sound, because the weapon is
        // still recharging.
        Assert.Empty(Pellets().Except(pellets));
        Assert.DoesNotContain("Sound fire", log);

        session.Do("wait 0.5");
        Assert.All(pellets, p => Assert.False(p));
        // A hit reads the damage of the frame before; the pellets' last frame moves them up to 0.24 further.
        var expected = 100 + pellets.Sum(p => p.Data.DeltaHealth * p.Data.DeltaHealthCurve.Evaluate(p.TimePercentPassed));
        // Damage values are negative, so the sum lowers health from 100.
        Assert.Equal(expected, remote.Network_health, 1.0);
        Assert.InRange(remote.Network_health, 70.5f, 90);
        Assert.Equal(100, local.Network_health);

        // This click comes 0.9 s after the first shot and fires, so the recharge ends between 0.1
        // and 0.9 s.
        session.Do("wait 0.2");
        session.ClickToward(3, 0);
        session.Do("wait 0.1");
        Assert.Equal(3, Pellets().Length);
    }

    [Fact]
    public void APelletEndsOnTheObstacleOrAtItsRange()
    {
        var session = new Session("wait 1");

        // The aim is five units away on a 3-4-5 triangle, with the obstacle on that line.
        session.ClickToward(3, 4);
        session.Do("wait 0.1");
        var towardObstacle = Pellets();
        session.Do("wait 0.5");
        Assert.All(towardObstacle, p => Assert.False(p));
        // The pellets stop after 3 to 4.5 units, short of their range.
        Assert.All(towardObstacle, p => Assert.InRange(p.PassedWay, 3f, 4.5f));

        session.Do("wait 0.5");
        session.ClickToward(0, -6);
        session.Do("wait 0.1");
        var intoTheOpen = Pellets();
        session.Do("wait 0.7");
        // At 10–12 units per second, pellets still fly at 0.8 s, before reaching 10 units.
        Assert.All(intoTheOpen, p => Assert.True(p));
        session.Do("wait 0.5");
        Assert.All(intoTheOpen, p => Assert.False(p));
        // Open-air pellets end at their range of about 10 units.
        Assert.All(intoTheOpen, p => Assert.InRange(p.PassedWay, 10f, 10.5f));
    }

    [Fact]
    public void HitsLowerHealthAndItsLabelUntilTheDeadPlayerIsDroppedAndDestroyed()
    {
        var session = new Session("wait 1", "join", "wait 1");
        var remote = session.Remote;
        var label = remote.GetComponentsInChildren<TMP_Text>().Single();
        var user = session.Match.players.Values.Single(p => p.Character == remote);

        float previous = 100;
        // The loop stops early once the remote character is destroyed, because a destroyed Unity
        // object reads as false.
        for (int volley = 0; volley < 10 && remote; volley++)
        {
            session.ClickToward(3, 0);
            // Each 0.8 s wait covers both the pellets' flight and the recharge.
            session.Do("wait 0.8");
            Assert.True(remote.Network_health < previous);
            // The label shows the exact health value, not a rounded one.
            Assert.Equal(remote.Network_health.ToString(), label.text);
            previous = remote.Network_health;
        }

        Assert.True(previous <= 0);
        Assert.False(remote);
        Assert.False(user.Connected);
        // When the player dies, their user is marked disconnected and connection key 1 leaves the
        // server.
        Assert.DoesNotContain(1, Mirror.NetworkServer.connections.Keys);
    }
}
