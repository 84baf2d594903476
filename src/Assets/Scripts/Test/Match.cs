/*
 * Keeps the state of one match in which connections are plain int ids: players keyed by user id,
 * hand-kept counts of all and of connected players, and an abandon timer. TryAddOrReconnectPlayer
 * adds or reconnects players, and DisconnectPlayer marks them disconnected. The match then reacts
 * to each MatchPlayer's PlayerConnectionChanged event. A polling loop removes players whose own
 * disconnect timer reached 5, and a second loop counts the seconds during which everyone is
 * disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using Utilits = Assets.Scripts.Utilities.Utilits;

namespace Assets.Scripts.Test
{
    /// <summary>
    /// Матч на сервере 
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Match
    {
        /// <summary>
        /// Outcome of TryAddOrReconnectPlayer; every path through that method replaces the initial
        /// None.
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
        /// Keyed by user id; a disconnected player keeps its entry until RemovePlayer, which lets a
        /// reconnect find it again.
        /// </summary>
        public readonly Dictionary<int, MatchPlayer> players = new Dictionary<int, MatchPlayer>();

        /// <summary>
        /// Hands Json.NET the dictionary values as a list under the name players.
        /// </summary>
        [JsonProperty("players")]
        private List<MatchPlayer> playersValues
        {
            get => players.Values.ToList();
        }

        /// <summary>
        /// Both counts are raised and lowered by hand in this class rather than computed from the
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
            // The removal loop is started once per match and stops once every player is removed and
            // the match has been abandoned for the 5 seconds after which Matches closes it.
            CheckPlayersForRemove().Forget();
            Utilits.LogsDesignManager.Log(Color.cyan, $"Match {matchId} created");
        }


        /// <summary>
        /// Проверка игроков на отключение
        /// </summary>
        private async UniTaskVoid CheckPlayersForRemove()
        {
            while (players.Count > 0 || AbandonedSeconds < 5)
            {
                // Indexes backwards instead of using foreach, so RemovePlayer can change the
                // dictionary inside the loop without disturbing the indices still to visit.
                for (int i = players.Count - 1; i >= 0; i--)
                {
                    var kvp = players.ElementAt(i);
                    if (kvp.Value.DisconnectedSeconds >= 5)
                    {
                        RemovePlayer(kvp.Value);
                    }
                }

                // Checks once a second, so a player whose DisconnectedSeconds reached 5 about five
                // seconds after dropping is gone within about one more second.
                await UniTask.Delay(1000, false, PlayerLoopTiming.Update);
            }
        }

        public MatchPlayer GetMatchPlayer(int userId)
        {
            // Returns null for an unknown user id.
            players.TryGetValue(userId, out var player);
            return player;
        }

        /// <summary>
        /// Пробуем добавить игрока в матч, если он уже подключен - вернем ошибку, если он реконнектится - обновим соединение
        /// </summary>
        public AddPlayerResultEnum TryAddOrReconnectPlayer(int conn, int userId, out MatchPlayer player)
        {
            AddPlayerResultEnum result = AddPlayerResultEnum.None;
            player = null;
            // Checked before the lookup, so a returning player is refused too when the connected
            // count is full: with max 2 and two connected, the result is FailureMaxPlayers and
            // player is null.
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
                        // SetConn keeps the previous id in ConnPrev, and the connected count is
                        // raised here, not in OnPlayerConnectionChanged.
                        result = AddPlayerResultEnum.SuccessReconnected;
                        player.SetConnected(true);
                        player.SetConn(conn);
                        PlayersInMatchConnected++;
                    }
                }
                else
                {
                    // Disconnected players still occupy a place: with max 2, one connected and one
                    // disconnected, a new user is refused but the disconnected one may return.
                    // Here TryGetValue has left player null.
                    if (IsCountOfPlayersMax)
                    {
                        result = AddPlayerResultEnum.FailureMaxPlayers;
                    }
                    else
                    {
                        // MatchPlayer starts with Connected false, so its constructor's
                        // SetConnected(true) raises PlayerConnectionChanged before the handler is
                        // attached below; the counters are therefore raised here by hand.
                        player = new MatchPlayer(conn, userId, matchId, true);
                        players.Add(userId, player);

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
            // Scans the values by UserId; an unknown id does nothing, and a player already
            // disconnected stays untouched because SetConnected ignores an unchanged state.
            var p = players.Values.FirstOrDefault(p => p.UserId == userId);
            p?.SetConnected(false);
        }

        private void OnPlayerConnectionChanged(MatchPlayer player)
        {
            if (!player.Connected)
            {
                // Abandoned turns true only when every player, this one included, is disconnected.
                PlayersInMatchConnected--;
                Abandoned = players.All(kvp => kvp.Value.Connected == false); //если все отключены
                // A counter loop is started on every disconnect, and it ends as soon as Abandoned
                // turns false, a later disconnect starts its own, or it reaches 5.
                CountTimeOfAbandon(++_abandons).Forget();
            }
            else
            {
                // The connected count is not raised here; TryAddOrReconnectPlayer does that on the
                // reconnect path.
                Abandoned = false;
                AbandonedSeconds = 0;
            }

            Utilits.LogsDesignManager.Log(Color.cyan, $"Player with UserId={player.UserId} changed connection to {player.Connected} in match {matchId}");
        }

        private async UniTaskVoid CountTimeOfAbandon(int abandon)
        {
            // Example: everyone drops at t=0, so AbandonedSeconds reads 1 at about t=1 and 5 at
            // about t=5, where the loop ends; a reconnect at t=2 sets Abandoned false and the loop
            // returns at its next tick.
            while (Abandoned && AbandonedSeconds < 5)
            {
                await UniTask.Delay(1000, false, PlayerLoopTiming.Update);
                // Only the loop of the latest disconnect adds one per second.
                if (!Abandoned || abandon != _abandons) return;
                AbandonedSeconds++;
            }
        }

        public void RemovePlayer(MatchPlayer player)
        {
            players.Remove(player.UserId);
            // Only PlayersInMatch falls, since the connected count already dropped when this
            // player disconnected.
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
