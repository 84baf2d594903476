// Stand-in for the Mirror networking library (namespace Mirror). Not Mirror: one process holds the
// server and the local client over the same objects, plus further clients that are only their
// message handlers. With no weaver, Commands, ClientRpcs, TargetRpcs and SyncVar hooks are plain calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Imitates Mirror in one process: the server and the local client share the same objects,
    /// connections deliver messages by calling the registered handlers directly, and the attributes
    /// carry no generated code, so Commands and Rpcs run as plain calls.
    /// </summary>
    public interface NetworkMessage { }

    public enum PlayerSpawnMethod { Random, RoundRobin }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute
    {
        public bool requiresAuthority = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute { }

    public class NetworkConnectionToClient
    {
        public readonly int connectionId;
        internal bool connected = true;

        public NetworkConnectionToClient(int connectionId) => this.connectionId = connectionId;

        public NetworkIdentity identity { get; internal set; }

        /// <summary>Runs that client's handler for the message.</summary>
        public void Send<T>(T message) where T : struct, NetworkMessage
        {
            if (connected) NetworkClient.Deliver(this, message);
        }

        /// <summary>Drops the client: the server sees OnServerDisconnect; the local client stops.</summary>
        public void Disconnect()
        {
            if (!connected) return;
            connected = false;
            NetworkServer.connections.Remove(connectionId);
            if (this == NetworkServer.localConnection) NetworkClient.active = false;
            NetworkManager.singleton.OnServerDisconnect(this);
        }

        public override string ToString() => $"connection({connectionId})";
    }

    public static class NetworkServer
    {
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new();
        static readonly Dictionary<Type, Delegate> s_handlers = new();

        public static bool active { get; internal set; }
        public static NetworkConnectionToClient localConnection { get; internal set; }

        /// <summary>
        /// requireAuthentication is ignored here; Mirror does not deliver such messages from
        /// unauthenticated connections.
        /// </summary>
        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage => s_handlers[typeof(T)] = handler;

        internal static void Receive<T>(NetworkConnectionToClient from, T message) where T : struct, NetworkMessage
        {
            if (active && s_handlers.TryGetValue(typeof(T), out var handler))
                ((Action<NetworkConnectionToClient, T>)handler)(from, message);
        }

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            // Adds a missing NetworkIdentity and does not check that the server is active; Mirror
            // logs an error and spawns nothing in either case.
            var identity = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            identity.spawned = true;
            identity.connectionToClient = ownerConnection;
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            Spawn(player, conn);
            conn.identity = player.GetComponent<NetworkIdentity>();
            // Always true here; Mirror returns false when the connection already has a player.
            return true;
        }

        public static void Shutdown()
        {
            active = false;
            localConnection = null;
            connections.Clear();
            s_handlers.Clear();
        }
    }

    public static class NetworkClient
    {
        static readonly Dictionary<Type, Delegate> s_handlers = new();
        static NetworkConnectionToClient s_handling;

        /// <summary>Whether the local client is connected.</summary>
        public static bool active { get; internal set; }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage => s_handlers[typeof(T)] = handler;

        /// <summary>To the server, from the client whose handler is running, else from the local client.</summary>
        public static void Send<T>(T message) where T : struct, NetworkMessage =>
            NetworkServer.Receive(s_handling ?? NetworkServer.localConnection, message);

        internal static void Deliver<T>(NetworkConnectionToClient to, T message) where T : struct, NetworkMessage
        {
            if (!s_handlers.TryGetValue(typeof(T), out var handler)) return;
            var previous = s_handling;
            s_handling = to;
            try { ((Action<T>)handler)(message); }
            finally { s_handling = previous; }
        }

        public static void Shutdown()
        {
            active = false;
            s_handlers.Clear();
        }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        internal bool spawned;

        public NetworkConnectionToClient connectionToClient { get; internal set; }

        public bool AssignClientAuthority(NetworkConnectionToClient conn)
        {
            connectionToClient = conn;
            // Always true here; Mirror returns false off the server or when another connection
            // already owns the object.
            return true;
        }

        public void RemoveClientAuthority() => connectionToClient = null;
    }

    /// <summary>
    /// Start and Update run once as the server's copy and, while the local client is connected and the
    /// object spawned, once more as the local client's copy (isServer false, isClient true there).
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        internal static bool s_clientCopy;
        internal bool _clientStarted;

        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public NetworkConnectionToClient connectionToClient => netIdentity?.connectionToClient;
        public bool isServer => !s_clientCopy && NetworkServer.active && (netIdentity?.spawned ?? false);
        public bool isClient => s_clientCopy;
        public bool isOwned => NetworkClient.active && connectionToClient != null && connectionToClient == NetworkServer.localConnection;

        internal bool HasLocalClientCopy => NetworkClient.active && (netIdentity?.spawned ?? false);
    }

    public class NetworkMatch : NetworkBehaviour
    {
        public Guid matchId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; private set; }

        public PlayerSpawnMethod playerSpawnMethod;
        public int startPositionIndex;
        int _nextConnectionId;

        public virtual void Start() { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }
        /// <summary>
        /// Empty here, and GetStartPosition gives null; Mirror's versions spawn the player prefab
        /// and pick a registered start position by playerSpawnMethod.
        /// </summary>
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn) { }
        public virtual Transform GetStartPosition() => null;

        /// <summary>Destroys the connection's player object.</summary>
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) Destroy(conn.identity.gameObject);
        }

        public void StartServer()
        {
            singleton = this;
            NetworkServer.active = true;
            OnStartServer();
        }

        /// <summary>Starts the local client: OnStartClient, then the server sees it connect and add its player.</summary>
        public void StartClient()
        {
            singleton = this;
            NetworkClient.active = true;
            OnStartClient();
            ConnectClient(local: true);
        }

        /// <summary>The host connects a further client (only its message handlers), or the local one.</summary>
        public NetworkConnectionToClient ConnectClient(bool local = false)
        {
            var conn = new NetworkConnectionToClient(_nextConnectionId++);
            NetworkServer.connections[conn.connectionId] = conn;
            if (local) NetworkServer.localConnection = conn;
            OnServerConnect(conn);
            OnServerAddPlayer(conn);
            return conn;
        }
    }
}
