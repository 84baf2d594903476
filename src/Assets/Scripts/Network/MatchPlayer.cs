/*
 * Keeps one participant's state in a match: user id, match id, current and previous connection,
 * connection state, seconds spent disconnected and character. SetConnected acts only on a real
 * change. It raises PlayerConnectionChanged and, on a disconnect, starts a one-per-second counter
 * that stops at 5, on reconnect, or when a newer disconnect starts its own counter. ToString
 * writes the members marked for JSON, showing connections only by id.
 */
using System;
using Assets.Scripts.Utilities.Utilits;
using Cysharp.Threading.Tasks;
using Mirror;
using Newtonsoft.Json;

namespace Assets.Scripts.Network
{
    /// <summary>
    /// Opt-in means only members marked JsonProperty reach ToString. The connection objects
    /// themselves are left out.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MatchPlayer
    {
        public event Action<MatchPlayer> PlayerConnectionChanged;

        public NetworkConnectionToClient Conn { get; private set; }
        public NetworkConnectionToClient ConnPrev { get; private set; }
        [JsonProperty]
        public int UserId { get; private set; }
        [JsonProperty]
        int? ConnId => Conn?.connectionId;
        [JsonProperty]
        int? ConnPrevId => ConnPrev?.connectionId;
        [JsonProperty]
        public Guid MatchId { get; private set; }
        [JsonProperty]
        public bool Connected { get; private set; }
        [JsonProperty]
        public int DisconnectedSeconds { get; private set; }
        [JsonProperty]
        public ArenaCharacter Character { get; private set; }

        /// <summary>
        /// This counts disconnections. Each counter loop remembers its own count, so only the
        /// newest loop keeps counting.
        /// </summary>
        int _disconnections;

        public MatchPlayer(NetworkConnectionToClient conn, int userId, Guid matchId, bool connected)
        {
            Conn = conn;
            UserId = userId;
            MatchId = matchId;
            LogsDesignManager.Log(UnityEngine.Color.cyan, $"Player with UserId={userId} added to match {matchId}");

            // Connected starts false, so passing false here does nothing: no log, no event and no
            // counter.
            SetConnected(connected);
        }

        public void SetMatch(Guid matchId) => MatchId = matchId;

        public void SetConnected(bool connected)
        {
            if (Connected == connected)
                return;
            Connected = connected;
            if (!Connected)
                CountTimeOfDisconnected(++_disconnections).Forget();
            else
                DisconnectedSeconds = 0;

            LogsDesignManager.Log(UnityEngine.Color.cyan, $"Player with UserId={UserId} {(Connected ? "connected" : "disconnected")} match {MatchId}");
            PlayerConnectionChanged?.Invoke(this);
        }

        async UniTaskVoid CountTimeOfDisconnected(int disconnection)
        {
            while (!Connected && DisconnectedSeconds < 5)
            {
                await UniTask.Delay(1000);
                // A reconnect and a new disconnect within one delay leave the old loop with a
                // stale number, so it returns and does not double-count.
                if (Connected || disconnection != _disconnections) return;
                DisconnectedSeconds++;
            }
        }

        public void TryAddCharacterToPlayer(ArenaCharacter character)
        {
            Character = character;
            LogsDesignManager.Log(UnityEngine.Color.cyan, $"Character added to player with UserId={UserId}");
        }

        public void SetConn(NetworkConnectionToClient conn)
        {
            // Passing the current connection again makes ConnPrev equal to Conn.
            if (Conn != null)
                ConnPrev = Conn;
            Conn = conn;
            LogsDesignManager.Log(UnityEngine.Color.cyan, $"Connection added to player with UserId={UserId}");
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
