/*
 * Runs the server-side join flow for a Mirror game split into matches, plus the client reply that
 * flow depends on. When a client asks to be added, the server sends it a GetUserId message; the
 * client's MirrorMessageManager answers with the id from ServerConnection, and the server handler
 * stores that id per connection in _playersConnUserIds. OnServerAddPlayer waits for that entry,
 * picks the user's existing match, one with room, or a new one, registers the player and spawns
 * its character through SpawnArenaObject. Disconnects remove the player from its match and drop
 * the stored id.
 */
using Assets.Scripts.Test;
using Cysharp.Threading.Tasks;
using Mirror;
using System;
using System.Collections.Generic;
using Assets.Scripts.Items;
using UnityEngine;
using Assets.Scripts.Utilities.Utilits;

namespace Assets.Scripts.Network
{
    /// <summary>
    /// Routes NetworkMatchMessage traffic on both ends: the server side only forwards GetUserId
    /// replies to OnReceive, and the client side answers a GetUserId request with its own id.
    /// </summary>
    public class MirrorMessageManager
    {
        NetworkManagerCustom _networkManager;
        ServerConnection _serverConnection;

        public event Action<NetworkConnectionToClient, NetworkMatchMessage> OnReceive;

        public MirrorMessageManager()
        {
            _serverConnection = new ServerConnection();
        }

        /// <summary>
        /// Does nothing unless a server is running; every message type other than GetUserId is only
        /// logged as a warning.
        /// </summary>
        public void OnServerMatchMessage(NetworkConnectionToClient conn, NetworkMatchMessage msg)
        {
            if (!NetworkServer.active)
                return;

            switch (msg.type)
            {
                case NetworkMatchMessageTypeEnum.GetUserId:
                    {
                        LogsDesignManager.Log(UnityEngine.Color.cyan, $"{NetworkMatchMessageTypeEnum.GetUserId} received\nmsg:{msg}");

                        OnReceive?.Invoke(conn, msg);

                        break;
                    }
                default:
                    {
                        Debug.LogWarning("Missing ClientMatchOperation");

                        break;
                    }
            }
        }

        public void OnClientMatchMessage(NetworkMatchMessage msg)
        {
            if (!NetworkClient.active)
                return;

            switch (msg.type)
            {
                case NetworkMatchMessageTypeEnum.GetUserId:
                    {
                        LogsDesignManager.Log(UnityEngine.Color.cyan, $"{NetworkMatchMessageTypeEnum.GetUserId} received\nmsg:{msg}");

                        // The id is sent back under the same message type, which the server's
                        // handler turns into an OnReceive call.
                        var userId = _serverConnection.GetUserId();

                        NetworkClient.Send(new NetworkMatchMessage
                        {
                            type = NetworkMatchMessageTypeEnum.GetUserId,
                            userId = userId,
                        });

                        break;
                    }
                default:
                    {
                        Debug.LogWarning("Missing ClientMatchOperation");

                        break;
                    }
            }
        }
    }

    public class NetworkManagerCustom : NetworkManager
    {
        [SerializeField] NetworkMatchService _matchServicePrefab;
        [SerializeField] Player _playerPrefab;
        [SerializeField] List<Transform> _startPositions;
        /// <summary>
        /// Filled by OnReceiveMessage and read by OnServerAddPlayer; it holds one entry per
        /// connection until that connection disconnects.
        /// </summary>
        Dictionary<NetworkConnectionToClient, int> _playersConnUserIds = new Dictionary<NetworkConnectionToClient, int>();

        public readonly Matches matches = new Matches();

        MirrorMessageManager _messageManager;

        public event Action<NetworkConnectionToClient> ClientConnected;
        public event Action<Player> PlayerAdded;
        public event Action<ArenaObject> ArenaObjectSpawned;

        public override void Start()
        {
            base.Start();
            matches.Init();
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                LogsDesignManager.Log(UnityEngine.Color.cyan, matches);
            }
        }

        public override void OnStartServer()
        {
            if (!NetworkServer.active) return;

            base.OnStartServer();

            _messageManager = new MirrorMessageManager();

            _messageManager.OnReceive += OnReceiveMessage;


            // The handler is bound to this instance, so when OnStartClient later replaces
            // _messageManager in host mode, the server handler stays on the earlier instance. The
            // true argument limits these messages to authenticated connections.
            NetworkServer.RegisterHandler<NetworkMatchMessage>(_messageManager.OnServerMatchMessage, true);
            LogsDesignManager.Log(UnityEngine.Color.cyan, "Server started");
        }

        void OnReceiveMessage(NetworkConnectionToClient conn, NetworkMatchMessage msg)
        {
            // Dictionary.Add throws if the connection already has an id, so a second GetUserId
            // reply from a connection that has not disconnected fails here.
            _playersConnUserIds.Add(conn, msg.userId);
        }

