/*
 * Keeps the server's live matches keyed by Guid and answers which match a user or connection
 * belongs to and which one still has room. Init starts an endless once-per-second sweep that
 * destroys the service object of any match abandoned for five or more seconds and drops its entry.
 * GetMatch is the entry point for placing a user: it returns the user's current match if there is
 * one, else polls for up to the given wait for a match below its player limit.
 */
using System;
using System.Linq;
using Assets.Scripts.Utilities.Utilits;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Assets.Scripts.Network
{
    public class Matches
    {
        public readonly System.Collections.Generic.Dictionary<Guid, Match> dictionary = new System.Collections.Generic.Dictionary<Guid, Match>();

        /// <summary>
        /// Reads yield null for an unknown id instead of throwing; writes replace an existing entry
        /// or add a new one.
        /// </summary>
        public Match this[Guid matchId]
        {
            get
            {
                return dictionary.ContainsKey(matchId) ? dictionary[matchId] : null;
            }
            set
            {
                if (dictionary.ContainsKey(matchId))
                    dictionary[matchId] = value;
                else
                    dictionary.Add(matchId, value);
            }
        }

        public int Count => dictionary.Count;

        public void Init() {
            CheckMatchesForClose().Forget();
        }

        /// <summary>
        /// Loops forever once started, so it should be launched a single time; each pass scans all
        /// matches and then waits one second.
        /// </summary>
        async UniTaskVoid CheckMatchesForClose()
        {
            while (true)
            {
                // Indices run from the end down, so after the current entry is removed the next
                // index, one lower, is still below the smaller Count.
                for (int i = dictionary.Count - 1; i >= 0; i--)
                {
                    var match = dictionary.ElementAt(i);
                    if (match.Value.AbandonedSeconds >= 5)
                    {
                        UnityEngine.Object.Destroy(dictionary[match.Key].matchService.gameObject);
                        dictionary.Remove(match.Key);
                        LogsDesignManager.Log(UnityEngine.Color.cyan, $"Match {match.Key} closed");
                    }

                }
                await UniTask.Delay(1000);
            }

        }

        /// <summary>
        /// Returns the first match, in dictionary enumeration order, whose players include this
        /// userId, or null when none does.
        /// </summary>
        public Match GetMatchByUserId(int userId)
        {
            foreach (var match in dictionary.Values)
            {
                if (match.players.Values.FirstOrDefault(p => p.UserId == userId) != null)
                    return match;
            }
            return null;
        }

        public Match GetMatchByUserConn(NetworkConnectionToClient conn)
        {
            foreach (var match in dictionary.Values)
            {
                if (match.players.Values.FirstOrDefault(p => p.Conn == conn) != null)
                    return match;
            }
            return null;
        }

        /// <summary>
        /// A user in no match is ignored; either way the task completes only after a fixed
        /// one-second delay.
        /// </summary>
        public async UniTask DisconnectPlayerFromMatch(int userId)
        {
            var match = GetMatchByUserId(userId);
            match?.DisconnectPlayer(userId);
            await UniTask.Delay(1000);
        }

        public async UniTask DisconnectPlayerFromMatch(NetworkConnectionToClient conn)
        {
            var match = GetMatchByUserConn(conn);
            match?.DisconnectPlayer(conn);
            await UniTask.Delay(1000);
        }

        public async UniTask<Match> GetAvailableMatch(int millisecondsToWait)
        {
            //if all matches are occupied - waiting
            return await WaitAvailableMatch(millisecondsToWait);
        }

        /// <summary>
        /// Polls once per second while every match is full, and an empty dictionary counts as all
        /// full. With 2000 ms and no room, two delays bring the budget to 0 and null is returned; a
        /// wait of 0 or less returns null without looking for room.
        /// </summary>
        public async UniTask<Match> WaitAvailableMatch(int millisecondsToWait)
        {
            float millisecondsLeft = millisecondsToWait;
            while (millisecondsLeft > 0 && dictionary.All(match => match.Value.IsCountOfPlayersMax))
            {
                await UniTask.Delay(1000);
                millisecondsLeft -= 1000;
            }

            if (millisecondsLeft <= 0)
            {
                return null;
            }

            return dictionary.Values.FirstOrDefault(m => !m.IsCountOfPlayersMax);
        }

        /// <summary>
        /// A matchId already in the dictionary makes Dictionary.Add throw instead of returning a
        /// match.
        /// </summary>
        public Match TryAddMatch(Guid matchId, NetworkMatchService matchService, int maxPlayersInMatch)
        {
            var match = new Match(matchId, matchService, maxPlayersInMatch);
            dictionary.Add(matchId, match);
            LogsDesignManager.Log(UnityEngine.Color.cyan, $"Match {matchId} added");
            return match;
        }

        public async UniTask<Match> GetMatch(int userId, int millisecondsToWaitAvailableMatch)
        {
            //try find match with this player 
            var match = GetMatchByUserId(userId);
            //if there is no match with this player - wait while match will ready
            if (match == null)
                match = await GetAvailableMatch(millisecondsToWaitAvailableMatch); ;
            return match;
        }

        public override string ToString()
        {
            return String.Join('\n', dictionary.Values);
        }
    }
}
