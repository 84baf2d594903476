/*
 * Networked arena player built on Mirror. The owning client turns a left click that is not over UI
 * into a world point and sends it to the server, which passes it to the match service's items
 * controller. For the user id, the server calls RpcSetId on the owning client. That client reads
 * the id from a ServerConnection and sends it back through CmdSetId.
 */
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;

public class Player : ArenaCharacter
{
    /// <summary>
    /// Stays -1 until SetUserId, RpcSetId or CmdSetId assigns it.
    /// </summary>
    public int UserId { get; private set; } = -1;

    private Assets.Scripts.Test.ServerConnection _serverConnection;

    private void Update()
    {
        if (isClient && isOwned)
        {
            if (Input.GetMouseButtonDown(0) && !EventSystem.current.IsPointerOverGameObject())
            {
                CmdFire(this, Camera.main.ScreenToWorldPoint(Input.mousePosition));
            }
        }
    }


    [Command]
    private void CmdFire(Player player, Vector3 target)
    {
        Network_matchService.ItemsController.CmdFire(player, target);
    }

    [Server]
    public void SetUserId(int userId)
    {
        UserId = userId;
    }

    [TargetRpc]
    public void RpcSetId()
    {
        // Created lazily and reused on later calls.
        if (_serverConnection == null)
            _serverConnection = new Assets.Scripts.Test.ServerConnection();

        UserId = _serverConnection.GetUserId();

        CmdSetId(UserId);
    }
    [Command]
    public void CmdSetId(int userId)
    {
        UserId = userId;
    }
}
