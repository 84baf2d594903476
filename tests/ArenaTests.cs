/*
 * Runs the arena through scripted sessions: each test builds a Session from commands such as
 * "wait", "join", "move", "key", "button" and "leave", then checks the shared Match, the spawned
 * characters, the camera and the log text. Timing checks bracket each expected event with two
 * waits, one before it and one after it. The last test builds a Match directly after resetting the
 * engine and drives its add, disconnect and reconnect rules without a Session.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scenes;
using Match = Assets.Scripts.Network.Match;
using Mirror;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class ArenaTests
{
    [Fact]
    public void JoiningClientsGetUserIdsShareOneMatchAndSpawnAtTheStartPositions()
    {
        var session = new Session("wait 1", "join", "wait 1");

        Assert.Equal(4, Regex.Matches(session.Log, "GetUserId received").Count);
        var match = session.Match;
        var characters = match.players.Values.Select(p => p.Character).ToList();
        Assert.Equal(2, characters.Count);
        Assert.All(characters, c => Assert.Equal(100, c.Network_health));
        // Ordering the x values makes the check independent of which client spawned first.
        Assert.Equal(new[] { -3f, 3f }, characters.Select(c => c.transform.position.x).OrderBy(x => x));
        // Comparing two lists sorted by hash code checks that both hold the same characters; for
        // these objects the hash is their creation id, so the order is stable.
        Assert.Equal(characters.OrderBy(c => c.GetHashCode()), match.matchService.players.OrderBy(p => p.GetHashCode()));
        Assert.All(match.matchService.players, p => Assert.NotEqual(-1, p.UserId));
        Assert.Equal(session.Local.transform, Camera.main.GetComponent<SmoothFollow>().target);
        Assert.InRange(Camera.main.transform.position.x, -3f, -0.1f);

        // Two more clients connected directly through the manager must land in the same match and
        // bring it to four players.
        session.Manager.ConnectClient();
        session.Manager.ConnectClient();
        session.Do("wait 1");
        Assert.Equal(4, match.matchService.players.Count);
    }

    [Fact]
    public void TabShowsEveryMatchWithItsPlayersAndTheirHealth()
    {
        var session = new Session("wait 1", "join", "wait 1");

        var log = session.Do("key Tab");

        // The Tab output is JSON wrapped in a cyan colour tag; Singleline lets .* cross the line
        // breaks of indented JSON.
        var match = JObject.Parse(Regex.Match(log, @"<color=#00FFFF>(\{.*\})</color>", RegexOptions.Singleline).Groups[1].Value);
        Assert.Equal(session.Match.matchId.ToString(), (string)match["matchId"]);
        var players = (JArray)match["players"];
        Assert.Equal(2, players.Count);
        Assert.All(players, p => Assert.Equal(100, (float)p["Character"]["health"]));
    }

    [Fact]
    public void HeldAxesMoveTheLocalCharacterAtMoveSpeed()
    {
        var session = new Session("wait 1", "join", "wait 1");
        var local = session.Local.transform;
        var remote = session.Remote.transform.position;

        session.Do("move 1 0", "wait 0.5");
        // The range allows about 5 units per second over 0.5 s (2.5 units from the spawn x of -3),
        // with slack for step size.
        Assert.InRange(local.position.x - -3f, 2.49f, 2.61f);
        Assert.Equal(0, local.position.z);

        session.Do("move 0 0");
        var stopped = local.position;
        session.Do("wait 0.5");
        Assert.Equal(stopped, local.position);
        // Input on the local client must not move the other player.
        Assert.Equal(remote, session.Remote.transform.position);

        session.Do("button Jump", "wait 0.2");
        Assert.InRange(local.position.y, 0.5f, 2f);
        session.Do("wait 1.5");
        // Back at exactly the stopped position means the jump changed neither x nor z and the
        // character landed where it took off.
        Assert.Equal(stopped, local.position);
    }

    [Fact]
    public void ALeavingPlayerIsRemovedAfterFiveSecondsAndAnEmptyMatchCloses()
    {
        var session = new Session("wait 1", "join", "wait 1");
        var match = session.Match;
        var remote = session.Remote;
        var user = match.players.Values.Single(p => p.Character == remote);
        match.matchService.CmdSet(remote, 3);
        match.matchService.ItemsController.CmdFire(remote, remote.transform.position);
        session.Do("wait 0.2");
        var mine = Object.FindObjectsByType<Mine>(FindObjectsSortMode.None).Single();
        // The mine fired for the remote character is owned by that player's connection.
        Assert.Same(remote.connectionToClient, mine.connectionToClient);

        session.Do("leave 1");
        Assert.False(user.Connected);
        // The implicit bool is false for a destroyed object, so this checks that the character was
        // destroyed on leaving.
        Assert.False(remote);
        Assert.Null(mine.connectionToClient);
        // The user is still in the match 4 s after leaving and gone by 6 s, which brackets a
        // removal at 5 s.
        session.Do("wait 4");
        Assert.Contains(user.UserId, match.players.Keys);
        session.Do("wait 2");
        Assert.DoesNotContain(user.UserId, match.players.Keys);
        Assert.DoesNotContain(remote, match.matchService.players);

        session.Do("leave 0", "wait 4");
        // The empty match still exists 4 s after the last player leaves and is gone by 7 s.
        Assert.Equal(1, session.Manager.matches.Count);
        session.Do("wait 3");
        Assert.Equal(0, session.Manager.matches.Count);
        Assert.False(match.matchService);
        session.Do("wait 2");
        // Still 5 two seconds after the close, so the counter must stop once the match is gone.
        Assert.Equal(5, match.AbandonedSeconds);
    }

    [Fact]
    public void AMatchAdmitsNewUsersUntilFullRefusesAConnectedUserAndReconnectsADisconnectedOne()
    {
        // No Session builds the scene here, so the engine is cleared by hand.
        Engine.Reset();
        // The third argument caps the match at two users, as the FailureMaxPlayers results below
        // show.
        var match = new Match(Guid.NewGuid(), null, 2);
        NetworkConnectionToClient first = new(10), second = new(11), later = new(12);

        Assert.Equal(Match.AddPlayerResultEnum.SuccessAdded, match.TryAddOrReconnectPlayer(first, 1, out _));
        // A user id that is already connected is refused even from a new connection.
        Assert.Equal(Match.AddPlayerResultEnum.FailureAlreadyConnected, match.TryAddOrReconnectPlayer(later, 1, out _));
        Assert.Equal(Match.AddPlayerResultEnum.SuccessAdded, match.TryAddOrReconnectPlayer(second, 2, out _));
        Assert.Equal(Match.AddPlayerResultEnum.FailureMaxPlayers, match.TryAddOrReconnectPlayer(later, 3, out _));

        match.DisconnectPlayer(1);
        // A second disconnect of the same user must not lower the count again.
        match.DisconnectPlayer(1);
        Assert.Equal(1, match.PlayersInMatchConnected);
        // A disconnected user still holds a seat, so a new user 3 is still refused.
        Assert.Equal(Match.AddPlayerResultEnum.FailureMaxPlayers, match.TryAddOrReconnectPlayer(later, 3, out _));
        Assert.Equal(Match.AddPlayerResultEnum.SuccessReconnected, match.TryAddOrReconnectPlayer(later, 1, out var back));
        Assert.True(back.Connected);
        // Reconnecting takes the new connection and keeps the old one as ConnPrev.
        Assert.Same(later, back.Conn);
        Assert.Same(first, back.ConnPrev);
        Assert.Equal(2, match.PlayersInMatchConnected);
    }
}
