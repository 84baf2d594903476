/*
 * Drives Matches from the keyboard to simulate a server accepting players. Keys 1 to 7 each stand
 * for a connection from the user with that id, and Tab logs every match. Each simulated connection
 * either disconnects a user who is already connected or places them in a match. A new two-player
 * match is created when no match can be found.
 */
using Assets.Scripts.Utilities.Utilits;
using Cysharp.Threading.Tasks;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Test
{
    public class Test : MonoBehaviour
    {
        public readonly Matches matches = new Matches();

        void Start()
        {
            // Starts the once-a-second cleanup of abandoned matches.
            matches.Init();
        }

        void Update()
        {
            if (Input.anyKeyDown)
            {
                // The conn value is drawn anew on each key press, so a returning user arrives with
                // a different connection number.
                if (Input.GetKeyDown(KeyCode.Alpha1)) SimulateServerAddPlayer(UnityEngine.Random.Range(1_000_000, 9_999_999), userId: 1).Forget();
                if (Input.GetKeyDown(KeyCode.Alpha2)) SimulateServerAddPlayer(UnityEngine.Random.Range(1_000_000, 9_999_999), userId: 2).Forget();
                if (Input.GetKeyDown(KeyCode.Alpha3)) SimulateServerAddPlayer(UnityEngine.Random.Range(1_000_000, 9_999_999), userId: 3).Forget();
                if (Input.GetKeyDown(KeyCode.Alpha4)) SimulateServerAddPlayer(UnityEngine.Random.Range(1_000_000, 9_999_999), userId: 4).Forget();
                if (Input.GetKeyDown(KeyCode.Alpha5)) SimulateServerAddPlayer(UnityEngine.Random.Range(1_000_000, 9_999_999), userId: 5).Forget();
                if (Input.GetKeyDown(KeyCode.Alpha6)) SimulateServerAddPlayer(UnityEngine.Random.Range(1_000_000, 9_999_999), userId: 6).Forget();
                if (Input.GetKeyDown(KeyCode.Alpha7)) SimulateServerAddPlayer(UnityEngine.Random.Range(1_000_000, 9_999_999), userId: 7).Forget();
                if (Input.GetKeyDown(KeyCode.Tab)) LogsDesignManager.Log(Color.cyan, matches);
            }
        }

        private async UniTaskVoid SimulateServerAddPlayer(int conn, int userId)
        {
            LogsDesignManager.Log(Color.cyan, $"OnServerAddPlayer conn:{conn} userId:{userId}");

            Match match = null;

            // Skipping the lookup when there are no matches avoids the full two-second wait
            // GetMatch would spend on an empty set.
            if (matches.Count != 0)
                match = await matches.GetMatch(userId, 2000);

            bool userAlreadyConnectedToMatch = match?.GetMatchPlayer(userId)?.Connected ?? false;

            // Pressing the same key again acts as a toggle: a connected user is disconnected and
            // is not re-added in this call.
            if (userAlreadyConnectedToMatch)
            {
                LogsDesignManager.Log(Color.cyan, $"userId {userId} already connected - start disconnect him");
                await matches.DisconnectPlayerFromMatch(userId);
                LogsDesignManager.Log(Color.cyan, matches);
                return;
            }

            //second part - create dependencies or get it from cache:

            if (matches.Count != 0)
                match = await matches.GetMatch(userId, 2000);

            // Either there were no matches, or no open match appeared within two seconds, so a new
            // match is made with no service object and room for two players.
            if (match == null)
            {
                Guid matchId = Guid.NewGuid();
                match = matches.TryAddMatch(matchId, null, 2);
            }

            // Only the two failure values stop here; any other result falls through to logging the
            // matches.
            var addPlayerResult = match.TryAddOrReconnectPlayer(conn, userId, out var player);

            if (addPlayerResult == Match.AddPlayerResultEnum.FailureMaxPlayers)
            {
                Debug.LogError($"OnServerAddPlayer - user with conn = {conn} - FailureMaxPlayers");
                return;
            }
            else if (addPlayerResult == Match.AddPlayerResultEnum.FailureAlreadyConnected)
            {
                Debug.LogError($"OnServerAddPlayer - user with conn = {conn} already connected");
                return;
            }

            LogsDesignManager.Log(Color.cyan, matches);
        }
    }
}