        public override void OnStartClient()
        {
            if (!NetworkClient.active)
                return;

            base.OnStartClient();

            _messageManager = new MirrorMessageManager();

            NetworkClient.RegisterHandler<NetworkMatchMessage>(_messageManager.OnClientMatchMessage, true);
        }

        public override void OnServerConnect(NetworkConnectionToClient conn)
        {
            LogsDesignManager.Log(UnityEngine.Color.cyan, $"Client Connected to server");
            base.OnServerConnect(conn);

            ClientConnected?.Invoke(conn);
        }

        /// <summary>
        /// Declared async void, so Mirror's call returns at the first await and the rest of the
        /// join runs later.
        /// </summary>
        async public override void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            conn.Send(new NetworkMatchMessage { type = NetworkMatchMessageTypeEnum.GetUserId });

            // Polls every frame with no time limit until the client's reply has been stored.
            await UniTask.WaitUntil(() => _playersConnUserIds.ContainsKey(conn));

            int userId = _playersConnUserIds[conn];
            LogsDesignManager.Log(UnityEngine.Color.cyan, $"OnServerAddPlayer conn:{conn} userId:{userId}");

            Match match = null;
            // With no matches yet, both lookups are skipped and a new match is created below.
            if (matches.Count != 0)
                match = await matches.GetMatch(userId, 2_000);

            // A user whose existing player is still connected is first removed from that match;
            // match is cleared so the second lookup decides again.
            if (match?.GetMatchPlayer(userId)?.Connected == true)
            {
                LogsDesignManager.Log(UnityEngine.Color.cyan, $"userId {userId} already connected - start disconnect him");
                match = null;

                await matches.DisconnectPlayerFromMatch(userId);
                LogsDesignManager.Log(UnityEngine.Color.cyan, matches);
            }

            // This lookup runs whenever any match exists and replaces the first result. Example:
            // one full match and a new user means two 2000 ms waits that both return null, so
            // about four seconds pass before a new match is made.
            if (matches.Count != 0)
                match = await matches.GetMatch(userId, 2_000);


            if (match == null)
            {
                // A new match gets a spawned NetworkMatchService, a fresh Guid and room for 10
                // players; the service's Init runs only after the match is stored.
                var matchService = Instantiate(_matchServicePrefab.gameObject).GetComponent<NetworkMatchService>();
                NetworkServer.Spawn(matchService.gameObject);

                var matchId = Guid.NewGuid();
                match = matches.TryAddMatch(matchId, matchService, 10);
                matchService.Init(this, matchId);
            }

            var addPlayerResult = match.TryAddOrReconnectPlayer(conn, userId, out var player);

            // Either failure result disconnects the client before any character is spawned.
            if (addPlayerResult == Match.AddPlayerResultEnum.FailureMaxPlayers)
            {
                Debug.LogError($"OnServerAddPlayer - user with conn = {conn} - FailureMaxPlayers");
                conn.Disconnect();
                return;
            }

            if (addPlayerResult == Match.AddPlayerResultEnum.FailureAlreadyConnected)
            {
                Debug.LogError($"OnServerAddPlayer - user with conn = {conn} already connected");
                conn.Disconnect();
                return;
            }



            LogsDesignManager.Log(UnityEngine.Color.cyan, matches);

            // The character is spawned only after the player is registered with the match; the
            // result is null when the client left during spawning.
            var playerCharacter = await SpawnCharacterOfPlayer(match.matchService, conn);
            
