/*
 * Keeps the set of matches keyed by Guid and decides which match a user should go to. Init starts
 * a loop that runs once a second for as long as the program does. Each pass destroys and removes
 * every match whose AbandonedSeconds has reached 5. GetMatch first looks for a match that already
 * holds the user. Failing that, it waits for a match that is not full and returns null if none
 * frees up in time.
 */
using Assets.Scripts.Utilities.Utilits;
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Test
{
    public class Matches
    {
        /// <summary>
        /// Reading an unknown id returns null instead of throwing, and writing either adds a new
        /// entry or overwrites the existing one.
        /// </summary>
        public Match this[Guid matchId]
        {
            get
            {
                if (dictionary.ContainsKey(matchId)) return dictionary[matchId];
                return null;
            }
            set
            {
                if (dictionary.ContainsKey(matchId)) dictionary[matchId] = value;
                else dictionary.Add(matchId, value);
            }
        }

        public readonly Dictionary<Guid, Match> dictionary = new Dictionary<Guid, Match>();
        public int Count => dictionary.Count;

        public void Init()
        {
            CheckMatchesForClose().Forget();
        }

        private async UniTaskVoid CheckMatchesForClose()
        {
            while (true)
            {
                // Walks from the last index down, so removing an entry does not shift the
                // positions still to be visited in this pass.
                for (int i = dictionary.Count - 1; i >= 0; i--)
                {
                    var keyValue = dictionary.ElementAt(i);

                    if (keyValue.Value.AbandonedSeconds >= 5)
                    {
                        GameObject.Destroy(dictionary[keyValue.Key].matchService);
                        dictionary.Remove(keyValue.Key);
                        LogsDesignManager.Log(Color.cyan, $"Match {keyValue.Key} closed");
                    }
                }

                await UniTask.Delay(1000);
            }
        }

        public Match GetMatchByUserId(int userId)
        {
            foreach (Match match in dictionary.Values)
            {
                // A user counts as being in a match when any of its players has that UserId,
                // whatever that player's connection state.
                if (match.players.Values.FirstOrDefault(p => p.UserId == userId) != null)
                    return match;
            }
            return null;
        }

        public async UniTask DisconnectPlayerFromMatch(int userId)
        {
            var match = GetMatchByUserId(userId);

            if (match != null)
                match.DisconnectPlayer(userId);

            // The one-second pause runs whether or not a match was found, so every caller awaiting
            // this waits about that long.
            await UniTask.Delay(1000);
        }

        public async UniTask<Match> GetAvailableMatch(int millisecondsToWait)
        {
            return await WaitAvailableMatch(millisecondsToWait);
        }

        public async UniTask<Match> WaitAvailableMatch(int millisecondsToWait)
        {
            float millisecondsLeft = millisecondsToWait;

            // With no matches at all, All is true, so the loop waits out the whole time and null
            // comes back; for example, 2000 ms gives two one-second waits, leaving 0 and returning
            // null.
            while (millisecondsLeft > 0f && dictionary.All(match => match.Value.IsCountOfPlayersMax))
            {
                await UniTask.Delay(1000);
                millisecondsLeft -= 1000;
            }

            if (millisecondsLeft <= 0f)
            {
                return null;
            }

            return dictionary.Values.FirstOrDefault(m => !m.IsCountOfPlayersMax);
        }

        public Match TryAddMatch(Guid matchId, NetworkMatchService matchService, int maxPlayersInMatch)
        {
            Match match = new Match(matchId, matchService, maxPlayersInMatch);
            // Dictionary.Add throws if matchId is already present, unlike the indexer's setter.
            dictionary.Add(matchId, match);
            LogsDesignManager.Log(Color.cyan, $"Match {matchId} added");
            return match;
        }

        public override string ToString()
        {
            return string.Join('\n', dictionary.Values);
        }

        public async UniTask<Match> GetMatch(int userId, int millisecondsToWaitAvailableMatch)
        {
            // A match that already holds the user wins even if it is full; only otherwise is an
            // open match awaited.
            return GetMatchByUserId(userId) ?? await GetAvailableMatch(millisecondsToWaitAvailableMatch);
        }
    }
}
