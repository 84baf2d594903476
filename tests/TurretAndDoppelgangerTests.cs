/*
 * Tests the turret and the doppelganger, each placed with a click. A turret fires at players in
 * sight, not through an obstacle. It dies when its lifetime ends or its health reaches zero. A
 * doppelganger leaves a decoy at the player's position. A later click with the doppelganger still
 * chosen moves the player back onto the decoy and removes it. With another projectile chosen, the
 * click fires normally and the decoy lasts until its lifetime ends.
 */
using System.Linq;
using Assets.Scenes;
using Assets.Scripts.Items;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class TurretAndDoppelgangerTests
{
    /// <summary>
    /// A bare influence that carries only a health change, used to hit the turret directly.
    /// </summary>
    sealed class Hit : IOnPlayerInfluence
    {
        public float DeltaHealth { get; init; }
    }

    static T Single<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single();

    /// <summary>
    /// Matches the exact ArenaItem type only, so subclasses are excluded.
    /// </summary>
    static ArenaItem Decoy() => Object.FindObjectsByType<ArenaItem>(FindObjectsSortMode.None).SingleOrDefault(i => i.GetType() == typeof(ArenaItem));

    [Fact]
    public void ATurretShootsOtherPlayersInSightButNotThroughAnObstacleUntilItsLifetimeEnds()
    {
        var session = new Session("wait 1", "join", "wait 1", "ui Turret");
        var obstacle = Single<ProjectileObstacle>().transform;
        // Putting the obstacle at the origin blocks the line between the two players.
        obstacle.position = Vector3.zero;
        session.ClickToward(1, 0);
        session.Do("wait 0.1");
        var turret = Single<Turret>();
        Assert.Equal(session.Local.transform.position, turret.transform.position);

        session.Do("wait 2");
        // With the line blocked, the turret's shots do not reach the remote player.
        Assert.Equal(100, session.Remote.Network_health);

        // Moving the obstacle to z = 4 clears the line, so the remote player is hit within a
        // second.
        obstacle.position = new Vector3(0, 0, 4);
        session.Do("wait 1");
        Assert.True(session.Remote.Network_health < 100);
        Assert.Equal(100, session.Local.Network_health);

        session.Do("wait 2");
        Assert.True(turret);
        session.Do("wait 1.5");
        // The turret still exists 5.1 s after it was placed and is gone by 6.6 s.
        Assert.False(turret);
    }

    [Fact]
    public void ATurretWhoseHealthReachesZeroIsDestroyed()
    {
        var session = new Session("wait 1", "ui Turret");
        session.ClickToward(1, 0);
        session.Do("wait 1.5");
        var turret = Single<Turret>();

        turret.SetItemInfluenceResult(new Hit { DeltaHealth = -10 });
        session.Do("wait 0.1");
        Assert.True(turret);
        // A hit of -10 leaves 20, so the turret started at 30 health.
        Assert.Equal("20", turret.GetComponentsInChildren<TMP_Text>().Single().text);

        turret.SetItemInfluenceResult(new Hit { DeltaHealth = -20 });
        session.Do("wait 0.1");
        // A hit of -20 brings it to zero and destroys it, while its owner stays alive.
        Assert.False(turret);
        Assert.True(session.Local);
    }

    [Fact]
    public void AClickWhileTheDoppelgangerIsChosenPutsTheCharacterOnTheDecoy()
    {
        var session = new Session("wait 1", "ui Doppelganger");
        var local = session.Local.transform;
        session.ClickToward(1, 0);
        session.Do("wait 0.2");
        var decoy = Decoy();
        // The decoy is placed at the player's start position, not at the aim point.
        Assert.Equal(new Vector3(-3, 0, 0), decoy.transform.position);

        session.Do("move 1 0", "wait 0.4", "move 0 0");
        Assert.True(local.position.x > -1.5f);
        session.ClickToward(1, 0);
        session.Do("wait 0.1");

        // With the doppelganger still chosen, the click moves the character back onto the decoy
        // and removes it.
        Assert.Equal(new Vector3(-3, 0, 0), local.position);
        Assert.False(decoy);
    }

    [Fact]
    public void WithAnotherProjectileChosenTheClickLeavesTheDecoyUntilItsLifetimeEnds()
    {
        var session = new Session("wait 1", "ui Doppelganger");
        var local = session.Local.transform;
        session.ClickToward(1, 0);
        session.Do("wait 0.2", "move 1 0", "wait 0.4", "move 0 0", "ui Shotgun");
        var decoy = Decoy();
        var moved = local.position;

        var log = session.ClickToward(1, 0) + session.Do("wait 0.1");
        Assert.Contains("Sound fire", log);
        // With the shotgun chosen, the click fires instead, and the character stays where it
        // moved.
        Assert.Equal(moved, local.position);
        session.Do("wait 4");
        Assert.True(decoy);
        session.Do("wait 0.5");
        // The decoy lasts between about 4.7 and 5.2 s after it is placed.
        Assert.False(decoy);
    }
}
