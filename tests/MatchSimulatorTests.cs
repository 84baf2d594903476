/*
 * Uses the number keys to simulate users connecting and dropping, then checks how the match
 * simulator fills two-seat matches. It also checks how long a disconnected player stays in a
 * match. Tests share the static engine, input and console, so they run one at a time.
 */
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MatchSimulatorTests
{
    /// <summary>
    /// The step after the press lets the frame read the key.
    /// </summary>
    static void Press(KeyCode key)
    {
        Input.Press(key);
        Engine.Step();
    }

    [Fact]
    public void UsersFillTwoSeatMatchesAndADisconnectedUserIsRemoved()
    {
        var matches = ArenaScene.StartMatchSimulator().matches;
        Engine.Step();

        Press(KeyCode.Alpha1);
        Press(KeyCode.Alpha2);
        Engine.Run(0.1f);
        var first = Assert.Single(matches.dictionary.Values);
        // The first two users fill one match.
        Assert.Equal(new[] { 1, 2 }, first.players.Keys.OrderBy(k => k));

        Press(KeyCode.Alpha3);
        Engine.Run(1);
        Assert.Equal(1, matches.Count);
        Engine.Run(4);
        // A lone third user gets their own match, opened after between 1 and 5 s of waiting.
        Assert.Equal(2, matches.Count);
        Assert.Equal(3, matches.GetMatchByUserId(3).players.Keys.Single());

        // Pressing a user's key again disconnects that user.
        Press(KeyCode.Alpha1);
        Engine.Run(0.1f);
        var leaver = first.GetMatchPlayer(1);
        Assert.False(leaver.Connected);
        first.DisconnectPlayer(1);
        Assert.Equal(1, first.PlayersInMatchConnected);
        Engine.Run(4);
        Assert.NotNull(first.GetMatchPlayer(1));
        Engine.Run(2);
        // A disconnected player is kept in the match for between 4.1 and 6.1 s, then removed.
        Assert.Null(first.GetMatchPlayer(1));
        Assert.True(first.GetMatchPlayer(2).Connected);
        Engine.Run(2);
        // The count stays at 5 after 8.1 s, so it stops once the player is removed.
        Assert.Equal(5, leaver.DisconnectedSeconds);
    }
}
