/*
 * Keeps the server-side state of one match: a dictionary of players keyed by user id, hand-kept
 * counts of all players and of connected players, and an abandon timer. Callers add or reconnect
 * players through TryAddOrReconnectPlayer and report drops through DisconnectPlayer. The match
 * then reacts to each player's PlayerConnectionChanged event to update the connected count and the
 * Abandoned flag. Two loops on the Unity player loop run alongside: one polls every second and
 * removes players disconnected for 5 seconds or more, the other counts the seconds during which
 * every player is disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using Utilits = Assets.Scripts.Utilities.Utilits;

namespace Assets.Scripts.Network
{
    /// <summary>
    /// Матч на сервере 
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Match
    {
        /// <summary>
        /// Outcome of TryAddOrReconnectPlayer; None is only the starting value and every path
        /// through that method replaces it.
        /// </summary>
        public enum AddPlayerResultEnum
        {
            None,
            SuccessAdded,
            SuccessReconnected,
            FailureMaxPlayers,
            FailureAlreadyConnected
        }

        [JsonProperty] public readonly Guid matchId;
        public readonly NetworkMatchService matchService;
        [JsonProperty] public readonly int maxPlayersInMatch;
        /// <summary>
        /// Keyed by user id; an entry stays while its player is disconnected, which is what lets a
        /// reconnect find the same MatchPlayer until RemovePlayer drops it.
        /// </summary>
        public readonly Dictionary<int, MatchPlayer> players = new Dictionary<int, MatchPlayer>();

        /// <summary>
        /// Hands the dictionary values to Json.NET as a list named players, so the JSON carries no
        /// user-id keys.
        /// </summary>
        [JsonProperty("players")]
        private List<MatchPlayer> playersValues
        {
            get => players.Values.ToList();
        }

        /// <summary>
        /// PlayersInMatch counts entries in players and PlayersInMatchConnected counts those
        /// connected; both are raised and lowered by hand in this class, not computed from the
        /// dictionary.
        /// </summary>
        [JsonProperty] public int PlayersInMatch { get; private set; }
        [JsonProperty] public int PlayersInMatchConnected { get; private set; }

        public bool IsCountOfConnectedPlayersMax
        {
            get => PlayersInMatchConnected >= maxPlayersInMatch;
        }
        
        public bool IsCountOfPlayersMax
        {
            get => PlayersInMatch >= maxPlayersInMatch;
        }

        [JsonProperty] public bool Abandoned { get; internal set; }

        [JsonProperty] public int AbandonedSeconds { get; private set; } = 0;

        private int _abandons;

        public Match(Guid matchId, NetworkMatchService matchService, int maxPlayersInMatch)
        {
            this.matchId = matchId;
            this.matchService = matchService;
            this.maxPlayersInMatch = maxPlayersInMatch;
            CheckPlayersForRemove().Forget();
            Utilits.LogsDesignManager.Log(Color.cyan, $"Match {matchId} created");
        }


        /// <summary>
        /// Проверка игроков на отключение
        /// </summary>
        private async UniTaskVoid CheckPlayersForRemove()
        {
            // Keeps polling as long as matchService converts to true, so the loop ends once that
            // reference no longer does.
            while (matchService)
            {
                // Walks backwards by index instead of with foreach, so RemovePlayer can change the
                // dictionary inside the loop while the lower indices still point at entries not
                // yet visited.
                for (int i = players.Count - 1; i >= 0; i--)
                {
                    var kvp = players.ElementAt(i);
                    if (kvp.Value.DisconnectedSeconds >= 5)
                    {
                        RemovePlayer(kvp.Value);
                    }
                }

                // Polls once a second, so a player is removed within about a second after its
                // DisconnectedSeconds reaches 5.
                await UniTask.Delay(1000, false, PlayerLoopTiming.Update);
            }
        }

        public MatchPlayer GetMatchPlayer(int userId)
        {
            players.TryGetValue(userId, out MatchPlayer player);
            return player;
        }

        public MatchPlayer GetMatchPlayer(NetworkConnectionToClient conn)
        {
            // Linear search over the players; returns null when none holds this connection.
            return players.Values.FirstOrDefault(p => p.Conn == conn);
        }

        /// <summary>
        /// Пробуем добавить игрока в матч, если он уже подключен - вернем ошибку, если он реконнектится - обновим соединение
        /// </summary>
        public AddPlayerResultEnum TryAddOrReconnectPlayer(NetworkConnectionToClient conn, int userId, out MatchPlayer player)
        {
            AddPlayerResultEnum result = AddPlayerResultEnum.None;
            player = null;
            
            // Checked first, so even a returning player is refused when the connected count is
            // full: with maxPlayersInMatch 2 and two connected, the result is FailureMaxPlayers
            // and player stays null.
            if (IsCountOfConnectedPlayersMax)
            {
                result = AddPlayerResultEnum.FailureMaxPlayers;
            }
            else
            {
                if (players.TryGetValue(userId, out player)) //распознали старого игрока и устанавливаем ему коннектину
                {
                    if (player.Connected) //если он подключен то ошибка
                    {
                        result = AddPlayerResultEnum.FailureAlreadyConnected;
                    }
                    else
                    {
                        // The connected count is raised here because OnPlayerConnectionChanged
                        // only clears the abandon state when a player comes back.
                        result = AddPlayerResultEnum.SuccessReconnected;
                        player.SetConnected(true);
                        player.SetConn(conn);
                        PlayersInMatchConnected++;
                    }
                }
                else
                {
                    // Disconnected players still count toward PlayersInMatch: with max 2, one
                    // connected and one disconnected, a new user is refused while the disconnected
                    // one can still return. TryGetValue has left player null on this path.
                    if (IsCountOfPlayersMax)
                    {
                        result = AddPlayerResultEnum.FailureMaxPlayers;
                    }
                    else
                    {
                        player = new MatchPlayer(conn, userId, matchId, true);
                        players.Add(userId, player);

                        // The handler is attached only after construction, so this match does not
                        // react to the new player being marked connected; the counters below are
                        // raised by hand for that reason.
                        player.PlayerConnectionChanged += OnPlayerConnectionChanged;
                        result = AddPlayerResultEnum.SuccessAdded;
                        PlayersInMatch++;
                        PlayersInMatchConnected++;
                        Abandoned = false;
                        AbandonedSeconds = 0;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Переключаем состоение игрока в отключен
        /// </summary>
        public void DisconnectPlayer(int userId)
        {
            MatchPlayer player = GetMatchPlayer(userId);
            // An unknown user id does nothing; the counter and abandon updates follow in
            // OnPlayerConnectionChanged.
            player?.SetConnected(false);
        }

        /// <summary>
        /// Переключаем состоение игрока в отключен
        /// </summary>
        public void DisconnectPlayer(NetworkConnectionToClient conn)
        {
            // Client authority is taken back before the lookup, so it happens even when no player
            // of this match uses the connection.
            matchService.RemoveClientAuthorityFromAllObjects(conn);
            MatchPlayer player = GetMatchPlayer(conn);
            player?.SetConnected(false);
        }

        private void OnPlayerConnectionChanged(MatchPlayer player)
        {
            if (!player.Connected)
            {
                // On a drop the character is cleared, the connected count falls, and Abandoned
                // becomes true only when every player in the dictionary is disconnected.
                player.TryAddCharacterToPlayer(null);
                PlayersInMatchConnected--;
                Abandoned = players.All(kvp => kvp.Value.Connected == false); //если все отключены
                // Each disconnect bumps _abandons and hands the new value to its own counter, so
                // any earlier counter sees the mismatch and stops on its next tick.
                CountTimeOfAbandon(++_abandons).Forget();
            }
            else
            {
                Abandoned = false;
                AbandonedSeconds = 0;
            }

            Utilits.LogsDesignManager.Log(Color.cyan, $"Player with UserId={player.UserId} changed connection to {player.Connected} in match {matchId}");
        }

        private async UniTaskVoid CountTimeOfAbandon(int abandon)
        {
            // Example: all players drop at t=0, so AbandonedSeconds is 1 at about t=1 and 5 at
            // about t=5, where the loop ends; a reconnect at t=3 resets it to 0 and the loop
            // returns at its next tick because Abandoned is false.
            while (Abandoned && AbandonedSeconds < 5)
            {
                await UniTask.Delay(1000, false, PlayerLoopTiming.Update);
                if (!Abandoned || abandon != _abandons) return;
                AbandonedSeconds++;
            }
        }
        
        public void RemovePlayer(MatchPlayer player)
        {
            players.Remove(player.UserId);
            // Also drops entries of matchService.players bound to the player's connection; that
            // step is skipped when matchService converts to false.
            if(matchService)
                matchService.players.RemoveAll(p => p.connectionToClient == player.Conn);
            
            // Removal by the polling loop follows a disconnect whose handler already lowered
            // PlayersInMatchConnected, so only PlayersInMatch falls here.
            PlayersInMatch--;
            Utilits.LogsDesignManager.Log(Color.cyan, $"Player with UserId={player.UserId} removed from match {matchId}");
        }

        /// <summary>
        /// Конвертируем в строку с помощью JsonConvert 
        /// </summary>
        public override string ToString()
        {
            // Only members marked JsonProperty are written, so matchService is left out.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