            player.TryAddCharacterToPlayer(playerCharacter);

        }

        /// <summary>
        /// Spawns the character at the next start position with no owner, gives the connection that
        /// object as its player, then waits for the client to report its userId.
        /// </summary>
        async UniTask<ArenaCharacter> SpawnCharacterOfPlayer(NetworkMatchService matchService, NetworkConnectionToClient conn)
        {
            var startPos = GetStartPosition();
            var arenaCharacter = await SpawnArenaCharacter(_playerPrefab, null, position: startPos.position, waitBeforeSpawnCompleted: true);
            await arenaCharacter.Init(matchService, 100, 5);
            var player = arenaCharacter.GetComponent<Player>();

            NetworkServer.AddPlayerForConnection(conn, player.gameObject);

            // After RpcSetId the server waits until the player reports a userId other than -1, the
            // connection loses its identity, or five seconds pass, the last branch ending in an
            // exception.
            player.RpcSetId();

            //Wait until the local Player on the owner client gets a unique userId from Login Server

            await UniTask.WhenAny(
                UniTask.WaitUntil(() => player.UserId != -1),
                UniTask.WaitUntil(() => conn.identity == null),
                UniTask.Delay(5_000).ContinueWith(() => throw new Exception("Player UserId still -1")));


            // A null identity means the client disconnected during the wait, so null is returned
            // and PlayerAdded is not raised.
            if (conn.identity == null)
            {
                LogsDesignManager.Log(UnityEngine.Color.cyan, $"OnServerAddPlayer {conn} exited before been completely added");
                return null;
            }

            // Player colliders were switched off before spawning and are turned on only here, once
            // the userId is known.
            var colliders = player.GetComponentsInChildren<Collider>();
            foreach (var collider in colliders)
            {
                collider.enabled = true;
            }

            PlayerAdded?.Invoke(player);
            return arenaCharacter;
        }
        
        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            // The returned task is not awaited, so the id mapping is removed and Mirror's cleanup
            // runs without waiting out the one-second delay.
            matches.DisconnectPlayerFromMatch(conn);
            _playersConnUserIds.Remove(conn);
            base.OnServerDisconnect(conn);
        }

        /// <summary>
        /// Returns null when no start positions remain after dropping destroyed ones. In
        /// round-robin order with 3 positions and index 2, position 2 is returned and the index
        /// wraps to 0.
        /// </summary>
        public override Transform GetStartPosition()
        {
            // first remove any dead transforms
            _startPositions.RemoveAll(t => t == null);


            if (_startPositions.Count == 0)
                return null;
            else if (playerSpawnMethod == PlayerSpawnMethod.Random)
            {
                return _startPositions[UnityEngine.Random.Range(0, _startPositions.Count)];
            }
            else
            {
                // order the selected spawns
                var startPosition = _startPositions[startPositionIndex];
                startPositionIndex = (startPositionIndex + 1) % _startPositions.Count;
                return startPosition;
            }
        }

        public async UniTask<ArenaObject> SpawnArenaObject(ArenaObject arenaObjectPrefab, ArenaCharacter arenaCharacterOwner,
                Vector3? position = null, Quaternion? rotation = null, bool waitBeforeSpawnCompleted = true, bool isSpawnClient = true, bool isPrefab = true)
        {
            // A missing position falls back to the manager's own position, a missing rotation to
            // identity.
            Vector3 initPosition = position.HasValue ? position.Value : transform.position;
            Quaternion initRotation = rotation.HasValue ? rotation.Value : Quaternion.identity;

            // Colliders are disabled on the prefab before Instantiate so the copy starts without
            // collisions; passing isPrefab false skips this step.
            var colliders = isPrefab ? arenaObjectPrefab.GetComponentsInChildren<Collider>() : new Collider[0];
            foreach (var collider in colliders)
            {
                collider.enabled = false;

            }

            var arenaObjectGO = Instantiate(arenaObjectPrefab, initPosition, initRotation);
            var arenaObject = arenaObjectGO.GetComponent<ArenaObject>().SetOwner(arenaCharacterOwner);
            arenaObject.name = $"{arenaObjectPrefab.name} [owner={arenaCharacterOwner}]";

            // With isSpawnClient, the owner's connection becomes the network owner, or none when
            // there is no owner; otherwise the object stays server-owned.
            NetworkServer.Spawn(arenaObject.gameObject, isSpawnClient ? arenaCharacterOwner?.connectionToClient : null);

            if (isSpawnClient && arenaCharacterOwner is Player player)
                arenaObject.netIdentity.AssignClientAuthority(player.connectionToClient);


            if (waitBeforeSpawnCompleted)
                await UniTask.WaitUntil(() => gameObject); //wait until not destroyed, while spawn

            // Players keep their colliders off here; SpawnCharacterOfPlayer enables them after the
            // userId arrives.
            if (arenaObject is not Player)
            {
                //activate collider of default ArenaObject after spawn
                var spawnedColliders = arenaObject.GetComponentsInChildren<Collider>();
                foreach (var collider in spawnedColliders)
                {
                    collider.enabled = true;
                }
            }

            ArenaObjectSpawned?.Invoke(arenaObject);

            return arenaObject;
        }

        public async UniTask<ArenaCharacter> SpawnArenaCharacter(ArenaCharacter arenaCharacterPrefab, ArenaCharacter arenaCharacterOwner,
            Vector3? position = null, Quaternion? rotation = null, bool waitBeforeSpawnCompleted = true)
        {
            // Uses the default isSpawnClient and isPrefab values of true, so the character belongs
            // to its owner's connection when an owner is given.
            var arenaObject = await SpawnArenaObject(arenaCharacterPrefab, arenaCharacterOwner, position, rotation, waitBeforeSpawnCompleted);
            return arenaObject.GetComponent<ArenaCharacter>();
        }
    }
}
