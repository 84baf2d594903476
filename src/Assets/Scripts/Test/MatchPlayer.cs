using System;
using Cysharp.Threading.Tasks;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using Utilits = Assets.Scripts.Utilities.Utilits;

namespace Assets.Scripts.Test
{
    /// <summary>
    /// Игрок в матче
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MatchPlayer
    {
        /// <summary>
        /// Conn and ConnPrev are not serialized; ConnPrev keeps the value that the last SetConn
        /// replaced.
        /// </summary>
        public int Conn { get; private set; }
        public int ConnPrev { get; private set; }
        [JsonProperty] public int UserId { get; private set; }
        [JsonProperty] public Guid MatchId { get; private set; }
        [JsonProperty] public bool Connected { get; private set; } = false;
        [JsonProperty] public int DisconnectedSeconds { get; private set; } = 0;
        [JsonProperty] public ArenaCharacter Character { get; private set; }

        public event Action<MatchPlayer> PlayerConnectionChanged;

        private int _disconnections;

        public MatchPlayer(int conn, int userId, Guid matchId, bool connected)
        {
            Conn = conn;
            UserId = userId;
            MatchId = matchId;

            Utilits.LogsDesignManager.Log(Color.cyan, $"Player with UserId={userId} added to match {matchId}");
            // Runs before any subscriber can attach, so the event fired from here has no listeners
            // when called from Match.
            SetConnected(connected);
        }

        public void SetMatch(Guid matchId) => MatchId = matchId;


        /// <summary>
        /// Only a change of state raises PlayerConnectionChanged, so repeating false starts no
        /// second counter and Match does not decrement its connected count again.
        /// </summary>
        public void SetConnected(bool connected)
        {
            if (Connected == connected) return;
            Connected = connected;
            // Disconnecting starts a per-second counter; reconnecting resets it to 0, and that
            // also ends the loop at its next check.
            if (!Connected) CountTimeOfDisconnected(++_disconnections).Forget();
            else DisconnectedSeconds = 0;

            Utilits.LogsDesignManager.Log(Color.cyan, $"Player with UserId={UserId} {(Connected ? "connected" : "disconnected")} match {MatchId}");
            PlayerConnectionChanged?.Invoke(this);
        }

        private async UniTaskVoid CountTimeOfDisconnected(int disconnection)
        {
            while (!Connected && DisconnectedSeconds < 5)
            {
                await UniTask.Delay(1000, false, PlayerLoopTiming.Update);
                // Incremented after each 1000 ms delay, so the value reaches 5 about five seconds
                // after disconnect, which is the removal threshold in Match, and stops there.
                if (Connected || disconnection != _disconnections) return;
                DisconnectedSeconds++;
            }
        }

        /// <summary>
        /// Any value is stored, null included; Match passes null when a player disconnects.
        /// </summary>
        public void TryAddCharacterToPlayer(ArenaCharacter character)
        {
            Character = character;
            Utilits.LogsDesignManager.Log(Color.cyan, $"Character added to player with UserId={UserId}");
        }

        /// <summary>
        /// Добавляем объект игрока
        /// </summary>
        public void SetConn(int conn)
        {
            ConnPrev = Conn;
            Conn = conn;
            
            Utilits.LogsDesignManager.Log(Color.cyan, $"Connection added to player with UserId={UserId}");
        }

        /// <summary>
        /// Конвертируем в строку с помощью JsonConvert 
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
