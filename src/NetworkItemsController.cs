/*
 * Runs weapon firing on the server for one match and tracks per-character cooldowns in the match
 * service's shared recharge table. CmdFire raises Clicked, ignores the request while a volley is
 * running, looks up the character's selected projectile and passes it to Fire. Fire refuses while
 * that projectile's cooldown is positive. Otherwise it waits out each configured delay, then
 * creates, initializes and uses the logic type named in the projectile data. Afterwards it stores
 * the after-use delay and starts Recharge, which counts the delay down by frame time. Clients
 * build an AudioManager for sounds driven by RPC.
 */
using System;

using System.Collections.Generic;
using Ijusan.SoundManager;
using JetBrains.Annotations;
using Mirror;
using Cysharp.Threading.Tasks;
using UnityEngine;

[RequireComponent(typeof(NetworkIdentity))]
public class NetworkItemsController : NetworkMatch
{
    public NetworkMatchService MatchService { get; private set; }
    public bool IsFiring { get; private set; }

    public event Action<Vector3> Clicked;

    [SerializeField] private ProjectilesData _projectilesData = null!;
    [SerializeField] private AudioClipsInfo _audioClipsInfo = null!;
    private AudioManager _audioManager;

    private void Start()
    {
        // Only clients get an AudioManager, which RpcPlayAudio uses.
        if (isClient) _audioManager = new AudioManager(_audioClipsInfo);
    }

    public NetworkItemsController Init(NetworkMatchService matchService, Guid matchId)
    {
        MatchService = matchService;
        this.matchId = matchId;
        return this;
    }

    [Server]
    public void CmdFire(ArenaCharacter arenaCharacter, Vector3 worldAimPos)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function '" + "System.Void NetworkItemsController::CmdFire(ArenaCharacter,UnityEngine.Vector3)" + "' called when server was not active");
            return;
        }
        
        Clicked?.Invoke(worldAimPos);

        // IsFiring is one flag for the whole controller, so while any character's volley runs,
        // fire requests from every character are ignored.
        if (IsFiring) return;

        // The selected projectile id is 1 when a player is added and can be changed through
        // CmdSet.
        var projectileId = MatchService.playerProjectile[arenaCharacter];


        Fire(arenaCharacter, worldAimPos, projectileId);
    }

    [Server]
    public async void Fire(ArenaCharacter arenaCharacter, Vector3 worldAimPos, int projectileId)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function '" + "System.Void NetworkItemsController::Fire(ArenaCharacter,UnityEngine.Vector3,System.Int32)" + "' called when server was not active");
            return;
        }
        
        // A missing entry at either dictionary level means the weapon is not recharging.
        if (MatchService.playerWeaponsRecharging.ContainsKey(arenaCharacter) &&
            MatchService.playerWeaponsRecharging[arenaCharacter].ContainsKey(projectileId) &&
            MatchService.playerWeaponsRecharging[arenaCharacter][projectileId] > 0) return;

        IsFiring = true;
        var projectileData = GetProjectileData(projectileId);
        // Each delay produces one projectile; delays of 0 and 200 fire once immediately and again
        // 200 ms later.
        foreach (int delayBeforeProjectilesMillisecond in projectileData.DelaysBeforeProjectilesMilliseconds)
        {
            await UniTask.Delay(delayBeforeProjectilesMillisecond);

            // The logic class is resolved by name inside the Assets.Scenes namespace and created
            // with its parameterless constructor.
            var logicType = Type.GetType("Assets.Scenes." + projectileData.LogicName);
            var logicScript = (Assets.Scenes.ItemUsageLogic)Activator.CreateInstance(logicType);
            var itemInfo = await logicScript.Init(this, projectileData, worldAimPos, arenaCharacter);
            itemInfo.Use();
        }

        if (!MatchService.playerWeaponsRecharging.ContainsKey(arenaCharacter))
            MatchService.playerWeaponsRecharging.Add(arenaCharacter,
                new Dictionary<int, int>());

        // Creates the cooldown entry or resets it to DelayAfterUseMilliseconds.
        if (MatchService.playerWeaponsRecharging[arenaCharacter].ContainsKey(projectileId))
            MatchService.playerWeaponsRecharging[arenaCharacter][projectileId] =
                projectileData.DelayAfterUseMilliseconds;
        else
            MatchService.playerWeaponsRecharging[arenaCharacter].Add(projectileId,
                projectileData.DelayAfterUseMilliseconds);


        // Recharge is not awaited, so IsFiring clears right after the volley while the countdown
        // continues over later frames.
        Recharge(arenaCharacter, projectileId);
        IsFiring = false;
    }

    private async void Recharge(ArenaCharacter arenaCharacter, int projectileId)
    {
        // Subtracts elapsed frame time as truncated whole milliseconds; at 60 fps that is about 16
        // per frame, so 500 ms ends after about 32 frames.
        while (MatchService.playerWeaponsRecharging[arenaCharacter][projectileId] > 0)
        {
            MatchService.playerWeaponsRecharging[arenaCharacter][projectileId] -=
                (int)(Time.deltaTime * 1000);

            await UniTask.Yield();
        }
    }

    [ClientRpc]
    public void RpcPlayAudio(string fireSoundIndexString, Vector3 position) =>_audioManager.Play(fireSoundIndexString, position);
    
    public ProjectileData GetProjectileData(int projectileId) => _projectilesData.GetById(projectileId);

    public async UniTask Destroy(GameObject gameObject, float delaySeconds = 0)
    {
        // The delay is in seconds, and the returned task completes at once without waiting for the
        // destruction.
        UnityEngine.Object.Destroy(gameObject, delaySeconds);
    }
}
