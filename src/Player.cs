using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;

public class Player : ArenaCharacter
{
    public int UserId { get; private set; } = -1;

    private Assets.Scripts.Test.ServerConnection _serverConnection;

    private void Update()
    {
        if (isClient && isOwned)
        {
            if (Input.GetMouseButtonDown(0) && !EventSystem.current.IsPointerOverGameObject())
            {
                CmdFire(this, Input.mousePosition);
            }
        }
    }


    [Command]
    private void CmdFire(Player player, Vector3 mousePosition)
    {
        Vector3 target = Camera.main.ScreenToWorldPoint(mousePosition) + _muzzle.transform.position;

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
