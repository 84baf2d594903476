/*
 * Keeps the server-side state for one match: its players, each character's selected projectile,
 * per-projectile cooldowns and the arena objects spawned into the match. Init must run first. It
 * spawns the items controller and subscribes to the network manager's player-added and
 * object-spawned events, which fill these collections. When a player joins, objects already
 * spawned for that user id without an owner get the player's client authority and ownership, and
 * then PlayerOwnershipSet fires. Clients pick a projectile through Set, which sends their owned
 * player to CmdSet on the server.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Items;
using Assets.Scripts.Network;
using Mirror;
using JetBrains.Annotations;
using UnityEngine;

public class NetworkMatchService : NetworkMatch
{
    public NetworkManagerCustom NetworkManager { get; private set; }
    public NetworkItemsController ItemsController { get; private set; }
    public int LocalUserId { get; private set; }

    public readonly List<Player> players = new();
    public readonly Dictionary<ArenaCharacter, int> playerProjectile = new();
    public readonly Dictionary<ArenaCharacter, Dictionary<int /*projectileId*/, int>> playerWeaponsRecharging = new();
    public readonly List<ArenaObject> objects = new();

    [SerializeField] private NetworkItemsController _itemsControllerPrefab;

    public event Action<Player> PlayerOwnershipSet;

    public void Init(NetworkManagerCustom networkManagerCustom, Guid matchId)
    {
        this.matchId = matchId;
        NetworkManager = networkManagerCustom;
        ItemsController = Instantiate(_itemsControllerPrefab).GetComponent<NetworkItemsController>()
            .Init(this, matchId);
        NetworkServer.Spawn(ItemsController.gameObject);
        NetworkManager.PlayerAdded += OnPlayerAdded;
        NetworkManager.ArenaObjectSpawned += OnArenaObjectSpawned;
    }

    private void OnPlayerAdded(Player player)
    {
        players.Add(player);
        // Every new player starts with projectile id 1; Dictionary.Add throws if the same player
        // is added twice.
        playerProjectile.Add(player, 1);
        foreach (var o in objects.Where(o =>
                     o.OwnerUserId == player.UserId &&
                     o.Owner == null)) // Assign authorities for objects on all clients
        {
            o.netIdentity.AssignClientAuthority(player.connectionToClient);
            o.SetOwner(player);
        }

        PlayerOwnershipSet?.Invoke(player);
    }

    private void OnArenaObjectSpawned(ArenaObject obj)
    {
        objects.Add(obj);
        obj.Destroyed += OnArenaObjectDestroyed;
    }

    private void OnArenaObjectDestroyed(ArenaObject obj)
    {
        // Unsubscribes before removal so the handler does not stay attached to destroyed objects.
        obj.Destroyed -= OnArenaObjectDestroyed;
        objects.Remove(obj);
    }

    [Client]
    public void Set(ProjectileData projectileData)
    {
        if (!NetworkClient.active)
        {
            Debug.LogWarning("[Client] function '" + "System.Void NetworkMatchService::Set(ProjectileData)" + "' called when client was not active");
            return;
        }
        
        // Scans the scene for the locally owned player; if none is found, null is sent.
        Player[] players = FindObjectsByType<Player>(FindObjectsSortMode.None);
        CmdSet(players.FirstOrDefault(p => p.isOwned), projectileData.Id);
    }

    /// <summary>
    /// requiresAuthority = false lets a client call this without owning the match object.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdSet(Player player, int projectileId)
    {
        // The null-conditional check rejects both unknown ids, where the data is null, and
        // projectiles that are not selectable.
        if (ItemsController.GetProjectileData(projectileId)?.IsSelectable != true) return;
        playerProjectile[player] = projectileId;
    }

    public ArenaCharacter GetArenaCharacter(NetworkConnectionToClient conn)
    {
        // Returns null for a null connection, a missing identity or an object without an
        // ArenaCharacter.
        if (conn == null) return null;

        NetworkIdentity identity = conn.identity;
        if (identity != null)
        {
            GameObject playerObject = identity.gameObject;
            ArenaCharacter arenaCharacter = playerObject.GetComponent<ArenaCharacter>();
            if (arenaCharacter != null)
            {
                return arenaCharacter;
            }
        }

        return null;
    }

    [Server]
    public void RemoveClientAuthorityFromAllObjects(NetworkConnectionToClient conn)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function '" + "System.Void NetworkMatchService::RemoveClientAuthorityFromAllObjects(Mirror.NetworkConnectionToClient)" + "' called when server was not active");
            return;
        }
        
        foreach (ArenaObject o in objects)
        {
            // Player objects keep their authority; only other objects owned by this connection
            // lose it.
            if (o.connectionToClient == conn && !(o is Player))
                o.netIdentity.RemoveClientAuthority();
        }
    }
}
